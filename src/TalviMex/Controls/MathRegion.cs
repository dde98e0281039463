/*
 * Keeps an editable math equation as three term lists (Input, Answer and Units) with each operator
 * after its operands, and lets Painter merge them into the single Terms list that is edited, drawn
 * and saved. Mouse handlers and the two OnCommandSend overloads change Terms through MathEditor or
 * direct splicing, move the cursor pair `watch` and the selection pair `sel`, then call PrePainter
 * to lay out again and CreateHistoryStep to record undo. OnEvaluation takes the evaluation Store,
 * commits pending editor text, and then either computes the answer or processes a ":" definition.
 * `lockObj` serializes Painter access between mouse handling, layout and painting.
 */
#region Using directives
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using TalviMex.Manager;
using TalviMex.Math;
using TalviMex.Math.Numeric;
using TalviMex.Math.Symbolic;
using TalviMex.Drawing;
using Expression = TalviMex.Manager.Expression;
using Graphics = TalviMex.Drawing.Graphics;
#endregion


namespace TalviMex.Controls
{
	public partial class MathRegion : RegionEvaluable, IRegionWithMath, IRegionWithEditableText, IRegionWithInputData, IRegionWithExtendedSearch
	{
		#region Attributes
		/// <summary>
		/// Taken by OnMouseDown, OnMouseMove, OnPaintEx and Prepare around their Painter calls.
		/// </summary>
		private object lockObj = new object();
		/// <summary>
		/// Passed to Painter.PrepareForPaint on every layout; changed through
		/// IRegionWithInputData.InputDataVisibility.
		/// </summary>
		private bool inputDataVisibility = true;
		/// <summary>
		/// Prefix characters that IsUnitOrAbsolute looks for at index 0 only; cursor offsets
		/// elsewhere skip one character when a term starts with one of them.
		/// </summary>
		private static char[] invisibleChars = new char[] { '\'', '~' };
		#region Visualization options
		#region Answer
		/// <summary>
		/// These display settings live on Answer, so the copy constructor carries them over through
		/// the MathAnswer copy; only TrailingZeros records a history step when set.
		/// </summary>
		internal int DecimalPlaces { get { return this.Answer.DecimalPlaces; } set { this.Answer.DecimalPlaces = value; } }
		internal bool SignificantDigitsMode { get { return this.Answer.SignificantDigitsMode; } set { this.Answer.SignificantDigitsMode = value; } }
		internal MidpointRounding Rounding { get { return this.Answer.Rounding; } set { this.Answer.Rounding = value; } }
		internal int ExponentialThreshold { get { return this.Answer.ExponentialThreshold; } set { this.Answer.ExponentialThreshold = value; } }
		/// <summary>
		/// The step is recorded only on a real change, so assigning the current value adds no undo
		/// entry.
		/// </summary>
		internal bool TrailingZeros { get { return this.Answer.TrailingZeros; } set { if (this.Answer.TrailingZeros != value) { this.Answer.TrailingZeros = value; this.CreateHistoryStep("trailingZeros"); } } }
		#endregion
		public override string ErrorText { get { return base.ErrorText; }
			set {
				// An empty message also resets ErrorTerm to -1, so no term stays marked as the
				// failing one.
				if (String.IsNullOrEmpty(value)) this.ErrorTerm = -1;
				base.ErrorText = value;
			}
		}
		public override bool Focused {
			get { return base.Focused; }
			set {
				// Order matters: the active term is cleared, rename or special-character mode
				// ends, and on losing focus pending editor text is committed before the flag
				// changes; layout is redone only when focus really changed.
				if (this.Painter.ActiveTerm != Term.Empty) this.Painter.ActiveTerm = Term.Empty;
				if (this.Rename) this.StopRename();
				else if (this.IsSpecCharsMode) this.IsSpecCharsMode = false;
				if (!value) this.ActualizeInput(false);
				bool focusChange = base.Focused != value;
				base.Focused = value;
				if (focusChange) this.PrePainter();
			}
		}

		/// <summary>
		/// middleLine is computed by Painter.PrepareForPaint in Prepare; the property reports it
		/// shifted down by 4.
		/// </summary>
		public override float MiddleLine { get { return this.middleLine + 4; } }

		/// <summary>
		/// Rename mode lasts exactly as long as Painter holds CurrentTerms.
		/// </summary>
		public bool Rename { get { return this.Painter.CurrentTerms != null; } }
		public bool IsSpecCharsMode {
			get { return this.Painter.IsSpecCharsMode; }
			private set {
				// Repaints only when the mode actually flips.
				if (this.Painter.IsSpecCharsMode != value) {
					this.Painter.IsSpecCharsMode = value;
					this.Invalidate();
				}
			}
		}
		public void SetSpecCharsMode(bool isSpecCharsMode) { this.IsSpecCharsMode = isSpecCharsMode; }

		/// <summary>
		/// `watch` is {term index, character position inside that term}; `sel` is {first, last}
		/// term index, with {-1, -1} meaning no selection.
		/// </summary>
		public override int[] CurrentTermIndexes { get { return this.watch; } set { this.watch = value; } }
		public override int[] SelectedTermsIndexes { get { return this.sel; } set { this.sel = value; } }
		#endregion
		#endregion
		#region Constructors
		/// <summary>
		/// A "#" string term is the empty placeholder throughout this class, so a new region starts
		/// with placeholder units and no answer.
		/// </summary>
		public MathRegion(SessionProfile sessionProfile) : base(sessionProfile) {
			this.Answer = new MathAnswer(this.SessionProfile);
			this.Painter = new MathPainter();
			this.Input = this.terms;
			this.Units = new Term[] { new Term("#", TermType.String, 0) };
			this.inputDataVisibility = true;
			this.LastStore = null;
			Init();
		}
		/// <summary>
		/// Input and Units are copied term by term with new Term(...), so editing the clone does
		/// not change the source's Term objects; break indexes are copied into the new painter.
		/// </summary>
		public MathRegion(MathRegion value) : base(value) {
			this.Answer = new MathAnswer(value.Answer);
			this.Painter = new MathPainter();
			foreach (int bi in value.Painter.BreakIndex) this.Painter.BreakIndex.Add(bi);

			this.Input = new Term[value.Input.Length];
			for (int i = this.Input.Length - 1; i >= 0; i--)
				this.Input[i] = new Term(value.Input[i]);

			this.Units = new Term[value.Units.Length];
			for (int i = this.Units.Length - 1; i >= 0; i--)
				this.Units[i] = new Term(value.Units[i]);
			this.inputDataVisibility = value.inputDataVisibility;
			this.LastStore = value.LastStore;
			Init();
		}

