// Stand-in for the host program's API: the worksheet region base classes, the region interfaces
// and the event and search types they use.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using TalviMex.Drawing;
using Graphics = TalviMex.Drawing.Graphics;

namespace TalviMex.Manager
{
	/// <summary>Base of every worksheet region. Constructors call nothing a subclass overrides.</summary>
	public class RegionBase
	{
		private bool focused;
		private FontInfo font;

		public RegionBase(SessionProfile sessionProfile) {
			SessionProfile = sessionProfile;
			FontHeight = sessionProfile.Drawing.FontSize;
			TextColor = TalviMexColors.RegularText;
			BackColor = Color.Transparent;
		}
		public RegionBase(RegionBase source) {
			SessionProfile = source.SessionProfile;
			FontHeight = source.FontHeight;
			TextColor = source.TextColor;
			BackColor = source.BackColor;
			Border = source.Border;
			Size = source.Size;
		}

		public SessionProfile SessionProfile { get; private set; }
		/// <summary>Font size of the region, by default the profile's.</summary>
		public float FontHeight { get; set; }
		/// <summary>The region's normal font, at FontHeight.</summary>
		public FontInfo Font {
			get {
				if (font == null || font.Size != FontHeight) font = new FontInfo(new FontFamilyInfo("DejaVu Sans"), FontHeight, FontfaceStyle.Regular);
				return font;
			}
		}
		public Color TextColor { get; set; }
		public Color BackColor { get; set; }
		public bool Border { get; set; }
		public virtual bool Focused { get { return focused; } set { focused = value; } }
		public Size Size { get; set; }
		public bool ContainsFields { get; set; }
		/// <summary>No description region is ever attached here.</summary>
		public RegionBase Description { get { return null; } }
		/// <summary>The worksheet (or other container) holding the region.</summary>
		public object Parent { get; set; }
		/// <summary>True once a worksheet has taken the region.</summary>
		public bool IsActivated { get; internal set; }
		/// <summary>Undo list, oldest first.</summary>
		public List<HistoryStepBase> HistorySteps { get; } = new List<HistoryStepBase>();

		public virtual float MiddleLine { get { return Size.Height / 2f; } }
		public virtual Rectangle CurrentCursorLocation { get { return Rectangle.Empty; } }

		/// <summary>Nothing to repaint: the stand-in has no screen.</summary>
		public void Invalidate() { }
		/// <summary>The stand-in worksheet has no layout of its own to redo.</summary>
		public void Resize() { Invalidate(); }

		/// <summary>Lays the region out and paints it on a bitmap of its size; exceptions pass through.</summary>
		public Bitmap DrawToBitmap() {
			using (IGraphics measure = Graphics.Specifics.GraphicsFromBitmap(Graphics.Specifics.CreateBitmap(1, 1)))
				PrePainter(measure);
			Bitmap bitmap = Graphics.Specifics.CreateBitmap(Size.Width, Size.Height);
			using (IGraphics g = Graphics.Specifics.GraphicsFromBitmap(bitmap))
				OnPaint(new PaintEventOptions(g, new RectangleF(0, 0, bitmap.Width, bitmap.Height)));
			return bitmap;
		}

		/// <summary>Adds GetHistoryStep() to the undo list unless it equals the last step.</summary>
		public void CreateHistoryStep(string tag) {
			HistoryStepBase step = GetHistoryStep();
			if (step == null) return;
			if (HistorySteps.Count > 0 && HistorySteps[HistorySteps.Count - 1].Equals(step)) return;
			HistorySteps.Add(step);
		}

		public virtual void OnMouseDown(MouseEventOptions e) { }
		public virtual void OnMouseUp(MouseEventOptions e) { }
		public virtual void OnMouseMove(MouseEventOptions e) { }
		public virtual void OnSelectionUpdate(MouseEventOptions e1, MouseEventOptions e2) { }
		/// <summary>Paints the background and the border.</summary>
		public virtual void OnPaint(PaintEventOptions e) {
			RectangleF r = e.ClipRectangle;
			if (BackColor.A != 0) e.Graphics.FillRectangle(new ColorBrush(BackColor), r.X, r.Y, Size.Width, Size.Height);
			if (Border) e.Graphics.DrawRectangle(new ColorPen(TextColor, 1f), r.X, r.Y, Size.Width - 1, Size.Height - 1);
		}
		public virtual void PrePainter() { }
		public virtual void PrePainter(IGraphics g) { PrePainter(); }
		public virtual void ToXml(StorageWriter storage, FileParsingContext parsingContext) { }
		public virtual void FromXml(StorageReader storage, FileParsingContext parsingContext) { }
		public virtual bool Copy(IClipboardManager clipboard) { return false; }
		public virtual bool Paste(IClipboardManager clipboard) { return false; }
		public virtual RegionSelectionStatus GetSelectionStatus() { return RegionSelectionStatus.None; }
		public virtual bool IsEmpty() { return false; }
		public virtual void OnCommandSend(string value) { }
		public virtual HistoryStepBase GetHistoryStep() { return null; }
		public virtual RegionBase Clone() { return new RegionBase(this); }
	}

	/// <summary>A region that takes part in the worksheet's evaluation pass.</summary>
	public partial class RegionEvaluable : RegionBase
	{
		private Term[] terms = new Term[] { new Term("#", TermType.String, 0) };
		private string errorText = string.Empty;

		public RegionEvaluable(SessionProfile sessionProfile) : base(sessionProfile) { }
		public RegionEvaluable(RegionEvaluable source) : base(source) {
			Optimization = source.Optimization;
			IgnoreUnits = source.IgnoreUnits;
			InDate = source.InDate;
			errorText = source.errorText;
			ErrorTerm = source.ErrorTerm;
		}

