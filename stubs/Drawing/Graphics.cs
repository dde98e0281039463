// Stand-in for the host program's API (drawing): a thin layer handed on to System.Drawing.
using System;
using System.Drawing;
using SD = System.Drawing;

namespace TalviMex.Drawing
{
	/// <summary>Entry point to the platform's graphics.</summary>
	public static class Graphics
	{
		private static readonly GraphicsSpecifics specifics = new GraphicsSpecifics();
		public static GraphicsSpecifics Specifics { get { return specifics; } }
	}

	public class GraphicsSpecifics
	{
		public Bitmap CreateBitmap(int width, int height) {
			return new Bitmap(System.Math.Max(1, width), System.Math.Max(1, height));
		}
		public IGraphics GraphicsFromBitmap(Bitmap bitmap) {
			return new GdiGraphics(SD.Graphics.FromImage(bitmap));
		}
	}

	/// <summary>A drawing or measuring context.</summary>
	public interface IGraphics : IDisposable
	{
		SizeF MeasureString(string text, FontInfo font);
		SizeF MeasureString(string text, FontInfo font, float maxWidth, StringFormat format);
		void DrawString(string text, FontInfo font, ColorBrush brush, float x, float y, StringFormat format);
		void DrawPolyline(ColorPen pen, PointF[] points);
		void Translate(float dx, float dy);
		void FillRectangle(ColorBrush brush, float x, float y, float width, float height);
		void FillEllipse(ColorBrush brush, float x, float y, float width, float height);
		void DrawRectangle(ColorPen pen, float x, float y, float width, float height);
		void DrawLine(ColorPen pen, float x1, float y1, float x2, float y2);
	}

	internal sealed class GdiGraphics : IGraphics
	{
		private readonly SD.Graphics g;

		public GdiGraphics(SD.Graphics g) {
			this.g = g;
			g.SmoothingMode = SD.Drawing2D.SmoothingMode.AntiAlias;
			g.TextRenderingHint = SD.Text.TextRenderingHint.AntiAlias;
		}
		public SizeF MeasureString(string text, FontInfo font) {
			return g.MeasureString(font.Glyphs(text), font.ToFont());
		}
		public SizeF MeasureString(string text, FontInfo font, float maxWidth, StringFormat format) {
			// A zero width means no wrapping limit.
			SizeF area = maxWidth >= 1e6f ? SizeF.Empty : new SizeF(maxWidth, 0f);
			return g.MeasureString(font.Glyphs(text), font.ToFont(), area, format);
		}
		public void DrawString(string text, FontInfo font, ColorBrush brush, float x, float y, StringFormat format) {
			g.DrawString(font.Glyphs(text), font.ToFont(), brush.ToBrush(), x, y, format);
		}
		public void DrawPolyline(ColorPen pen, PointF[] points) {
			if (points.Length >= 2) g.DrawLines(pen.ToPen(), points);
		}
		public void Translate(float dx, float dy) { g.TranslateTransform(dx, dy); }
		public void FillRectangle(ColorBrush brush, float x, float y, float width, float height) {
			g.FillRectangle(brush.ToBrush(), x, y, width, height);
		}
		public void FillEllipse(ColorBrush brush, float x, float y, float width, float height) {
			g.FillEllipse(brush.ToBrush(), x, y, width, height);
		}
		public void DrawRectangle(ColorPen pen, float x, float y, float width, float height) {
			g.DrawRectangle(pen.ToPen(), x, y, width, height);
		}
		public void DrawLine(ColorPen pen, float x1, float y1, float x2, float y2) {
			g.DrawLine(pen.ToPen(), x1, y1, x2, y2);
		}
		public void Dispose() { g.Dispose(); }
	}
}
