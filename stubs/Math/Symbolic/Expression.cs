// Stand-in for the host program's math engine (a plain stand-in, not a rebuild); it does real work with no canned answers.
using TalviMex.Manager;

namespace TalviMex.Math.Symbolic
{
	public static class Constants
	{
		private static readonly MItem one = MItem.Number(1);
		/// <summary>The unitless "1" (compare by value).</summary>
		public static MItem One { get { return one; } }
		/// <summary>A fresh copy of One on each access.</summary>
		public static MItem OneCopy { get { return MItem.Create(one); } }
	}

	public class Expression
	{
		/// <summary>Simplifies a postfix list: definitions substituted, constant number parts folded; unit names
		/// and unknown names are kept (so the result's variable list names the units).</summary>
		public static MItem SimplifyEx(Term[] postfix, Store store)
		{
			return Computation.Simplify(Entry.Create(postfix), store, false);
		}
	}
}
