/*
 * Turns the stored answer into display terms and clips large matrices to a visible window. Terms
 * returns its cache until an option, the clip window or the answer changes. A rebuild works out
 * row and column limits, truncates a matrix in whichever answer form is stored, records the
 * original and clipped sizes, converts with the format options and clears isChanged. ClipMatrices
 * does the truncation for raw terms by walking the entry tree recursively.
 */
using System;
using System.Drawing;
using System.Linq;
using TalviMex.Manager;
using TalviMex.Math.Symbolic;
using TalviMex.Math.Numeric;

namespace TalviMex.Controls
{
	public partial class MathAnswer
	{
        public Size MatrixSizeOriginal { get; set; }
        public Size MatrixSizeAuto
        {
            get { return matrixSizeAuto; }
            set
            {
                if (matrixSizeAuto == value) return;
                matrixSizeAuto = value;
                // Only a stored answer is invalidated; the Terms getter itself writes this
                // property while clipping.
                if ((this.numAnswer != null) || (symAnswer != null) || (this.noneAnswer != null))
                    MarkChanged();
            }
        }
        public Rectangle ClipMatrix
        {
            get { return this.clipMatrix; }
            set
            {
                if (clipMatrix == value) return;
                clipMatrix = value;
                if ((this.numAnswer != null) || (symAnswer != null) || (this.noneAnswer != null))
                    MarkChanged();
            }
        }
		
