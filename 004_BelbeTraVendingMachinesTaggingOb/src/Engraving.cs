/*
 * Plain mutable record of one engraving: card, front and back text and fonts, survey, upload flag
 * and identifiers. It holds no logic.
 */
using System;

namespace BelbeTra.VendingMachines.Tagging.Objects
{
    public class Engraving
    {
        public string Card { get; set; }

        public DateTime Date { get; set;}

        public string TextFront { get; set; }

        public string TextBack { get; set; }

        public string FontFront { get; set; }

        public string FontBack { get; set; }

        /// <summary>
        /// Nullable, so an unknown print time stays null instead of reading as zero.
        /// </summary>
        public double? TimeToPrint { get; set; }

        public string Survey { get; set; }

        public bool Uploaded { get; set; }

        /// <summary>
        /// Defaults to Guid.Empty until assigned.
        /// </summary>
        public Guid Id { get; set; }

        public string ProductId { get; set; }

        public string SerialNumber { get; set; }
    }
}
