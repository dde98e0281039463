// Stand-in for the host program's API (not the real host): the parenthesis check of RegionEvaluable.
// Only this static method lives in this part; the rest of the class is in another file. Written from the plug-in's calls only.
using System.Collections.Generic;

namespace TalviMex.Manager
{
	public partial class RegionEvaluable
	{
		/// <summary>
		/// Inserts ("(", Bracket, 1) after every operand subtree that infix text needs to put in parentheses
		/// (see NeedsParenthesis). The existing Term instances are kept. Returns true iff something was inserted.
		/// A list that is not well-formed postfix is left as it is.
		/// </summary>
		public static bool CheckForMissingParenthesis(ref Term[] terms)
		{
			if (terms == null || terms.Length == 0) return false;
			List<Entry> roots = Entry.Roots(terms, false);
			if (roots == null) return false;
			var output = new List<Term>(terms.Length);
			bool changed = false;
			foreach (Entry root in roots) changed |= Emit(root, output);
			if (changed) terms = output.ToArray();
			return changed;
		}

		private static bool Emit(Entry node, List<Term> output)
		{
			bool changed = false;
			for (int i = 0; i < node.Items.Length; i++)
			{
				changed |= Emit(node.Items[i], output);
				if (!IsDrawnGrouped(node.Term, i) && NeedsParenthesis(node.Term, i, node.Items[i].Term))
				{
					output.Add(new Term("(", TermType.Bracket, 1));
					changed = true;
				}
			}
			output.Add(node.Term);
			return changed;
		}

		// Right operands of these keep their meaning without parentheses at equal priority.
		private static bool IsAssociative(string op)
		{
			return op == "+" || op == "*" || op == "&" || op == "|" || op == "¤";
		}

		/// <summary>
		/// Operands the region draws as a group of their own (both sides of a fraction bar, a raised
		/// exponent) need no bracket term; only their text form puts them in parentheses.
		/// </summary>
		internal static bool IsDrawnGrouped(Term parent, int index)
		{
			return parent.Type == TermType.Operator && parent.ArgsCount == 2 && (parent.Text == "/" || (parent.Text == "^" && index == 1));
		}

		internal static bool NeedsParenthesis(Term parent, int index, Term child)
		{
			if (parent.Type != TermType.Operator) return false;
			bool isPower = parent.Text == "^" && parent.ArgsCount == 2;
			if (child.Type != TermType.Operator)
				// A negative literal as the base of a power.
				return isPower && index == 0 && child.ArgsCount == 0 && child.Text != null && child.Text.StartsWith("-");
			int pp = MathMethods.Priority(parent.Text, ';');
			int cp = MathMethods.Priority(child.Text, ';');
			if (parent.ArgsCount == 1)
			{
				// Postfix "!" wraps any looser operator; a prefix operator wraps any binary operand.
				if (parent.Text == "!") return cp < pp;
				return child.ArgsCount >= 2;
			}
			if (cp < pp) return true;
			if (isPower && index == 0) return true;
			if (index > 0 && cp == pp && !IsAssociative(parent.Text)) return true;
			return false;
		}
	}
}
