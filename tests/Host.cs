using System.Collections.Generic;
using System.Drawing;
using TalviMex.Controls;
using TalviMex.Manager;

// System.Drawing under Mono is not safe to use from tests running side by side.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TalviMex.Tests
{
	/// <summary>Does the host's part for the tests, the way the example program does it.</summary>
	internal static class Host
	{
		internal static Worksheet NewWorksheet() { return new Worksheet(new SessionProfile()); }

		/// <summary>Makes a region through MathImpl's menu button and adds it to the worksheet.</summary>
		internal static MathRegion NewRegion(Worksheet worksheet) {
			var plugin = new MathImpl();
			((IPlugin)plugin).Initialize();
			var args = new MenuButtonArgs();
			((IPluginCustomRegion)plugin).GetMenuItems(worksheet.SessionProfile)[0].Action(args);
			worksheet.Add(args.CurrentRegion);
			return (MathRegion)args.CurrentRegion;
		}

		/// <summary>Types keys: each character is one key, "{NAME}" is one key with the text NAME.</summary>
		internal static MathRegion Type(this MathRegion region, string keys) {
			for (int i = 0; i < keys.Length; i++) {
				int close = keys[i] == '{' ? keys.IndexOf('}', i) : -1;
				if (close > i + 1) {
					region.OnCommandSend(keys.Substring(i + 1, close - i - 1));
					i = close;
				}
				else region.OnCommandSend(keys[i].ToString());
			}
			return region;
		}

		/// <summary>Types each formula into a new region, leaves it and runs the evaluation pass.</summary>
		internal static List<MathRegion> Sheet(params string[] formulas) {
			Worksheet worksheet = NewWorksheet();
			var regions = new List<MathRegion>();
			foreach (string formula in formulas) {
				regions.Add(NewRegion(worksheet).Type(formula).Type("{ENTER}"));
				worksheet.Evaluate();
			}
			return regions;
		}

		internal static MouseEventOptions Mouse(float x, float y, MouseEventOptions.ButtonsType button = MouseEventOptions.ButtonsType.Left) {
			return new MouseEventOptions(x, y, button);
		}

		/// <summary>Where the caret stands at {term, offset}, after layout.</summary>
		internal static Rectangle At(MathRegion region, int term, int offset) {
			region.PrePainter();
			region.CurrentTermIndexes = new[] { term, offset };
			return region.CurrentCursorLocation;
		}

		/// <summary>Drags the resize handle at the bottom right of the matrix term (where the caret after it ends) by (dx, dy).</summary>
		internal static void DragHandle(this MathRegion region, int term, float dx, float dy) {
			Rectangle c = At(region, term, 0);
			region.OnMouseDown(Mouse(c.Right, c.Bottom));
			region.OnMouseMove(Mouse(c.Right + dx, c.Bottom + dy));
			region.OnMouseUp(Mouse(c.Right + dx, c.Bottom + dy));
		}

		/// <summary>The region's terms as "text" items, e.g. "x 2 +".</summary>
		internal static string Postfix(this RegionEvaluable region) {
			var texts = new List<string>();
			foreach (Term t in region.Terms) texts.Add(t.Text);
			return string.Join(" ", texts);
		}
	}
}
