using System.Collections.Generic;
using TalviMex.Manager;

namespace TalviMex.Controls
{
	/// <summary>
	/// Keeps the merged term list of a math region (input, then answer, units, "@" and "=") and
	/// answers the editor's questions about its postfix tree. The layout, painting and mouse part
	/// is in MathPainter.Layout.cs.
	/// </summary>
	internal partial class MathPainter
	{
		/// <summary>Merged list in standard form; shares its Term instances with the region's input.</summary>
		private Term[] standard = new Term[0];
		/// <summary>Merged list in user form, index-aligned with standard.</summary>
		private Term[] user = new Term[0];
		/// <summary>One entry per merged term; mem[i].Args holds the root indexes of its arguments, left to right.</summary>
		private DrawMemory[] mem = new DrawMemory[0];
		/// <summary>Parent index of each merged term; a root holds its own index.</summary>
		private int[] parent = new int[0];
		/// <summary>The input is [0, InputLength); an answer, when there is one, is the next AnswerLength terms,
		/// the units the UnitsLength terms from UnitsStart, then "@" and "=" close the list.</summary>
		private int InputLength, AnswerLength, UnitsLength;
		private SessionProfile sessionProfile;

		private int UnitsStart { get { return this.InputLength + this.AnswerLength; } }

		public bool IsReady { get; private set; }
		public bool IsEdited { get; set; }
		public List<int> BreakIndex { get; set; } = new List<int>();
		public List<int> CurrentTerms { get; set; }
		public Term ActiveTerm { get; set; } = Term.Empty;
		public bool IsSpecCharsMode { get; set; }

