/*
 * Holds the answer state: three alternative answer forms (a number, a symbolic item and raw
 * terms), format options seeded from a session profile, and a term array that Terms caches from
 * them. Each Update overload goes through Clear before storing the new answer, and Clear nulls
 * every form, the cache and the matrix sizes, and sets isChanged. ToNumeric and ToString read the
 * forms in one priority: numeric, then symbolic, then raw terms.
 */
using System;
using System.Drawing;
using TalviMex.Manager;
using TalviMex.Math;
using TalviMex.Math.Symbolic;
using TalviMex.Math.Numeric;

namespace TalviMex.Controls
{
	public partial class MathAnswer
	{
        private int decimalPlaces;
        private bool significantDigitsMode;
        private System.MidpointRounding rounding;
        private int exponentialThreshold;
        private FractionsType fractionType;
        private bool trailingZeros;

        /// <summary>
        /// After any Update only one of these three forms is non-null, because Clear runs before
        /// the new answer is stored.
        /// </summary>
        private TNumber numAnswer;
        private MItem symAnswer;
        private Term[] noneAnswer;
        private Term[] termsAnswer;

        private Rectangle clipMatrix;
        private Size matrixSizeAuto;
        /// <summary>
        /// Set by MarkChanged and cleared when Terms rebuilds; while it is false, an Update with an
        /// unchanged answer can return early.
        /// </summary>
        private bool isChanged;
        private readonly SessionProfile sessionProfile;
        #region Constructor
        public MathAnswer(SessionProfile sessionProfile)
        {
            this.sessionProfile = sessionProfile;

            decimalPlaces = sessionProfile.DecimalPlaces;
            significantDigitsMode = sessionProfile.SignificantDigits;
            rounding = sessionProfile.RoundingMode;
            exponentialThreshold = sessionProfile.ExponentialThreshold;
            // The fraction type comes from GlobalProfile rather than the session profile.
            fractionType = GlobalProfile.FractionsTypeNumeric;
            trailingZeros = sessionProfile.TrailingZeros;

            // No answer is stored yet, so these property setters don't call MarkChanged.
            MatrixSizeOriginal = System.Drawing.Size.Empty;
            ClipMatrix = Rectangle.Empty;
            MatrixSizeAuto = System.Drawing.Size.Empty;

            isChanged = false;
        }
        /// <summary>
        /// The copy takes the options, the sizes, the change flag and a per-element copy of the
        /// cached terms made with the Term copy constructor; the three answer forms are not copied.
        /// </summary>
        public MathAnswer(MathAnswer value)
        {
            this.sessionProfile = value.sessionProfile;

            decimalPlaces = value.DecimalPlaces;
            significantDigitsMode = value.SignificantDigitsMode;
            rounding = value.Rounding;
            exponentialThreshold = value.ExponentialThreshold;
            fractionType = value.FractionType;
            trailingZeros = value.TrailingZeros;

            MatrixSizeOriginal = value.MatrixSizeOriginal;
            ClipMatrix = value.ClipMatrix;
            MatrixSizeAuto = value.MatrixSizeAuto;

            isChanged = value.isChanged;
            if (value.termsAnswer != null)
            {
                this.termsAnswer = new Term[value.termsAnswer.Length];
                for (int i = termsAnswer.Length - 1; i >= 0; i--)
                {
                    this.termsAnswer[i] = new Term(value.termsAnswer[i]);
                }
            }
        }
        #endregion
        #region Update
        void MarkChanged()
        {
            this.termsAnswer = null;
            isChanged = true;
        }
        public void Clear()
        {
            numAnswer = null;
            symAnswer = null;
            noneAnswer = null;
            MarkChanged();
            // MatrixSizeAuto is reset after the answers are nulled, so its setter sees no answer
            // and leaves the already-set flag alone.
            MatrixSizeOriginal = Size.Empty;
            MatrixSizeAuto = Size.Empty;
        }
        /// <summary>
        /// Returns false only when isChanged is false and the new answer equals the stored one
        /// under ==. When both are non-null, their obj types must also match, so a value whose obj
        /// type differs always replaces the stored one.
        /// </summary>
        public bool Update(TNumber answer)
        {
            if (!isChanged)
            {
                if ((answer == null) || (numAnswer == null) || (answer.obj.GetType() == numAnswer.obj.GetType()))
                {
                    if (answer == numAnswer) return false;
                }
            }

            Clear();
            numAnswer = answer;
            return true;
        }
        public bool Update(MItem answer)
        {
            if (!isChanged)
            {
                if (answer == symAnswer) return false;
            }

            Clear();
            symAnswer = answer;
            return true;
        }
        /// <summary>
        /// Always replaces the answer. The stored array is passed by ref to the parenthesis check,
        /// so that check may replace it.
        /// </summary>
        public void Update(Term[] answer)
        {
            Clear();
            noneAnswer = answer;
            if (noneAnswer != null) RegionEvaluable.CheckForMissingParenthesis(ref noneAnswer);
        }
        #endregion

        #region extra

        /// <summary>
        /// The symbolic and raw forms are evaluated against store on every call; the result is null
        /// when no answer is stored.
        /// </summary>
        public TNumber ToNumeric(Store store)
        {
            // current answer as number
            if (numAnswer != null)
                return numAnswer;
            if (symAnswer != null)
                return Computation.NumericCalculation(symAnswer.ToEntry(), store);
            if (noneAnswer != null)
                return Computation.NumericCalculation(Entry.Create(noneAnswer), store);
            return null;
        }
        #endregion

        #region Summary/Display

        public override System.String ToString()
        {
            if (numAnswer != null)
                return numAnswer.ToString();
            if (symAnswer != null)
                return symAnswer.ToString();
            if (noneAnswer != null)
                return TermsConverter.ToString(noneAnswer);
            return base.ToString();
        }
        #endregion
    }
}
