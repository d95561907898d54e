/*
 * Bonus purchase tied to a specific table.
 */
namespace LormeDor.Front.Plugins.Calteza.Common.Models
{
    using System;
    using System.ComponentModel.DataAnnotations;
    
    public class BonusBuyOrder : BonusBuy
    {
        /// <summary>
        /// Guid is a value type, so Guid.Empty still passes Required.
        /// </summary>
        [Required]
        public Guid TableId { get; set; }
    }
}
