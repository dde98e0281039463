/*
 * Measures and draws the terms, operators, brackets and shapes of a math region on an IGraphics
 * target. PaintContext holds slot-indexed brushes and pens, a per-category font set rebuilt from
 * the session profile whenever NormalFont is assigned, and a ClipRectangle offset added to every
 * drawn coordinate. Graphics and NormalFont must both be set before any measure or draw call,
 * because the constructor fills in neither and most paths read OperatorFont or the category fonts.
 * DrawMemory carries one term's text, kind, origin and layout position, and the helpers repeat
 * their output at AltLoc when Duplicate is set. DrawInfo only bundles a size, a center and a
 * priority.
 */
using TalviMex.Drawing;
using TalviMex.Manager;
using TalviMex.Math;
using TalviMex.Math.Numeric;
using TalviMex.Math.Symbolic;
using System;
using System.Drawing;
using System.Linq;

namespace TalviMex.Controls
{
	public class PaintContext
	{
		/// <summary>
		/// Indices into the brush and pen arrays passed to the constructor; the duplicate copies
		/// drawn by the shape helpers always use TextSlot.
		/// </summary>
		public const int TextSlot = 0, SelectionSlot = 1, ErrorSlot = 2, CaretSlot = 3, HighlightSlot = 4, HandleSlot = 5, PlaceholderSlot = 6;

		/// <summary>
		/// Indexed by brushNo. DrawTerm and DrawOperator tolerate a null entry by falling back to
		/// the kind brush, but the Custom* helpers hand brush[brushNo] straight to Graphics.
		/// </summary>
		private readonly ColorBrush[] brush;

		private readonly ColorPen[] pen;

		/// <summary>
		/// Target of every measure and draw call; the constructor leaves it unset, so it must be
		/// assigned before use.
		/// </summary>
		public IGraphics Graphics
		{
			get;
			set;
		}

		/// <summary>
		/// The category fonts below are written only by the NormalFont setter and stay null until
		/// it runs.
		/// </summary>
		private TalviMex.Drawing.FontInfo DefaultFont;

		private TalviMex.Drawing.FontInfo DefaultIndexFont;

		private TalviMex.Drawing.FontInfo NumberFont;

		private TalviMex.Drawing.FontInfo StringFont;

		private TalviMex.Drawing.FontInfo AbsoluteFont;

		private TalviMex.Drawing.FontInfo UnitFont;

		private TalviMex.Drawing.FontInfo UnitIndexFont;

		private TalviMex.Drawing.FontInfo BuiltInFunctionFont;

		private TalviMex.Drawing.FontInfo BuiltInFunctionIndexFont;

		private TalviMex.Drawing.FontInfo UserDefinedFunctionFont;

		private TalviMex.Drawing.FontInfo UserDefinedFunctionIndexFont;

		private TalviMex.Drawing.FontInfo BuiltInVariableFont;

		private TalviMex.Drawing.FontInfo BuiltInVariableIndexFont;

		private TalviMex.Drawing.FontInfo UserDefinedVariableFont;

		private TalviMex.Drawing.FontInfo UserDefinedVariableIndexFont;

		/// <summary>
		/// Written by the NormalFont setter; its family and size also drive MeasureEquationString,
		/// CustomEquationDrawing and the CLI offsets.
		/// </summary>
		public TalviMex.Drawing.FontInfo OperatorFont;

		private readonly Store store;

		/// <summary>
		/// Shared by all instances; each constructor call ORs MeasureTrailingSpaces into its flags,
		/// so trailing spaces count in measured widths.
		/// </summary>
		private static readonly StringFormat stringFormat = StringFormat.GenericTypographic;

		/// <summary>
		/// Created by the first constructed instance and reused by all later ones, even if they
		/// carry a different profile.
		/// </summary>
		private static TalviMex.Drawing.FontInfo EllipsisFontStandard;

		private TalviMex.Drawing.FontInfo ellipsisFont;

		public RectangleF ClipRectangle
		{
			get;
		}

		public int CurFontClr
		{
			get;
			set;
		}

		public int CurLineClr
		{
			get;
			set;
		}

		public bool Parenthesis
		{
			get;
			set;
		}

		public bool SquareBrackets
		{
			get;
			set;
		}

		public PointF BracketPnt1
		{
			get;
			set;
		}

		public PointF BracketPnt2
		{
			get;
			set;
		}

		public Color TextColor
		{
			get;
			set;
		}

		/// <summary>
		/// Write-only; the NormalFont setter is its only caller here.
		/// </summary>
		public TalviMex.Drawing.FontInfo EllipsisFont
		{
			set
			{
				ellipsisFont = value;
			}
		}

		public SessionProfile SessionProfile
		{
			get;
			set;
		}

		public ContextVariables Variables
		{
			get;
			set;
		}

