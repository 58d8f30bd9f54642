using System.Collections.Generic;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi.Models
{
	/// <summary>
	/// JSON error body of a failed call: general messages, and per-field messages keyed by field
	/// name.
	/// </summary>
	public class DefaultET
	{
		public DefaultETResponse Response { get; set; }
	}

	public class DefaultETResponse
	{
		public List<DefaultETMessage> GeneralMessages { get; set; } = new List<DefaultETMessage>();

		public List<DefaultETFieldMessage> FieldMessages { get; set; } = new List<DefaultETFieldMessage>();
	}

	public class DefaultETMessage
	{
		public string Text { get; set; }

		public string MsgId { get; set; }
	}

	public class DefaultETFieldMessage
	{
		public Dictionary<string, List<DefaultETMessage>> ModelState { get; set; } = new Dictionary<string, List<DefaultETMessage>>();
	}
}