		/// <summary>
		/// Rebuilds a matrix-like function for a new size; changeDimentionSource is laid out as the
		/// cells in row-major order, then a rows term, a cols term and the function term. If the
		/// old sizes cannot be parsed they stay -1 and null is returned. Example 2x2 to 3x2: the
		/// four old cells are copied, row 2 gets two "#" cells, then "3", "2" and the function with
		/// 3*2+2 = 8 arguments.
		/// </summary>
		private Term[] ChangeFunctionDimentions(int rowsResult, int colsResult) {
			int rows = -1, cols = -1;
			try {
				rows = Convert.ToInt32(this.changeDimentionSource[this.changeDimentionSource.Length - 3].Text);
				cols = Convert.ToInt32(this.changeDimentionSource[this.changeDimentionSource.Length - 2].Text);
			}
			catch { }
			if (rows > -1 && cols > -1) {
				List<Term> newDim = new List<Term>();
				// Splits the function's operands; the first rows*cols entries are the cells, so
				// old cell (i, j) is at i*cols + j.
				Term[][] changeDimensionSourceSplit = Expression.Split(changeDimentionSource, this.changeDimentionSource.Length - 1);

				for (int i = 0; i < rowsResult; i++) {
					for (int j = 0; j < colsResult; j++) {
						// Cells inside the old bounds keep their terms (copied); new cells get a
						// "#" placeholder.
						if (i < rows && j < cols) {
							for (int s = 0, close = changeDimensionSourceSplit[i * cols + j].Length; s < close; s++) {
								newDim.Add(new Term(changeDimensionSourceSplit[i * cols + j][s]));
							}
						} else {
							newDim.Add(new Term("#", TermType.String, 0));
						}
					}
				}
				newDim.Add(new Term(rowsResult.ToString(), TermType.String, 0));
				newDim.Add(new Term(colsResult.ToString(), TermType.String, 0));
				newDim.Add(new Term(this.changeDimentionSource[this.changeDimentionSource.Length - 1].Text,
					TermType.Function,
					rowsResult * colsResult + 2)
				);
				return newDim.ToArray();
			}
			return null;
		}
		/// <summary>
		/// Renames the term under the cursor.
		/// </summary>
		public void StartRename() { this.Editor.StartRename(this.watch[0]); }
		public void StopRename() { this.Editor.StopRename(); }
		/// <summary>
		/// Copies Terms[start..end] inclusive into new Term objects, so callers can change them
		/// freely; -1 for either bound yields null. Example: start 2, end 4 gives three copies.
		/// </summary>
		private Term[] GetItemsRange(int start, int end) {
			if (start == -1 || end == -1)
				return null;

			Term[] items = new Term[end - start + 1];
			int counter1 = start;
			int counter2 = 0;
			for (; counter1 <= end; counter1++, counter2++)
				items[counter2] = new Term(this.Terms[counter1]);
			return items;
		}
		#endregion
		#region Events
		/// <summary>
		/// Hit-tests the press: Painter returns the clicked term `curTerm`, the index of a matrix
		/// resize handle in `changeDimention` (-1 if none), whether it belongs to an input matrix,
		/// which side of an answer matrix was grabbed, and the drag anchor `lastCheck`.
		/// </summary>
		public override void OnMouseDown(MouseEventOptions e) {
			lock (this.lockObj)
			{
				bool update = false;
				int[] curTerm;
				bool matrix;
				this.Painter.MouseDownHandler(this.GetPaintContext(Rectangle.Empty), e, ref this.lastCheck, out this.changeDimention, out matrix, ref this.outputOrigin, out curTerm);

				// A right click inside the current selection keeps it and returns before
				// base.OnMouseDown.
				if (this.Focused && e.Button == MouseEventOptions.ButtonsType.Right && curTerm[0] >= this.sel[0] && curTerm[0] <= this.sel[1]) { this.Invalidate(); return; }

				this.StopRename();
				this.IsSpecCharsMode = false;

				// A selection that existed must be repainted once it is cleared.
				if (this.sel[0] != -1 || this.sel[1] != -1) update = true;
				this.isClicked = true;
				this.X = e.X; this.Y = e.Y;
				this.sel[0] = this.sel[1] = -1;

				// Snapshot of the grabbed matrix's terms for the resize drag.
				if (matrix)
					this.changeDimentionSource = this.GetItemsRange(this.Painter.FirstElement(this.changeDimention), this.changeDimention);
				else
					this.changeDimentionSource = null;

				// The first press enables `dblclick` (else branch); a second press on the same
				// term and position while it is still enabled, and not on a resize handle, counts
				// as a double click and selects that term.
				if (this.dblclick.Enabled && this.watch[0] >= 0 && curTerm[0] == this.watch[0] && curTerm[1] == this.watch[1] && this.changeDimention == -1) {
					update = true;
					this.dblclick.Enabled = false;
					this.sel = new int[] { curTerm[0], curTerm[0] };
					this.Painter.Selector(this.sel);

					// Modify units on double click
					if (this.Terms.Length > watch[0] + 1 && this.Terms[watch[0] + 1].Text == "@") {
						Term[] units;
						if (this.Terms[watch[0]].Text == "#" && this.Answer.CurrentOptimization == OptimizationType.Numeric) // Initialize with current numeric units.
							units = this.Answer.ToNumeric(new Store(new EvaluationContext(this.SessionProfile))).obj.Units.ToTermsList().ToArray();
						else
							units = this.Units;

						// When the entry request is accepted the press is completed as press plus
						// release here and the method returns early.
						if (this.RequestEntryInfo(units)) {
							base.OnMouseDown(e);
							this.OnMouseUp(e);
							return; // Don't create substeps on double click.
						}
					} 
				}
				else {
					this.dblclick.Enabled = true;
				}

				// The cursor moves and the region repaints only if the clicked term changed or a
				// selection was cleared.
				if (this.watch[0] != curTerm[0] || this.watch[1] != curTerm[1] || update) {
					this.watch = curTerm;
					this.Invalidate();
				}
			}
			base.OnMouseDown(e);
		}
		/// <summary>
		/// A finished resize drag records one history step for the whole drag and resets all drag
		/// state.
		/// </summary>
		public override void OnMouseUp(MouseEventOptions e) {
			this.isClicked = false;
			if (this.changeDimention != -1) {
				this.CreateHistoryStep("changedimention");
				this.changeDimention = -1;
				this.changeDimentionSource = null;
				this.outputOrigin = MatrixSide.None;
			}
			base.OnMouseUp(e);
		}
		public override void OnSelectionUpdate(MouseEventOptions e1, MouseEventOptions e2) {
			this.Painter.UpdateSelection(e1, e2, this.sel, this.watch, this.GetPaintContext(Rectangle.Empty));
		}
		/// <summary>
		/// Acts only while the button is held; handles answer-matrix clipping (a side was grabbed),
		/// input-matrix resizing, or otherwise selection once the pointer is more than 2 pixels
		/// from the press point.
		/// </summary>
		public override void OnMouseMove(MouseEventOptions e) {
			if (!this.isClicked) {
				base.OnMouseMove(e);
				return;
			}
			lock (this.lockObj)
			{
				#region ChangeDimention
				if (this.changeDimention > -1) {
					if (this.outputOrigin != MatrixSide.None) {
						int afirst = this.Painter.FirstElement(this.changeDimention);
						SizeF asz = this.MeasureGraphics.MeasureString(this.Terms[afirst].Text, base.Font);
						// Dead zone: moves within one cell size of the anchor are ignored, so
						// sizes change in whole-cell steps.
						if (e.X <= this.lastCheck.X + (int)asz.Width + 1 && e.X >= this.lastCheck.X - (int)asz.Width - 1 && e.Y <= this.lastCheck.Y + (int)asz.Height + 1 && e.Y >= this.lastCheck.Y - (int)asz.Height - 1)
							return;
						int av = 0, ah = 0;
						// Whole cells moved since the anchor; right and right-bottom handles
						// change columns, bottom and right-bottom change rows. Example: cell width
						// 10 and 25 pixels moved gives 25 / 11 = 2 columns.
						if (this.outputOrigin == MatrixSide.Right || this.outputOrigin == MatrixSide.RightBottom) ah = (int)((e.X - this.lastCheck.X) / (asz.Width + 1));
						if (this.outputOrigin == MatrixSide.Bottom || this.outputOrigin == MatrixSide.RightBottom) av = (int)((e.Y - this.lastCheck.Y) / (asz.Height + 1));
						int arows = this.Answer.MatrixSizeOriginal.Height;
						int acols = this.Answer.MatrixSizeOriginal.Width;
						// The visible size is the clip size capped to the original, else the
						// automatic size if nonzero, else the full size; the new size is then
						// clamped to 1..original, e.g. 3 visible of 5 plus 4 gives 5.
						int anvcols = this.Answer.ClipMatrix.Width != 0 ? System.Math.Min(this.Answer.ClipMatrix.Width, this.Answer.MatrixSizeOriginal.Width) :
							this.Answer.MatrixSizeAuto.Width != 0 ? this.Answer.MatrixSizeAuto.Width : acols;
						int anvrows = this.Answer.ClipMatrix.Height != 0 ? System.Math.Min(this.Answer.ClipMatrix.Height, this.Answer.MatrixSizeOriginal.Height) :
							this.Answer.MatrixSizeAuto.Height != 0 ? this.Answer.MatrixSizeAuto.Height : arows;
						int anewcols = anvcols + ah;
						int anewrows = anvrows + av;
						if (anewcols > acols) anewcols = acols;
						else if (anewcols < 1) anewcols = 1;
						if (anewrows > arows) anewrows = arows;
						else if (anewrows < 1) anewrows = 1;
						if (anewcols == anvcols && anewrows == anvrows)
							return;
						// PrePainter rebuilds the merged terms and can shift indexes, so the
						// handle index is kept as a distance from the end and recomputed after
						// layout.
						int lengthFromEnd = this.Terms.Length - this.changeDimention;
						this.Answer.ClipMatrix = new Rectangle(this.Answer.ClipMatrix.X, this.Answer.ClipMatrix.Y, anewcols, anewrows);
						this.PrePainter();
						this.changeDimention = this.Terms.Length - lengthFromEnd;
						this.watch[0] = this.changeDimention;
						this.lastCheck = new PointF(e.X, e.Y);
						this.Invalidate();
					}
					else {
						SizeF dsz = this.MeasureGraphics.MeasureString("#", base.Font);
						if (e.X <= this.lastCheck.X + (int)dsz.Width + 1 && e.X >= this.lastCheck.X - (int)dsz.Width - 1 && e.Y <= this.lastCheck.Y + (int)dsz.Height + 1 && e.Y >= this.lastCheck.Y - (int)dsz.Height - 1)
							return;
						// Same whole-cell step count as above, measured with a "#" cell for the
						// input matrix.
						int vofset = (int)((e.Y - this.lastCheck.Y) / (int)(dsz.Height + 1));
						int hofset = (int)((e.X - this.lastCheck.X) / (int)(dsz.Width + 1));
						int first = this.Painter.FirstElement(this.changeDimention);
						int rows = -1, cols = -1;
						Term[] changeDimentionSource = this.GetItemsRange(first, this.changeDimention);
						try {
							rows = Convert.ToInt32(changeDimentionSource[changeDimentionSource.Length - 3].Text);
							cols = Convert.ToInt32(changeDimentionSource[changeDimentionSource.Length - 2].Text);
						}
						catch { }
						int newrows = rows + vofset;
						int newcols = cols + hofset;
						// Functions other than Functions.Mat are kept at one column.
						if (changeDimentionSource[changeDimentionSource.Length - 1].Text != Functions.Mat)
							newcols = 1;
						// Both old sizes must parse and at least one new size must be positive;
						// each is then raised to at least 1.
						if (rows > -1 && cols > -1 && (newrows > 0 || newcols > 0)) {
							if (newrows <= 0) newrows = 1;
							if (newcols <= 0) newcols = 1;
							if (rows == newrows && cols == newcols)
								return;
							// Splices the rebuilt matrix into Input: terms before `first`, then
							// newDim, then terms after the old function term, using positions
							// found in Terms.
							Term[] newDim = this.ChangeFunctionDimentions(newrows, newcols);
							Term[] newInput = new Term[this.Input.Length - changeDimentionSource.Length + newDim.Length];
							int counter1 = 0;
							int counter2 = 0;
							for (; counter1 < first; counter1++)
								newInput[counter1] = this.Input[counter1];
							for (; counter2 < newDim.Length; counter2++) {
								newInput[counter1] = newDim[counter2];
								counter1++;
							}
							counter2 = this.changeDimention + 1;
							for (; counter2 < this.Input.Length; counter2++) {
								newInput[counter1] = this.Input[counter2];
								counter1++;
							}
							this.Input = newInput;

							// The old answer no longer matches, so it is cleared before layout;
							// the handle then points at the new function term, first +
							// newDim.Length - 1.
							this.ResetResult();
							this.PrePainter();
							this.changeDimention = first + newDim.Length - 1;
							this.watch = new int[] { this.changeDimention, this.watch[1] };

							// The anchor moves only on the axis whose size changed, so small moves
							// on the other axis keep adding up.
							this.lastCheck = new PointF(newcols != cols ? e.X : this.lastCheck.X, newrows != rows ? e.Y : this.lastCheck.Y);
							this.ActiveStateChanger();
							this.Invalidate();
						}
					}
				}
				#endregion
				#region Selector
				else if (e.X < this.X - 2 || e.X > this.X + 2 || e.Y < this.Y - 2 || e.Y > this.Y + 2) {
					if (this.Painter.MouseMoveHandler(e, this.sel, this.watch, this.GetPaintContext(Rectangle.Empty)))
						this.Invalidate();
				}
				#endregion
			}
			base.OnMouseMove(e);
		}
		#endregion
		#region Painter
		// The region measures on its own 1x1 bitmap, made once.
		private IGraphics MeasureGraphics {
			get { return this.measureGraphics ?? (this.measureGraphics = Graphics.Specifics.GraphicsFromBitmap(this.measureBitmap = Graphics.Specifics.CreateBitmap(1, 1))); }
		}
		/// <summary>
		/// Without a Graphics the measuring bitmap is used, which lets hit-testing and layout run
		/// outside painting with an empty rectangle.
		/// </summary>
		private PaintContext GetPaintContext(RectangleF r, IGraphics g = null) {
			if (g == null) g = this.MeasureGraphics;
			return new PaintContext(this.SessionProfile, this.brush, this.pen, this.LastStore, this.CurrentMetaContext, r)
				{
					Graphics = g,
					NormalFont = this.Font,
					TextColor = this.TextColor
				};
		}
		/// <summary>
		/// Base painting runs first; `LC` is passed by reference so Painter can update it while
		/// drawing.
		/// </summary>
		private void OnPaintEx(PaintEventOptions e) {
			base.OnPaint(e);
			PaintContext ctx = this.GetPaintContext(e.ClipRectangle, e.Graphics);
			lock (this.lockObj)
			{
				this.Painter.Paint(this, ctx, this.watch, this.sel, ref this.LC, this.ErrorTerm, this.Focused);
			}
		}
		/// <summary>
		/// Shared reset for both constructors; it must run after Painter is assigned because the
		/// editor is built on that painter.
		/// </summary>
		private void Init() {
			this.LC = 0;
			this.isClicked = false;
			this.changeDimention = -1;
			this.changeDimentionSource = null;
			this.bracket = false;
			this.watch = new int[] { 0, 0 };
			this.sel = new int[] { -1, -1 };
			this.Editor = new MathEditor(this.Painter);
			this.StopRename();
			this.IsSpecCharsMode = false;
		}
		#endregion
		#region Storage
		/// <summary>
		/// Writes only settings that differ from their defaults: fraction type when not Default and
		/// not the global numeric type, the numeric options when they differ from SessionProfile,
		/// ignoreUnits only when true.
		/// </summary>
		public override void ToXml(StorageWriter storage, FileParsingContext parsingContext) {
			if (this.Answer.FractionType != FractionsType.Default && this.Answer.FractionType != GlobalProfile.FractionsTypeNumeric) {
				// save only non-default values
				switch (this.Answer.FractionType) {
					case FractionsType.NotConvertable: storage.Properties.SetString("fractionType", "none"); break;
					case FractionsType.AsIs: storage.Properties.SetString("fractionType", "fraction"); break;
					case FractionsType.Decimal: storage.Properties.SetString("fractionType", "auto"); break;
				}
			}

			if (this.DecimalPlaces != this.SessionProfile.DecimalPlaces) storage.Properties.SetInt32("decimalPlaces", this.DecimalPlaces);
			if (this.SignificantDigitsMode != this.SessionProfile.SignificantDigits) storage.Properties.SetBoolean("significantDigitsMode", this.SignificantDigitsMode);
			if (this.Rounding != this.SessionProfile.RoundingMode) storage.Properties.SetInt32("roundingMode", (int)this.Rounding);
			if (this.ExponentialThreshold != this.SessionProfile.ExponentialThreshold) storage.Properties.SetInt32("exponentialThreshold", this.ExponentialThreshold);
			if (this.TrailingZeros != this.SessionProfile.TrailingZeros) storage.Properties.SetBoolean("trailingZeros", this.TrailingZeros);
			if (this.IgnoreUnits) storage.Properties.SetBoolean("ignoreUnits", this.IgnoreUnits);
			// Stored as "left,top,width,height", which FromXml splits back into four integers.
			if (!this.Answer.ClipMatrix.IsEmpty) storage.Properties.SetString("matrixOptions", this.Answer.ClipMatrix.Left + "," + this.Answer.ClipMatrix.Top + "," + this.Answer.ClipMatrix.Width + "," + this.Answer.ClipMatrix.Height);
			// Break indexes are joined with commas, e.g. {3, 7} becomes "3,7".
			if (this.Painter.BreakIndex.Count > 0) {
				string breaks = string.Empty;
				for (int i = 0; i < this.Painter.BreakIndex.Count; i++)
					breaks += this.Painter.BreakIndex[i].ToString() + ",";
				storage.Properties.SetString("breaking", breaks.TrimEnd(new char[] { ',' }));
			}
			base.ToXml(storage, parsingContext);
		}
		/// <summary>
		/// Each missing key falls back to the value in parsingContext; the fraction-type mapping
		/// mirrors ToXml.
		/// </summary>
		public override void FromXml(StorageReader storage, FileParsingContext parsingContext) {
			// Creates set of visualization properties derived from session global settings
			this.DecimalPlaces = storage.Properties.GetInt32("decimalPlaces", parsingContext.DecimalPlaces);
			this.SignificantDigitsMode = storage.Properties.GetBoolean("significantDigitsMode", parsingContext.SignificantDigitsMode);
			this.Rounding = (MidpointRounding)storage.Properties.GetInt32("roundingMode", (int)parsingContext.Rounding);
			this.ExponentialThreshold = storage.Properties.GetInt32("exponentialThreshold", parsingContext.ExponentialThreshold);
			// new Version() is 0.0 and counts as an unknown version, so files without a version
			// read trailingZeros normally.
			if (this.SignificantDigitsMode && parsingContext.Version != new Version() && parsingContext.Version < new Version(0, 99, 6623))
				// For significant figures mode trailing zeros are always set for the file version which is earlier than 0.99.6623 
				this.TrailingZeros = true;
			else this.TrailingZeros = storage.Properties.GetBoolean("trailingZeros", parsingContext.TrailingZeros);
			this.IgnoreUnits = storage.Properties.GetBoolean("ignoreUnits");
			string matrixOptionsXml;
			// All four parts go through int.Parse, which throws on text that is not an integer.
			if (storage.Properties.TryGetValue("matrixOptions", out matrixOptionsXml)) { string[] props = matrixOptionsXml.Split(','); this.Answer.ClipMatrix = new Rectangle(int.Parse(props[0]), int.Parse(props[1]), int.Parse(props[2]), int.Parse(props[3])); }
			string breaking;
			if (storage.Properties.TryGetValue("breaking", out breaking)) {
				string[] breakingParsed = breaking.Split(new char[] { ',' });
				// Parsed indexes are added to whatever BreakIndex already holds.
				foreach (string item in breakingParsed)
					this.Painter.BreakIndex.Add(int.Parse(item));
			}
			FractionsType fractionsType;
			// "fraction-type" is read as an alternate key when "fractionType" is absent; unknown
			// or missing values take parsingContext.FractionType.
			switch (storage.Properties.GetString("fractionType", storage.Properties.GetString("fraction-type"))) {
				case "none": fractionsType = FractionsType.NotConvertable; break;
				case "fraction": fractionsType = FractionsType.AsIs; break;
				case "auto": fractionsType = FractionsType.Decimal; break;
				default: fractionsType = parsingContext.FractionType; break;
			}
			this.Answer.FractionType = fractionsType;
			base.FromXml(storage, parsingContext);
		}
		/// <summary>
		/// With no selection the range is from Painter.FirstElement of the cursor term to the
		/// cursor term, the same way a matrix's terms are gathered for resizing; the result holds
		/// copies.
		/// </summary>
		public Term[] GetSelectedItems() {
			int start = this.sel[0] == -1 ? this.Painter.FirstElement(this.watch[0]) : this.sel[0];
			int end = this.sel[1] == -1 ? this.watch[0] : this.sel[1];
			return this.GetItemsRange(start, end);
		}
		/// <summary>
		/// Works on copies from GetItemsRange, so the "@" to "*" rewrite never changes the region;
		/// empty text falls back to base.Copy.
		/// </summary>
		public override bool Copy(IClipboardManager clipboard) {
			Term[] selectedElements = this.GetSelectedItems();
			if (selectedElements != null && selectedElements.Length > 0) {
				// replace '@' with '*' when the unit operator is not the result of the expression
				if (selectedElements[selectedElements.Length - 1].Type != TermType.Operator || selectedElements[selectedElements.Length - 1].Text != "=") {
					for (int i = 0; i < selectedElements.Length; i++)
						if (selectedElements[i].Type == TermType.Operator && selectedElements[i].Text == "@")
							selectedElements[i].Text = "*";
				}
				var textToCopy = TermsConverter.ToString(selectedElements);
				if (!string.IsNullOrEmpty(textToCopy)) {
					clipboard.SetData(textToCopy, DataFormats.UnicodeText);
					return true;
				}
			}
			return base.Copy(clipboard);
		}