		/// <summary>
		/// The getter returns BuiltInFunctionFont rather than the assigned value. The setter takes
		/// only value.Size and asks each profile category to prepare its own font at that size.
		/// Example: profile FontSize 12 with a value of size 18 gives a bold ellipsis font of size
		/// 27 in the value's family, while size 12 reuses the shared standard ellipsis font.
		/// </summary>
		public TalviMex.Drawing.FontInfo NormalFont
		{
			get
			{
				return BuiltInFunctionFont;
			}
			set
			{
				if (value.Size == SessionProfile.Drawing.FontSize)
				{
					EllipsisFont = EllipsisFontStandard;
				}
				else
				{
					EllipsisFont = new TalviMex.Drawing.FontInfo(value.FontFamily, value.Size * 3f / 2f, TalviMex.Drawing.FontfaceStyle.Bold);
				}
				DefaultFont = SessionProfile.Drawing.DefaultTerm.PrepareFont(SessionProfile, value.Size);
				DefaultIndexFont = SessionProfile.Drawing.DefaultTermIndex.PrepareFont(SessionProfile, value.Size);
				NumberFont = SessionProfile.Drawing.Number.PrepareFont(SessionProfile, value.Size);
				StringFont = SessionProfile.Drawing.String.PrepareFont(SessionProfile, value.Size);
				AbsoluteFont = SessionProfile.Drawing.Absolute.PrepareFont(SessionProfile, value.Size);
				UnitFont = SessionProfile.Drawing.Unit.PrepareFont(SessionProfile, value.Size);
				UnitIndexFont = SessionProfile.Drawing.UnitIndex.PrepareFont(SessionProfile, value.Size);
				BuiltInFunctionFont = SessionProfile.Drawing.BuiltInFunction.PrepareFont(SessionProfile, value.Size);
				BuiltInFunctionIndexFont = SessionProfile.Drawing.BuiltInFunctionIndex.PrepareFont(SessionProfile, value.Size);
				UserDefinedFunctionFont = SessionProfile.Drawing.UserDefinedFunction.PrepareFont(SessionProfile, value.Size);
				UserDefinedFunctionIndexFont = SessionProfile.Drawing.UserDefinedFunctionIndex.PrepareFont(SessionProfile, value.Size);
				BuiltInVariableFont = SessionProfile.Drawing.BuiltInVariable.PrepareFont(SessionProfile, value.Size);
				BuiltInVariableIndexFont = SessionProfile.Drawing.BuiltInVariableIndex.PrepareFont(SessionProfile, value.Size);
				UserDefinedVariableFont = SessionProfile.Drawing.UserDefinedVariable.PrepareFont(SessionProfile, value.Size);
				UserDefinedVariableIndexFont = SessionProfile.Drawing.UserDefinedVariableIndex.PrepareFont(SessionProfile, value.Size);
				OperatorFont = SessionProfile.Drawing.Operator.PrepareFont(SessionProfile, value.Size);
			}
		}

		public bool ContainsFields
		{
			get;
			internal set;
		}

		/// <summary>
		/// Stores the collaborators only; Graphics and NormalFont must still be set before
		/// measuring or drawing.
		/// </summary>
		public PaintContext(SessionProfile sessionProfile, ColorBrush[] brush, ColorPen[] pen, Store store, ContextVariables variables, RectangleF clip)
		{
			this.brush = brush;
			this.pen = pen;
			SessionProfile = sessionProfile;
			Variables = variables;
			ContainsFields = false;
			this.store = store;
			ClipRectangle = clip;
			PaintContext.stringFormat.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
			if (PaintContext.EllipsisFontStandard == null)
			{
				// Sized at three halves of the profile font size, using the operator category
				// font.
				PaintContext.EllipsisFontStandard = SessionProfile.Drawing.Operator.PrepareFont(SessionProfile, (float)(SessionProfile.Drawing.FontSize * 3 / 2));
			}
		}

		/// <summary>
		/// Returns false with empty text and zero size for any operator outside the fixed set.
		/// Otherwise it picks the text to draw in OperatorFont: some operators map to themselves
		/// and others to a different character of that font. That text is measured as an Operator
		/// term at OperatorFont.Size, so NormalFont must have been set first.
		/// </summary>
		public bool GetSymbolByOperator(string oper, out string text, out SizeF size)
		{
			// This membership test lists the same operators as the switch cases below.
			if ((oper == "+" || oper == "-" || oper == "∓" || oper == "±" || oper == "$" || oper == "=" || oper == ":" || oper == "≡" || oper == "≠" || oper == "¤" || oper == "&" || oper == "|" || oper == "<" || oper == ">" || oper == "≤" || oper == "≥" || oper == "¬" || oper == "†" || oper == "*" || oper == "@" || oper == "!" || oper == "≈" || oper == "≉" || oper == "E" || oper == "D" || oper == "G" || oper == "F"))
			{
				switch (oper)
				{
				case "+":
					text = "+";
					break;
				case "-":
					text = "-";
					break;
				case "*":
					text = "*";
					break;
				case "±":
					text = "±";
					break;
				case "∓":
					text = "²";
					break;
				case "=":
					text = "=";
					break;
				case ":":
					text = "¹º";
					break;
				case "≠":
					text = "K";
					break;
				case "<":
					text = "<";
					break;
				case ">":
					text = ">";
					break;
				case "≤":
					text = "L";
					break;
				case "≥":
					text = "M";
					break;
				case "†":
					text = "'";
					break;
				case "&":
					text = "³";
					break;
				case "|":
					text = "´";
					break;
				case "¤":
					text = "µ";
					break;
				case "≡":
					text = "?";
					break;
				case "≈":
					text = "@";
					break;
				case "≉":
					text = "N";
					break;
				case "$":
					text = "J";
					break;
				case "¬":
					text = "¬";
					break;
				case "!":
					text = "!";
					break;
				case "E":
					text = "E";
					break;
				case "D":
					text = "D";
					break;
				case "G":
					text = "G";
					break;
				case "F":
					text = "F";
					break;
				default:
					text = string.Empty;
					size = new SizeF(OperatorFont.Size / 5f, OperatorFont.Size / 5f);
					return true;
				}
				// Measuring as TermType.Operator adds the wider operator padding on Mac and Unix.
				size = MeasureEquationString(text, OperatorFont.Size, TermType.Operator);
				return true;
			}
			text = string.Empty;
			size = Size.Empty;
			return false;
		}

