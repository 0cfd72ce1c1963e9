/*
 * Implements a WPF text editor that mixes plain text with embedded formula visuals. The whole
 * content is kept as one string, in which each formula owns a single placeholder character at its
 * block's Location. Edits go through addTextToLines and RemoveText, which rewrite that string and
 * shift formula locations and link ranges; UpdateContentRender then rebuilds the GlyphFormulaText
 * layout, whose lines and TextPlace drive every caret, hit-test and selection calculation.
 * Keyboard, mouse and IME input goes to ActiveFormula while one is set and is handled as text
 * otherwise, and formulas report back through the events wired in AddFormulaAtom. Most edits run
 * inside RunAndRegisterUndoAction, which stores full EditorContentInfo snapshots before and after
 * each edit so that undo and redo restore the whole state.
 */
using Business.BusinessModel;
using Business.Enum;
using FormulaCommons;
using FormulaTextEditor.Controls;
using FormulaTextEditor.Data;
using FormulaTextEditor.Drawer;
using FormulaTextEditor.Drawer.TextLayout;
using Infrastucture;
using MindMath.Controls;
using MindMath.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace FormulaTextEditor.Visuals
{
    /// <summary>
    /// Owns three child visuals inside a VisualHost: SelectionVisual for highlight rectangles,
    /// TextVisual for glyphs and the Formula visuals parented to it, and the caret. Character
    /// positions are indexes into m_originalText, while screen positions are absolute points that
    /// GetRelativePoint and GetAbsolutePoint convert using contentOffset. A text drawer must be
    /// supplied, and DisplayContent or UpdateContentRender must have built the layout, before
    /// rendering, hit-testing or caret movement, since those read _formulaText, _lines and
    /// _EditPlace.
    /// </summary>
    public class VisualTextEditor : EditorInnerVisual
    {
        #region delegate event

        public delegate void BoolArgDeleWork(bool boolean);

        public delegate void NoArgsDeleWork();

        public delegate void StringArgDeleWork(string text);

        /// <summary>
        /// Handler type for association requests. A handler may return a LatexInfo suggestion,
        /// which GetFractionLatexWhileAutoInsert reads back, or null.
        /// </summary>
        public delegate LatexInfo TextInfoArgDeleWork(AssociateTextInfo text);

        public delegate void DeleWork();

        /// <summary>
        /// Handler type for forwarding a key to the association form; returning true means the key
        /// was consumed and the editor must not act on it.
        /// </summary>
        public delegate bool SendEventHandle(KeyEventArgs e);

        /// <summary>
        /// Raised with a message for the host to show, both for errors forwarded from formulas and
        /// for failed link operations in this class.
        /// </summary>
        public event StringArgDeleWork ShowErrorMessage;

        /// <summary>
        /// Raised by every ChangeActiveFormula call, with true while a formula holds input and
        /// false once input has returned to plain text.
        /// </summary>
        public event BoolArgDeleWork FormulaEditingStateChanged;

        /// <summary>
        /// Raised by ChangeFormulaMode only after the global formula mode has actually changed.
        /// </summary>
        public event NoArgsDeleWork FormulaModeChanged;

        /// <summary>
        /// Raised with the text before the caret so the host can offer suggestions; a null argument
        /// tells the host to close them. Only the fraction path reads the returned LatexInfo.
        /// </summary>
        public event TextInfoArgDeleWork OnAssociate;

        /// <summary>
        /// Raised with each key before the editor's shortcuts run; a true result makes OnKeyDown
        /// mark the key handled and stop.
        /// </summary>
        public event SendEventHandle AssociateFormProgressEvent;

        /// <summary>
        /// Raised at the end of UpdateContentRender, after the layout, Size and caret place have
        /// been rebuilt.
        /// </summary>
        public event DeleWork ContentChanged;

        /// <summary>
        /// Raised by SetEditPoint whenever the caret is placed while IsEdting is true.
        /// </summary>
        public event DeleWork CaretPositionChanged;

        /// <summary>
        /// Raised when plain Enter is pressed in text mode in an ordinary node, and when a formula
        /// asks to leave the editor.
        /// </summary>
        public event NoArgsDeleWork EndEditing;
        #endregion delegate event

        /// <summary>
        /// Tells UpdateFormulaIndex whether a range was removed or inserted. This decides whether
        /// formulas inside the range are deleted and in which direction later formulas shift.
        /// </summary>
        private enum OperateType
        {
            Delete = 0,
            Input = 1,
        }

        /// <summary>
        /// When false, autoInsertFormula never converts typed characters into formulas, whatever
        /// the global formula mode is.
        /// </summary>
        public bool FormulaProgressEnable = true;
        /// <summary>
        /// Default highlight brush. It is used for text highlight rectangles, and AddFormulaAtom
        /// copies it to each new formula's SelectedBackground, so assigning SelectionColor later
        /// only affects text highlights and formulas added after that.
        /// </summary>
        private Brush m_selectionColor = new SolidColorBrush(Color.FromArgb(255, 71, 152, 247));

        public Brush SelectionColor
        {
            get { return m_selectionColor; }
            set { m_selectionColor = value; }
        }

        private HwndSource source;
        /// <summary>
        /// Reference element for mouse coordinates and TranslatePoint; the mouse-down and
        /// mouse-move handlers return early while it is null.
        /// </summary>
        public IKeyboardOwner Container;
        public Window sourceWindow;
        /// <summary>
        /// Receives the glyph drawing from Render and is the visual parent of every Formula, so the
        /// hit tests in the click callbacks can return a Formula directly.
        /// </summary>
        public EditorInnerVisual TextVisual;

        /// <summary>
        /// Holds only the highlight rectangles drawn by RenderSelection. Keeping them separate from
        /// TextVisual lets the selection be redrawn without rebuilding the text layout.
        /// </summary>
        public EditorInnerVisual SelectionVisual;
        public VisualCaret Caret;

        /// <summary>
        /// Lower bound for the measured content size. It is zero until FontSize is assigned, after
        /// which it is two units wide and 1.25 font sizes high.
        /// </summary>
        private Size m_minSize;
        public TextAlignment Alignment;

        /// <summary>
        /// The formula currently receiving keyboard, mouse and IME input; null means input edits
        /// the plain text. Several methods set it to null before deactivating a formula so that
        /// verifyFormulaValiable is allowed to delete that formula.
        /// </summary>
        public Formula ActiveFormula;
        /// <summary>
        /// Measures and draws the formula text. It must be set through the internal constructor,
        /// LoadContent or SetTextDrawer before DisplayContent, UpdateContentRender or Render run.
        /// </summary>
        private GlyphRunTextDrawer _textDrawer;
        /// <summary>
        /// The full content as one string. Each formula occupies exactly one placeholder character
        /// at its block's Location; insertFormula creates that character by inserting a space.
        /// </summary>
        private string m_originalText;

        /// <summary>
        /// Lines of the current layout, reassigned after every layout and render pass. Caret
        /// movement indexes into it by _EditPlace.LineNum.
        /// </summary>
        private List<GlyphRunLine> _lines;
        /// <summary>
        /// Wrap width passed to MeasureSize. Only DisplayContent assigns it, so UpdateContentRender
        /// keeps wrapping at the last width given there.
        /// </summary>
        private int MaxWidth;
        /// <summary>
        /// Latest IME composition text, or the latest typed text; OnIMEEndComposition commits
        /// whatever it holds when a composition ends.
        /// </summary>
        private string imeInputText;

        /// <summary>
        /// Top-left of the editor within its container; RenderInContext computes contentOffset from
        /// it and from Margin.
        /// </summary>
        public Point Location;
        public Size Size;
        public bool ShouldDrawShadow;

        /// <summary>
        /// Corner radius of the background rectangle, and also the thickness of the shadow border
        /// drawn when ShouldDrawShadow is set.
        /// </summary>
        public double BorderRadius = 5;
        private double _fontSize = 16;

        private double m_scaleX = 1;
        private double m_scaleY = 1;

        /// <summary>
        /// Setting the font size resizes the minimum content box and the caret, then rescales every
        /// existing formula. With a value of 16 the minimum height and the caret size both become
        /// 20.
        /// </summary>
        public double FontSize
        {
            get { return _fontSize; }
            set
            {
                _fontSize = value;
                m_minSize = new Size(2, _fontSize * 1.25);
                // The cast truncates: a font size of 14.5 gives 18.125 and a caret of 18.
                CaretSize = (int)(_fontSize * 1.25);
                SetCaretHeight(CaretSize);
                // Dispatcher.Invoke runs the loop synchronously on the dispatcher thread, so
                // formula visuals are only touched from that thread even when the setter is called
                // from another one.
                Dispatcher.Invoke(() =>
                 {
                     if (Formulas?.Count > 0)
                     {
                         foreach (var item in Formulas)
                         {
                             item.Formula.Scale = value;
                         }
                     }
                 });
            }
        }

        /// <summary>
        /// Caret height used in text mode; SetCaretHeight replaces it with the formula's own caret
        /// height while a formula is active.
        /// </summary>
        public int CaretSize { get; set; } = 20;

        /// <summary>
        /// Selects how Enter behaves in OnKeyDown: Label nodes ignore Enter, Root nodes only break
        /// lines inside formulas, and other nodes end editing on a plain Enter in text.
        /// </summary>
        public MMNodeType AssociateNodeType { get; set; }

        private bool _isEdting;

        public Brush Foregournd { get; set; }
        public Brush Background { get; set; }

        /// <summary>
        /// All formula blocks in the text. Each block's Location is the index of its placeholder
        /// character and must be kept in step with m_originalText, which UpdateFormulaIndex does on
        /// every insertion and removal.
        /// </summary>
        public List<FormulaBlock> Formulas;
        /// <summary>
        /// Formula blocks that fall inside the current text selection; they are copied, stored in
        /// snapshots and painted with the selection.
        /// </summary>
        private List<FormulaBlock> _SelectedFormulas = new List<FormulaBlock>();

        /// <summary>
        /// Hyperlink ranges over m_originalText. The list may be null; methods that add links
        /// create it on demand, and insertions and removals shift, grow or trim its ranges.
        /// </summary>
        public List<LinkInfo> LinkInfos;
        private VisualHost _visualHost;
        public bool IMEActived;
        /// <summary>
        /// Caret location recorded when an IME composition starts; -1 means none. While it is set,
        /// UpdateContentRender lays out at this location, so the composition preview stays
        /// anchored.
        /// </summary>
        private int m_insertLocationBeforeIME = -1;

        /// <summary>
        /// Caret as a line number plus an index within that line of the current layout. Each layout
        /// pass replaces it, so a reference held across UpdateContentRender points into an old
        /// layout.
        /// </summary>
        private TextPlace _EditPlace;

        /// <summary>
        /// Line of the drag anchor, which GetSelectDirection compares with the pointer's current
        /// line.
        /// </summary>
        private int moveStartLineNum;
        /// <summary>
        /// True from the first IME composition update until OnIMEEndComposition. It makes later
        /// updates reuse the first anchor and snapshot instead of taking new ones.
        /// </summary>
        private bool IMEStart;
        /// <summary>
        /// Snapshot taken before an IME composition changes anything. OnIMEEndComposition passes it
        /// as the undo origin, so the whole composition undoes as one step.
        /// </summary>
        private EditorContentInfo m_currentEditorInfo;
        /// <summary>
        /// Latest formula that GetAssosiateText found in the text window before the caret.
        /// InsertFormulaWithUndo uses it to keep that formula's placeholder out of the text it
        /// deletes.
        /// </summary>
        private FormulaBlock m_lastAssociateFormula;

        /// <summary>
        /// Setting false always deactivates the active formula, even when the value did not change;
        /// OnEdtingChanged only runs on an actual change.
        /// </summary>
        public bool IsEdting
        {
            get { return _isEdting; }
            set
            {
                if (_isEdting != value)
                {
                    _isEdting = value;
                    OnEdtingChanged();
                }
                if (!IsEdting)
                {
                    if (null != ActiveFormula)
                    {
                        ChangeActiveFormula(null);
                    }
                }
            }
        }

        /// <summary>
        /// Padding on every side of the measured text; DisplayContent and UpdateContentRender add
        /// twice each component to the size they report.
        /// </summary>
        public Point Margin { get; set; }

        /// <summary>
        /// Selected character range in m_originalText; a formula inside it counts as its single
        /// placeholder character.
        /// </summary>
        private Range _SelectedRange;

        public Range SelectRange
        {
            get { return _SelectedRange; }
        }

        /// <summary>
        /// Text highlight rectangles from the layout, relative to contentOffset.
        /// GetSelectionEditPosition uses the first and last of them to decide where the caret goes.
        /// </summary>
        private List<Rect> _SelectionRects;
        /// <summary>
        /// Absolute position of the text origin, recalculated by RenderInContext from Location,
        /// Margin and Alignment; hit tests and caret placement use the value from the last render.
        /// </summary>
        private Point contentOffset;

        /// <summary>
        /// Absolute caret position; setting it moves the caret visual directly and does not change
        /// _EditPlace.
        /// </summary>
        public Point EditPosition
        {
            get { return Caret.Position; }
            set { Caret.Position = value; }
        }

        /// <summary>
        /// Anchor of a shift or drag selection in absolute coordinates. (-1, -1) means no anchor,
        /// so the next Shift key or drag records a new one.
        /// </summary>
        private Point MoveStartPoint
        {
            get { return _moveStartPoint; }
            set
            {
                if (!_moveStartPoint.Equals(value))
                {
                    _moveStartPoint = value;
                }
            }
        }

        /// <summary>
        /// Current layout built from m_originalText, the formulas and the links; DisplayContent and
        /// UpdateContentRender replace it.
        /// </summary>
        private GlyphFormulaText _formulaText;

        /// <summary>
        /// Undo history that AddFormulaAtom hands to every formula, so edits inside formulas and
        /// edits to the text land in one shared history.
        /// </summary>
        public MMUndoManager UndoMG { get; set; }

        private bool _isInTransaction;

        private bool isInTransaction
        {
            get { return _isInTransaction; }
            set { _isInTransaction = value; }
        }

        /// <summary>
        /// Block under the selection anchor. MixedSelectionWithPoint compares it with the block
        /// under the pointer to decide whether a formula selection starts inside that formula or at
        /// its edge.
        /// </summary>
        private BlockBase _moveStartBlock;

        private BlockBase moveStartBlock
        {
            get { return _moveStartBlock; }
            set
            {
                if (_moveStartBlock != value)
                {
                    _moveStartBlock = value;
                }
            }
        }

        private Point _moveStartPoint = new Point(-1, -1);

        /// <summary>
        /// Copied from the active formula just before an association request, so handlers of
        /// OnAssociate can read it.
        /// </summary>
        public string CurrentStructAssociateText = "";

        /// <summary>
        /// Builds demonstration content, lays it out at a width of 500 and starts editing; the
        /// content comes from loadTextContent rather than from LoadContent.
        /// </summary>
        internal VisualTextEditor(IKeyboardOwner canvas)
        {
            Container = canvas;
            CommonInit();
            var font = FontUtil.DefaultFontFamily.Source;
            var lineGap = FontUtil.DefaultLineGap;

            var drawer = GlyphRunTextDrawer.Create(font, 0, lineGap);
            loadTextContent(drawer);
            DisplayContent(500);
            IsEdting = true;

            LinkInfos = new List<LinkInfo>();
        }

        /// <summary>
        /// Creates an empty editor. Callers must supply content and a drawer through LoadContent
        /// and then call DisplayContent before rendering.
        /// </summary>
        public VisualTextEditor()
        {
            CommonInit();
        }

        /// <summary>
        /// Shared setup for both constructors: a fresh undo manager, black-on-white brushes, an
        /// empty formula list and the child visuals.
        /// </summary>
        private void CommonInit()
        {
            m_insertLocationBeforeIME = -1;
            Margin = new Point(8, 8);

            UndoMG = new MMUndoManager();
            Foregournd = new SolidColorBrush(Colors.Black);
            Background = new SolidColorBrush(Colors.White);
            Formulas = new List<FormulaBlock>();
            LoadVisualElement();
        }

        /// <summary>
        /// The caret is built with the current CaretSize, which is still the default of 20 here
        /// because FontSize has not been assigned yet.
        /// </summary>
        private void LoadVisualElement()
        {
            TextVisual = new EditorInnerVisual();
            SelectionVisual = new EditorInnerVisual();
            Caret = new VisualCaret(CaretSize);
            _visualHost = new VisualHost();
            _visualHost.Visuals = new List<Visual>();
            _visualHost.AddVisual(SelectionVisual);
            _visualHost.AddVisual(TextVisual);
            _visualHost.AddVisual(Caret);
            this.Children.Add(_visualHost);
        }

        /// <summary>
        /// Returns each formula's latex and location together with the text. An active formula is
        /// deactivated first, and ActiveFormula is cleared before verifyFormulaValiable so an empty
        /// formula can be removed; trailing whitespace after the last formula is then trimmed from
        /// the stored text.
        /// </summary>
        public void GetFormulaText(out List<FormulaInfo> formulaInfos, out string text)
        {
            formulaInfos = new List<FormulaInfo>();
            if (null != Formulas)
            {
                if (null != ActiveFormula)
                {
                    var formula = ActiveFormula;
                    ActiveFormula.Inactive(true);
                    ActiveFormula = null;
                    verifyFormulaValiable(formula);
                }
                foreach (var atom in Formulas)
                {
                    FormulaInfo item = new FormulaInfo(atom.Latex, atom.Location);
                    formulaInfos.Add(item);
                }
            }
            // Trimming runs after formulaInfos is filled but only removes characters after the
            // last formula, so the collected locations stay valid.
            RemoveLastSpaceAndEnter(formulaInfos);
            text = m_originalText;
        }

        /// <summary>
        /// Drops trailing whitespace from the stored text when it ends with a space or line break,
        /// keeping everything up to and including the last formula's placeholder. With "ab  " and
        /// no formulas the text becomes "ab" and RemoveText(2, 2) is applied; with a formula at
        /// index 1 in "a " nothing changes.
        /// </summary>
        public void RemoveLastSpaceAndEnter(List<FormulaInfo> formulaInfos)
        {
            var text = m_originalText;
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            if (m_originalText.EndsWith(" ") || m_originalText.EndsWith("\r\n") || m_originalText.EndsWith("\n"))
            {
                if (formulaInfos.Any())
                {
                    // The formula with the highest index decides the cut, so the text through its
                    // placeholder is never trimmed, even when that placeholder is a space.
                    var info = formulaInfos.OrderBy(p => p.Index).Last();
                    if (null != info)
                    {
                        var locationText = text.Substring(0, info.Index + 1);
                        var remainText = text.Substring(info.Index + 1).TrimEnd();
                        text = locationText + remainText;
                    }
                }
                else
                {
                    text = text.TrimEnd();
                }
                if (text != m_originalText)
                {
                    var originalLength = m_originalText.Length;
                    var newLength = text.Length;
                    // The removal goes through RemoveText so that links, formula indexes, the
                    // caret and the layout all follow the shorter text.
                    var range = new Range(newLength, originalLength - newLength);
                    RemoveText(range);
                }
            }
        }

        /// <summary>
        /// Replaces text, formulas and links without laying them out, so DisplayContent must
        /// follow. Formulas are built with the current FontSize, so FontSize should be assigned
        /// first for them to get the right scale.
        /// </summary>
        public void LoadContent(string text, List<FormulaInfo> formulaInfos, GlyphRunTextDrawer textDrawer, List<LinkInfo> links = null)
        {
            m_originalText = text;
            m_scaleX = SystemHandler.DpiX / 96.0;
            m_scaleY = SystemHandler.DpiY / 96.0;
            Formulas = new List<FormulaBlock>();
            // Formula visuals are created synchronously on the dispatcher thread.
            Dispatcher.Invoke(() =>
             {
                 if (null != formulaInfos)
                 {
                     foreach (var formulaInfo in formulaInfos)
                     {
                         AddFormulaAtom(formulaInfo.Latex, formulaInfo.Index, FontSize);
                     }
                 }
             });

            _textDrawer = textDrawer;

            // The caller's list is kept by reference, so later edits shift the caller's LinkInfo
            // objects as well.
            LinkInfos = links;
        }

        /// <summary>
        /// Fills the editor with fixed sample text and sample formula strings, then appends a
        /// closing space placeholder with one more formula and a final run of text.
        /// </summary>
        private void loadTextContent(GlyphRunTextDrawer textDrawer)
        {
            string font = FontUtil.DefaultFontFamily.Source;
            m_originalText = "公式红色背景表示当前光标位置不能换行\r\n绿色背景表示当前光标位置可以换行： 放大\r\n 人很好";
            string latex = @"a = \int_a^b \sum_{i,j=1}^ng_{ij}\left(\gamma(t)#\right) ";
            AddFormulaAtom(latex, 0, FontSize);
            Formulas = new List<FormulaBlock>();
            // For every space at an even index, two formula blocks are attached at that index and
            // the next one, using existing characters as their placeholders.
            for (int i = 0; i < m_originalText.Length; i++)
            {
                if (m_originalText[i] == ' ' && i % 2 == 0)
                {
                    var sub = "a = \\int_a^b \\sum_{i,j=1}^ng_{ij}\\left(\\gamma(t)#\\right) \\left[\\frac{d哈}{dt}x^i1\\circ1\\gamma(t) \\right] \\left{\\frac{d}{dt}x^j\\circ\\gamma(t) \\right} \\bigcirc";
                    AddFormulaAtom(sub, i, FontSize);
                    var sub1 = @"a = \int_{a}^{b} \sqrt[4]{ \left{\frac{d}{dt}x^j\circ\gamma(t) \right}}";
                    AddFormulaAtom(sub1, i + 1, FontSize);
                }
            }
            // The appended space is the placeholder for the formula added on the next line, at the
            // string's last index.
            m_originalText += " ";
            AddFormulaAtom("\\left{\\frac{d}{dt}x^j\\circ\\gamma(t) \\right} \\bigcirc", m_originalText.Length - 1, FontSize);
            m_originalText += "结束的文本部分!";

            m_scaleX = SystemHandler.DpiX / 96.0;
            m_scaleY = SystemHandler.DpiY / 96.0;

            _textDrawer = textDrawer;
        }

        public void SetTextDrawer(GlyphRunTextDrawer drawer)
        {
            _textDrawer = drawer;
        }

        /// <summary>
        /// Creates a block for the latex at the given text index and registers it through the
        /// overload below.
        /// </summary>
        private Formula AddFormulaAtom(string latex, int index, double fontSize)
        {
            FormulaBlock formulaAtom = new FormulaBlock(latex, index, fontSize, UndoMG);

            return AddFormulaAtom(formulaAtom);
        }

        /// <summary>
        /// Registers a block: adds it to Formulas, shares the undo manager and selection brush with
        /// it, builds its layout boxes and wires its events. Every handler is removed before it is
        /// added, so registering an already wired formula again still leaves one subscription per
        /// event.
        /// </summary>
        private Formula AddFormulaAtom(FormulaBlock formulaAtom)
        {
            Formulas.Add(formulaAtom);
            formulaAtom.Formula.UndoMG = UndoMG;
            formulaAtom.Formula.SelectedBackground = SelectionColor;
            formulaAtom.Formula.GenerateFormulaBox();
            formulaAtom.Formula.CaretHeightChanged -= Formula_CaretHeightChanged;
            formulaAtom.Formula.CaretLocationChanged -= Formula_CaretLocationChanged;
            formulaAtom.Formula.FormulaChanged -= Formula_FormulaChanged;
            formulaAtom.Formula.SelectionChanged -= Formula_SelectionChanged;
            formulaAtom.Formula.SelectionShouldClear -= Formula_SelectionShouldClear;
            formulaAtom.Formula.SelectionRenderEvent -= Formula_SelectionRenderEvent;
            formulaAtom.Formula.OnAssociate -= Formula_OnAssociate;
            formulaAtom.Formula.NewLineEvent -= Formula_NewLineEvent;
            formulaAtom.Formula.AssociateFormProgressEvent -= Formula_AssociateFormProgressEvent;
            formulaAtom.Formula.MoveOutFeasibilityCheckEvent -= Formula_MoveOutFeasibilityCheckEvent;
            formulaAtom.Formula.EndEditing -= Formula_EndEditing;
            formulaAtom.Formula.ChangeFormulaModeEvent -= Formula_ChangeFormulaModeEvent;
            formulaAtom.Formula.ExitEditorEvent -= Formula_ExitEditorEvent;
            formulaAtom.Formula.ActiveEvent -= Formula_ActiveEvent;
            formulaAtom.Formula.BackwardToEndEvent -= Formula_BackwardToEndEvent;
            formulaAtom.Formula.SwitchToNormalEdit -= Formula_SwitchToNormalEdit;
            formulaAtom.Formula.ShowErrorMessage -= Formula_ShowErrorMessage;
            formulaAtom.Formula.OnSelectAllEvent -= Formula_SelectAllEvent;
            formulaAtom.Formula.ClearSelecttionContentEvent -= Formula_ClearSelecttionContentEvent;
            formulaAtom.Formula.NeedBeginUndoTransectionEvent -= Formula_NeedBeginUndoTransectionEvent;
            formulaAtom.Formula.NeedEndUndoTransectionEvent -= Formula_NeedEndUndoTransectionEvent;

            formulaAtom.Formula.CaretHeightChanged += Formula_CaretHeightChanged;
            formulaAtom.Formula.SelectionChanged += Formula_SelectionChanged;
            formulaAtom.Formula.ClearSelecttionContentEvent += Formula_ClearSelecttionContentEvent;
            formulaAtom.Formula.SelectionShouldClear += Formula_SelectionShouldClear;
            formulaAtom.Formula.SelectionRenderEvent += Formula_SelectionRenderEvent;
            formulaAtom.Formula.CaretLocationChanged += Formula_CaretLocationChanged;
            formulaAtom.Formula.FormulaChanged += Formula_FormulaChanged;
            formulaAtom.Formula.NewLineEvent += Formula_NewLineEvent;
            formulaAtom.Formula.OnAssociate += Formula_OnAssociate;
            formulaAtom.Formula.AssociateFormProgressEvent += Formula_AssociateFormProgressEvent;
            formulaAtom.Formula.MoveOutFeasibilityCheckEvent += Formula_MoveOutFeasibilityCheckEvent;
            formulaAtom.Formula.EndEditing += Formula_EndEditing;
            formulaAtom.Formula.ChangeFormulaModeEvent += Formula_ChangeFormulaModeEvent;
            formulaAtom.Formula.ExitEditorEvent += Formula_ExitEditorEvent;
            formulaAtom.Formula.ActiveEvent += Formula_ActiveEvent;
            formulaAtom.Formula.BackwardToEndEvent += Formula_BackwardToEndEvent;
            formulaAtom.Formula.SwitchToNormalEdit += Formula_SwitchToNormalEdit;
            formulaAtom.Formula.ShowErrorMessage += Formula_ShowErrorMessage;
            formulaAtom.Formula.OnSelectAllEvent += Formula_SelectAllEvent;
            formulaAtom.Formula.NeedBeginUndoTransectionEvent += Formula_NeedBeginUndoTransectionEvent;
            formulaAtom.Formula.NeedEndUndoTransectionEvent += Formula_NeedEndUndoTransectionEvent;
            // Parenting the formula under TextVisual makes it drawn with the text and reachable by
            // the click hit tests.
            TextVisual.Children.Add(formulaAtom.Formula);
            return formulaAtom.Formula;
        }

        /// <summary>
        /// Called when a formula receives typed or IME text while a mixed selection exists. The
        /// selection is deleted in one undo step, and the text then goes to whichever side holds
        /// input: another active formula, or the plain text when no formula is active. It returns
        /// false only when the text was handed to a different formula, so the caller does not
        /// insert it a second time.
        /// </summary>
        private bool Formula_ClearSelecttionContentEvent(Formula formula, string text)
        {
            bool isOnIME = false;
            // The IME state is checked before the selection is deleted, since the deletion can
            // remove or deactivate formulas.
            if (formula.IsOnIME(text))
            {
                isOnIME = true;
            }
            bool formulaNotRemoved = true;
            if (_SelectedRange.Length > 0)
            {
                RunAndRegisterUndoAction(() =>
                {
                    ClearSelectionWithRevert();
                    if (null != ActiveFormula && ActiveFormula != formula)
                    {
                        if (isOnIME)
                        {
                            ActiveFormula.OnIMEComposition(text);
                        }
                        else
                        {
                            ActiveFormula.InsertString(text, true, 0);
                        }
                        formulaNotRemoved = false;
                    }
                    else
                    {
                        if (null == ActiveFormula)
                        {
                            if (isOnIME)
                            {
                                OnIMEComposition(text);
                            }
                            else
                            {
                                InsertTextWithRevert(text);
                            }
                        }
                    }
                });
            }
            return formulaNotRemoved;
        }

        /// <summary>
        /// Closes a transaction that a formula opened through its begin event, registering a
        /// restore of the finished state for redo. It must follow
        /// Formula_NeedBeginUndoTransectionEvent, which opens that transaction.
        /// </summary>
        private void Formula_NeedEndUndoTransectionEvent(Formula formula)
        {
            var currentInfo = GetCurrentEditorContentInfo();
            UndoMG.RunAndRegisterUndoAction(() =>
            {
                ReadEditorContentInfo(currentInfo);
            }, () =>
            {
            });
            UndoMG.endTransaction();
        }

        /// <summary>
        /// Opens an undo transaction for a multi-step formula edit and registers a restore of the
        /// current state in the undo slot, the same slot RunAndRegisterUndoAction uses for its
        /// origin.
        /// </summary>
        private void Formula_NeedBeginUndoTransectionEvent(Formula formula)
        {
            UndoMG.beginTransaction();
            var currentInfo = GetCurrentEditorContentInfo();
            UndoMG.RunAndRegisterUndoAction(() =>
            {
            }, () =>
            {
                ReadEditorContentInfo(currentInfo);
            });
        }

        private void Formula_SelectionContentClear(Formula formula)
        {
            ClearSelectionWithRevert();
        }

        private void Formula_ChangeFormulaModeEvent(Formula formula, bool open)
        {
            ChangeFormulaMode(open);
        }

        private void Formula_ExitEditorEvent(Formula formula)
        {
            EndEditing?.Invoke();
        }

        /// <summary>
        /// When the formula reports an internal selection, its block joins the selected formulas
        /// and the text range becomes its single placeholder character before the selection is
        /// repainted.
        /// </summary>
        private void Formula_SelectionRenderEvent(Formula formula)
        {
            if (formula.GetSelectedRects().Count > 0)
            {
                FormulaBlock formulaAtom = GetFormulaAtom(formula);
                if (null != formulaAtom)
                {
                    if (null != _SelectedFormulas)
                    {
                        if (!_SelectedFormulas.Contains(formulaAtom))
                        {
                            _SelectedFormulas.Add(formulaAtom);
                        }
                    }
                    this._SelectedRange = new Range(formulaAtom.Location, 1);
                }
            }
            SelectByRange(_SelectedRange);
        }

        /// <summary>
        /// Leaves the formula towards the left. SetEditPlaceToFormula has no case for Left, so the
        /// caret stays at the formula's own index, just before it, and Backward then deletes the
        /// character preceding the formula.
        /// </summary>
        private void Formula_BackwardToEndEvent(Formula formula)
        {
            ChangeActiveFormula(null, MoveOutDirection.Left);
            Backward();
        }

        /// <summary>
        /// Re-activating the formula that is already active is skipped, so Active and SetEdting are
        /// not run again.
        /// </summary>
        private void Formula_ActiveEvent(Formula formula)
        {
            if (ActiveFormula == formula)
            {
                return;
            }
            ChangeActiveFormula(formula);
        }

        /// <summary>
        /// Splits at a formula line break in one undo step: input leaves the formula on its right,
        /// a CRLF is inserted, and any text the formula passed along becomes a new formula on the
        /// new line with the caret at its start.
        /// </summary>
        private void Formula_NewLineEvent(string text)
        {
            RunAndRegisterUndoAction(() =>
            {
                ChangeActiveFormula(null, MoveOutDirection.Right);
                InsertTextWithRevert("\r\n");
                if (!string.IsNullOrEmpty(text))
                {
                    insertFormula(text, 0, true);
                }
            });
        }

        /// <summary>
        /// Returns to plain text after the formula and types the text there. When isEnd is false,
        /// MoveLeft first steps back over the formula's placeholder, so the text lands before the
        /// formula.
        /// </summary>
        private void Formula_SwitchToNormalEdit(string text, bool isEnd)
        {
            ChangeActiveFormula(null, MoveOutDirection.Right);
            if (!string.IsNullOrEmpty(text))
            {
                if (isEnd)
                {
                    InsertTextWithRevert(text);
                }
                else
                {
                    MoveLeft();
                    InsertTextWithRevert(text);
                }
            }
        }

        private void Formula_ShowErrorMessage(string text)
        {
            ShowErrorMessage?.Invoke(text);
        }

        private void Formula_SelectAllEvent(Formula formula)
        {
            SelectAll();
        }

        /// <summary>
        /// Passes a formula's key on to the host's association form; false when no handler is
        /// attached or the handler declines it.
        /// </summary>
        private bool Formula_AssociateFormProgressEvent(KeyEventArgs e)
        {
            if (AssociateFormProgressEvent?.Invoke(e) == true)
            {
                return true;
            }
            return false;
        }

        private bool Formula_MoveOutFeasibilityCheckEvent(Formula formula, MoveOutDirection moveOutDirection)
        {
            return CheckMoveOutFeasibility(formula, moveOutDirection);
        }

        /// <summary>
        /// Tells a formula whether its caret may leave it in a direction. Horizontal moves and None
        /// are allowed whenever a caret place exists; Up needs a line above the formula's line and
        /// Down a line below it. If the formula is not found on any line, its line is taken as 0.
        /// </summary>
        private bool CheckMoveOutFeasibility(Formula formula, MoveOutDirection moveOutDirection)
        {
            if (null == _EditPlace)
            {
                return false;
            }
            if (moveOutDirection == MoveOutDirection.Left || moveOutDirection == MoveOutDirection.Right || moveOutDirection == MoveOutDirection.None)
            {
                return true;
            }
            if (_EditPlace.Lines.Count <= 1)
            {
                return false;
            }
            int currentLineNum = 0;
            for (int i = 0; i < _EditPlace.Lines.Count; i++)
            {
                var runline = _EditPlace.Lines[i];
                var formulaAtom = GetFormulaAtom(formula);
                if (runline.Blocks.Contains(formulaAtom))
                {
                    currentLineNum = i;
                    break;
                }
            }
            if (moveOutDirection == MoveOutDirection.Up && currentLineNum > 0)
            {
                return true;
            }
            if (moveOutDirection == MoveOutDirection.Down && currentLineNum < _EditPlace.Lines.Count - 1)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Before forwarding, the active formula's structure text is copied so handlers can read
        /// it; it is reset to empty when no formula supplies one.
        /// </summary>
        private LatexInfo Formula_OnAssociate(AssociateTextInfo textinfo)
        {
            CurrentStructAssociateText = "";
            if (null != ActiveFormula && ActiveFormula?.CurrentStructAssociateText != null)
            {
                CurrentStructAssociateText = ActiveFormula.CurrentStructAssociateText;
            }
            return SendAssociate(textinfo);
        }

        private void AddFormulaAtoms(List<FormulaBlock> formulaAtoms)
        {
            foreach (var formulaAtom in formulaAtoms)
            {
                AddFormulaAtom(formulaAtom);
            }
        }

        /// <summary>
        /// After a formula edit, an empty inactive formula is removed together with its
        /// placeholder; the layout is rebuilt only when the formula asks for it.
        /// </summary>
        private void Formula_FormulaChanged(Formula formula, bool needRender)
        {
            verifyFormulaValiable(formula);
            if (needRender)
            {
                UpdateContentRender();
            }
        }

        /// <summary>
        /// SetEditPoint replaces the given point with the active formula's caret point, so this
        /// moves the editor caret onto the formula caret.
        /// </summary>
        private void Formula_CaretLocationChanged(Formula formula)
        {
            SetEditPoint(EditPosition);
        }

        /// <summary>
        /// SetCaretHeight takes the active formula's caret height whenever a formula is active.
        /// </summary>
        private void Formula_CaretHeightChanged(Formula formula)
        {
            SetCaretHeight(CaretSize);
        }

        /// <summary>
        /// With Shift held, the mixed selection is extended from the anchor to the vertical middle
        /// of the formula caret. Otherwise all selection, the formulas' caret info and the
        /// association are cleared and the anchor is dropped.
        /// </summary>
        private void Formula_SelectionChanged(Formula formula)
        {
            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            {
                var currentFormulaStartPoint = formula.GetCaretPoint();
                var currentMathPoint = new Point(currentFormulaStartPoint.X, currentFormulaStartPoint.Y + formula.GetCaretHeight() / 2);
                var moveStartPoint = new Point(MoveStartPoint.X, MoveStartPoint.Y);
                MixedSelectionWithPoint(moveStartPoint, currentMathPoint);
            }
            else
            {
                ClearSelectionState(true);
                MoveStartPoint = new Point(-1, -1);
            }
        }

        /// <summary>
        /// Clears selection but keeps the formulas' caret info and the association, and drops the
        /// anchor.
        /// </summary>
        private void Formula_SelectionShouldClear(Formula formula)
        {
            ClearSelectionState(false);
            MoveStartPoint = new Point(-1, -1);
        }

        /// <summary>
        /// Returns input to the text on the side given by the formula. With withSelect the mixed
        /// selection is extended from the anchor to the new caret's vertical middle; otherwise the
        /// formula's caret info, the selection, the association and the anchor are all cleared.
        /// </summary>
        private void Formula_EndEditing(Formula formula, MoveOutDirection moveOutDirection, bool withSelect)
        {
            ChangeActiveFormula(null, moveOutDirection);
            if (withSelect)
            {
                var currentPositionPoint = Caret.Position;
                var currentPoint = new Point(currentPositionPoint.X, currentPositionPoint.Y + Caret.Height / 2);
                if (null != ActiveFormula)
                {
                    currentPositionPoint = ActiveFormula.GetCaretPoint();
                }
                MixedSelectionWithPoint(MoveStartPoint, currentPoint);
            }
            else
            {
                formula.ClearCaretInfo();
                ClearSelectionState(false);
                SendAssociate(null);
                MoveStartPoint = new Point(-1, -1);
            }
        }

        /// <summary>
        /// Extends a drag selection to pt. The range and cover types are recomputed; then the
        /// formula under the pointer becomes active if the pointer lies strictly within its width,
        /// so the drag continues inside it, and a formula the pointer has left is deactivated
        /// according to how much of it the selection covers.
        /// </summary>
        private void MixedSelectionWithPoint(Point pt)
        {
            GetSelection(MoveStartPoint, pt);
            var currentBlockBase = FindBlockBaseByLocation(pt, out var currentMoveLineNum, out var indexAtLine);
            // Direction compares the pointer with the anchor's line and X; it decides which side
            // of a partially covered formula keeps its selection.
            Direction direction = GetSelectDirection(moveStartLineNum, currentMoveLineNum, pt);

            // A cover type of None deactivates the formula with its selection cleared, Completely
            // deactivates it through the plain Inactive call, and Partiaclly keeps its inner
            // selection on the side given by direction.
            void InactiveFormula()
            {
                UpdateFormulasSelectCoverInfo(MoveStartPoint, pt, ActiveFormula);
                if (ActiveFormula.SelectCoverType == SelectCoverType.None)
                {
                    ActiveFormula.Inactive(true);
                }
                else if (ActiveFormula.SelectCoverType == SelectCoverType.Completely)
                {
                    ActiveFormula.Inactive();
                }
                else if (ActiveFormula.SelectCoverType == SelectCoverType.Partiaclly)
                {
                    ActiveFormula.InactiveWithoutClear(direction);
                }
                ActiveFormula = null;
            }

            if (currentBlockBase is FormulaBlock formulaAtom)
            {
                if (ActiveFormula != null && ActiveFormula != formulaAtom.Formula)
                {
                    InactiveFormula();
                }
                if (null == ActiveFormula)
                {
                    // Block X is relative to the text origin, so the pointer is shifted by
                    // contentOffset before the bounds check; the strict comparisons exclude the
                    // exact edges.
                    var adjusX = pt.X - contentOffset.X;
                    if (adjusX < formulaAtom.X + formulaAtom.Width && adjusX > formulaAtom.X)
                    {
                        formulaAtom.Formula.Active(false, false);
                        ActiveFormula = formulaAtom.Formula;
                    }
                }
                if (null != ActiveFormula)
                {
                    ActiveFormula.HasCaret = true;
                    // Entering a formula other than the one where the drag began starts its inner
                    // selection at the edge facing the anchor: the left edge when dragging right
                    // and the right edge when dragging left.
                    if (formulaAtom != moveStartBlock)
                    {
                        var startPoint = GetFormulaBlockStartLocation(formulaAtom, direction);
                        ActiveFormula.OnMouseMoveWithDirection(direction, startPoint, pt);
                        ActiveFormula.Render();
                    }
                    else
                    {
                        // The drag began in this formula, so the formula's own mouse-move
                        // selection applies.
                        formulaAtom.Formula.OnMouseMove(pt);
                        ActiveFormula = formulaAtom.Formula;
                        ActiveFormula.Render();
                    }
                }
            }
            else
            {
                if (ActiveFormula != null)
                {
                    InactiveFormula();
                }
                // Over text, the caret follows the edit place of the current layout.
                if (currentBlockBase is TextBlock)
                {
                    var absolutePoint = GetAbsolutePoint(_EditPlace.GetEditPoint(CaretSize));
                    SetEditPoint(absolutePoint);
                }
            }
            SelectByRange(_SelectedRange);
            // Outside formulas, the caret snaps to whichever end of the selection is nearer the
            // pointer.
            if (ActiveFormula is null)
            {
                GetSelectionEditPosition(pt, _SelectionRects, out var editPoint);
            }
        }

        /// <summary>
        /// Builds a selection spanning text and formulas between two absolute points, typically the
        /// anchor and the caret. The endpoints are ordered so that leftBlock and startPoint belong
        /// to the earlier position, cover types are recomputed, and formulas at either end get a
        /// partial inner selection before the whole selection is painted.
        /// </summary>
        private void MixedSelectionWithPoint(Point pt1, Point pt2)
        {
            if (pt1.Equals(pt2))
            {
                return;
            }

            if (_EditPlace == null || _EditPlace.Lines.Count == 0)
            {
                return;
            }
            Point startPoint = new Point();
            Point endPoint = new Point();
            Rect startRect = new Rect();
            Rect endRect = new Rect();
            var leftBlock = default(BlockBase);
            var rightBlock = default(BlockBase);
            var leftBlockBase = FindBlockBaseByLocation(pt1, out var leftLineNum, out var leftIndexAtLine);
            var rightBlockBase = FindBlockBaseByLocation(pt2, out var rightLineNum, out var rightIndexAtLine);
            Rect leftFormulaBlockRect = new Rect();
            Rect rightFormulaBlockRect = new Rect();
            bool leftBlockIsNull = false;
            bool rightBlockIsNull = false;
            if (null == leftBlockBase)
            {
                leftBlockIsNull = true;
            }
            if (null == rightBlockBase)
            {
                rightBlockIsNull = true;
            }
            // Accumulates line heights to find the top of each endpoint's line, where a formula
            // block's rectangle is placed. A flag also starts true when its block is null, so the
            // loop stops as soon as the line of every block that was found has been reached.
            double currentLineVerticalLocation = 0;
            for (var i = 0; i < _EditPlace.Lines.Count; i++)
            {
                var runline = _EditPlace.Lines[i];
                if (leftLineNum == i)
                {
                    if (leftBlockBase is FormulaBlock leftFormulaBlock)
                    {
                        var width = leftFormulaBlock.Formula.FormulaWidth;
                        var height = leftFormulaBlock.Formula.FormulaHeight;
                        leftFormulaBlockRect = new Rect(leftBlockBase.X, currentLineVerticalLocation, width, height);
                    }
                    leftBlockIsNull = true;
                }
                if (rightLineNum == i)
                {
                    if (rightBlockBase is FormulaBlock rightFormulaBlock)
                    {
                        var width = rightFormulaBlock.Formula.FormulaWidth;
                        var height = rightFormulaBlock.Formula.FormulaHeight;
                        rightFormulaBlockRect = new Rect(rightBlockBase.X, currentLineVerticalLocation, width, height);
                    }
                    rightBlockIsNull = true;
                }
                if (leftBlockIsNull && rightBlockIsNull)
                {
                    break;
                }
                else
                {
                    currentLineVerticalLocation += runline.Height;
                }
            }
            if (leftBlockBase is null || rightBlockBase is null)
            {
                if (leftLineNum < rightLineNum)
                {
                    startPoint = pt1;
                    endPoint = pt2;
                    leftBlock = leftBlockBase;
                    rightBlock = rightBlockBase;
                    startRect = leftFormulaBlockRect;
                    endRect = rightFormulaBlockRect;
                }
                else if (leftLineNum > rightLineNum)
                {
                    startPoint = pt2;
                    endPoint = pt1;
                    leftBlock = rightBlockBase;
                    rightBlock = leftBlockBase;
                    startRect = rightFormulaBlockRect;
                    endRect = leftFormulaBlockRect;
                }
                else if (pt1.X < pt2.X)
                {
                    startPoint = pt1;
                    endPoint = pt2;
                    leftBlock = leftBlockBase;
                    rightBlock = rightBlockBase;
                    startRect = leftFormulaBlockRect;
                    endRect = rightFormulaBlockRect;
                }
                else if (pt1.X > pt2.X)
                {
                    startPoint = pt2;
                    endPoint = pt1;
                    leftBlock = rightBlockBase;
                    rightBlock = leftBlockBase;
                    startRect = rightFormulaBlockRect;
                    endRect = leftFormulaBlockRect;
                }
            }
            else
            {
                // When both blocks are known, their text locations decide the order; equal
                // locations keep pt1 first.
                if (leftBlockBase.Location > rightBlockBase.Location)
                {
                    startPoint = pt2;
                    endPoint = pt1;
                    leftBlock = rightBlockBase;
                    rightBlock = leftBlockBase;
                    startRect = rightFormulaBlockRect;
                    endRect = leftFormulaBlockRect;
                }
                else if (leftBlockBase.Location < rightBlockBase.Location)
                {
                    startPoint = pt1;
                    endPoint = pt2;
                    leftBlock = leftBlockBase;
                    rightBlock = rightBlockBase;
                    startRect = leftFormulaBlockRect;
                    endRect = rightFormulaBlockRect;
                }
                else
                {
                    startPoint = pt1;
                    endPoint = pt2;
                    leftBlock = leftBlockBase;
                    rightBlock = rightBlockBase;
                    startRect = leftFormulaBlockRect;
                    endRect = rightFormulaBlockRect;
                }
            }
            // Cover types are reset before GetSelection recomputes them for the new range, so
            // formulas outside the range end up as None.
            SetAllFormulasToNoneCoverType();
            GetSelection(pt1, pt2);
            // When both ends lie in one formula, only that formula's own selection is refreshed.
            // With two different formulas, the start one selects towards its right end and the end
            // one towards its left end.
            if (leftBlock is FormulaBlock leftFormula && rightBlock is FormulaBlock rightFormula)
            {
                if (leftFormula == rightFormula)
                {
                    if (leftFormula.Formula.SelectCoverType == SelectCoverType.Partiaclly)
                    {
                        leftFormula.Formula.ClearSelectionBoxes();
                        leftFormula.Formula.SelectCoverType = SelectCoverType.Partiaclly;
                        leftFormula.Formula.SelectFormula();
                    }
                }
                else
                {
                    SelectFormula(leftFormula, startPoint, startRect, true);
                    SelectFormula(rightFormula, endPoint, endRect, false);
                }
            }
            else if (leftBlock is FormulaBlock startFormulaBlock)
            {
                SelectFormula(startFormulaBlock, startPoint, startRect, true);
            }
            else if (rightBlock is FormulaBlock endFormulaBlock)
            {
                SelectFormula(endFormulaBlock, endPoint, endRect, false);
            }
            SelectByRange(_SelectedRange);
        }

        /// <summary>
        /// Applies the partial inner selection of a boundary formula. Formulas outside the selected
        /// range, or not covered, lose their selection boxes. A partially covered start formula
        /// selects towards the right and an end formula towards the left; fully covered formulas
        /// are left to SelectByRange.
        /// </summary>
        private void SelectFormula(FormulaBlock formulaBlock, Point pt, Rect rect, bool isMoveStartBlock)
        {
            if (formulaBlock.Location > _SelectedRange.End || formulaBlock.Location < _SelectedRange.Start || formulaBlock.Formula.SelectCoverType == SelectCoverType.None)
            {
                formulaBlock.Formula.ClearSelectionBoxes();
                return;
            }
            if (isMoveStartBlock)
            {
                if (formulaBlock.Formula.SelectCoverType == SelectCoverType.Partiaclly)
                {
                    formulaBlock.Formula.ClearSelectionBoxes();
                    formulaBlock.Formula.SelectCoverType = SelectCoverType.Partiaclly;
                    formulaBlock.Formula.SelectFormula(Direction.Right, formulaBlock.Formula != ActiveFormula);
                    return;
                }
                if (formulaBlock.Formula.SelectCoverType == SelectCoverType.None)
                {
                    formulaBlock.Formula.ClearSelectionBoxes();
                    return;
                }
            }
            else
            {
                if (formulaBlock.Formula.SelectCoverType == SelectCoverType.Partiaclly)
                {
                    formulaBlock.Formula.ClearSelectionBoxes();
                    formulaBlock.Formula.SelectCoverType = SelectCoverType.Partiaclly;
                    formulaBlock.Formula.SelectFormula(Direction.Left, formulaBlock.Formula != ActiveFormula);
                    return;
                }
                if (formulaBlock.Formula.SelectCoverType == SelectCoverType.None)
                {
                    formulaBlock.Formula.ClearSelectionBoxes();
                }
            }
        }

        public void OnMouseDown(MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Starts a click or a shift-click selection. Selection is cleared first, and the formulas'
        /// selection start info too unless Shift is held. A hit test then activates the clicked
        /// formula or returns to text, the active formula receives the click, and finally the
        /// anchor is either extended to the click (Shift) or reset to it.
        /// </summary>
        public void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (Container is null)
            {
                return;
            }
            // Any earlier selection is dropped before the hit test can activate a formula.
            ClearSelectionState(false);
            if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
            {
                ClearFormulaCaretSelectionInfo();
            }
            var position = e.GetPosition(Container);

            switch (e.ClickCount)
            {
                case 1:
                    // Click counts 1 and 2 each have their own callback; any other count skips hit
                    // testing.
                    VisualTreeHelper.HitTest(this, null,
                    new HitTestResultCallback(singleClickCallback),
                    new PointHitTestParameters(position));
                    break;

                case 2:
                    VisualTreeHelper.HitTest(this, null,
                    new HitTestResultCallback(doubleClickCallback),
                    new PointHitTestParameters(position));
                    break;
            }
            // The click is forwarded after activation, so a formula that was just activated can
            // place its own caret at the click.
            if (null != ActiveFormula)
            {
                ActiveFormula.OnMouseLeftButtonDown(Container, e);
            }

            // Shift extends from the existing anchor. Without Shift, the click becomes the new
            // anchor, together with its block and line for later drags.
            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            {
                MixedSelectionWithPoint(MoveStartPoint, position);
            }
            else
            {
                MoveStartPoint = position;
                var currentBlockBase = FindBlockBaseByLocation(position, out var currentMoveLineNum, out var indexAtLine);
                moveStartBlock = currentBlockBase;
                moveStartLineNum = currentMoveLineNum;
            }
        }

        /// <summary>
        /// Extends the selection while the left button is held and editing is on. Points outside
        /// the text area are ignored; that area starts at contentOffset and is narrowed by the same
        /// offset on the far side, so with Location (100, 50) and a left-aligned margin of 8 it
        /// spans Size.Width minus 16.
        /// </summary>
        public void OnMouseMove(MouseEventArgs e, bool editing)
        {
            if (Container is null)
            {
                return;
            }
            var position = e.GetPosition(Container);
            var leftOffset = contentOffset.X - Location.X;
            var topOffset = contentOffset.Y - Location.Y;
            var textRect = new Rect(contentOffset.X, contentOffset.Y, Size.Width - 2 * leftOffset, Size.Height - 2 * topOffset);
            if (!textRect.Contains(position))
            {
                return;
            }
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (editing)
                {
                    var location = MoveStartPoint;
                    // The first move without an anchor only records one.
                    if (location.Equals(new Point(-1, -1)))
                    {
                        var currentBlockBase = FindBlockBaseByLocation(position, out var currentMoveLineNum, out var indexAtLine);
                        MoveStartPoint = position;
                        moveStartBlock = currentBlockBase;
                        moveStartLineNum = currentMoveLineNum;
                    }
                    else
                    {
                        var rect = new Rect(MoveStartPoint, position);
                        var vector = position - MoveStartPoint;
                        // Movements of less than 5 units on both axes from the anchor are ignored,
                        // so a slightly shaky click does not start a selection.
                        if (Math.Abs(vector.X) < 5 && Math.Abs(vector.Y) < 5)
                        {
                            return;
                        }
                        if (rect.Width > 0 || rect.Height > 0)
                        {
                            MixedSelectionWithPoint(position);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first link with a rectangle containing pt, or null. The rectangles are
        /// compared with pt unchanged, so they must be in the caller's coordinate space.
        /// </summary>
        public LinkInfo OnMouseMoveWithoutPress(Point pt)
        {
            if (null != LinkInfos)
            {
                var position = new Point(pt.X, pt.Y);
                foreach (var linkInfo in LinkInfos)
                {
                    foreach (var rect in linkInfo.LinkRects)
                    {
                        if (rect.Contains(position))
                        {
                            return linkInfo;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Places the caret when the button is released: at the nearer end of an existing
        /// selection, or at the clicked point otherwise. Points with a negative coordinate are
        /// ignored, and a zero caret height is restored first.
        /// </summary>
        public void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (Caret.Height == 0)
            {
                SetCaretHeight(CaretSize);
            }
            var position = e.GetPosition(Container);
            if (position.X >= 0 && position.Y >= 0)
            {
                if (null != _SelectionRects && _SelectionRects.Count > 0)
                {
                    GetSelectionEditPosition(position, _SelectionRects, out var editpoint);
                }
                else if (null == _SelectionRects || _SelectionRects.Count == 0)
                {
                    SetEditPosition(position);
                }
            }
        }

        /// <summary>
        /// Single-click hit test. The caret visual is skipped so the element beneath it decides; a
        /// Formula becomes active and any other visual returns input to plain text. Stopping after
        /// that first decision keeps deeper visuals from being handled.
        /// </summary>
        System.Windows.Media.HitTestResultBehavior singleClickCallback(System.Windows.Media.HitTestResult result)
        {
            DependencyObject visual = result.VisualHit;
            if (visual is Formula formula)
            {
                ChangeActiveFormula(formula);
            }
            else if (visual is VisualCaret)
            {
                return HitTestResultBehavior.Continue;
            }
            else
            {
                ChangeActiveFormula(null);
            }
            return HitTestResultBehavior.Stop;
        }

        /// <summary>
        /// A double-click on text moves the caret to the mouse and selects the ASCII word there. A
        /// double-click on a formula is left to the active formula, which receives the click right
        /// after the hit test.
        /// </summary>
        private HitTestResultBehavior doubleClickCallback(System.Windows.Media.HitTestResult result)
        {
            DependencyObject visual = result.VisualHit;
            if (!(visual is Formula))
            {
                if (visual is VisualCaret)
                {
                    return HitTestResultBehavior.Continue;
                }
                var position = Mouse.GetPosition(Container);
                SetEditPosition(position);
                selectWord();
            }
            return HitTestResultBehavior.Stop;
        }

        public void OnKeyUp(KeyEventArgs e)
        {
        }

        /// <summary>
        /// Order of key handling: Enter is resolved first; then an active formula gets every key
        /// except Backspace, Ctrl+C and Ctrl+X; the association form may consume the key; Ctrl
        /// shortcuts follow; and the remaining keys move the caret, delete or end editing.
        /// </summary>
        public void OnKeyDown(KeyEventArgs e)
        {
            // Any key pressed without Shift drops the selection anchor, so the next Shift press
            // starts a fresh one.
            if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
            {
                MoveStartPoint = new Point(-1, -1);
            }

            // Enter handling always returns. Ctrl+Enter breaks the line in any node except Label,
            // inside the formula or as a CRLF in text. A plain Enter in a Root node only breaks a
            // line inside a formula; in other nodes except Label it breaks the formula line or
            // ends editing.
            if (e.Key == Key.Return || e.Key == Key.Return)
            {
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    if (AssociateNodeType != MMNodeType.Label)
                    {
                        if (null != ActiveFormula)
                        {
                            ActiveFormula.BreakLine(true);
                        }
                        else
                        {
                            // default(Range) has length 0, so nothing before the caret is
                            // replaced.
                            InsertTextWithUndo("\r\n", default(Range));
                        }
                    }
                }
                else
                {
                    if (AssociateNodeType == MMNodeType.Root)
                    {
                        if (null != ActiveFormula)
                        {
                            ActiveFormula.BreakLine(true);
                            e.Handled = true;
                        }
                        return;
                    }
                    else if (AssociateNodeType != MMNodeType.Label)
                    {
                        if (null != ActiveFormula)
                        {
                            e.Handled = true;
                            ActiveFormula.BreakLine();
                        }
                        else
                        {
                            e.Handled = true;
                            EndEditing?.Invoke();
                        }
                    }
                }
                return;
            }
            // With Shift, the anchor starts at the formula caret when none exists, so a later move
            // out of the formula can extend the selection from there.
            if (null != ActiveFormula)
            {
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    if (MoveStartPoint.Equals(new Point(-1, -1)))
                    {
                        MoveStartPoint = ActiveFormula.GetCaretPoint();
                        moveStartBlock = GetFormulaAtom(ActiveFormula);
                    }
                }

                // Ctrl+C, Ctrl+X and Backspace fall through to the editor so that copy, cut and
                // delete act on the mixed selection; Backward hands Backspace back to the formula
                // when nothing is selected.
                if ((Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) &&
                    (e.Key == Key.C || e.Key == Key.X))
                {
                }
                else
                {
                    if (e.Key != Key.Back)
                    {
                        ActiveFormula.PreviewKeyDownAction(e);
                        return;
                    }
                }
            }
            // Tab is marked handled so that focus does not move away from the editor.
            if (e.Key == Key.Tab)
            {
                e.Handled = true;
            }
            // A consumed key is marked handled and nothing else runs. Otherwise every Ctrl
            // combination returns after the switch, including unmapped ones.
            if (false == SendHotKeyToAssociateForm(e))
            {
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    switch (e.Key)
                    {
                        case Key.D1:
                            // Ctrl+1 turns formula mode on and inserts an empty formula at the
                            // caret.
                            ChangeFormulaMode(true);
                            LatexInfo latexInfo = new LatexInfo();
                            InsertFormulaWithUndo(latexInfo);
                            break;

                        case Key.C:
                            {
                                Copy();
                            }
                            break;

                        case Key.V:
                            {
                                Paste();
                            }
                            break;

                        case Key.X:
                            {
                                Cut();
                            }
                            break;

                        case Key.Y:
                            Redo();
                            break;

                        case Key.Z:
                            Undo();
                            break;

                        case Key.A:
                            SelectAll();
                            break;

                        case Key.Return:
                            {
                                if (AssociateNodeType != MMNodeType.Root)
                                {
                                    if (null != ActiveFormula)
                                    {
                                        ActiveFormula.BreakLine(true);
                                    }
                                    else
                                    {
                                        InsertTextWithUndo("\r\n", default(Range));
                                    }
                                }
                            }
                            break;
                    }
                    return;
                }
            }
            else
            {
                e.Handled = true;
                return;
            }

            // Shift without an anchor anchors the selection at the current caret before the caret
            // moves.
            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            {
                if (MoveStartPoint.Equals(new Point(-1, -1)))
                {
                    MoveStartPoint = Caret.Position;
                    var currentBlockBase = FindBlockBaseByLocation(MoveStartPoint, out var currentMoveLineNum, out var indexAtLine);
                    moveStartBlock = currentBlockBase;
                }
            }
            if (e.Key == Key.Up)
            {
                e.Handled = true;
                MoveCaretWithDirection(MoveDirection.Up);
            }
            else if (e.Key == Key.Down)
            {
                e.Handled = true;
                MoveCaretWithDirection(MoveDirection.Down);
            }
            else if (e.Key == Key.Left)
            {
                e.Handled = true;
                MoveCaretWithDirection(MoveDirection.Left);
            }
            else if (e.Key == Key.Right)
            {
                e.Handled = true;
                MoveCaretWithDirection(MoveDirection.Right);
            }
            else if (e.Key == Key.Back)
            {
                e.Handled = true;
                Backward();
            }
            else if (e.Key == Key.Home)
            {
                e.Handled = true;
                MoveCaretToLineStart();
                SendAssociate(GetAssosiateText());
            }
            else if (e.Key == Key.End)
            {
                e.Handled = true;
                MoveCaretToLineEnd();
                SendAssociate(GetAssosiateText());
            }
            else if (e.Key == Key.Return)
            {
                e.Handled = true;
                EndEditing?.Invoke();
            }
            else if (e.Key == Key.Escape)
            {
                // Escape turns formula mode off, which stops automatic conversion and sends null
                // associations.
                ChangeFormulaMode(false);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Typed text goes to the active formula, or else is inserted at the caret, replacing any
        /// selection. Input that arrives while Escape or Backspace is held down is dropped.
        /// </summary>
        public void OnTextInput(TextCompositionEventArgs e)
        {
            if (null != ActiveFormula)
            {
                ActiveFormula.OnTextInput(e);
            }
            else
            {
                if(Keyboard.IsKeyDown(Key.Escape) || Keyboard.IsKeyDown(Key.Back)) { return; }
                if (!string.IsNullOrEmpty(e.Text))
                {
                    imeInputText = e.Text;
                    InsertTextWithRevert(imeInputText, true);
                }
            }
        }

        /// <summary>
        /// With text selected, the first IME input snapshots the state for undo, deletes the
        /// selection and records the caret as the composition anchor; later inputs in the same
        /// composition only delete a newly made selection.
        /// </summary>
        public void OnIMEInput()
        {
            if (null != ActiveFormula)
            {
                ActiveFormula.OnIMEInput();
                return;
            }
            if (_SelectedRange.Length != 0)
            {
                if (!IMEStart)
                {
                    m_currentEditorInfo = GetCurrentEditorContentInfo();
                }
                ClearSelectionWithRevert();
                if (!IMEStart)
                {
                    m_insertLocationBeforeIME = _EditPlace.LocationCount();
                }
                IMEStart = true;
            }
        }

        public void OnIMEStartComposition()
        {
            if (null != ActiveFormula)
            {
                ActiveFormula.OnIMEStartComposition();
                return;
            }
        }

        /// <summary>
        /// Shows a composition preview without changing m_originalText. The first update snapshots
        /// the state and records the caret as anchor, later updates put the caret back on that
        /// anchor, and UpdateContentRender lays out the composition text there.
        /// </summary>
        public void OnIMEComposition(string text)
        {
            if (null != ActiveFormula)
            {
                ActiveFormula.OnIMEComposition(text);
                return;
            }
            else
            {
                if (!IMEStart)
                {
                    m_currentEditorInfo = GetCurrentEditorContentInfo();
                }
                // Deleting a selection first keeps the preview from overlapping selected text.
                ClearSelectionWithRevert();
                if (!IMEStart)
                {
                    m_insertLocationBeforeIME = 0;
                    if (null != _EditPlace)
                    {
                        m_insertLocationBeforeIME = _EditPlace.LocationCount();
                    }
                }
                else
                {
                    if (null != _EditPlace)
                    {
                        // The previous preview layout may have moved the caret, so it is put back
                        // at the anchor before the new composition is laid out.
                        _EditPlace.UpdateByTotalIndex(m_insertLocationBeforeIME);
                    }
                }
                imeInputText = text;
                UpdateContentRender(imeInputText);
                IMEStart = true;
            }
        }

        /// <summary>
        /// Commits the composition. The caret returns to the anchor, the anchor is cleared so
        /// layout uses the real caret again, and the text is inserted with the pre-composition
        /// snapshot as the undo origin.
        /// </summary>
        public void OnIMEEndComposition()
        {
            if (null != ActiveFormula)
            {
                ActiveFormula.OnIMEEndComposition();
                return;
            }
            else
            {
                if (IMEStart)
                {
                    if (m_insertLocationBeforeIME >= 0)
                    {
                        _EditPlace.UpdateByTotalIndex(m_insertLocationBeforeIME);
                    }
                }
                m_insertLocationBeforeIME = -1;
                if (null == m_currentEditorInfo)
                {
                    m_currentEditorInfo = GetCurrentEditorContentInfo();
                }
                IMEStart = false;
                InsertTextWithRevert(imeInputText, false, m_currentEditorInfo);
            }
        }

        /// <summary>
        /// Shows the caret when editing starts. When editing stops it deactivates any formula,
        /// clears all selection and the association, and hides the caret.
        /// </summary>
        private void OnEdtingChanged()
        {
            if (_isEdting)
            {
                Caret.Show();
            }
            else
            {
                if (null != ActiveFormula)
                {
                    ActiveFormula.Inactive(true);
                }
                ClearSelectionState(true);
                Caret.Hide();
            }
        }

        /// <summary>
        /// Moves the caret to the selection end nearer the mouse. On a single line the horizontal
        /// distance to the first rectangle's left edge and to the last one's right edge is
        /// compared; across lines the vertical distance to their centers is compared. Example: one
        /// rectangle from x 10 to 60 with contentOffset (8, 8) and the mouse at x 20 gives
        /// distances 2 and 48, so the caret goes to x 18.
        /// </summary>
        private void GetSelectionEditPosition(Point mousePoint, List<Rect> rects, out Point editPoint)
        {
            editPoint = new Point(-1, -1);
            if (_SelectionRects is null || _SelectionRects.Count == 0)
            {
                SetEditPosition(mousePoint);
                return;
            }
            var firstRect = _SelectionRects.First();
            var lastRect = _SelectionRects.Last();
            double distanceToLeft = 0;
            double distanceToRight = 0;
            if (firstRect.Y == lastRect.Y)
            {
                double firstPointX = firstRect.Left + contentOffset.X;
                double lastPointX = lastRect.Right + contentOffset.X;
                distanceToLeft = Math.Abs(firstPointX - mousePoint.X);
                distanceToRight = Math.Abs(lastPointX - mousePoint.X);
            }
            else
            {
                double firstPointY = (firstRect.Top + firstRect.Bottom) / 2 + contentOffset.Y;
                double lastPointY = (lastRect.Top + lastRect.Bottom) / 2 + contentOffset.Y;
                distanceToLeft = Math.Abs(firstPointY - mousePoint.Y);
                distanceToRight = Math.Abs(lastPointY - mousePoint.Y);
            }
            if (distanceToLeft < distanceToRight)
            {
                editPoint = new Point(firstRect.Left + contentOffset.X, (firstRect.Top + firstRect.Bottom) / 2 + contentOffset.Y);
            }
            else
            {
                editPoint = new Point(lastRect.Right + contentOffset.X, (lastRect.Top + lastRect.Bottom) / 2 + contentOffset.Y);
            }
            SetEditPosition(editPoint);
        }

        /// <summary>
        /// Vertical moves go to the nearest place on the adjacent line; horizontal moves step one
        /// character.
        /// </summary>
        internal void MoveEditLocationTo(MoveDirection direction)
        {
            if (direction == MoveDirection.Down || direction == MoveDirection.Up)
            {
                getUpDownStartPoint(direction);
            }
            else
            {
                var startPoint = getLeftRightStartPoint(direction);
                SetEditPoint(startPoint);
            }
        }

        /// <summary>
        /// Hit-tests the layout at the point made relative to the text origin and moves the caret
        /// there; points with a negative coordinate are ignored.
        /// </summary>
        private void SetEditPosition(Point startPoint)
        {
            var point = startPoint;
            if (point.X < 0 || point.Y < 0)
            {
                return;
            }
            _EditPlace = _formulaText.TextLayout.GetEditPlace(new Point(point.X - contentOffset.X, point.Y - contentOffset.Y));
            var editPoint = GetAbsolutePoint(_EditPlace.GetEditPoint(CaretSize));
            SetEditPoint(editPoint);
        }

        /// <summary>
        /// Moves the edit place one line up or down and then to the place on that line nearest the
        /// caret's X. At the first or last line the line stays the same and only the X snapping
        /// applies.
        /// </summary>
        private void getUpDownStartPoint(MoveDirection direction)
        {
            if (null == _formulaText)
            {
                return;
            }

            if (_lines.Count == 0)
            {
                return;
            }
            var currentLineNum = _EditPlace.LineNum;
            if (direction == MoveDirection.Up)
            {
                if (currentLineNum > 0)
                {
                    _EditPlace.LineNum -= 1;
                }
            }
            else
            {
                if (currentLineNum < _lines.Count - 1)
                {
                    _EditPlace.LineNum += 1;
                }
            }
            var currentPosition = GetRelativePoint(EditPosition);
            _formulaText.TextLayout.GetOtherLineNearestPlace(_EditPlace, CaretSize, currentPosition, out var editPoint);
            editPoint = GetAbsolutePoint(editPoint);

            SetEditPoint(editPoint);
        }

        private Point GetRelativePoint(Point point)
        {
            return new Point(point.X - contentOffset.X, point.Y - contentOffset.Y);
        }

        private Point GetAbsolutePoint(Point point)
        {
            return new Point(point.X + contentOffset.X, point.Y + contentOffset.Y);
        }

        /// <summary>
        /// Moves the caret one step, entering a formula when one lies in that direction. Moving
        /// left enters a formula at its end and moving right at its start; moving vertically lands
        /// at its start or end when the caret X lies outside it, and otherwise at the caret X on
        /// the formula's vertical middle.
        /// </summary>
        private void MoveCaretWithDirection(MoveDirection direction)
        {
            if (null == _EditPlace)
            {
                return;
            }
            // Without Shift, the formulas' caret info and the association are cleared too; with
            // Shift only the selection anchors are, so the selection can be extended below.
            var needClear = !(Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift));
            ClearSelectionState(needClear);
            var suggestedBlock = FindSuggestedBlock(direction);
            if (suggestedBlock is FormulaBlock formulaAtom)
            {
                ChangeActiveFormula(formulaAtom.Formula);
                switch (direction)
                {
                    case MoveDirection.Left:
                        {
                            formulaAtom.Formula.MoveCaretToFormulaEndLocation();
                        }
                        break;

                    case MoveDirection.Right:
                        {
                            formulaAtom.Formula.MoveCaretToFormulaStartLocation();
                        }
                        break;

                    case MoveDirection.Up:
                    case MoveDirection.Down:
                        {
                            var currentPoint = Caret.Position;
                            ActiveFormula = formulaAtom.Formula;
                            if (currentPoint.X < ActiveFormula.Location.X)
                            {
                                formulaAtom.Formula.MoveCaretToFormulaStartLocation();
                            }
                            else if (currentPoint.X > ActiveFormula.Location.X + ActiveFormula.FormulaWidth)
                            {
                                formulaAtom.Formula.MoveCaretToFormulaEndLocation();
                            }
                            else
                            {
                                // Y is moved to the formula's vertical middle so the point falls
                                // inside the formula whatever line the caret came from.
                                currentPoint = new Point(currentPoint.X, ActiveFormula.Location.Y + ActiveFormula.FormulaHeight / 2);
                                ActiveFormula.BeginEditWithLocation(currentPoint);
                            }
                        }
                        break;

                    default:
                        break;
                }
                formulaAtom.Formula.UpdateCaretStartIndex();
            }
            else
            {
                switch (direction)
                {
                    case MoveDirection.Left:
                        {
                            MoveLeft();
                        }
                        break;

                    case MoveDirection.Right:
                        {
                            MoveRight();
                        }
                        break;

                    case MoveDirection.Up:
                        {
                            MoveEditLocationTo(MoveDirection.Up);
                        }
                        break;

                    case MoveDirection.Down:
                        {
                            MoveEditLocationTo(MoveDirection.Down);
                        }
                        break;
                }
            }

            // With Shift, the selection grows from the anchor to the new caret's vertical middle,
            // or to the formula caret when one is active; otherwise the anchor is dropped and the
            // association refreshed.
            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            {
                var currentPositionPoint = Caret.Position;
                var currentPoint = new Point(currentPositionPoint.X, currentPositionPoint.Y + Caret.Height / 2);
                if (null != ActiveFormula)
                {
                    currentPoint = ActiveFormula.GetCaretPoint();
                }
                MixedSelectionWithPoint(MoveStartPoint, currentPoint);
            }
            else
            {
                MoveStartPoint = new Point(-1, -1);
                SendAssociate(GetAssosiateText());
            }
        }

        private void MoveLeft()
        {
            Point startPoint = getLeftRightStartPoint(MoveDirection.Left);
            SetEditPoint(startPoint);
        }

        private void MoveRight()
        {
            Point startPoint = getLeftRightStartPoint(MoveDirection.Right);
            SetEditPoint(startPoint);
        }

        /// <summary>
        /// Steps _EditPlace one position left or right and returns its absolute caret point. Lines
        /// ending in an EndofLineMark are hard breaks whose mark characters lie between the lines;
        /// lines without one are soft wraps, where the end of a line and the start of the next are
        /// the same text position.
        /// </summary>
        private Point getLeftRightStartPoint(MoveDirection direction)
        {
            if (null == _EditPlace)
            {
                return GetAbsolutePoint(new Point(0, 0));
            }
            int currentLineNum = _EditPlace.LineNum;
            int indexAtLine = _EditPlace.IndexAtLine;

            if (direction == MoveDirection.Left)
            {
                // At the very start of the text the caret stays.
                if (currentLineNum == 0 && indexAtLine == 0)
                {
                    return EditPosition;
                }
                else if (indexAtLine == 0)
                {
                    if (currentLineNum > 0)
                    {
                        // From the start of a line after a hard break, the caret goes to the end
                        // of the previous line's content. After a soft wrap, index Length would be
                        // the same text position the caret is already at, so Length - 1 is used;
                        // for a previous line of length 1 or less only the line changes.
                        if (_lines[currentLineNum - 1].EndofLineMark != null)
                        {
                            _EditPlace.IndexAtLine = _lines[currentLineNum - 1].Length;
                        }
                        else
                        {
                            if (_lines[currentLineNum - 1].Length > 1)
                            {
                                _EditPlace.IndexAtLine = _lines[currentLineNum - 1].Length - 1;
                            }
                        }
                        _EditPlace.LineNum--;
                    }
                }
                else
                {
                    _EditPlace.IndexAtLine--;
                }
            }
            else
            {
                // At or beyond the end of the text the caret stays.
                if (_EditPlace.LocationCount() >= m_originalText.Length)
                {
                    return EditPosition;
                }
                // At a line end: after a hard break the caret skips the mark to the start of the
                // next line; after a soft wrap, index 0 of the next line equals the current
                // position, so index 1 is used.
                if (indexAtLine == _lines[currentLineNum].Length)
                {
                    if (_lines[currentLineNum].EndofLineMark != null)
                    {
                        _EditPlace.LineNum++;
                        _EditPlace.IndexAtLine = 0;
                    }
                    else if (currentLineNum < _lines.Count - 1)
                    {
                        _EditPlace.LineNum++;
                        _EditPlace.IndexAtLine = 1;
                    }
                }
                else if (indexAtLine == _lines[currentLineNum].Length - 1)
                {
                    if (_lines[currentLineNum].EndofLineMark != null)
                    {
                        _EditPlace.IndexAtLine++;
                    }
                    else if (currentLineNum < _lines.Count - 1)
                    {
                        _EditPlace.LineNum++;
                        _EditPlace.IndexAtLine = 0;
                    }
                    else
                    {
                        _EditPlace.IndexAtLine++;
                    }
                }
                else
                {
                    _EditPlace.IndexAtLine++;
                }
            }
            var point = _EditPlace.GetEditPoint(CaretSize);
            return GetAbsolutePoint(point);
        }

        /// <summary>
        /// Positions the caret visual. An active formula overrides the given point with its own
        /// caret point, and the caret is shown and CaretPositionChanged raised only while editing.
        /// </summary>
        private void SetEditPoint(Point editPoint)
        {
            if (null != ActiveFormula)
            {
                editPoint = ActiveFormula.GetCaretPoint();
            }
            EditPosition = editPoint;
            SetCaretHeight(CaretSize);
            if (IsEdting)
            {
                Caret.Show();
                CaretPositionChanged?.Invoke();
            }
            else
            {
                Caret.Hide();
            }
        }

        /// <summary>
        /// The given height is applied first and then replaced by the formula's caret height while
        /// a formula is active.
        /// </summary>
        private void SetCaretHeight(double height)
        {
            Caret.Height = height;
            if (null != ActiveFormula)
            {
                Caret.Height = ActiveFormula.GetCaretHeight();
            }
        }

        /// <summary>
        /// Home goes to index 0 of the current line; with Shift held, the formulas' selection
        /// anchors survive so the selection can be extended.
        /// </summary>
        private void MoveCaretToLineStart()
        {
            var needClear = !(Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift));
            ClearSelectionState(needClear);
            _EditPlace.IndexAtLine = 0;
            var point = GetAbsolutePoint(_EditPlace.GetEditPoint(CaretSize));
            SetEditPoint(point);
        }

        /// <summary>
        /// End goes to index Length of the current line, after its last character.
        /// </summary>
        private void MoveCaretToLineEnd()
        {
            var needClear = !(Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift));
            ClearSelectionState(needClear);
            _EditPlace.IndexAtLine = _lines[_EditPlace.LineNum].Length;
            SetEditPoint(GetAbsolutePoint(_EditPlace.GetEditPoint(CaretSize)));
        }

        /// <summary>
        /// Returns the block the caret would move into. Left and right return the block holding the
        /// adjacent character, text or formula, and the caller checks for a FormulaBlock; up and
        /// down return only a formula block. An invalid line or index gives null.
        /// </summary>
        private BlockBase FindSuggestedBlock(MoveDirection moveDirection)
        {
            var currentLineNum = _EditPlace.LineNum;
            var indexAtLine = _EditPlace.IndexAtLine;
            BlockBase blockBase = null;
            if (_EditPlace.Lines.Count == 0)
            {
                return blockBase;
            }
            if (currentLineNum < 0 || currentLineNum >= _EditPlace.Lines.Count)
            {
                return blockBase;
            }
            if (indexAtLine < 0)
            {
                return blockBase;
            }
            switch (moveDirection)
            {
                case MoveDirection.Left:
                    {
                        blockBase = FindSuggestedBlockWhenDirectionLeft();
                    }
                    break;

                case MoveDirection.Right:
                    {
                        blockBase = FindSuggestedBlockWhenDirectionRight();
                    }
                    break;

                case MoveDirection.Up:
                case MoveDirection.Down:
                    {
                        var currentPoint = Caret.Position;
                        var currentBlockBase = FindSuggestedBlockWhenDirectionUpOrDown(moveDirection, currentPoint.X, out var i);
                        if (currentBlockBase is FormulaBlock)
                        {
                            blockBase = currentBlockBase;
                        }
                    }
                    break;
            }
            return blockBase;
        }

        private BlockBase FindSuggestedBlockWhenDirectionLeft()
        {
            BlockBase blockBase = null;
            var currentLineNum = _EditPlace.LineNum;
            var indexAtLine = _EditPlace.IndexAtLine;
            var location = 0;
            for (int i = 0; i < currentLineNum; i++)
            {
                var runline = _EditPlace.Lines[i];
                location += runline.Length;
                if (runline.EndofLineMark != null)
                {
                    location += runline.EndofLineMark.Length;
                }
            }
            location += indexAtLine - 1;

            for (int i = 0; i < _EditPlace.Lines.Count; i++)
            {
                var returnBlockBase = _EditPlace.Lines[i].Blocks.FirstOrDefault(p => location >= p.Location && (location < p.Location + p.Length));
                if (null != returnBlockBase)
                {
                    blockBase = returnBlockBase;
                    break;
                }
            }

            return blockBase;
        }

        /// <summary>
        /// Finds the block holding the character just after the caret. The index is computed as in
        /// the left case but plus one, and the test Location &lt; index &lt;= Location + Length
        /// matches the block starting at the caret: with index 11, a one-character formula at 10
        /// qualifies.
        /// </summary>
        private BlockBase FindSuggestedBlockWhenDirectionRight()
        {
            if (null == _EditPlace)
            {
                return null;
            }
            BlockBase blockBase = null;
            var currentLineNum = _EditPlace.LineNum;
            var indexAtLine = _EditPlace.IndexAtLine;
            var location = 0;
            for (int i = 0; i < currentLineNum; i++)
            {
                var runline = _EditPlace.Lines[i];
                location += runline.Length;
                if (runline.EndofLineMark != null)
                {
                    location += runline.EndofLineMark.Length;
                }
            }
            location += indexAtLine + 1;

            for (int i = 0; i < _EditPlace.Lines.Count; i++)
            {
                var returnBlockBase = _EditPlace.Lines[i].Blocks.FirstOrDefault(p => location > p.Location && (location <= p.Location + p.Length));
                if (null != returnBlockBase)
                {
                    blockBase = returnBlockBase;
                    break;
                }
            }
            return blockBase;
        }

        /// <summary>
        /// Looks one line above or below the edit place for the block under pointX, converted to
        /// text coordinates; returns null beyond the first or last line.
        /// </summary>
        private BlockBase FindSuggestedBlockWhenDirectionUpOrDown(MoveDirection moveDirection, double pointX, out int indexAtLine)
        {
            BlockBase blockBase = null;
            indexAtLine = 0;
            var point = GetRelativePoint(new Point(pointX, 0));

            if (null == _EditPlace)
            {
                return blockBase;
            }
            var currentLineNum = _EditPlace.LineNum;
            if (moveDirection == MoveDirection.Up)
            {
                currentLineNum--;
            }
            else if (moveDirection == MoveDirection.Down)
            {
                currentLineNum++;
            }
            if (currentLineNum < 0 || currentLineNum >= _EditPlace.Lines.Count)
            {
                return blockBase;
            }
            blockBase = FindBlockBaseByLineNumAndLocationX(currentLineNum, point.X, out indexAtLine);
            return blockBase;
        }

        /// <summary>
        /// Walks a line's blocks from left to right, adding each text character's advance width or
        /// each formula's width, and returns the block under pointX. indexAtLine ends as the number
        /// of characters passed, including the one hit. A point left of the line returns the first
        /// block at index 0, one past its right end the last block at index Length; pointX 0 or an
        /// empty line gives null.
        /// </summary>
        public BlockBase FindBlockBaseByLineNumAndLocationX(int lineNum, double pointX, out int indexAtLine)
        {
            BlockBase blockBase = null;
            indexAtLine = 0;

            if (null == _EditPlace)
            {
                return null;
            }

            if (_EditPlace.Lines.Count == 0)
            {
                return null;
            }
            if (pointX < 0)
            {
                return null;
            }
            if (lineNum < 0)
            {
                return null;
            }

            var runline = _EditPlace.Lines[lineNum];
            var blocks = runline.Blocks;
            if (blocks.Count == 0 || pointX == 0)
            {
                return blockBase;
            }
            var lineLocation = runline.Location;
            var currentWidth = runline.X;
            if (pointX <= currentWidth)
            {
                return blocks[0];
            }
            if (pointX >= currentWidth + runline.Width)
            {
                indexAtLine = runline.Length;
                return blocks.Last();
            }
            for (int i = 0; i < blocks.Count; i++)
            {
                var atom = blocks[i];
                if (atom is TextBlock textAtom)
                {
                    var textStart = textAtom.Range.Start;
                    var textEnd = textAtom.Range.End;
                    for (int j = 0; j < textAtom.Length; j++)
                    {
                        // Only characters whose absolute index lies in this text block are
                        // measured, and atomIndex is the character's offset within the block.
                        // Example: widths 7 and 8 starting at X 0 with pointX 10 return this block
                        // with indexAtLine 2.
                        if (indexAtLine + lineLocation >= textStart && indexAtLine <= textEnd)
                        {
                            int atomIndex = indexAtLine + lineLocation - textStart;
                            var width = textAtom.m_advanceWidths[atomIndex];
                            var oldWidth = currentWidth;
                            var currentMaxWidth = currentWidth + width;
                            indexAtLine++;
                            if (pointX >= oldWidth && pointX <= currentMaxWidth)
                            {
                                return textAtom;
                            }
                            else
                            {
                                blockBase = textAtom;
                            }
                            currentWidth += width;
                        }
                    }
                }
                else if (atom is FormulaBlock formulaAtom)
                {
                    // A formula counts as one character of width formulaAtom.Width.
                    var oldWidth = currentWidth;
                    var currentMaxWidth = currentWidth + formulaAtom.Width;
                    indexAtLine++;
                    if (pointX >= oldWidth && pointX <= currentMaxWidth)
                    {
                        return formulaAtom;
                    }
                    else
                    {
                        blockBase = formulaAtom;
                    }
                    currentWidth += formulaAtom.Width;
                }
            }
            // If no block contained pointX, the last block passed is returned.
            return blockBase;
        }

        /// <summary>
        /// Finds the line under an absolute Y by adding line heights from contentOffset.Y, each
        /// line covering (top, bottom]. A point exactly at the top returns 0, and so do points
        /// above or below every line.
        /// </summary>
        public int FindLineNumOfLocation(Point pt)
        {
            int lineNum = 0;
            if (pt.Y == contentOffset.Y)
            {
                return lineNum;
            }
            double oldHeight = contentOffset.Y;
            double currentHeight = contentOffset.Y;
            for (int i = 0; i < _EditPlace.Lines.Count; i++)
            {
                var runline = _EditPlace.Lines[i];
                currentHeight += runline.Height;
                if (pt.Y > oldHeight && pt.Y <= currentHeight)
                {
                    lineNum = i;
                    break;
                }
                oldHeight += runline.Height;
            }
            return lineNum;
        }

        public BlockBase FindBlockBaseByLocation(Point pt, out int lineNum, out int indexAtLine)
        {
            indexAtLine = 0;
            lineNum = FindLineNumOfLocation(pt);
            var point = GetRelativePoint(pt);
            var blockBase = FindBlockBaseByLineNumAndLocationX(lineNum, point.X, out indexAtLine);
            return blockBase;
        }

        /// <summary>
        /// Left when the pointer is on a line above the anchor, or on the anchor's line left of the
        /// anchor X; right otherwise, which includes every line below.
        /// </summary>
        public Direction GetSelectDirection(int startMoveLineNum, int currentMoveLineNum, Point pt)
        {
            Direction direction = Direction.Right;
            if (currentMoveLineNum < startMoveLineNum)
            {
                direction = Direction.Left;
            }
            else if (currentMoveLineNum == startMoveLineNum)
            {
                if (pt.X >= MoveStartPoint.X)
                {
                    direction = Direction.Right;
                }
                else
                {
                    direction = Direction.Left;
                }
            }
            return direction;
        }

        /// <summary>
        /// Absolute point where a formula selection starts when a drag enters the block: its left
        /// edge for a rightward drag and its right edge for a leftward one, at the top of the
        /// block's line. The Y is the sum of the heights of the lines before it.
        /// </summary>
        public Point GetFormulaBlockStartLocation(FormulaBlock formulaBlock, Direction direction)
        {
            var point = new Point();
            if (null == _EditPlace)
            {
                return point;
            }
            double currentLineVerticalLocation = 0;
            for (int i = 0; i < _EditPlace.Lines.Count; i++)
            {
                var runline = _EditPlace.Lines[i];
                if (formulaBlock.Line == runline)
                {
                    break;
                }
                currentLineVerticalLocation += runline.Height;
            }
            double horizontalLocation = formulaBlock.X;
            if (direction == Direction.Left)
            {
                horizontalLocation += formulaBlock.Width;
            }
            point = new Point(horizontalLocation, currentLineVerticalLocation);
            point = GetAbsolutePoint(point);
            return point;
        }

        /// <summary>
        /// Marks every formula as uncovered and empties the selected-formula list; GetSelection
        /// recomputes both afterwards.
        /// </summary>
        private void SetAllFormulasToNoneCoverType()
        {
            if (Formulas.Count > 0)
            {
                _SelectedFormulas = new List<FormulaBlock>();
                Formulas.ForEach(
                    formulaBlock =>
                    {
                        formulaBlock.Formula.SelectCoverType = SelectCoverType.None;
                    }
            );
            }
        }

        /// <summary>
        /// Marks every formula as fully covered and selected, as SelectAll needs.
        /// </summary>
        private void SetAllFormulasToCompletelyCoverType()
        {
            if (Formulas.Count > 0)
            {
                _SelectedFormulas = new List<FormulaBlock>();
                Formulas.ForEach(
                    formulaBlock =>
                    {
                        formulaBlock.Formula.SelectCoverType = SelectCoverType.Completely;
                    }
            );
                _SelectedFormulas.AddRange(Formulas);
            }
        }

        private void UpdateFormulasSelectCoverInfo()
        {
            if (Formulas.Count > 0)
            {
                Formulas.ForEach(
                    formulaBlock =>
                    {
                        UpdateFormulaSelectCoverStatus(formulaBlock.Formula);
                    }
                );
            }
        }

        private void UpdateFormulaSelectCoverStatus(Formula formula)
        {
            var rangeStart = _SelectedRange.Start;
            var rangeEnd = _SelectedRange.End;
            if (Math.Abs(rangeEnd - rangeStart) == 0)
            {
                formula.SelectCoverType = SelectCoverType.None;
            }
            else if (rangeEnd <= formula.Index || rangeStart >= formula.Index + 1)
            {
                formula.SelectCoverType = SelectCoverType.None;
            }
            else if (rangeStart < formula.Index && rangeEnd > formula.Index + 1)
            {
                formula.SelectCoverType = SelectCoverType.Completely;
            }
            else if (rangeStart <= formula.Index && rangeEnd >= formula.Index + 1 && ActiveFormula != formula)
            {
                if (formula.GetCurrentInsertLocation() == formula.FormulaString.Length && rangeEnd == formula.Index + 1)
                {
                    formula.SelectCoverType = SelectCoverType.Completely;
                }
                else if (formula.GetCurrentInsertLocation() == 0 && rangeStart == formula.Index)
                {
                    formula.SelectCoverType = SelectCoverType.Completely;
                }
                else
                {
                    formula.CheckSeletedCoverStatus();
                }
            }
            else
            {
                formula.CheckSeletedCoverStatus();
            }
        }

        /// <summary>
        /// Classifies how a selection between two absolute points covers each formula, or only the
        /// given one. Boundaries are floored relative X values: a formula at X 40.7 with width 20
        /// has boundaries 40 and 60, so a single-line selection from 30 to 65 covers it Completely.
        /// Identical points or a missing layout make the affected formulas None.
        /// </summary>
        private void UpdateFormulasSelectCoverInfo(Point pt1, Point pt2, Formula formula = null)
        {
            if (_EditPlace == null || _EditPlace.Lines.Count == 0 || pt1.Equals(pt2))
            {
                if (null == formula)
                {
                    SetAllFormulasToNoneCoverType();
                }
                else
                {
                    formula.SelectCoverType = SelectCoverType.None;
                }
                return;
            }
            pt1 = GetRelativePoint(pt1);
            pt2 = GetRelativePoint(pt2);

            GetLineNumOfPoint(pt1, out var startLineNum);
            GetLineNumOfPoint(pt2, out var endLineNum);
            //将方向调整到同一方向
            Point selectStartPoint = pt1;
            Point selectEndPoint = pt2;
            // The endpoints are swapped so that selectStartPoint is the earlier one; on the same
            // line with equal X nothing is changed.
            if (startLineNum > endLineNum)
            {
                selectStartPoint = pt2;
                selectEndPoint = pt1;
                int temp = startLineNum;
                startLineNum = endLineNum;
                endLineNum = temp;
            }
            else if (startLineNum == endLineNum)
            {
                if (pt1.X > pt2.X)
                {
                    selectStartPoint = pt2;
                    selectEndPoint = pt1;
                    int temp = startLineNum;
                    startLineNum = endLineNum;
                    endLineNum = temp;
                }
                else if (pt1.X == pt2.X)
                {
                    return;
                }
            }

            for (int i = 0; i < _EditPlace.Lines.Count; i++)
            {
                var runLine = _EditPlace.Lines[i];
                // A selection within one line: a formula inside both ends is Completely covered,
                // one outside either end is None, and one straddling an end is Partiaclly covered.
                if (i == startLineNum && i == endLineNum)
                {
                    runLine.Blocks.ForEach(
                        block =>
                        {
                            if (block is FormulaBlock formulaBlock)
                            {
                                if (null == formula || formula == formulaBlock.Formula)
                                {
                                    var leftBoundary = Math.Floor(formulaBlock.X);
                                    var rightBoundary = Math.Floor(formulaBlock.X + formulaBlock.Formula.FormulaWidth);
                                    if (leftBoundary >= selectStartPoint.X && rightBoundary <= selectEndPoint.X)
                                    {
                                        formulaBlock.Formula.SelectCoverType = SelectCoverType.Completely;
                                    }
                                    else if (leftBoundary >= selectEndPoint.X || rightBoundary <= selectStartPoint.X)
                                    {
                                        formulaBlock.Formula.SelectCoverType = SelectCoverType.None;
                                    }
                                    else
                                    {
                                        formulaBlock.Formula.SelectCoverType = SelectCoverType.Partiaclly;
                                    }
                                }
                            }
                        }
                    );
                }
                else if (i == startLineNum)
                {
                    // First line of a multi-line selection: everything from the start X to the
                    // line end counts, so a formula at or after the start is fully covered.
                    runLine.Blocks.ForEach(
                        block =>
                        {
                            if (block is FormulaBlock formulaBlock)
                            {
                                if (null == formula || formula == formulaBlock.Formula)
                                {
                                    var leftBoundary = Math.Floor(formulaBlock.X);
                                    var rightBoundary = Math.Floor(formulaBlock.X + formulaBlock.Formula.FormulaWidth);
                                    if (leftBoundary >= selectStartPoint.X)
                                    {
                                        formulaBlock.Formula.SelectCoverType = SelectCoverType.Completely;
                                    }
                                    else if (rightBoundary <= selectStartPoint.X)
                                    {
                                        formulaBlock.Formula.SelectCoverType = SelectCoverType.None;
                                    }
                                    else
                                    {
                                        formulaBlock.Formula.SelectCoverType = SelectCoverType.Partiaclly;
                                    }
                                }
                            }
                        }
                    );
                }
                else if (i == endLineNum)
                {
                    // Last line of a multi-line selection: everything before the end X counts.
                    runLine.Blocks.ForEach(
                        block =>
                        {
                            if (block is FormulaBlock formulaBlock)
                            {
                                if (null == formula || formula == formulaBlock.Formula)
                                {
                                    var leftBoundary = Math.Floor(formulaBlock.X);
                                    var rightBoundary = Math.Floor(formulaBlock.X + formulaBlock.Formula.FormulaWidth);
                                    if (leftBoundary >= selectEndPoint.X)
                                    {
                                        formulaBlock.Formula.SelectCoverType = SelectCoverType.None;
                                    }
                                    else if (rightBoundary <= selectEndPoint.X)
                                    {
                                        formulaBlock.Formula.SelectCoverType = SelectCoverType.Completely;
                                    }
                                    else
                                    {
                                        formulaBlock.Formula.SelectCoverType = SelectCoverType.Partiaclly;
                                    }
                                }
                            }
                        }
                    );
                }
                else if (i > startLineNum && i < endLineNum)
                {
                    // Lines strictly between the start and end lines are fully covered.
                    runLine.Blocks.ForEach(
                        block =>
                        {
                            if (block is FormulaBlock formulaBlock)
                            {
                                if (null == formula || formula == formulaBlock.Formula)
                                {
                                    formulaBlock.Formula.SelectCoverType = SelectCoverType.Completely;
                                }
                            }
                        }
                    );
                }
                else
                {
                    // Lines outside the selection are uncovered.
                    runLine.Blocks.ForEach(
                        block =>
                        {
                            if (block is FormulaBlock formulaBlock)
                            {
                                if (null == formula || formula == formulaBlock.Formula)
                                {
                                    formulaBlock.Formula.SelectCoverType = SelectCoverType.None;
                                }
                            }
                        }
                    );
                }
            }
        }

        private void GetLineNumOfPoint(Point pt, out int lineNum)
        {
            lineNum = 0;
            if (_EditPlace == null || _EditPlace.Lines.Count == 0)
            {
                return;
            }

            var verticalLocation = Math.Floor(pt.Y);
            double currentLineVerticalLocation = 0;
            for (int i = 0; i < _EditPlace.Lines.Count; i++)
            {
                var runline = _EditPlace.Lines[i];

                if (verticalLocation > currentLineVerticalLocation && verticalLocation <= runline.Height + currentLineVerticalLocation)
                {
                    lineNum = i;
                    return;
                }
                currentLineVerticalLocation += runline.Height;
            }
            if (verticalLocation > currentLineVerticalLocation)
            {
                lineNum = _EditPlace.Lines.Count - 1;
            }
        }

        private void ReSortPoint(ref Point pt1, ref Point pt2)
        {
            if (pt1.Equals(pt2))
            {
                return;
            }

            GetLineNumOfPoint(pt1, out var startLineNum);
            GetLineNumOfPoint(pt2, out var endLlineNum);
            //将方向调整到同一方向
            Point selectStartPoint = pt1;
            Point selectedEndPoint = pt2;
            if (startLineNum > endLlineNum)
            {
                selectStartPoint = pt2;
                selectedEndPoint = pt1;
            }
            else if (startLineNum == endLlineNum)
            {
                if (pt1.X > pt2.X)
                {
                    selectStartPoint = pt2;
                    selectedEndPoint = pt1;
                }
            }
            pt1 = selectStartPoint;
            pt2 = selectedEndPoint;
        }

        /// <summary>
        /// Selects the word at the caret on the current line, shifting the line-relative range by
        /// the line's text Location.
        /// </summary>
        private void selectWord()
        {
            var currentLineNum = _EditPlace.LineNum;
            var currentRunLine = _formulaText.TextLayout.GlyphRunLines[currentLineNum];

            var range = GetWordRangeAtCaret(currentRunLine);

            range = new Range(currentRunLine.Location + range.Start, range.Length);
            SelectByRange(range);
        }

        /// <summary>
        /// With empty text only the caret moves to the origin. Otherwise every formula is marked
        /// fully covered, the whole text is selected and the caret goes to the end of the last
        /// line.
        /// </summary>
        public void SelectAll()
        {
            if (string.IsNullOrEmpty(m_originalText))
            {
                SetEditPoint(GetAbsolutePoint(new Point(0, 0)));
                return;
            }
            SetAllFormulasToCompletelyCoverType();
            SelectByRange(new Range(0, m_originalText.Length));
            // The caret place is rebuilt from _lines and set to the end of the last line.
            _EditPlace = new TextPlace(_lines);
            _EditPlace.LineNum = _lines.Count - 1;
            var lastRunLine = _lines.Last();
            _EditPlace.IndexAtLine = lastRunLine.Length;
            var editPoint = _EditPlace.GetEditPoint(CaretSize);
            var absolutePoint = GetAbsolutePoint(editPoint);
            SetEditPoint(absolutePoint);
        }

        /// <summary>
        /// Expands from the caret over ASCII letters on both sides and returns a line-relative
        /// range. In "ab cd" with the caret at 1 it returns (0, 2), "ab". If the character before
        /// the caret is not a letter, only that character is selected; at index 0 before a
        /// non-letter, the one character after the caret is selected.
        /// </summary>
        private Range GetWordRangeAtCaret(GlyphRunLine line)
        {
            var location = line.Location;
            var length = line.Length;

            var caretLocation = _EditPlace.IndexAtLine;
            var hasstart = false;
            int start = 0;
            int end = 0;
            if (caretLocation != 0)
            {
                start = caretLocation - 1;
                end = caretLocation;
                for (int i = caretLocation - 1; i >= 0; i--)
                {
                    if (!IsLetterAtTextIndex(m_originalText, i + location))
                        break;

                    start = i;
                    hasstart = true;
                }
            }
            else
            {
                hasstart = true;
            }
            if (hasstart)
            {
                for (int i = caretLocation; i <= length; i++)
                {
                    end = i;
                    if (!IsLetterAtTextIndex(m_originalText, i + location))
                    {
                        if (end == 0)
                        {
                            end++;
                        }
                        break;
                    }
                }
            }
            return new Range(start, end - start);
        }

        /// <summary>
        /// True only for ASCII letters a to z and A to Z; an index at or past the end counts as a
        /// non-letter, which ends the word scans there.
        /// </summary>
        private bool IsLetterAtTextIndex(string originalText, int index)
        {
            if (index < originalText.Length)
            {
                char character = originalText.Substring(index, 1).ToCharArray()[0];
                if (character >= 'a' && character <= 'z' || (character >= 'A' && character <= 'Z'))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Recomputes the selected range and formulas for two absolute points. The layout supplies
        /// the range, formulas whose placeholder lies in [start, end) are selected, and their cover
        /// types are updated. The range is then trimmed of uncovered formulas at its ends, and only
        /// a non-empty result replaces it; with identical points the previous range is only trimmed
        /// again.
        /// </summary>
        private void GetSelection(Point startPoint, Point endPoint)
        {
            if (startPoint.X != endPoint.X || startPoint.Y != endPoint.Y)
            {
                _SelectedRange = _formulaText.TextLayout.GetSelectedRange(new Point(startPoint.X - contentOffset.X, startPoint.Y - contentOffset.Y),
                    new Point(endPoint.X - contentOffset.X, endPoint.Y - contentOffset.Y));
                var rangeStart = _SelectedRange.Start;
                var rangeEnd = _SelectedRange.End;
                _SelectedFormulas = new List<FormulaBlock>();
                foreach (var atom in Formulas)
                {
                    if (atom.Location >= rangeStart && atom.Location < rangeEnd)
                    {
                        _SelectedFormulas.Add(atom);
                    }
                }
                UpdateFormulasSelectCoverInfo(startPoint, endPoint, null);
            }
            var validRange = RegulateSelectRange(_SelectedRange);
            if (validRange.Length > 0)
            {
                _SelectedRange = validRange;
            }
        }

        private double GetLocationYOfRunLine(GlyphRunLine glyphRunLine)
        {
            double locationY = 0;
            if (null == glyphRunLine)
            {
                return locationY;
            }
            if (null != _EditPlace)
            {
                if (_EditPlace.Lines.Count > 0)
                {
                    for (int i = 0; i < _EditPlace.Lines.Count; i++)
                    {
                        var runline = _EditPlace.Lines[i];
                        if (runline == glyphRunLine)
                        {
                            break;
                        }
                        locationY += runline.Height;
                    }
                }
            }
            return locationY;
        }

        /// <summary>
        /// Paints a range: the text rectangles from the layout plus each selected formula's own
        /// selection rectangles, converted to text coordinates. Rectangles on one line are merged
        /// when more than one character is selected. An empty range clears the selection instead,
        /// and formulas left uncovered lose their boxes.
        /// </summary>
        private void SelectByRange(Range range)
        {
            var validRange = RegulateSelectRange(range);
            if (validRange.Length > 0)
            {
                range = validRange;
            }
            if (range.Length > 0)
            {
                var rects = _formulaText.TextLayout.GetSelectedRect(range);
                _SelectedRange = range;
                _SelectionRects = rects;
                List<Rect> validRects = new List<Rect>();
                if (_SelectionRects != null)
                {
                    validRects.AddRange(_SelectionRects);
                }
                if (null != _SelectedFormulas)
                {
                    foreach (var atom in _SelectedFormulas)
                    {
                        // Formulas strictly inside the range, not at its first or last character,
                        // are told they are wholly selected.
                        if (atom.Location > range.Start && atom.Location < range.End - 1)
                        {
                            atom.Formula.CheckCaretSourceWhileAllSelected();
                        }
                        var formularects = atom.Formula.GetSelectedRects();
                        if (null != formularects && formularects.Count != 0)
                        {
                            foreach (var rect in formularects)
                            {
                                validRects.Add(new Rect(GetRelativePoint(rect.TopLeft), rect.Size));
                            }
                        }
                    }
                }
                // A selection of a single character keeps its rectangles unmerged.
                if (_SelectedRange.Length > 1)
                {
                    PutSameLineRectsTogether(ref validRects);
                }
                RenderSelection(validRects);
            }
            else
            {
                ClearSelectionState(false);
            }
            foreach (var item in Formulas)
            {
                if (item.Formula.SelectCoverType == SelectCoverType.None)
                {
                    item.Formula.ClearSelectionBoxes();
                }
            }
        }

        /// <summary>
        /// Removes an uncovered formula's placeholder from either end of a range. Example: (5, 4)
        /// with an uncovered formula at 5 becomes (6, 3); one at 8 instead shortens it to (5, 3).
        /// The length never goes below 0.
        /// </summary>
        private Range RegulateSelectRange(Range range)
        {
            if (range.Length == 0)
            {
                return range;
            }
            int start = range.Start;
            int length = range.Length;
            foreach (var item in Formulas)
            {
                if (item.Location == range.Start)
                {
                    if (item.Formula.SelectCoverType == SelectCoverType.None)
                    {
                        start++;
                        length--;
                    }
                }
                else
                {
                    if (item.Location + 1 == range.Start + range.Length && item.Formula.SelectCoverType == SelectCoverType.None)
                    {
                        length--;
                    }
                }
            }
            length = length < 0 ? 0 : length;
            return new Range(start, length);
        }

        /// <summary>
        /// Replaces the rectangles on each line with one rectangle spanning from the leftmost left
        /// edge to the rightmost right edge at full line height; a rectangle belongs to a line when
        /// its vertical center lies within it. Rectangles from 10 to 30 and from 50 to 70 on a
        /// 20-high first line become one at X 10, width 60, Y 0, height 20. If no line gets a
        /// rectangle, the list is left as it was.
        /// </summary>
        private void PutSameLineRectsTogether(ref List<Rect> rects)
        {
            if (_EditPlace != null)
            {
                if (_EditPlace.Lines.Count > 0)
                {
                    var modifyRects = new List<Rect>();
                    var currentLineTop = 0d;
                    for (int i = 0; i < _EditPlace.Lines.Count; i++)
                    {
                        var runline = _EditPlace.Lines[i];
                        var sameLiensRects = new List<Rect>();
                        var currentLineBottom = currentLineTop + runline.Height;
                        foreach (var rect in rects)
                        {
                            var rectCenterY = rect.Y + rect.Height / 2;
                            if (rectCenterY >= currentLineTop && rectCenterY <= currentLineBottom)
                            {
                                sameLiensRects.Add(rect);
                            }
                        }
                        if (sameLiensRects.Count > 0)
                        {
                            // minX starts at the line's right edge as a high value for the minimum
                            // search. That is safe because no rectangle on the line lies past it.
                            var minX = runline.X + runline.Width;
                            var maxRight = 0d;
                            for (int j = 0; j < sameLiensRects.Count; j++)
                            {
                                var item = sameLiensRects[j];
                                if (item.X < minX)
                                {
                                    minX = item.X;
                                }
                                if (item.X + item.Width > maxRight)
                                {
                                    maxRight = item.X + item.Width;
                                }
                            }
                            var maxWidth = maxRight - minX;
                            var modifyRect = new Rect(minX, currentLineTop, maxWidth, runline.Height);
                            modifyRects.Add(modifyRect);
                        }
                        currentLineTop += runline.Height;
                    }
                    if (modifyRects.Count > 0)
                    {
                        rects = modifyRects;
                    }
                }
            }
        }

        /// <summary>
        /// Clears text and formula selection. With needClearFormulaCaretSource the formulas also
        /// lose their caret info and the association is closed; otherwise only their selection
        /// sources are reset. The editor is re-rendered either way.
        /// </summary>
        public void ClearSelectionState(bool needClearFormulaCaretSource = false)
        {
            ClearCharSelection();
            ClearFormulaSelection();
            if (Formulas != null && Formulas.Count > 0)
            {
                foreach (var item in Formulas)
                {
                    if (needClearFormulaCaretSource)
                    {
                        item.Formula.ClearCaretInfo();
                    }
                    else
                    {
                        item.Formula.ClearCaretSelectSource();
                    }
                }
            }
            if (needClearFormulaCaretSource)
            {
                SendAssociate(null);
            }
            Render(Size);
        }

        public void ClearFormulaCaretSelectionInfo()
        {
            if (Formulas != null && Formulas.Count > 0)
            {
                foreach (var item in Formulas)
                {
                    item.Formula.ClearSelectionStartInfo();
                }
            }
        }

        /// <summary>
        /// Empties the selected-formula list and clears IsSelected and the boxes on formulas that
        /// had it.
        /// </summary>
        private void ClearFormulaSelection()
        {
            _SelectedFormulas = new List<FormulaBlock>();
            RenderFormulaSelection(_SelectedFormulas, false);
        }

        /// <summary>
        /// The empty highlight is drawn before the range is reset; RenderSelection also re-renders
        /// the whole editor.
        /// </summary>
        private void ClearCharSelection()
        {
            _SelectionRects = new List<Rect>();
            RenderSelection(_SelectionRects);
            _SelectedRange = new Range();
        }

        private bool KeyboardSelection(Key key)
        {
            bool selected = false;
            if (_EditPlace == null)
            {
                return false;
            }

            int location = _EditPlace.LocationCount();
            int endLocation = location;
            if (_SelectedRange.Length > 0)
            {
                if (location == _SelectedRange.Start)
                {
                    endLocation = _SelectedRange.End;
                }
                else
                {
                    endLocation = _SelectedRange.Start;
                }
            }
            if (key == Key.Left)
            {
                ClearSelectionState(false);
                MoveEditLocationTo(MoveDirection.Left);
                selected = true;
            }
            else if (key == Key.Right)
            {
                ClearSelectionState(false);
                MoveEditLocationTo(MoveDirection.Right);
                selected = true;
            }
            else if (key == Key.Up)
            {
                ClearSelectionState(false);
                MoveEditLocationTo(MoveDirection.Up);
                selected = true;
            }
            else if (key == Key.Down)
            {
                ClearSelectionState(false);
                MoveEditLocationTo(MoveDirection.Down);
                selected = true;
            }
            if (selected)
            {
                location = _EditPlace.LocationCount();
                Range range = new Range();
                if (location > endLocation)
                {
                    range = new Range(endLocation, location - endLocation);
                }
                else
                {
                    range = new Range(location, endLocation - location);
                }
                SelectByRange(range);
            }

            return selected;
        }

        /// <summary>
        /// Sets IsSelected on the formulas in _SelectedFormulas and clears both the flag and the
        /// boxes of previously selected formulas that are no longer in it.
        /// </summary>
        private void RenderFormulaSelection(List<FormulaBlock> formulaAtoms, bool shouldInactive)
        {
            foreach (var formulaAtom in Formulas)
            {
                if (_SelectedFormulas.Contains(formulaAtom))
                {
                    formulaAtom.Formula.IsSelected = true;
                }
                else
                {
                    if (formulaAtom.Formula.IsSelected == true)
                    {
                        formulaAtom.Formula.ClearSelectionBoxes();
                        formulaAtom.Formula.IsSelected = false;
                    }
                }
            }
        }

        #region Insert

        /// <summary>
        /// 插入公式
        /// </summary>
        /// <param name="latexInfo">公式的latex及相关业务参数</param>
        /// <param name="isAssociate">是否联想</param>
        /// <param name="insertOffset">插入偏移量</param>
        /// <returns>true 插入成功--false 插入失败</returns>
        public bool InsertFormulaWithUndo(LatexInfo latexInfo, bool isAssociate = false, bool caretAtStart = false, int insertOffset = 0)
        {
            // Inserts a formula for latexInfo at the caret, shifted by insertOffset, and returns
            // whether it succeeded. Without a caret place, one is built from the current lines so
            // the insert location can be computed.
            if (null == _EditPlace)
            {
                _EditPlace = new TextPlace(_lines);
            }
            if (null == latexInfo)
            {
                return false;
            }

            // insertOffset lets the associating recursion aim past a bracket absorbed after the
            // caret.
            var insertLocation = _EditPlace.LocationCount();
            insertLocation += insertOffset;
            var latex = latexInfo.Latex;
            var replaceRange = latexInfo.ReplaceRange;
            var movefor = latexInfo.MoveFor;
            // An active formula inserts the latex itself, as a replacement of its own text when
            // associating.
            if (null != ActiveFormula)
            {
                return ActiveFormula.InsertStringByAssoicate(latex, isAssociate, replaceRange, movefor);
            }
            bool success = false;
            RunAndRegisterUndoAction(() =>
            {
                try
                {
                    Range oldRange = new Range();
                    // In plain text the replaced characters end at the caret: with the caret at 10
                    // and a ReplaceRange length of 3, they are (7, 3).
                    replaceRange = new Range(insertLocation - replaceRange.Length, replaceRange.Length);

                    // Replaced characters up to and including the last associated formula's
                    // placeholder are not deleted as text but passed on to insertFormula as
                    // oldRange. With the range starting at 7 and that formula at 8, two characters
                    // go to oldRange and the text range shrinks to (9, 1).
                    if (null != m_lastAssociateFormula)
                    {
                        var baseIndex = insertLocation - replaceRange.Length;
                        var maxLength = m_lastAssociateFormula.Location + 1 - baseIndex;
                        if (maxLength > 0)
                        {
                            if (maxLength > replaceRange.Length)
                            {
                                maxLength = replaceRange.Length;
                            }
                            oldRange = new Range(0, maxLength);
                            replaceRange = new Range(replaceRange.Start + maxLength, replaceRange.Length - maxLength);
                        }
                    }

                    // needCombineFormula is false, so the deletion does not merge the formulas
                    // around the caret before the new latex is placed.
                    RemoveTextAndClearSelection(replaceRange, false);
                    // When associating, the letters and digits just before the replaced text are
                    // folded into the latex and the insertion restarts with that longer replace
                    // range; a closing bracket right after the caret may be absorbed too, in which
                    // case insertOffset moves the range end one past the caret.
                    if (!string.IsNullOrEmpty(latex) && isAssociate)
                    {
                        var mathTextRange = GetNumOrLetterRangeBeforeInsertLocation(replaceRange.Start, 0);
                        int moveDistance = 0;
                        var mathText = GetLatexForMathText(FormulaEnterType.Expression, mathTextRange, ref moveDistance);
                        if (!string.IsNullOrEmpty(mathText))
                        {
                            int loc = replaceRange.Start;
                            insertOffset = 0;
                            if (m_originalText.Length > loc)
                            {
                                mathText = GetCompleteMathTextForBracket(mathText, loc, ref mathTextRange, out insertOffset);
                                movefor += insertOffset;
                            }
                            if (insertOffset > 0 && mathText.Length > insertOffset)
                            {
                                latex = mathText.Insert(mathText.Length - insertOffset, " " + latex);
                            }
                            else
                            {
                                if (insertOffset > 0)
                                {
                                    Logger.LogError($"插入内容异常：原文： {mathText} --- 偏移量：{insertOffset} --- 插入内容 {latex}");
                                }
                                latex = mathText + " " + latex;
                            }
                            // Only the length of mathTextRange matters here: the recursive call
                            // rebuilds the range so that it ends at the caret plus insertOffset.
                            LatexInfo linfo = new LatexInfo(latex, mathTextRange, movefor);

                            success = InsertFormulaWithUndo(linfo, false, false, insertOffset);
                            return;
                        }
                    }
                    insertFormula(latex, movefor, caretAtStart, oldRange);
                    success = true;
                }
                catch (Exception ex)
                {
                    Logger.LogException("插入公式内容出错", ex);
                    success = false;
                }
            });
            // success is set inside the undo action, which RunAndRegisterUndoAction runs
            // synchronously before returning.
            return success;
        }

        /// <summary>
        /// 插入文字
        /// </summary>
        public void InsertTextWithUndo(string str, Range replaceRange)
        {
            // Inserts text at the caret, replacing the replaceRange.Length characters before it.
            // With the caret at 12 and length 2, the characters (10, 2) are removed, which leaves
            // the caret at 10 for the insertion. An active formula takes the text instead.
            if (null != ActiveFormula)
            {
                ActiveFormula.InsertStringByAssoicate(str, false, replaceRange);
            }
            else
            {
                var insertLocation = _EditPlace.LocationCount();
                replaceRange = new Range(insertLocation - replaceRange.Length, replaceRange.Length);
                if (!string.IsNullOrEmpty(str))
                {
                    RunAndRegisterUndoAction(() =>
                    {
                        if (null != ActiveFormula)
                        {
                            ActiveFormula.InsertStringByAssoicate(str, false, replaceRange);
                            return;
                        }

                        if (replaceRange.Length > 0)
                        {
                            ClearSelectionState(true);
                            RemoveText(replaceRange);
                        }
                        else
                        {
                            ClearSelectionWithRevert();
                        }
                        InsertText(str, insertLocation);
                    });
                }
            }
        }

        /// <summary>
        /// Adds latex at the caret. A formula ending right before the caret takes priority and
        /// receives the latex at its end; otherwise a formula starting at the caret receives it at
        /// its start. With neither, a space placeholder is inserted, a new formula is created on it
        /// and activated, the layout is rebuilt, the caret moves movefor steps into it and
        /// association starts.
        /// </summary>
        private void insertFormula(string latex, int movefor, bool caretAtStart = false, Range replaceRange = default(Range))
        {
            //文字插入的位置
            var insert = _EditPlace.LocationCount();
            ClearSelectionState(true);

            //公式插入的位置
            bool useOld = false;
            Formula oldFormula = null;
            if (null != Formulas && Formulas.Count > 0)
            {
                // Blocks are checked in location order, and the loop stops at the first formula
                // ending right before the caret.
                foreach (var item in Formulas.ToList().OrderBy(s => s.Location))
                {
                    if (item.Location == insert - 1)
                    {
                        oldFormula = item.Formula;
                        useOld = true;
                        break;
                    }
                    if (item.Location == insert)
                    {
                        oldFormula = item.Formula;
                    }
                }
            }

            if (null != oldFormula)
            {
                ChangeActiveFormula(oldFormula);
                if (useOld)
                {
                    oldFormula.MoveCaretToFormulaEndLocation();
                }
                else
                {
                    oldFormula.MoveCaretToFormulaStartLocation();
                }
                oldFormula.InsertString(latex, false, movefor, replaceRange);
            }
            else
            {
                // The placeholder goes in first, so UpdateFormulaIndex shifts only the existing
                // formulas and the new block keeps the caret index.
                addTextToLines(" ");
                var currentformula = AddFormulaAtom(latex, insert, FontSize);
                ChangeActiveFormula(currentformula);
                UpdateContentRender();
                if (!String.IsNullOrEmpty(latex))
                {
                    // An empty formula needs no caret steps.
                    currentformula.MoveFor(movefor);
                }
                if (caretAtStart)
                {
                    currentformula.MoveCaretToFormulaStartLocation();
                }
                currentformula.StartAssociate();
            }
        }

        /// <summary>
        /// Inserts an already built block at the caret. Its Location is used as given, so it should
        /// equal the caret index; the placeholder is added before the block so the block is not
        /// shifted along with the existing formulas.
        /// </summary>
        public void InsertFormula(FormulaBlock formulaAtom, bool needRender)
        {
            //文字插入的位置
            ClearSelectionState(true);
            addTextToLines(" ");
            AddFormulaAtom(formulaAtom);
            if (needRender)
            {
                UpdateContentRender();
            }
        }

        /// <summary>
        /// Inserts text at the caret in one undo step, optionally deleting the selection first, and
        /// then tries to turn the typed text into a formula. The conversion runs after that step,
        /// so it forms its own undo step unless a transaction is already open.
        /// </summary>
        public void InsertTextWithRevert(string inputstr, bool needClearSelection = false, EditorContentInfo editorContentInfo = null)
        {
            if (null == editorContentInfo)
            {
                editorContentInfo = GetCurrentEditorContentInfo();
            }
            RunAndRegisterUndoAction(() =>
            {
                try
                {
                    if (needClearSelection)
                    {
                        ClearSelectionWithRevert();
                    }
                    var location = 0;
                    if (null != _EditPlace)
                    {
                        location = _EditPlace.LocationCount();
                    }
                    InsertText(inputstr, location);
                }
                catch (Exception ex)
                {
                    Logger.LogException("插入内容出错", ex);
                }
            }, editorContentInfo);

            //自动联想和输入
            var caretLocation = _EditPlace.LocationCount();
            // Without a conversion, the association is refreshed with the text before the caret.
            if (!autoInsertFormula(inputstr, caretLocation))
            {
                SendAssociate(GetAssosiateText());
            }
        }

        /// <summary>
        /// In formula mode, typing ^ or _ converts the letters and digits before the caret,
        /// together with the typed character, into a formula with {} appended; / converts them into
        /// a fraction; and any character from OperatorChars converts them into a formula of that
        /// text. Example: typing ^ after "x2" at caret 3 converts range (0, 3) and moves the
        /// formula caret one step.
        /// </summary>
        private bool autoInsertFormula(string inputstr, int location)
        {
            if (!FormulaConfiger.GetInstance().FormulaMode || !FormulaProgressEnable || string.IsNullOrEmpty(inputstr))
            {
                return false;
            }
            string latex = "";
            FormulaEnterType enterType = FormulaEnterType.None;
            if (inputstr.Equals("^") || inputstr.Equals("_"))
            {
                enterType = FormulaEnterType.Script;
            }
            else if (inputstr.Equals("/"))
            {
                enterType = FormulaEnterType.Fraction;
            }
            else
            {
                var inputChar = inputstr[0];
                if (OperatorChars.Contains(inputChar))
                {
                    enterType = FormulaEnterType.Operator;
                }
            }

            if (enterType != FormulaEnterType.None)
            {
                string appendText = "";
                // One character, the one just typed, is skipped by the backward scan but stays
                // inside the returned range, which ends at the caret.
                int rightCountBeforeinsert = 1;
                if (rightCountBeforeinsert > location)
                {
                    return false;
                }
                var mathTextRange = GetNumOrLetterRangeBeforeInsertLocation(location, rightCountBeforeinsert);
                int moveDistance = 1;
                // A range reaching past the text end cannot be read, so no conversion happens.
                if (mathTextRange.End > m_originalText.Length)
                {
                    return false;
                }
                latex = GetLatexForMathText(enterType, mathTextRange, ref moveDistance);
                if (!string.IsNullOrEmpty(latex))
                {
                    if (!string.IsNullOrEmpty(appendText) && latex.Length >= rightCountBeforeinsert)
                    {
                        latex = latex.Remove(latex.Length - rightCountBeforeinsert) + appendText;
                    }
                    int offset = 0;
                    // Bracket completion only applies when text follows the caret.
                    if (m_originalText.Length > location)
                    {
                        latex = GetCompleteMathTextForBracket(latex, location, ref mathTextRange, out offset);
                        moveDistance += offset;
                    }
                    LatexInfo linfo = new LatexInfo(latex, mathTextRange, moveDistance);
                    var inserted = InsertFormulaWithUndo(linfo, false, false, offset);
                    // After a fraction is inserted, the active formula applies its pending
                    // association replacement.
                    if (enterType == FormulaEnterType.Fraction)
                    {
                        if (inserted && null != ActiveFormula)
                        {
                            ActiveFormula.ExeReplaceAssociate();
                        }
                    }
                    // Returns true once latex was produced, even if the insertion itself failed.
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 针对括号，如果前面有未闭合的左括号，则补充右括号
        /// </summary>
        private string GetCompleteMathTextForBracket(string mathText, int location, ref Range replaceRange, out int offset)
        {
            // If the character right after the caret closes a bracket and the replaced text has
            // more opening than closing brackets, that character is absorbed: the range grows by
            // one, the character is appended to the latex and offset becomes 1. For "(a+b"
            // followed by ")" the count is 1, so the bracket joins the formula.
            offset = 0;
            char c = m_originalText[location];
            if (CharacterUtil.IsRightBrace(c))
            {
                if (FindSingleLeftBracketCount(m_originalText.Substring(replaceRange.Start, replaceRange.Length)) > 0)
                {
                    replaceRange = new Range(replaceRange.Start, replaceRange.Length + 1);
                    mathText += Formula.FormateInputText(string.Format($"{c}"));
                    offset++;
                }
            }

            return mathText;
        }

        /// <summary>
        /// Net count of opening minus closing brackets; "((a)" gives 1.
        /// </summary>
        private int FindSingleLeftBracketCount(string text)
        {
            int leftCount = 0;
            if (!string.IsNullOrEmpty(text))
            {
                for (int i = text.Length - 1; i >= 0; i--)
                {
                    var c = text[i];
                    if (CharacterUtil.IsRightBrace(c))
                    {
                        leftCount--;
                    }
                    else if (CharacterUtil.IsLeftBrace(c))
                    {
                        leftCount++;
                    }
                }
            }

            return leftCount;
        }

        private string GetLatexInEqualScenes(int equalIndex, ref int length)
        {
            if (m_originalText.Length > equalIndex)
            {
                if (equalIndex > 0)
                {
                    var operatorLatex = "";
                    if (m_originalText[equalIndex] == '=')
                    {
                        equalIndex -= 1;

                        while (equalIndex >= 0)
                        {
                            var c = m_originalText[equalIndex];
                            if (c == '！' || c == '!')
                            {
                                length++;
                                operatorLatex = "≠";
                                break;
                            }
                            else if (c == '<' || c == '《')
                            {
                                length++;
                                operatorLatex = "≤";
                                break;
                            }
                            else if (c == '》')
                            {
                                length++;
                                operatorLatex = "≥";
                                break;
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                    return operatorLatex;
                }
            }
            return "";
        }

        /// <summary>
        /// 通过文字生成latex插入公式块
        /// </summary>
        /// <param name="type">插入类型</param>
        /// <param name="replaceRange">插入区间</param>
        /// <param name="moveFor">光标移动位置的跳数</param>
        /// <returns>公式latex</returns>
        private string GetLatexForMathText(FormulaEnterType type, Range replaceRange, ref int moveFor)
        {
            // Builds latex from the replaced text according to what triggered the conversion.
            // Script and Expression format the text, Script also appending {}; Operator formats it
            // and sets moveFor to 0; Fraction delegates; None yields an empty string.
            var latex = "";
            switch (type)
            {
                case FormulaEnterType.Script:
                    {
                        if (replaceRange.Length > 0)
                        {
                            latex = m_originalText.Substring(replaceRange.Start, replaceRange.Length);
                            latex = Formula.FormateInputText(latex);
                            latex += "{}";
                        }
                    }
                    break;

                case FormulaEnterType.Fraction:
                    latex = GetFractionLatexWhileAutoInsert(replaceRange, ref moveFor);
                    break;

                case FormulaEnterType.Operator:
                    {
                        moveFor = 0;
                        if (replaceRange.Length > 0)
                        {
                            latex = m_originalText.Substring(replaceRange.Start, replaceRange.Length);
                            latex = Formula.FormateInputText(latex);
                        }
                    }
                    break;

                case FormulaEnterType.Expression:
                    {
                        if (replaceRange.Length > 0)
                        {
                            latex = m_originalText.Substring(replaceRange.Start, replaceRange.Length);
                            latex = Formula.FormateInputText(latex);
                        }
                    }
                    break;

                case FormulaEnterType.None:
                default:
                    break;
            }
            return latex;
        }

        /// <summary>
        /// 输入"/"
        /// </summary>
        private string GetFractionLatexWhileAutoInsert(Range replaceRange, ref int moveFor)
        {
            // Builds fraction latex from text ending in the typed /. With at least one character
            // before it, the association handler is asked first, and a suggestion replaces the
            // last ReplaceRange.Length characters. Otherwise the text without the / is split, so
            // "1+23" gives prefix "1+" and numerator "23", producing 1+\frac{23}{ } with moveFor
            // 1; without a numerator the result is \frac{ }{ } after the prefix, with moveFor 2.
            string latex = "";
            string numerator = "";
            string preText = "";
            if (replaceRange.Length > 1)
            {
                var targetString = m_originalText.Substring(replaceRange.Start, replaceRange.Length);
                AssociateTextInfo textInfo = new AssociateTextInfo();
                textInfo.AssociateText = targetString;
                textInfo.OriginText = targetString;
                textInfo.isFraction = true;
                var info = SendAssociate(textInfo);
                if (null != info && !string.IsNullOrEmpty(info.Latex))
                {
                    targetString = targetString.Remove(targetString.Length - info.ReplaceRange.Length, info.ReplaceRange.Length);
                    targetString += info.Latex;
                    moveFor = info.MoveFor;
                    return targetString;
                }
                // The trailing / is dropped before splitting.
                targetString = m_originalText.Substring(replaceRange.Start, replaceRange.Length - 1);
                FindNumerator(targetString, out numerator, out preText);
            }
            if (numerator.Length > 0)
            {
                latex = preText + "\\frac{" + numerator + "}{ }";
                moveFor = 1;
            }
            else
            {
                latex = preText + "\\frac{ }{ }";
                moveFor = 2;
            }
            return latex;
        }

        /// <summary>
        /// Splits text into a prefix and a numerator. For a plain ending, the numerator runs back
        /// over letters, digits and dots before the last character. For a closing bracket it runs
        /// back to the matching opening bracket and then over any letters and digits before it, so
        /// "2+sin(x)" yields "sin(x)" with prefix "2+". An unmatched bracket leaves the whole text
        /// as prefix.
        /// </summary>
        private void FindNumerator(string targetString, out string numerator, out string preText)
        {
            numerator = "";
            preText = "";
            int numeratorStart = -1;
            if (!String.IsNullOrEmpty(targetString))
            {
                int length = targetString.Length;
                char lastChar = targetString[length - 1];
                if (!CharacterUtil.IsBrace(lastChar))
                {
                    int i = length - 2;
                    while (i >= 0)
                    {
                        var currentChar = targetString[i];
                        if (CharacterUtil.IsLetter(currentChar) || CharacterUtil.IsNum(currentChar) || currentChar == '.')
                        {
                            i--;
                        }
                        else
                        {
                            i++;
                            break;
                        }
                    }
                    // Running off the start of the string yields -1, clamped to 0 so that the
                    // whole text becomes the numerator.
                    numeratorStart = Math.Max(i, 0);
                }
                else if (CharacterUtil.IsRightBrace(lastChar))
                {
                    var left = CharacterUtil.FindLeftBraceByRight(lastChar);
                    var right = lastChar;
                    if (left != char.MinValue)
                    {
                        int i = length - 2;
                        // count tracks nesting depth; it starts at 1 for the final closing bracket
                        // and reaches 0 at its match.
                        int count = 1;
                        for (; i >= 0; i--)
                        {
                            var currentChar = targetString[i];
                            if (count == 0)
                            {
                                if (CharacterUtil.IsLetter(currentChar) || CharacterUtil.IsNum(currentChar))
                                {
                                    continue;
                                }
                                else
                                {
                                    i++;
                                    break;
                                }
                            }
                            if (currentChar == right)
                            {
                                count++;
                            }
                            else if (currentChar == left)
                            {
                                count--;
                            }
                        }
                        if (count == 0)
                        {
                            numeratorStart = Math.Max(i, 0);
                        }
                    }
                }
                else if (CharacterUtil.IsLeftBrace(lastChar))
                {
                    // A trailing opening bracket sets numeratorStart to the full length. That fails the
                    // check below, so the whole string becomes preText and the numerator is empty.
                    numeratorStart = targetString.Length;
                }
                if (numeratorStart >= 0 && numeratorStart < targetString.Length)
                {
                    numerator = targetString.Substring(numeratorStart);
                    if (numeratorStart > 0)
                    {
                        preText = targetString.Substring(0, numeratorStart);
                    }
                }
                else
                {
                    preText = targetString;
                }
            }
        }

        /// <summary>
        /// Returns the run of letters, digits, IsGraceChar characters, brackets and digit-dots that
        /// ends at location; the last offset characters are skipped when scanning but included in
        /// the range. Example: in "ab cd^" at 6 with offset 1, if the space is not accepted by
        /// IsGraceChar, the scan passes d and c, stops at the space and returns (3, 3). A scan
        /// reaching index 0 returns everything from 0.
        /// </summary>
        private Range GetNumOrLetterRangeBeforeInsertLocation(int location, int offset)
        {
            var rightLocation = location - offset;
            if (rightLocation <= 0)
            {
                return new Range(0, location);
            }
            else if (rightLocation <= m_originalText.Length)
            {
                //如果出现闭合括号；公式转换从右括号开始，如果出现闭合左括号；公式转换从左括号开始
                var haveRight = false;
                for (int i = location - 1 - offset; i >= 0; i--)
                {
                    var character = m_originalText[i];
                    if (!CharacterUtil.IsLetter(character) && !CharacterUtil.IsNum(character) && !CharacterUtil.IsGraceChar(character))
                    {
                        // Brackets are passed over. haveRight becomes true only when the first
                        // scanned character is a bracket, and any later letter, digit or
                        // IsGraceChar character resets it.
                        if (CharacterUtil.IsBrace(character))
                        {
                            if (i == location - 1 - offset)
                            {
                                haveRight = true;
                            }
                            if (i == 0)
                            {
                                rightLocation = 0;
                            }
                            continue;
                        }
                        else if (character == '.')
                        {
                            if (i > 0)
                            {
                                if (CharacterUtil.IsNum(m_originalText[i - 1]))
                                {
                                    continue;
                                }
                            }
                        }
                        rightLocation = i + 1;
                        break;
                    }
                    else
                    {
                        haveRight = false;
                    }
                    if (i == 0)
                    {
                        rightLocation = 0;
                    }
                }

                // When haveRight survived the scan and the character before the skipped ones
                // closes a bracket, the range shrinks to just the skipped characters: with
                // brackets not counted by IsGraceChar, "))^" at 3 gives (2, 1).
                if (haveRight && location >= 2)
                {
                    if (CharacterUtil.IsRightBrace(m_originalText[location - 2]))
                    {
                        rightLocation = location - offset;
                    }
                }
                if (rightLocation < location && rightLocation >= 0)
                {
                    return new Range(rightLocation, location - rightLocation);
                }
            }
            return new Range();
        }

        private void TestGetNumOrLetterRangeBeforeInsertLocation()
        {
            var old = m_originalText;
            string s = "测试普通ab^";
            string t1 = "测试括号(xy";
            string t2 = "测试括号)xy";
            string t3 = "测试括号(xy)";
            string t4 = "测试括号（xy）";
            string t5 = "测试括号x)xy";
            List<string> strings = new List<string>
            {
                s,t1,t2,t3,t4,t5
            };
            foreach (var str in strings)
            {
                m_originalText = str;
                var range = GetNumOrLetterRangeBeforeInsertLocation(m_originalText.Length, 1);
                string message = "测试：原文-" + str + "****替换文字-";
                if (range.Length > 0)
                {
                    var txt = m_originalText.Substring(range.Start, range.Length);
                }
            }
            m_originalText = old;
        }

        /// <summary>
        /// Inserts at the current caret, since addTextToLines reads _EditPlace, and rebuilds the
        /// layout; all selection and formula caret info is cleared first.
        /// </summary>
        public void InsertText(string addstr, int location)
        {
            ClearSelectionState(true);
            if (!string.IsNullOrEmpty(addstr))
            {
                addTextToLines(addstr);
                UpdateContentRender();
            }
        }

        /// <summary>
        /// Inserts text at the caret and keeps dependent positions in step: links starting at or
        /// after the caret shift right, a link strictly containing the caret grows and rereads its
        /// text, and formulas at or after the caret shift right. Example: link (5, 4) with "xy"
        /// typed at 7 becomes (5, 6). At the end of the text the string is only appended. The caret
        /// ends after the new text.
        /// </summary>
        private void addTextToLines(string text)
        {
            int location = 0;
            if (null != _EditPlace)
            {
                location = _EditPlace.LocationCount();
            }
            if (location < m_originalText.Length)
            {
                var oldLocation = location;
                var adLength = text.Length;
                m_originalText = m_originalText.Insert(location, text);
                LinkInfo targetInfo = null;
                if (null != LinkInfos)
                {
                    if (LinkInfos.Count > 0)
                    {
                        foreach (var linkInfo in LinkInfos)
                        {
                            // A link starting exactly at the caret is shifted rather than
                            // extended, so text typed just before it stays outside it.
                            if (linkInfo.LinkRange.Start < location && linkInfo.LinkRange.End > location)
                            {
                                targetInfo = linkInfo;
                                continue;
                            }
                            else if (linkInfo.LinkRange.Start >= location)
                            {
                                linkInfo.LinkRange = new Range(linkInfo.LinkRange.Start + adLength, linkInfo.LinkRange.Length);
                            }
                        }
                    }
                }
                location += adLength;
                if (null != targetInfo)
                {
                    targetInfo.LinkRange = new Range(targetInfo.LinkRange.Start, targetInfo.LinkRange.Length + adLength);
                    targetInfo.Link = m_originalText.Substring(targetInfo.LinkRange.Start, targetInfo.LinkRange.Length);
                }
                // A formula at the caret index shifts too, so text typed directly before a formula
                // stays before it.
                UpdateFormulaIndex(new Range(oldLocation, adLength), OperateType.Input);
            }
            else
            {
                m_originalText += text;
                location = m_originalText.Length;
            }
            if (null != _EditPlace)
            {
                _EditPlace.UpdateByTotalIndex(location);
            }
        }

        /// <summary>
        /// Deletes a range and updates everything tied to positions: links are trimmed or shifted,
        /// formulas inside are removed and later ones shift left, the caret goes to the range
        /// start, formulas that now touch may merge, and the layout is rebuilt. An empty range or a
        /// negative start does nothing, and string.Remove throws if the range runs past the text.
        /// </summary>
        public void RemoveText(Range range, bool needCombineFormula = true)
        {
            ClearCharSelection();
            if (range.Length == 0 || range.Start < 0)
            {
                return;
            }

            var startIndex = range.Start;
            var length = range.Length;
            m_originalText = m_originalText.Remove(startIndex, length);
            updateLinkInfoByRemoveText(m_originalText, range);
            UpdateFormulaIndex(range, OperateType.Delete);
            // The caret moves to the removal start before CombineFormula, which looks for formulas
            // on both sides of it.
            _EditPlace.UpdateByTotalIndex(range.Start);
            if (needCombineFormula)
            {
                CombineFormula();
            }
            UpdateContentRender();
        }

        /// <summary>
        /// A non-empty range is removed after caret info is cleared; an empty one deletes the
        /// current selection instead.
        /// </summary>
        private void RemoveTextAndClearSelection(Range range, bool needCombineFormula = true)
        {
            if (range.Length > 0)
            {
                ClearSelectionState(true);
                RemoveText(range, needCombineFormula);
            }
            else
            {
                ClearSelectionWithRevert();
            }
        }

        /// <summary>
        /// Adjusts links for a removal of [start, end). A link inside it is removed; one containing
        /// it shrinks by length; one overlapping its start keeps its head; one overlapping its end
        /// keeps its tail from start. Link (2, 6) minus (5, 5) becomes (2, 3), and link (6, 6)
        /// minus (4, 4) becomes (4, 4). Links after the removal shift left, and changed links
        /// reread their text from the new string.
        /// </summary>
        private void updateLinkInfoByRemoveText(string text, Range range)
        {
            int start = range.Start;
            int length = range.Length;
            int end = range.Start + range.Length;
            if (null != LinkInfos)
            {
                if (LinkInfos.Count > 0)
                {
                    // A copy is iterated because links may be removed from LinkInfos inside the
                    // loop.
                    List<LinkInfo> handleLinks = new List<LinkInfo>();
                    handleLinks.AddRange(LinkInfos);
                    foreach (var linkInfo in handleLinks)
                    {
                        int linkStart = linkInfo.LinkRange.Start;
                        int linkEnd = linkInfo.LinkRange.End;
                        if (linkEnd > start && linkStart < end)
                        {
                            if (linkStart >= start && linkEnd <= end)
                            {
                                LinkInfos.Remove(linkInfo);
                            }
                            else
                            {
                                if (linkStart <= start && linkEnd >= end)
                                {
                                    linkInfo.LinkRange = new Range(linkStart, linkInfo.LinkRange.Length - length);
                                }
                                else
                                {
                                    if (linkStart <= start)
                                    {
                                        linkInfo.LinkRange = new Range(linkStart, start - linkStart);
                                    }
                                    else
                                    {
                                        linkInfo.LinkRange = new Range(start, linkEnd - end);
                                    }
                                }
                                linkInfo.Link = text.Substring(linkInfo.LinkRange.Start, linkInfo.LinkRange.Length);
                            }
                        }
                        else if (linkStart >= end)
                        {
                            linkInfo.LinkRange = new Range(linkInfo.LinkRange.Start - length, linkInfo.LinkRange.Length);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shifts formula locations for an insertion or removal. On delete, formulas inside the
        /// range are removed and later ones move left: formulas at 3 and 9 with (2, 4) removed
        /// leave one at 5. On input, formulas at or after the start move right. A copy is iterated
        /// because removal changes Formulas.
        /// </summary>
        private void UpdateFormulaIndex(Range range, OperateType operateType)
        {
            if (range.Length == 0 || range.Start < 0)
            {
                return;
            }
            var start = range.Start;
            var length = range.Length;
            var end = range.End;
            List<FormulaBlock> tempArr = new List<FormulaBlock>();
            tempArr.AddRange(Formulas);
            foreach (var item in tempArr)
            {
                switch (operateType)
                {
                    case OperateType.Delete:
                        if (item.Location >= start && item.Location < end)
                        {
                            removeFormula(item);
                            if (item.Formula == ActiveFormula)
                            {
                                ActiveFormula = null;
                            }
                        }
                        else if (item.Location >= end)
                        {
                            item.Location -= length;
                        }
                        break;

                    case OperateType.Input:
                        if (item.Location >= start)
                        {
                            item.Location += length;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Drops the block and its visual; the formula keeps its last location in Index.
        /// </summary>
        private void removeFormula(FormulaBlock formulaAtom)
        {
            Formulas.Remove(formulaAtom);
            TextVisual.Children.Remove(formulaAtom.Formula);
            formulaAtom.Formula.Index = formulaAtom.Location;
        }

        /// <summary>
        /// Copies the selection as plain text to the system clipboard and as text, formulas and
        /// links to TextClipBoard. Formula positions are made relative to the selection start, and
        /// links are clipped to the selection and rebased: with selection (10, 5), link (8, 4)
        /// becomes (0, 2).
        /// </summary>
        public void Copy()
        {
            if (_SelectedRange.Length == 0 || _SelectedRange.Start < 0)
            {
                return;
            }
            var selectLocationStart = _SelectedRange.Start;
            var text = m_originalText.Substring(selectLocationStart, _SelectedRange.Length);
            Clipboard.SetText(text);

            List<LinkInfo> selectLinks = GetSelectionLink();
            List<LinkInfo> copyLinks = new List<LinkInfo>();
            if (null != selectLinks)
            {
                if (selectLinks.Count > 0)
                {
                    foreach (var linkInfo in selectLinks)
                    {
                        var copyLink = linkInfo.Clone();
                        if (copyLink.LinkRange.Start < selectLocationStart)
                        {
                            copyLink.LinkRange = new Range(selectLocationStart, copyLink.LinkRange.End - selectLocationStart);
                        }
                        if (copyLink.LinkRange.End > _SelectedRange.End)
                        {
                            copyLink.LinkRange = new Range(copyLink.LinkRange.Start, _SelectedRange.End - copyLink.LinkRange.Start);
                        }
                        copyLink.LinkRange = new Range(copyLink.LinkRange.Start - selectLocationStart, copyLink.LinkRange.Length);
                        copyLinks.Add(copyLink);
                    }
                }
            }

            List<FormulaContentInfo> formulaContentInfos = new List<FormulaContentInfo>();
            if (null != _SelectedFormulas)
            {
                foreach (var atom in _SelectedFormulas)
                {
                    var contentInfo = atom.ConvertToContentInfo(selectLocationStart);
                    // Formulas with a negative relative index or empty latex are left out.
                    if (contentInfo.Index >= 0 && contentInfo.Latex.Length > 0)
                    {
                        formulaContentInfos.Add(contentInfo);
                    }
                }
            }
            FormulaCommons.TextClipBoard.DefaultClipBoard().CopyTextAndFormulas(selectLocationStart, text, formulaContentInfos, copyLinks);
        }

        /// <summary>
        /// Copies and then deletes the selection in one undo step.
        /// </summary>
        public void Cut()
        {
            Copy();
            if (_SelectedRange.Length != 0)
            {
                RunAndRegisterUndoAction(() =>
                {
                    ClearSelectionWithRevert();
                });
            }
        }

        /// <summary>
        /// Deletes backwards in one undo step: a selection is deleted, an active formula deletes
        /// inside itself, a formula just before the caret is entered at its end and loses its last
        /// element, and otherwise one character or a CRLF pair is removed. Nothing happens at the
        /// text start with no selection and no active formula.
        /// </summary>
        public void Backward()
        {
            if (null == _EditPlace)
            {
                return;
            }
            var insertLocation = _EditPlace.LocationCount();
            if (_SelectedRange.Length == 0 && null == ActiveFormula && insertLocation <= 0)
            {
                return;
            }
            RunAndRegisterUndoAction(() =>
            {
                try
                {
                    if (_SelectedRange.Length != 0)
                    {
                        ClearSelectionWithRevert();
                    }
                    else
                    {
                        if (null != ActiveFormula)
                        {
                            ActiveFormula.Backward();
                        }
                        else
                        {
                            var leftBlock = FindSuggestedBlock(MoveDirection.Left);
                            if (leftBlock is FormulaBlock leftFormulaBlock)
                            {
                                    ChangeActiveFormula(leftFormulaBlock.Formula);
                                    leftFormulaBlock.Formula.MoveCaretToFormulaEndLocation();
                                    leftFormulaBlock.Formula.Backward();
                            }
                            else
                            {
                                Range range;
                                // When the two characters before the caret are "\r\n", both are
                                // removed together.
                                if (insertLocation >= 2)
                                {
                                    if (m_originalText.Substring(insertLocation - 2, 2) == "\r\n")
                                    {
                                        range = new Range(insertLocation - 2, 2);
                                    }
                                    else
                                    {
                                        range = new Range(insertLocation - 1, 1);
                                    }
                                }
                                else
                                {
                                    range = new Range(insertLocation - 1, 1);
                                }
                                RemoveText(range);
                                SendAssociate(GetAssosiateText());
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException("", ex);
                }
            });
        }

        /// <summary>
        /// Replaces the selection with clipboard content in one undo step. When TextClipBoard marks
        /// plain text as valid, the system clipboard text is inserted; otherwise TextClipBoard's
        /// text is inserted, its formulas are recreated offset by the paste location, and its links
        /// are rebased, dropping any that would run past the text.
        /// </summary>
        public void Paste()
        {
            RunAndRegisterUndoAction(() =>
            {
                ClearSelectionWithRevert();
                FormulaCommons.TextClipBoard clip = FormulaCommons.TextClipBoard.DefaultClipBoard();
                var location = _EditPlace.LocationCount();
                if (clip.VaildPasteType == FormulaCommons.CurrentVaildPasteType.Text)
                {
                    var clipText = Clipboard.GetText();
                    if (!string.IsNullOrEmpty(clipText))
                    {
                        InsertText(clipText, location);
                    }
                }
                else
                {
                    string copyText = clip.TextData;
                    // The text goes in before the formulas are added, so the existing formulas
                    // shift while the pasted ones, already placed at location plus their offset,
                    // do not.
                    addTextToLines(copyText);
                    List<FormulaBlock> copyAtoms = new List<FormulaBlock>();
                    foreach (var contentInfo in clip.Formulas)
                    {
                        var atom = new FormulaBlock(contentInfo);
                        atom.Location += location;
                        copyAtoms.Add(atom);
                    }
                    AddFormulaAtoms(copyAtoms);
                    if (null != clip.LinkInfos)
                    {
                        if (null == LinkInfos)
                        {
                            LinkInfos = new List<LinkInfo>();
                        }
                        foreach (var linkInfo in clip.LinkInfos)
                        {
                            var copyLink = linkInfo.Clone();
                            copyLink.LinkRange = new Range(location + copyLink.LinkRange.Start, copyLink.LinkRange.Length);
                            if (copyLink.LinkRange.End <= m_originalText.Length)
                            {
                                copyLink.Link = m_originalText.Substring(copyLink.LinkRange.Start, copyLink.LinkRange.Length);
                                LinkInfos.Add(copyLink);
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// The association is closed and the selection cleared before the snapshot is restored.
        /// </summary>
        public void Undo()
        {
            if (UndoMG.CanUndo())
            {
                SendAssociate(null);
                ClearSelectionState(false);
                UndoMG.Undo();
            }
        }

        public void Redo()
        {
            if (UndoMG.CanRedo())
            {
                SendAssociate(null);
                ClearSelectionState(false);
                UndoMG.Redo();
            }
        }

        #endregion Insert

        /// <summary>
        /// 获取当前选择范围
        /// </summary>
        public Range GetSelectionRange()
        {
            return _SelectedRange;
        }

        /// <summary>
        /// 获取文本内容，不带有公式
        /// </summary>
        public string GetText()
        {
            return _formulaText.Text;
        }

        /// <summary>
        /// 链接
        /// </summary>
        /// <param name="inEdting">是否是系统光标处于编辑状态</param>
        public void LinkBind(Business.BusinessModel.Model.LinkModel linkModel, bool inEdting = true)
        {
            // Links the selection, or inserts the link text at the caret and links it, or links
            // the whole text when not editing; nothing is done while a formula is active. A
            // selected range uses the selected text as the link text. All changes form one undo
            // step.
            if (null == linkModel)
            {
                return;
            }
            if (null == LinkInfos)
            {
                LinkInfos = new List<LinkInfo>();
            }

            RunAndRegisterUndoAction(() =>
            {
                if (_SelectedRange.Length > 0)
                {
                    var linkText = m_originalText.Substring(_SelectedRange.Start, _SelectedRange.Length);
                    if (!string.IsNullOrEmpty(linkText))
                    {
                        linkModel.LinkRange = new Business.Model.Range(_SelectedRange.Start, _SelectedRange.Length);
                        linkModel.LinkText = linkText;
                    }
                    else
                    {
                        return;
                    }
                    var linkInfo = ConvertLinkModelToLinkInfo(linkModel);
                    LinkInfos.Add(linkInfo);
                    return;
                }
                if (null != ActiveFormula)
                {
                    return;
                }
                else if (inEdting)
                {
                    int insertLocation = 0;
                    if (null != _EditPlace)
                    {
                        insertLocation = _EditPlace.LocationCount();
                    }
                    // The caret index is clamped to the text length.
                    if (insertLocation > m_originalText.Length)
                    {
                        insertLocation = m_originalText.Length;
                    }
                    if (!string.IsNullOrEmpty(linkModel.LinkText))
                    {
                        addTextToLines(linkModel.LinkText);
                        linkModel.LinkRange = new Business.Model.Range(insertLocation, linkModel.LinkText.Length);
                    }
                }
                else
                {
                    linkModel.LinkRange = new Business.Model.Range(0, m_originalText.Length);
                }
                var info = ConvertLinkModelToLinkInfo(linkModel);
                if (null != info)
                {
                    LinkInfos.Add(info);
                }
            });
        }

        /// <summary>
        /// Applies the model to links under the selection or containing the caret, skipping links
        /// that already match the selection, node and URI. The model's range is overwritten
        /// afterwards by the selection or by the link's previous range. Undo is registered by hand
        /// with snapshots from before the first change and after the last; snapshots clone the
        /// links, so later edits do not alter them.
        /// </summary>
        public void LinkEdit(Business.BusinessModel.Model.LinkModel linkModel)
        {
            List<LinkInfo> linkInfos = null;
            if (_SelectedRange.Length > 0 && null != LinkInfos)
            {
                linkInfos = GetSelectionLink();
            }
            else
            {
                linkInfos = GetInsertLink();
            }
            if (null != linkInfos && linkInfos.Count > 0)
            {
                bool changed = false;
                EditorContentInfo originInfo = null;
                foreach (var linkInfo in linkInfos)
                {
                    if (linkInfo.LinkRange.Start == _SelectedRange.Start && linkInfo.LinkRange.End == _SelectedRange.End && linkInfo.LinkNodeId == linkModel.LinkNodeId && linkInfo.LinkUri == linkModel.LinkUri)
                    {
                        continue;
                    }
                    if (!changed)
                    {
                        changed = true;
                        originInfo = GetCurrentEditorContentInfo();
                    }
                    var linkRange = linkInfo.LinkRange;
                    CopyDataFromLinkModel2LinkInfo(linkModel, linkInfo);
                    if (_SelectedRange.Length > 0)
                    {
                        linkInfo.LinkRange = new Range(_SelectedRange.Start, _SelectedRange.Length);
                    }
                    else
                    {
                        linkInfo.LinkRange = linkRange;
                    }
                    // Editing a link clears its lost flag.
                    linkInfo.Lost = false;
                }
                if (changed && null != originInfo)
                {
                    var currentInfo = GetCurrentEditorContentInfo();
                    UndoMG.RunAndRegisterUndoAction(() =>
                    {
                        ReadEditorContentInfo(currentInfo);
                    }, () =>
                    {
                        ReadEditorContentInfo(originInfo);
                    });
                }
            }
        }

        /// <summary>
        /// Puts the first link under the selection or containing the caret on TextClipBoard.
        /// </summary>
        public void LinkCopy()
        {
            List<LinkInfo> linkInfos = null;
            if (_SelectedRange.Length > 0 && null != LinkInfos)
            {
                linkInfos = GetSelectionLink();
            }
            else
            {
                linkInfos = GetInsertLink();
            }
            if (null != linkInfos && linkInfos.Count > 0)
            {
                LinkInfo linkInfo = linkInfos[0];
                FormulaCommons.TextClipBoard.DefaultClipBoard().CopyLink(linkInfo);
            }
        }

        /// <summary>
        /// Applies the link held on TextClipBoard the way LinkBind applies a model, working on a
        /// clone so the clipboard link stays unchanged. With no selection while editing, the link's
        /// path, or else its URI, is inserted as the visible text; with neither, an error is shown
        /// and nothing changes.
        /// </summary>
        public void LinkPaste(bool inEdting)
        {
            if (null == LinkInfos)
            {
                LinkInfos = new List<LinkInfo>();
            }
            if (FormulaCommons.TextClipBoard.DefaultClipBoard().Link != null)
            {
                var link = FormulaCommons.TextClipBoard.DefaultClipBoard().Link.Clone();
                RunAndRegisterUndoAction(() =>
                {
                    if (_SelectedRange.Length > 0)
                    {
                        var linkText = m_originalText.Substring(_SelectedRange.Start, _SelectedRange.Length);
                        if (!string.IsNullOrEmpty(linkText))
                        {
                            link.LinkRange = new Range(_SelectedRange.Start, _SelectedRange.Length);
                            link.Link = linkText;
                        }
                        else
                        {
                            return;
                        }
                        LinkInfos.Add(link);
                        return;
                    }
                    if (null != ActiveFormula)
                    {
                        return;
                    }
                    else if (inEdting)
                    {
                        int insertLocation = 0;
                        if (null != _EditPlace)
                        {
                            insertLocation = _EditPlace.LocationCount();
                        }
                        if (insertLocation > m_originalText.Length)
                        {
                            insertLocation = m_originalText.Length;
                        }
                        if (!string.IsNullOrEmpty(link.LinkPath))
                        {
                            link.Link = link.LinkPath;
                        }
                        else if (!string.IsNullOrEmpty(link.LinkUri))
                        {
                            link.Link = link.LinkUri;
                        }
                        else
                        {
                            ShowErrorMessage?.Invoke("粘贴的链接无效");
                            return;
                        }
                        addTextToLines(link.Link);
                        link.LinkRange = new Range(insertLocation, link.Link.Length);
                    }
                    else
                    {
                        link.LinkRange = new Range(0, m_originalText.Length);
                    }
                    LinkInfos.Add(link);
                });
            }
        }

        /// <summary>
        /// Removes links under the selection or containing the caret, registering undo by hand from
        /// snapshots; shows an error when the editor has no link list.
        /// </summary>
        public void LinkRemove()
        {
            if (null == LinkInfos)
            {
                ShowErrorMessage?.Invoke("选择的范围内无链接可以清除");
            }
            else
            {
                EditorContentInfo originInfo = null;
                bool changed = false;
                List<LinkInfo> currentLinkInfos = new List<LinkInfo>();
                if (_SelectedRange.Length > 0)
                {
                    currentLinkInfos = GetSelectionLink();
                }
                else
                {
                    currentLinkInfos = GetInsertLink();
                }
                if (null != currentLinkInfos && currentLinkInfos.Count > 0)
                {
                    foreach (var linkInfo in currentLinkInfos)
                    {
                        if (!changed)
                        {
                            changed = true;
                            originInfo = GetCurrentEditorContentInfo();
                        }
                        LinkInfos.Remove(linkInfo);
                    }
                    if (changed && null != originInfo)
                    {
                        var currentInfo = GetCurrentEditorContentInfo();
                        UndoMG.RunAndRegisterUndoAction(() =>
                        {
                            ReadEditorContentInfo(currentInfo);
                        }, () =>
                        {
                            ReadEditorContentInfo(originInfo);
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Builds a LinkInfo from the model; any exception, such as from a null model or range,
        /// yields null.
        /// </summary>
        public LinkInfo ConvertLinkModelToLinkInfo(Business.BusinessModel.Model.LinkModel linkModel)
        {
            LinkInfo linkInfo = null;
            try
            {
                linkInfo = new LinkInfo(linkModel.LinkText, new Range(linkModel.LinkRange.Location, linkModel.LinkRange.Length));
                linkInfo.LinkPath = linkModel.LinkPath;
                linkInfo.LinkNodeId = linkModel.LinkNodeId;
                linkInfo.LinkUri = linkModel.LinkUri;
                linkInfo.Lost = linkModel.LinkIsLost;
            }
            catch (Exception)
            {
            }
            return linkInfo;
        }

        /// <summary>
        /// Reverse of the conversion above; an exception likewise yields null.
        /// </summary>
        public Business.BusinessModel.Model.LinkModel ConvertLinkInfoToLinkModel(LinkInfo linkInfo)
        {
            Business.BusinessModel.Model.LinkModel linkModel = null;
            try
            {
                linkModel = new Business.BusinessModel.Model.LinkModel();
                linkModel.LinkText = linkInfo.Link;
                linkModel.LinkRange = new Business.Model.Range(linkInfo.LinkRange.Start, linkInfo.LinkRange.Length);
                linkModel.LinkPath = linkInfo.LinkPath;
                linkModel.LinkNodeId = linkInfo.LinkNodeId;
                linkModel.LinkUri = linkInfo.LinkUri;
                linkModel.LinkIsLost = linkInfo.Lost;
            }
            catch (Exception)
            {
            }
            return linkModel;
        }

        /// <summary>
        /// Copies text, range, path, node and URI from the model; the lost flag is not touched.
        /// </summary>
        public void CopyDataFromLinkModel2LinkInfo(Business.BusinessModel.Model.LinkModel linkModel, LinkInfo linkInfo)
        {
            try
            {
                linkInfo.Link = linkModel.LinkText;
                linkInfo.LinkRange = new Range(linkModel.LinkRange.Location, linkModel.LinkRange.Length);
                linkInfo.LinkPath = linkModel.LinkPath;
                linkInfo.LinkNodeId = linkModel.LinkNodeId;
                linkInfo.LinkUri = linkModel.LinkUri;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Links that IntersectWithRange reports as overlapping the selection; an empty list
        /// without a selection.
        /// </summary>
        public List<LinkInfo> GetSelectionLink()
        {
            var linkInfos = new List<LinkInfo>();
            if (_SelectedRange.Length > 0)
            {
                if (null != LinkInfos)
                {
                    foreach (var item in LinkInfos)
                    {
                        if (item.LinkRange.IntersectWithRange(_SelectedRange))
                        {
                            linkInfos.Add(item);
                        }
                    }
                }
            }
            return linkInfos;
        }

        /// <summary>
        /// With a selection, the same result as GetSelectionLink. Without one, links strictly
        /// containing the caret: for link (5, 4), carets 6 to 8 count while 5 and 9 do not.
        /// </summary>
        public List<LinkInfo> GetInsertLink()
        {
            List<LinkInfo> linkInfos = new List<LinkInfo>();
            if (_SelectedRange.Length > 0)
            {
                if (null != LinkInfos)
                {
                    foreach (var item in LinkInfos)
                    {
                        if (item.LinkRange.IntersectWithRange(_SelectedRange))
                        {
                            linkInfos.Add(item);
                        }
                    }
                }
            }
            else
            {
                if (null != LinkInfos)
                {
                    int insertLocation = 0;
                    if (null != _EditPlace)
                    {
                        insertLocation = _EditPlace.LocationCount();
                    }
                    if (insertLocation > m_originalText.Length)
                    {
                        insertLocation = m_originalText.Length;
                    }
                    foreach (var item in LinkInfos)
                    {
                        if (item.LinkRange.Start < insertLocation && item.LinkRange.End > insertLocation)
                        {
                            linkInfos.Add(item);
                        }
                    }
                }
            }

            return linkInfos;
        }

        public void MouseMoveAtPoint(Point mousePoint)
        {
        }

        private void removeSelection(Range range, List<Rect> rects)
        {
            if (range.Length == 0 || range.Start < 0)
            {
                return;
            }
            RemoveText(range);
        }

        private void recoverSelection(string addstr, int location, List<Rect> rects)
        {
            InsertText(addstr, location);

            _SelectedRange = new Range(location, addstr.Length);
            _SelectionRects = rects;
            RenderSelection(rects);
        }

        /// <summary>
        /// Deletes the selected content. A partially covered formula at either end keeps its
        /// placeholder and only deletes its inner selection, so the text range shrinks: selection
        /// (4, 6) with such formulas at 4 and 9 removes only (5, 4). The range is then cleared.
        /// </summary>
        public void ClearSelectionWithRevert()
        {
            if (_SelectedRange.Start < 0 || _SelectedRange.Length == 0)
            {
                return;
            }

            // A range reaching past the text is logged but still processed.
            if (_SelectedRange.End > m_originalText.Length)
            {
                Logger.LogError($"ClearSelectionWithRevert 参数错误 _SelectRange={_SelectedRange}");
            }

            var start = _SelectedRange.Start;
            var length = _SelectedRange.Length;
            foreach (var item in new List<FormulaBlock>(Formulas))
            {
                if (item.Formula.SelectCoverType == SelectCoverType.Partiaclly)
                {
                    if (item.Location == start)
                    {
                        item.Formula.DeleteSelectionContent();
                        length--;
                        start++;
                    }
                    else
                    {
                        if (item.Location == start + length - 1)
                        {
                            item.Formula.DeleteSelectionContent();
                            length--;
                        }
                    }
                }
            }

            if (length > 0)
            {
                List<Rect> copyRects = new List<Rect>();
                copyRects.AddRange(_SelectionRects);
                Range range = new Range(start, length);
                removeSelection(range, copyRects);
            }
            ClearSelectionState(false);
            _SelectedRange = new Range();
        }

        #region Draw

        public void SetFocus(HwndSource source)
        {
        }

        /// <summary>
        /// Builds a fresh layout at the given wrap width and returns the editor size including
        /// margins. A measured 100 by 18 at font size 16 is raised to the minimum height of 20,
        /// giving 116 by 36. The caret place is taken from the new layout.
        /// </summary>
        public Size DisplayContent(int maxWidth)
        {
            MaxWidth = maxWidth;
            _formulaText = new GlyphFormulaText(m_originalText, FontSize, Formulas, LinkInfos, Alignment);
            var size = _textDrawer.MeasureSize(_formulaText, MaxWidth);
            size = new Size(Math.Max(m_minSize.Width, size.Width), Math.Max(m_minSize.Height, size.Height));
            _lines = _formulaText.TextLayout.GlyphRunLines;
            _EditPlace = _formulaText.EditPlace;
            return new Size(size.Width + Margin.X * 2, size.Height + Margin.Y * 2);
        }

        /// <summary>
        /// Redraws the text into TextVisual and the rounded background into this visual, then,
        /// while the caret is visible, moves the caret to the current edit place.
        /// </summary>
        public void Render(Size size)
        {
            using (DrawingContext dc = TextVisual.RenderOpen())
            {
                RenderInContext(dc, size, false);
                dc.Close();
            }
            using (DrawingContext dc = this.RenderOpen())
            {
                if (null != Background)
                {
                    dc.DrawRoundedRectangle(Background, null, new Rect(Location, Size), BorderRadius, BorderRadius);
                }
            }
            if (null != _EditPlace)
            {
                try
                {
                    if (Caret.IsShow)
                    {
                        var point = GetAbsolutePoint(_EditPlace.GetEditPoint(CaretSize));
                        SetEditPoint(point);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Draws a soft translucent white frame: four straight edge strips and four corner wedges,
        /// each thickness wide.
        /// </summary>
        private void DrawGradientBorder(DrawingContext dc, double thickness)
        {
            var transColor = Colors.Transparent;
            Color color1 = Color.FromArgb(70, 255, 255, 255);
            Color color2 = Color.FromArgb(35, 255, 255, 255);
            Color color3 = Color.FromArgb(10, 255, 255, 255);

            DrawLineArea(dc, 0, thickness, transColor, color1, color2, color3);
            DrawLineArea(dc, 1, thickness, transColor, color1, color2, color3);
            DrawLineArea(dc, 2, thickness, transColor, color1, color2, color3);
            DrawLineArea(dc, 3, thickness, transColor, color1, color2, color3);
            DrawArcArea(dc, 0, thickness, transColor, color1, color2, color3);
            DrawArcArea(dc, 1, thickness, transColor, color1, color2, color3);
            DrawArcArea(dc, 2, thickness, transColor, color1, color2, color3);
            DrawArcArea(dc, 3, thickness, transColor, color1, color2, color3);
        }

        /// <summary>
        /// Draws one corner wedge: 0 top right, 1 top left, 2 bottom left, 3 bottom right. The path
        /// runs from the inner corner point pt3 to pt1, arcs to pt2 and returns, and the radial
        /// brush is centered on pt3's corner of the path's bounds, so the gradient spreads outward
        /// from there.
        /// </summary>
        private void DrawArcArea(DrawingContext dc, int index, double thickness, Color color1, Color color2, Color centerColor1, Color centerColor2)
        {
            var brush = new RadialGradientBrush(color1, color2);
            Point pt1 = new Point();
            Point pt2 = new Point();
            Point pt3 = new Point();
            brush.RadiusX = 1;
            brush.RadiusY = 1;
            switch (index)
            {
                case 0:
                    {
                        pt1 = new Point(Location.X + Size.Width - thickness, Location.Y);
                        pt2 = new Point(Location.X + Size.Width, Location.Y + thickness);
                        pt3 = new Point(Location.X + Size.Width - thickness, Location.Y + thickness);
                        brush.Center = new Point(0, 1);
                        brush.GradientOrigin = new Point(0, 1);
                        brush.GradientStops.Add(new GradientStop(centerColor1, 0.7));
                        brush.GradientStops.Add(new GradientStop(centerColor2, 0.4));
                    }
                    break;

                case 1:
                    {
                        pt1 = new Point(Location.X, Location.Y + thickness);
                        pt2 = new Point(Location.X + thickness, Location.Y);
                        pt3 = new Point(Location.X + thickness, Location.Y + thickness);
                        brush.GradientOrigin = new Point(1, 1);
                        brush.Center = new Point(1, 1);
                        brush.GradientStops.Add(new GradientStop(centerColor1, 0.7));
                        brush.GradientStops.Add(new GradientStop(centerColor2, 0.4));
                    }
                    break;

                case 2:
                    {
                        pt1 = new Point(Location.X + thickness, Location.Y + Size.Height);
                        pt2 = new Point(Location.X, Location.Y + Size.Height - thickness);
                        pt3 = new Point(Location.X + thickness, Location.Y + Size.Height - thickness);
                        brush.GradientOrigin = new Point(1, 0);
                        brush.Center = new Point(1, 0);
                        brush.GradientStops.Add(new GradientStop(centerColor1, 0.7));
                        brush.GradientStops.Add(new GradientStop(centerColor2, 0.4));
                    }
                    break;

                case 3:
                    {
                        pt1 = new Point(Location.X + Size.Width, Location.Y + Size.Height - thickness);
                        pt2 = new Point(Location.X + Size.Width - thickness, Location.Y + Size.Height);
                        pt3 = new Point(Location.X + Size.Width - thickness, Location.Y + Size.Height - thickness);
                        brush.GradientOrigin = new Point(0, 0);
                        brush.Center = new Point(0, 0);
                        brush.GradientStops.Add(new GradientStop(centerColor1, 0.7));
                        brush.GradientStops.Add(new GradientStop(centerColor2, 0.4));
                    }
                    break;

                default:
                    return;
            }

            PathGeometry path1 = new PathGeometry();
            ArcSegment arc1 = new ArcSegment(pt2, new Size(thickness, thickness), 0, false, SweepDirection.Clockwise, true);
            LineSegment ldc1 = new LineSegment(pt1, false);
            LineSegment ldc2 = new LineSegment(pt3, false);
            PathFigure f1 = new PathFigure();
            f1.StartPoint = pt3;
            f1.Segments.Add(ldc1);
            f1.Segments.Add(arc1);
            f1.Segments.Add(ldc2);
            path1.Figures.Add(f1);
            dc.DrawGeometry(brush, null, path1);
        }

        /// <summary>
        /// Draws one edge strip: 0 left, 1 top, 2 right, 3 bottom. The brush runs from the strip's
        /// inner side to its outer side.
        /// </summary>
        private void DrawLineArea(DrawingContext dc, int index, double thickness, Color color1, Color color2, Color centerColor1, Color centerColor2)
        {
            var brush = new LinearGradientBrush(color1, color2, new Point(0, 0), new Point(1, 0));

            Rect r1 = new Rect();
            switch (index)
            {
                case 0:
                    {
                        r1 = new Rect(Location.X, Location.Y + thickness, thickness, Size.Height - thickness * 2);
                        brush.StartPoint = new Point(1, 0);
                        brush.EndPoint = new Point(0, 0);
                    }
                    break;

                case 1:
                    {
                        r1 = new Rect(Location.X + thickness, Location.Y, Size.Width - thickness * 2, thickness);
                        brush.StartPoint = new Point(0, 1);
                        brush.EndPoint = new Point(0, 0);
                    }
                    break;

                case 2:
                    {
                        r1 = new Rect(Location.X + Size.Width - thickness, Location.Y + thickness, thickness, Size.Height - thickness * 2);
                        brush.StartPoint = new Point(0, 0);
                        brush.EndPoint = new Point(1, 0);
                    }
                    break;

                case 3:
                    {
                        r1 = new Rect(Location.X + thickness, Location.Y + Size.Height - thickness, Size.Width - thickness * 2, thickness);
                        brush.StartPoint = new Point(0, 0);
                        brush.EndPoint = new Point(0, 1);
                    }
                    break;

                default:
                    return;
            }
            // The brush constructor placed its first color at offset 0 and its second at 1; these
            // two stops add intermediate alphas at 0.4 and 0.7.
            brush.GradientStops.Add(new GradientStop(centerColor2, 0.4));
            brush.GradientStops.Add(new GradientStop(centerColor1, 0.7));
            dc.DrawRectangle(brush, null, r1);
        }

        /// <summary>
        /// Draws the text into a context and updates Size and contentOffset. A zero size means
        /// fitting the text plus margins. Left alignment places the text at Location plus Margin,
        /// right alignment pushes it against the right margin, and center, justify and any other
        /// value center it: width 200, text 150 and Location.X 10 give X 35. Selection and white
        /// selected text are drawn only for the editor's own visual, not for an outside context.
        /// </summary>
        public void RenderInContext(DrawingContext context, Size size, bool usingOutContext = true)
        {
            try
            {
                var textSize = new Size(_formulaText.TotalWidth, _formulaText.TotalHeight);
                if (size.Width == 0 || size.Height == 0)
                {
                    size = new Size(textSize.Width + Margin.X * 2, textSize.Height + Margin.Y * 2);
                }
                // Lines are refreshed here too, so caret movement uses the layout that was just
                // drawn.
                _lines = _formulaText.TextLayout.GlyphRunLines;
                Size = new Size(size.Width, size.Height);

                if (ShouldDrawShadow)
                {
                    DrawGradientBorder(context, BorderRadius);
                }
                switch (Alignment)
                {
                    case TextAlignment.Left:
                        {
                            contentOffset = new Point(Location.X + Margin.X, Margin.Y + Location.Y);
                        }
                        break;

                    case TextAlignment.Right:
                        {
                            contentOffset = new Point(Location.X + (Size.Width - textSize.Width - Margin.X), Margin.Y + Location.Y);
                        }
                        break;

                    case TextAlignment.Center:
                        {
                            contentOffset = new Point(Location.X + Math.Round((Size.Width - textSize.Width) / 2), Margin.Y + Location.Y);
                        }
                        break;

                    case TextAlignment.Justify:
                        {
                            contentOffset = new Point(Location.X + Math.Round((Size.Width - textSize.Width) / 2), Margin.Y + Location.Y);
                        }
                        break;

                    default:
                        {
                            contentOffset = new Point(Location.X + Math.Round((Size.Width - textSize.Width) / 2), Margin.Y + Location.Y);
                        }
                        break;
                }
                var selectRange = new Range();
                Brush selectForgroundBrush = null;
                if (!usingOutContext)
                {
                    selectRange = _SelectedRange;
                    selectForgroundBrush = Brushes.White;
                }
                _textDrawer.DrawFormulaText(_formulaText, selectRange, selectForgroundBrush, contentOffset, Foregournd, Background, new SolidColorBrush(Colors.Blue),new SolidColorBrush(Colors.Red), context, usingOutContext);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Rebuilds the layout after an edit and raises ContentChanged; it does not draw. The
        /// layout's insert location is the IME anchor when set, else the caret, else the text end,
        /// and an IME preview text is laid out there. Size and the caret place come from the new
        /// layout, wrapped at MaxWidth.
        /// </summary>
        public void UpdateContentRender(string imeText = "")
        {
            var insertLocation = 0;
            if (m_insertLocationBeforeIME >= 0)
            {
                insertLocation = m_insertLocationBeforeIME;
            }
            else if (null != _EditPlace)
            {
                insertLocation = _EditPlace.LocationCount();
            }
            else
            {
                insertLocation = m_originalText.Length;
            }
            GlyphFormulaText formulaText = new GlyphFormulaText(m_originalText, FontSize, Formulas, LinkInfos, Alignment);
            formulaText.IMEText = imeText;
            if (insertLocation < 0)
            {
                insertLocation = 0;
            }
            formulaText.InsertLocation = insertLocation;
            _formulaText = formulaText;
            var size = _textDrawer.MeasureSize(formulaText, MaxWidth);
            size = new Size(Math.Max(m_minSize.Width, size.Width), Math.Max(m_minSize.Height, size.Height));
            _lines = _formulaText.TextLayout.GlyphRunLines;
            Size = new Size(size.Width + Margin.X * 2, size.Height + Margin.Y * 2);
            _EditPlace = formulaText.EditPlace;
            ContentChanged?.Invoke();
        }

        private int GetFormulaIndex(Formula formula)
        {
            foreach (var item in Formulas)
            {
                if (item.Formula == formula)
                {
                    return item.Location;
                }
            }
            return -1;
        }

        private FormulaBlock GetFormulaAtom(Formula formula)
        {
            foreach (var item in Formulas)
            {
                if (item.Formula == formula)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Outside formula mode, handlers always receive null, which closes the suggestions.
        /// </summary>
        public LatexInfo SendAssociate(AssociateTextInfo associateTextInfo)
        {
            if (FormulaTextEditor.Data.FormulaConfiger.GetInstance().FormulaMode)
            {
                return OnAssociate?.Invoke(associateTextInfo);
            }
            else
            {
                return OnAssociate?.Invoke(null);
            }
        }

        /// <summary>
        /// Switches input to formula, or to text when it is null. The old formula is cleared from
        /// ActiveFormula before it is deactivated so verifyFormulaValiable can delete it if empty,
        /// and the caret then returns to the text beside it according to the direction.
        /// FormulaEditingStateChanged is raised every time, and a non-null target is activated even
        /// when it is already active.
        /// </summary>
        private void ChangeActiveFormula(Formula formula, MoveOutDirection moveOutDirection = MoveOutDirection.None)
        {
            if (null != ActiveFormula && ActiveFormula != formula)
            {
                // The formula caret point is read before deactivation, because vertical exits use
                // its X to pick the block on the next line.
                var currentFormulaCaretPoint = ActiveFormula.GetCaretPoint();
                var lastActive = ActiveFormula;
                ActiveFormula = null;
                lastActive.Inactive(true);
                verifyFormulaValiable(lastActive);
                Caret.Height = CaretSize;
                // If the old formula was deleted as empty, no block is found and the caret
                // placement below returns early.
                var currentFormulaAtom = GetFormulaAtom(lastActive);
                SetEditPlaceToFormula(currentFormulaAtom, currentFormulaCaretPoint, moveOutDirection);
                // The association is refreshed through OnAssociate directly, without
                // SendAssociate's formula-mode check.
                OnAssociate?.Invoke(GetAssosiateText());
            }
            if (null != formula)
            {
                ActiveFormula = formula;
            }
            var isEditing = ActiveFormula != null ? true : false;
            FormulaEditingStateChanged?.Invoke(isEditing);

            if (isEditing)
            {
                ActiveFormula.Active(false, false);
                ActiveFormula.SetEdting();
            }
        }

        /// <summary>
        /// Places the text caret next to a formula block that input is leaving. The caret is first
        /// put at the block's own index, just before it; None returns there without moving the
        /// caret visual, Right steps past the block, Left keeps that spot, and Up or Down move to
        /// the block under the formula caret's X on the adjacent line, activating it when it is a
        /// formula.
        /// </summary>
        private void SetEditPlaceToFormula(FormulaBlock formulaAtom, Point formulaCaretPoint, MoveOutDirection moveOutDirection)
        {
            if (null == formulaAtom)
            {
                return;
            }
            var location = formulaAtom.Location;
            foreach (var item in _lines)
            {
                // The caret index is the formula's offset from the start of its line's text.
                if (location >= item.Location && location < item.Location + item.Length)
                {
                    if (null == _EditPlace)
                    {
                        _EditPlace = new TextPlace(_lines);
                    }
                    _EditPlace.LineNum = _lines.IndexOf(item);
                    _EditPlace.IndexAtLine = location - item.Location;
                }
            }
            Point editPoint = GetAbsolutePoint(_EditPlace.GetEditPoint(CaretSize));

            // A text block takes the caret at the found index; a formula block becomes active and
            // starts editing at the formula caret point. With no block, the caret stays before the
            // formula.
            void MoveToBlock(BlockBase block, int indexAtLine, int offset)
            {
                if (block is TextBlock)
                {
                    _EditPlace.LineNum += offset;
                    _EditPlace.IndexAtLine = indexAtLine;
                    editPoint = GetAbsolutePoint(_EditPlace.GetEditPoint(CaretSize));
                }
                else if (block is FormulaBlock formulaBlock)
                {
                    _EditPlace.LineNum += offset;
                    _EditPlace.IndexAtLine = indexAtLine;
                    ActiveFormula = formulaBlock.Formula;
                    ActiveFormula.BeginEditWithLocation(formulaCaretPoint);
                }
            }

            switch (moveOutDirection)
            {
                case MoveOutDirection.None:
                    return;

                case MoveOutDirection.Right:
                    {
                        // The visual caret is moved by the block width to match the index step
                        // past the placeholder.
                        editPoint.X += formulaAtom.Width;
                        _EditPlace.IndexAtLine++;
                        break;
                    }

                case MoveOutDirection.Up:
                    {
                        var upBlock = FindSuggestedBlockWhenDirectionUpOrDown(MoveDirection.Up, formulaCaretPoint.X, out var i);
                        MoveToBlock(upBlock, i, -1);
                    }
                    break;

                case MoveOutDirection.Down:
                    {
                        var downBlock = FindSuggestedBlockWhenDirectionUpOrDown(MoveDirection.Down, formulaCaretPoint.X, out var i);
                        MoveToBlock(downBlock, i, 1);
                    }
                    break;
            }

            SetEditPoint(editPoint);
        }

        /// <summary>
        /// Deletes an inactive formula that has no valid box, together with its placeholder; a
        /// formula not in Formulas only loses its visual.
        /// </summary>
        private void verifyFormulaValiable(Formula formula)
        {
            if (!formula.ContainValidBox() && formula != ActiveFormula)
            {
                var index = GetFormulaIndex(formula);
                if (index >= 0)
                {
                    ActiveFormula = null;
                    RemoveText(new Range(index, 1));
                }
                else
                {
                    TextVisual.Children.Remove(formula);
                }
            }
        }

        #endregion Draw

        /// <summary>
        /// Converts an editor point to relativeTo by adding Location and applying the container's
        /// transform; without a container the point is returned unchanged.
        /// </summary>
        public Point TranslatePoint(Point point, UIElement relativeTo)
        {
            if (Container != null)
            {
                Point pointInCanvas = new Point(point.X + Location.X, point.Y + Location.Y);
                return Container.TranslatePoint(pointInCanvas, relativeTo);
            }
            return point;
        }

        /// <summary>
        /// Paints highlight rectangles snapped to whole units and widened slightly: a rectangle
        /// (10.3, 5.7, 40.6, 18.2) with offset (8, 8) becomes (18, 12, 41, 20). An empty list draws
        /// a transparent 1 by 1 rectangle so the old highlight is replaced. The whole editor is
        /// re-rendered afterwards.
        /// </summary>
        public void RenderSelection(List<Rect> rects)
        {
            using (DrawingContext dc = SelectionVisual.RenderOpen())
            {
                if (null != rects && rects.Count > 0)
                {
                    foreach (Rect rect in rects)
                    {
                        Rect r = new Rect(new Point((int)(contentOffset.X + rect.X + 0.5), (int)(contentOffset.Y + rect.Y) - 1), new Size((int)rect.Width + 1, (int)rect.Height + 2));
                        dc.PushGuidelineSet(GenerateGuidelines(r.Location, r.Size));
                        dc.DrawRectangle(SelectionColor, null, r);
                    }
                }
                else
                {
                    dc.DrawRectangle(new SolidColorBrush(Colors.Transparent), null, new Rect(0, 0, 1, 1));
                }
            }

            Render(Size);
        }

        /// <summary>
        /// Guidelines half a unit outside each edge keep the highlight edges on pixel boundaries.
        /// </summary>
        protected GuidelineSet GenerateGuidelines(Point location, Size size)
        {
            return new GuidelineSet()
            {
                GuidelinesX = { location.X - 0.5, location.X + size.Width + 0.5 },
                GuidelinesY = { location.Y - 0.5, location.Y + size.Height + 0.5 }
            };
        }

        #region 撤销部分

        /// <summary>
        /// Takes the current state as the undo origin and runs the edit through the overload below.
        /// </summary>
        public void RunAndRegisterUndoAction(Action action)
        {
            try
            {
                var originInfo = GetCurrentEditorContentInfo();
                RunAndRegisterUndoAction(action, originInfo);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs an edit as one undo step: a restore of originInfo is registered for undo, the
        /// action runs, the selection is cleared, and a restore of the resulting state is
        /// registered for redo. A transaction is opened and closed around this unless one is
        /// already open, in which case the step joins it. An exception from the action is logged
        /// and leaves the redo restore unregistered.
        /// </summary>
        public void RunAndRegisterUndoAction(Action action, EditorContentInfo originInfo)
        {
            void RunAction()
            {
                try
                {
                    UndoMG.RunAndRegisterUndoAction(
                            () =>
                            { },
                            () =>
                            {
                                ReadEditorContentInfo(originInfo);
                            }
                            );
                    action();
                    ClearSelectionState(false);
                    var currentInfo = GetCurrentEditorContentInfo();
                    UndoMG.RunAndRegisterUndoAction(() =>
                    {
                        ReadEditorContentInfo(currentInfo);
                    }, () =>
                    {
                    });
                }
                catch (Exception ex)
                {
                    Logger.LogException("未知错误", ex);
                }
            }

            try
            {
                if (UndoMG.isInTransection)
                {
                    RunAction();
                }
                else
                {
                    UndoMG.beginTransaction();
                    RunAction();
                    UndoMG.endTransaction();
                }
            }
            catch (Exception e)
            {
                Logger.LogException("VisualTextEditor--->RunAndRegisterUndoAction--->An exception occurs !", e);
            }
        }

        /// <summary>
        /// Restores a snapshot: text, selection, formulas, links and active formula, followed by a
        /// relayout and a selection repaint. The snapshot's insert location is used as the IME
        /// anchor only while UpdateContentRender runs, so the new layout is built with that insert
        /// location, and the anchor is reset to -1 afterwards.
        /// </summary>
        private void ReadEditorContentInfo(EditorContentInfo contentInfo)
        {
            m_insertLocationBeforeIME = contentInfo.InsertLocation;
            _SelectedRange = new Range(contentInfo.SelectedRange.Start, contentInfo.SelectedRange.Length);
            if (!string.IsNullOrEmpty(contentInfo.Text))
            {
                m_originalText = contentInfo.Text;
            }
            else
            {
                m_originalText = "";
            }
            List<FormulaBlock> formulas = new List<FormulaBlock>();
            if (null != contentInfo.FormulaAtoms)
            {
                formulas = contentInfo.FormulaAtoms.Select(f => f.GetFormulaAtom()).ToList();
                // Visual children are diffed against the current Formulas, so this must run before
                // Formulas is replaced.
                UpdateFormulaVisual(formulas);
            }
            Formulas = new List<FormulaBlock>();
            LinkInfos = new List<LinkInfo>();
            if (null != contentInfo.LinkInfos)
            {
                if (contentInfo.LinkInfos.Count > 0)
                {
                    LinkInfos = contentInfo.LinkInfos.Select(l => l.Clone()).ToList();
                }
            }
            Formulas.AddRange(formulas);

            // The snapshot's formula is activated when it is among the restored formulas and
            // differs from the current one; otherwise a differing current formula is deactivated,
            // or the current one is activated again.
            var isSet = false;
            var formula = contentInfo.ActiveFormula;
            if (null != formula)
            {
                if (formula != ActiveFormula)
                {
                    foreach (var item in Formulas)
                    {
                        if (item.Formula.Equals(contentInfo.ActiveFormula))
                        {
                            isSet = true;
                        }
                    }
                }
            }
            if (isSet)
            {
                ChangeActiveFormula(formula);
            }
            else if (ActiveFormula != null && ActiveFormula != formula)
            {
                ActiveFormula.Inactive(true);
                ActiveFormula = null;
            }
            else
            {
                if (null != ActiveFormula)
                {
                    ActiveFormula.Active(true);
                }
            }

            UpdateContentRender();

            if (null != contentInfo.SelectedFormulaAtoms)
            {
                var atoms = contentInfo.SelectedFormulaAtoms.Select(f =>
                {
                    var atom = f.GetFormulaAtom();
                    atom.Formula.IsSelected = true;
                    atom.Formula.ConfigSelection(false);
                    return atom;
                }).ToList();
                _SelectedFormulas = atoms;
            }
            m_insertLocationBeforeIME = -1;
            SelectByRange(_SelectedRange);
        }

        #endregion 撤销部分

        /// <summary>
        /// Area for the IME candidate window: from the left margin and just below the caret, as
        /// wide as the caret's distance from Location.X but at least 5, and 5 high.
        /// </summary>
        public Rect GetCompositionRect()
        {
            return new Rect(Location.X + Margin.X, EditPosition.Y + Caret.Height, Math.Max(EditPosition.X - Location.X, 5), 5);
        }

        /// <summary>
        /// Builds association input. In text mode it takes up to 30 characters before the caret,
        /// starting after the last formula in that window and prefixing that formula's association
        /// text; with the caret at 40 and a formula at 35, the plain part is characters 36 to 39.
        /// In formula mode both texts are empty. Returns null without a caret place.
        /// </summary>
        public AssociateTextInfo GetAssosiateText()
        {
            if (null == _EditPlace)
            {
                return null;
            }

            var text = "";
            var originText = "";
            if (null == ActiveFormula)
            {
                var location = _EditPlace.LocationCount();
                // end is clamped to the text length and start to 0, so the window holds at most 30
                // characters.
                var end = Math.Min(m_originalText.Length, location);
                var start = Math.Max(0, end - 30);
                FormulaBlock formulaBlock = null;
                if (null != Formulas)
                {
                    if (Formulas.Count > 0)
                    {
                        foreach (var item in Formulas)
                        {
                            if (item.Location >= start && item.Location < end)
                            {
                                if (null == formulaBlock || formulaBlock.Location < item.Location)
                                {
                                    formulaBlock = item;
                                }
                            }
                        }
                    }
                }
                if (null != formulaBlock)
                {
                    start = formulaBlock.Location + 1;
                }

                if (end > 0)
                {
                    originText = m_originalText.Substring(start, end - start);
                    text = originText;
                }

                if (null != formulaBlock)
                {
                    text = formulaBlock.Formula.GetAssociateText() + originText;
                }
                // Remembered for InsertFormulaWithUndo, which must not delete this formula's
                // placeholder as text.
                m_lastAssociateFormula = formulaBlock;
            }

            AssociateTextInfo associateTextInfo = new AssociateTextInfo();
            associateTextInfo.AssociateText = text;
            associateTextInfo.OriginText = originText;
            return associateTextInfo;
        }

        private bool SendHotKeyToAssociateForm(KeyEventArgs e)
        {
            if (AssociateFormProgressEvent?.Invoke(e) == true)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Snapshots the state for undo: selection, caret location, text, cloned formulas and
        /// selected formulas, cloned links, and the active formula by reference. Text stays null
        /// when empty, which ReadEditorContentInfo restores as an empty string.
        /// </summary>
        private EditorContentInfo GetCurrentEditorContentInfo()
        {
            EditorContentInfo info = new EditorContentInfo();
            info.SelectedRange = new Range(_SelectedRange.Start, _SelectedRange.Length);
            var location = 0;
            if (null != _EditPlace)
            {
                location = _EditPlace.LocationCount();
            }
            info.InsertLocation = location;
            if (!string.IsNullOrEmpty(m_originalText))
            {
                info.Text = m_originalText.Clone() as string;
            }
            info.FormulaAtoms = Formulas.Select(f => f.CloneToOrderAtom()).ToList();
            if (null != _SelectedFormulas)
            {
                info.SelectedFormulaAtoms = _SelectedFormulas.Select(f => f.CloneToOrderAtom()).ToList();
            }
            info.LinkInfos = new List<LinkInfo>();
            info.ActiveFormula = ActiveFormula;
            if (null != LinkInfos)
            {
                if (LinkInfos.Count > 0)
                {
                    foreach (var item in LinkInfos)
                    {
                        info.LinkInfos.Add(item.Clone());
                    }
                }
            }
            return info;
        }

        /// <summary>
        /// Adds the visuals of formulas in the new list that are not current, and removes the
        /// visuals of current formulas missing from it, matching by Formula equality.
        /// </summary>
        private void UpdateFormulaVisual(List<FormulaBlock> formulas)
        {
            foreach (var item in formulas)
            {
                bool isContain = false;
                foreach (var a in Formulas)
                {
                    if (item.Formula.Equals(a.Formula))
                    {
                        isContain = true;
                        break;
                    }
                }
                if (!isContain)
                {
                    TextVisual.Children.Add(item.Formula);
                }
            }
            foreach (var item in Formulas)
            {
                bool isContain = false;
                foreach (var a in formulas)
                {
                    if (item.Formula.Equals(a.Formula))
                    {
                        isContain = true;
                        break;
                    }
                }
                if (!isContain)
                {
                    TextVisual.Children.Remove(item.Formula);
                }
            }
        }

        /// <summary>
        /// Merges two formulas that end up at caret - 1 and caret after a deletion. The merged
        /// block takes the left location, the right placeholder is removed and later formulas shift
        /// left, and the merged formula becomes active with its caret at the join or where the
        /// caret was. Example: formulas at 4 and 5 with the caret at 5 merge at 4.
        /// </summary>
        private void CombineFormula()
        {
            if (null != Formulas)
            {
                if (Formulas.Count >= 2)
                {
                    var insert = _EditPlace.LocationCount();

                    FormulaBlock leftBlock = null;
                    FormulaBlock rightBlock = null;
                    foreach (var item in Formulas)
                    {
                        if (item.Location == insert - 1)
                        {
                            leftBlock = item;
                        }
                        else if (item.Location == insert)
                        {
                            rightBlock = item;
                        }
                    }
                    if (null != leftBlock && null != rightBlock)
                    {
                        var targetBlock = CombineTowFormula(leftBlock, rightBlock, out var locationBeforeCaret);
                        if (null != targetBlock)
                        {
                            removeFormula(rightBlock);
                            removeFormula(leftBlock);
                            AddFormulaAtom(targetBlock);
                            // The range uses the right block's location, which removeFormula
                            // leaves unchanged.
                            Range combineRange = new Range(rightBlock.Location, 1);
                            m_originalText = m_originalText.Remove(combineRange.Start, combineRange.Length);
                            UpdateFormulaIndex(combineRange, OperateType.Delete);
                            targetBlock.Formula.SetCaretLocation(locationBeforeCaret);
                            ChangeActiveFormula(targetBlock.Formula);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Concatenates two adjacent formulas' strings into a new block at the left location, or
        /// returns null if they are not adjacent. The caret index inside the result keeps the
        /// active caret: if the right formula was active at index 2 and the left string has length
        /// 3, it is 5; with neither active it is the join point.
        /// </summary>
        private FormulaBlock CombineTowFormula(FormulaBlock mainFormulaBlock, FormulaBlock formulaBlock, out int insertLocation)
        {
            insertLocation = 0;
            FormulaBlock targetBlock = null;
            if (formulaBlock.Location == mainFormulaBlock.Location + 1)
            {
                var mainFormula = mainFormulaBlock.Formula;
                if (formulaBlock.Formula == ActiveFormula)
                {
                    insertLocation = ActiveFormula.GetCurrentInsertLocation() + mainFormula.FormulaString.Length;
                }
                else if (mainFormula == ActiveFormula)
                {
                    insertLocation = mainFormula.GetCurrentInsertLocation();
                }
                else
                {
                    insertLocation = mainFormula.FormulaString.Length;
                }
                targetBlock = new FormulaBlock(new Formula(mainFormulaBlock.Formula.FormulaString + formulaBlock.Formula.FormulaString, mainFormula.Scale, mainFormula.UndoMG));
                targetBlock.Location = mainFormulaBlock.Location;
            }
            return targetBlock;
        }

        /// <summary>
        /// Sets the global formula mode, shared through FormulaConfiger's single instance; an
        /// unchanged value does nothing. Otherwise the association is closed and FormulaModeChanged
        /// raised.
        /// </summary>
        public void ChangeFormulaMode(bool open)
        {
            FormulaConfiger config = FormulaConfiger.GetInstance();
            if (open == config.FormulaMode)
            {
                return;
            }
            FormulaConfiger.GetInstance().FormulaMode = open;
            OnAssociate?.Invoke(null);
            FormulaModeChanged?.Invoke();
        }

        /// <summary>
        /// Characters that trigger operator conversion in autoInsertFormula; only the first
        /// character of the typed text is checked.
        /// </summary>
        private static char[] OperatorChars = new char[] { '+', '-', '×', '÷', '=', '{', '>', '<', '|', '*', '·', '!', '！', '\'' };
    }
}
