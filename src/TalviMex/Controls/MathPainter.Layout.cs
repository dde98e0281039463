/*
 * Lays out, paints and hit-tests the merged term list of an equation. DoLayout runs Lay over every
 * root in post-order, so each Lay… method can size a term from its children's sizes; it then runs
 * Place top-down, which turns child offsets in rel into absolute boxes and axes and also records
 * the matrix resize handles. Paint, the caret query and the mouse handlers all read those arrays,
 * and they first call EnsureLayout so that the arrays match the current mem. Search only reads mem
 * and skips hidden terms, placeholders, operators and brackets.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using TalviMex.Manager;

namespace TalviMex.Controls
{
	/// <summary>
	/// Layout, painting and mouse part of the painter. Every term of the merged list gets a box for
	/// its subtree and a rectangle for its own glyph (DrawMemory.Location/Size), in region-local
	/// coordinates; PaintContext adds the clip origin when drawing.
	/// </summary>
	internal partial class MathPainter
	{
		private enum MarkKind { Text, Paren, Line, Radical }

		/// <summary>A piece of drawing that belongs to a term but is not its own glyph: separators,
		/// brackets, the fraction bar, the radical sign, ellipses of a clipped matrix.</summary>
		private sealed class Mark
		{
			public MarkKind Kind;
			public string Text;
			public RectangleF R;
		}

		private sealed class Item
		{
			/// <summary>
			/// Node is the child term the item stands for, or -1 for a gap, a mark or the owner's
			/// glyph. Own is 0 for anything else, 1 for the owner's glyph and 2 for its copy after
			/// a manual break.
			/// </summary>
			public int Node = -1;
			public int Own;
			public Mark Mark;
			/// <summary>
			/// A is the distance from the item's top to its axis. Arrange lines items up on it.
			/// </summary>
			public float W, H, A;
		}

		private struct Handle
		{
			public int Term;
			/// <summary>None for the input matrix's corner; an answer matrix has Right, Bottom and RightBottom.</summary>
			public MatrixSide Side;
			public RectangleF R;
		}

		/// <summary>
		/// The empty border around the whole layout. It is added on every side, and the returned
		/// size adds one more pixel.
		/// </summary>
		private const float Margin = 2f;

		// Subtree size and axis as measured, and each child's origin relative to its parent's.
		private float[] lw = new float[0], lh = new float[0], la = new float[0];
		private PointF[] rel = new PointF[0];
		// Where a subtree laid over several lines (a manual break) ends: x after its last line and
		// that line's axis, both from the subtree's top left; tx is -1 for a one-line subtree.
		private float[] tx = new float[0], ty = new float[0];
		// Placed subtree boxes and main axes.
		private RectangleF[] box = new RectangleF[0];
		private float[] axis = new float[0];
		// Caret x offsets in a leaf or a function name: [0] before the first unit, [k+1] after unit k.
		private float[][] charX = new float[0][];
		private string[] glyph = new string[0];
		private List<Mark>[] marks = new List<Mark>[0];
		private readonly List<Handle> handles = new List<Handle>();
		/// <summary>
		/// This is passed as the term argument to every Custom… drawing call in this class.
		/// </summary>
		private readonly DrawMemory origin = new DrawMemory("#", TermType.Variable);

		/// <summary>
		/// This is the mem array the layout was built for. IsLaidOut compares references, so only a
		/// different array triggers a new layout.
		/// </summary>
		private DrawMemory[] laidMem;
		private MathAnswer lastAnswer;
		private bool lastVisible = true;
		private PaintContext lctx;
		/// <summary>
		/// MeasureTerm sets this through ref during layout. DoLayout copies it to
		/// ctx.ContainsFields.
		/// </summary>
		private bool cf;
		private float fs = 12f;
		/// <summary>
		/// The term where the last mouse press landed, or -1. MouseMoveHandler extends the
		/// selection from it.
		/// </summary>
		private int anchor = -1;

		/// <summary>The root of the answer, or -1.</summary>
		private int AnswerRoot { get { return this.AnswerLength > 0 ? this.UnitsStart - 1 : -1; } }
		/// <summary>True when the layout belongs to the current merge.</summary>
		private bool IsLaidOut { get { return object.ReferenceEquals(this.laidMem, this.mem); } }

		#region Layout
		public System.Drawing.Size PrepareForPaint(MathRegion region, PaintContext ctx, Term[] input, MathAnswer answer, Term[] units, bool inputDataVisibility, int watch,
			TalviMex.Drawing.FontInfo font, bool focused, out float middleLine, out float baseLine) {
			// MergeEquation runs first because DoLayout sizes every array from the mem it leaves
			// behind.
			this.MergeEquation(region.SessionProfile, input, answer, units, watch);
			this.lastAnswer = answer;
			this.lastVisible = inputDataVisibility;
			if (font != null) this.fs = font.Size;
			SizeF s = this.DoLayout(ctx, out middleLine);
			// The base line lies 0.35 of the font size below the middle line. With fs 12 that is
			// 4.2 pixels lower.
			baseLine = middleLine + this.fs * 0.35f;
			// The size is rounded up, so a layout 40.2 wide reports 41.
			return new System.Drawing.Size((int)System.Math.Ceiling(s.Width), (int)System.Math.Ceiling(s.Height));
		}

		/// <summary>Lays the current merge out with ctx unless that is done already.</summary>
		private void EnsureLayout(PaintContext ctx) {
			if (!this.IsLaidOut) this.DoLayout(ctx, out _);
		}

		/// <summary>Lays out the merged list; middleLine is the main axis of the first line.</summary>
		private SizeF DoLayout(PaintContext ctx, out float middleLine) {
			int n = this.mem.Length;
			this.lctx = ctx;
			this.cf = false;
			// Every per-term array is reallocated at the current length. Indices from an earlier
			// merge therefore never read stale sizes.
			this.lw = new float[n]; this.lh = new float[n]; this.la = new float[n];
			this.rel = new PointF[n]; this.tx = new float[n]; this.ty = new float[n]; this.box = new RectangleF[n]; this.axis = new float[n];
			this.charX = new float[n][]; this.glyph = new string[n]; this.marks = new List<Mark>[n];
			this.handles.Clear();
			// Hidden flags and clipped counts are cleared first, because Lay and HideSubtree only
			// ever set them.
			for (int i = 0; i < n; i++) { this.mem[i].IsHidden = false; this.mem[i].HiddenRows = this.mem[i].HiddenCols = 0; }
			// Hidden input: the input and "=" are not drawn, only the result after them.
			if (!this.lastVisible && this.AnswerLength > 0) {
				for (int i = 0; i < this.InputLength; i++) this.mem[i].IsHidden = true;
				this.mem[n - 1].IsHidden = true;
			}
			int answerRoot = this.AnswerRoot, r, c;
			// The clipped counts are the original answer size minus the shape actually shown. An
			// original 10×10 answer shown as 5×5 gets 5 hidden rows and 5 hidden columns, which
			// LayMatrix draws as ellipses.
			if (answerRoot >= 0 && this.lastAnswer != null && this.TryMatShape(answerRoot, out r, out c) && this.lastAnswer.MatrixSizeOriginal != System.Drawing.Size.Empty) {
				this.mem[answerRoot].HiddenRows = System.Math.Max(0, this.lastAnswer.MatrixSizeOriginal.Height - r);
				this.mem[answerRoot].HiddenCols = System.Math.Max(0, this.lastAnswer.MatrixSizeOriginal.Width - c);
			}
			// Roots left to right (one, unless the list is malformed).
			List<Item> row = new List<Item>();
			List<int> roots = new List<int>();
			for (int i = 0; i < n; i++) {
				// A root is a term that is its own parent.
				if (this.parent[i] != i) continue;
				this.Lay(i);
				roots.Add(i);
				// A root laid out with no width is still placed, but it gets no gap in the row.
				if (this.lw[i] <= 0) continue;
				if (row.Count > 0) row.Add(Gap(this.fs / 2f));
				row.Add(this.Child(i));
			}
			float ax;
			// The owner is -1, so Arrange only fills rel for the roots and records no glyph or
			// marks.
			this.Arrange(-1, row, 0, 0, out ax);
			float right = 0, bottom = 0;
			foreach (int i in roots) {
				// Place works recursively, so placing each root places its whole subtree.
				this.Place(i, Margin + this.rel[i].X, Margin + this.rel[i].Y);
				right = System.Math.Max(right, this.box[i].Right);
				bottom = System.Math.Max(bottom, this.box[i].Bottom);
			}
			ctx.ContainsFields = this.cf;
			middleLine = Margin + ax;
			this.laidMem = this.mem;
			// The height is at least one font size, so an empty list still gives a usable box.
			return new SizeF(right + Margin + 1, System.Math.Max(bottom, this.fs) + Margin + 1);
		}

		private void HideSubtree(int i) {
			if (i < 0 || i >= this.mem.Length) return;
			// The subtree is taken as the contiguous run from FirstElement(i) up to i itself.
			for (int j = this.FirstElement(i); j <= i; j++) this.mem[j].IsHidden = true;
		}

		/// <summary>A sized function whose rows and cols are whole numbers that match its cells.</summary>
		private bool TryMatShape(int i, out int r, out int c) {
			r = c = 0;
			int[] args = this.mem[i].Args;
			// The last two arguments hold the row and column counts. Everything before them is the
			// cells.
			if (this.mem[i].Type != TermType.Function || !GlobalProfile.IsResizableFunction(this.mem[i].Text) || args.Length < 3) return false;
			if (!int.TryParse(this.user[args[args.Length - 2]].Text, out r) || !int.TryParse(this.user[args[args.Length - 1]].Text, out c)) return false;
			// The count must fill the cells exactly. For example, r 2 and c 3 need 6 cells, so 8
			// arguments in all.
			return r > 0 && c > 0 && r * c == args.Length - 2;
		}

		private void Lay(int i) {
			DrawMemory m = this.mem[i];
			int[] args = m.Args;
			// Every placement field is reset, because each layout writes the term's geometry from
			// scratch.
			m.Location = PointF.Empty; m.Size = SizeF.Empty; m.AltLoc = PointF.Empty;
			m.Duplicate = false; m.BreakIndex = false; m.FunctionTextBounds = RectangleF.Empty;
			this.tx[i] = -1;
			int r, c;
			bool mat = this.TryMatShape(i, out r, out c);
			// The row and column count terms are hidden before the children are laid, so they
			// measure zero and are never drawn.
			if (mat) { this.HideSubtree(args[args.Length - 2]); this.HideSubtree(args[args.Length - 1]); }
			// Children are laid before their parent because every Lay… method below reads their
			// lw, lh and la.
			foreach (int k in args) this.Lay(k);
			if (m.IsHidden) {
				// A hidden "=" still carries the visible result.
				if (args.Length == 2 && !this.mem[args[1]].IsHidden) {
					this.lw[i] = this.lw[args[1]]; this.lh[i] = this.lh[args[1]]; this.la[i] = this.la[args[1]];
					// The visible result sits at the hidden parent's origin, so it takes over the
					// whole box.
					this.rel[args[1]] = PointF.Empty;
				}
				else this.lw[i] = this.lh[i] = this.la[i] = 0;
				return;
			}
			// The order of these tests matters: "/" and "^" must be caught before the generic
			// binary case, and a valid matrix before the other function forms.
			if (args.Length == 0) this.LayLeaf(i);
			else if (m.Type == TermType.Operator && args.Length == 2 && m.Text == "/") this.LayFraction(i, args[0], args[1]);
			else if (m.Type == TermType.Operator && args.Length == 2 && m.Text == "^") this.LayPower(i, args[0], args[1]);
			else if (m.Type == TermType.Operator && args.Length == 2) this.LayBinary(i, args[0], args[1]);
			else if (m.Type == TermType.Operator && args.Length == 1) this.LayUnary(i, args[0]);
			else if (m.Type == TermType.Bracket && args.Length == 1) this.LayBracket(i, args[0]);
			else if (mat && m.Text == Functions.Mat) this.LayMatrix(i, r, c);
			else if (!this.IsCommonFunction(i) && m.Text == Functions.Sqrt && args.Length == 1) this.LaySqrt(i, args[0]);
			else if (!this.IsCommonFunction(i) && m.Text == Functions.El && args.Length == 2) this.LayIndex(i, args[0], args[1]);
			else if (!this.IsCommonFunction(i) && m.Text == Functions.Line) this.LayLines(i, args);
			else this.LayCall(i, args);
		}

		private void SetSize(int i, SizeF s, float a) { this.lw[i] = s.Width; this.lh[i] = s.Height; this.la[i] = a; }

		private void LayLeaf(int i) {
			DrawMemory m = this.mem[i];
			float last, center;
			SizeF s = this.lctx.MeasureTerm(m, m.Text, true, out last, out center, m.IndexStart, ref this.cf);
			// The units placeholder after an answer is a small box.
			if (m.Text == "#" && this.AnswerLength > 0 && this.UnitsLength == 1 && i == this.UnitsStart) {
				// As an example, a measured 10×20 box becomes 6×12. The axis moves to 6 + 0.15·fs
				// (7.8 when fs is 12), and the height becomes 13.8.
				s = new SizeF(s.Width * 0.6f, s.Height * 0.6f);
				center = s.Height / 2f + this.fs * 0.15f;
				s.Height += this.fs * 0.15f;
			}
			m.Size = s;
			this.SetSize(i, s, center);
			this.charX[i] = this.CharOffsets(m, m.Text);
		}

		private float[] CharOffsets(DrawMemory m, string text) {
			int n;
			// Caret stops follow the units returned by GetList, not single chars.
			List<string> units = TermsConverter.GetManager(this.sessionProfile, true).GetList(text, out n);
			bool dummy = false;
			// The width of the empty string is subtracted from each prefix so that only the glyphs
			// count.
			float pad = this.lctx.MeasureTerm(m, string.Empty, false, -1, ref dummy).Width;
			float[] xs = new float[units.Count + 1];
			string prefix = string.Empty;
			for (int k = 0; k < units.Count; k++) {
				prefix += units[k];
				// Each offset is kept at least as large as the one before. For example, with pad
				// 4, "a" measuring 11 and "ab" measuring 19, xs is {0, 7, 15}.
				xs[k + 1] = System.Math.Max(xs[k], this.lctx.MeasureTerm(m, prefix, false, -1, ref dummy).Width - pad);
			}
			return xs;
		}

		private void AddMark(int i, MarkKind kind, string text, RectangleF r) {
			if (this.marks[i] == null) this.marks[i] = new List<Mark>();
			this.marks[i].Add(new Mark { Kind = kind, Text = text, R = r });
		}

		/// <summary>
		/// A child item takes the subtree size and axis that Lay already computed for that child.
		/// </summary>
		private Item Child(int c) { return new Item { Node = c, W = this.lw[c], H = this.lh[c], A = this.la[c] }; }
		private static Item Gap(float w) { return new Item { W = w }; }
		/// <summary>
		/// An owner glyph made with Own puts its axis at half its height.
		/// </summary>
		private static Item Own(int kind, SizeF s) { return new Item { Own = kind, W = s.Width, H = s.Height, A = s.Height / 2f }; }
		private static Item MarkItem(MarkKind kind, string text, float w, float h, float a) {
			return new Item { Mark = new Mark { Kind = kind, Text = text }, W = w, H = h, A = a };
		}
		private Item ParenItem(string text, float h, float a) { return MarkItem(MarkKind.Paren, text, this.lctx.MeasureParenthesis(h, text).Width, h, a); }
		private Item TextItem(string text) {
			SizeF s = this.lctx.MeasureString(text, this.lctx.NormalFont);
			return MarkItem(MarkKind.Text, text, s.Width, s.Height, s.Height / 2f);
		}

		/// <summary>Lines the items up on a common axis from (dx, dy); sets child origins, the owner's
		/// glyph (Own 1), its duplicate (Own 2) and marks.</summary>
		private SizeF Arrange(int owner, List<Item> items, float dx, float dy, out float axisY) {
			float asc = 0, desc = 0, x = 0;
			foreach (Item t in items) {
				// Gaps have no height, so they do not stretch the row.
				if (t.H <= 0) continue;
				asc = System.Math.Max(asc, t.A);
				desc = System.Math.Max(desc, t.H - t.A);
			}
			foreach (Item t in items) {
				// Each item's top is placed so that its axis falls on the row axis. For example,
				// with asc 10, an item with A 4 starts 6 below dy.
				PointF pos = new PointF(dx + x, dy + asc - t.A);
				x += t.W;
				if (t.Node >= 0) this.rel[t.Node] = pos;
				if (owner < 0) continue;
				if (t.Own == 1) { this.mem[owner].Location = pos; this.mem[owner].Size = new SizeF(t.W, t.H); }
				else if (t.Own == 2) this.mem[owner].AltLoc = pos;
				if (t.Mark != null) this.AddMark(owner, t.Mark.Kind, t.Mark.Text, new RectangleF(pos, new SizeF(t.W, t.H)));
			}
			axisY = dy + asc;
			// The height is the largest ascent plus the largest descent. The width is the sum of
			// every item's width, gaps included.
			return new SizeF(x, asc + desc);
		}

		private SizeF OperatorGlyph(int i) {
			string g;
			SizeF s;
			// An operator with no symbol in the context is drawn as its own text, measured in the
			// operator font.
			if (!this.lctx.GetSymbolByOperator(this.mem[i].Text, out g, out s)) {
				g = this.mem[i].Text;
				s = this.lctx.MeasureEquationString(g, this.lctx.OperatorFont.Size, TermType.Operator);
			}
			this.glyph[i] = g;
			return s;
		}

		private void LayBinary(int i, int a, int b) {
			SizeF gs = this.OperatorGlyph(i);
			// "@" is set tight. Every other operator gets a sixth of the font size on each side.
			float pad = this.mem[i].Text == "@" ? 0 : this.fs / 6f;
			float ax;
			List<Item> row = new List<Item> { this.Child(a), Gap(pad), Own(1, gs), Gap(pad) };
			if (this.BreakIndex.Contains(i)) {
				// Manual line break: the right operand starts a new line, led by a copy of the operator.
				this.mem[i].BreakIndex = this.mem[i].Duplicate = true;
				// Both Arrange calls use i as owner: the first one sets Location from Own 1 and
				// the second sets AltLoc from Own 2.
				SizeF s1 = this.Arrange(i, row, 0, 0, out ax);
				// The second line starts 0.3·fs below the first. The axis reported for i is the
				// axis of the first line.
				float top = s1.Height + this.fs * 0.3f, ax2;
				SizeF s2 = this.Arrange(i, new List<Item> { Own(2, gs), Gap(pad), this.Child(b) }, 0, top, out ax2);
				this.SetSize(i, new SizeF(System.Math.Max(s1.Width, s2.Width), top + s2.Height), ax);
				this.SetTail(i, b, s2.Width, ax2);
				return;
			}
			if (this.tx[a] >= 0) {
				// The left operand ends on a lower line: the operator and the right operand follow
				// that last line, not the first one.
				List<Item> rest = new List<Item> { Gap(pad), Own(1, gs), Gap(pad), this.Child(b) };
				float restAx, shift;
				// This first pass only measures the rest, to learn its axis restAx.
				this.Arrange(-1, rest, 0, 0, out restAx);
				// The left operand is pushed down when the rest reaches higher above its axis than
				// a's last line does. With ty[a] 5 and restAx 8, shift is 3. With ty[a] 30 and
				// restAx 8, shift is 0, and the rest starts at y 22.
				shift = System.Math.Max(0, restAx - this.ty[a]);
				this.rel[a] = new PointF(0, shift);
				SizeF s3 = this.Arrange(i, rest, this.tx[a], shift + this.ty[a] - restAx, out ax);
				this.SetSize(i, new SizeF(System.Math.Max(this.lw[a], this.tx[a] + s3.Width), System.Math.Max(shift + this.lh[a], shift + this.ty[a] - restAx + s3.Height)), shift + this.la[a]);
				this.SetTail(i, b, this.tx[a] + s3.Width, ax);
				return;
			}
			row.Add(this.Child(b));
			this.SetSize(i, this.Arrange(i, row, 0, 0, out ax), ax);
			// A one-line binary whose right operand breaks takes its tail from b. The x and axis
			// arguments go unused in that case.
			if (this.tx[b] >= 0) this.SetTail(i, b, 0, 0);
		}

		/// <summary>Records where i's last line ends: at (x, axisY) or, when b itself ends on a lower line, where b does.</summary>
		private void SetTail(int i, int b, float x, float axisY) {
			// Offsets are measured from i's top left, so b's offset is added to b's own tail.
			if (this.tx[b] >= 0) { this.tx[i] = this.rel[b].X + this.tx[b]; this.ty[i] = this.rel[b].Y + this.ty[b]; }
			else { this.tx[i] = x; this.ty[i] = axisY; }
		}

		private void LayUnary(int i, int a) {
			SizeF gs = this.OperatorGlyph(i);
			float ax;
			// Only "!" is written after its operand; every other unary operator goes before it.
			List<Item> row = this.mem[i].Text == "!" ? new List<Item> { this.Child(a), Gap(1), Own(1, gs) } : new List<Item> { Own(1, gs), Gap(1), this.Child(a) };
			this.SetSize(i, this.Arrange(i, row, 0, 0, out ax), ax);
		}

		private void LayFraction(int i, int a, int b) {
			// The bar is a third of a font size wider than the wider part. For example, with fs 12
			// and widths 20 and 30, w is 34, so a sits at x 7 and b at x 2.
			float w = System.Math.Max(this.lw[a], this.lw[b]) + this.fs / 3f;
			float bar = this.lh[a] + 2f;
			this.rel[a] = new PointF((w - this.lw[a]) / 2f, 0);
			this.rel[b] = new PointF((w - this.lw[b]) / 2f, bar + 3f);
			this.SetSize(i, new SizeF(w, bar + 3f + this.lh[b]), bar);
			// The glyph rectangle is a strip 4 high centred on the bar. The axis of the fraction
			// is the bar itself.
			this.mem[i].Location = new PointF(0, bar - 2f);
			this.mem[i].Size = new SizeF(w, 4f);
			this.AddMark(i, MarkKind.Line, null, new RectangleF(1f, bar, w - 2f, 0));
		}

		private void LayPower(int i, int a, int b) {
			// The exponent's bottom sits a quarter font size below the base's axis.
			float lift = System.Math.Max(this.lh[b] - this.fs / 4f, this.lh[b] / 2f);
			float top = System.Math.Max(0, lift - this.la[a]);
			this.rel[a] = new PointF(0, top);
			this.rel[b] = new PointF(this.lw[a] + 1f, top + this.la[a] - lift);
			this.SetSize(i, new SizeF(this.lw[a] + 1f + this.lw[b], System.Math.Max(top + this.lh[a], top + this.la[a] - lift + this.lh[b])), top + this.la[a]);
			this.mem[i].Location = new PointF(this.lw[a], top);
			// The glyph for "^" is a strip 1 wide between the base and the exponent.
			this.mem[i].Size = new SizeF(1f, this.lh[a]);
		}

		private void LayBracket(int i, int a) {
			float h = this.lh[a] + 2f, ax;
			// The parentheses are 2 taller than the content, with their axis 1 lower, so they
			// stick out by 1 above and below.
			List<Item> row = new List<Item> { this.ParenItem("(", h, this.la[a] + 1f), Gap(1), this.Child(a), Gap(1), this.ParenItem(")", h, this.la[a] + 1f) };
			this.SetSize(i, this.Arrange(i, row, 0, 0, out ax), ax);
			// There is no Own item here, so Location stays at the origin and the glyph rectangle
			// covers the whole bracket.
			this.mem[i].Size = new SizeF(this.lw[i], this.lh[i]);
		}

		private void LayCall(int i, int[] args) {
			DrawMemory m = this.mem[i];
			float last, center, ax;
			SizeF ns = this.lctx.MeasureTerm(m, m.Text, true, out last, out center, m.IndexStart, ref this.cf);
			this.charX[i] = this.CharOffsets(m, m.Text);
			float asc = ns.Height / 2f, desc = ns.Height / 2f;
			// The parentheses must span the name and the tallest argument, measured separately
			// above and below the axis.
			foreach (int k in args) { asc = System.Math.Max(asc, this.la[k]); desc = System.Math.Max(desc, this.lh[k] - this.la[k]); }
			float h = asc + desc + 2f;
			List<Item> row = new List<Item> { new Item { Own = 1, W = ns.Width, H = ns.Height, A = center }, this.ParenItem("(", h, asc + 1f), Gap(1) };
			for (int k = 0; k < args.Length; k++) {
				if (k > 0) row.Add(this.TextItem(this.sessionProfile.ArgumentsSeparator + " "));
				row.Add(this.Child(args[k]));
			}
			row.Add(Gap(1));
			row.Add(this.ParenItem(")", h, asc + 1f));
			this.SetSize(i, this.Arrange(i, row, 0, 0, out ax), ax);
			// This rectangle marks the name only. InName, Hit and the caret use it, and Paint
			// draws the name only when it is not empty.
			m.FunctionTextBounds = new RectangleF(m.Location, m.Size);
		}

		private void LaySqrt(int i, int a) {
			float sw = this.fs * 0.7f, top = 3f;
			this.rel[a] = new PointF(sw + 2f, top);
			// The radical sign takes 0.7·fs of width before the operand. The operand starts 3
			// lower, which leaves room for the top stroke.
			this.SetSize(i, new SizeF(sw + 4f + this.lw[a], this.lh[a] + top + 1f), top + this.la[a]);
			this.mem[i].Size = new SizeF(this.lw[i], this.lh[i]);
			this.AddMark(i, MarkKind.Radical, null, new RectangleF(0, 1f, this.lw[i], this.lh[i] - 1f));
		}

		private void LayIndex(int i, int a, int b) {
			float drop = this.la[a];
			this.rel[a] = PointF.Empty;
			// The index's top is lowered by the base's axis, so the index begins at the base's
			// middle.
			this.rel[b] = new PointF(this.lw[a] + 1f, drop);
			this.SetSize(i, new SizeF(this.lw[a] + 1f + this.lw[b], System.Math.Max(this.lh[a], drop + this.lh[b])), this.la[a]);
			this.mem[i].Location = new PointF(this.lw[a], 0);
			this.mem[i].Size = new SizeF(1f, this.lh[a]);
		}

		private void LayLines(int i, int[] args) {
			float y = 0, w = 0;
			foreach (int k in args) {
				this.rel[k] = new PointF(6f, y);
				// Each line is stacked 3 below the previous one, indented 6 to leave room for the
				// vertical bar.
				y += this.lh[k] + 3f;
				w = System.Math.Max(w, this.lw[k]);
			}
			// The gap after the last line is removed again. With no arguments the height clamps to
			// 0.
			float h = System.Math.Max(0, y - 3f);
			this.SetSize(i, new SizeF(w + 6f, h), h / 2f);
			this.mem[i].Size = new SizeF(this.lw[i], h);
			this.AddMark(i, MarkKind.Line, null, new RectangleF(2f, 0, 0, h));
		}

		private void LayMatrix(int i, int rows, int cols) {
			DrawMemory m = this.mem[i];
			int[] args = m.Args;
			float gx = this.fs * 0.8f, gy = 2f, pad = 7f;
			float[] cw = new float[cols], asc = new float[rows], desc = new float[rows];
			for (int r = 0; r < rows; r++) {
				// Each row keeps at least half a font size above and below its axis, even when its
				// cells are smaller.
				asc[r] = desc[r] = this.fs / 2f;
				for (int c = 0; c < cols; c++) {
					// Cells are stored row-major. For example, in a 2×3 matrix, row 1 and column 2
					// is args[5].
					int k = args[r * cols + c];
					cw[c] = System.Math.Max(cw[c], this.lw[k]);
					asc[r] = System.Math.Max(asc[r], this.la[k]);
					desc[r] = System.Math.Max(desc[r], this.lh[k] - this.la[k]);
				}
			}
			float[] cx = new float[cols + 1], ry = new float[rows + 1];
			cx[0] = pad;
			// As an example, with fs 10 (gx 8) and column widths 10 and 20, cx is {7, 25, 53}. The
			// width then comes to 45 before the right pad and 52 after it.
			for (int c = 0; c < cols; c++) cx[c + 1] = cx[c] + cw[c] + gx;
			ry[0] = 1f;
			for (int r = 0; r < rows; r++) ry[r + 1] = ry[r] + asc[r] + desc[r] + gy;
			for (int r = 0; r < rows; r++)
				for (int c = 0; c < cols; c++) {
					int k = args[r * cols + c];
					// Each cell is centred in its column and set on its row's axis.
					this.rel[k] = new PointF(cx[c] + (cw[c] - this.lw[k]) / 2f, ry[r] + asc[r] - this.la[k]);
				}
			// The last column and the last row have no gap after them.
			float w = cx[cols] - gx, h = ry[rows] - gy;
			// A clipped answer shows an ellipsis after the last column and under the last row.
			if (m.HiddenCols > 0) {
				SizeF es = this.lctx.MeasureString("…", this.lctx.NormalFont);
				for (int r = 0; r < rows; r++) this.AddMark(i, MarkKind.Text, "…", new RectangleF(w + gx, ry[r] + asc[r] - es.Height / 2f, es.Width, es.Height));
				w += gx + es.Width;
			}
			if (m.HiddenRows > 0) {
				SizeF es = this.lctx.MeasureString("⋮", this.lctx.NormalFont);
				for (int c = 0; c < cols; c++) this.AddMark(i, MarkKind.Text, "⋮", new RectangleF(cx[c] + (cw[c] - es.Width) / 2f, h + gy, es.Width, es.Height));
				h += gy + es.Height;
			}
			w += pad;
			h += 1f;
			this.SetSize(i, new SizeF(w, h), h / 2f);
			m.Size = new SizeF(w, h);
			// Both brackets are 5 wide and span the full height, inside the pad of 7.
			this.AddMark(i, MarkKind.Paren, "[", new RectangleF(0, 0, 5f, h));
			this.AddMark(i, MarkKind.Paren, "]", new RectangleF(w - 5f, 0, 5f, h));
		}

		private void Place(int i, float ox, float oy) {
			DrawMemory m = this.mem[i];
			this.box[i] = new RectangleF(ox, oy, this.lw[i], this.lh[i]);
			this.axis[i] = oy + this.la[i];
			// Lay stored Location relative to the term's box. Place turns it into region-local
			// coordinates.
			m.Location = new PointF(m.Location.X + ox, m.Location.Y + oy);
			// Center and BaseLine keep the axis measured from the box top, not an absolute y.
			m.Center = this.la[i];
			m.BaseLine = this.la[i];
			if (m.Duplicate) m.AltLoc = new PointF(m.AltLoc.X + ox, m.AltLoc.Y + oy);
			if (!m.FunctionTextBounds.IsEmpty) m.FunctionTextBounds.Offset(ox, oy);
			if (this.marks[i] != null) foreach (Mark mk in this.marks[i]) mk.R.Offset(ox, oy);
			foreach (int k in m.Args) this.Place(k, ox + this.rel[k].X, oy + this.rel[k].Y);
			int r, c;
			// Handles are added only for visible terms that have a valid matrix shape.
			if (m.IsHidden || !this.TryMatShape(i, out r, out c)) return;
			RectangleF b = this.box[i];
			// An input matrix gets one handle, at its bottom-right corner. An answer matrix gets
			// handles at the middle of the right side, the middle of the bottom and the corner.
			if (i < this.InputLength) this.AddHandle(i, MatrixSide.None, b.Right, b.Bottom);
			else if (i == this.AnswerRoot) {
				this.AddHandle(i, MatrixSide.Right, b.Right, b.Y + b.Height / 2f);
				this.AddHandle(i, MatrixSide.Bottom, b.X + b.Width / 2f, b.Bottom);
				this.AddHandle(i, MatrixSide.RightBottom, b.Right, b.Bottom);
			}
		}

		private void AddHandle(int i, MatrixSide side, float x, float y) {
			// Each handle is a 6×6 square centred on its point.
			this.handles.Add(new Handle { Term = i, Side = side, R = new RectangleF(x - 3f, y - 3f, 6f, 6f) });
		}
		#endregion

		#region Paint
		public void Paint(MathRegion region, PaintContext ctx, int[] watch, int[] sel, ref int lc, int errorTerm, bool focused) {
			this.EnsureLayout(ctx);
			int n = this.mem.Length;
			// Selection, then the rename set, under the text.
			if (sel != null && sel.Length > 1 && sel[0] > -1 && sel[1] >= sel[0] && sel[1] < n) {
				RectangleF u = RectangleF.Empty;
				for (int i = sel[0]; i <= sel[1]; i++)
					if (!this.mem[i].IsHidden && this.box[i].Width > 0) u = u.IsEmpty ? this.box[i] : RectangleF.Union(u, this.box[i]);
				if (!u.IsEmpty) ctx.CustomFillRectangle(PaintContext.SelectionSlot, u.X, u.Y, u.Width, u.Height, this.origin);
			}
			if (this.CurrentTerms != null)
				foreach (int i in this.CurrentTerms)
					if (i >= 0 && i < n && !this.mem[i].IsHidden)
						ctx.CustomFillRectangle(PaintContext.HighlightSlot, this.mem[i].Location.X, this.mem[i].Location.Y, this.mem[i].Size.Width, this.mem[i].Size.Height, this.origin);
			for (int i = 0; i < n; i++) {
				DrawMemory m = this.mem[i];
				if (m.IsHidden) continue;
				bool err = i == errorTerm;
				int slot = err ? PaintContext.ErrorSlot : PaintContext.TextSlot;
				// A "#" leaf is drawn as an inset rectangle, 70% of the width and 60% of the
				// height, not as text.
				if (m.ArgsCount == 0) {
					if (m.Text == "#") {
						float w = m.Size.Width, h = m.Size.Height;
						ctx.CustomDrawRectangle(err ? slot : PaintContext.PlaceholderSlot, m.Location.X + w * 0.15f, m.Location.Y + h * 0.2f, w * 0.7f, h * 0.6f, this.origin);
					}
					else ctx.DrawTerm(m, m.Text, 0, 0, slot, err);
				}
				else if (this.glyph[i] != null) {
					if (this.glyph[i].Length > 0) {
						ctx.DrawOperator(this.glyph[i], 0, 0, m.Location, slot, err);
						if (m.Duplicate) ctx.DrawOperator(this.glyph[i], 0, 0, m.AltLoc, slot, err);
					}
				}
				else if (!m.FunctionTextBounds.IsEmpty) ctx.DrawTerm(m, m.Text, 0, 0, slot, err);
				if (this.marks[i] != null) foreach (Mark mk in this.marks[i]) this.DrawMark(ctx, mk, slot);
				// The error term is underlined along the bottom of its whole subtree box.
				if (err) ctx.CustomLineDrawing(PaintContext.ErrorSlot, this.box[i].X, this.box[i].Bottom, this.box[i].Right, this.box[i].Bottom, this.origin);
			}
			if (focused) {
				RectangleF cr;
				if (this.TryGetCurrentCursorLocation(watch, out cr)) {
					ctx.CustomLineDrawing(PaintContext.CaretSlot, cr.X, cr.Y, cr.X, cr.Bottom, this.origin);
					if (this.IsSpecCharsMode) ctx.CustomLineDrawing(PaintContext.CaretSlot, cr.X + 1f, cr.Y, cr.X + 1f, cr.Bottom, this.origin);
					// The subtree the next operator applies to is underlined.
					if (this.mem[watch[0]].ArgsCount > 0 && !this.InName(watch)) {
						RectangleF b = this.box[watch[0]];
						ctx.CustomLineDrawing(PaintContext.HighlightSlot, b.X, b.Bottom + 1f, b.Right, b.Bottom + 1f, this.origin);
					}
				}
				// Handles are drawn inset by 1, as 4×4 squares, and only while focused.
				// MouseDownHandler still hit-tests them when the control is not focused.
				foreach (Handle hd in this.handles)
					ctx.CustomFillRectangle(PaintContext.HandleSlot, hd.R.X + 1f, hd.R.Y + 1f, hd.R.Width - 2f, hd.R.Height - 2f, this.origin);
			}
		}

		private void DrawMark(PaintContext ctx, Mark mk, int slot) {
			RectangleF r = mk.R;
			switch (mk.Kind) {
			case MarkKind.Text:
				ctx.CustomStringDrawing(mk.Text, slot, r.X, r.Y, this.origin);
				break;
			case MarkKind.Paren:
				// Closing brackets are passed their right edge, opening ones their left edge.
				ctx.DrawParenthesis(slot, mk.Text == ")" || mk.Text == "]" ? r.Right : r.X, r.Y, r.Height, mk.Text, this.origin);
				break;
			case MarkKind.Line:
				ctx.CustomLineDrawing(slot, r.X, r.Y, r.X + r.Width, r.Y + r.Height, this.origin);
				break;
			case MarkKind.Radical:
				float sw = this.fs * 0.7f;
				// The stroke starts at 60% of the height on the left, ticks up, drops to the
				// bottom, rises to the top at sign width, and then runs along the top to the right
				// edge.
				ctx.CustomPolyLineDrawing(slot, new PointF[] { new PointF(r.X, r.Y + r.Height * 0.6f), new PointF(r.X + sw * 0.3f, r.Y + r.Height * 0.5f),
					new PointF(r.X + sw * 0.6f, r.Bottom - 1f), new PointF(r.X + sw, r.Y), new PointF(r.Right, r.Y) }, this.origin);
				break;
			}
		}
		#endregion

		#region Caret and mouse
		/// <summary>True when the caret {term, offset} lies in a function's name rather than at its edge.</summary>
		private bool InName(int[] w) {
			DrawMemory m = this.mem[w[0]];
			// charX has one more entry than there are units, so the test looks at whether the
			// offset comes before that last entry's index.
			return m.Type == TermType.Function && !m.FunctionTextBounds.IsEmpty && this.charX[w[0]] != null && this.IsCommonFunction(w[0]) && w[1] < this.charX[w[0]].Length - 1;
		}

		public bool TryGetCurrentCursorLocation(int[] indexes, out RectangleF caret) {
			caret = RectangleF.Empty;
			if (indexes == null || indexes.Length < 2 || !this.IsLaidOut || indexes[0] < 0 || indexes[0] >= this.mem.Length) return false;
			int i = indexes[0];
			DrawMemory m = this.mem[i];
			if (m.IsHidden) return false;
			if ((m.ArgsCount == 0 || this.InName(indexes)) && this.charX[i] != null) {
				RectangleF g = m.ArgsCount == 0 ? new RectangleF(m.Location, m.Size) : m.FunctionTextBounds;
				float[] xs = this.charX[i];
				// The offset is shifted by one and clamped. An offset of -1 maps to xs[0], before
				// the first unit, and too large an offset maps to the end.
				int k = System.Math.Max(0, System.Math.Min(xs.Length - 1, indexes[1] + 1));
				caret = new RectangleF(g.X + xs[k], g.Y, 1f, g.Height);
				return true;
			}
			RectangleF b = this.box[i];
			// For a term with no caret stops, offset -1 means the left edge of its box and any
			// other offset the right edge.
			caret = new RectangleF(indexes[1] == -1 ? b.X : b.Right, b.Y, 1f, b.Height);
			return true;
		}

		/// <summary>The caret position {term, offset} nearest to p: a leaf or a function name.</summary>
		private int[] Hit(PointF p) {
			int best = -1;
			float bestD = float.MaxValue;
			RectangleF bestR = RectangleF.Empty;
			for (int i = 0; i < this.mem.Length; i++) {
				DrawMemory m = this.mem[i];
				if (m.IsHidden || this.charX[i] == null) continue;
				RectangleF g = m.ArgsCount == 0 ? new RectangleF(m.Location, m.Size) : m.FunctionTextBounds;
				if (g.IsEmpty) continue;
				// The distance is zero inside the rectangle. Outside, vertical distance counts
				// three times as much, so a point 5 above a term loses to one 10 beside another
				// (15 against 10).
				float dx = System.Math.Max(0, System.Math.Max(g.Left - p.X, p.X - g.Right));
				float dy = System.Math.Max(0, System.Math.Max(g.Top - p.Y, p.Y - g.Bottom));
				float d = dx + 3f * dy;
				if (d < bestD) { bestD = d; best = i; bestR = g; }
			}
			// With nothing to hit, the caret goes before term 0.
			if (best < 0) return new int[] { 0, -1 };
			float[] xs = this.charX[best];
			int k = 0;
			for (int j = 1; j < xs.Length; j++)
				if (System.Math.Abs(bestR.X + xs[j] - p.X) < System.Math.Abs(bestR.X + xs[k] - p.X)) k = j;
			// The nearest stop k is converted to an offset, so stop 0 gives -1.
			return new int[] { best, k - 1 };
		}

		public void MouseDownHandler(PaintContext ctx, MouseEventOptions e, ref PointF lastCheck, out int changeDimention, out bool matrix, ref MatrixSide outputOrigin, out int[] curTerm) {
			changeDimention = -1;
			matrix = false;
			outputOrigin = MatrixSide.None;
			this.EnsureLayout(ctx);
			PointF p = new PointF(e.X, e.Y);
			foreach (Handle hd in this.handles) {
				RectangleF r = hd.R;
				// A click counts within 2 pixels around the drawn handle, which makes a 10×10
				// target.
				r.Inflate(2f, 2f);
				if (!r.Contains(p)) continue;
				changeDimention = hd.Term;
				// matrix is true only for an input matrix's corner handle. Answer handles report
				// their side through outputOrigin instead.
				matrix = hd.Side == MatrixSide.None;
				outputOrigin = hd.Side;
				lastCheck = p;
				// A matrix has no caret offsets of its own: the caret goes to its right edge.
				curTerm = new int[] { hd.Term, TermsConverter.GetManager(this.sessionProfile, true).GetFor(this.user[hd.Term], -1).Count };
				this.anchor = hd.Term;
				return;
			}
			curTerm = this.Hit(p);
			this.anchor = curTerm[0];
		}

		public bool MouseMoveHandler(MouseEventOptions e, int[] sel, int[] watch, PaintContext ctx) {
			this.EnsureLayout(ctx);
			if (sel == null || sel.Length < 2) return false;
			int[] h = this.Hit(new PointF(e.X, e.Y));
			// The selection grows from the press anchor. Without one it grows from the caret's
			// term, and failing that from the hit itself.
			int a = this.anchor >= 0 && this.anchor < this.mem.Length ? this.anchor : (watch != null && watch[0] >= 0 && watch[0] < this.mem.Length ? watch[0] : h[0]);
			// The range is ordered low to high and passed through Selector before being compared
			// with the old one.
			int[] ns = new int[] { System.Math.Min(a, h[0]), System.Math.Max(a, h[0]) };
			this.Selector(ns);
			bool changed = ns[0] != sel[0] || ns[1] != sel[1];
			sel[0] = ns[0];
			sel[1] = ns[1];
			return changed;
		}

		public void UpdateSelection(MouseEventOptions e1, MouseEventOptions e2, int[] sel, int[] watch, PaintContext ctx) {
			this.EnsureLayout(ctx);
			if (sel == null || sel.Length < 2) return;
			int[] h1 = this.Hit(new PointF(e1.X, e1.Y)), h2 = this.Hit(new PointF(e2.X, e2.Y));
			int[] ns = new int[] { System.Math.Min(h1[0], h2[0]), System.Math.Max(h1[0], h2[0]) };
			this.Selector(ns);
			sel[0] = ns[0];
			sel[1] = ns[1];
			// The caret follows the second point.
			if (watch != null && watch.Length > 1) { watch[0] = h2[0]; watch[1] = h2[1]; }
		}
		#endregion

		#region Search
		public bool StartSearch(string value, MatchingOptions options, out List<ExtendedSearchEntry> entries) {
			entries = new List<ExtendedSearchEntry>();
			if (string.IsNullOrEmpty(value) || this.mem == null) return false;
			StringComparison cmp = options != null && options.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
			bool whole = options != null && options.WholeWord;
			for (int i = 0; i < this.mem.Length; i++) {
				DrawMemory m = this.mem[i];
				// Only searchable terms are matched: hidden terms, "#" placeholders, operators and
				// brackets are skipped, and the decoded text is compared.
				if (m.IsHidden || m.Text == "#" || m.Type == TermType.Operator || m.Type == TermType.Bracket) continue;
				string text = TermsConverter.DecodeText(m.Text, null);
				if (Matches(text, value, cmp, whole)) entries.Add(new ExtendedSearchEntry(i, text));
			}
			return entries.Count > 0;
		}

		private static bool Matches(string text, string value, StringComparison cmp, bool whole) {
			for (int at = text.IndexOf(value, cmp); at >= 0; at = text.IndexOf(value, at + 1, cmp)) {
				if (!whole) return true;
				int end = at + value.Length;
				// A match counts as whole only when neither neighbouring char is a letter or
				// digit. For example, looking for "ab" in "cab ab", position 1 fails because of
				// the 'c', and position 4 matches.
				if ((at == 0 || !char.IsLetterOrDigit(text[at - 1])) && (end == text.Length || !char.IsLetterOrDigit(text[end]))) return true;
				// The loop stops when the match starts at the last char, so nothing is left to
				// search after it.
				if (at + 1 >= text.Length) break;
			}
			return false;
		}
		#endregion
	}
}