		/// <summary>
		/// Checked in order: text name, absolute, unit, then functional by Origin, else number,
		/// then variable by Origin. A term whose Origin is still None falls back to DefaultFont,
		/// which is what happens when MeasureTerm ran without store review.
		/// </summary>
		private TalviMex.Drawing.FontInfo GetFont(DrawMemory mem)
		{
			if (MathRegion.IsTextName(mem.Text, 0))
			{
				return StringFont;
			}
			if (mem.IsAbsolute)
			{
				return AbsoluteFont;
			}
			if (mem.IsUnit)
			{
				return UnitFont;
			}
			if (mem.Type == TermType.Functional)
			{
				if (mem.Origin == TermOrigin.BuiltIn)
				{
					return BuiltInFunctionFont;
				}
				if (mem.Origin == TermOrigin.UserDefined)
				{
					return UserDefinedFunctionFont;
				}
				return DefaultFont;
			}
			else
			{
				if (MathMethods.IsNumber(SessionProfile, mem.Text))
				{
					return NumberFont;
				}
				if (mem.Origin == TermOrigin.BuiltIn)
				{
					return BuiltInVariableFont;
				}
				if (mem.Origin == TermOrigin.UserDefined)
				{
					return UserDefinedVariableFont;
				}
				return DefaultFont;
			}
		}

		/// <summary>
		/// Matches by reference, so only the exact instances built by the latest NormalFont
		/// assignment map to their index fonts. Any other font, such as NumberFont, StringFont or
		/// AbsoluteFont, is returned unchanged and serves as its own index font.
		/// </summary>
		private TalviMex.Drawing.FontInfo GetIndexFont(TalviMex.Drawing.FontInfo font)
		{
			if (object.ReferenceEquals(font, DefaultFont))
			{
				return DefaultIndexFont;
			}
			if (object.ReferenceEquals(font, BuiltInVariableFont))
			{
				return BuiltInVariableIndexFont;
			}
			if (object.ReferenceEquals(font, UserDefinedVariableFont))
			{
				return UserDefinedVariableIndexFont;
			}
			if (object.ReferenceEquals(font, UnitFont))
			{
				return UnitIndexFont;
			}
			if (object.ReferenceEquals(font, BuiltInFunctionFont))
			{
				return BuiltInFunctionIndexFont;
			}
			if (object.ReferenceEquals(font, UserDefinedFunctionFont))
			{
				return UserDefinedFunctionIndexFont;
			}
			return font;
		}

		public SizeF MeasureString(string text, TalviMex.Drawing.FontInfo font)
		{
			// A float.MaxValue layout width keeps the measured text on a single line.
			return Graphics.MeasureString(text, font, float.MaxValue, PaintContext.stringFormat);
		}

		public void DrawString(string text, TalviMex.Drawing.FontInfo font, ColorBrush brush, float x, float y)
		{
			// On CLI the text is lifted by a tenth of the operator font size; with OperatorFont
			// size 20, y drops by 2.
			if (SessionsManager.Current.Specifics.Platform == PlatformType.CLI)
			{
				y -= OperatorFont.Size / 10f;
			}
			Graphics.DrawString(text, font, brush, x, y, PaintContext.stringFormat);
		}

		public SizeF MeasureEquationString(string text, float size, TermType type)
		{
			return MeasureEquationString(text, size, TalviMex.Drawing.FontfaceStyle.Regular, type);
		}

		/// <summary>
		/// Measures with the operator font family at the given size and style, then pads per
		/// platform. Example at size 16: on Mac an operator gains 8 in width and 8 in height, while
		/// on Unix a non-operator gains 4 and 8. On Avalonia or CLI only functional terms grow, by
		/// 4 in width and about 10.67 in height; other platforms return the raw size.
		/// </summary>
		public SizeF MeasureEquationString(string text, float size, TalviMex.Drawing.FontfaceStyle style, TermType type)
		{
			SizeF result = MeasureString(text, new TalviMex.Drawing.FontInfo(OperatorFont.FontFamily, size, style));
			if (SessionsManager.Current.Specifics.Platform == PlatformType.Mac || SessionsManager.Current.Specifics.Platform == PlatformType.Unix)
			{
				if (type == TermType.Operator)
				{
					result.Width += size / 2f;
				}
				else if (SessionsManager.Current.Specifics.Platform == PlatformType.Unix)
				{
					result.Width += size / 4f;
				}
				else
				{
					result.Width += size / 4f;
				}
				result.Height += size / 2f;
			}
			else if (SessionsManager.Current.Specifics.Platform == PlatformType.Avalonia || SessionsManager.Current.Specifics.Platform == PlatformType.CLI)
			{
				if (type == TermType.Functional)
				{
					result.Width += size / 4f;
					result.Height += size * 2f / 3f;
				}
			}
			return result;
		}

