/*
 * Stores the three timestamps the synchronization service reads and writes per area: last send,
 * last retrieve, and last retrieve that included pictures. Each is nullable and serialized by
 * Json.NET, and Clone copies all three into a new instance.
 */
using Newtonsoft.Json;
using System;

namespace norvilor.BTApp.Foundation.ApiConnection
{
	public class SynchronizationSettings : ICloneable
	{
		#region Properties

		[JsonProperty]
		public DateTime? LastRetrieveIncludingPicturesTimestamp
		{
			get;
			set;
		}

		[JsonProperty]
		public DateTime? LastRetrieveTimestamp
		{
			get;
			set;
		}

		[JsonProperty]
		public DateTime? LastSendTimestamp
		{
			get;
			set;
		}

		public SynchronizationSettings Clone()
		{
			return new SynchronizationSettings
			{
				LastRetrieveIncludingPicturesTimestamp = this.LastRetrieveIncludingPicturesTimestamp,
				LastRetrieveTimestamp = this.LastRetrieveTimestamp,
				LastSendTimestamp = this.LastSendTimestamp
			};
		}

		#endregion
		#region ICloneable interface

		object System.ICloneable.Clone()
		{
			return this.Clone();
		}

		#endregion
	}
}
