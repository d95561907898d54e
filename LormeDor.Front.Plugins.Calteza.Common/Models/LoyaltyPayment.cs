/*
 * Payment of a sum toward an order with a given payment type, checked through DataAnnotations.
 */
namespace LormeDor.Front.Plugins.Calteza.Common.Models
{
    using System;
    using System.ComponentModel.DataAnnotations;

    public class LoyaltyPayment
    {
        [Required]
        public Guid OrderId { get; set; }

        [Required]
        public Guid PaymentTypeId { get; set; }

        /// <summary>
        /// Decimal cannot be null, so a zero sum passes Required.
        /// </summary>
        [Required]
        public decimal Sum { get; set; }
    }
}