		/// <summary>
		/// Convenience overload that discards the lastChar and center outputs.
		/// </summary>
		public SizeF MeasureTerm(DrawMemory mem, string text, bool reviewStore, int txtsDelimiter, ref bool containsFields)
		{
			float lastChar;
			float center;
			return MeasureTerm(mem, text, reviewStore, out lastChar, out center, txtsDelimiter, ref containsFields);
		}

		/// <summary>
		/// With reviewStore on, a store present, and an ordinary term (not "#", a text name,
		/// absolute or unit), this writes mem.Origin back into the memory so that later GetFont and
		/// DrawTerm calls see it. Origin becomes BuiltIn when store.IsDefined reports the term and
		/// store.Contains does not hold it, and UserDefined otherwise. Numbers keep their existing
		/// Origin.
		/// </summary>
		public SizeF MeasureTerm(DrawMemory mem, string text, bool reviewStore, out float lastChar, out float center, int txtsDelimiter, ref bool containsFields)
		{
			if (reviewStore && mem.Text != "#" && !MathRegion.IsTextName(mem.Text, 0) && !mem.IsAbsolute && !mem.IsUnit && store != null)
			{
				if (mem.Type == TermType.Functional)
				{
					Term primitive = mem.ToTerm();
					if (store.IsDefined(primitive, false, true, false) && !store.Contains(new IPrimitive[] { primitive }))
					{
						mem.Origin = TermOrigin.BuiltIn;
					}
					else
					{
						mem.Origin = TermOrigin.UserDefined;
					}
				}
				else if (!MathMethods.IsNumber(SessionProfile, text))
				{
					Term primitive = mem.ToTerm();
					if (store.IsDefined(primitive, false, true, false) && !store.Contains(new IPrimitive[] { primitive }))
					{
						mem.Origin = TermOrigin.BuiltIn;
					}
					else
					{
						mem.Origin = TermOrigin.None;
						// A name that fails the store test still counts as built-in when it
						// matches a profile special variable.
						foreach (SessionProfile.BuiltInVarInfo builtInVarInfo in SessionProfile.BuiltInSpecialVariables)
						{
							if (builtInVarInfo.Name == primitive.Text)
							{
								mem.Origin = TermOrigin.BuiltIn;
								break;
							}
						}
						// The origin is set to UserDefined when no special variable matched.
						if (mem.Origin == TermOrigin.None)
						{
							mem.Origin = TermOrigin.UserDefined;
						}
					}
				}
			}
			TalviMex.Drawing.FontInfo font = GetFont(mem);
			return MeasureTerm(font, text, txtsDelimiter, out lastChar, out center, ref containsFields);
		}

		/// <summary>
		/// txtsDelimiter is the position of a separator character that belongs to neither part.
		/// Example: for a four-character text with delimiter 2, characters 0–1 form the base and
		/// character 3 the index. A value of -1, or one at or past the end, yields a single part.
		/// DecodeText may set containsFields.
		/// </summary>
		private SizeF MeasureTerm(TalviMex.Drawing.FontInfo font, string text, int txtsDelimiter, out float lastChar, out float center, ref bool containsFields)
		{
			string[] parts;
			if (txtsDelimiter != -1 && txtsDelimiter < text.Length)
			{
				parts = new string[2]
				{
					TermsConverter.DecodeText(text.Substring(0, txtsDelimiter), Variables, ref containsFields),
					TermsConverter.DecodeText(text.Substring(txtsDelimiter + 1), Variables, ref containsFields)
				};
			}
			else
			{
				parts = new string[1]
				{
					TermsConverter.DecodeText(text, Variables, ref containsFields)
				};
			}
			string baseText = parts[0];
			SizeF result = MeasureString(baseText, font);
			// Padding: with font size 10, width grows by 2 and height by 1, plus 2 more in width
			// for italic fonts.
			result.Width += font.Size / 5f;
			result.Height += font.Size / 10f;
			if ((font.Style & TalviMex.Drawing.FontfaceStyle.Italic) == TalviMex.Drawing.FontfaceStyle.Italic)
			{
				result.Width += 2f;
			}
			float height = result.Height;
			// The center is half the padded base height and is taken before an index can raise the
			// height.
			center = height / 2f;
			if (parts.Length == 2)
			{
				TalviMex.Drawing.FontInfo indexFont = GetIndexFont(font);
				string indexText = parts[1];
				SizeF indexSize = MeasureString(indexText, indexFont);
				// Example: a base height of 15 with an index of height 10 in a size-8 font gives
				// max(15, 10 + 8 + 2) = 20. An empty index uses the index font's line height
				// instead.
				height = System.Math.Max(height, (string.IsNullOrEmpty(indexText) ? indexFont.Height : indexSize.Height) + indexFont.Size + 2f);
				if (baseText.Length > 0)
				{
					// lastChar is the width of the base's final character, measured in the index
					// font when an index exists, and 0 for an empty base.
					lastChar = MeasureString(baseText[baseText.Length - 1].ToString(), indexFont).Width;
				}
				else
				{
					lastChar = 0f;
				}
				return new SizeF(result.Width + indexSize.Width, height);
			}
			if (baseText.Length > 0)
			{
				lastChar = MeasureString(baseText[baseText.Length - 1].ToString(), font).Width;
			}
			else
			{
				lastChar = 0f;
			}
			return new SizeF(result.Width, height);
		}

