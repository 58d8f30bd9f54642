/*
 * JSON response for a customer query: a total count and a list of customers, each with an id and
 * company name.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace norvilor.BTApp.Foundation.Models
{
    public class UserCustomer
    {
        [JsonProperty("ResultsTotal")]
        public int ResultsTotal { get; set; }

        [JsonProperty("data")]
        public List<Customer> Data { get; set; }
    }

    public class Customer
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("company")]
        public string Company { get; set; }
    }
}
