// Stand-in for the host program's API (not the real host): the postfix term model used by the plug-in.
// Written from the plug-in's calls only.
using System;
using System.Collections.Generic;

namespace TalviMex.Manager
{
	/// <summary>Kind of a postfix token. String and Variable are one value (the operand kind); Functional is Function.</summary>
	public enum TermType
	{
		Variable = 0,
		String = Variable,
		Function = 1,
		Functional = Function,
		Operator = 2,
		Bracket = 3,
		Number = 4
	}

	/// <summary>Marker for things that can be reported as an error element (terms, drawn items).</summary>
	public interface IPrimitive
	{
	}

	/// <summary>One postfix token. Compared by value (Text, Type, ArgsCount); use ReferenceEquals for identity.</summary>
	public class Term : IPrimitive
	{
		public Term(string text, TermType type, int argsCount)
		{
			Text = text;
			Type = type;
			ArgsCount = argsCount;
		}

		public Term(Term source)
		{
			if (source == null) throw new ArgumentNullException(nameof(source));
			Text = source.Text;
			Type = source.Type;
			ArgsCount = source.ArgsCount;
		}

		public string Text { get; set; }
		public TermType Type { get; set; }
		public int ArgsCount { get; private set; }

		/// <summary>The "no term" sentinel: a fresh ("", Variable, 0) on each access.</summary>
		public static Term Empty
		{
			get { return new Term("", TermType.Variable, 0); }
		}

		public static bool operator ==(Term a, Term b)
		{
			if (ReferenceEquals(a, b)) return true;
			if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return false;
			return a.Text == b.Text && a.Type == b.Type && a.ArgsCount == b.ArgsCount;
		}

		public static bool operator !=(Term a, Term b)
		{
			return !(a == b);
		}

		public override bool Equals(object obj)
		{
			return this == (obj as Term);
		}

		public override int GetHashCode()
		{
			unchecked
			{
				int h = Text == null ? 0 : Text.GetHashCode();
				h = h * 31 + (int)Type;
				h = h * 31 + ArgsCount;
				return h;
			}
		}

		public override string ToString()
		{
			return Text ?? string.Empty;
		}
	}

	/// <summary>An expression tree node built from postfix terms.</summary>
	public class Entry
	{
		private readonly Entry[] items;

		private Entry(Term term, Entry[] items)
		{
			Term = term;
			this.items = items;
		}

		/// <summary>Deep copy (terms are copied).</summary>
		public Entry(Entry source)
		{
			if (source == null) throw new ArgumentNullException(nameof(source));
			Term = new Term(source.Term);
			items = new Entry[source.items.Length];
			for (int i = 0; i < items.Length; i++) items[i] = new Entry(source.items[i]);
		}

		/// <summary>A leaf operand with the given text.</summary>
		public Entry(string text) : this(new Term(text, TermType.Variable, 0), new Entry[0])
		{
		}

		/// <summary>A node with the given children; ArgsCount is items.Length.</summary>
		public Entry(string text, TermType type, Entry[] items)
			: this(new Term(text, type, items == null ? 0 : items.Length), items == null ? new Entry[0] : (Entry[])items.Clone())
		{
		}

		/// <summary>The term this node stands for (for trees made by CreateMeta, the caller's very instance).</summary>
		public Term Term { get; }

		public string Text { get { return Term.Text; } }
		public TermType Type { get { return Term.Type; } }
		public int ArgsCount { get { return items.Length; } }

		/// <summary>Children in argument order.</summary>
		public Entry[] Items { get { return items; } }

		/// <summary>Builds a tree from a postfix list, on copies of the terms. Throws when the list is not one tree.</summary>
		public static Entry Create(Term[] postfix)
		{
			return Build(postfix, true);
		}

		/// <summary>Builds a tree from a postfix list that keeps the very Term instances. Throws when the list is not one tree.</summary>
		public static Entry CreateMeta(Term[] postfix)
		{
			return Build(postfix, false);
		}

