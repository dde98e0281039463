#region Using directives
using System;
using System.Collections.Generic;
using System.Drawing;
using TalviMex.Manager;
using TalviMex.Drawing;
#endregion

namespace TalviMex.Controls
{
	/// <summary>
	/// The region's own state: the formula parts, caret and selection, mouse and drag state, and
	/// the slots of the brushes and pens it hands to PaintContext.
	/// </summary>
	public partial class MathRegion
	{
		private Term[] terms = new Term[] { new Term("#", TermType.String, 0) };
		internal Term[] Input;
		internal Term[] Units;
		internal MathAnswer Answer;
		internal Store LastStore;
		private MathPainter Painter;
		private MathEditor Editor;

		private int[] watch = new int[] { 0, 0 };
		private int[] sel = new int[] { -1, -1 };
		private int LC;
		private bool bracket;
		private float X, Y;
		private bool isClicked;
		// Enabled turns itself off once the double-click interval has passed.
		private readonly System.Timers.Timer dblclick = new System.Timers.Timer(500) { AutoReset = false };
		private int changeDimention = -1;
		private Term[] changeDimentionSource;
		private PointF lastCheck = PointF.Empty;
		private MatrixSide outputOrigin = MatrixSide.None;
		private bool userMode;
		private bool canBeRendered;
		private bool userWillDefine;
		private float middleLine;
		private float baseLine;
		// The bitmap under measureGraphics, held as long as it.
		private Bitmap measureBitmap;
		private IGraphics measureGraphics;

		// Slots as numbered in PaintContext: text, selection, error, caret, highlight, handle, placeholder.
		private ColorBrush[] brush {
			get {
				return new ColorBrush[] { new ColorBrush(this.TextColor), new ColorBrush(Color.FromArgb(80, 51, 153, 255)), new ColorBrush(Color.Red),
					new ColorBrush(Color.Black), new ColorBrush(Color.FromArgb(90, 255, 215, 0)), new ColorBrush(Color.DimGray), new ColorBrush(Color.Gray) };
			}
		}
		private ColorPen[] pen {
			get {
				return new ColorPen[] { new ColorPen(this.TextColor, 1f), new ColorPen(Color.FromArgb(51, 153, 255), 1f), new ColorPen(Color.Red, 1f),
					new ColorPen(Color.Black, 1f), new ColorPen(Color.Goldenrod, 1f), new ColorPen(Color.DimGray, 1f), new ColorPen(Color.Gray, 1f) };
			}
		}

		private partial class HistoryStepMathRegion
		{
			private readonly bool TrailingZeros;
			private readonly bool SignificantDigitsMode;
			private readonly MidpointRounding Rounding;
			private readonly int DecimalPlaces;
			private readonly int ExponentialThreshold;
			private readonly Rectangle OutputMatrixOptions;
			private readonly List<int> BreakIndex;

			public HistoryStepMathRegion(MathRegion region) : base(region) {
				this.TrailingZeros = region.TrailingZeros;
				this.SignificantDigitsMode = region.SignificantDigitsMode;
				this.Rounding = region.Rounding;
				this.DecimalPlaces = region.DecimalPlaces;
				this.ExponentialThreshold = region.ExponentialThreshold;
				this.OutputMatrixOptions = region.Answer.ClipMatrix;
				// A copy, since every edit clears the painter's list.
				this.BreakIndex = new List<int>(region.Painter.BreakIndex);
			}
		}
	}

	/// <summary>The handle of an answer matrix that is dragged.</summary>
	public enum MatrixSide
	{
		None = 0,
		Right,
		Bottom,
		RightBottom
	}

	/// <summary>Where a drawn name is defined, as found in the last evaluation's store.</summary>
	public enum TermOrigin
	{
		None,
		BuiltIn,
		UserDefined
	}

	internal static class EquationBreaking
	{
		/// <summary>
		/// Records a manual line break after the caret term: the index of the nearest binary
		/// operator above it that has the caret term in its left operand. The painter starts a new
		/// line before that operator's right operand. The terms themselves stay as they are.
		/// </summary>
		public static Term[] BreakEquation(List<int> breakIndex, Term[] terms, int[] watch) {
			int[] parent;
			MathPainter.Tree(terms, out parent);
			int child = watch[0];
			for (int p = parent[child]; p != child; child = p, p = parent[p]) {
				if (terms[p].Type == TermType.Operator && terms[p].ArgsCount == 2 && terms[p].Text != "/" && terms[p].Text != "^" && child != p - 1) {
					if (!breakIndex.Contains(p)) breakIndex.Add(p);
					break;
				}
			}
			return terms;
		}
	}
}