		/// <summary>
		/// Inside a text term the clipboard text is inserted as text: surrounding quotes removed,
		/// line breaks turned into spaces, then encoded. Elsewhere only single-line text without
		/// tabs, and with no spaces or with a quote, is parsed into terms; anything else, or any
		/// exception, goes to base.Paste.
		/// </summary>
		public override bool Paste(IClipboardManager clipboard) {
			if (this.CurrentTermIndexes[0] >= 0 && this.CurrentTermIndexes[0] <= this.Terms.Length) {
				string value = (string)clipboard.GetData(DataFormats.UnicodeText);
				if (!string.IsNullOrEmpty(value)) {
					if (TermsConverter.GetManager(this.SessionProfile, true).GetFor(this.Terms[this.CurrentTermIndexes[0]], this.CurrentTermIndexes[1]).IsText) {
						if (value.Length >= 2 && value.StartsWith("\"") && value.EndsWith("\"")) value = value.Substring(1, value.Length - 2);
						value = TermsConverter.EncodeText(value.Replace('\r', ' ').Replace('\n', ' '));
						MathEditor.ChangeType results = MathEditor.ChangeType.NoChanges;
						int newCaret = -1;
						Term[] newArr = this.Editor.Insert(this.SessionProfile, value, this.watch, this.sel, ref results, ref newCaret);
						if (results == MathEditor.ChangeType.VisualChange) {
							this.Terms = newArr;
							this.PrePainter();
							this.CreateHistoryStep(string.Empty);
						}
						else if (results == MathEditor.ChangeType.SemanticChange) {
							this.Terms = newArr;
							this.InDate = true;
							this.ActiveStateChanger();
							this.CreateHistoryStep(string.Empty);
						}
						return true;
					}
					else {
						if (value.IndexOfAny(new[] { '\r', '\n', '\t' }) == -1) {
							if (value.IndexOf(' ') <= -1 || value.IndexOf('\"') != -1) {
								try {
									Term[] t = TermsConverter.ToTerms(value);
									RegionEvaluable.CheckForMissingParenthesis(ref t);
									Term[] check = TermsConverter.ToTerms(TermsConverter.ToString(t));
									// The parse must survive a round trip to a string with the
									// same term count, or the paste is treated as failed.
									if (check.Length != t.Length) throw new Exception();
									// A single term pasted onto a non-placeholder term is sent as
									// a command string, like typing it.
									if (check.Length == 1 && this.Terms[this.CurrentTermIndexes[0]].Text != "#") { this.OnCommandSend(check[0].Text); this.ActualizeInput(true); return true; }
									int[] _watch = new int[] { this.CurrentTermIndexes[0], this.CurrentTermIndexes[1] };
									int[] _sel = new int[] { this.SelectedTermsIndexes[0], this.SelectedTermsIndexes[1] };
									// The insert and a full draw are first run on a clone, so a
									// term list that fails to lay out or draw throws here and
									// leaves this region unchanged.
									MathRegion trial = (MathRegion)this.Clone();
									trial.Parent = this.Parent;
									trial.CurrentTermIndexes = _watch;
									trial.SelectedTermsIndexes = _sel;
									trial.OnCommandSend(t);
									trial.PrePainter();
									trial.DrawToBitmap();

									// While `userMode` is set, Prepare lays out with no cursor
									// term; the finally block restores it even if the insert
									// throws.
									this.userMode = true;
									try {
										this.OnCommandSend(t);
										this.ActualizeInput(true);
									} finally {
										this.userMode = false;
									}
									return true;
								}
								catch { }
							}
						}
					}
				}
			}
			return base.Paste(clipboard);
		}
		#endregion

