/*
 * Supplies the three fonts the setup UI uses, and every read creates a new Font object. If a named
 * font cannot be created, CreateFont falls back to the generic sans-serif family at the same size,
 * and the requested style is dropped.
 */
using System.Drawing;

namespace Torvonix.Setup
{
	internal static class UIPreferences
	{
		internal static Font HeaderTextFont
		{
			get
			{
				return CreateFont("Tahoma", 10f, FontStyle.Regular);
			}
		}
		internal static Font FixedWidthFont
		{
			get
			{
				return CreateFont("Courier New", 12f, FontStyle.Regular);
			}
		}
		internal static Font NormalText
		{
			get
			{
				return CreateFont("Verdana", 8f, FontStyle.Regular);
			}
		}

		private static Font CreateFont(string name, float size, FontStyle style)
		{
			try
			{
				return new Font(name, size, style);
			}
			catch
			{
				return new Font(FontFamily.GenericSansSerif, size);
			}
		}
	}
}
