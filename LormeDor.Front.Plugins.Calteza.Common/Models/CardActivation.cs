/*
 * Card activation payload: the card string plus a reference Guid.
 */
namespace LormeDor.Front.Plugins.Calteza.Common.Models
{
    using System;
    using System.ComponentModel.DataAnnotations;

    public class CardActivation
    {
        [Required(AllowEmptyStrings = false)]
        public string Card { get; set; }

        /// <summary>
        /// No attribute here, so Guid.Empty is accepted.
        /// </summary>
        public Guid RefCard { get; set; }
    }
}
