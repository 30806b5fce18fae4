/*
 * Holds one global map from a font Source to the Source of its replacement, filled from
 * name:replacement strings.
 */
using System.Collections.Generic;
using System.Windows.Media;

namespace BelbeTra.VendingMachines.Tagging.Core
{
	public class FontReplacementList : Dictionary<string, string>
	{
		public static FontReplacementList CurrentlyList { get; private set; }

		static FontReplacementList()
		{
			CurrentlyList = new FontReplacementList();
		}

		public void SetReplacements(string[] replacements)
		{
			foreach (var rep in replacements)
			{
				// Splits at the first colon, so A:B:C maps A to B:C; entries with no colon or a
				// leading colon are skipped, and a repeated key makes Add throw.
				var index = rep.IndexOf(':');
				if (index > 0)
				{
					Add(rep.Substring(0, index), rep.Substring(index + 1, rep.Length - index - 1));
				}
			}
		}

		public FontFamily GetReplacementForFont(FontFamily font)
		{
			if (!ContainsKey(font.Source))
			{
				return font;
			}
			// Find returns null when the mapped family is not among the loaded fonts.
			return FontCollection.GetFontsAndReplacements()
				.Find(f => f.Source == this[font.Source]);
		}
	}
}