		#region Units
		/// <summary>
		/// No range gives None; one term gives NumberSelect or ConstantSelect depending on whether
		/// it parses as a number; longer ranges give ExpressionSelect.
		/// </summary>
		public override RegionSelectionStatus GetSelectionStatus() {
			Term[] selectedItems = this.GetSelectedItems();
			if (selectedItems == null) return RegionSelectionStatus.None;
			if (selectedItems.Length == 1) {
				if (!MathMethods.IsNumber(selectedItems[0].Text)) return RegionSelectionStatus.ConstantSelect;
				return RegionSelectionStatus.NumberSelect;
			}
			return RegionSelectionStatus.ExpressionSelect;
		}
		/// <summary>
		/// Treats as empty the placeholder-only forms "#", "# # @" and "# # # @ =" (input, answer,
		/// units, then operators), before asking the base class.
		/// </summary>
		public override bool IsEmpty() {
			Term[] terms = this.Terms;
			if (terms == null) return true;
			if (terms.Length == 1 && terms[0].Text == "#" && terms[0].Type == TermType.String) return true;
			if (terms.Length == 5 && terms[0].Text == "#" && terms[0].Type == TermType.String && terms[1].Text == "#" && terms[1].Type == TermType.String && terms[2].Text == "#" && terms[2].Type == TermType.String && terms[3].Text == "@" && terms[3].Type == TermType.Operator && terms[4].Text == "=" && terms[4].Type == TermType.Operator) return true;
			if (terms.Length == 3 && terms[0].Text == "#" && terms[0].Type == TermType.String && terms[1].Text == "#" && terms[1].Type == TermType.String && terms[2].Text == "@" && terms[2].Type == TermType.Operator) return true;
			return base.IsEmpty();
		}
		/// <summary>
		/// With a single term selected and a binary ":" or "=" at the root, returns the side
		/// containing it: the left operand starts at index 0, so an index below its length is on
		/// the left. Otherwise all terms.
		/// </summary>
		public Term[] GetSideElements() {
			int lastTerm = this.Terms.Length - 1;
			int first = this.sel[0];
			if (first != -1 && this.Terms[lastTerm].Type == TermType.Operator) {
				if (this.sel[0] == this.sel[1] && (this.Terms[lastTerm].Text == ":" || this.Terms[lastTerm].Text == "=")
					&& this.Terms[lastTerm].ArgsCount == 2) {
					Term[][] split = Expression.Split(this.Terms, lastTerm);
					if (first < split[0].Length) return split[0];
					else return split[1];
				}
			}
			return this.Terms;
		}
		internal static bool IsAbsoluteName(string text) {
			if (string.IsNullOrEmpty(text)) return false;
			return text.StartsWith("~");
		}
		internal static bool IsUnitName(string text) {
			if (String.IsNullOrEmpty(text)) return false;
			return text.StartsWith("'");
		}
		internal static bool IsUnitOrAbsolute(string text) {
			if (String.IsNullOrEmpty(text)) return false;
			return text.IndexOfAny(invisibleChars) == 0;
		}
		/// <summary>
		/// A quoted term counts as text only when the caret is inside it: -1 or the last index (the
		/// closing quote) returns false, e.g. "\"ab\"" with caret 3.
		/// </summary>
		public static bool IsTextName(string text, int watch1) {
			if (String.IsNullOrEmpty(text) || watch1 == -1 || watch1 == text.Length - 1) return false;
			return text.StartsWith("\"") && text.EndsWith("\"");
		}
		/// <summary>
		/// Only a single-term region that is not already quoted text, has no description and is not
		/// in special-character mode.
		/// </summary>
		public bool IsConvertableToText() {
			if (this.Terms.Length != 1) return false;
			if (IsTextName(this.Terms[0].Text, 1)) return false;
			if (this.Description != null) return false;
			if (this.IsSpecCharsMode) return false;
			return true;
		}
		/// <summary>
		/// Keeps font, colors and border to apply to the replacement text region; on failure
		/// `value` becomes a single space and false is returned.
		/// </summary>
		public bool TryConvertToText(ref string value, out RegionBase newRegion) {
			if (!IsConvertableToText()) {
				newRegion = null;
				return false;
			}

			// caching style properties
			float fontHeight = this.FontHeight;
			Color textColor = this.TextColor;
			Color backColor = this.BackColor;
			bool border = this.Border;

			// add hook to parse "value" later
			if (this.Terms[0].Text != "#") {
				// The caret index does not count a leading unit or absolute prefix, so it is
				// shifted by one; this changes CurrentTermIndexes in place.
				if (IsUnitOrAbsolute(this.Terms[0].Text))
					this.CurrentTermIndexes[1]++;
				int beginning = this.CurrentTermIndexes[1] + 1;
				var state = TermsConverter.GetManager(this.SessionProfile, true).GetFor(this.ToString(), this.CurrentTermIndexes[1]);
				// The typed value is placed into the region's current text just after the caret.
				value = state.Insert(beginning, value);
			}

			// replacing
			newRegion = null;
			Worksheet.TryGetRegionByTagName(this.SessionProfile, "text", ref newRegion);
			if (newRegion != null) {
				newRegion.FontHeight = fontHeight;
				newRegion.TextColor = textColor;
				newRegion.BackColor = backColor;
				newRegion.Border = border;
				newRegion.Focused = true;
				return true;
			}

			value = " ";
			return false;
		}
		#endregion
		#region Special

