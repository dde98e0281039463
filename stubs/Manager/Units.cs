// Stand-in for the host program's math engine (a plain stand-in, not a rebuild); it does real work with no canned answers.
// Units: a short table of linear units ('m 'cm 'mm 'km 's 'min 'h 'kg 'g 'K 'degC), one nonlinear (offset) unit,
// dimensions as exponent vectors (length, mass, time, temperature), and the display-unit choice.
using System;
using System.Collections.Generic;
using TalviMex.Math.Symbolic;

namespace TalviMex.Manager
{
	/// <summary>The unit system a store shows results in (only SI here).</summary>
	public enum UnitsSystem { SI }

	public class UnitInfo
	{
		private readonly Func<Term[]> backward;
		internal UnitInfo(Func<Term[]> backward) { this.backward = backward; }

		/// <summary>A postfix tail that, appended after a value in base units, converts it into this unit
		/// (fresh Term instances on each access).</summary>
		public Term[] BackwardRelation { get { return this.backward(); } }
	}

	public static class UnitsManager
	{
		private static readonly Dictionary<string, UnitInfo> nonLinear = new Dictionary<string, UnitInfo>
		{
			// degrees Celsius from kelvin: x 'K / 273.15 -
			{ "'degC", new UnitInfo(() => new[] {
				new Term("'K", TermType.Variable, 0), new Term("/", TermType.Operator, 2),
				new Term("273.15", TermType.Variable, 0), new Term("-", TermType.Operator, 2) }) },
		};

		/// <summary>Nonlinear built-in units keyed by the unit term text (with the ' prefix).</summary>
		public static IDictionary<string, UnitInfo> BuiltInUnitsNonLinear { get { return nonLinear; } }
	}

	/// <summary>Unit factors and dimensions.</summary>
	internal static class UnitTable
	{
		internal const int Dimensions = 4;
		// SI base unit of each dimension, in vector order.
		internal static readonly string[] BaseNames = { "'m", "'kg", "'s", "'K" };

		private static readonly Dictionary<string, KeyValuePair<double, int>> units = new Dictionary<string, KeyValuePair<double, int>>
		{
			{ "'m", P(1, 0) }, { "'cm", P(0.01, 0) }, { "'mm", P(0.001, 0) }, { "'km", P(1000, 0) },
			{ "'kg", P(1, 1) }, { "'g", P(0.001, 1) },
			{ "'s", P(1, 2) }, { "'min", P(60, 2) }, { "'h", P(3600, 2) },
			// 'degC used inside an expression is a temperature interval (1 K); its offset applies only
			// through the BackwardRelation when it is the answer's unit.
			{ "'K", P(1, 3) }, { "'degC", P(1, 3) },
		};

		private static KeyValuePair<double, int> P(double factor, int dim) { return new KeyValuePair<double, int>(factor, dim); }

		internal static bool TryGet(string name, out double factor, out double[] dims)
		{
			KeyValuePair<double, int> u;
			dims = new double[Dimensions];
			factor = 1;
			if (name == null || !units.TryGetValue(name, out u)) return false;
			factor = u.Key;
			dims[u.Value] = 1;
			return true;
		}

		internal static double[] DimsOf(MItem units)
		{
			double f;
			return Analyze(units, out f);
		}

		internal static double FactorOf(MItem units)
		{
			double f;
			Analyze(units, out f);
			return f;
		}

