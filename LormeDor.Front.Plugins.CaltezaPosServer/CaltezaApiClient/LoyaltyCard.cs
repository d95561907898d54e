/*
 * Card data received from the loyalty API, mapped by Newtonsoft.Json through explicit JsonProperty
 * names. Blocked, IsOur, IsBonusAllowed and Active arrive as integers rather than booleans. The
 * order service returns this base type for a card bound to an order, while lookups return the
 * fuller LoyaltyCardInfo.
 */
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace LormeDor.Front.Plugins.CaltezaPosServer.CaltezaApiClient
{
    public class LoyaltyCard
    {
        [DataMember]
        [JsonProperty]
        public string Number { get; set; }

        [DataMember(Name = @"ref_card")]
        [JsonProperty("ref_card")]
        public Guid RefCard { get; set; }

        [DataMember]
        [JsonProperty]
        public int Blocked { get; set; }

        /// <summary>
        /// An IsOur value of 0 makes ApiClient overwrite Category with its fixed default after
        /// deserialization.
        /// </summary>
        [DataMember(Name = @"is_our")]
        [JsonProperty("is_our")]
        public int IsOur { get; set; }

        [DataMember(Name = @"is_bonus_allowed")]
        [JsonProperty("is_bonus_allowed")]
        public int IsBonusAllowed { get; set; }

        [DataMember]
        [JsonProperty]
        public int Active { get; set; }

        [DataMember]
        [JsonProperty]
        public string Category { get; set; }
    }
}