		/// <summary>
		/// Merges Input, Answer and Units on demand, passing the cursor term only while focused.
		/// </summary>
		public override Term[] Terms {
			get {
				if (!this.Painter.IsReady)
					this.Painter.MergeEquation(SessionProfile, this.Input, this.Answer, this.Units,
						base.Focused ? this.watch[0] : -1);

				return this.Painter.GetTerms(); // Painter is always ready because of MergeEquation
			}
			// Splits the merged list by its root operator, so value must be non-empty. A root "@"
			// whose left side ends in "=" yields input, answer and units; a root "@" over anything
			// else keeps only input. A root "=" yields input, plus answer and units when the right
			// side ends in "@"; otherwise an activated region drops the answer and an inactive one
			// keeps the right side as answer. Any other root makes the whole list input.
			set {
				// parse value
				if (value[value.Length - 1].Text == "@") {
					Term[][] t2 = Expression.Split(value, value.Length - 1);
					if (t2[0][t2[0].Length - 1].Text == "=") {
						this.Units = t2[1];
						Term[][] t1 = Expression.Split(t2[0], t2[0].Length - 1);
						this.Input = t1[0];
						this.Answer.Update(t1[1]);
					}
					else {
						this.Answer.Clear();
						this.Units = new Term[] { new Term("#", TermType.String, 0) };
						this.Input = t2[0];
					}
				}
				else if (value[value.Length - 1].Text == "=") {
					Term[][] t2 = Expression.Split(value, value.Length - 1);
					this.Input = t2[0];
					if (t2[1][t2[1].Length - 1].Text == "@") {
						Term[][] t1 = Expression.Split(t2[1], t2[1].Length - 1);
						this.Answer.Update(t1[0]);
						this.Units = t1[1];
					}
					else {
						if (this.IsActivated)
							this.Answer.Clear();
						else {
							this.Answer.Update(t2[1]);
							this.Units = new Term[] { new Term("#", TermType.String, 0) };
						}
					}
				}
				else {
					this.Answer.Clear();
					this.Units = new Term[] { new Term("#", TermType.String, 0) };
					this.Input = value;
				}

				// perform merge
				this.Painter.MergeEquation(SessionProfile, this.Input, this.Answer, this.Units, base.Focused ? this.watch[0] : -1);
			}
		}
		/// <summary>
		/// Replaces the answer with a single "#"; with `check`, only if an answer exists.
		/// </summary>
		private void ResetResult(bool check = true) {
			if (check && !this.ContainsCalculation()) return;
			UpdateResult(new Term[] { new Term("#", TermType.String, 0) });
		}
		/// <summary>
		/// When TryToHandleError set `userWillDefine`, the region becomes a definition: `right` and
		/// a binary ":" are appended to Input, and the cursor goes to the end of the last appended
		/// term. Otherwise a cursor beyond Input is kept past the answer by the change in answer
		/// length, e.g. Input 3, old answer 4, new 1: 9 becomes 6, or moved to the end of Input.
		/// </summary>
		public void UpdateResult(Term[] right) {
			var manager = TermsConverter.GetManager(this.SessionProfile, true);

			if (this.userWillDefine) {
				// clear answer and add right-side
				// reset cursor to stick to the new term
				this.ErrorText = string.Empty;
				this.Answer.Clear();

				var input = new List<Term>(this.Input);
				input.AddRange(right);
				input.Add(new Term(":", TermType.Operator, 2));
				this.Input = input.ToArray();

				this.watch[0] = this.Input.Length - 2;
				this.watch[1] = manager.GetFor(this.Input[this.Input.Length - 2]).Count - 1;

				this.userWillDefine = false;
			}
			else {
				// check cursor position, reset if needed
				if (watch[0] > this.Input.Length) {
					if (this.Answer.Terms != null && this.watch[0] >= this.Input.Length + this.Answer.Terms.Length)
						this.watch[0] -= this.Answer.Terms.Length - right.Length;
					else {
						this.watch[0] = this.Input.Length - 1;
						this.watch[1] = manager.GetFor(this.Input[this.Input.Length - 1]).Count - 1;
					}
				}
				this.Answer.Update(right);
			}

			this.UpdateResult();
		}
		public void UpdateResult() {
			this.PrePainter();
			this.Invalidate();
		}

