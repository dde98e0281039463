// Stand-in for the host program's math engine (a plain stand-in, not a rebuild); it does real work with no canned answers.
// Computation: preprocessing (':' definitions, name resolution), a small recursive numeric evaluator over Entry trees,
// a plain symbolic simplifier, and the registry of the evaluator's built-in functions.
using System;
using System.Collections.Generic;
using System.Globalization;
using TalviMex.Math.Numeric;
using TalviMex.Math.Symbolic;

namespace TalviMex.Manager
{
	public static class Computation
	{
		/// <summary>The evaluator's built-in functions.</summary>
		public static readonly FunctionRegistry dataFast = FunctionRegistry.CreateBuiltIns();
		/// <summary>Legacy plug-in functions (none in this stand-in).</summary>
		public static readonly FunctionRegistry dataLegacy = new FunctionRegistry();

		internal const string Pi = "pi";

		/// <summary>Registers the ':' definitions of the expression in the store and returns the expression with known
		/// user names resolved (variables replaced by their definitions, user functions expanded). Unchanged parts keep
		/// their Term instances.</summary>
		public static Entry Preprocessing(Entry expr, Store store)
		{
			var output = new List<Term>();
			Resolve(expr, store, null, output);
			return Entry.CreateMeta(output.ToArray());
		}

		/// <summary>Evaluates numerically. Undefined names throw NotDefinedException, other faults MathException.</summary>
		public static TNumber NumericCalculation(Entry expr, Store store)
		{
			return new TNumber(new Evaluator(store).Eval(expr, null));
		}

		/// <summary>A plain symbolic result: definitions substituted, constant parts (units included) folded, unknown
		/// names kept.</summary>
		public static MItem SymbolicCalculation(Entry expr, Store store)
		{
			return Simplify(expr, store, true);
		}

		#region names
		internal static bool TryParseNumber(string text, out double value)
		{
			value = 0;
			if (string.IsNullOrEmpty(text) || !(char.IsDigit(text[0]) || text[0] == '.')) return false;
			return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
		}

