/*
 * Provides an answer's display-format options and an emptiness test. Each option setter ignores an
 * assignment of the current value; otherwise it stores the value and calls MarkChanged, which
 * drops the cached terms so the next Terms read rebuilds them with the new setting.
 */
using System;
using TalviMex.Manager;
using TalviMex.Math.Symbolic;
using TalviMex.Math.Numeric;

namespace TalviMex.Controls
{
	public partial class MathAnswer
	{
		public int DecimalPlaces
		{
			get { return decimalPlaces; }
			set
			{
				// Skipping equal values keeps a redundant assignment from throwing away cached
				// terms.
				if (decimalPlaces != value)
				{
					decimalPlaces = value;
					MarkChanged();
				}
			}
		}
		public bool SignificantDigitsMode
		{
			get { return significantDigitsMode; }
			set
			{
				if (significantDigitsMode != value)
				{
					significantDigitsMode = value;
					MarkChanged();
				}
			}
		}
		public MidpointRounding Rounding
		{
			get { return rounding; }
			set
			{
				if (rounding != value)
				{
					rounding = value;
					MarkChanged();
				}
			}
		}
		public int ExponentialThreshold
		{
			get { return exponentialThreshold; }
			set
			{
				if (exponentialThreshold != value)
				{
					exponentialThreshold = value;
					MarkChanged();
				}
			}
		}
		public FractionsType FractionType
		{
			get { return fractionType; }
			set
			{
				if (fractionType != value)
				{
					fractionType = value;
					MarkChanged();
				}
			}
		}
		public bool TrailingZeros
		{
			get { return trailingZeros; }
			set
			{
				if (trailingZeros != value)
				{
					trailingZeros = value;
					MarkChanged();
				}
			}
		}
		public bool IsEmpty
		{
			get
			{
				// Clear nulls all four of these fields, so this is true right after Clear.
				return (this.numAnswer == null) && (symAnswer == null) && (this.noneAnswer == null) && (this.termsAnswer == null);
			}
		}
	}
}
