/*
 * Defines the order payload that ApiClient.PostOrder serializes with Newtonsoft.Json, along with
 * its nested line-item type. Every property carries a DataMember attribute, and the snake_case
 * ones also carry a matching JsonProperty name, so the posted JSON uses those names. Properties
 * with no explicit name take the camelCase names produced by PostOrder's contract resolver. The
 * string fields for card, promo code, activation and front name default to empty strings, so an
 * order without them posts "" rather than null. CaltezaVersion is filled in for each new instance
 * from the executing assembly.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace LormeDor.Front.Plugins.CaltezaPosServer.CaltezaApiClient 
{
    [DataContract]
    public class CaltezaOrder
    {
        [DataMember]
        public string CscId { get; set; }
        
        [DataMember]
        public string Number { get; set; }

        [DataMember(Name = @"ref_author")]
        [JsonProperty("ref_author")]
        public string RefAuthor { get; set; }

        [DataMember]
        public string Author { get; set; }

        /// <summary>
        /// Serialized to whole seconds with no zone, so the server reads these as local times of
        /// the posting machine.
        /// </summary>
        [DataMember(Name = @"date_open")]
        [JsonProperty("date_open")]
        public DateTime DateOpen { get; set; }

        [DataMember(Name = @"date_closed")]
        [JsonProperty("date_closed")]
        public DateTime DateClosed { get; set; }

        [DataMember]
        public int Guests { get; set; }

        [DataMember]
        public string Workplace { get; set; }

        /// <summary>
        /// Total and the payment fields are independent decimals; nothing in this class checks that
        /// they add up.
        /// </summary>
        [DataMember]
        public decimal Total { get; set; }

        [DataMember(Name = @"bank_pay")]
        [JsonProperty("bank_pay")]
        public decimal BankPay { get; set; }

        [DataMember(Name = @"bonus_pay")]
        [JsonProperty("bonus_pay")]
        public decimal BonusPay { get; set; }

        [DataMember(Name = @"cash_pay")]
        [JsonProperty("cash_pay")]
        public decimal CashPay { get; set; }

        [DataMember(Name = @"cash_change")]
        [JsonProperty("cash_change")]
        public decimal CashChange { get; set; }

        [DataMember(Name = @"bonus_buy")]
        [JsonProperty("bonus_buy")]
        public decimal BonusBuy { get; set; }

        /// <summary>
        /// Defaults to empty, so an order with no bound card still sends the field as an empty
        /// string rather than null.
        /// </summary>
        [DataMember(Name = @"card_ref")]
        [JsonProperty("card_ref")]
        public string CardRef { get; set; } = "";

        [DataMember(Name = @"card_number")]
        [JsonProperty("card_number")]
        public string CardNumber { get; set; } = "";

        [DataMember]
        public string Promocode { get; set; } = "";

        [DataMember(Name = @"card_activation")]
        [JsonProperty("card_activation")]
        public string CardActivation { get; set; } = "";

        [DataMember(Name = @"front_name")]
        [JsonProperty("front_name")]
        public string FrontName { get; set; } = "";

        [DataMember(Name = @"calteza_version")]
        [JsonProperty("calteza_version")]
        public string CaltezaVersion { get; set; } = Assembly.GetExecutingAssembly().FullName +
                                                  @" Version:" + Assembly.GetExecutingAssembly().GetName().Version;

        /// <summary>
        /// Has no initializer, so it stays null, and is sent as null, unless the caller assigns a
        /// list.
        /// </summary>
        [DataMember]
        public List<Product> Orderdetails { get; set; }

        /// <summary>
        /// One order line; its fields are written with the same name rules as the enclosing order.
        /// </summary>
        public class Product
        {
            [DataMember(Name = @"nom_ref")]
            [JsonProperty("nom_ref")]
            public Guid NomRef { get; set; }

            [DataMember]
            public string Name { get; set; }

            [DataMember]
            public decimal Price { get; set; }

            [DataMember(Name = @"price_release")]
            [JsonProperty("price_release")]
            public decimal PriceRelease { get; set; }

            [DataMember]
            public decimal Qty { get; set; }

            /// <summary>
            /// An integer, unlike Price and Qty, so a fractional discount cannot be sent.
            /// </summary>
            [DataMember]
            public int Discount { get; set; }

            [DataMember]
            public string Category { get; set; } = "";

            [DataMember(Name = @"bonus_percent")]
            [JsonProperty("bonus_percent")]
            public int BonusPercent { get; set; }

            /// <summary>
            /// The flags here are sent as integers rather than JSON booleans.
            /// </summary>
            [DataMember(Name = @"is_cert")]
            [JsonProperty("is_cert")]
            public int IsCert { get; set; }

            [DataMember(Name = @"is_bonus_buy")]
            [JsonProperty("is_bonus_buy")]
            public int IsBonusBuy { get; set; }
        }
    }
}