		/// <summary>
		/// Font comes from GetFont, and the kind brush from the term category; every functional
		/// term takes the UserDefinedFunction brush whatever its Origin. The slot brush wins only
		/// when it is non-null and a custom brush was requested or TextColor differs from
		/// RegularText. mem.IndexStart serves as the base/index separator, and Duplicate repeats
		/// the drawing at AltLoc.
		/// </summary>
		public void DrawTerm(DrawMemory mem, string text, float x1, float y1, int brushNo, bool useCustomBrush)
		{
			TalviMex.Drawing.FontInfo font = GetFont(mem);
			ColorBrush kindBrush;
			ColorBrush brush = this.brush[brushNo];
			if (MathRegion.IsTextName(mem.Text, 0))
			{
				kindBrush = SessionProfile.Drawing.String.Brush;
			}
			else if (mem.IsAbsolute)
			{
				kindBrush = SessionProfile.Drawing.Absolute.Brush;
			}
			else if (mem.IsUnit)
			{
				kindBrush = SessionProfile.Drawing.Unit.Brush;
			}
			else if (mem.Type == TermType.Functional)
			{
				kindBrush = SessionProfile.Drawing.UserDefinedFunction.Brush;
			}
			else if (MathMethods.IsNumber(SessionProfile, text))
			{
				kindBrush = SessionProfile.Drawing.Number.Brush;
			}
			else
			{
				kindBrush = SessionProfile.Drawing.UserDefinedVariable.Brush;
			}
			if (!useCustomBrush && TextColor.ToArgb() != TalviMexColors.RegularText.ToArgb())
			{
				useCustomBrush = true;
			}
			if (brush == null || !useCustomBrush)
			{
				brush = kindBrush;
			}
			DrawTerm(text, mem.IndexStart, font, brush, mem.Location, x1, y1);
			if (mem.Duplicate)
			{
				DrawTerm(text, mem.IndexStart, font, brush, mem.AltLoc, x1, y1);
			}
		}

		/// <summary>
		/// Splits the text as MeasureTerm does, without tracking fields. The base is drawn at clip
		/// + location + offset. The index sits right after the base's unpadded width and one index
		/// font size lower: a base 12 wide at x 100 with a size-7 index font puts the index at x
		/// 112, 7 below the base.
		/// </summary>
		private void DrawTerm(string text, int txtsDelimiter, TalviMex.Drawing.FontInfo font, ColorBrush brush, PointF location, float x1, float y1)
		{
			string[] parts;
			if (txtsDelimiter != -1 && txtsDelimiter < text.Length)
			{
				parts = new string[2]
				{
					TermsConverter.DecodeText(text.Substring(0, txtsDelimiter), Variables),
					TermsConverter.DecodeText(text.Substring(txtsDelimiter + 1), Variables)
				};
			}
			else
			{
				parts = new string[1]
				{
					TermsConverter.DecodeText(text, Variables)
				};
			}
			string baseText = parts[0];
			float x2 = ClipRectangle.X + location.X + x1;
			float y2 = ClipRectangle.Y + location.Y + y1;
			// TermType.Number applies the non-operator platform offsets to every term piece,
			// including variables and functions.
			DrawString(baseText, font, font.Size, font.Style, brush, x2, y2, TermType.Number);
			if (parts.Length == 2)
			{
				TalviMex.Drawing.FontInfo indexFont = GetIndexFont(font);
				string indexText = parts[1];
				SizeF baseSize = MeasureString(baseText, font);
				float indexX = x2 + baseSize.Width;
				float indexY = y2 + indexFont.Size;
				DrawString(indexText, indexFont, indexFont.Size, indexFont.Style, brush, indexX, indexY, TermType.Number);
			}
		}

		/// <summary>
		/// Uses the same brush rule as DrawTerm but always in OperatorFont at regular style. The
		/// position comes from the memLocation argument, and nothing is drawn a second time.
		/// </summary>
		public void DrawOperator(string text, float x1, float y1, PointF memLocation, int brushNo, bool useCustomBrush)
		{
			ColorBrush operatorBrush = SessionProfile.Drawing.Operator.Brush;
			ColorBrush brush = this.brush[brushNo];
			if (!useCustomBrush && TextColor.ToArgb() != TalviMexColors.RegularText.ToArgb())
			{
				useCustomBrush = true;
			}
			if (brush == null || !useCustomBrush)
			{
				brush = operatorBrush;
			}
			DrawString(text, OperatorFont, OperatorFont.Size, TalviMex.Drawing.FontfaceStyle.Regular, brush, ClipRectangle.X + memLocation.X + x1, ClipRectangle.Y + memLocation.Y + y1, TermType.Operator);
		}

