/*
 * Checks the math region end to end through the test Host. Each fact builds a worksheet and
 * regions, then drives them with key strings in which braces name special keys. It compares
 * ToString, Postfix or answer properties against fixed text. An evaluated region prints its input,
 * then "=" and the answer, then "@" and the units slot, with "#" marking an empty placeholder.
 * Regions made by Host.Sheet are checked with no Evaluate call of their own, while answer options
 * changed later are each followed by ws.Evaluate before the check.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using TalviMex.Controls;
using TalviMex.Manager;
using Xunit;

namespace TalviMex.Tests
{
	/// <summary>One short test per use, started where its user starts it: registration, typing, evaluation,
	/// display options, definitions, errors, units, matrices and region queries.</summary>
	public class EvaluationTests
	{
		[Fact]
		public void RegisterTheMathRegion() {
			var profile = new SessionProfile();
			IPluginCustomRegion plugin = new MathImpl();
			// Before Initialize the plugin reports no clipboard formats; the check after it
			// expects Unicode text, so Initialize must run before the formats are read.
			Assert.Null(plugin.SupportedClipboardFormats);
			((IPlugin)plugin).Initialize();
			Assert.Equal("math", plugin.TagName);
			Assert.Equal(typeof(MathRegion), plugin.RegionType);
			Assert.Equal(new[] { DataFormats.UnicodeText }, plugin.SupportedClipboardFormats);
			// Exactly one menu button is offered; its text is looked up in the current language's
			// GUI strings of the profile passed in.
			MenuButton button = Assert.Single(plugin.GetMenuItems(profile));
			Assert.Equal(profile.CurrentLanguage.StringsGUI[714], button.Text);
			Assert.Equal(Keys.Alt | Keys.Oemplus, button.ShortcutKey);
			Assert.Equal(MenuButtonBehavior.MenuOnly, button.Behavior);
			Assert.Equal(0, button.Index);
			var args = new MenuButtonArgs();
			// Running the button's action leaves a new, empty MathRegion in args.CurrentRegion,
			// the same kind of region CreateNew returns.
			button.Action(args);
			Assert.True(Assert.IsType<MathRegion>(args.CurrentRegion).IsEmpty());
			Assert.True(Assert.IsType<MathRegion>(plugin.CreateNew(profile)).IsEmpty());
		}

		[Fact]
		public void TypeAndEditAFormula() {
			Worksheet ws = Host.NewWorksheet();
			// Every call makes a fresh region in the shared worksheet, so each formula below
			// starts from an empty region.
			Func<string, MathRegion> type = keys => Host.NewRegion(ws).Type(keys);
			Assert.Equal("x 2 +", type("x+2").Postfix());
			// "2x" is shown as the product 2*x, and the two {RIGHT} presses step past the closing
			// of the bracket, so "/c" divides the whole bracket.
			Assert.Equal("2*x+(a+b)/c", type("2x +(a+b{RIGHT}{RIGHT}/c").ToString());
			// {^2} adds a squared power in one key, and a backslash starts a square root around
			// what follows.
			Assert.Equal("a^2+b^2+sqrt(x)", type("a^2 +b{^2} +\\x").ToString());
			// "[" after a name gives an el term and {mat(2;2)} a 2x2 grid filled cell by cell with
			// {RIGHT}; the printed mat lists the four cells, then the row and column counts.
			Assert.Equal("sin(x;y)+el(a;1)+mat(1;2;3;4;2;2)",
				type("sin(x;y{RIGHT}{RIGHT} +a[1{RIGHT} +{mat(2;2)}1{RIGHT}2{RIGHT}3{RIGHT}4").ToString());
			Assert.Equal("\"a\\002B\\b\"", type("\"a+b").ToString()); // "+" in a text is an (encoded) character
			Assert.Equal("a+b", type("a+b)").ToString()); // ")" makes no sense there
			// {BACK} on a character, then on an operator; {DELETE} after {HOME}
			MathRegion r = type("ab+2{BACK}");
			// Deleting the only digit leaves a placeholder, and the caret indexes now point at
			// term 1, that placeholder in postfix order.
			Assert.Equal("ab+#", r.ToString());
			Assert.Equal(new[] { 1, -1 }, r.CurrentTermIndexes);
			// A second {BACK} removes the operator together with its placeholder operand.
			Assert.Equal("ab", r.Type("{BACK}").ToString());
			Assert.Equal("b", r.Type("{HOME}{DELETE}").ToString());
			Assert.Equal(new[] { 0, -1 }, r.CurrentTermIndexes);
			// On a formula of a single term, select all gives the range 0 to 0.
			Assert.Equal(new[] { 0, 0 }, r.Type("{END}{SELECTALL}").SelectedTermsIndexes);
			Assert.Equal("x*2", type("x+2{LEFT}{BACK}*").ToString()); // a deleted operator leaves a gap for the next one
			r = type("x+2{SLEFT}{SLEFT}");
			// Two shift-left presses select terms 0 to 2, the whole formula, so deleting them
			// leaves one placeholder.
			Assert.Equal(new[] { 0, 2 }, r.SelectedTermsIndexes);
			Assert.Equal("#", r.Type("{DELETE}").ToString());
			// a line break after "a" keeps the formula and adds a line
			r = type("a+b{LEFT}{LEFT}\n");
			Assert.Equal("a+b", r.ToString());
			// The break changes only the layout, which grows taller; {ENTER} then takes the focus
			// away from the region.
			Assert.True(r.Size.Height > type("a+b").Size.Height);
			Assert.False(r.Type("{ENTER}").Focused);
		}

		[Fact]
		public void NumericEvaluation() {
			// Host.Sheet builds the regions top to bottom, so "x:3" is known to the formula after
			// it: 3^2+1 gives 10.
			List<MathRegion> r = Host.Sheet("2+3*4=", "x:3", "x^2 +1=", "1/3=");
			Assert.Equal("2+3*4=14@#", r[0].ToString());
			Assert.Equal("x^2+1=10@#", r[2].ToString());
			// With default options 1/3 is shown as a decimal with three places.
			Assert.Equal("1/3=0.333@#", r[3].ToString());
		}

		[Fact]
		public void ResultDisplayOptions() {
			Worksheet ws = Host.NewWorksheet();
			MathRegion r = Host.NewRegion(ws).Type("1/3=");
			MathAnswer a = r.Answer;
			a.DecimalPlaces = 5; ws.Evaluate();
			Assert.Equal("1/3=0.33333@#", r.ToString());
			// FractionType AsIs keeps the exact fraction instead of the decimal.
			a.FractionType = FractionsType.AsIs; ws.Evaluate();
			Assert.Equal("1/3=1/3@#", r.ToString());
			r = Host.NewRegion(ws).Type("1234.5=");
			a = r.Answer;
			// With trailing zeros the result is padded to the three default places: 1234.5 becomes
			// 1234.500.
			a.TrailingZeros = true; ws.Evaluate();
			Assert.Equal("1234.5=1234.500@#", r.ToString());
			// At zero places the midpoint 1234.5 rounds up to 1235 by default; with ToEven it goes
			// to the even 1234.
			a.DecimalPlaces = 0; ws.Evaluate();
			Assert.Equal("1234.5=1235@#", r.ToString());
			a.Rounding = MidpointRounding.ToEven; ws.Evaluate();
			Assert.Equal("1234.5=1234@#", r.ToString());
			// 1234.5 has four integer digits, more than the threshold of 3, so it is shown as a
			// mantissa with three places times 10^3.
			a.DecimalPlaces = 3; a.ExponentialThreshold = 3; ws.Evaluate();
			Assert.Equal("1234.5=1.234*10^3@#", r.ToString());
			// In significant digits mode three places keep three digits, 1230, and the raised
			// threshold of 5 keeps it out of exponent form.
			a.SignificantDigitsMode = true; a.ExponentialThreshold = 5; ws.Evaluate();
			Assert.Equal("1234.5=1230@#", r.ToString());
		}

		[Fact]
		public void SymbolicEvaluation() {
			// "{==}" asks for a symbolic answer: the defined x is substituted as 9 while the
			// unknown y stays, and the region switches to symbolic optimization.
			List<MathRegion> r = Host.Sheet("x:3", "x^2 +y{==}");
			Assert.Equal("x^2+y=9+y@#", r[1].ToString());
			Assert.Equal(OptimizationType.Symbolic, r[1].Optimization);
		}

		[Fact]
		public void Definitions() {
			List<MathRegion> r = Host.Sheet("b+1=", "a:2", "f(t{RIGHT}{RIGHT}:t^2", "f(a{RIGHT}{RIGHT}+1=", "b:1");
			// A definition is stored as the parameter, then the function name, then the body, then
			// ":"; term 1 is the name f, typed as a function.
			Assert.Equal("t f t 2 ^ :", r[2].Postfix());
			Assert.Equal(TermType.Function, r[2].Terms[1].Type);
			// f(a) uses a:2 from above, so 2^2+1 gives 5.
			Assert.Equal("f(a)+1=5@#", r[3].ToString());
			Assert.Equal("b+1=#@#", r[0].ToString()); // b is defined only below
		}

		[Fact]
		public void Errors() {
			Worksheet ws = Host.NewWorksheet();
			// An undefined name gives a "#" answer with an error text, and ErrorTerm is the index
			// of the offending term, here 0 for q.
			MathRegion r = Host.NewRegion(ws).Type("q+1=");
			Assert.Equal("q+1=#@#", r.ToString());
			Assert.Equal("The variable q is not defined", r.ErrorText);
			Assert.Equal(0, r.ErrorTerm);
			r.Type("{HOME}{DELETE}2");
			ws.Evaluate();
			Assert.Equal("2+1=3@#", r.ToString());
			// Once the name is replaced and the sheet evaluated again, the error index returns to
			// -1 and the text is empty.
			Assert.Equal(-1, r.ErrorTerm);
			Assert.Equal("", r.ErrorText);
			// "=" after a lone undefined name makes a definition with a placeholder value, not an
			// error.
			r = Host.NewRegion(ws).Type("y=");
			Assert.Equal("y:#", r.ToString());
			Assert.Equal("", r.ErrorText);
			Assert.Equal("y:5", r.Type("5").ToString());
		}

		[Fact]
		public void Units() {
			Worksheet ws = Host.NewWorksheet();
			// The sum of two lengths is given in the first unit: 2 m plus 30 cm is 2.3 m.
			MathRegion r = Host.NewRegion(ws).Type("2*'m +30*'cm=");
			Assert.Equal("2*'m+30*'cm=2.3*'m@#", r.ToString());
			// Typing a unit into the answer's units slot converts the result to it: 2.3 m is 230
			// cm, and the unit moves behind "@".
			r.Type("{END}{LEFT}{LEFT}'cm{ENTER}");
			ws.Evaluate();
			Assert.Equal("2*'m+30*'cm=230@'cm", r.ToString());
		}

		[Fact]
		public void Matrices() {
			Worksheet ws = Host.NewWorksheet();
			// The matrix answer is drawn as a grid, and MatrixSizeOriginal keeps its full 2x2
			// size.
			MathRegion r = Host.NewRegion(ws).Type("{mat(2;2)}1{RIGHT}2{RIGHT}3{RIGHT}4 =");
			Assert.Equal("mat(1;2;3;4;2;2)=mat(1;2;3;4;2;2)@#", r.ToString());
			Assert.Equal(new Size(2, 2), r.Answer.MatrixSizeOriginal);
			Assert.True(r.Size.Height > Host.NewRegion(ws).Type("1=").Size.Height); // a grid, not a row
			// a 30x30 result (cell = its column) shows the top-left 25x25 block, then the clip's 3x2
			var cells = new List<Term>();
			// 900 cells whose text is i % 30, so each cell holds its column, then the counts 30
			// and 30 and a mat term over all 902 operands.
			for (int i = 0; i < 900; i++) cells.Add(new Term((i % 30).ToString(), TermType.String, 0));
			cells.AddRange(new[] { new Term("30", TermType.String, 0), new Term("30", TermType.String, 0), new Term("mat", TermType.Function, 902) });
			r = Host.NewRegion(ws);
			// The terms go straight into the region through OnCommandSend instead of being typed.
			r.OnCommandSend(cells.ToArray());
			r.Type("=");
			string[] shown = Array.ConvertAll(r.Answer.Terms, t => t.Text);
			// 625 shown cells plus the two counts and the mat term give 628 terms.
			Assert.Equal(25 * 25 + 3, shown.Length);
			Assert.Equal(new[] { "24", "0" }, new[] { shown[24], shown[25] }); // rows are cut after column 25
			Assert.EndsWith(";24;25;25)@#", r.ToString());
			Assert.Equal(new Size(30, 30), r.Answer.MatrixSizeOriginal);
			// A clip 3 wide and 2 high, applied by PrePainter, shows two rows of columns 0 to 2
			// followed by the counts 2 and 3.
			r.Answer.ClipMatrix = new Rectangle(0, 0, 3, 2);
			r.PrePainter();
			Assert.EndsWith("=mat(0;1;2;0;1;2;2;3)@#", r.ToString());
			Assert.Equal(new Size(30, 30), r.Answer.MatrixSizeOriginal);
		}

		[Fact]
		public void RegionQueries() {
			Worksheet ws = Host.NewWorksheet();
			MathRegion r = Host.NewRegion(ws);
			// A new region is empty, cannot be evaluated and prints as one placeholder.
			Assert.True(r.IsEmpty());
			Assert.False(r.CheckEvaluability());
			Assert.Equal("#", r.ToString());
			Assert.True(r.Type("=").IsEmpty()); // #=#@# is all placeholders
			r = Host.NewRegion(ws).Type("x:12");
			Assert.True(r.CheckEvaluability());
			Assert.Equal(RegionSelectionStatus.NumberSelect, r.GetSelectionStatus());
			// Selecting only the first character, the name x, changes the status from number to
			// constant selection, and x is the one side element.
			Assert.Equal(RegionSelectionStatus.ConstantSelect, r.Type("{HOME}{SRIGHT}").GetSelectionStatus());
			Assert.Equal("x", Assert.Single(r.GetSideElements()).Text);
			Assert.Equal(RegionSelectionStatus.ExpressionSelect, r.Type("{SELECTALL}").GetSelectionStatus());
			// Selecting all gives an expression selection with three side elements.
			Assert.Equal(3, r.GetSideElements().Length);
			// a clone is independent; hiding the input leaves the result alone
			r = Host.NewRegion(ws).Type("2+3*4=");
			// Edits to the clone leave the original's input and answer untouched.
			var c = (MathRegion)r.Clone();
			c.Type("{HOME}{DELETE}5");
			Assert.StartsWith("5+3*4=", c.ToString());
			Assert.Equal("2+3*4=14@#", r.ToString());
			int width = r.Size.Width;
			((IRegionWithInputData)r).InputDataVisibility = false;
			Assert.True(r.Size.Width < width / 2);
		}
	}
}
