// Stand-in for the host program's math engine (a plain stand-in, not a rebuild); it does real work with no canned answers.
// MItem: a symbolic expression node (also used for unit expressions). Value equality.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TalviMex.Manager;
using TalviMex.Math.Numeric;

namespace TalviMex.Math.Symbolic
{
	public class MItem
	{
		private readonly MItem[] items;

		/// <summary>A node: operands have no items; value is the double of a number leaf, else null.</summary>
		public MItem(MItem[] items, string text, object value, TermType type, bool negative, bool inverse)
		{
			this.items = items ?? new MItem[0];
			this.Text = text ?? string.Empty;
			this.Value = value;
			this.Type = type;
			this.Negative = negative;
			this.Inverse = inverse;
		}

		public MItem[] Items { get { return this.items; } }
		public string Text { get; private set; }
		public object Value { get; private set; }
		public TermType Type { get; private set; }
		public int ArgsCount { get { return this.items.Length; } }
		public bool Negative { get; private set; }
		public bool Inverse { get; private set; }

		internal static MItem Number(double v)
		{
			return new MItem(new MItem[0], NumberFormat.Roundtrip(v), v, TermType.Variable, false, false);
		}
		internal static MItem Name(string text) { return new MItem(new MItem[0], text, null, TermType.Variable, false, false); }
		internal static MItem Node(string text, TermType type, params MItem[] items) { return new MItem(items, text, null, type, false, false); }

		internal bool IsLeaf { get { return this.items.Length == 0 && this.Type != TermType.Function; } }
		internal bool IsNumber { get { return this.items.Length == 0 && this.Value is double; } }

		/// <summary>Deep copy.</summary>
		public static MItem Create(MItem source)
		{
			if ((object)source == null) return null;
			var copy = new MItem[source.items.Length];
			for (int i = 0; i < copy.Length; i++) copy[i] = Create(source.items[i]);
			return new MItem(copy, source.Text, source.Value, source.Type, source.Negative, source.Inverse);
		}

		public static implicit operator MItem(int value) { return Number(value); }

		/// <summary>The product node; a factor equal to One is dropped.</summary>
		public static MItem operator *(MItem a, MItem b)
		{
			if (a == Constants.One) return Create(b);
			if (b == Constants.One) return Create(a);
			return Node("*", TermType.Operator, Create(a), Create(b));
		}

		public static bool operator ==(MItem a, MItem b)
		{
			if (ReferenceEquals(a, b)) return true;
			if ((object)a == null || (object)b == null) return false;
			return a.Equals(b);
		}
		public static bool operator !=(MItem a, MItem b) { return !(a == b); }

		public override bool Equals(object obj)
		{
			MItem o = obj as MItem;
			if ((object)o == null) return false;
			if (this.Type != o.Type || this.Negative != o.Negative || this.Inverse != o.Inverse || this.items.Length != o.items.Length) return false;
			if (this.IsNumber || o.IsNumber)
			{
				if (!(this.IsNumber && o.IsNumber && (double)this.Value == (double)o.Value)) return false;
			}
			else if (this.Text != o.Text) return false;
			for (int i = 0; i < this.items.Length; i++)
				if (!this.items[i].Equals(o.items[i])) return false;
			return true;
		}

		public override int GetHashCode()
		{
			int h = this.IsNumber ? ((double)this.Value == 0 ? 0 : this.Value.GetHashCode()) : this.Text.GetHashCode();
			h = h * 31 + this.items.Length;
			foreach (MItem i in this.items) h = h * 31 + i.GetHashCode();
			return h;
		}

