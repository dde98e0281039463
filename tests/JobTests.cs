using System.Collections.Generic;
using TalviMex.Controls;
using TalviMex.Manager;
using Xunit;

namespace TalviMex.Tests
{
	/// <summary>One short test a job (shared/JOBS.md), started where its user starts it.</summary>
	public class JobTests
	{
		[Fact]
		public void Job01_RegisterTheMathRegion() {
			var profile = new SessionProfile();
			IPluginCustomRegion plugin = new MathImpl();
			Assert.Null(plugin.SupportedClipboardFormats);
			((IPlugin)plugin).Initialize();
			Assert.Equal("math", plugin.TagName);
			Assert.Equal(typeof(MathRegion), plugin.RegionType);
			Assert.Equal(new[] { ContentFormats.UnicodeText }, plugin.SupportedClipboardFormats);
			MenuButton button = Assert.Single(plugin.GetMenuItems(profile));
			Assert.Equal(profile.CurrentLanguage.StringsGUI[714], button.Text);
			Assert.Equal(InputKeys.Alt | InputKeys.Oemplus, button.ShortcutKey);
			Assert.Equal(MenuButtonBehavior.MenuOnly, button.Behavior);
			Assert.Equal(0, button.Index);
			var args = new MenuButtonArgs();
			button.Action(args);
			Assert.True(Assert.IsType<MathRegion>(args.CurrentRegion).IsEmpty());
			Assert.True(Assert.IsType<MathRegion>(plugin.CreateNew(profile)).IsEmpty());
		}

		[Fact]
		public void Job03_NumericEvaluation() {
			List<MathRegion> r = Host.Sheet("2+3*4=", "x:3", "x^2 +1=", "1/3=");
			Assert.Equal("2+3*4=14@#", r[0].ToString());
			Assert.Equal("x^2+1=10@#", r[2].ToString());
			Assert.Equal("1/3=0.333@#", r[3].ToString());
		}
	}
}
