/*
 * Plugs a "math" region type into the editor, so the menu button and CreateNew each build a new
 * MathRegion tied to the given session profile. IPlugin.Initialize must run before
 * SupportedClipboardFormats is read, or that property returns null.
 */
using TalviMex.Controls;
using TalviMex.Manager;
using System;
using System.Windows.Forms;

namespace TalviMex.Controls
{
    public class MathImpl : IPluginCustomRegion, IPlugin, IDisposable
    {
        /// <summary>
        /// Stays null until Initialize runs, then holds Unicode text as the only format.
        /// </summary>
        private string[] supportedClipboardFormats;
        string IPluginCustomRegion.TagName
        {
            get
            {
                return "math";
            }
        }

        Type IPluginCustomRegion.RegionType
        {
            get
            {
                return typeof(MathRegion);
            }
        }

        MenuButton[] IPluginCustomRegion.GetMenuItems(SessionProfile sessionProfile)
        {
            // The label comes from the current language's GUI strings, and each click puts a fresh
            // region in args.CurrentRegion for the caller to use.
            MenuButton button = new MenuButton(sessionProfile.CurrentLanguage.StringsGUI[714], new ButtonAction((MenuButtonArgs args) =>
            {
                args.CurrentRegion = new MathRegion(sessionProfile);
            }));
            button.ShortcutKey = Keys.Alt | Keys.Oemplus;
            button.Behavior = MenuButtonBehavior.MenuOnly;
            button.Index = 0;
            return new MenuButton[] {
                button
            };
        }

        string[] IPluginCustomRegion.SupportedClipboardFormats
        {
            get
            {
                return this.supportedClipboardFormats;
            }
        }

        RegionBase IPluginCustomRegion.CreateNew(SessionProfile sessionProfile)
        {
            return new MathRegion(sessionProfile);
        }

        void IPlugin.Initialize()
        {
            this.supportedClipboardFormats = new string[]
            {
                DataFormats.UnicodeText
            };
        }

        void IDisposable.Dispose()
        {
        }
    }
}
