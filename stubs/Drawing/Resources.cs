// Stand-in for the host program's API (drawing resources), each backed by its System.Drawing counterpart.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace TalviMex.Drawing
{
	[Flags]
	public enum FontfaceStyle { Regular = 0, Bold = 1, Italic = 2 }

	public class FontFamilyInfo
	{
		public FontFamilyInfo(string name) { Name = name; }
		public string Name { get; private set; }
	}

	/// <summary>A font; compared by reference.</summary>
	public class FontInfo
	{
		/// <summary>
		/// The host's operator symbol font, whose glyphs sit on other code points; it stands in as
		/// DejaVu Sans with the operator glyphs mapped back to their characters.
		/// </summary>
		public const string SymbolFamily = "TalviMex Symbols";
		private static readonly Dictionary<string, string> symbolGlyphs = new Dictionary<string, string> {
			{ "\u00B9\u00BA", ":=" }, { "\u00B2", "\u2213" }, { "K", "\u2260" }, { "L", "\u2264" }, { "M", "\u2265" }, { "'", "\u2020" },
			{ "\u00B3", "\u2227" }, { "\u00B4", "\u2228" }, { "\u00B5", "\u2295" }, { "?", "\u2261" }, { "@", "\u2248" }, { "N", "\u2249" },
			{ "J", " " }, { "*", "\u00B7" }
		};
		private Font font;

		public FontInfo(FontFamilyInfo family, float size, FontfaceStyle style) {
			FontFamily = family;
			Size = size;
			Style = style;
		}
		public FontFamilyInfo FontFamily { get; private set; }
		/// <summary>Size in points.</summary>
		public float Size { get; private set; }
		public FontfaceStyle Style { get; private set; }
		/// <summary>Line height in pixels (96 dpi).</summary>
		public float Height { get { return ToFont().GetHeight(96f); } }

		internal Font ToFont() {
			// Unknown family names fall back to the default sans-serif font.
			if (font == null) font = new Font(FontFamily.Name == SymbolFamily ? "DejaVu Sans" : FontFamily.Name, System.Math.Max(Size, 0.1f), (FontStyle)(int)Style);
			return font;
		}
		/// <summary>The characters that show the given text in this font.</summary>
		internal string Glyphs(string text) {
			string glyph;
			return FontFamily.Name == SymbolFamily && symbolGlyphs.TryGetValue(text, out glyph) ? glyph : text;
		}
	}

	public class ColorBrush
	{
		private readonly Color color;
		private SolidBrush brush;

		public ColorBrush(Color color) { this.color = color; }
		internal Brush ToBrush() { return brush ?? (brush = new SolidBrush(color)); }
	}

	public class ColorPen
	{
		private readonly Color color;
		private readonly float width;
		private Pen pen;

		public ColorPen(Color color, float width) { this.color = color; this.width = width; }
		internal Pen ToPen() { return pen ?? (pen = new Pen(color, width)); }
	}

	public static class TalviMexColors
	{
		public static Color RegularText { get { return Color.Black; } }
	}
}