		/// <summary>The value of a constant numeric node; throws MathException for anything else.</summary>
		public double ToDouble()
		{
			double v;
			if (this.IsNumber) v = (double)this.Value;
			else if (this.items.Length == 0 && Computation.TryParseNumber(this.Text, out v)) { }
			else if (this.Type == TermType.Bracket && this.items.Length == 1) v = this.items[0].ToDouble();
			else if (this.Type == TermType.Operator && this.items.Length == 1 && this.Text == "-") v = -this.items[0].ToDouble();
			else if (this.Type == TermType.Operator && this.items.Length == 2)
			{
				double a = this.items[0].ToDouble(), b = this.items[1].ToDouble();
				switch (this.Text)
				{
					case "+": v = a + b; break;
					case "-": v = a - b; break;
					case "*": v = a * b; break;
					case "/": v = a / b; break;
					case "^": v = System.Math.Pow(a, b); break;
					default: throw new MathException("Not a number: " + this.ToString());
				}
			}
			else throw new MathException("Not a number: " + this.ToString());
			if (this.Inverse) v = 1 / v;
			return this.Negative ? -v : v;
		}

		public Term[] ToTerms() { return this.ToTermsList().ToArray(); }

		/// <summary>Postfix terms; Inverse wraps as "1 x /", Negative appends a unary "-".</summary>
		public List<Term> ToTermsList()
		{
			var list = new List<Term>();
			this.AppendTerms(list);
			return list;
		}

		private void AppendTerms(List<Term> list)
		{
			if (this.Inverse) list.Add(new Term("1", TermType.Variable, 0));
			if (this.IsNumber) list.AddRange(NumberFormat.Full((double)this.Value));
			else
			{
				foreach (MItem i in this.items) i.AppendTerms(list);
				list.Add(new Term(this.Text, this.Type, this.items.Length));
			}
			if (this.Inverse) list.Add(new Term("/", TermType.Operator, 2));
			if (this.Negative) list.Add(new Term("-", TermType.Operator, 1));
		}

		public Entry ToEntry() { return Entry.Create(this.ToTerms()); }

		/// <summary>Appends the name leaves (variables and units) not yet in the list.</summary>
		public void GetVariablesList(ref List<MItem> variables)
		{
			if (variables == null) variables = new List<MItem>();
			if (this.IsLeaf)
			{
				if (!this.IsNumber && Computation.IsNameText(this.Text) && !variables.Contains(this)) variables.Add(Create(this));
				return;
			}
			foreach (MItem i in this.items) i.GetVariablesList(ref variables);
		}

		public override string ToString()
		{
			string s;
			if (this.IsNumber) s = NumberFormat.Roundtrip(((double)this.Value));
			else if (this.IsLeaf) s = this.Text;
			else if (this.Type == TermType.Bracket) s = "(" + this.items[0] + ")";
			else if (this.Type == TermType.Operator && this.items.Length == 1)
				s = this.Text == "!" ? Wrap(this.items[0], 11) + "!" : this.Text + Wrap(this.items[0], 11);
			else if (this.Type == TermType.Operator && this.items.Length == 2)
			{
				int p = MathMethods.Priority(this.Text, ';');
				s = Wrap(this.items[0], p) + this.Text + Wrap(this.items[1], this.Text == "^" ? p : p + 1);
			}
			else
			{
				var sb = new StringBuilder(this.Text).Append('(');
				for (int i = 0; i < this.items.Length; i++) sb.Append(i > 0 ? ";" : "").Append(this.items[i]);
				s = sb.Append(')').ToString();
			}
			if (this.Inverse) s = "1/" + (this.items.Length > 0 ? "(" + s + ")" : s);
			if (this.Negative) s = "-" + (this.items.Length > 0 || this.Inverse ? "(" + s + ")" : s);
			return s;
		}

		private static string Wrap(MItem m, int parentPriority)
		{
			string s = m.ToString();
			bool negativeNumber = m.IsNumber && (double)m.Value < 0;
			if ((m.Type == TermType.Operator && m.items.Length > 0 && MathMethods.Priority(m.Text, ';') < parentPriority) || negativeNumber) return "(" + s + ")";
			return s;
		}
	}
}
