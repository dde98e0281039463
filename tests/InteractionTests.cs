/*
 * Drives a math region the way an editor user does, then checks the text, indexes, pixels and
 * saved attributes that result. It covers mouse presses and drags, painting into a bitmap,
 * clipboard copy and paste, XML save and load, history steps, renaming, special characters,
 * previous-character edits, conversion to a text region and search. The private helpers save a
 * region into a fresh "math" element, paint it after PrePainter has laid it out, and count pixels
 * that match a test. At, Mouse and DragHandle come from Host through the static using.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using TalviMex.Controls;
using TalviMex.Manager;
using Xunit;
using static TalviMex.Tests.Host;
using MouseButton = TalviMex.Manager.MouseEventOptions.ButtonsType;

namespace TalviMex.Tests
{
	/// <summary>One short test per use, started where its user starts it: mouse, painting, clipboard, storage,
	/// undo, rename, special characters, previous character, conversion to text and search.</summary>
	public class InteractionTests
	{
		/// <summary>
		/// The element is created by a new document but never appended to it; ToXml writes the
		/// region's attributes and content into it.
		/// </summary>
		private static XmlElement Save(MathRegion r) {
			XmlElement e = new XmlDocument().CreateElement("math");
			r.ToXml(new StorageWriter(e), new FileParsingContext());
			return e;
		}

		/// <summary>
		/// PrePainter runs first so that Size is current when the bitmap is sized to it.
		/// </summary>
		private static Bitmap Paint(MathRegion r) {
			r.PrePainter();
			Bitmap bitmap = TalviMex.Drawing.Graphics.Specifics.CreateBitmap(r.Size.Width, r.Size.Height);
			using (var g = TalviMex.Drawing.Graphics.Specifics.GraphicsFromBitmap(bitmap))
				r.OnPaint(new PaintEventOptions(g, new RectangleF(0, 0, bitmap.Width, bitmap.Height)));
			return bitmap;
		}

		/// <summary>
		/// Visits every pixel of the bitmap and counts those for which match returns true.
		/// </summary>
		private static int CountPixels(Bitmap b, Func<Color, bool> match) {
			int n = 0;
			for (int x = 0; x < b.Width; x++)
				for (int y = 0; y < b.Height; y++)
					if (match(b.GetPixel(x, y))) n++;
			return n;
		}

		[Fact]
		public void ResizeMatricesWithTheMouse() {
			MathRegion r = Host.NewRegion(Host.NewWorksheet()).Type("{mat(2;2)}1{RIGHT}2{RIGHT}3{RIGHT}4=");
			int steps = r.HistorySteps.Count;
			// Dragging the handle of term 6 outward grows the input grid, and the new cells hold
			// placeholders, so an error is reported; the drag is one history step.
			r.DragHandle(6, 40, 40);
			Assert.StartsWith("1 2 #", r.Postfix());
			Assert.Contains(" 3 4 #", r.Postfix());
			Assert.NotEmpty(r.ErrorText);
			Assert.Equal(steps + 1, r.HistorySteps.Count);
			// Dragging the mat term's handle back by the same distance restores the 2x2 input and
			// clears the error.
			r.DragHandle(Array.FindIndex(r.Terms, t => t.Text == "mat"), -40, -40);
			Assert.Equal("mat(1;2;3;4;2;2)=mat(1;2;3;4;2;2)@#", r.ToString());
			Assert.Empty(r.ErrorText);
			// Dragging term 13, in the answer, inward clips the shown result to one cell; the clip
			// is saved as matrixOptions "0,0,1,1".
			r.DragHandle(13, -60, -60);
			Assert.Equal("mat(1;2;3;4;2;2)=mat(1;1;1)@#", r.ToString());
			Assert.Equal("0,0,1,1", Save(r).GetAttribute("matrixOptions"));
			r.DragHandle(10, 60, 60);
			Assert.Equal("mat(1;2;3;4;2;2)=mat(1;2;3;4;2;2)@#", r.ToString());
			// Each of the four drags added one history step.
			Assert.Equal(steps + 4, r.HistorySteps.Count);
		}

		[Fact]
		public void LayoutAndPainting() {
			List<MathRegion> r = Host.Sheet("a/b", "a+b", "q+1=");
			// The fraction is taller than the sum; pixels with red above 150 and green below 80
			// appear only in the painted error region.
			Bitmap fraction = Paint(r[0]), sum = Paint(r[1]), error = Paint(r[2]);
			Assert.True(r[0].Size.Height > r[1].Size.Height);
			Assert.True(CountPixels(fraction, c => c.A > 0) > 20);
			Assert.Equal(0, CountPixels(sum, c => c.A > 0 && c.R > 150 && c.G < 80));
			Assert.True(CountPixels(error, c => c.A > 0 && c.R > 150 && c.G < 80) > 5);
			// after a line break the rest of the formula, its answer too, follows on the new line
			MathRegion broken = Host.NewRegion(Host.NewWorksheet()).Type("a+b*c{LEFT}{LEFT}{LEFT}\n=");
			// The term four from the end, in the answer, lies wholly below the first term, so the
			// answer moved to the new line too.
			Assert.True(At(broken, broken.Terms.Length - 4, 0).Y > At(broken, 0, 0).Bottom);
		}

		[Fact]
		public void CaretAndSelectionWithTheMouse() {
			MathRegion r = Host.NewRegion(Host.NewWorksheet()).Type("a+bc*d");
			// In postfix order term 1 is "bc" and term 2 is "d", so b and d are their rectangles.
			Rectangle b = At(r, 1, 0), d = At(r, 2, 0);
			r.CurrentTermIndexes = new[] { 0, 0 };
			// A click just inside the left edge of "bc" puts the caret at its start, [1, 0].
			r.OnMouseDown(Mouse(b.X, b.Y + 2));
			r.OnMouseUp(Mouse(b.X, b.Y + 2));
			Assert.Equal(new[] { 1, 0 }, r.CurrentTermIndexes);
			// A second press at the same spot selects the term itself, range 1 to 1.
			r.OnMouseDown(Mouse(b.X, b.Y + 2));
			Assert.Equal(new[] { 1, 1 }, r.SelectedTermsIndexes);
			r.OnMouseUp(Mouse(b.X, b.Y + 2));
			r.OnMouseDown(Mouse(b.X, b.Y + 2));
			// Pressing on "bc" and dragging to "d" selects terms 1 to 3, which also takes in the
			// "*" term.
			r.OnMouseMove(Mouse(d.X, d.Y + 2));
			r.OnMouseUp(Mouse(d.X, d.Y + 2));
			Assert.Equal(new[] { 1, 3 }, r.SelectedTermsIndexes);
			// A right press leaves the current selection as it is.
			r.OnMouseDown(Mouse(d.X, d.Y + 2, MouseButton.Right));
			Assert.Equal(new[] { 1, 3 }, r.SelectedTermsIndexes);
			// a double click on the units placeholder asks the host for units, starting from the result's
			MathRegion u = Host.NewRegion(Host.NewWorksheet()).Type("2*'m=");
			Rectangle units = At(u, u.Terms.Length - 3, 0);
			// Two presses on the units placeholder make a double click, and the host is asked for
			// units starting from "'m", the result's unit.
			for (int i = 0; i < 2; i++) u.OnMouseDown(Mouse(units.X, units.Y + 2));
			Assert.Equal("'m", Assert.Single(u.LastEntryInfoRequest).Text);
		}

		[Fact]
		public void Clipboard() {
			Worksheet w = Host.NewWorksheet();
			// Copying a full selection puts the formula text on the clipboard.
			MathRegion r = Host.NewRegion(w).Type("x+2{SELECTALL}");
			Assert.True(r.Copy(w.Clipboard));
			Assert.Equal("x+2", w.Clipboard.GetData(DataFormats.UnicodeText));
			MathRegion u = Host.NewRegion(w).Type("2*'m=");
			// Copying the answer part gives its value and unit followed by the empty units slot.
			u.SelectedTermsIndexes = new[] { 3, u.Terms.Length - 2 };
			Assert.True(u.Copy(w.Clipboard));
			Assert.Equal("2*'m*#", w.Clipboard.GetData(DataFormats.UnicodeText));
			// Copying every term gives the input, the answer and the units slot in one string.
			u.SelectedTermsIndexes = new[] { 0, u.Terms.Length - 1 };
			Assert.True(u.Copy(w.Clipboard));
			Assert.Equal("2*'m=2*'m@#", w.Clipboard.GetData(DataFormats.UnicodeText));
			MathRegion p = Host.NewRegion(w);
			// Pasted text is parsed into terms, here into the postfix "a b +".
			w.Clipboard.SetData("a+b", DataFormats.UnicodeText);
			Assert.True(p.Paste(w.Clipboard));
			Assert.Equal("a b +", p.Postfix());
			MathRegion t = Host.NewRegion(w).Type("\"ab{LEFT}");
			// Pasting into a text term inserts the characters at the caret, between "a" and "b".
			w.Clipboard.SetData("c d", DataFormats.UnicodeText);
			Assert.True(t.Paste(w.Clipboard));
			Assert.Equal("\"ac db\"", TermsConverter.DecodeText(Assert.Single(t.Terms).Text, null));
		}

		[Fact]
		public void SaveAndLoad() {
			// Attributes changed on the saved element must be read by FromXml and written back
			// unchanged by the next save.
			MathRegion r = Host.Sheet("1/3=")[0];
			XmlElement e = Save(r);
			e.SetAttribute("decimalPlaces", "5");
			e.SetAttribute("matrixOptions", "0,0,2,3");
			e.SetAttribute("breaking", "2");
			e.SetAttribute("fraction-type", "fraction");
			MathRegion loaded = Host.NewRegion(Host.NewWorksheet());
			loaded.FromXml(new StorageReader(e), new FileParsingContext());
			XmlElement again = Save(loaded);
			Assert.Equal(r.ToString(), loaded.ToString());
			foreach (string key in new[] { "decimalPlaces", "matrixOptions", "breaking" })
				Assert.Equal(e.GetAttribute(key), again.GetAttribute(key));
			// The attribute read as "fraction-type" is written back as "fractionType".
			Assert.Equal("fraction", again.GetAttribute("fractionType"));
			e.SetAttribute("significantDigitsMode", "true");
			// With this file version set in the context, a saved significantDigitsMode comes back
			// as trailingZeros; with the default context no trailingZeros attribute is written.
			loaded.FromXml(new StorageReader(e), new FileParsingContext { Version = new Version(0, 99, 6000) });
			Assert.Equal("true", Save(loaded).GetAttribute("trailingZeros"));
			loaded.FromXml(new StorageReader(e), new FileParsingContext());
			Assert.False(Save(loaded).HasAttribute("trailingZeros"));
		}

		[Fact]
		public void Undo() {
			MathRegion r = Host.NewRegion(Host.NewWorksheet()).Type("x+1");
			// A history step captures the text, the line break and options such as TrailingZeros,
			// and two different states give unequal steps.
			HistoryStepBase before = r.GetHistoryStep();
			int height = r.Size.Height;
			r.Type("2{HOME}\n");
			r.TrailingZeros = true;
			HistoryStepBase after = r.GetHistoryStep();
			Assert.NotEqual(before, after);
			before.Apply(r);
			Assert.Equal("x+1", r.ToString());
			Assert.False(r.TrailingZeros);
			Assert.Equal(before, r.GetHistoryStep());
			// Size is recomputed only by PrePainter, so it is called before each height check
			// after a step is applied.
			r.PrePainter();
			Assert.Equal(height, r.Size.Height);
			after.Apply(r);
			Assert.Equal(after, r.GetHistoryStep());
			r.PrePainter();
			Assert.True(r.Size.Height > height);
		}

		[Fact]
		public void Rename() {
			MathRegion r = Host.NewRegion(Host.NewWorksheet()).Type("x+x*2{HOME}{RIGHT}");
			// With the caret after "x", rename mode makes typing change every "x" in the formula,
			// and the mode stays on while typing.
			r.StartRename();
			Assert.True(r.Rename);
			r.Type("y");
			Assert.True(r.Rename);
			Assert.Equal("xy+xy*2", r.ToString());
			r.StopRename();
			Assert.False(r.Rename);
			r.StartRename();
			Assert.False(r.Type("{END}").Rename); // the caret left the term
		}

		[Fact]
		public void SpecialCharacterMode() {
			MathRegion r = Host.NewRegion(Host.NewWorksheet()).Type("a*b{LEFT}{LEFT}");
			r.SetSpecCharsMode(true);
			// In this mode "+" is kept as a character of the name "a+" instead of an operator;
			// moving the caret out of the term turns the mode off.
			r.Type("+");
			Assert.Equal("a+ b *", TermsConverter.DecodeText(r.Postfix(), null));
			Assert.True(r.IsSpecCharsMode);
			r.Type("{RIGHT}{RIGHT}");
			Assert.False(r.IsSpecCharsMode);
		}

		[Fact]
		public void PreviousCharacter() {
			MathRegion typed = Host.NewRegion(Host.NewWorksheet()).Type("ab");
			IRegionWithEditableText text = typed;
			char letter;
			// TryGetPreviousChar gives the character before the caret, and SetPreviousChar
			// replaces it; typing then continues after the new character.
			Assert.True(text.TryGetPreviousChar(out letter));
			Assert.Equal('b', letter);
			Assert.True(text.SetPreviousChar('β'));
			Assert.Equal("aβ", typed.ToString());
			Assert.Equal("aβc", typed.Type("c").ToString());

			Worksheet w = Host.NewWorksheet();
			// αb is defined first, so changing "a" to "α" in the next region makes the name αb,
			// which evaluates to 7.
			MathRegion defined = Host.NewRegion(w).Type("αb:7{ENTER}");
			w.Evaluate();
			MathRegion next = Host.NewRegion(w).Type("ab{LEFT}");
			text = next;
			Assert.True(text.TryGetPreviousChar(out letter));
			Assert.Equal('a', letter);
			Assert.True(text.SetPreviousChar('α'));
			next.Type("=");
			w.Evaluate();
			Assert.Equal(new[] { "αb:7", "αb=7@#" }, new[] { defined.ToString(), next.ToString() });
		}

		[Fact]
		public void ConvertToText() {
			Worksheet w = Host.NewWorksheet();
			MathRegion r = Host.NewRegion(w).Type("x");
			// A region holding one name converts to a focused TextRegion that keeps its font
			// height, color and border, and its text is put before value: "x" and "y" give "xy".
			r.FontHeight = 17; r.TextColor = Color.Blue; r.Border = true;
			string value = "y";
			RegionBase text;
			Assert.True(r.TryConvertToText(ref value, out text));
			Assert.IsType<TextRegion>(text);
			Assert.Equal(new object[] { 17f, Color.Blue, true, true }, new object[] { text.FontHeight, text.TextColor, text.Border, text.Focused });
			Assert.Equal("xy", value);
			// A formula that is more than one name does not convert, and text is set to null.
			Assert.False(Host.NewRegion(w).Type("x+1").TryConvertToText(ref value, out text));
			Assert.Null(text);
		}

		[Fact]
		public void Search() {
			MathRegion r = Host.NewRegion(Host.NewWorksheet()).Type("ab+ab*c");
			List<ExtendedSearchEntry> found;
			// "ab" is found in terms 0 and 1, the two "ab" names in postfix order.
			Assert.True(r.TrySearch("ab", new MatchingOptions(), out found));
			Assert.Equal(new[] { 0, 1 }, found.ConvertAll(f => f.TermIndex));
			// A search with no match returns false and an empty list.
			Assert.False(r.TrySearch("q", new MatchingOptions(), out found));
			Assert.Empty(found);
		}
	}
}