		/// <summary>
		/// Shifts the position in proportion to size. At size 20 a Mac operator moves x by 5 and y
		/// by about 5.71, and a Unix operator moves x by about 3.33 and y by 2. Non-operators on
		/// either move x by 2 and y by 0.8. On CLI an operator drops 12 and a Number drops 5, then
		/// the public DrawString lifts it again by OperatorFont.Size/10.
		/// </summary>
		private void DrawString(string text, TalviMex.Drawing.FontInfo font, float size, TalviMex.Drawing.FontfaceStyle style, ColorBrush br, float x, float y, TermType type)
		{
			if (SessionsManager.Current.Specifics.Platform == PlatformType.Mac || SessionsManager.Current.Specifics.Platform == PlatformType.Unix)
			{
				if (SessionsManager.Current.Specifics.Platform == PlatformType.Mac)
				{
					if (type == TermType.Operator)
					{
						x += size / 4f;
					}
					else
					{
						x += size / 10f;
					}
				}
				else if (SessionsManager.Current.Specifics.Platform == PlatformType.Unix)
				{
					if (type == TermType.Operator)
					{
						x += size / 6f;
					}
					else
					{
						x += size / 10f;
					}
				}
				if (type == TermType.Operator)
				{
					if (SessionsManager.Current.Specifics.Platform == PlatformType.Mac)
					{
						y += size / 3.5f;
					}
					else if (SessionsManager.Current.Specifics.Platform == PlatformType.Unix)
					{
						y += size / 10f;
					}
				}
				else
				{
					y += size / 25f;
				}
				// Italic Courier New and bold Times New Roman are raised one extra unit on Mac and
				// Unix.
				if ((font != null && (style & TalviMex.Drawing.FontfaceStyle.Italic) == TalviMex.Drawing.FontfaceStyle.Italic && font.FontFamily.Name.Equals("Courier New", StringComparison.InvariantCultureIgnoreCase)) || (font != null && (style & TalviMex.Drawing.FontfaceStyle.Bold) == TalviMex.Drawing.FontfaceStyle.Bold && font.FontFamily.Name.Equals("Times New Roman", StringComparison.InvariantCultureIgnoreCase)))
				{
					y -= 1f;
				}
			}
			else if (SessionsManager.Current.Specifics.Platform == PlatformType.CLI)
			{
				if (type == TermType.Operator)
				{
					y += size * 3f / 5f;
				}
				else if (type == TermType.Number)
				{
					y += size / 4f;
				}
			}
			DrawString(text, font, br, x, y);
		}

		public SizeF MeasureParenthesis(float height, string type)
		{
			// Width is a fixed 5 for every bracket type; the height is passed through.
			return new SizeF(5f, height);
		}

		public void DrawParenthesis(int brushNo, float x1, float y1, float height, string type, DrawMemory mem)
		{
			// The bracket starts one unit below the given top, and its height shrinks by 2.
			PointF pnt = new PointF(ClipRectangle.X + mem.Location.X + x1, ClipRectangle.Y + mem.Location.Y + y1 + 1f);
			height -= 2f;
			PointF[] points;
			switch (type)
			{
			// Any type not matched below, "(" included, is drawn as an opening round bracket.
			default:
				points = new PointF[6]
				{
					new PointF(pnt.X + 4f, pnt.Y + 1f),
					new PointF(pnt.X + 3f, pnt.Y + 2f),
					new PointF(pnt.X + 2f, pnt.Y + 5f),
					new PointF(pnt.X + 2f, pnt.Y + height - 6f),
					new PointF(pnt.X + 3f, pnt.Y + height - 3f),
					new PointF(pnt.X + 4f, pnt.Y + height - 2f)
				};
				break;
			// Closing brackets use negative x offsets, so they are drawn to the left of the given
			// x.
			case ")":
				points = new PointF[6]
				{
					new PointF(pnt.X - 5f, pnt.Y + 1f),
					new PointF(pnt.X - 4f, pnt.Y + 2f),
					new PointF(pnt.X - 3f, pnt.Y + 5f),
					new PointF(pnt.X - 3f, pnt.Y + height - 6f),
					new PointF(pnt.X - 4f, pnt.Y + height - 3f),
					new PointF(pnt.X - 5f, pnt.Y + height - 2f)
				};
				break;
			case "[":
				points = new PointF[4]
				{
					new PointF(pnt.X + 4f, pnt.Y + 1f),
					new PointF(pnt.X + 2f, pnt.Y + 1f),
					new PointF(pnt.X + 2f, pnt.Y + height - 2f),
					new PointF(pnt.X + 4f, pnt.Y + height - 2f)
				};
				break;
			case "]":
				points = new PointF[4]
				{
					new PointF(pnt.X - 5f, pnt.Y + height - 2f),
					new PointF(pnt.X - 3f, pnt.Y + height - 2f),
					new PointF(pnt.X - 3f, pnt.Y + 1f),
					new PointF(pnt.X - 5f, pnt.Y + 1f)
				};
				break;
			}
			// brushNo selects a pen here, not a brush.
			Graphics.DrawPolyline(pen[brushNo], points);
			if (mem.Duplicate)
			{
				// The duplicate copy translates the graphics by AltLoc minus Location and then
				// undoes it; unlike the Custom* shape helpers, it keeps the same pen slot.
				float dx = mem.AltLoc.X - mem.Location.X;
				float dy = mem.AltLoc.Y - mem.Location.Y;
				Graphics.Translate(dx, dy);
				Graphics.DrawPolyline(pen[brushNo], points);
				Graphics.Translate(-dx, -dy);
			}
		}