		internal static bool IsQuoted(string text) { return text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"'; }

		internal static bool IsUnitText(string text) { return text.Length > 1 && text[0] == '\''; }

		/// <summary>A variable or unit name (not a number, text literal or placeholder).</summary>
		internal static bool IsNameText(string text)
		{
			double v;
			return !string.IsNullOrEmpty(text) && text != "#" && !IsQuoted(text) && !TryParseNumber(text, out v);
		}

		private static bool IsOperand(Entry e) { return e.Type != TermType.Operator && e.Type != TermType.Function && e.Type != TermType.Bracket; }

		/// <summary>Built-in function (name and arity) or built-in constant.</summary>
		internal static bool IsBuiltIn(Term term)
		{
			if (term.Type == TermType.Function) return dataFast.Has(term.Text, term.ArgsCount);
			return term.Text == Pi;
		}
		#endregion

		#region preprocessing
		private static void Resolve(Entry e, Store store, HashSet<string> bound, List<Term> output)
		{
			Entry[] items = e.Items;
			if (e.Type == TermType.Operator && e.Text == ":" && items.Length == 2)
			{
				Definition d = Define(e, store);
				output.AddRange(items[0].ToTermsList());
				foreach (Term t in d.Body) output.Add(new Term(t));
				output.Add(e.Term);
				return;
			}
			if (IsOperand(e))
			{
				Definition v = bound != null && bound.Contains(e.Text) ? null : store.GetVariable(e.Text);
				if (v != null) foreach (Term t in v.Body) output.Add(new Term(t));
				else output.Add(e.Term);
				return;
			}
			Definition f = e.Type == TermType.Function ? store.GetFunction(e.Text, items.Length) : null;
			if (f != null)
			{
				var args = new Dictionary<string, List<Term>>();
				for (int i = 0; i < items.Length; i++)
				{
					var a = new List<Term>();
					Resolve(items[i], store, bound, a);
					args[f.Parameters[i]] = a;
				}
				Substitute(f.BodyEntry, args, output);
				return;
			}
			foreach (Entry i in items) Resolve(i, store, bound, output);
			output.Add(e.Term);
		}

		// Copies a definition body, replacing parameter names by the argument terms.
		private static void Substitute(Entry body, Dictionary<string, List<Term>> args, List<Term> output)
		{
			List<Term> a;
			if (IsOperand(body) && args.TryGetValue(body.Text, out a))
			{
				foreach (Term t in a) output.Add(new Term(t));
				return;
			}
			foreach (Entry i in body.Items) Substitute(i, args, output);
			output.Add(new Term(body.Term));
		}

		/// <summary>Registers the definition "left right :" (a variable name, or a function whose arguments are names).</summary>
		internal static Definition Define(Entry colon, Store store)
		{
			Entry left = colon.Items[0], right = colon.Items[1];
			string[] parameters = null;
			if (IsOperand(left))
			{
				if (!IsNameText(left.Text) || IsUnitText(left.Text))
					throw new MathException("Only a name can be defined", left.Term, new List<IPrimitive> { left.Term, colon.Term });
			}
			else if (left.Type == TermType.Function)
			{
				Entry[] ps = left.Items;
				parameters = new string[ps.Length];
				for (int i = 0; i < ps.Length; i++)
				{
					if (!IsOperand(ps[i]) || !IsNameText(ps[i].Text) || IsUnitText(ps[i].Text))
						throw new MathException("A function parameter must be a name", ps[i].Term, new List<IPrimitive> { ps[i].Term, left.Term, colon.Term });
					parameters[i] = ps[i].Text;
				}
			}
			else throw new MathException("Only a name or a function can be defined", left.Term, new List<IPrimitive> { left.Term, colon.Term });

			var body = new List<Term>();
			Resolve(right, store, parameters == null ? null : new HashSet<string>(parameters), body);
			var copy = new Term[body.Count];
			for (int i = 0; i < copy.Length; i++) copy[i] = new Term(body[i]);
			var d = new Definition(left.Text, parameters, copy);
			store.Define(d);
			return d;
		}
		#endregion

		#region symbolic
		internal static MItem Simplify(Entry e, Store store, bool foldUnits)
		{
			MItem m = ToMItem(e, store, null, new HashSet<string>());
			return Fold(m, store, foldUnits);
		}

		private static MItem ToMItem(Entry e, Store store, Dictionary<string, MItem> locals, HashSet<string> active)
		{
			Entry[] items = e.Items;
			if (e.Type == TermType.Bracket && items.Length == 1) return ToMItem(items[0], store, locals, active);
			if (e.Type == TermType.Operator && e.Text == ":" && items.Length == 2)
			{
				Definition d = Define(e, store);
				return MItem.Node(":", TermType.Operator, ToMItem(items[0], new Store(null), null, new HashSet<string>()), ToMItem(d.BodyEntry, store, null, active));
			}
			if (IsOperand(e))
			{
				double v;
				if (TryParseNumber(e.Text, out v)) return MItem.Number(v);
				MItem local;
				if (locals != null && locals.TryGetValue(e.Text, out local)) return MItem.Create(local);
				Definition def = locals != null && locals.ContainsKey(e.Text) ? null : store.GetVariable(e.Text);
				if (def != null && active.Add("v:" + e.Text))
				{
					try { return ToMItem(def.BodyEntry, store, null, active); }
					finally { active.Remove("v:" + e.Text); }
				}
				return MItem.Name(e.Text);
			}
			var args = new MItem[items.Length];
			for (int i = 0; i < items.Length; i++) args[i] = ToMItem(items[i], store, locals, active);
			Definition f = e.Type == TermType.Function ? store.GetFunction(e.Text, items.Length) : null;
			if (f != null && active.Add(f.Key))
			{
				try
				{
					var map = new Dictionary<string, MItem>();
					for (int i = 0; i < args.Length; i++) map[f.Parameters[i]] = args[i];
					return ToMItem(f.BodyEntry, store, map, active);
				}
				finally { active.Remove(f.Key); }
			}
			return MItem.Node(e.Text, e.Type, args);
		}

		// Replaces every largest constant subtree by its value.
		private static MItem Fold(MItem m, Store store, bool foldUnits)
		{
			if (m.IsLeaf)
			{
				if (m.Text == Pi && !m.IsNumber) return MItem.Number(System.Math.PI);
				return m;
			}
			if (m.Text != ":" && IsConstant(m, foldUnits))
			{
				try { return FromValue(new Evaluator(store).Eval(Entry.Create(m.ToTerms()), null)); }
				catch (MathException) { }
			}
			var items = new MItem[m.Items.Length];
			for (int i = 0; i < items.Length; i++) items[i] = Fold(m.Items[i], store, foldUnits);
			return new MItem(items, m.Text, m.Value, m.Type, m.Negative, m.Inverse);
		}

		private static bool IsConstant(MItem m, bool foldUnits)
		{
			if (m.IsLeaf)
			{
				if (m.IsNumber || m.Text == Pi) return true;
				double f;
				double[] d;
				return foldUnits && UnitTable.TryGet(m.Text, out f, out d);
			}
			if (m.Type == TermType.Function && !dataFast.Has(m.Text, m.Items.Length)) return false;
			foreach (MItem i in m.Items) if (!IsConstant(i, foldUnits)) return false;
			return true;
		}

		internal static MItem FromValue(BaseEntry value)
		{
			TMatrix mat = value as TMatrix;
			if (mat != null)
			{
				int r = mat.GetLength(0), c = mat.GetLength(1);
				var items = new MItem[r * c + 2];
				for (int i = 0; i < r; i++)
					for (int j = 0; j < c; j++)
						items[i * c + j] = FromValue(mat[i, j].obj);
				items[r * c] = r;
				items[r * c + 1] = c;
				return MItem.Node(Functions.Mat, TermType.Function, items);
			}
			TDouble d = (TDouble)value;
			if (d.isText) return MItem.Name("\"" + d.Text + "\"");
			MItem n = MItem.Number(d.Shown);
			return d.HasUnits ? MItem.Node("*", TermType.Operator, n, MItem.Create(d.Units)) : n;
		}
		#endregion

		/// <summary>The recursive numeric evaluator. It keeps the path of terms being evaluated for error reports.</summary>
		private sealed class Evaluator
		{
			private readonly Store store;
			private readonly List<Term> path = new List<Term>();
			private readonly HashSet<string> active = new HashSet<string>();

			public Evaluator(Store store) { this.store = store; }

			public BaseEntry Eval(Entry e, Dictionary<string, BaseEntry> locals)
			{
				Term t = e.Term;
				this.path.Add(t);
				try
				{
					if (this.path.Count > 500) throw this.Fault("The expression is nested too deeply", t);
					return this.EvalCore(e, t, locals);
				}
				catch (MathException ex) when (ex.Element == null)
				{
					throw this.Fault(ex.Message, t);
				}
				finally { this.path.RemoveAt(this.path.Count - 1); }
			}

			private List<IPrimitive> Snapshot()
			{
				var list = new List<IPrimitive>();
				for (int i = this.path.Count - 1; i >= 0; i--) list.Add(this.path[i]);
				return list;
			}

			private MathException Fault(string message, Term t) { return new MathException(message, t, this.Snapshot()); }
			private NotDefinedException Undefined(string message, Term t) { return new NotDefinedException(message, t, this.Snapshot()); }

			private BaseEntry EvalCore(Entry e, Term t, Dictionary<string, BaseEntry> locals)
			{
				Entry[] items = e.Items;
				switch (e.Type)
				{
					case TermType.Bracket:
						if (items.Length != 1) throw this.Fault("A bracket holds one expression", t);
						return this.Eval(items[0], locals);
					case TermType.Operator:
						if (e.Text == ":" && items.Length == 2)
						{
							Definition d = Define(e, this.store);
							if (d.Parameters != null) throw this.Fault("A function definition has no value", t);
							return this.Eval(d.BodyEntry, null);
						}
						if (items.Length == 2) return Arith.Binary(e.Text, this.Eval(items[0], locals), this.Eval(items[1], locals));
						if (items.Length == 1) return Arith.Unary(e.Text, this.Eval(items[0], locals));
						throw this.Fault("The operator " + e.Text + " is not supported", t);
					case TermType.Function:
						return this.Function(e, t, items, locals);
					default:
						return this.Operand(e.Text, t, locals);
				}
			}

			private BaseEntry Operand(string text, Term t, Dictionary<string, BaseEntry> locals)
			{
				double v;
				if (text == "#") throw this.Fault("A placeholder must be filled in", t);
				if (IsQuoted(text)) return TDouble.FromText(text.Substring(1, text.Length - 2));
				if (TryParseNumber(text, out v)) return new TDouble(v);
				if (IsUnitText(text))
				{
					double f;
					double[] dims;
					if (!UnitTable.TryGet(text, out f, out dims)) throw this.Undefined("The unit " + text + " is not defined", t);
					return new TDouble(f, this.store.IgnoreUnits ? null : MItem.Name(text));
				}
				BaseEntry local;
				if (locals != null && locals.TryGetValue(text, out local)) return local;
				Definition d = this.store.GetVariable(text);
				if (d != null)
				{
					if (!this.active.Add(d.Key)) throw this.Fault("The definition of " + text + " refers to itself", t);
					try { return this.Eval(d.BodyEntry, null); }
					finally { this.active.Remove(d.Key); }
				}
				if (text == Pi) return new TDouble(System.Math.PI);
				throw this.Undefined("The variable " + text + " is not defined", t);
			}

			private BaseEntry Function(Entry e, Term t, Entry[] items, Dictionary<string, BaseEntry> locals)
			{
				string name = e.Text;
				Definition d = this.store.GetFunction(name, items.Length);
				if (d != null)
				{
					var map = new Dictionary<string, BaseEntry>();
					for (int i = 0; i < items.Length; i++) map[d.Parameters[i]] = this.Eval(items[i], locals);
					if (!this.active.Add(d.Key)) throw this.Fault("The function " + name + " calls itself", t);
					try { return this.Eval(d.BodyEntry, map); }
					finally { this.active.Remove(d.Key); }
				}
				if (!dataFast.Has(name, items.Length))
				{
					if (dataFast.Has(name, -1)) throw this.Fault("The function " + name + " does not take " + items.Length + " arguments", t);
					throw this.Undefined("The function " + name + " is not defined", t);
				}
				if (name == Functions.Line)
				{
					BaseEntry last = null;
					foreach (Entry i in items) last = this.Eval(i, locals);
					if (last == null) throw this.Fault("The line is empty", t);
					return last;
				}
				if (name == Functions.If)
				{
					int i = 0;
					for (; i + 1 < items.Length; i += 2)
						if (Arith.Scalar(this.Eval(items[i], locals)).Value != 0) return this.Eval(items[i + 1], locals);
					if (i < items.Length) return this.Eval(items[i], locals);
					throw this.Fault("No condition of the if function is true", t);
				}
				var args = new BaseEntry[items.Length];
				for (int i = 0; i < items.Length; i++) args[i] = this.Eval(items[i], locals);
				if (name == Functions.Mat) return Matrix(args);
				if (name == Functions.El) return Element(args);
				TDouble x = Arith.Scalar(args[0]);
				double[] dims = UnitTable.DimsOf(x.Units);
				if (name == Functions.Sqrt)
				{
					if (x.Value < 0) throw new MathException("The square root of a negative number");
					return Arith.Checked(System.Math.Sqrt(x.Value), x.HasUnits ? UnitTable.FromDims(UnitTable.Scale(dims, 0.5)) : null);
				}
				if (name == "abs") return new TDouble(System.Math.Abs(x.Value), MItem.Create(x.Units));
				if (!UnitTable.IsZero(dims)) throw new MathException("The argument of " + name + " must not have units");
				double v = x.Value;
				switch (name)
				{
					case "sin": return Arith.Checked(System.Math.Sin(v), null);
					case "cos": return Arith.Checked(System.Math.Cos(v), null);
					case "tan": return Arith.Checked(System.Math.Tan(v), null);
					case "exp": return Arith.Checked(System.Math.Exp(v), null);
					case "ln":
					case "log":
						if (v <= 0) throw new MathException("The logarithm needs a positive number");
						return Arith.Checked(name == "ln" ? System.Math.Log(v) : System.Math.Log10(v), null);
				}
				throw this.Undefined("The function " + name + " is not defined", t);
			}

			// mat(cells row by row; rows; cols)
			private static BaseEntry Matrix(BaseEntry[] args)
			{
				int n = args.Length;
				if (n < 3) throw new MathException("A matrix needs its cells, rows and columns");
				int r = WholeNumber(args[n - 2]), c = WholeNumber(args[n - 1]);
				if (r < 1 || c < 1 || r * c + 2 != n) throw new MathException("The matrix size does not match its cells");
				var cells = new TNumber[r, c];
				for (int i = 0; i < r; i++)
					for (int j = 0; j < c; j++)
					{
						if (args[i * c + j] is TMatrix) throw new MathException("A matrix cell must be a number");
						cells[i, j] = new TNumber(args[i * c + j]);
					}
				return new TMatrix(cells);
			}

			// el(matrix; i) or el(matrix; row; col), 1-based; a single index runs row by row.
			private static BaseEntry Element(BaseEntry[] args)
			{
				TMatrix m = args[0] as TMatrix;
				if (m == null) throw new MathException("Only a matrix can be indexed");
				int r = m.GetLength(0), c = m.GetLength(1);
				int row, col;
				if (args.Length == 2)
				{
					int k = WholeNumber(args[1]) - 1;
					row = c == 0 ? -1 : k / c; col = c == 0 ? -1 : k % c;
					if (k < 0) row = -1;
				}
				else { row = WholeNumber(args[1]) - 1; col = WholeNumber(args[2]) - 1; }
				if (row < 0 || row >= r || col < 0 || col >= c) throw new MathException("The index is outside the matrix");
				return m[row, col].obj;
			}

			private static int WholeNumber(BaseEntry a)
			{
				TDouble x = Arith.Scalar(a);
				if (x.HasUnits || x.Value != System.Math.Floor(x.Value) || System.Math.Abs(x.Value) > int.MaxValue)
					throw new MathException("A whole number was expected");
				return (int)x.Value;
			}
		}
	}

