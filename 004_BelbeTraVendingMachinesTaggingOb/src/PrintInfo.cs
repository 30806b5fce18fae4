/*
 * Layout limits for printing a tag: single or double sided, colour, line and character caps,
 * physical and printable sizes, and front and back origin strings.
 */
namespace BelbeTra.VendingMachines.Tagging.Objects
{
    public class PrintInfo
    {
        public bool DoubleSided { get; set; }

        public bool DarkColor { get; set; }

        public int MaxLines { get; set; }

        public int MaxCharsPerLine { get; set; }

        public bool EmphasizeTitle { get; set; }

        /// <summary>
        /// These sizes are floats, and no unit is fixed in this class.
        /// </summary>
        public float PhysicalWidth { get; set; }

        public float PhysicalHeight { get; set; }

        public float PrintAreaWidth { get; set; }

        public float PrintAreaHeight { get; set; }

        /// <summary>
        /// The origins stay as strings and are not parsed here.
        /// </summary>
        public string EngravingFrontOrigin { get; set; }

        public string EngravingBackOrigin { get; set; }    
    }
}
