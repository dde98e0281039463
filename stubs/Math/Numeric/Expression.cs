// Stand-in for the host program's math engine (a plain stand-in, not a rebuild); it does real work with no canned answers.
using TalviMex.Manager;

namespace TalviMex.Math.Numeric
{
	public class Expression
	{
		/// <summary>Evaluates a postfix list numerically against the store.</summary>
		public static TNumber Calculate(Term[] postfix, Store store)
		{
			return Computation.NumericCalculation(Entry.CreateMeta(postfix), store);
		}
	}
}
