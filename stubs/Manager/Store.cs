// Stand-in for the host program's math engine (a plain stand-in, not a rebuild); it does real work with no canned answers.
// Store: the definitions made by ':' during one evaluation pass, plus the options a region sets for its evaluation.
using System;
using System.Collections.Generic;

namespace TalviMex.Manager
{
	/// <summary>Definitions (variables and functions made by ':') and evaluation options for one evaluation pass.</summary>
	public class Store
	{
		// Key: "v:name" for variables, "f:name/arity" for functions. Order of definition is kept for comparisons.
		private readonly Dictionary<string, Definition> definitions = new Dictionary<string, Definition>();
		private readonly List<string> order = new List<string>();

		public Store(EvaluationContext context)
		{
			this.Action = string.Empty;
			this.Optimization = OptimizationType.Numeric;
			this.Scope = new StoreScope();
		}

		/// <summary>Why the evaluation runs (e.g. "display").</summary>
		public string Action { get; set; }
		/// <summary>Per-evaluation fraction display override.</summary>
		public FractionsType FractionsTypeNumeric { get; set; }
		/// <summary>Set when an undefined name aborted an evaluation.</summary>
		public bool ActionAborted { get; set; }
		/// <summary>When true, unit names evaluate to their plain factor with no dimension.</summary>
		public bool IgnoreUnits { get; set; }
		public OptimizationType Optimization { get; set; }
		public StoreScope Scope { get; private set; }

		/// <summary>True when the name (a function: name and arity) is defined by the user or is built in.</summary>
		public bool IsDefined(Term term, bool flag1)
		{
			return this.IsDefined(term, flag1, true, false);
		}

		/// <summary>True when the name is a user definition, or (includeBuiltIns) a built-in function or constant.
		/// flag1 and flag3 have no visible meaning for the callers and are ignored.</summary>
		public bool IsDefined(Term term, bool flag1, bool includeBuiltIns, bool flag3)
		{
			if (term == null) return false;
			if (this.FindUser(term) != null) return true;
			return includeBuiltIns && Computation.IsBuiltIn(term);
		}

		/// <summary>True when the store's own (user) entries hold a definition keyed by these primitives.</summary>
		public bool Contains(IPrimitive[] key)
		{
			if (key == null || key.Length == 0) return false;
			return this.FindUser(key[0] as Term) != null;
		}

		/// <summary>True when previous is null or its user definitions differ from this store's.</summary>
		public bool IsGraphChanged(Store previous)
		{
			if (previous == null) return true;
			if (previous.order.Count != this.order.Count) return true;
			for (int i = 0; i < this.order.Count; i++)
			{
				if (previous.order[i] != this.order[i]) return true;
				if (previous.definitions[previous.order[i]].Signature != this.definitions[this.order[i]].Signature) return true;
			}
			return false;
		}

		internal void Define(Definition definition)
		{
			string key = definition.Key;
			if (!this.definitions.ContainsKey(key)) this.order.Add(key);
			this.definitions[key] = definition;
		}

		internal Definition GetVariable(string name)
		{
			Definition d;
			return this.definitions.TryGetValue("v:" + name, out d) ? d : null;
		}

		internal Definition GetFunction(string name, int arity)
		{
			Definition d;
			return this.definitions.TryGetValue("f:" + name + "/" + arity, out d) ? d : null;
		}

		private Definition FindUser(Term term)
		{
			if (term == null) return null;
			return term.Type == TermType.Function ? this.GetFunction(term.Text, term.ArgsCount) : this.GetVariable(term.Text);
		}
	}

	/// <summary>Output settings of a store.</summary>
	public class StoreScope
	{
		public UnitsSystem OutputUnitsSystem { get { return UnitsSystem.SI; } }
	}

	/// <summary>One user definition: a variable (Parameters null) or a function with parameter names. Body is the
	/// right side in postfix, with the names known when it was defined already resolved.</summary>
	internal class Definition
	{
		public Definition(string name, string[] parameters, Term[] body)
		{
			this.Name = name;
			this.Parameters = parameters;
			this.Body = body;
		}
		public string Name { get; private set; }
		public string[] Parameters { get; private set; }
		public Term[] Body { get; private set; }
		public string Key { get { return this.Parameters == null ? "v:" + this.Name : "f:" + this.Name + "/" + this.Parameters.Length; } }

		private Entry entry;
		/// <summary>The body as a tree (built once, keeping the body's Term instances).</summary>
		public Entry BodyEntry { get { return this.entry ?? (this.entry = Entry.CreateMeta(this.Body)); } }

		/// <summary>A text form used to compare definitions between passes.</summary>
		public string Signature
		{
			get
			{
				var parts = new List<string>();
				if (this.Parameters != null) parts.Add("(" + string.Join(";", this.Parameters) + ")");
				foreach (Term t in this.Body) parts.Add(t.Text + "/" + (int)t.Type + "/" + t.ArgsCount);
				return string.Join(" ", parts);
			}
		}
	}
}
