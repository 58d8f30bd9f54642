/*
 * Converts between byte arrays and JSON strings in data URI form for Json.NET, and is applied
 * through JsonConverter attributes on image properties. Reading treats null, undefined or an empty
 * string as null and decodes only base64 payloads. Writing always emits a base64 data URI with no
 * media type.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi.Converters
{
	public class DataUriConverter : JsonConverter<byte[]>
	{
		public override byte[] ReadJson (JsonReader reader, Type objectType, byte[] existingValue, bool hasExistingValue, JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.Null || reader.TokenType == JsonToken.Undefined)
				return null;

			if (reader.TokenType != JsonToken.String)
				throw new FormatException ("Unexpected token type. Expected data uri.");

			var dataUri = (string)reader.Value;

			if (string.IsNullOrEmpty (dataUri))
				return null;

			if (!dataUri.StartsWith ("data:"))
				throw new FormatException ("Value is not a valid data uri.");

			int dataSeparatorIndex = dataUri.IndexOf (',');

			if (dataSeparatorIndex == -1)
				throw new FormatException ("Value is not a valid data uri. Missing data separator.");

			// Parameters sit between the five-character "data:" prefix and the first comma, so
			// "data:image/png;base64,AAAA" splits into "image/png" and "base64".
			var parameters = dataUri.Substring (5, dataSeparatorIndex - 5).Split (';');
			var data = dataUri.Substring (dataSeparatorIndex + 1);
			var encoding = parameters.LastOrDefault ();
			// Only a last parameter of exactly "base64" is accepted, so "data:,abc" (one empty
			// parameter) or a media type alone throws NotSupportedException.
			if (encoding != "base64")
				throw new NotSupportedException ("Url escaped data uris are not supported.");

			return Convert.FromBase64String (data);
		}

		public override void WriteJson (JsonWriter writer, byte[] value, JsonSerializer serializer)
		{
			if (value == null)
			{
				writer.WriteNull ();
				return;
			}

			writer.WriteValue ("data:base64," + Convert.ToBase64String (value));
		}
	}
}
