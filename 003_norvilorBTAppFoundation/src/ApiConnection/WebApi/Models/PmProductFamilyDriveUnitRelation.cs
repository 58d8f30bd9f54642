/*
 * Links a product family id to a drive unit id; deserialization fails if either is missing or
 * null.
 */
using Newtonsoft.Json;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi.Models
{
	public class PmProductFamilyDriveUnitRelation : ZalvevelModel
	{
		[JsonProperty ("pm_productfamily_id")]
		[JsonRequired]
		public int PmProductFamilyId { get; set; }

		[JsonProperty ("pm_driveunit_id")]
		[JsonRequired]
		public int PmDriveUnitId { get; set; }
	}
}
