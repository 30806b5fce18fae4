/*
 * Loads the font families embedded under the application's resources/fonts pack URI once, in the
 * static constructor, and hands out either that full list or a UI list without replacement targets
 * and with any family whose name contains maven first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace BelbeTra.VendingMachines.Tagging.Core
{
	public class FontCollection : List<FontFamily>
	{
		private static List<FontFamily> _allFonts;

		static FontCollection()
		{
			const string fontBasePath = "pack://application:,,,/resources/fonts/#";
			_allFonts = new List<FontFamily>(Fonts.GetFontFamilies(new Uri(fontBasePath)));
		}

		public static List<FontFamily> GetFontsAndReplacements()
		{
			// Returns the shared list itself, so a caller's changes are seen by every later
			// caller.
			return _allFonts;
		}

		public static List<FontFamily> GetFontsForUI()
		{
			var fonts = new List<FontFamily>(_allFonts);
			foreach (var family in FontReplacementList.CurrentlyList.Values)
			{
				fonts.RemoveAll(f => f.Source == family);
			}
			var mavenFont = fonts.FirstOrDefault(f => f.FamilyNames.ToList().Exists(n => n.Value.ToLower().Contains("maven")));
			if (mavenFont != null)
			{
				fonts.Remove(mavenFont);
				// Sorting by Source happens only when that family is found; otherwise the list
				// keeps load order.
				fonts = fonts.OrderBy(f => f.Source).ToList();
				fonts.Insert(0, mavenFont);
			}
			return fonts;
		}
	}
}
