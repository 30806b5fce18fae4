using System.Windows;
using System.Windows.Media;
using BelbeTra.CNC;
using BelbeTra.VendingMachines.Tagging.Objects;

namespace BelbeTra.VendingMachines.Tagging.Core
{
    /// <summary>
    /// One tag to engrave: its print limits, and the text and font the caller sets for each side.
    /// </summary>
    public class Tag
    {
        private PointD3D _engravingFrontOrigin;
        private PointD3D _engravingBackOrigin;

        public Tag(PrintInfo printInfo)
        {
            PrintInfo = printInfo;
        }

        public PrintInfo PrintInfo { get; private set; }

        public bool DoubleSided => PrintInfo.DoubleSided;

        public Size PrintArea => new Size(PrintInfo.PrintAreaWidth, PrintInfo.PrintAreaHeight);

        /// <summary>
        /// Parsed once and then kept: TagPrinter.ApplyCalibration changes this same instance.
        /// </summary>
        public PointD3D EngravingFrontOrigin => _engravingFrontOrigin ?? (_engravingFrontOrigin = PointD3D.Parse(PrintInfo.EngravingFrontOrigin));

        public PointD3D EngravingBackOrigin => _engravingBackOrigin ?? (_engravingBackOrigin = PointD3D.Parse(PrintInfo.EngravingBackOrigin));

        public string TextToEngraveOnFront { get; set; }

        public string TextToEngraveOnBack { get; set; }

        public FontFamily FontToEngraveOnFront { get; set; }

        public FontFamily FontToEngraveOnBack { get; set; }
    }
}