		/// <summary>
		/// Checks the postfix structure after an edit. Returns false (nothing to repair) when the list is one
		/// well-formed tree; throws when it is not. Term order is never changed.
		/// </summary>
		public static bool TryFixStructure(Term[] terms, out Entry fixedEntry)
		{
			fixedEntry = Build(terms, false);
			return false;
		}

		/// <summary>The tree flattened back to postfix (the node terms themselves).</summary>
		public List<Term> ToTermsList()
		{
			var list = new List<Term>();
			Flatten(this, list);
			return list;
		}

		private static void Flatten(Entry e, List<Term> list)
		{
			foreach (Entry child in e.items) Flatten(child, list);
			list.Add(e.Term);
		}

		private static Entry Build(Term[] postfix, bool copy)
		{
			if (postfix == null) throw new ArgumentNullException(nameof(postfix));
			if (postfix.Length == 0) throw new ArgumentException("The term list is empty.", nameof(postfix));
			List<Entry> roots = Roots(postfix, copy);
			if (roots == null) throw new ArgumentException("The term list is not a well-formed postfix expression.", nameof(postfix));
			if (roots.Count != 1) throw new ArgumentException("The term list holds " + roots.Count + " separate expressions.", nameof(postfix));
			return roots[0];
		}

		/// <summary>
		/// The trees of a postfix list, in order (on copies of the terms when copy is set, else on the very instances);
		/// null when a term is null, has a negative argument count or lacks operands.
		/// </summary>
		internal static List<Entry> Roots(Term[] postfix, bool copy)
		{
			var stack = new List<Entry>();
			foreach (Term t in postfix)
			{
				if (t == null || t.ArgsCount < 0 || t.ArgsCount > stack.Count) return null;
				int n = t.ArgsCount;
				var args = new Entry[n];
				stack.CopyTo(stack.Count - n, args, 0, n);
				stack.RemoveRange(stack.Count - n, n);
				stack.Add(new Entry(copy ? new Term(t) : t, args));
			}
			return stack;
		}
	}

	/// <summary>Static helpers on postfix arrays.</summary>
	public class Expression
	{
		/// <summary>
		/// The argument runs of terms[index], in argument order, each the postfix run of that argument's subtree.
		/// The returned arrays hold the same Term instances.
		/// </summary>
		public static Term[][] Split(Term[] terms, int index)
		{
			if (terms == null) throw new ArgumentNullException(nameof(terms));
			if (index < 0 || index >= terms.Length) throw new ArgumentOutOfRangeException(nameof(index));
			int n = terms[index].ArgsCount;
			if (n < 0) n = 0;
			var result = new Term[n][];
			int end = index - 1;
			for (int k = n - 1; k >= 0; k--)
			{
				int start = FirstElement(terms, end);
				var arg = new Term[end - start + 1];
				Array.Copy(terms, start, arg, 0, arg.Length);
				result[k] = arg;
				end = start - 1;
			}
			return result;
		}

		/// <summary>Index of the first contiguous occurrence of pattern in terms (by value), or -1.</summary>
		public static int IndexOf(Term[] terms, Term[] pattern)
		{
			if (terms == null || pattern == null || pattern.Length == 0) return -1;
			for (int i = 0; i + pattern.Length <= terms.Length; i++)
			{
				int j = 0;
				while (j < pattern.Length && terms[i + j] == pattern[j]) j++;
				if (j == pattern.Length) return i;
			}
			return -1;
		}

		/// <summary>First index of the subtree whose root is at <paramref name="root"/>.</summary>
		private static int FirstElement(Term[] terms, int root)
		{
			int need = 1;
			for (int j = root; j >= 0; j--)
			{
				need += System.Math.Max(terms[j].ArgsCount, 0) - 1;
				if (need == 0) return j;
			}
			throw new ArgumentException("The term list is not a well-formed postfix expression.", nameof(terms));
		}
	}
}
