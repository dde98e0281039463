// Stand-in for the host program's API: undo steps of regions.
using System.Collections.Generic;

namespace TalviMex.Manager
{
	public class HistoryStepBase
	{
		/// <summary>Sets the saved state back on the region.</summary>
		public virtual void Apply(RegionBase region) { }
	}

	/// <summary>
	/// Snapshot of an evaluable region: a deep copy of its formula, its optimization, and the caret
	/// and selection that go with that formula. Steps are equal when formula and optimization are.
	/// </summary>
	public class HistoryStepEvaluable : HistoryStepBase
	{
		private readonly Term[] terms;
		private readonly OptimizationType optimization;
		private readonly int[] caret, selection;

		public HistoryStepEvaluable(RegionEvaluable region) {
			terms = Copy(region.Terms);
			optimization = region.Optimization;
			caret = Copy(region.CurrentTermIndexes);
			selection = Copy(region.SelectedTermsIndexes);
		}

		public override void Apply(RegionBase region) {
			RegionEvaluable evaluable = region as RegionEvaluable;
			if (evaluable == null) return;
			evaluable.Optimization = optimization;
			if (terms != null) evaluable.Terms = Copy(terms);
			if (caret != null) evaluable.CurrentTermIndexes = Copy(caret);
			if (selection != null) evaluable.SelectedTermsIndexes = Copy(selection);
		}
		public override bool Equals(object obj) {
			HistoryStepEvaluable step = obj as HistoryStepEvaluable;
			if (step == null || step.optimization != optimization) return false;
			if (step.terms == null || terms == null) return step.terms == terms;
			if (step.terms.Length != terms.Length) return false;
			for (int i = 0; i < terms.Length; i++)
				if (step.terms[i] != terms[i]) return false;
			return true;
		}
		public override int GetHashCode() { return (terms == null ? 0 : terms.Length) * 31 + (int)optimization; }

		private static int[] Copy(int[] source) { return source == null ? null : (int[])source.Clone(); }
		private static Term[] Copy(Term[] source) {
			if (source == null) return null;
			var copy = new Term[source.Length];
			for (int i = 0; i < source.Length; i++) copy[i] = new Term(source[i]);
			return copy;
		}
	}
}
