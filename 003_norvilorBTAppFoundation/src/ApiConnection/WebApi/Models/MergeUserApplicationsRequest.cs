/*
 * Request body naming a source and a target user application by integer id for merging.
 */
using Newtonsoft.Json;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi.Models
{
	public class MergeUserApplicationsRequest
	{
		[JsonProperty ("app_id_target")]
		public int TargetApplicationId { get; set; }

		[JsonProperty ("app_id_source")]
		public int SourceApplicationId { get; set; }
	}
}
