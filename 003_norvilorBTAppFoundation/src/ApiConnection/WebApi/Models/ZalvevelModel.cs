/*
 * Base for API models; JSON fields without a matching property are collected into ExtensionData
 * and written back on serialization.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi.Models
{
	public abstract class ZalvevelModel
	{
		[JsonExtensionData]
		public IDictionary<string, JToken> ExtensionData { get; set; }
	}
}