		/// <summary>
		/// Replaces the selection, or the "#" under the cursor, with `value`; any other cursor term
		/// ignores the call. Example: 5 terms, selection 1..2 and 3 new terms give 5 + 3 - 2 = 6
		/// terms.
		/// </summary>
		public override void OnCommandSend(Term[] value) {
			int first, last;
			if (this.sel[0] != -1 && this.sel[1] != -1) {
				first = this.sel[0];
				last = this.sel[1];
			}
			else {
				if (this.Terms[this.watch[0]].Text != "#") return;
				first = this.watch[0];
				last = this.watch[0];
			}
			Term[] final = new Term[value.Length + this.Terms.Length - (last - first + 1)];
			int counter1 = 0;
			for (; counter1 < first; counter1++)
				final[counter1] = this.Terms[counter1];
			int counter2 = 0;
			for (; counter2 < value.Length; counter2++) {
				final[counter1] = value[counter2];
				counter1++;
			}
			counter2 = last + 1;
			for (; counter1 < final.Length; counter2++) {
				final[counter1] = this.Terms[counter2];
				counter1++;
			}

			this.sel[0] = this.sel[1] = -1;
			// The cursor goes to the last inserted term: end of a string, after a function's
			// characters, 0 otherwise, and one less for unit or absolute names because the prefix
			// is not counted.
			this.watch[0] = first + value.Length - 1;
			Term[] user = TermsConverter.ToUser(this.SessionProfile, final);
			if (user[this.watch[0]].Type == TermType.String) {
				this.watch[1] = (TermsConverter.GetManager(this.SessionProfile, true)
					.GetFor(user[this.watch[0]]).Count - 1);
			} else if (user[this.watch[0]].Type == TermType.Function) {
				this.watch[1] =
					(TermsConverter.GetManager(this.SessionProfile, true).GetFor(user[this.watch[0]])).Count;
			} else
				this.watch[1] = 0;
			if (IsUnitName(user[this.watch[0]].Text) || IsAbsoluteName(user[this.watch[0]].Text))
				this.watch[1]--;

			// Assigning Terms splits the result into Input, Answer and Units, so parentheses are
			// fixed first.
			RegionEvaluable.CheckForMissingParenthesis(ref final);
			this.Terms = final;
			this.ErrorTerm = -1;
			this.ActiveStateChanger();
			this.CreateHistoryStep(string.Empty);

			this.PrePainter();
			this.Invalidate();
		}
		private bool IsEquationActive { get { return this.Description == null || !this.Description.Focused; } }
		/// <summary>
		/// "=" resets the answer's fraction type; when the description has focus, input goes to the
		/// base class only.
		/// </summary>
		public override void OnCommandSend(string value) {
			if (value == "=")
				this.Answer.FractionType = FractionsType.Default;

			if (!this.IsEquationActive) { base.OnCommandSend(value); return; }

			int oldWatch0 = this.watch[0];
			if (value != String.Empty) {
				// Ctrl or Shift with Enter is passed to the editor as "\n" instead of ending
				// input.
				if ((GlobalProfile.IsCtrlKeyPressed || GlobalProfile.IsShiftKeyPressed) && (value == "\r" || value == "ENTER"))
					value = "\n";

				// Enter leaves the region; "=" and "==" choose numeric or symbolic evaluation,
				// reset an answer only when none exists yet, and request evaluation.
				if (value == "\r" || value == "ENTER" || value == "=" || value == "==") {
					this.StopRename();
					this.IsSpecCharsMode = false;
					if (value == "\r" || value == "ENTER")
						base.Focused = false;
					else {
						if (value == "=") base.Optimization = OptimizationType.Numeric;
						else if (value == "==") base.Optimization = OptimizationType.Symbolic;

						if (this.IsIntegratedRegion) this.ActualizeInput(true);
						else if (!this.ContainsCalculation()) {
							this.ResetResult(false);
							this.CreateHistoryStep(String.Empty);
						}
						this.RequestEvaluation(true);
					}
				}
				else {
					var state = TermsConverter.GetManager(this.SessionProfile, true).GetFor(this.Terms[this.CurrentTermIndexes[0]], this.CurrentTermIndexes[1]);
					// A single printable character is encoded when typed in special-character mode
					// or inside text.
					string actualText = (value != null && value.Length == 1 && value[0] >= 0x20 && (this.IsSpecCharsMode || state.IsText))
						? (value == "\\" ? "\\005C\\" : TermsConverter.EncodeText(value)) // sample: FC key physically equals to "!", "\" and "/"
						: value;
					MathEditor.ChangeType results = MathEditor.ChangeType.NoChanges;
					int newCaret = -1;
					int[] oldWatch = new int[] { this.watch[0], this.watch[1] };
					Term[] newArr = this.Editor.Insert(this.SessionProfile, actualText, this.watch, this.sel, ref results, ref newCaret);
					if (oldWatch[0] != this.watch[0])
						this.StopRename();
					// A visual change only needs layout; a semantic change also clears and
					// reevaluates through ActiveStateChanger when the region is InDate.
					if (results == MathEditor.ChangeType.VisualChange) {
						this.Terms = newArr;
						this.PrePainter();
					}
					else if (results == MathEditor.ChangeType.SemanticChange) {
						this.Terms = newArr;
						this.ActiveStateChanger();
					}

					if (GlobalProfile.IsDynamicAssistance && !this.IsSpecCharsMode && newCaret > -1) {
						this.PrePainter();
						var term = newArr[newCaret];
						// The list of available terms appears only for name-like terms: not "#",
						// not starting with a digit, not quoted text.
						if ((term.Type == TermType.String || term.Type == TermType.Function)
							&& term.Text != "#" && !char.IsDigit(term.Text[0]) && !IsTextName(term.Text, this.watch[1]))
							this.ShowAvailableTermsList();
					}
				}

				// Outside InDate, missing parentheses are added to Input and a history step is
				// recorded.
				if (!this.InDate) {
					Term[] content = this.Input;
					if (RegionEvaluable.CheckForMissingParenthesis(ref content)) {
						this.Input = content;
						this.PrePainter();
						this.Invalidate();
					}
					this.CreateHistoryStep(string.Empty);
				}
			}

			// Moving to another term ends rename and special-character mode.
			if (this.Rename && oldWatch0 != this.watch[0]) this.StopRename();
			if (this.IsSpecCharsMode && oldWatch0 != this.watch[0]) this.IsSpecCharsMode = false;

			this.PrePainter();
			this.Invalidate();
			base.OnCommandSend(value);
		}
		#endregion

