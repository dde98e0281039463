using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml;
using TalviMex.Controls;
using TalviMex.Manager;
using TalviMex.Math.Numeric;
using TalviMex.Math.Symbolic;
using Xunit;

namespace TalviMex.Tests
{
	/// <summary>The rules the region's uses rest on: the editor's insertion and deletion, answer clipping and change
	/// detection, the tree queries behind mouse selection, the Terms setter, matrix resizing, legacy XML.</summary>
	public class RuleTests
	{
		[Theory]
		// At a name's right edge the operator binds to the name, at its left edge the gap goes left, inside it splits.
		[InlineData("x+y{LEFT}{LEFT}*", "x # * y +")]
		[InlineData("x+y{LEFT}*", "x # y * +")]
		[InlineData("ab{LEFT}+", "a b +")]
		// After a function call the operator takes the whole call.
		[InlineData("sin(x{RIGHT}+", "x sin # +")]
		// Unary at the start and after an operator; bracketed under an operator that binds tighter.
		[InlineData("x+y{HOME}-", "x - y +")]
		[InlineData("x+-", "x # - +")]
		[InlineData("x*-y", "x y - ( *")]
		public void Editor_OperatorByCaretPlace(string keys, string postfix) {
			Assert.Equal(postfix, Edited(keys));
		}

		[Theory]
		// Deleting an operator leaves "$"; the next operator replaces it, also from the edge of its left
		// operand when it binds no tighter than the operators passed; BACK on "$" joins the names.
		[InlineData("x+y{LEFT}{BACK}", "x y $")]
		[InlineData("x+y{LEFT}{BACK}*", "x y *")]
		[InlineData("a*b +c{LEFT}{BACK}{LEFT}{LEFT}+", "a b * c +")]
		[InlineData("a*b +c{LEFT}{BACK}{LEFT}{LEFT}^", "a b # ^ * c $")]
		[InlineData("x+y{LEFT}{BACK}{BACK}", "xy")]
		// BACK at an operator's edge selects its subtree; a selection is deleted to a placeholder.
		[InlineData("x+y{END}{BACK}", "x y + [0,2]")]
		[InlineData("x+y{END}{BACK}{BACK}", "#")]
		[InlineData("x+y{SLEFT}{DELETE}", "x # +")]
		// A placeholder operand goes with its operator, from either side.
		[InlineData("x+{BACK}{BACK}", "x")]
		[InlineData("x+{LEFT}{LEFT}{DELETE}", "x")]
		// DELETE takes the operator after the caret's left operand; at the end it only selects.
		[InlineData("a+b*c{DELETE}", "a b c * + [1,3]")]
		// A placeholder argument or one-column matrix cell is dropped; otherwise the matrix is selected.
		[InlineData("f(a;{BACK}{BACK}", "a f")]
		[InlineData("{mat(3;1)}1{RIGHT}{RIGHT}{BACK}{BACK}", "1 # 2 1 mat")]
		[InlineData("{mat(2;2)}1{RIGHT}2{RIGHT}{BACK}", "1 2 # # 2 2 mat [0,6]")]
		public void Editor_DeletesByCaretPlace(string keys, string postfix) {
			Assert.Equal(postfix, Edited(keys));
		}

