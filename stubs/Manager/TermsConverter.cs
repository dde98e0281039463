// Stand-in for the host program's API (not the real host): conversion between postfix terms and infix text,
// text escapes, caret units and the standard/user forms. Written from the plug-in's calls only.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TalviMex.Manager
{
	public static class TermsConverter
	{
		private const char StandardSeparator = ';';

		#region postfix -> infix

		/// <summary>
		/// Infix text of a postfix list. Parentheses for Bracket tokens, and around the operands of a
		/// fraction or an exponent that need them as text; functions as name(a;b);
		/// unary operators prefix (-x), except "!" which is postfix; operands as their text.
		/// </summary>
		public static string ToString(Term[] postfix)
		{
			if (postfix == null || postfix.Length == 0) return string.Empty;
			return Infix(Entry.CreateMeta(postfix));
		}

		private static string Infix(Entry e)
		{
			Term t = e.Term;
			int n = e.ArgsCount;
			var args = new string[n];
			for (int i = 0; i < n; i++)
			{
				args[i] = Infix(e.Items[i]);
				if (RegionEvaluable.IsDrawnGrouped(t, i) && RegionEvaluable.NeedsParenthesis(t, i, e.Items[i].Term))
					args[i] = "(" + args[i] + ")";
			}
			if (t.Type == TermType.Bracket && n == 1)
				return "(" + args[0] + ")";
			if (t.Type == TermType.Operator && n == 2)
				return args[0] + t.Text + args[1];
			if (t.Type == TermType.Operator && n == 1)
				return t.Text == "!" ? args[0] + t.Text : t.Text + args[0];
			if (n == 0 && t.Type != TermType.Function)
				return t.Text;
			return t.Text + "(" + string.Join(StandardSeparator.ToString(), args) + ")";
		}

		#endregion

		#region infix -> postfix

		private enum TokenKind { Operand, Text, Operator, Open, Close, Separator }

		private struct Token
		{
			public TokenKind Kind;
			public string Text;
			public int Position;
		}

		private static bool IsOperatorChar(char c)
		{
			return MathMethods.Priority(c.ToString(), StandardSeparator) <= 11 && c != StandardSeparator;
		}

		private static bool IsOperandChar(char c)
		{
			return !IsOperatorChar(c) && c != '(' && c != ')' && c != '[' && c != ']' && c != '{' && c != '}'
				&& c != StandardSeparator && c != '"' && !char.IsWhiteSpace(c);
		}

		private static List<Token> Tokenize(string text)
		{
			var tokens = new List<Token>();
			int i = 0;
			while (i < text.Length)
			{
				char c = text[i];
				if (char.IsWhiteSpace(c)) { i++; continue; }
				if (c == '"')
				{
					int close = text.IndexOf('"', i + 1);
					if (close < 0) throw new FormatException("Unterminated text at " + i + ".");
					tokens.Add(new Token { Kind = TokenKind.Text, Text = text.Substring(i, close - i + 1), Position = i });
					i = close + 1;
				}
				else if (c == '(') { tokens.Add(new Token { Kind = TokenKind.Open, Text = "(", Position = i }); i++; }
				else if (c == ')') { tokens.Add(new Token { Kind = TokenKind.Close, Text = ")", Position = i }); i++; }
				else if (c == StandardSeparator) { tokens.Add(new Token { Kind = TokenKind.Separator, Text = ";", Position = i }); i++; }
				else if (IsOperatorChar(c)) { tokens.Add(new Token { Kind = TokenKind.Operator, Text = c.ToString(), Position = i }); i++; }
				else if (IsOperandChar(c))
				{
					int start = i;
					while (i < text.Length && IsOperandChar(text[i])) i++;
					tokens.Add(new Token { Kind = TokenKind.Operand, Text = text.Substring(start, i - start), Position = start });
				}
				else throw new FormatException("Unexpected character '" + c + "' at " + i + ".");
			}
			return tokens;
		}

		private sealed class Parser
		{
			private readonly List<Token> tokens;
			private readonly List<Term> output = new List<Term>();
			private int pos;

			public Parser(List<Token> tokens) { this.tokens = tokens; }

			public Term[] Run()
			{
				if (tokens.Count == 0) throw new FormatException("The text is empty.");
				ParseExpression(1);
				if (pos != tokens.Count) throw Unexpected();
				return output.ToArray();
			}

			private FormatException Unexpected()
			{
				return new FormatException(pos < tokens.Count ? "Unexpected '" + tokens[pos].Text + "' at " + tokens[pos].Position + "." : "Unexpected end of text.");
			}

			private bool Peek(TokenKind kind, out Token token)
			{
				if (pos < tokens.Count && tokens[pos].Kind == kind) { token = tokens[pos]; return true; }
				token = default(Token);
				return false;
			}

			private Token Expect(TokenKind kind)
			{
				Token t;
				if (!Peek(kind, out t))
					throw Unexpected();
				pos++;
				return t;
			}

			// Binary operators are left-associative; binding follows MathMethods.Priority.
			private void ParseExpression(int minPriority)
			{
				ParseUnary();
				Token op;
				while (Peek(TokenKind.Operator, out op) && op.Text != "!")
				{
					int p = MathMethods.Priority(op.Text, StandardSeparator);
					if (p < minPriority) break;
					pos++;
					ParseExpression(p + 1);
					output.Add(new Term(op.Text, TermType.Operator, 2));
				}
			}

			// A prefix operator applies to the following unary operand (atom with its "!" suffixes).
			private void ParseUnary()
			{
				Token op;
				if (Peek(TokenKind.Operator, out op) && op.Text != "!")
				{
					pos++;
					ParseUnary();
					output.Add(new Term(op.Text, TermType.Operator, 1));
					return;
				}
				ParsePrimary();
				while (Peek(TokenKind.Operator, out op) && op.Text == "!")
				{
					pos++;
					output.Add(new Term("!", TermType.Operator, 1));
				}
			}

			private void ParsePrimary()
			{
				Token t;
				if (Peek(TokenKind.Open, out t))
				{
					pos++;
					ParseExpression(1);
					Expect(TokenKind.Close);
					output.Add(new Term("(", TermType.Bracket, 1));
				}
				else if (Peek(TokenKind.Text, out t))
				{
					pos++;
					output.Add(new Term(t.Text, TermType.Variable, 0));
				}
				else if (Peek(TokenKind.Operand, out t))
				{
					pos++;
					Token open;
					if (Peek(TokenKind.Open, out open))
					{
						if (MathMethods.IsNumber(t.Text)) throw new FormatException("A number cannot be called at " + open.Position + ".");
						pos++;
						int n = 0;
						Token close;
						if (!Peek(TokenKind.Close, out close))
						{
							ParseExpression(1);
							n++;
							Token sep;
							while (Peek(TokenKind.Separator, out sep))
							{
								pos++;
								ParseExpression(1);
								n++;
							}
						}
						Expect(TokenKind.Close);
						output.Add(new Term(t.Text, TermType.Function, n));
					}
					else
						output.Add(new Term(t.Text, TermType.Variable, 0));
				}
				else
					throw Unexpected();
			}
		}

		/// <summary>Parses infix text (standard form) into postfix. Explicit (...) become Bracket tokens. Throws on malformed text.</summary>
		public static Term[] ToTerms(string text)
		{
			if (text == null) throw new ArgumentNullException(nameof(text));
			return new Parser(Tokenize(text)).Run();
		}

		#endregion

		#region text escapes

		private static bool NeedsEscape(char c)
		{
			if (char.IsLetterOrDigit(c)) return false;
			return IsOperatorChar(c) || c == '(' || c == ')' || c == '[' || c == ']' || c == '{' || c == '}'
				|| c == ';' || c == ',' || c == '"' || c == '\'' || c == '~' || c == '#' || c == '?' || c == '\\'
				|| char.IsWhiteSpace(c) || char.IsControl(c);
		}

		/// <summary>Escapes every operator, bracket, separator, quote, '^', '\' and space as \hhhh\ (4 hex digits).</summary>
		public static string EncodeText(string text)
		{
			if (string.IsNullOrEmpty(text)) return text;
			var sb = new StringBuilder(text.Length);
			foreach (char c in text)
			{
				if (NeedsEscape(c)) sb.Append('\\').Append(((int)c).ToString("X4", CultureInfo.InvariantCulture)).Append('\\');
				else sb.Append(c);
			}
			return sb.ToString();
		}

		/// <summary>Length of the escape \hhhh\ starting at i (6), or 0 when there is none.</summary>
		private static int EscapeLength(string text, int i)
		{
			if (i + 5 >= text.Length || text[i] != '\\' || text[i + 5] != '\\') return 0;
			for (int k = i + 1; k < i + 5; k++)
				if (!Uri.IsHexDigit(text[k])) return 0;
			return 6;
		}

		private static string Decode(string text)
		{
			if (string.IsNullOrEmpty(text) || text.IndexOf('\\') < 0) return text;
			var sb = new StringBuilder(text.Length);
			for (int i = 0; i < text.Length;)
			{
				if (EscapeLength(text, i) == 6)
				{
					sb.Append((char)int.Parse(text.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
					i += 6;
				}
				else sb.Append(text[i++]);
			}
			return sb.ToString();
		}

		/// <summary>Reverses EncodeText for display. There are no fields to substitute, so containsFields is left as is.</summary>
		public static string DecodeText(string text, ContextVariables vars, ref bool containsFields)
		{
			return Decode(text);
		}

		/// <summary>Reverses EncodeText for display.</summary>
		public static string DecodeText(string text, ContextVariables vars)
		{
			return Decode(text);
		}

		/// <summary>The text split into caret units: an escape \hhhh\ or a surrogate pair is one unit, any other char one unit.</summary>
		private static List<string> SplitUnits(string text)
		{
			var units = new List<string>();
			if (string.IsNullOrEmpty(text)) return units;
			for (int i = 0; i < text.Length;)
			{
				int len = EscapeLength(text, i);
				if (len == 0) len = char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]) ? 2 : 1;
				units.Add(text.Substring(i, len));
				i += len;
			}
			return units;
		}

		#endregion

		#region caret units

		public static TextEntryManager GetManager(SessionProfile profile, bool userForm)
		{
			return new TextEntryManager();
		}

		/// <summary>Caret helper for one session.</summary>
		public class TextEntryManager
		{
			internal TextEntryManager()
			{
			}

			public TextEntryState GetFor(Term term, int caretPos = -1)
			{
				return new TextEntryState(term == null ? string.Empty : term.Text, caretPos);
			}

			public TextEntryState GetFor(string text, int caretPos)
			{
				return new TextEntryState(text, caretPos);
			}

			/// <summary>The text split into caret units; joined they give the text back. j is the unit count.</summary>
			public List<string> GetList(string text, out int j)
			{
				List<string> list = SplitUnits(text);
				j = list.Count;
				return list;
			}

			/// <summary>
			/// A term text seen as caret units. Caret k is after unit k, -1 before the first.
			/// </summary>
			public class TextEntryState
			{
				private readonly List<string> units;
				private readonly string text;
				private readonly int caretPos;

				internal TextEntryState(string text, int caretPos)
				{
					this.text = text ?? string.Empty;
					this.caretPos = caretPos;
					units = SplitUnits(this.text);
				}

				/// <summary>Number of caret units (escapes are one unit; quotes and the '/~ prefix count).</summary>
				public int Count { get { return units.Count; } }

				/// <summary>True when the caret lies inside a quoted text literal (after the opening quote, before the closing one).</summary>
				public bool IsText
				{
					get
					{
						return Computation.IsQuoted(text) && caretPos >= 0 && caretPos < units.Count - 1;
					}
				}

				/// <summary>The text with s inserted before unit unitIndex.</summary>
				public string Insert(int unitIndex, string s)
				{
					int at = System.Math.Max(0, System.Math.Min(unitIndex, units.Count));
					var sb = new StringBuilder();
					for (int k = 0; k < at; k++) sb.Append(units[k]);
					sb.Append(s);
					for (int k = at; k < units.Count; k++) sb.Append(units[k]);
					return sb.ToString();
				}

				/// <summary>The text with count units removed from unit unitIndex on.</summary>
				public string Remove(int unitIndex, int count)
				{
					var sb = new StringBuilder();
					for (int k = 0; k < units.Count; k++)
						if (k < unitIndex || k >= unitIndex + count) sb.Append(units[k]);
					return sb.ToString();
				}
			}
		}

		/// <summary>
		/// Raw index in text of the single character just before caret unit position (position = caret + 1).
		/// False when there is none, or when it is an escape, a quote, or the hidden '/~ prefix.
		/// </summary>
		public static bool TryGetIndexOfPreviousChar(SessionProfile profile, string text, int position, out int previous)
		{
			previous = -1;
			List<string> units = SplitUnits(text);
			int unit = position - 1;
			if (unit < 0 || unit >= units.Count) return false;
			if (units[unit].Length != 1 || units[unit] == "\"") return false;
			if (unit == 0 && text.Length > 1 && (text[0] == '\'' || text[0] == '~')) return false;
			int raw = 0;
			for (int k = 0; k < unit; k++) raw += units[k].Length;
			previous = raw;
			return true;
		}

		#endregion

		#region standard and user forms

		/// <summary>Copies in user form: numbers get the session's decimal symbol. Count and order are kept.</summary>
		public static Term[] ToUser(SessionProfile profile, Term[] standard)
		{
			return Convert(standard, GlobalProfile.DecimalSymbolStandard, profile == null ? GlobalProfile.DecimalSymbolStandard : profile.DecimalSymbol);
		}

		/// <summary>Copies in standard form: numbers get '.'. Count and order are kept.</summary>
		public static Term[] ToStandard(SessionProfile profile, Term[] user, int editedIndex = -1)
		{
			return Convert(user, profile == null ? GlobalProfile.DecimalSymbolStandard : profile.DecimalSymbol, GlobalProfile.DecimalSymbolStandard);
		}

		private static Term[] Convert(Term[] source, char fromDecimal, char toDecimal)
		{
			if (source == null) return null;
			var result = new Term[source.Length];
			for (int i = 0; i < source.Length; i++)
			{
				Term t = source[i];
				if (t == null) continue;
				var copy = new Term(t);
				if (fromDecimal != toDecimal && t.Type == TermType.Variable && t.ArgsCount == 0
					&& MathMethods.IsNumber(t.Text, fromDecimal) && t.Text.IndexOf(fromDecimal) >= 0)
					copy.Text = t.Text.Replace(fromDecimal, toDecimal);
				result[i] = copy;
			}
			return result;
		}

		#endregion
	}
}