		/// <summary>
		/// Offsets depend on mem.Type: with OperatorFont size 20, a Number moves 2 left (and 15
		/// down on CLI), while a Functional term moves 2 right and 12 down (37 on CLI). The text
		/// uses the operator family at the given size and style. Both copies use brush[brushNo],
		/// and the public DrawString applies its own CLI lift as well.
		/// </summary>
		public void CustomEquationDrawing(string text, float fontSize, TalviMex.Drawing.FontfaceStyle style, int brushNo, float x1, float y1, DrawMemory mem)
		{
			if (mem.Type == TermType.Number)
			{
				x1 -= OperatorFont.Size / 10f;
				if (SessionsManager.Current.Specifics.Platform == PlatformType.CLI)
				{
					y1 += OperatorFont.Size * 3f / 4f;
				}
			}
			else if (mem.Type == TermType.Functional)
			{
				x1 += OperatorFont.Size / 10f;
				y1 += OperatorFont.Size / 2f + OperatorFont.Size / 10f;
				if (SessionsManager.Current.Specifics.Platform == PlatformType.CLI)
				{
					y1 += OperatorFont.Size * 5f / 4f;
				}
			}
			x1 += ClipRectangle.X;
			y1 += ClipRectangle.Y;
			DrawString(text, new TalviMex.Drawing.FontInfo(OperatorFont.FontFamily, fontSize, style), brush[brushNo], mem.Location.X + x1, mem.Location.Y + y1);
			if (mem.Duplicate)
			{
				DrawString(text, new TalviMex.Drawing.FontInfo(OperatorFont.FontFamily, fontSize, style), brush[brushNo], mem.AltLoc.X + x1, mem.AltLoc.Y + y1);
			}
		}

		public void CustomStringDrawing(string text, int brushNo, float x1, float y1, DrawMemory mem)
		{
			// NormalFont resolves to BuiltInFunctionFont here.
			DrawString(text, NormalFont, brush[brushNo], ClipRectangle.X + mem.Location.X + x1, ClipRectangle.Y + mem.Location.Y + y1);
			if (mem.Duplicate)
			{
				DrawString(text, NormalFont, brush[brushNo], ClipRectangle.X + mem.AltLoc.X + x1, ClipRectangle.Y + mem.AltLoc.Y + y1);
			}
		}

		/// <summary>
		/// x2 and y2 are the width and height, not a far corner.
		/// </summary>
		public void CustomFillRectangle(int brushNo, float x1, float y1, float x2, float y2, DrawMemory mem)
		{
			Graphics.FillRectangle(brush[brushNo], ClipRectangle.X + mem.Location.X + x1, ClipRectangle.Y + mem.Location.Y + y1, x2, y2);
			if (mem.Duplicate)
			{
				// The duplicate copy always uses the text slot rather than brushNo. The same holds
				// for the other shape helpers below.
				Graphics.FillRectangle(brush[TextSlot], ClipRectangle.X + mem.AltLoc.X + x1, ClipRectangle.Y + mem.AltLoc.Y + y1, x2, y2);
			}
		}

		public void CustomFillEllipse(int brushNo, float x1, float y1, float x2, float y2, DrawMemory mem)
		{
			Graphics.FillEllipse(brush[brushNo], ClipRectangle.X + mem.Location.X + x1, ClipRectangle.Y + mem.Location.Y + y1, x2, y2);
			if (mem.Duplicate)
			{
				Graphics.FillEllipse(brush[TextSlot], ClipRectangle.X + mem.AltLoc.X + x1, ClipRectangle.Y + mem.AltLoc.Y + y1, x2, y2);
			}
		}

		public void CustomDrawRectangle(int penNo, float x1, float y1, float x2, float y2, DrawMemory mem)
		{
			Graphics.DrawRectangle(pen[penNo], ClipRectangle.X + mem.Location.X + x1, ClipRectangle.Y + mem.Location.Y + y1, x2, y2);
			if (mem.Duplicate)
			{
				Graphics.DrawRectangle(pen[TextSlot], ClipRectangle.X + mem.AltLoc.X + x1, ClipRectangle.Y + mem.AltLoc.Y + y1, x2, y2);
			}
		}

		/// <summary>
		/// Here x2 and y2 are end coordinates relative to mem.Location, unlike the rectangle and
		/// ellipse helpers where they are sizes.
		/// </summary>
		public void CustomLineDrawing(int penNo, float x1, float y1, float x2, float y2, DrawMemory mem)
		{
			CustomLineDrawing(pen[penNo], mem.Location.X + x1, mem.Location.Y + y1, mem.Location.X + x2, mem.Location.Y + y2);
			if (mem.Duplicate)
			{
				CustomLineDrawing(pen[TextSlot], mem.AltLoc.X + x1, mem.AltLoc.Y + y1, mem.AltLoc.X + x2, mem.AltLoc.Y + y2);
			}
		}

