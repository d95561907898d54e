/*
 * Card-and-bonus-amount payload; the attributes drive DataAnnotations validation.
 */
namespace LormeDor.Front.Plugins.Calteza.Common.Models
{
    using System.ComponentModel.DataAnnotations;
    
    public class BonusBuy
    {
        /// <summary>
        /// Null, empty or whitespace-only card text fails validation.
        /// </summary>
        [Required(AllowEmptyStrings = false)]
        public string Card { get; set; }

        [Required]
        public int BonusAmount { get; set; }
    }
}
