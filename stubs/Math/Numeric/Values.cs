// Stand-in for the host program's math engine (a plain stand-in, not a rebuild); it does real work with no canned answers.
// Numeric values: TNumber (a wrapper with reference equality), BaseEntry, TDouble (number or text), TMatrix.
// A TDouble's Value is in SI base units; Units is the unit expression it is shown in (Constants.One when unitless).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TalviMex.Manager;
using TalviMex.Math.Symbolic;

namespace TalviMex.Math.Numeric
{
	/// <summary>A numeric result. No ==/!= overload: equality is by reference.</summary>
	public class TNumber
	{
		public BaseEntry obj;

		public TNumber(BaseEntry value) { this.obj = value; }

		public static TNumber operator *(TNumber a, TNumber b)
		{
			return new TNumber(Arith.Binary("*", a.obj, b.obj));
		}

		public static explicit operator TNumber(BaseEntry value) { return new TNumber(value); }

		public override string ToString() { return this.obj == null ? string.Empty : this.obj.ToString(); }
	}

	public abstract class BaseEntry
	{
		private MItem units = Constants.OneCopy;
		/// <summary>The unit expression; a value equal to Constants.One means unitless.</summary>
		public MItem Units { get { return this.units; } set { this.units = value ?? Constants.OneCopy; } }

		internal bool HasUnits { get { return this.units != Constants.One; } }

		/// <summary>The value as postfix terms in full precision, with units.</summary>
		public abstract Term[] ToTerms();

		/// <summary>The value as postfix terms in display form.</summary>
		public abstract Term[] ToTerms(int decimalPlaces, int exponentialThreshold, FractionsType fractionType, bool trailingZeros, bool significantDigitsMode, MidpointRounding rounding);
	}

	public class TDouble : BaseEntry
	{
		public TDouble(double value) : this(value, null) { }
		public TDouble(double value, MItem units)
		{
			this.Value = value;
			this.Units = units;
		}

		internal static TDouble FromText(string text)
		{
			var t = new TDouble(0);
			t.isText = true;
			t.Text = text;
			return t;
		}

		/// <summary>The value in SI base units.</summary>
		public double Value { get; private set; }
		/// <summary>True when this "number" is a text result.</summary>
		public bool isText { get; private set; }
		/// <summary>The text of a text result (without quotes).</summary>
		public string Text { get; private set; }

		/// <summary>The value expressed in Units (Value divided by the units' SI factor).</summary>
		internal double Shown { get { return this.HasUnits ? this.Value / UnitTable.FactorOf(this.Units) : this.Value; } }

		public override Term[] ToTerms()
		{
			if (this.isText) return new[] { NumberFormat.Operand("\"" + this.Text + "\"") };
			return this.WithUnits(NumberFormat.Full(this.Shown));
		}

		public override Term[] ToTerms(int decimalPlaces, int exponentialThreshold, FractionsType fractionType, bool trailingZeros, bool significantDigitsMode, MidpointRounding rounding)
		{
			if (this.isText) return new[] { NumberFormat.Operand("\"" + this.Text + "\"") };
			return this.WithUnits(NumberFormat.Display(this.Shown, decimalPlaces, exponentialThreshold, fractionType, trailingZeros, significantDigitsMode, rounding));
		}

		private Term[] WithUnits(List<Term> number)
		{
			if (this.HasUnits)
			{
				number.AddRange(this.Units.ToTermsList());
				number.Add(NumberFormat.Op("*", 2));
			}
			return number.ToArray();
		}

		public override string ToString()
		{
			if (this.isText) return "\"" + this.Text + "\"";
			string s = NumberFormat.Roundtrip(this.Shown);
			return this.HasUnits ? s + " " + this.Units.ToString() : s;
		}
	}

	public class TMatrix : BaseEntry
	{
		private readonly TNumber[,] cells;

		public TMatrix(TNumber[,] cells) { this.cells = cells; }

		public int GetLength(int dimension) { return this.cells.GetLength(dimension); }

		public TNumber this[int row, int col] { get { return this.cells[row, col]; } }

		public override Term[] ToTerms()
		{
			return this.Build(c => c.ToTerms());
		}

		public override Term[] ToTerms(int decimalPlaces, int exponentialThreshold, FractionsType fractionType, bool trailingZeros, bool significantDigitsMode, MidpointRounding rounding)
		{
			return this.Build(c => c.ToTerms(decimalPlaces, exponentialThreshold, fractionType, trailingZeros, significantDigitsMode, rounding));
		}

		// cells row by row, then rows, cols and the mat function term.
		private Term[] Build(Func<BaseEntry, Term[]> cell)
		{
			int r = this.GetLength(0), c = this.GetLength(1);
			var list = new List<Term>();
			for (int i = 0; i < r; i++)
				for (int j = 0; j < c; j++)
					list.AddRange(cell(this.cells[i, j].obj));
			list.Add(NumberFormat.Operand(r.ToString(CultureInfo.InvariantCulture)));
			list.Add(NumberFormat.Operand(c.ToString(CultureInfo.InvariantCulture)));
			list.Add(new Term(Functions.Mat, TermType.Function, r * c + 2));
			return list.ToArray();
		}

		public override string ToString()
		{
			var sb = new StringBuilder("mat(");
			int r = this.GetLength(0), c = this.GetLength(1);
			for (int i = 0; i < r; i++)
				for (int j = 0; j < c; j++)
					sb.Append(this.cells[i, j].ToString()).Append(';');
			return sb.Append(r).Append(';').Append(c).Append(')').ToString();
		}
	}