		/// <summary>Dimension vector and SI factor of a unit expression (numbers, unit names, * / ^, unary -, brackets).</summary>
		internal static double[] Analyze(MItem m, out double factor)
		{
			double[] d;
			factor = 1;
			if ((object)m == null) return new double[Dimensions];
			if (m.IsLeaf)
			{
				if (m.Value is double) { factor = (double)m.Value; d = new double[Dimensions]; }
				else if (!TryGet(m.Text, out factor, out d))
				{
					if (!Computation.TryParseNumber(m.Text, out factor)) throw new MathException("Unknown unit " + m.Text);
				}
			}
			else if (m.Type == TermType.Bracket && m.Items.Length == 1) d = Analyze(m.Items[0], out factor);
			else if (m.Type == TermType.Operator && m.Items.Length == 1 && m.Text == "-") { d = Analyze(m.Items[0], out factor); factor = -factor; }
			else if (m.Type == TermType.Operator && m.Items.Length == 2 && (m.Text == "*" || m.Text == "/"))
			{
				double fa, fb;
				double[] a = Analyze(m.Items[0], out fa), b = Analyze(m.Items[1], out fb);
				d = Add(a, b, m.Text == "*" ? 1 : -1);
				factor = m.Text == "*" ? fa * fb : fa / fb;
			}
			else if (m.Type == TermType.Operator && m.Items.Length == 2 && m.Text == "^")
			{
				double fa, e = m.Items[1].ToDouble();
				d = Scale(Analyze(m.Items[0], out fa), e);
				factor = System.Math.Pow(fa, e);
			}
			else throw new MathException("Not a unit expression: " + m);
			if (m.Inverse) { d = Scale(d, -1); factor = 1 / factor; }
			if (m.Negative) factor = -factor;
			return d;
		}

		internal static double[] Add(double[] a, double[] b, double sign)
		{
			var r = new double[Dimensions];
			for (int i = 0; i < Dimensions; i++) r[i] = a[i] + sign * b[i];
			return r;
		}

		internal static double[] Scale(double[] a, double k)
		{
			var r = new double[Dimensions];
			for (int i = 0; i < Dimensions; i++) r[i] = a[i] * k;
			return r;
		}

		internal static bool SameDims(double[] a, double[] b)
		{
			for (int i = 0; i < Dimensions; i++) if (System.Math.Abs(a[i] - b[i]) > 1e-9) return false;
			return true;
		}

		internal static bool IsZero(double[] d) { return SameDims(d, new double[Dimensions]); }

		/// <summary>The SI base-unit expression of a dimension: numerator product, then "/" denominator product
		/// (e.g. 'm 's 2 ^ /); One when dimensionless.</summary>
		internal static MItem FromDims(double[] dims)
		{
			MItem num = null, den = null;
			for (int i = 0; i < Dimensions; i++)
			{
				double e = System.Math.Round(dims[i], 9);
				if (e == 0) continue;
				MItem f = MItem.Name(BaseNames[i]);
				double ae = System.Math.Abs(e);
				if (ae != 1) f = MItem.Node("^", TermType.Operator, f, MItem.Number(ae));
				if (e > 0) num = num == null ? f : MItem.Node("*", TermType.Operator, num, f);
				else den = den == null ? f : MItem.Node("*", TermType.Operator, den, f);
			}
			if (num == null && den == null) return Constants.OneCopy;
			if (den == null) return num;
			return MItem.Node("/", TermType.Operator, num ?? MItem.Number(1), den);
		}
	}

	public partial class RegionEvaluable
	{
		/// <summary>Picks the display unit for a result of dimension <paramref name="units"/>: a candidate of the same
		/// dimension when given, else an SI base unit of the dimension. unitsList gets the unit's term text and baseRaw the
		/// factor so that the value is baseRaw*unit; both stay unchanged for a dimensionless result.</summary>
		public static void GetBestDimension(MItem units, List<MItem> candidates, bool unitsMode, UnitsSystem system, ref MItem baseRaw, ref string unitsList)
		{
			double[] dims;
			try { dims = UnitTable.DimsOf(units); }
			catch (MathException) { return; }
			if (UnitTable.IsZero(dims)) return;

			if (candidates != null)
			{
				foreach (MItem c in candidates)
				{
					double f;
					double[] cd;
					if ((object)c != null && c.Items.Length == 0 && UnitTable.TryGet(c.Text, out f, out cd) && UnitTable.SameDims(cd, dims))
					{
						unitsList = c.Text;
						baseRaw = MItem.Number(1 / f);
						return;
					}
				}
			}
			for (int i = 0; i < UnitTable.Dimensions; i++)
			{
				if (System.Math.Abs(dims[i]) < 1e-9) continue;
				var rest = (double[])dims.Clone();
				rest[i] -= 1;
				unitsList = UnitTable.BaseNames[i];
				baseRaw = UnitTable.FromDims(rest);
				return;
			}
		}
	}
}
