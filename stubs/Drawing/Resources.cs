// Stand-in for the host program's API (drawing resources), each backed by its System.Drawing counterpart.
using System;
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
			if (font == null) font = new Font(FontFamily.Name, System.Math.Max(Size, 0.1f), (FontStyle)(int)Style);
			return font;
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

	[Flags]
	public enum StringOptionsFlags { None = 0, MeasureTrailingSpaces = 0x800 }

	/// <summary>Text layout options; GenericTypographic gives a new instance each time.</summary>
	public class StringOptions
	{
		private StringOptions() { }
		public static StringOptions GenericTypographic { get { return new StringOptions(); } }
		public StringOptionsFlags FormatFlags { get; set; }

		private StringFormat format;

		internal StringFormat ToStringFormat() {
			StringFormatFlags flags = StringFormat.GenericTypographic.FormatFlags | (StringFormatFlags)(int)FormatFlags;
			if (format == null || format.FormatFlags != flags) {
				format = (StringFormat)StringFormat.GenericTypographic.Clone();
				format.FormatFlags = flags;
			}
			return format;
		}
	}

	public static class TalviMexColors
	{
		public static Color RegularText { get { return Color.Black; } }
	}
}
