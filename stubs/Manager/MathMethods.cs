// Stand-in for the host program's API (not the real host): number tests, operator priorities, global settings,
// function-name constants and small info classes. Written from the plug-in's calls only.
namespace TalviMex.Manager
{
	public static class MathMethods
	{
		/// <summary>True for a numeric literal in standard form (decimal symbol '.'); "i" and a trailing "i" count.</summary>
		public static bool IsNumber(string text)
		{
			return IsNumber(text, GlobalProfile.DecimalSymbolStandard);
		}

		/// <summary>True for a numeric literal written with the session's decimal symbol; "i" and a trailing "i" count.</summary>
		public static bool IsNumber(SessionProfile profile, string text)
		{
			return IsNumber(text, profile == null ? GlobalProfile.DecimalSymbolStandard : profile.DecimalSymbol);
		}

		/// <summary>True for a numeric literal written with the given decimal symbol; "i" and a trailing "i" count.</summary>
		internal static bool IsNumber(string text, char decimalSymbol)
		{
			if (string.IsNullOrEmpty(text)) return false;
			if (text == "i") return true;
			int end = text.Length;
			if (end > 1 && text[end - 1] == 'i') end--;
			bool digit = false, point = false;
			for (int k = 0; k < end; k++)
			{
				char c = text[k];
				if (c >= '0' && c <= '9') digit = true;
				else if (c == decimalSymbol && !point) point = true;
				else return false;
			}
			return digit;
		}

		/// <summary>Binding priority of an operator symbol; higher binds tighter. Non-operators give 20, the separator 0.</summary>
		public static int Priority(string token, char argumentsSeparator)
		{
			if (token == null) return 20;
			if (token.Length == 1 && token[0] == argumentsSeparator) return 0;
			switch (token)
			{
				case ":": return 1;
				case "=": case "≡": return 2;
				case "<": case ">": case "≤": case "≥": case "≠": case "≈": case "≉": return 3;
				case "|": return 4;
				case "&": case "¤": return 5;
				case "¬": return 6;
				case "+": case "-": case "∓": case "±": case "$": return 8;
				case "*": case "/": case "†": case "@": return 9;
				case "^": return 10;
				case "!": return 11;
				default: return 20;
			}
		}
	}

	public static class GlobalProfile
	{
		public static FractionsType FractionsTypeNumeric { get; } = FractionsType.Decimal;
		public static bool IsCtrlKeyPressed { get; set; }
		public static bool IsShiftKeyPressed { get; set; }
		public static bool IsDynamicAssistance { get; set; }
		public static OptimizationType DefinitionOptimization { get; } = OptimizationType.None;
		public static char DecimalSymbolStandard { get { return '.'; } }

		/// <summary>True for sized functions, whose last two arguments are rows and cols.</summary>
		public static bool IsResizableFunction(string functionName)
		{
			return functionName == Functions.Mat;
		}
	}

	public static class Functions
	{
		public const string Mat = "mat";
		public const string Sqrt = "sqrt";
		public const string El = "el";
		public const string Line = "line";
		public const string If = "if";
	}

	/// <summary>Description of a function: its name and default arguments (postfix, may be null).</summary>
	public class TermInfo
	{
		public TermInfo(string text, Term[] defaultArguments)
		{
			Text = text;
			DefaultArguments = defaultArguments;
		}

		public string Text { get; }
		public Term[] DefaultArguments { get; }
	}

	public class PluginInfo
	{
	}

	public class ContextVariables
	{
	}
}