		[Fact]
		public void Answer_ClipsMatrices() {
			var cells = new TNumber[30, 30];
			for (int i = 0; i < 30; i++)
				for (int j = 0; j < 30; j++) cells[i, j] = new TNumber(new TDouble(i * 30 + j));
			var answer = new MathAnswer(new SessionProfile());
			answer.Update(new TNumber(new TMatrix(cells)));
			Term[] t = answer.Terms;
			Assert.Equal(25 * 25 + 3, t.Length);
			Assert.Equal("31", t[26].Text); // cell (1,1): rows are read with the original 30 columns
			Assert.Equal(new Size(30, 30), answer.MatrixSizeOriginal);
			answer.ClipMatrix = new Rectangle(0, 0, 27, 26); // a nonzero clip wins, past 25 too
			t = answer.Terms;
			Assert.Equal("26 27 mat", Texts(t.Skip(t.Length - 3)));
			Assert.Equal(new Size(30, 30), answer.MatrixSizeOriginal);

			// A raw answer clips a matrix nested in an expression.
			var raw = cells.Cast<TNumber>().Select(c => new Term(c.ToString(), TermType.Variable, 0)).ToList();
			raw.AddRange(T("30 30"));
			raw.Add(new Term(Functions.Mat, TermType.Function, 902));
			raw.AddRange(T("1 +"));
			var none = new MathAnswer(new SessionProfile());
			none.Update(raw.ToArray());
			none.ClipMatrix = new Rectangle(0, 0, 2, 2);
			Assert.Equal(OptimizationType.None, none.CurrentOptimization);
			Assert.Equal("0 1 30 31 2 2 mat 1 +", Texts(none.Terms));
			Assert.Equal(new Size(30, 30), none.MatrixSizeOriginal);
		}

		[Fact]
		public void Answer_UpdateReportsChanges() {
			var answer = new MathAnswer(new SessionProfile());
			var two = new TNumber(new TDouble(2));
			Assert.True(answer.Update(two));
			Assert.Equal("2", Texts(answer.Terms));
			Assert.False(answer.Update(two));
			Assert.True(answer.Update(new TNumber(new TDouble(2)))); // numbers compare by reference
			Assert.Equal("2", Texts(answer.Terms));
			Assert.True(answer.Update(Name("x")));
			Assert.Equal("x", Texts(answer.Terms));
			Assert.False(answer.Update(Name("x"))); // symbolic results compare by value
			Assert.True(answer.Update(Name("y")));
		}

		[Fact]
		public void Painter_MouseSelectsTheSmallestWholeSubtree() {
			MathRegion r = Host.NewRegion(Host.NewWorksheet()).Type("a+b*c");
			Assert.Equal("a b c * +", r.Postfix());
			Assert.Equal("0,4", Drag(r, 0, 1));
			Assert.Equal("1,3", Drag(r, 1, 2));
			Assert.Equal("0,4", Drag(r, 2, 0));
			Assert.Equal("2,2", DoubleClick(r, 2));

			MathRegion e = Host.Sheet("2+3=")[0];
			Assert.Equal("2 3 + 5 # @ =", e.Postfix());
			Assert.Equal("0,6", Drag(e, 0, 3)); // input to answer: the whole equation
			Assert.Equal("3,5", Drag(e, 3, 4)); // answer to units: the "@" node
			Assert.Equal("0,2", Drag(e, 1, 0));
			Assert.Equal("3,3", DoubleClick(e, 3));
		}

		[Fact]
		public void TermsSetter_SplitsTheThreeLayouts() {
			var sp = new SessionProfile();
			var loose = (MathRegion)((IPluginCustomRegion)new MathImpl()).CreateNew(sp);
			loose.Terms = T("x 2 + 5 =");
			Assert.Equal("x 2 + 5 # @ =", loose.Postfix()); // not activated: the answer is kept

			MathRegion placed = Host.NewRegion(Host.NewWorksheet());
			placed.Terms = T("x 2 + 5 =");
			Assert.Equal("x 2 +", placed.Postfix()); // activated: the answer is cleared
			placed.Terms = T("x 5 'm @ =");
			Assert.Equal("x=5@'m", placed.ToString());
			placed.Terms = T("# # @");
			Assert.Equal("#", placed.Postfix()); // units without "=": the input is the left side
			placed.Terms = T("y");
			Assert.Equal("y", placed.Postfix());
		}

