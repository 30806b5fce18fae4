using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace BelbeTra.VendingMachines.Tagging.Core {
    public static class TextUtils {
        public const double CK_SubtitleRate = 1.0;

        public const double CK_FontSize = 1.0;

        public const double CK_IncreaseFontFactor = 0.1;
        public const double CK_IncreaseSubtitleFontFactor = 0.1;

        /// <summary>
        /// Finds the largest font size, growing in steps of 0.1 from 1.0, at which the text still
        /// fits both width and height of the print area. When the title is emphasized, it then
        /// shrinks the subtitle ratio so the title grows until it no longer fits.
        /// </summary>
        public static void GetRatesForText(string text, FontFamily font, double printAreaWidth, double printAreaHeight, bool emphasizeTitle, out double fontSize, out double subtitleRate) {
            CultureInfo ci = new CultureInfo("pt-BR");
            Typeface typeFace = new Typeface(font, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            FormattedText ft = new FormattedText(text, ci, FlowDirection.LeftToRight, 
                                                 typeFace, CK_FontSize, Brushes.Black);
            ft.TextAlignment = TextAlignment.Center;

            double delta;
            double deltaSubtitle = delta = 1.0;
            int pos = text.IndexOf("\r\n");
            bool textHasSubtitle = pos != -1;
            bool hasTitle = pos > 0 && text.Substring(0, pos).Trim() != string.Empty;
            // Title emphasis needs a CRLF with non-blank text before it. A leading CRLF or a blank
            // first line falls back to uniform sizing.
            bool rotateFromTitle = emphasizeTitle && textHasSubtitle && hasTitle;
            // Text made only of CR/LF characters skips the fitting loop and keeps font size 1.0.
            if (text.Trim(new char[] { '\r', '\n' }) != string.Empty) {
                do {
                    delta += CK_IncreaseFontFactor;
                    if (rotateFromTitle) {
                        // The title (text before the first CRLF) is drawn at delta divided by
                        // deltaSubtitle, so a ratio below 1.0 makes the title larger than the
                        // rest.
                        ft.SetFontSize(delta * (1.0 / deltaSubtitle), 0, pos);
                        ft.SetFontSize(delta, pos, text.Length - pos);
                    } else {
                        ft.SetFontSize(delta);
                    }
                } while (ft.Width < printAreaWidth && ft.Height < printAreaHeight);
                delta -= CK_IncreaseFontFactor;
                fontSize = delta;
                if (rotateFromTitle) {
                    do {
                        deltaSubtitle -= CK_IncreaseSubtitleFontFactor;
                        ft.SetFontSize(delta * (1.0 / deltaSubtitle), 0, pos);
                        ft.SetFontSize(delta, pos, text.Length - pos);
                    } while (ft.Width < printAreaWidth && ft.Height < printAreaHeight);
                    // Undoes the last subtitle step that overflowed.
                    deltaSubtitle += CK_IncreaseSubtitleFontFactor;
                }
            } else {
                fontSize = delta;
            }
            // Without emphasis the rate stays 1.0.
            subtitleRate = deltaSubtitle;
        }

        public static GeometryGroup BuildGeometry(string text, FontFamily font, Size printArea, bool emphasizeTitle, bool geometryForFrontSide = false) {
            CultureInfo ci = new CultureInfo("pt-BR");
            Typeface typeFace = new Typeface(font, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            FormattedText ft = new FormattedText(text, ci, FlowDirection.LeftToRight, typeFace, CK_FontSize, Brushes.Black);
            ft.TextAlignment = TextAlignment.Center;

            // This splits at the first '\r', while GetRatesForText splits at "\r\n" and also
            // requires a non-blank title. A text with a lone CR or a blank title is therefore
            // sized uniformly, and drawn so with a subtitleRate of 1.0.
            int pos = text.IndexOf('\r');
            bool hasSubtitle = pos != -1;
            bool rotateFromTitle = emphasizeTitle && hasSubtitle;
            double fontSize, subtitleRate;
            GetRatesForText(text, font, printArea.Width, printArea.Height, emphasizeTitle, out fontSize, out subtitleRate);
            if (rotateFromTitle) {
                ft.SetFontSize(fontSize * (1.0 / subtitleRate), 0, pos);
                ft.SetFontSize(fontSize, pos, text.Length - pos);
            } else {
                ft.SetFontSize(fontSize);
            }

            // The geometry is built at origin (0,0) with centered alignment. Any positioning
            // inside the print area is left to the caller.
            // A text with no glyphs, such as blank text, gives an empty geometry that is not a
            // group, and an empty group stands for it.
            return ft.BuildGeometry(new System.Windows.Point(0, 0)) as GeometryGroup ?? new GeometryGroup();
        }

        /// <summary>
        /// Chooses the front or back text and font of the tag, but always uses the same print area
        /// and emphasis setting for both sides.
        /// </summary>
        public static GeometryGroup BuildGeometry(Tag tagToPrint, bool geometryForFrontSide = false) {
            string text = geometryForFrontSide ? tagToPrint.TextToEngraveOnFront : tagToPrint.TextToEngraveOnBack;
            FontFamily font = geometryForFrontSide ? tagToPrint.FontToEngraveOnFront : tagToPrint.FontToEngraveOnBack;
            return BuildGeometry(text, font, tagToPrint.PrintArea, tagToPrint.PrintInfo.EmphasizeTitle, geometryForFrontSide);
        }
    }
}