		public virtual Term[] Terms { get { return terms; } set { terms = value; } }
		public virtual int[] CurrentTermIndexes { get; set; } = new int[] { 0, 0 };
		public virtual int[] SelectedTermsIndexes { get; set; } = new int[] { -1, -1 };
		public virtual string ErrorText { get { return errorText; } set { errorText = value; } }
		/// <summary>Index of the term shown as the error, -1 for none.</summary>
		public int ErrorTerm { get; set; } = -1;
		public bool IgnoreUnits { get; set; }
		public OptimizationType Optimization { get; set; } = OptimizationType.Numeric;
		public bool Evaluable { get; } = true;
		public bool InDate { get; set; }
		public bool IsIntegratedRegion { get { return false; } }
		public ContextVariables CurrentMetaContext { get { return null; } }
		/// <summary>The units handed to the last RequestEntryInfo (the host's units dialog).</summary>
		public Term[] LastEntryInfoRequest { get; private set; }

		/// <summary>Asks the worksheet holding the region for an evaluation pass.</summary>
		public void RequestEvaluation(bool userRequest) {
			Worksheet worksheet = Parent as Worksheet;
			if (worksheet != null) worksheet.Evaluate();
		}
		/// <summary>Stands for opening the host's units dialog with these units; always taken.</summary>
		public bool RequestEntryInfo(Term[] units) {
			LastEntryInfoRequest = units;
			return true;
		}
		/// <summary>The stand-in has no completion list to show.</summary>
		public void ShowAvailableTermsList() { }

		public virtual void ShowError(Exception e, IPrimitive value) { ErrorText = e.Message; }
		public virtual void OnCommandSend(Term[] value) { }
		public virtual bool CheckEvaluability() { return Evaluable && !IsEmpty(); }
		public virtual void OnEvaluation(Store store) { }
		public override bool IsEmpty() { Term[] t = Terms; return t == null || t.Length == 0; }
		public override HistoryStepBase GetHistoryStep() { return new HistoryStepEvaluable(this); }
		public override RegionBase Clone() { return new RegionEvaluable(this); }

		/// <summary>Saves the optimization and the formula, one "term" child element per term.</summary>
		public override void ToXml(StorageWriter storage, FileParsingContext parsingContext) {
			base.ToXml(storage, parsingContext);
			storage.Properties.SetString("optimization", Optimization.ToString());
			XmlElement element = storage.Element;
			foreach (XmlNode old in new List<XmlNode>(ChildTerms(element))) element.RemoveChild(old);
			Term[] t = Terms;
			if (t == null) return;
			foreach (Term term in t) {
				XmlElement child = element.OwnerDocument.CreateElement("term");
				child.SetAttribute("text", term.Text);
				child.SetAttribute("type", ((int)term.Type).ToString());
				child.SetAttribute("args", term.ArgsCount.ToString());
				element.AppendChild(child);
			}
		}
		public override void FromXml(StorageReader storage, FileParsingContext parsingContext) {
			base.FromXml(storage, parsingContext);
			OptimizationType optimization;
			if (Enum.TryParse(storage.Properties.GetString("optimization"), out optimization)) Optimization = optimization;
			var list = new List<Term>();
			foreach (XmlElement child in ChildTerms(storage.Element))
				list.Add(new Term(child.GetAttribute("text"), (TermType)int.Parse(child.GetAttribute("type")), int.Parse(child.GetAttribute("args"))));
			if (list.Count > 0) Terms = list.ToArray();
		}

		private static IEnumerable<XmlElement> ChildTerms(XmlElement element) {
			foreach (XmlNode node in element.ChildNodes)
				if (node is XmlElement && node.Name == "term") yield return (XmlElement)node;
		}
	}

	/// <summary>Minimal text region, registered for the tag "text".</summary>
	public class TextRegion : RegionBase
	{
		public TextRegion(SessionProfile sessionProfile) : base(sessionProfile) { }
		public TextRegion(TextRegion source) : base(source) { }
		public override RegionBase Clone() { return new TextRegion(this); }
	}

	public interface IRegionWithMath { }

	public interface IRegionWithEditableText
	{
		string SerializedValue { get; }
		bool TryGetPreviousChar(out char letter);
		bool SetPreviousChar(char letter);
	}

	public interface IRegionWithInputData
	{
		bool InputDataVisibility { get; set; }
	}

	public interface IRegionWithExtendedSearch
	{
		bool TrySearch(string value, MatchingOptions options, out List<ExtendedSearchEntry> entries);
	}

	public class MatchingOptions
	{
		public bool MatchCase { get; set; }
		public bool WholeWord { get; set; }
	}

	/// <summary>One search hit: the term index and the text found there.</summary>
	public class ExtendedSearchEntry
	{
		public ExtendedSearchEntry(int termIndex, string text) { TermIndex = termIndex; Text = text; }
		public int TermIndex { get; private set; }
		public string Text { get; private set; }
	}

	public enum RegionSelectionStatus { None, ConstantSelect, NumberSelect, ExpressionSelect }

	public class MouseEventOptions
	{
		public enum ButtonsType { None, Left, Right, Middle }

		public MouseEventOptions(float x, float y, ButtonsType button) { X = x; Y = y; Button = button; }
		public float X { get; private set; }
		public float Y { get; private set; }
		public ButtonsType Button { get; private set; }
	}

	public class PaintEventOptions
	{
		public PaintEventOptions(IGraphics graphics, RectangleF clipRectangle) { Graphics = graphics; ClipRectangle = clipRectangle; }
		public IGraphics Graphics { get; private set; }
		public RectangleF ClipRectangle { get; private set; }
	}
}