		public void CustomPolyLineDrawing(int penNo, PointF[] pnts, DrawMemory mem)
		{
			CustomPolyLineDrawing(pen[penNo], pnts, mem.Location.X, mem.Location.Y);
			if (mem.Duplicate)
			{
				CustomPolyLineDrawing(pen[TextSlot], pnts, mem.AltLoc.X, mem.AltLoc.Y);
			}
		}

		/// <summary>
		/// The points stay relative to the term; the translation is reversed right after drawing so
		/// that later calls are not shifted.
		/// </summary>
		private void CustomPolyLineDrawing(TalviMex.Drawing.ColorPen pen, PointF[] pnts, float deltaX, float deltaY)
		{
			deltaX += ClipRectangle.X;
			deltaY += ClipRectangle.Y;
			Graphics.Translate(deltaX, deltaY);
			Graphics.DrawPolyline(pen, pnts);
			Graphics.Translate(-deltaX, -deltaY);
		}

		private void CustomLineDrawing(TalviMex.Drawing.ColorPen pen, float x1, float y1, float x2, float y2)
		{
			// ClipRectangle is added to both end points.
			Graphics.DrawLine(pen, ClipRectangle.X + x1, ClipRectangle.Y + y1, ClipRectangle.X + x2, ClipRectangle.Y + y2);
		}
	}
	/// <summary>
	/// Layout record for one term. The unit or absolute prefix is stripped from Text, and Origin
	/// stays None until MeasureTerm reviews the store.
	/// </summary>
	public class DrawMemory : IPrimitive
	{
		public TermOrigin Origin;

		/// <summary>
		/// Added to ClipRectangle and the caller's offsets by every drawing helper.
		/// </summary>
		public PointF Location;

		public SizeF Size;

		public float Center;

		public float BaseLine;

		/// <summary>
		/// ArgsCount and ToTerm treat a null array as zero arguments.
		/// </summary>
		public int[] Args;

		/// <summary>
		/// Second drawing position, used only while Duplicate is true.
		/// </summary>
		public PointF AltLoc;

		public bool Duplicate;

		public bool IsUnit;

		public bool IsAbsolute;

		public bool IsCommonFunction;

		public int HiddenRows;

		public int HiddenCols;

		public bool IsHidden;

		public RectangleF FunctionTextBounds;

		public bool IsActiveDebug;

		public bool IsDebug;

		/// <summary>
		/// Position of the base/index separator in the term text; -1 means no index. DrawTerm
		/// passes it as txtsDelimiter.
		/// </summary>
		internal int IndexStart;

		private float? centerRight;

		public string Text
		{
			get;
			set;
		}

		public TermType Type
		{
			get;
			set;
		}

		public bool BreakIndex
		{
			get;
			set;
		}

		public float? CenterRight
		{
			set
			{
				centerRight = value;
			}
		}

		public IPluginRegionDrawing Plugin
		{
			get;
			set;
		}

		/// <summary>
		/// Returns 0 for null Args.
		/// </summary>
		public int ArgsCount
		{
			get
			{
				if (Args == null)
				{
					return 0;
				}
				return Args.Length;
			}
		}

		/// <summary>
		/// Drops the first character of unit and absolute names; if nothing is left, Text becomes
		/// "#", which MeasureTerm skips during store review.
		/// </summary>
		public DrawMemory(string text, TermType type)
		{
			IsUnit = MathRegion.IsUnitName(text);
			IsAbsolute = MathRegion.IsAbsoluteName(text);
			Text = (IsUnit || IsAbsolute) ? text.Substring(1) : text;
			if (Text.Length == 0)
			{
				Text = "#";
			}
			Type = type;
			Origin = TermOrigin.None;
			IndexStart = -1;
		}

		/// <summary>
		/// BaseLine starts equal to center, and the duplicate and hidden flags start cleared.
		/// </summary>
		public DrawMemory(string text, TermType type, PointF location, SizeF size, int[] args, float center)
		{
			IsUnit = MathRegion.IsUnitName(text);
			IsAbsolute = MathRegion.IsAbsoluteName(text);
			Text = (IsUnit || IsAbsolute) ? text.Substring(1) : text;
			if (Text.Length == 0)
			{
				Text = "#";
			}
			Type = type;
			Location = location;
			Size = size;
			Args = args;
			Center = center;
			BaseLine = center;
			Duplicate = false;
			AltLoc = PointF.Empty;
			IsCommonFunction = false;
			IsHidden = false;
			FunctionTextBounds = Rectangle.Empty;
			Origin = TermOrigin.None;
			IndexStart = -1;
		}

		public Term ToTerm()
		{
			// The term's arity is the length of Args, or 0 when Args is null.
			return new Term(Text, Type, (Args == null) ? 0 : Args.Length);
		}

		public override string ToString()
		{
			return ToTerm().ToString();
		}
	}
	/// <summary>
	/// Plain holder of a size, a center and a priority, with no logic of its own.
	/// </summary>
	public class DrawInfo
	{
		public SizeF Size
		{
			get;
			set;
		}

		public float Center
		{
			get;
			set;
		}

		public int Priority
		{
			get;
			set;
		}

		public DrawInfo(SizeF size, float center, int priority)
		{
			Size = size;
			Center = center;
			Priority = priority;
		}
	}
}
