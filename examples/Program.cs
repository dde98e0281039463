using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using TalviMex.Controls;
using TalviMex.Drawing;
using TalviMex.Manager;

/// <summary>
/// Does the host's part and no more: loads the plug-in class MathImpl, makes one region per
/// argument through its menu button, types the argument into it key by key ("{NAME}" is one key),
/// leaves it and runs the worksheet's evaluation pass; then prints every region and draws them all
/// into one PNG (--png FILE, default worksheet.png).
/// </summary>
internal static class Program
{
	private static int Main(string[] args) {
		string png = "worksheet.png";
		var inputs = new List<string>();
		for (int i = 0; i < args.Length; i++) {
			if (args[i] == "--png" && i + 1 < args.Length) png = args[++i];
			else inputs.Add(args[i]);
		}

		var profile = new SessionProfile();
		var worksheet = new Worksheet(profile);
		var plugin = new MathImpl();
		((IPlugin)plugin).Initialize();
		MenuButton button = ((IPluginCustomRegion)plugin).GetMenuItems(profile)[0];
		foreach (string input in inputs) {
			var buttonArgs = new MenuButtonArgs();
			button.Action(buttonArgs);
			worksheet.Add(buttonArgs.CurrentRegion);
			foreach (string key in Keys(input)) buttonArgs.CurrentRegion.OnCommandSend(key);
			buttonArgs.CurrentRegion.OnCommandSend("ENTER");
			worksheet.Evaluate();
		}

		int width = 1, height = 0;
		foreach (RegionBase region in worksheet.Regions) {
			string error = ((RegionEvaluable)region).ErrorText;
			Console.WriteLine(region + (string.IsNullOrEmpty(error) ? "" : "    error: " + error));
			region.PrePainter();
			width = System.Math.Max(width, region.Size.Width + 20);
			height += region.Size.Height + 10;
		}
		Bitmap bitmap = TalviMex.Drawing.Graphics.Specifics.CreateBitmap(width, height + 10);
		using (IGraphics g = TalviMex.Drawing.Graphics.Specifics.GraphicsFromBitmap(bitmap)) {
			g.FillRectangle(new ColorBrush(Color.White), 0, 0, width, height + 10);
			float y = 10;
			foreach (RegionBase region in worksheet.Regions) {
				region.OnPaint(new PaintEventOptions(g, new RectangleF(10, y, region.Size.Width, region.Size.Height)));
				y += region.Size.Height + 10;
			}
		}
		bitmap.Save(png, ImageFormat.Png);
		Console.WriteLine("drawn to " + png);
		return 0;
	}

	/// <summary>Each character is one key; "{NAME}" is one key with the text NAME.</summary>
	private static IEnumerable<string> Keys(string text) {
		for (int i = 0; i < text.Length; i++) {
			int close = text[i] == '{' ? text.IndexOf('}', i) : -1;
			if (close > i + 1) {
				yield return text.Substring(i + 1, close - i - 1);
				i = close;
			}
			else yield return text[i].ToString();
		}
	}
}
