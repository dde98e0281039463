// Stand-in for the host program's API: plug-in interfaces and menu buttons.
using System;
using System.Windows.Forms;

namespace TalviMex.Manager
{
	public interface IPlugin
	{
		void Initialize();
	}

	public interface IPluginCustomRegion
	{
		string TagName { get; }
		Type RegionType { get; }
		MenuButton[] GetMenuItems(SessionProfile sessionProfile);
		string[] SupportedClipboardFormats { get; }
		RegionBase CreateNew(SessionProfile sessionProfile);
	}

	public interface IPluginRegionDrawing { }

	public delegate void ButtonAction(MenuButtonArgs args);

	public class MenuButtonArgs
	{
		/// <summary>The region the action created, for the host to insert.</summary>
		public RegionBase CurrentRegion { get; set; }
	}

	public enum MenuButtonBehavior { MenuOnly }

	public class MenuButton
	{
		public MenuButton(string text, ButtonAction action) { Text = text; Action = action; }
		public string Text { get; private set; }
		public ButtonAction Action { get; private set; }
		public Keys ShortcutKey { get; set; }
		public MenuButtonBehavior Behavior { get; set; }
		public int Index { get; set; }
	}
}