		[Fact]
		public void MatrixHandle_KeepsCellsInPlace() {
			MathRegion r = Host.NewRegion(Host.NewWorksheet()).Type("{mat(2;2)}a+b{RIGHT}{RIGHT}2{RIGHT}3{RIGHT}4");
			Assert.Equal("a b + 2 3 4 2 2 mat", r.Postfix());
			r.DragHandle(r.Terms.Length - 1, 40, 0);
			int cols = int.Parse(r.Terms[r.Terms.Length - 2].Text);
			Assert.True(cols > 2);
			string pad = Pad(cols - 2);
			Assert.Equal("a b + 2 " + pad + "3 4 " + pad + "2 " + cols + " mat", r.Postfix());
			r.DragHandle(r.Terms.Length - 1, -400, 0); // never below one column: the first column stays
			Assert.Equal("a b + 3 2 1 mat", r.Postfix());
			r.DragHandle(r.Terms.Length - 1, 0, -400);
			Assert.Equal("a b + 1 1 mat", r.Postfix());
			r.DragHandle(r.Terms.Length - 1, 0, 40);
			int rows = int.Parse(r.Terms[r.Terms.Length - 3].Text);
			Assert.Equal("a b + " + Pad(rows - 1) + rows + " 1 mat", r.Postfix());
		}

		[Fact]
		public void FromXml_ReadsLegacyKeysAndVersions() {
			// The old key alone and an unset version are read in SaveAndLoad; here the new key wins over the old one,
			// and significant digits force trailing zeros up to 0.99.6622 only.
			Assert.Equal("none", Reload("0.0", "fractionType", "none", "fraction-type", "fraction").GetAttribute("fractionType"));
			Assert.Equal("true", Reload("0.99.6622").GetAttribute("trailingZeros"));
			Assert.False(Reload("0.99.6623").HasAttribute("trailingZeros"));
		}

		private static string Edited(string keys) {
			MathRegion r = Host.NewRegion(Host.NewWorksheet()).Type(keys);
			int[] sel = r.SelectedTermsIndexes;
			return r.Postfix() + (sel[0] >= 0 ? " [" + sel[0] + "," + sel[1] + "]" : "");
		}
		private static Term[] T(string postfix) {
			return postfix.Split(' ').Select(s => "+=@".Contains(s) ? new Term(s, TermType.Operator, 2) : new Term(s, TermType.Variable, 0)).ToArray();
		}
		private static string Texts(IEnumerable<Term> terms) { return string.Join(" ", terms.Select(t => t.Text)); }
		private static string Pad(int n) { return string.Concat(Enumerable.Repeat("# ", n)); }
		private static MItem Name(string text) { return new MItem(new MItem[0], text, null, TermType.Variable, false, false); }

		private static MouseEventOptions Mouse(PointF p) { return Host.Mouse(p.X, p.Y); }
		/// <summary>The middle of a one-character term, from the caret before and after it.</summary>
		private static PointF At(MathRegion r, int term) {
			r.CurrentTermIndexes = new[] { term, -1 };
			Rectangle a = r.CurrentCursorLocation;
			r.CurrentTermIndexes = new[] { term, 0 };
			return new PointF((a.X + r.CurrentCursorLocation.X) / 2f, a.Y + a.Height / 2f);
		}
		private static string Drag(MathRegion r, int from, int to) {
			r.OnMouseDown(Mouse(At(r, from)));
			r.OnMouseMove(Mouse(At(r, to)));
			r.OnMouseUp(Mouse(At(r, to)));
			return string.Join(",", r.SelectedTermsIndexes);
		}
		private static string DoubleClick(MathRegion r, int term) {
			PointF p = At(r, term);
			for (int i = 0; i < 2; i++) {
				r.OnMouseDown(Mouse(p));
				r.OnMouseUp(Mouse(p));
			}
			return string.Join(",", r.SelectedTermsIndexes);
		}
		private static XmlElement Reload(string version, params string[] attributes) {
			var doc = new XmlDocument();
			XmlElement saved = doc.CreateElement("region"), again = doc.CreateElement("region");
			saved.SetAttribute("significantDigitsMode", "true");
			for (int i = 0; i < attributes.Length; i += 2) saved.SetAttribute(attributes[i], attributes[i + 1]);
			var sp = new SessionProfile();
			var region = (MathRegion)((IPluginCustomRegion)new MathImpl()).CreateNew(sp);
			region.FromXml(new StorageReader(saved), new FileParsingContext(sp) { Version = new Version(version) });
			region.ToXml(new StorageWriter(again), new FileParsingContext(sp));
			return again;
		}
	}
}