	/// <summary>Arithmetic on values. Faults are MathExceptions without an element (the evaluator adds it).</summary>
	internal static class Arith
	{
		internal static BaseEntry Binary(string op, BaseEntry a, BaseEntry b)
		{
			TMatrix ma = a as TMatrix, mb = b as TMatrix;
			if (ma != null || mb != null) return MatrixBinary(op, a, b, ma, mb);
			TDouble x = Scalar(a), y = Scalar(b);
			double[] dx = UnitTable.DimsOf(x.Units), dy = UnitTable.DimsOf(y.Units);
			switch (op)
			{
				case "+":
				case "-":
					if (!UnitTable.SameDims(dx, dy)) throw new MathException("The units of the operands do not match");
					return Checked(op == "+" ? x.Value + y.Value : x.Value - y.Value, x.HasUnits ? MItem.Create(x.Units) : MItem.Create(y.Units));
				case "*":
					return Checked(x.Value * y.Value, !x.HasUnits ? MItem.Create(y.Units) : !y.HasUnits ? MItem.Create(x.Units) : UnitTable.FromDims(UnitTable.Add(dx, dy, 1)));
				case "/":
					if (y.Value == 0) throw new MathException("Division by zero");
					return Checked(x.Value / y.Value, !y.HasUnits ? MItem.Create(x.Units) : UnitTable.FromDims(UnitTable.Add(dx, dy, -1)));
				case "^":
					if (y.HasUnits) throw new MathException("An exponent must not have units");
					return Checked(System.Math.Pow(x.Value, y.Value), x.HasUnits ? UnitTable.FromDims(UnitTable.Scale(dx, y.Value)) : null);
				case "<": case ">": case "≤": case "≥": case "≠": case "≡": case "=":
					if (!UnitTable.SameDims(dx, dy)) throw new MathException("The units of the operands do not match");
					return new TDouble(Compare(op, x.Value, y.Value) ? 1 : 0);
			}
			throw new MathException("The operator " + op + " is not supported");
		}

		private static bool Compare(string op, double x, double y)
		{
			switch (op)
			{
				case "<": return x < y;
				case ">": return x > y;
				case "≤": return x <= y;
				case "≥": return x >= y;
				case "≠": return x != y;
				default: return x == y;
			}
		}

		internal static BaseEntry Unary(string op, BaseEntry a)
		{
			TMatrix m = a as TMatrix;
			if (m != null)
			{
				if (op != "-") throw new MathException("The operator " + op + " cannot be applied to a matrix");
				return Map(m, c => Unary(op, c));
			}
			TDouble x = Scalar(a);
			if (op == "-") return new TDouble(-x.Value, MItem.Create(x.Units));
			if (op == "!")
			{
				if (x.HasUnits || x.Value < 0 || x.Value != System.Math.Floor(x.Value)) throw new MathException("The factorial needs a non-negative whole number");
				double r = 1;
				for (int i = 2; i <= x.Value && !double.IsInfinity(r); i++) r *= i;
				return Checked(r, null);
			}
			throw new MathException("The operator " + op + " is not supported");
		}

		/// <summary>A plain (non-text, non-matrix) number.</summary>
		internal static TDouble Scalar(BaseEntry a)
		{
			TDouble x = a as TDouble;
			if (x == null) throw new MathException("A number was expected");
			if (x.isText) throw new MathException("Text cannot be used in a calculation");
			return x;
		}

		internal static TDouble Checked(double v, MItem units)
		{
			if (double.IsNaN(v)) throw new MathException("The result is undefined");
			if (double.IsInfinity(v)) throw new MathException("The result is too large");
			return new TDouble(v, units);
		}

		private static BaseEntry MatrixBinary(string op, BaseEntry a, BaseEntry b, TMatrix ma, TMatrix mb)
		{
			if (ma != null && mb != null)
			{
				int r = ma.GetLength(0), c = ma.GetLength(1);
				if (op == "+" || op == "-")
				{
					if (r != mb.GetLength(0) || c != mb.GetLength(1)) throw new MathException("The matrix sizes do not match");
					var cells = new TNumber[r, c];
					for (int i = 0; i < r; i++)
						for (int j = 0; j < c; j++)
							cells[i, j] = new TNumber(Binary(op, ma[i, j].obj, mb[i, j].obj));
					return new TMatrix(cells);
				}
				if (op == "*")
				{
					int n = mb.GetLength(1);
					if (c != mb.GetLength(0)) throw new MathException("The matrix sizes do not match");
					var cells = new TNumber[r, n];
					for (int i = 0; i < r; i++)
						for (int j = 0; j < n; j++)
						{
							BaseEntry sum = null;
							for (int k = 0; k < c; k++)
							{
								BaseEntry p = Binary("*", ma[i, k].obj, mb[k, j].obj);
								sum = sum == null ? p : Binary("+", sum, p);
							}
							cells[i, j] = new TNumber(sum);
						}
					return new TMatrix(cells);
				}
				throw new MathException("The operator " + op + " cannot be applied to two matrices");
			}
			if (ma != null && (op == "*" || op == "/")) return Map(ma, c => Binary(op, c, b));
			if (mb != null && op == "*") return Map(mb, c => Binary(op, a, c));
			throw new MathException("The operator " + op + " cannot be applied to a matrix and a number");
		}

		internal static TMatrix Map(TMatrix m, Func<BaseEntry, BaseEntry> f)
		{
			int r = m.GetLength(0), c = m.GetLength(1);
			var cells = new TNumber[r, c];
			for (int i = 0; i < r; i++)
				for (int j = 0; j < c; j++)
					cells[i, j] = new TNumber(f(m[i, j].obj));
			return new TMatrix(cells);
		}
	}
}
