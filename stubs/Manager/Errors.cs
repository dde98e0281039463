// Stand-in for the host program's math engine (a plain stand-in, not a rebuild); it does real work with no canned answers.
// Errors, evaluation context and the small enums of the evaluation API.
using System;
using System.Collections.Generic;

namespace TalviMex.Manager
{
	/// <summary>An evaluation error. Element is the primitive it is about (may be null); EvaluationStack holds the
	/// primitives being evaluated when it happened, innermost first (the very Term instances of the input).</summary>
	public class MathException : Exception
	{
		public IPrimitive Element { get; private set; }
		public List<IPrimitive> EvaluationStack { get; private set; }

		public MathException(string message) : this(message, null, null) { }
		public MathException(string message, IPrimitive element, List<IPrimitive> evaluationStack) : base(message)
		{
			this.Element = element;
			this.EvaluationStack = evaluationStack ?? new List<IPrimitive>();
		}
	}

	/// <summary>Thrown when a name (variable, function or unit) is not defined.</summary>
	public class NotDefinedException : MathException
	{
		public NotDefinedException(string message, IPrimitive element, List<IPrimitive> evaluationStack)
			: base(message, element, evaluationStack) { }
	}

	/// <summary>What a Store is created from: the session whose settings apply (the stand-in's evaluation reads none of them).</summary>
	public class EvaluationContext
	{
		public EvaluationContext(SessionProfile profile) { }
	}

	public enum OptimizationType { Numeric, Symbolic, None }

	public enum FractionsType { Default, NotConvertable, AsIs, Decimal }
}