		#region Paint
		public override void OnPaint(PaintEventOptions e) { this.Prepare(null, e); }
		public override void PrePainter() { this.Prepare(null, null); }
		public override void PrePainter(IGraphics g) { this.Prepare(g, null); }
		/// <summary>
		/// With no paint event it lays out: Painter returns the size and the middle and base lines,
		/// `canBeRendered` is set and the cursor is clamped. With an event it paints, but only
		/// after at least one layout.
		/// </summary>
		private void Prepare(IGraphics g, PaintEventOptions e = null) {
			if (e == null) {
				var ctx = this.GetPaintContext(Rectangle.Empty, g);

				// The cursor term is passed only when not pasting and the region is focused or
				// being edited.
				int watch = !this.userMode && (this.Focused || this.Painter.IsEdited) ? this.watch[0] : -1;
				Size sz;
				lock (this.lockObj)
				{
					sz = this.Painter.PrepareForPaint(this, ctx, this.Input, this.Answer, this.Units, this.inputDataVisibility, watch, this.Font,
						this.Focused, out this.middleLine, out this.baseLine);
					this.canBeRendered = true;
				}
				this.Size = sz;
				this.ContainsFields = ctx.ContainsFields;
				if (this.IsEquationActive)
					this.RevisitCursorLocation(this.watch, this.sel);
				base.PrePainter();
			}
			else {
			if (this.canBeRendered)
					this.OnPaintEx(e);
			}
		}
		/// <summary>
		/// Clamps cursor and selection to the painter's user terms. Example: cursor on "'kg" at 5
		/// becomes 1, since the prefix is dropped and the last index of "kg" is 1. A term index
		/// past the end moves to the last term, -1 becomes 0, and function terms keep their
		/// position; an out-of-range selection is cleared.
		/// </summary>
		public void RevisitCursorLocation(int[] watch, int[] sel) {
			Term[] user = this.Painter.GetTermsUser();
			if (user.Length <= watch[0]) { watch[0] = user.Length - 1; watch[1] = -1; }
			if (watch[0] == -1) watch[0] = 0;
			if (user.Length != 0) {
				string txt = user[watch[0]].Text;
				if ((txt != "\'" && txt.StartsWith("\'")) || (txt != "~" && txt.StartsWith("~"))) txt = txt.Substring(1);
				if (user[watch[0]].Type != TermType.Function) {
					if (txt.Length - (user[watch[0]].Type == TermType.Function ? 0 : 1) < watch[1])
						watch[1] = txt.Length - (user[watch[0]].Type == TermType.Function ? 0 : 1);
				}
			}
			if (sel[0] >= user.Length || sel[1] >= user.Length || sel[0] < -1 || sel[1] < -1)
				sel[0] = sel[1] = -1;
		}
		#endregion

		#region HistoryStep
		/// <summary>
		/// Snapshot of the region for undo.
		/// </summary>
		public override HistoryStepBase GetHistoryStep() { return new HistoryStepMathRegion(this); }
		private partial class HistoryStepMathRegion : HistoryStepEvaluable
		{
			/// <summary>
			/// Restores the display settings, the clip matrix and a fresh copy of the break indexes
			/// before the base step.
			/// </summary>
			public override void Apply(RegionBase region) {
				MathRegion mathReg = region as MathRegion;
				mathReg.TrailingZeros = this.TrailingZeros;
				mathReg.SignificantDigitsMode = this.SignificantDigitsMode;
				mathReg.Rounding = this.Rounding;
				mathReg.DecimalPlaces = this.DecimalPlaces;
				mathReg.ExponentialThreshold = this.ExponentialThreshold;
				mathReg.Answer.ClipMatrix = this.OutputMatrixOptions;
				mathReg.Painter.BreakIndex = new List<int>(this.BreakIndex.Count);
				foreach (int i_break in this.BreakIndex) mathReg.Painter.BreakIndex.Add(i_break);
				base.Apply(region);
			}
			/// <summary>
			/// Compares the display settings, clip matrix and count of break indexes, then the base
			/// step.
			/// </summary>
			public override bool Equals(object obj) {
				HistoryStepMathRegion step = obj as HistoryStepMathRegion;
				if (step == null) return false;
				if (step.TrailingZeros != this.TrailingZeros || step.SignificantDigitsMode != this.SignificantDigitsMode || step.Rounding
					!= this.Rounding || step.DecimalPlaces != this.DecimalPlaces || step.ExponentialThreshold != this.ExponentialThreshold
					|| step.OutputMatrixOptions != this.OutputMatrixOptions
					|| step.BreakIndex.Count != this.BreakIndex.Count) return false;
				return base.Equals(obj);
			}
			/// <summary>
			/// Uses the base hash, which stays consistent because Equals also requires base
			/// equality.
			/// </summary>
			public override int GetHashCode() { return base.GetHashCode(); }
		}
		/// <summary>
		/// Does nothing outside InDate; otherwise lays out, clears an existing answer and requests
		/// evaluation.
		/// </summary>
		private void ActiveStateChanger() {
			if (this.InDate) {
				this.PrePainter();
				if (this.ContainsCalculation()) this.ResetResult(true);
				this.RequestEvaluation(false);
			}
		}

		#endregion

