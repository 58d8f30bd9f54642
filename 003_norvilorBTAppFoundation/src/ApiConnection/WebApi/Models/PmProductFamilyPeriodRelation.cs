/*
 * Links a product family id to a period id; deserialization fails if either is missing or null.
 */
using Newtonsoft.Json;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi.Models
{
	public class PmProductFamilyPeriodRelation : ZalvevelModel
	{
		[JsonProperty ("pm_productfamily_id")]
		[JsonRequired]
		public int PmProductFamilyId { get; set; }

		[JsonProperty ("pm_period_id")]
		[JsonRequired]
		public int PmPeriodId { get; set; }
	}
}
