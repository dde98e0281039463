// Stand-in for the host program's math engine (a plain stand-in, not a rebuild); it does real work with no canned answers.
// Turns a double into answer terms (postfix), in full precision or with the display options.
using System;
using System.Collections.Generic;
using System.Globalization;
using TalviMex.Manager;

namespace TalviMex.Math.Numeric
{
	internal static class NumberFormat
	{
		private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

		internal static Term Operand(string text) { return new Term(text, TermType.Variable, 0); }
		internal static Term Op(string text, int args) { return new Term(text, TermType.Operator, args); }

		/// <summary>Round-trip precision: "x", negative "x -", exponent form "m 10 e ^ *" (e negative: "m 10 e - ^ *").</summary>
		internal static List<Term> Full(double v)
		{
			var list = new List<Term>();
			bool neg = v < 0;
			double a = System.Math.Abs(v);
			string s = Roundtrip(a);
			int ei = s.IndexOfAny(new[] { 'E', 'e' });
			if (ei < 0) list.Add(Operand(s));
			else AddExponent(list, s.Substring(0, ei), int.Parse(s.Substring(ei + 1), NumberStyles.AllowLeadingSign, Inv));
			if (neg) list.Add(Op("-", 1));
			return list;
		}

		/// <summary>The shortest of G15/G16/G17 that reads back as the same double.</summary>
		internal static string Roundtrip(double v)
		{
			string s = v.ToString("G15", Inv);
			for (int digits = 16; digits <= 17 && double.Parse(s, NumberStyles.Float, Inv) != v; digits++) s = v.ToString("G" + digits, Inv);
			return s;
		}

		/// <summary>Display form: decimal places or significant digits, rounding mode, exponent form past the threshold,
		/// trailing zeros, and p/q for FractionsType.AsIs when the value is a simple ratio.</summary>
		internal static List<Term> Display(double v, int places, int threshold, FractionsType fractionType, bool trailingZeros, bool significantDigits, MidpointRounding rounding)
		{
			var list = new List<Term>();
			if (places < 0) places = 0;
			if (places > 15) places = 15;
			bool neg = v < 0;
			double a = System.Math.Abs(v);
			long p, q;
			if (fractionType == FractionsType.AsIs && TryFraction(a, out p, out q))
			{
				list.Add(Operand(p.ToString(Inv)));
				list.Add(Operand(q.ToString(Inv)));
				list.Add(Op("/", 2));
			}
			else if (a != 0 && (a >= Pow10(threshold) || a < Pow10(-threshold)))
			{
				int e = (int)System.Math.Floor(System.Math.Log10(a));
				double m = a / System.Math.Pow(10, e);
				if (m >= 10) { m /= 10; e++; }
				if (m < 1) { m *= 10; e--; }
				int dec = significantDigits ? System.Math.Max(places, 1) - 1 : places;
				string ms = Round(m, dec, rounding, trailingZeros);
				if (ms.StartsWith("10", StringComparison.Ordinal)) { e++; ms = Round(1.0, dec, rounding, trailingZeros); }
				AddExponent(list, ms, e);
			}
			else
			{
				string s;
				if (significantDigits && a != 0)
				{
					int digits = System.Math.Max(places, 1);
					int k = (int)System.Math.Floor(System.Math.Log10(a));
					int dec = digits - 1 - k;
					if (dec >= 0) s = Round(a, System.Math.Min(dec, 28), rounding, trailingZeros);
					else s = RoundToPower(a, -dec, rounding);
				}
				else if (significantDigits) s = Round(0, System.Math.Max(places, 1) - 1, rounding, trailingZeros);
				else s = Round(a, places, rounding, trailingZeros);
				if (s.Trim('0', '.').Length == 0) neg = false;
				list.Add(Operand(s));
			}
			if (neg) list.Add(Op("-", 1));
			return list;
		}

		private static void AddExponent(List<Term> list, string mantissa, int e)
		{
			list.Add(Operand(mantissa));
			list.Add(Operand("10"));
			list.Add(Operand(System.Math.Abs(e).ToString(Inv)));
			if (e < 0) list.Add(Op("-", 1));
			list.Add(Op("^", 2));
			list.Add(Op("*", 2));
		}

		private static double Pow10(int n)
		{
			if (n > 308) return double.PositiveInfinity;
			if (n < -323) return 0;
			return System.Math.Pow(10, n);
		}

		private static string Round(double a, int dec, MidpointRounding rounding, bool trailingZeros)
		{
			string s;
			try
			{
				decimal d = System.Math.Round((decimal)a, dec, rounding);
				s = d.ToString("F" + dec, Inv);
			}
			catch (OverflowException)
			{
				s = System.Math.Round(a, System.Math.Min(dec, 15), rounding).ToString("F" + dec, Inv);
			}
			if (!trailingZeros && s.IndexOf('.') >= 0) s = s.TrimEnd('0').TrimEnd('.');
			return s;
		}

		// Rounds to a multiple of 10^power (significant digits left of the point).
		private static string RoundToPower(double a, int power, MidpointRounding rounding)
		{
			try
			{
				decimal scale = 1;
				for (int i = 0; i < power; i++) scale *= 10;
				decimal d = System.Math.Round((decimal)a / scale, 0, rounding) * scale;
				return d.ToString("F0", Inv);
			}
			catch (OverflowException)
			{
				double scale = System.Math.Pow(10, power);
				return (System.Math.Round(a / scale, 0, rounding) * scale).ToString("F0", Inv);
			}
		}

		/// <summary>A non-integer value that equals p/q (q up to 10000) within double precision.</summary>
		internal static bool TryFraction(double a, out long p, out long q)
		{
			p = 0; q = 1;
			if (double.IsNaN(a) || double.IsInfinity(a) || a >= 1e12 || a == System.Math.Floor(a)) return false;
			double tol = 1e-12 * System.Math.Max(1.0, a);
			double x = a;
			long h0 = 0, h1 = 1, k0 = 1, k1 = 0;
			for (int i = 0; i < 40; i++)
			{
				double ai = System.Math.Floor(x);
				long h2 = (long)ai * h1 + h0, k2 = (long)ai * k1 + k0;
				if (k2 > 10000) break;
				h0 = h1; h1 = h2; k0 = k1; k1 = k2;
				if (System.Math.Abs(a - (double)h1 / k1) <= tol) { p = h1; q = k1; return q > 1; }
				double frac = x - ai;
				if (frac < 1e-15) break;
				x = 1 / frac;
			}
			return false;
		}
	}
}
