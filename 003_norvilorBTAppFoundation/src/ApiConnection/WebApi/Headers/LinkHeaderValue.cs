/*
 * Models one entry of an HTTP Link header: an absolute target URI plus an ordered list of
 * name/value parameters. TryParse matches the whole string with one regular expression, builds the
 * value from the captured URL, then adds each captured name and value pair in order. A malformed
 * header yields false and a null result rather than an exception. ToString rebuilds header text
 * from the URI and parameters.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi.Headers
{
	public class LinkHeaderValue
	{
		// <http://hostname/path/to/resource>; rel="something" ; param1=pvalue1;param2="pvalue 2"
		static readonly Regex parseRegex = new Regex ("^<(?<Url>[^>]+)>(\\s*;\\s*(?<Name>[^=]+)=((?<Value>[^\";]*|\"[^\"]*\")))*\\s*$", RegexOptions.Compiled | RegexOptions.Singleline);

		private Uri url;
		private ICollection<NameValueHeaderValue> parameters;

		public LinkHeaderValue (Uri url)
		{
			Url = url ?? throw new ArgumentNullException (nameof (url));
		}

		public Uri Url
		{
			get
			{
				return url;
			}
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException (nameof (value));
				}
				else if (!value.IsAbsoluteUri)
				{
					throw new ArgumentException ("Uri must be absolute.", nameof (value));
				}

				url = value;
			}
		}

		/// <summary>
		/// Created on first read, and ToString reads the backing field directly, so an instance
		/// whose parameters were never touched prints only the bracketed URI.
		/// </summary>
		public ICollection<NameValueHeaderValue> Parameters
		{
			get
			{
				if (parameters == null)
				{
					parameters = new Collection<NameValueHeaderValue> ();
				}
				return parameters;
			}
		}

		/// <summary>
		/// A null header throws ArgumentNullException, while text that fails the pattern, is not an
		/// absolute URI or carries a parameter NameValueHeaderValue rejects returns false.
		/// </summary>
		public static bool TryParse (string header, out LinkHeaderValue value)
		{
			if (header == null) throw new ArgumentNullException (nameof (header));

			var match = parseRegex.Match (header);

			if (!match.Success)
			{
				value = null;
				return false;
			}

			Uri url;
			if (!Uri.TryCreate (match.Groups ["Url"].Value, UriKind.Absolute, out url))
			{
				value = null;
				return false;
			}

			value = new LinkHeaderValue (url);

			var name = match.Groups ["Name"];
			var val = match.Groups ["Value"];

			// Names and values are paired by capture index, so the header is rejected if their
			// counts differ.
			if (name.Captures.Count != val.Captures.Count)
			{
				value = null;
				return false;
			}

			for (int i = 0; i < name.Captures.Count; i++)
			{
				var n = name.Captures [i].Value;
				var v = val.Captures [i].Value;

				// A quoted value keeps its quotes, so rel="next" is stored with the quote marks. A
				// space before the equals sign is dropped; a value that is neither a token nor
				// quoted rejects the header.
				try
				{
					value.Parameters.Add (new NameValueHeaderValue (n.TrimEnd (), v));
				}
				catch (FormatException)
				{
					value = null;
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Yields the bracketed absolute URI followed by "; " and each parameter's text, in
		/// insertion order.
		/// </summary>
		public override string ToString ()
			=> $"<{Url.AbsoluteUri}>{string.Concat (parameters?.Select (parameter => $"; {parameter}") ?? Array.Empty<string> ())}";

	}
}
