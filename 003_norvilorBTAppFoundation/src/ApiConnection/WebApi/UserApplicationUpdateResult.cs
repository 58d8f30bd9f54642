/*
 * Reports the outcome of updating one user application, pairing the request with either the
 * resolved result or error messages. Instances come only from the Success and Failed factories,
 * which reject null arguments. On success Errors stays null, and on failure Result stays null.
 */
using System;
using norvilor.BTApp.Foundation.ApiConnection.WebApi.Models;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi
{
	public class UserApplicationUpdateResult
	{
		public UserApplication Request { get; }
		public ResolvedUserApplication Result { get; }

		public bool Succeeded { get; }
		public string Conflict { get; }
		public string [] Errors { get; }

		private UserApplicationUpdateResult (bool succeeded, UserApplication request, ResolvedUserApplication result, string conflict, string [] errors)
		{
			Succeeded = succeeded;
			Request = request;
			Result = result;
			Conflict = conflict;
			Errors = errors;
		}

		/// <summary>
		/// Conflict must be non-null here even on success, though it may be empty.
		/// </summary>
		public static UserApplicationUpdateResult Success (UserApplication request, ResolvedUserApplication result, string conflict)
		{
			if (request == null) throw new ArgumentNullException (nameof (request));
			if (result == null) throw new ArgumentNullException (nameof (result));
			if (conflict == null) throw new ArgumentNullException (nameof (conflict));

			return new UserApplicationUpdateResult (true, request, result, conflict, null);
		}

		/// <summary>
		/// Errors must be non-null but may be an empty array.
		/// </summary>
		public static UserApplicationUpdateResult Failed (UserApplication request, string [] errors, string conflict)
		{
			if (request == null) throw new ArgumentNullException (nameof (request));
			if (errors == null) throw new ArgumentNullException (nameof (errors));
			if (conflict == null) throw new ArgumentNullException (nameof (conflict));

			return new UserApplicationUpdateResult (false, request, null, conflict, errors);
		}
	}
}
