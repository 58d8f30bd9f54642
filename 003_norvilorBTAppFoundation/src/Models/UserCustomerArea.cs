/*
 * JSON response for a customer-area query: a total count and a list of areas, each with an id,
 * name and owning customer id.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace norvilor.BTApp.Foundation.Models
{
    public class UserCustomerArea
    {
        [JsonProperty("ResultsTotal")]
        public int ResultsTotal { get; set; }

        /// <summary>
        /// Items in Data are CustomerArea objects, which link back to a customer through
        /// CustomerId.
        /// </summary>
        [JsonProperty("data")]
        public List<CustomerArea> Data { get; set; }
    }

    public class CustomerArea
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("customer_id")]
        public string CustomerId { get; set; }
    }
}