	/// <summary>A function registry: names with their argument count (-1 = any number of arguments).</summary>
	public class FunctionRegistry
	{
		/// <summary>The built-in functions of one argument (also the session's list of built-in functions).</summary>
		internal static readonly string[] OneArgument = { "sin", "cos", "tan", "ln", "log", "exp", "abs", Functions.Sqrt };

		private readonly List<KeyValuePair<int, TermInfo>> items = new List<KeyValuePair<int, TermInfo>>();

		internal static FunctionRegistry CreateBuiltIns()
		{
			var r = new FunctionRegistry();
			foreach (string f in OneArgument) r.Add(f, 1);
			r.Add(Functions.El, 2);
			r.Add(Functions.El, 3);
			r.Add(Functions.Mat, -1);
			r.Add(Functions.Line, -1);
			r.Add(Functions.If, -1);
			return r;
		}

		internal void Add(string name, int argsCount)
		{
			Term[] defaults = null;
			if (argsCount > 0)
			{
				defaults = new Term[argsCount];
				for (int i = 0; i < argsCount; i++) defaults[i] = new Term("#", TermType.Variable, 0);
			}
			this.items.Add(new KeyValuePair<int, TermInfo>(argsCount, new TermInfo(name, defaults)));
		}

		/// <summary>Looks up a function by name and argument count; an argument count of -1 (in the query or the
		/// registry) matches any. plugin is always null here (built-in functions).</summary>
		public bool Contains(SessionProfile profile, Term function, out PluginInfo plugin, out TermInfo info, bool standard)
		{
			plugin = null;
			info = null;
			if (function == null) return false;
			foreach (var i in this.items)
			{
				if (i.Value.Text == function.Text && (function.ArgsCount == -1 || i.Key == -1 || i.Key == function.ArgsCount))
				{
					info = i.Value;
					return true;
				}
			}
			return false;
		}

		internal bool Has(string name, int argsCount)
		{
			PluginInfo p;
			TermInfo t;
			return this.Contains(null, new Term(name, TermType.Function, argsCount), out p, out t, true);
		}
	}
}
