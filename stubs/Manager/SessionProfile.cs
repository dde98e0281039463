// Stand-in for the host program's API: the session profile (settings, built-in names, language,
// drawing styles) and the session manager with its platform.
using System;
using System.Collections.Generic;
using System.Drawing;
using TalviMex.Drawing;

namespace TalviMex.Manager
{
	public class SessionProfile
	{
		private readonly DrawingProfile drawing = new DrawingProfile();
		private readonly LanguageInfo language = new LanguageInfo();

		public int DecimalPlaces { get; set; } = 3;
		public bool SignificantDigits { get; set; }
		public MidpointRounding RoundingMode { get; set; } = MidpointRounding.AwayFromZero;
		public int ExponentialThreshold { get; set; } = 5;
		public bool TrailingZeros { get; set; }
		public char ArgumentsSeparator { get; set; } = ';';
		public char DecimalSymbol { get; set; } = '.';

		/// <summary>A fresh list each time, so no default argument is shared between edits.</summary>
		public IEnumerable<TermInfo> BuiltInFunctions {
			get {
				var list = new List<TermInfo>();
				foreach (string name in FunctionRegistry.OneArgument)
					list.Add(new TermInfo(name, new Term[] { new Term("#", TermType.String, 0) }));
				return list;
			}
		}
		public BuiltInVarInfo[] BuiltInSpecialVariables {
			get { return new[] { new BuiltInVarInfo("π"), new BuiltInVarInfo("e") }; }
		}
		public DrawingProfile Drawing { get { return drawing; } }
		public LanguageInfo CurrentLanguage { get { return language; } }

		public class BuiltInVarInfo
		{
			public BuiltInVarInfo(string name) { Name = name; }
			public string Name { get; private set; }
		}
	}

	public class LanguageInfo
	{
		public Dictionary<int, string> StringsGUI { get; } = new Dictionary<int, string> { { 714, "Math region" } };
	}

	/// <summary>Font size and the style of each kind of term.</summary>
	public class DrawingProfile
	{
		private const string Sans = "DejaVu Sans", Serif = "DejaVu Serif";
		private const float Index = 0.7f;

		public int FontSize { get; set; } = 11;
		public TermStyle DefaultTerm { get; } = new TermStyle(Serif, FontfaceStyle.Italic, Color.Black, 1f);
		public TermStyle DefaultTermIndex { get; } = new TermStyle(Serif, FontfaceStyle.Italic, Color.Black, Index);
		public TermStyle Number { get; } = new TermStyle(Sans, FontfaceStyle.Regular, Color.Black, 1f);
		public TermStyle String { get; } = new TermStyle(Sans, FontfaceStyle.Regular, Color.DarkGreen, 1f);
		public TermStyle Absolute { get; } = new TermStyle(Serif, FontfaceStyle.Italic, Color.DarkMagenta, 1f);
		public TermStyle Unit { get; } = new TermStyle(Sans, FontfaceStyle.Regular, Color.MediumBlue, 1f);
		public TermStyle UnitIndex { get; } = new TermStyle(Sans, FontfaceStyle.Regular, Color.MediumBlue, Index);
		public TermStyle BuiltInFunction { get; } = new TermStyle(Sans, FontfaceStyle.Regular, Color.Black, 1f);
		public TermStyle BuiltInFunctionIndex { get; } = new TermStyle(Sans, FontfaceStyle.Regular, Color.Black, Index);
		public TermStyle UserDefinedFunction { get; } = new TermStyle(Sans, FontfaceStyle.Regular, Color.Black, 1f);
		public TermStyle UserDefinedFunctionIndex { get; } = new TermStyle(Sans, FontfaceStyle.Regular, Color.Black, Index);
		public TermStyle BuiltInVariable { get; } = new TermStyle(Serif, FontfaceStyle.Italic, Color.Black, 1f);
		public TermStyle BuiltInVariableIndex { get; } = new TermStyle(Serif, FontfaceStyle.Italic, Color.Black, Index);
		public TermStyle UserDefinedVariable { get; } = new TermStyle(Serif, FontfaceStyle.Italic, Color.Black, 1f);
		public TermStyle UserDefinedVariableIndex { get; } = new TermStyle(Serif, FontfaceStyle.Italic, Color.Black, Index);
		public TermStyle Operator { get; } = new TermStyle(FontInfo.SymbolFamily, FontfaceStyle.Regular, Color.Black, 1f);
	}

	public class TermStyle
	{
		private readonly string family;
		private readonly FontfaceStyle style;
		private readonly float scale;

		public TermStyle(string family, FontfaceStyle style, Color color, float scale) {
			this.family = family;
			this.style = style;
			this.scale = scale;
			Brush = new ColorBrush(color);
		}
		public ColorBrush Brush { get; private set; }

		/// <summary>A new font on every call (fonts are matched by reference).</summary>
		public FontInfo PrepareFont(SessionProfile profile, float size) {
			return new FontInfo(new FontFamilyInfo(family), size * scale, style);
		}
	}

	public enum PlatformType { Windows, Mac, Unix, CLI, Avalonia }

	public static class SessionsManager
	{
		private static readonly SessionInfo current = new SessionInfo();
		public static SessionInfo Current { get { return current; } }
	}

	public class SessionInfo
	{
		private readonly PlatformSpecifics specifics = new PlatformSpecifics();
		public PlatformSpecifics Specifics { get { return specifics; } }
	}

	public class PlatformSpecifics
	{
		/// <summary>A value none of the platform-specific offsets apply to.</summary>
		public PlatformType Platform { get { return PlatformType.Windows; } }
	}
}
