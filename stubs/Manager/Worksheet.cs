// Stand-in for the host program's API: the worksheet holding regions, the plug-in registry and the
// evaluation pass.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace TalviMex.Manager
{
	public class Worksheet
	{
		private static readonly Dictionary<string, IPluginCustomRegion> plugins = new Dictionary<string, IPluginCustomRegion>();
		private bool evaluating, requested;

		static Worksheet() { Register(new TextRegionPlugin()); }

		public Worksheet(SessionProfile sessionProfile) { SessionProfile = sessionProfile; }

		public SessionProfile SessionProfile { get; private set; }
		public List<RegionBase> Regions { get; } = new List<RegionBase>();
		public IClipboardManager Clipboard { get; } = new ClipboardManager();

		/// <summary>Registers the plug-in for its tag, replacing any earlier one.</summary>
		public static void Register(IPluginCustomRegion plugin) {
			lock (plugins) plugins[plugin.TagName] = plugin;
		}
		/// <summary>Makes a new region from the plug-in registered for the tag; leaves region alone when none is.</summary>
		public static bool TryGetRegionByTagName(SessionProfile profile, string tagName, ref RegionBase region) {
			IPluginCustomRegion plugin;
			lock (plugins)
				if (!plugins.TryGetValue(tagName, out plugin)) return false;
			region = plugin.CreateNew(profile);
			return true;
		}

		/// <summary>Takes the region: activates and focuses it, unfocusing the others.</summary>
		public void Add(RegionBase region) {
			foreach (RegionBase other in Regions)
				if (other.Focused) other.Focused = false;
			region.Parent = this;
			Regions.Add(region);
			region.IsActivated = true;
			region.Focused = true;
		}

		/// <summary>
		/// One pass: a new store, then OnEvaluation on every evaluable region, in order. A request
		/// made during a pass runs one more pass after it (at most 10 passes). A region's error is
		/// cleared before it is evaluated; an exception from a region is shown as its error. An
		/// evaluated region is marked in date, so that its later edits ask for a new pass.
		/// </summary>
		public void Evaluate() {
			if (evaluating) { requested = true; return; }
			evaluating = true;
			try {
				int passes = 0;
				do {
					requested = false;
					var store = new Store(new EvaluationContext(SessionProfile));
					foreach (RegionBase region in Regions.ToArray()) {
						RegionEvaluable evaluable = region as RegionEvaluable;
						if (evaluable == null || !evaluable.CheckEvaluability()) continue;
						evaluable.ErrorText = string.Empty;
						try { evaluable.OnEvaluation(store); evaluable.InDate = true; }
						catch (Exception e) { evaluable.ShowError(e, null); }
					}
				} while (requested && ++passes < 10);
			}
			finally {
				evaluating = false;
				requested = false;
			}
		}

		private sealed class TextRegionPlugin : IPluginCustomRegion
		{
			public string TagName { get { return "text"; } }
			public Type RegionType { get { return typeof(TextRegion); } }
			public MenuButton[] GetMenuItems(SessionProfile sessionProfile) { return new MenuButton[0]; }
			public string[] SupportedClipboardFormats { get { return new[] { DataFormats.UnicodeText }; } }
			public RegionBase CreateNew(SessionProfile sessionProfile) { return new TextRegion(sessionProfile); }
		}
	}
}