		/// <summary>
		/// Merges input, answer and units into one postfix list ("input answer units @ =" when
		/// there is an answer, else the input alone) and rebuilds the tree. The list is built in
		/// locals first, so a reader never sees half of a merge. The painter has no use for the
		/// caret term (watch) the region hands over.
		/// </summary>
		public void MergeEquation(SessionProfile sp, Term[] input, MathAnswer answer, Term[] units, int watch) {
			Term[] answerTerms = !answer.IsEmpty ? answer.Terms : null;
			var list = new List<Term>(input);
			int answerLength = 0, unitsLength = 0;
			if (answerTerms != null && answerTerms.Length > 0) {
				answerLength = answerTerms.Length;
				unitsLength = units.Length;
				list.AddRange(answerTerms);
				list.AddRange(units);
				list.Add(new Term("@", TermType.Operator, 2));
				list.Add(new Term("=", TermType.Operator, 2));
			}
			Term[] std = list.ToArray();
			Term[] usr = TermsConverter.ToUser(sp, std);

			int[] par;
			int[][] args = Tree(usr, out par);
			var m = new DrawMemory[usr.Length];
			for (int i = 0; i < usr.Length; i++)
				m[i] = new DrawMemory(usr[i].Text, usr[i].Type) { Args = args[i], IsCommonFunction = IsCommonFunctionTerm(usr[i]) };

			sessionProfile = sp;
			InputLength = input.Length;
			AnswerLength = answerLength;
			UnitsLength = unitsLength;
			standard = std;
			user = usr;
			parent = par;
			mem = m;
			IsReady = true;
		}
		public Term[] GetTerms() {
			return standard;
		}
		/// <summary>
		/// A fresh user-form copy of the terms as they are now (a term changed in place since the
		/// last merge included): the editor changes the terms it gets.
		/// </summary>
		public Term[] GetTermsUser() {
			return TermsConverter.ToUser(sessionProfile, standard);
		}
		/// <summary>
		/// The smallest index of the subtree rooted at index; an index outside the list is
		/// returned unchanged.
		/// </summary>
		public int FirstElement(int index) {
			DrawMemory[] m = mem;
			if (index < 0 || index >= m.Length) return index;
			while (m[index].ArgsCount > 0) index = m[index].Args[0];
			return index;
		}
		/// <summary>
		/// The term that takes index as an argument. A root, or an index outside the list, is
		/// returned unchanged.
		/// </summary>
		public int FindParent(int index) {
			int[] p = parent;
			if (index < 0 || index >= p.Length) return index;
			return p[index];
		}
		/// <summary>
		/// The root of argument child of parent, counted from the left; -1 when there is none.
		/// </summary>
		public int GetMemChild(int parent, int child) {
			DrawMemory[] m = mem;
			if (parent < 0 || parent >= m.Length || child < 0 || child >= m[parent].ArgsCount) return -1;
			return m[parent].Args[child];
		}
		/// <summary>
		/// The node a binary operator typed at the caret would replace or join. With the caret
		/// at the right edge of a left operand, the walk goes up while the new operator binds no
		/// tighter than the operators passed, and returns the operator whose left side was left
		/// (where a "$" gap lives). Otherwise it returns index.
		/// </summary>
		public int FindParentForOperator(SessionProfile sp, int index, Term ins, int[] watch) {
			Term[] u = user;
			if (index < 0 || index >= u.Length) return index;
			Term t = u[index];
			int edge;
			if (t.Type == TermType.Operator || t.Type == TermType.Bracket) {
				edge = 0;
			} else {
				int count = TermsConverter.GetManager(sp, true).GetFor(t, -1).Count;
				edge = t.Type == TermType.Function ? count : count - 1;
			}
			if (watch[1] < edge) return index;
			int pIns = MathMethods.Priority(ins.Text, sp.ArgumentsSeparator);
			int child = index, par = FindParent(index);
			while (par != child) {
				if (child != GetMemChild(par, mem[par].ArgsCount - 1)) return par;
				if (u[par].Type != TermType.Operator || MathMethods.Priority(u[par].Text, sp.ArgumentsSeparator) < pIns) return index;
				child = par;
				par = FindParent(par);
			}
			return index;
		}
		public bool IsCommonFunction(int index) {
			DrawMemory[] m = mem;
			return index >= 0 && index < m.Length && m[index].IsCommonFunction;
		}
		/// <summary>
		/// Widens sel in place to the smallest whole subtree that covers both ends. A -1 end
		/// takes the other end. In a list with several roots, ends under different roots give
		/// the range from the first root's subtree to the second root.
		/// </summary>
		public void Selector(int[] sel) {
			int length = mem.Length;
			int a = sel[0], b = sel[1];
			if (a < 0 || a >= length) a = b;
			if (b < 0 || b >= length) b = a;
			if (a < 0 || a >= length) return;
			if (a > b) {
				int t = a;
				a = b;
				b = t;
			}
			int r = b;
			while (FirstElement(r) > a && FindParent(r) != r) r = FindParent(r);
			int first = FirstElement(r);
			if (first > a) {
				while (FindParent(a) != a) a = FindParent(a);
				first = FirstElement(a);
			}
			sel[0] = first;
			sel[1] = r;
		}

		/// <summary>
		/// Walks a postfix list: the argument roots of every term, left to right, and the parent
		/// of every term (a root holds its own index). A term short of arguments takes what the
		/// stack holds, so a malformed list still gives contiguous subtrees.
		/// </summary>
		internal static int[][] Tree(Term[] terms, out int[] parent) {
			var args = new int[terms.Length][];
			parent = new int[terms.Length];
			var stack = new Stack<int>();
			for (int i = 0; i < terms.Length; i++) {
				int n = System.Math.Min(System.Math.Max(terms[i].ArgsCount, 0), stack.Count);
				args[i] = new int[n];
				for (int k = n - 1; k >= 0; k--) {
					args[i][k] = stack.Pop();
					parent[args[i][k]] = i;
				}
				parent[i] = i;
				stack.Push(i);
			}
			return args;
		}
		private static bool IsCommonFunctionTerm(Term term) {
			if (term.Type != TermType.Function) return false;
			string name = term.Text;
			return name != Functions.Sqrt && name != Functions.El && name != Functions.Line
				&& !GlobalProfile.IsResizableFunction(name);
		}
	}
}
