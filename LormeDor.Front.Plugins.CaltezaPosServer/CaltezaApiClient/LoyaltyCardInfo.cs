/*
 * Extends the base card with PIN, balance value and holder name, and is the type ApiClient's card
 * lookups deserialize and return.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace LormeDor.Front.Plugins.CaltezaPosServer.CaltezaApiClient
{
    [DataContract]
    public class LoyaltyCardInfo : LoyaltyCard
    {
        [DataMember]
        [JsonProperty]
        public string Pin { get; set; }

        [DataMember]
        [JsonProperty]
        public decimal Value { get; set; }

        [DataMember(Name = @"holder_name")]
        [JsonProperty("holder_name")]
        public string HolderName { get; set; }
    }
}