        public Term[] Terms
        {
            get
            {
                // Cache hit: terms exist and nothing has been marked changed since they were
                // built.
                if ((termsAnswer != null) && (!isChanged)) return termsAnswer;

                // A positive ClipMatrix size wins uncapped; otherwise MatrixSizeAuto is capped at
                // 25, and a value of 0 means 25. For example, clip height 0 with auto height 40
                // gives 25, auto height 10 gives 10, and clip height 60 gives 60.
                int maxRows = ClipMatrix.Height > 0 ? ClipMatrix.Height :
                    (MatrixSizeAuto.Height == 0 ? 25 : System.Math.Min(25, MatrixSizeAuto.Height));

                int maxCols = ClipMatrix.Width > 0 ? ClipMatrix.Width :
                    (MatrixSizeAuto.Width == 0 ? 25 : System.Math.Min(25, MatrixSizeAuto.Width));

                // This is reset on every rebuild, so it stays empty unless a matrix is found
                // below.
                this.MatrixSizeOriginal = System.Drawing.Size.Empty;
                if (numAnswer != null)
                {
                    BaseEntry dest = numAnswer.obj;
                    if (numAnswer.obj is TMatrix)
                    {
                        TMatrix src = numAnswer.obj as TMatrix;
                        int r = src.GetLength(0), c = src.GetLength(1);
                        // For example, a 30x4 matrix under 25x25 limits keeps its top 25 rows and
                        // all 4 columns, giving MatrixSizeAuto (4, 25) and MatrixSizeOriginal (4,
                        // 30); Size takes the width (columns) first.
                        if (r > maxRows || c > maxCols)
                        {
                            int rows = System.Math.Min(r, maxRows);
                            int cols = System.Math.Min(c, maxCols);
                            TNumber[,] result = new TNumber[rows, cols];
                            for (int row = 0; row < rows; row++)
                            {
                                for (int col = 0; col < cols; col++)
                                {
                                    result[row, col] = src[row, col];
                                }
                            }
                            dest = new TMatrix(result);

                            // This setter calls MarkChanged, which nulls termsAnswer and sets
                            // isChanged. That does no harm, because termsAnswer is assigned below
                            // and isChanged is cleared at the end of the getter.
                            this.MatrixSizeAuto = new System.Drawing.Size(cols, rows);
                        }
                        this.MatrixSizeOriginal = new System.Drawing.Size(c, r);
                    }
                    
                    // A value of -1 in either option falls back to the session profile's setting.
                    termsAnswer = dest.ToTerms(DecimalPlaces != -1 ? DecimalPlaces : this.sessionProfile.DecimalPlaces,
                            ExponentialThreshold != -1 ? ExponentialThreshold : this.sessionProfile.ExponentialThreshold,
                            FractionType, TrailingZeros, SignificantDigitsMode, Rounding);
                }
                else if (symAnswer != null)
                {
                    MItem result = symAnswer;
                    // In this form the elements are listed row by row, followed by the row count
                    // and then the column count as the last two items.
                    if (symAnswer.Type == TermType.Function && symAnswer.Text == Functions.Mat && symAnswer.ArgsCount > 2)
                    {
                        //stack syntax
                        try
                        {
                            // If the size arguments are not numeric or an index falls outside the
                            // items, the catch leaves the full unclipped expression in result.
                            int r = (int)symAnswer.Items[symAnswer.Items.Length - 2].ToDouble();
                            int c = (int)symAnswer.Items[symAnswer.Items.Length - 1].ToDouble();
                            if (r > maxRows || c > maxCols)
                            {
                                int rows = System.Math.Min(r, maxRows);
                                int cols = System.Math.Min(c, maxCols);
                                MItem[] items = new MItem[rows * cols + 2];
                                for (int row = 0; row < rows; row++)
                                {
                                    for (int col = 0; col < cols; col++)
                                    {
                                        // The source is indexed with the original column count c
                                        // and the clipped copy with cols: when 3x5 is clipped to
                                        // 3x2, element (1,1) moves from index 6 to index 3.
                                        items[row * cols + col] = MItem.Create(symAnswer.Items[row * c + col]);
                                    }
                                }
                                items[items.Length - 2] = rows;
                                items[items.Length - 1] = cols;
                                result = new MItem(items, symAnswer.Text, symAnswer.Value, symAnswer.Type, symAnswer.Negative, symAnswer.Inverse);
                                this.MatrixSizeAuto = new System.Drawing.Size(cols, rows);
                            }
                            this.MatrixSizeOriginal = new System.Drawing.Size(c, r);
                        }
                        catch { }
                    }
                    // Symbolic terms are built without the numeric format options.
                    termsAnswer = result.ToTerms();
                }
                else if (noneAnswer != null && noneAnswer.Length != 0)
                {
                    // Raw terms are parsed into an entry tree, the matrices inside it are clipped,
                    // and the tree is flattened back to terms; an empty array builds nothing.
                    termsAnswer = ClipMatrices(Entry.Create(noneAnswer), maxRows, maxCols).ToTermsList().ToArray();
                }
                if (termsAnswer != null) RegionEvaluable.CheckForMissingParenthesis(ref termsAnswer);
                isChanged = false;
                return termsAnswer;
            }
        }
        /// <summary>
        /// Raw terms and an empty answer both report None.
        /// </summary>
        public OptimizationType CurrentOptimization
        {
            get
            {
                if (numAnswer != null) return OptimizationType.Numeric;
                if (symAnswer != null) return OptimizationType.Symbolic;
                return OptimizationType.None;
            }
        }
        /// <summary>
        /// A Mat node whose last two items parse as integer text is clipped and not searched
        /// further. Any other node, including a Mat node with non-integer sizes, is rebuilt from
        /// recursively clipped arguments. With several matrices, MatrixSizeOriginal ends up
        /// describing the last one parsed.
        /// </summary>
        private Entry ClipMatrices(Entry value, int maxRows, int maxCols)
        {
            int r, c;
            if (value.Type == TermType.Function && value.Text == Functions.Mat && value.ArgsCount > 2
                && int.TryParse(value.Items[value.Items.Length - 2].Text, out r)
                && int.TryParse(value.Items[value.Items.Length - 1].Text, out c))
            {
                MatrixSizeOriginal = new System.Drawing.Size(c, r);

                if (r > maxRows || c > maxCols)
                {
                    int rows = System.Math.Min(r, maxRows);
                    int cols = System.Math.Min(c, maxCols);
                    Entry[] items = new Entry[rows * cols + 2];
                    for (int row = 0; row < rows; row++)
                    {
                        for (int col = 0; col < cols; col++)
                        {
                            items[row * cols + col] = new Entry(value.Items[row * c + col]);
                        }
                    }
                    // The sizes are stored as text, the same form the size check above parses with
                    // int.TryParse.
                    items[items.Length - 2] = new Entry(rows.ToString());
                    items[items.Length - 1] = new Entry(cols.ToString());
                    MatrixSizeAuto = new System.Drawing.Size(cols, rows);
                    return new Entry(value.Text, value.Type, items);
                }
                return value;
            }
            else
            {
                // Leaves with no arguments are rebuilt with an empty argument array.
                Entry[] args = new Entry[value.ArgsCount];
                for (int i = 0; i < value.ArgsCount; i++)
                {
                    args[i] = ClipMatrices(value.Items[i], maxRows, maxCols);
                }
                return new Entry(value.Text, value.Type, args);
            }
        }
    }
}