		#region Other
		/// <summary>
		/// Uses the copy constructor.
		/// </summary>
		public override RegionBase Clone() { return new MathRegion(this); }
		public override string ToString() {
			if (this.Terms == null || this.Terms.Length == 0)
				return base.ToString();
			return TermsConverter.ToString(this.Terms);
		}
		/// <summary>
		/// Painter's caret rectangle truncated to integers, else the base location.
		/// </summary>
		public override Rectangle CurrentCursorLocation {
			get {
				RectangleF caret;
				if (this.Painter.TryGetCurrentCursorLocation(this.CurrentTermIndexes, out caret))
					return new Rectangle((int)caret.X, (int)caret.Y, (int)caret.Width, (int)caret.Height);
				return base.CurrentCursorLocation;
			}
		}
		/// <summary>
		/// Empty placeholder forms are never evaluable.
		/// </summary>
		public override bool CheckEvaluability() {
			if (this.IsEmpty()) return false;
			return this.Evaluable;
		}
		internal bool ContainsCalculation() { return !this.Answer.IsEmpty; }
		/// <summary>
		/// Index of a binary ":" in Terms, or -1 when there is none.
		/// </summary>
		internal int ContainsDefinition() {
			return Expression.IndexOf(this.Terms, new Term[] { new Term(":", TermType.Operator, 2) });
		}
		/// <summary>
		/// Appends the units to the input: a single built-in nonlinear unit with a BackwardRelation
		/// contributes those terms; otherwise the preprocessed units and a "/" are appended, so
		/// input [a] with units [u] becomes [a, u, /]. Without acceptUnits the input is wrapped
		/// unchanged.
		/// </summary>
		private Entry MergeWithCustomUnits(Term[] input, bool acceptUnits, Store store) {
			if (!acceptUnits) return Entry.CreateMeta(input);

			Term[] val = null;
			UnitInfo info;
			bool divideByUnits = false;
			if (this.Units.Length == 1 && UnitsManager.BuiltInUnitsNonLinear.TryGetValue(this.Units[0].Text, out info) && info.BackwardRelation != null) {
				val = info.BackwardRelation;
			}
			// 'If' provided for performance reasons.
			if (divideByUnits = val == null)
				val = Computation.Preprocessing(Entry.Create(this.Units), store).ToTermsList().ToArray();

			Term[] finalEquation = new Term[input.Length + (divideByUnits ? 1 : 0) + val.Length];
			Array.Copy(input, finalEquation, input.Length);
			Array.Copy(val, 0, finalEquation, input.Length, val.Length);
			if (divideByUnits)
				finalEquation[finalEquation.Length - 1] = new Term("/", TermType.Operator, 2);
			return Entry.CreateMeta(finalEquation);
		}
		/// <summary>Check units and direct calculation.</summary>
		/// <returns>Shows whether the calculation was performed correctly or not.</returns>
		private bool CalculationMath(Store store) {
			// Units apply only when the last unit term is not the "#" placeholder.
			bool unitsMode = this.Units.Length != 0 && this.Units[this.Units.Length - 1].Text != "#";
			store.Action = "display";
			if (this.Optimization == OptimizationType.Numeric) {
				TNumber c1 = null;

				try {
					if (this.Answer.FractionType != FractionsType.Default)
						store.FractionsTypeNumeric = this.Answer.FractionType;

					// `c1` is the plain result; with units the calculation is repeated on the
					// merged form, giving `c2`.
					c1 = Computation.NumericCalculation(Entry.CreateMeta(this.Input), store);

					TNumber c2;
					if (unitsMode)
						c2 = Computation.NumericCalculation(this.MergeWithCustomUnits(c1.obj.ToTerms(), unitsMode, store), store);
					else c2 = c1;

					// When the plain result has units, the best-fitting dimension is chosen, from
					// the user's unit variables in units mode, and the value is multiplied by it
					// after its own units are cleared.
					if (c1.obj.Units != TalviMex.Math.Symbolic.Constants.One) {
						MItem baseRaw = null;
						string unitsList = null;
						var vars = new List<MItem>();
						if (unitsMode) TalviMex.Math.Symbolic.Expression.SimplifyEx(this.Units, store).GetVariablesList(ref vars);
						RegionEvaluable.GetBestDimension(c2.obj.Units, vars, unitsMode, store.Scope.OutputUnitsSystem, ref baseRaw, ref unitsList);

						if (!String.IsNullOrEmpty(unitsList)) {
							TNumber unitsValue = TalviMex.Math.Numeric.Expression.Calculate((baseRaw * new MItem(new MItem[] { }, unitsList, null, TermType.String, false, false)).ToTerms(), store);
							// Keep proper unit value but clear units.
							c2.obj.Units = TalviMex.Math.Symbolic.Constants.OneCopy;
							c2 *= unitsValue;
						}
					}

					// Answer.Update reports a change; only then is the region laid out again.
					if (this.Answer.Update(c2))
						this.UpdateResult();
					return true;
				}
				catch (NotDefinedException e) {
					if (!this.TryToHandleError(store)) this.ShowError(e, e.Element, e.EvaluationStack);
					this.ResetResult(false);
					store.ActionAborted = true;
				}
				catch (Exception e) {
					// A text result in `c1` is still shown as the answer unless the error turns
					// the region into a definition.
					if (c1 != null && (c1.obj as TDouble) != null && (c1.obj as TDouble).isText) {
						if (this.TryToHandleError(store) == true) this.ResetResult(false);
						else if (this.Answer.Update((TNumber)c1.obj)) this.UpdateResult();
						return true;
					}

					if (!this.TryToHandleError(store)) {
						MathException me = e as MathException;
						if (me != null) this.ShowError(me, me.Element, me.EvaluationStack);
						else this.ShowError(e, Term.Empty, new List<IPrimitive>());
					}
					this.ResetResult(false);
				}
			}
			else if (this.Optimization == OptimizationType.Symbolic) {
				// Symbolic mode and mode None both take the units-merged input; None only
				// preprocesses it.
				MItem t = Computation.SymbolicCalculation(this.MergeWithCustomUnits(this.Input, unitsMode, store), store);
				if (this.Answer.Update(t)) this.UpdateResult();
				return true;
			}
			else if (Optimization == OptimizationType.None) {
				UpdateResult(Computation.Preprocessing(this.MergeWithCustomUnits(this.Input, unitsMode, store), store).ToTermsList().ToArray());
				return true;
			}

			return false;
		}
		/// <summary>
		/// ErrorTerm is set to the first term that is the very same object as an entry of the
		/// evaluation stack, in stack order; value equality does not match.
		/// </summary>
		public void ShowError(Exception e, IPrimitive value, List<IPrimitive> evaluationStack) {
			foreach (IPrimitive prm in evaluationStack) {
				for (int i = 0; i < this.Terms.Length; i++) {
					if (object.ReferenceEquals(this.Terms[i], prm)) {
						this.ErrorTerm = i;
						break;
					}
				}
				if (this.ErrorTerm != -1) break;
			}

			this.ShowError(e, value);
		}
		public override void ShowError(Exception e, IPrimitive value) {
			// The answer is cleared, if one exists, before the base shows the message.
			this.ResetResult(true);
			base.ShowError(e, value);
		}
		/// <summary>
		/// Applies only while focused with at least five terms: the term fifth from the end, the
		/// last input term before answer, units, "@" and "=", must be an undefined name or
		/// function. Example: "x # # @ =" with x unknown switches to definition mode, and the
		/// following ResetResult makes Input "x # :".
		/// </summary>
		private bool TryToHandleError(Store store) {
			if (this.Focused && this.Terms.Length >= 5) {
				if (this.Terms[this.Terms.Length - 5].Type == TermType.Function || this.Terms[this.Terms.Length - 5].Type == TermType.String) {
					if (!store.IsDefined(this.Terms[this.Terms.Length - 5], false))
					{
						this.Optimization = GlobalProfile.DefinitionOptimization;
						this.userWillDefine = true;
						return true;
					}
				}
			}
			return false;
		}
		/// <summary>
		/// Runs the definition into the store with this region's optimization and fraction type;
		/// math errors are shown on the region.
		/// </summary>
		private void Definitions(Store store) {
			store.Optimization = this.Optimization;
			if (this.Answer.FractionType != FractionsType.Default)
				store.FractionsTypeNumeric = this.Answer.FractionType;
			try {
				Computation.Preprocessing(Entry.CreateMeta(this.Input), store);
			}
			catch (MathException e) {
				this.ShowError(e, e.Element, e.EvaluationStack);
			}
		}
		/// <summary>
		/// Commits the editor's pending text into Terms when something was edited or `force` is
		/// set.
		/// </summary>
		private void ActualizeInput(bool force) {
			if (!force && !this.Painter.IsEdited) return;
			this.Terms = this.Editor.Update(this.SessionProfile);
			this.PrePainter();
			this.Invalidate();
		}
		/// <summary>
		/// Keeps the store for painting and for comparing with the next run, and commits pending
		/// edits. Calculation takes precedence over definitions, and a changed graph alone triggers
		/// layout.
		/// </summary>
		public override void OnEvaluation(Store store) {
			Store prevStore = this.LastStore;
			this.LastStore = store;
			this.ActualizeInput(false);
			store.IgnoreUnits = this.IgnoreUnits;
			if (this.ContainsCalculation()) {
				this.CalculationMath(store);
				return;
			}
			if (this.ContainsDefinition() > -1) this.Definitions(store);
			if (store.IsGraphChanged(prevStore)) {
				this.PrePainter();
				this.Invalidate();
			}
		}
		#endregion

		#region UI events

		string IRegionWithEditableText.SerializedValue { get { return this.ToString(); } }
		/// <summary>
		/// The caret position does not count a unit or absolute prefix, so one is added, and the
		/// search starts one position past the caret.
		/// </summary>
		bool IRegionWithEditableText.TryGetPreviousChar(out char letter) {
			if (this.watch[0] >= 0 && this.watch[0] < this.Terms.Length) {
				string text = this.Terms[this.watch[0]].Text;

				// compensate quotes
				int value = this.watch[1];
				if (IsUnitOrAbsolute(text)) value++;

				// try search before
				int previous;
				if (TermsConverter.TryGetIndexOfPreviousChar(this.SessionProfile, text, value + 1, out previous)) {
					letter = text[previous]; return true;
				}
			}

			letter = '\0'; return false;
		}
		/// <summary>
		/// Replaces the character found as in TryGetPreviousChar, writes the term through the
		/// editor, then requests evaluation and layout.
		/// </summary>
		bool IRegionWithEditableText.SetPreviousChar(char letter) {
			if (this.watch[0] >= 0 && this.watch[0] < this.Terms.Length) {
				string text = this.Terms[this.watch[0]].Text;

				// compensate quotes
				int value = this.watch[1];
				if (IsUnitOrAbsolute(text)) value++;

				// try search before
				int previous;
				if (TermsConverter.TryGetIndexOfPreviousChar(this.SessionProfile, text, value + 1, out previous)) {
					string newText = text.Substring(0, previous) + letter + text.Substring(previous + 1);
					this.Editor.SetTermText(this.Terms, this.watch[0], newText);
					this.RequestEvaluation(false);
					this.PrePainter();
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Layout and resizing run only when the visibility changes on an activated region.
		/// </summary>
		bool IRegionWithInputData.InputDataVisibility { get { return this.inputDataVisibility; }
			set {
				if (this.inputDataVisibility != value) {
					this.inputDataVisibility = value;
					if (this.IsActivated) {
						this.PrePainter();
						this.Resize();
					}
				}
			}
		}
		/// <summary>
		/// Search is done by Painter.
		/// </summary>
		public bool TrySearch(string value, MatchingOptions options, out List<ExtendedSearchEntry> entries) {
			return this.Painter.StartSearch(value, options, out entries);
		}

		#endregion
	}//class
}//namespace
