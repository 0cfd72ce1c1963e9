/*
 * Stand-in for MindMath.Controls.Formula, the maker's structured formula editor, which can't be had.
 * It keeps its LaTeX as a plain string with a caret index into it, measures and draws that string as
 * text, takes typing, input-method text, Backspace and the arrow keys, records its edits with the undo
 * manager, and raises the events its editor needs when the caret leaves it or its content changes.
 */
using Business.BusinessModel;
using FormulaCommons;
using MindMath.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace MindMath.Controls
{
    public class Formula : DrawingVisual
    {
        private const double Padding = 2;
        private const string Closers = "})]";
        private static readonly Typeface MathTypeface = new Typeface("Cambria Math");
        private static readonly Dictionary<char, string> Commands = new Dictionary<char, string>
        {
            { '×', "\\times " }, { '÷', "\\div " }, { '·', "\\cdot " }, { '≠', "\\neq " },
            { '≤', "\\leq " }, { '≥', "\\geq " }, { '±', "\\pm " }, { '∞', "\\infty " }
        };

        private FormattedText m_box;
        private double m_scale;
        private int m_caret;
        // where a selection inside the formula started, -1 when none
        private int m_anchor = -1;
        private int m_selStart;
        private int m_selEnd;
        private string m_imeText = "";
        private bool m_imeStarted;
        private LatexInfo m_associate;

        public event Action<Formula> CaretHeightChanged, CaretLocationChanged, SelectionChanged, SelectionShouldClear,
            SelectionRenderEvent, ExitEditorEvent, ActiveEvent, BackwardToEndEvent, OnSelectAllEvent,
            NeedBeginUndoTransectionEvent, NeedEndUndoTransectionEvent;
        public event Action<Formula, bool> FormulaChanged, ChangeFormulaModeEvent;
        public event Func<Formula, string, bool> ClearSelecttionContentEvent;
        public event Func<Formula, MoveOutDirection, bool> MoveOutFeasibilityCheckEvent;
        public event Action<Formula, MoveOutDirection, bool> EndEditing;
        public event Func<AssociateTextInfo, LatexInfo> OnAssociate;
        public event Func<KeyEventArgs, bool> AssociateFormProgressEvent;
        public event Action<string> NewLineEvent, ShowErrorMessage;
        public event Action<string, bool> SwitchToNormalEdit;

        public Formula(string latex, double scale, MMUndoManager undoMG)
        {
            FormulaString = latex ?? "";
            m_scale = scale;
            UndoMG = undoMG;
            m_caret = FormulaString.Length;
        }

        public string FormulaString { get; private set; }

        public int Index { get; set; }

        /// <summary>
        /// The font size the LaTeX is drawn at.
        /// </summary>
        public double Scale
        {
            get { return m_scale; }
            set
            {
                m_scale = value;
                m_box = null;
                CaretHeightChanged?.Invoke(this);
            }
        }

        public MMUndoManager UndoMG { get; set; }

        public Brush SelectedBackground { get; set; }

        public Brush Foregournd { get; set; } = Brushes.Black;

        public Brush Background { get; set; } = Brushes.Transparent;

        public Point Location { get; set; }

        public double FormulaWidth { get; private set; }

        public double FormulaHeight { get; private set; }

        public SelectCoverType SelectCoverType { get; set; }

        public bool IsSelected { get; set; }

        public bool HasCaret { get; set; }

        public string CurrentStructAssociateText { get; private set; } = "";

        /// <summary>
        /// Turns typed characters into LaTeX: full-width forms become ASCII, operator signs become commands.
        /// </summary>
        public static string FormateInputText(string text)
        {
            var latex = new StringBuilder();
            foreach (var c in text ?? "")
            {
                if (c >= '！' && c <= '～')
                {
                    latex.Append((char)(c - 0xFEE0));
                }
                else
                {
                    latex.Append(Commands.TryGetValue(c, out var command) ? command : c.ToString());
                }
            }
            return latex.ToString();
        }

        #region layout and drawing

        public object GetRootBox()
        {
            return m_box;
        }

        public void GenerateFormulaBox()
        {
            var shown = FormulaString.Insert(m_caret, m_imeText);
            m_box = MakeText(shown.Length > 0 ? shown : " ");
        }

        public void CalculateFormulaSize()
        {
            if (m_box == null)
            {
                GenerateFormulaBox();
            }
            FormulaWidth = Math.Max(m_box.WidthIncludingTrailingWhitespace, m_scale / 2) + 2 * Padding;
            FormulaHeight = m_box.Height + 2 * Padding;
        }

        public void Render()
        {
            using (DrawingContext dc = RenderOpen())
            {
                RenderInContext(dc);
            }
        }

        /// <summary>
        /// Draws the box at Location (its background keeps it hit-testable; an empty formula gets a grey frame) and the LaTeX text.
        /// </summary>
        public void RenderInContext(DrawingContext dc)
        {
            if (m_box == null)
            {
                CalculateFormulaSize();
            }
            Pen frame = FormulaString.Length == 0 ? new Pen(Brushes.Gray, 1) : null;
            dc.DrawRectangle(Background ?? Brushes.Transparent, frame, new Rect(Location, new Size(FormulaWidth, FormulaHeight)));
            m_box.SetForegroundBrush(Foregournd);
            dc.DrawText(m_box, new Point(Location.X + Padding, Location.Y + Padding));
        }

        private FormattedText MakeText(string text)
        {
            return new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, MathTypeface, m_scale, Foregournd, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }

        /// <summary>
        /// X of the place before the index-th character of the shown text, from the box's left edge.
        /// </summary>
        private double CaretX(int index)
        {
            var shown = FormulaString.Insert(m_caret, m_imeText);
            return Padding + (index > 0 ? MakeText(shown.Substring(0, Math.Min(index, shown.Length))).WidthIncludingTrailingWhitespace : 0);
        }

        private int IndexAtPoint(Point pt)
        {
            var x = pt.X - Location.X;
            return Enumerable.Range(0, FormulaString.Length + 1).OrderBy(i => Math.Abs(CaretX(i) - x)).First();
        }

        #endregion

        #region content

        public bool ContainValidBox()
        {
            return !string.IsNullOrWhiteSpace(FormulaString);
        }

        public string GetAssociateText()
        {
            return FormulaString;
        }

        public string GetSelectedLatex()
        {
            if (SelectCoverType == SelectCoverType.Partiaclly && m_selEnd > m_selStart)
            {
                return FormulaString.Substring(m_selStart, m_selEnd - m_selStart);
            }
            return FormulaString;
        }

        /// <summary>
        /// Replaces the selected LaTeX, or the replace.Length characters before the caret, with latex, then steps the caret back moveFor places.
        /// </summary>
        public void InsertString(string latex, bool formate, int moveFor, Range replace = default(Range))
        {
            if (formate)
            {
                latex = FormateInputText(latex);
            }
            var text = FormulaString;
            var caret = m_caret;
            if (m_selEnd > m_selStart)
            {
                text = text.Remove(m_selStart, m_selEnd - m_selStart);
                caret = m_selStart;
            }
            var from = Math.Max(0, caret - replace.Length);
            text = text.Remove(from, caret - from).Insert(from, latex ?? "");
            Edit(text, StepBack(text, from + (latex ?? "").Length, moveFor));
        }

        public bool InsertStringByAssoicate(string latex, bool isAssociate, Range replace, int moveFor = 0)
        {
            m_associate = null;
            InsertString(latex, false, moveFor, replace);
            return true;
        }

        public void Backward()
        {
            if (m_selEnd > m_selStart)
            {
                DeleteSelectionContent();
            }
            else if (m_caret > 0)
            {
                Edit(FormulaString.Remove(m_caret - 1, 1), m_caret - 1);
            }
            else if (FormulaString.Length == 0)
            {
                EndEditing?.Invoke(this, MoveOutDirection.Left, false);
            }
            else
            {
                BackwardToEndEvent?.Invoke(this);
            }
        }

        /// <summary>
        /// Enter leaves the formula to the right; a line break cuts the LaTeX after the caret off into a new formula on the next line.
        /// </summary>
        public void BreakLine(bool newLine = false)
        {
            if (!newLine)
            {
                EndEditing?.Invoke(this, MoveOutDirection.Right, false);
                return;
            }
            var tail = FormulaString.Substring(m_caret);
            var own = UndoMG != null && !UndoMG.isInTransection;
            if (own)
            {
                NeedBeginUndoTransectionEvent?.Invoke(this);
            }
            if (tail.Length > 0)
            {
                Edit(FormulaString.Substring(0, m_caret), m_caret);
            }
            NewLineEvent?.Invoke(tail);
            if (own)
            {
                NeedEndUndoTransectionEvent?.Invoke(this);
            }
        }

        public void DeleteSelectionContent()
        {
            if (m_selEnd > m_selStart)
            {
                Edit(FormulaString.Remove(m_selStart, m_selEnd - m_selStart), m_selStart);
            }
        }

        /// <summary>
        /// One undoable change: inside an editor transaction it joins it, otherwise it asks the editor to open one around it.
        /// </summary>
        private void Edit(string latex, int caret)
        {
            var oldLatex = FormulaString;
            var oldCaret = m_caret;
            var own = UndoMG != null && !UndoMG.isInTransection;
            if (own)
            {
                NeedBeginUndoTransectionEvent?.Invoke(this);
            }
            if (UndoMG != null)
            {
                UndoMG.RunAndRegisterUndoAction(() => SetContent(latex, caret), () => SetContent(oldLatex, oldCaret));
            }
            else
            {
                SetContent(latex, caret);
            }
            if (own)
            {
                NeedEndUndoTransectionEvent?.Invoke(this);
            }
            FormulaChanged?.Invoke(this, true);
            CaretLocationChanged?.Invoke(this);
        }

        private void SetContent(string latex, int caret)
        {
            FormulaString = latex;
            m_caret = Math.Max(0, Math.Min(caret, latex.Length));
            m_anchor = -1;
            ClearSelectionBoxes();
            GenerateFormulaBox();
            CalculateFormulaSize();
            Render();
        }

        /// <summary>
        /// Each step puts the caret before the previous closing bracket, e.g. into the empty braces of "x^{}".
        /// </summary>
        private static int StepBack(string text, int caret, int steps)
        {
            for (int i = 0; i < steps && caret > 0; i++)
            {
                var closer = text.LastIndexOfAny(Closers.ToCharArray(), caret - 1);
                caret = closer >= 0 ? closer : caret - 1;
            }
            return caret;
        }

        #endregion

        #region activation and caret

        public void Active(bool needRender, bool caretAtEnd = false)
        {
            HasCaret = true;
            if (caretAtEnd)
            {
                m_caret = FormulaString.Length;
            }
            if (needRender)
            {
                Render();
            }
        }

        public void SetEdting()
        {
            HasCaret = true;
            CaretHeightChanged?.Invoke(this);
        }

        public void Inactive(bool clearSelection = false)
        {
            HasCaret = false;
            m_imeStarted = false;
            m_imeText = "";
            m_associate = null;
            if (clearSelection)
            {
                m_anchor = -1;
                ClearSelectionBoxes();
            }
            GenerateFormulaBox();
            CalculateFormulaSize();
            Render();
        }

        /// <summary>
        /// Leaves the formula but keeps its part of a selection running on to the given side.
        /// </summary>
        public void InactiveWithoutClear(Direction direction)
        {
            HasCaret = false;
            SelectFormula(direction, true);
            Render();
        }

        public Point GetCaretPoint()
        {
            return new Point(Location.X + CaretX(m_caret + m_imeText.Length), Location.Y + Padding);
        }

        public double GetCaretHeight()
        {
            if (m_box == null)
            {
                CalculateFormulaSize();
            }
            return FormulaHeight - 2 * Padding;
        }

        public int GetCurrentInsertLocation()
        {
            return m_caret;
        }

        public void SetCaretLocation(int location)
        {
            m_caret = Math.Max(0, Math.Min(location, FormulaString.Length));
            CaretLocationChanged?.Invoke(this);
        }

        public void MoveCaretToFormulaStartLocation()
        {
            SetCaretLocation(0);
        }

        public void MoveCaretToFormulaEndLocation()
        {
            SetCaretLocation(FormulaString.Length);
        }

        public void MoveFor(int moveFor)
        {
            SetCaretLocation(StepBack(FormulaString, m_caret, moveFor));
        }

        public void BeginEditWithLocation(Point point)
        {
            SetCaretLocation(IndexAtPoint(point));
        }

        /// <summary>
        /// The caret's place becomes where a selection inside the formula starts.
        /// </summary>
        public void UpdateCaretStartIndex()
        {
            m_anchor = m_caret;
        }

        #endregion

        #region input

        public void PreviewKeyDownAction(KeyEventArgs e)
        {
            if (AssociateFormProgressEvent?.Invoke(e) == true)
            {
                e.Handled = true;
                return;
            }
            var shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                switch (e.Key)
                {
                    case Key.A: OnSelectAllEvent?.Invoke(this); break;
                    case Key.Z: UndoMG?.Undo(); break;
                    case Key.Y: UndoMG?.Redo(); break;
                    case Key.V: InsertString(Clipboard.GetText(), true, 0); break;
                    case Key.D1: ChangeFormulaModeEvent?.Invoke(this, true); break;
                    default: return;
                }
                e.Handled = true;
                return;
            }
            switch (e.Key)
            {
                case Key.Left:
                    if (m_caret == 0)
                    {
                        EndEditing?.Invoke(this, MoveOutDirection.Left, shift);
                    }
                    else
                    {
                        MoveCaret(m_caret - 1, shift);
                    }
                    break;

                case Key.Right:
                    if (m_caret == FormulaString.Length)
                    {
                        EndEditing?.Invoke(this, MoveOutDirection.Right, shift);
                    }
                    else
                    {
                        MoveCaret(m_caret + 1, shift);
                    }
                    break;

                case Key.Up:
                case Key.Down:
                    var direction = e.Key == Key.Up ? MoveOutDirection.Up : MoveOutDirection.Down;
                    if (MoveOutFeasibilityCheckEvent?.Invoke(this, direction) == true)
                    {
                        EndEditing?.Invoke(this, direction, shift);
                    }
                    break;

                case Key.Home: MoveCaret(0, shift); break;
                case Key.End: MoveCaret(FormulaString.Length, shift); break;
                case Key.Escape: ChangeFormulaModeEvent?.Invoke(this, false); break;
                case Key.Tab: break;
                default: return;
            }
            e.Handled = true;
        }

        private void MoveCaret(int caret, bool withSelect)
        {
            var hadSelection = m_selEnd > m_selStart;
            if (withSelect)
            {
                if (m_anchor < 0)
                {
                    m_anchor = m_caret;
                }
                m_caret = caret;
                SelectFormula();
            }
            else
            {
                m_caret = caret;
                m_anchor = -1;
                ClearSelectionBoxes();
            }
            CaretLocationChanged?.Invoke(this);
            if (withSelect)
            {
                SelectionChanged?.Invoke(this);
            }
            else if (hadSelection || SelectCoverType != SelectCoverType.None)
            {
                SelectionShouldClear?.Invoke(this);
            }
        }

        public void OnTextInput(TextCompositionEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Text) || char.IsControl(e.Text[0]))
            {
                return;
            }
            InsertText(e.Text);
            e.Handled = true;
        }

        /// <summary>
        /// Typed text goes into the LaTeX; text that is not math (CJK) typed at either end of the formula goes to the editor's text instead.
        /// </summary>
        private void InsertText(string text)
        {
            if (SelectCoverType != SelectCoverType.None && ClearSelecttionContentEvent?.Invoke(this, text) == false)
            {
                return;
            }
            var atEnd = m_caret == FormulaString.Length;
            if ((atEnd || m_caret == 0) && m_selEnd == m_selStart && text.Any(c => c >= '\u2E80' && (c < '！' || c > '～')))
            {
                SwitchToNormalEdit?.Invoke(text, atEnd);
                return;
            }
            InsertString(text, true, 0);
            StartAssociate();
        }

        public bool IsOnIME(string text)
        {
            return m_imeStarted;
        }

        public void OnIMEInput()
        {
            DeleteSelectionContent();
        }

        public void OnIMEStartComposition()
        {
            m_imeStarted = true;
            m_imeText = "";
        }

        /// <summary>
        /// The text being composed is shown at the caret without entering the LaTeX.
        /// </summary>
        public void OnIMEComposition(string text)
        {
            m_imeStarted = true;
            m_imeText = text ?? "";
            GenerateFormulaBox();
            CalculateFormulaSize();
            FormulaChanged?.Invoke(this, true);
            CaretLocationChanged?.Invoke(this);
        }

        public void OnIMEEndComposition()
        {
            var text = m_imeText;
            m_imeStarted = false;
            m_imeText = "";
            GenerateFormulaBox();
            CalculateFormulaSize();
            if (text.Length > 0)
            {
                InsertText(text);
            }
            else
            {
                FormulaChanged?.Invoke(this, true);
            }
        }

        #endregion

        #region mouse and selection

        public void OnMouseLeftButtonDown(UIElement container, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                m_anchor = 0;
                m_caret = FormulaString.Length;
                SelectFormula();
                SelectCoverType = SelectCoverType.Partiaclly;
                SelectionRenderEvent?.Invoke(this);
            }
            else
            {
                m_caret = IndexAtPoint(e.GetPosition(container));
                m_anchor = m_caret;
                ClearSelectionBoxes();
            }
            CaretLocationChanged?.Invoke(this);
        }

        /// <summary>
        /// A drag that started inside the formula.
        /// </summary>
        public void OnMouseMove(Point point)
        {
            m_caret = IndexAtPoint(point);
            if (m_anchor < 0)
            {
                m_anchor = m_caret;
            }
            SelectFormula();
        }

        /// <summary>
        /// A drag that entered the formula from the side at startPoint.
        /// </summary>
        public void OnMouseMoveWithDirection(Direction direction, Point startPoint, Point point)
        {
            m_anchor = IndexAtPoint(startPoint);
            m_caret = IndexAtPoint(point);
            SelectFormula();
        }

        /// <summary>
        /// The selected part in container coordinates: the whole box when a selection covers the formula.
        /// </summary>
        public List<Rect> GetSelectedRects()
        {
            var rects = new List<Rect>();
            if (IsSelected && SelectCoverType == SelectCoverType.Completely)
            {
                rects.Add(new Rect(Location, new Size(FormulaWidth, FormulaHeight)));
            }
            else if (m_selEnd > m_selStart)
            {
                var left = CaretX(m_selStart);
                rects.Add(new Rect(Location.X + left, Location.Y, CaretX(m_selEnd) - left, FormulaHeight));
            }
            return rects;
        }

        public void ClearSelectionBoxes()
        {
            m_selStart = m_selEnd = 0;
        }

        /// <summary>
        /// Selects between where the selection started and the caret.
        /// </summary>
        public void SelectFormula()
        {
            if (m_anchor >= 0)
            {
                m_selStart = Math.Min(m_anchor, m_caret);
                m_selEnd = Math.Max(m_anchor, m_caret);
            }
        }

        /// <summary>
        /// Selects from the selection start (or the caret) to the end or the beginning of the LaTeX.
        /// </summary>
        public void SelectFormula(Direction direction, bool fromSelectionStart)
        {
            var from = fromSelectionStart && m_anchor >= 0 ? m_anchor : m_caret;
            m_selStart = direction == Direction.Right ? from : 0;
            m_selEnd = direction == Direction.Right ? FormulaString.Length : from;
        }

        public void CheckSeletedCoverStatus()
        {
            var from = m_anchor < 0 ? m_caret : m_anchor;
            if (from == m_caret)
            {
                SelectCoverType = SelectCoverType.None;
            }
            else
            {
                var whole = Math.Min(from, m_caret) == 0 && Math.Max(from, m_caret) == FormulaString.Length;
                SelectCoverType = whole ? SelectCoverType.Completely : SelectCoverType.Partiaclly;
            }
        }

        public void CheckCaretSourceWhileAllSelected()
        {
            SelectCoverType = SelectCoverType.Completely;
            m_selStart = 0;
            m_selEnd = FormulaString.Length;
        }

        /// <summary>
        /// Sets the selection boxes from IsSelected, as after an undo.
        /// </summary>
        public void ConfigSelection(bool needRender)
        {
            if (IsSelected)
            {
                CheckCaretSourceWhileAllSelected();
            }
            else
            {
                ClearSelectionBoxes();
            }
            if (needRender)
            {
                Render();
            }
        }

        public void ClearCaretInfo()
        {
            HasCaret = false;
            m_anchor = -1;
            ClearSelectionBoxes();
        }

        public void ClearCaretSelectSource()
        {
            m_anchor = -1;
            ClearSelectionBoxes();
        }

        public void ClearSelectionStartInfo()
        {
            m_anchor = -1;
        }

        #endregion

        #region suggestions

        /// <summary>
        /// Asks the editor for suggestions on the LaTeX before the caret; an answer given at once is kept for ExeReplaceAssociate.
        /// </summary>
        public void StartAssociate()
        {
            CurrentStructAssociateText = FormulaString.Substring(0, m_caret);
            m_associate = OnAssociate?.Invoke(new AssociateTextInfo { AssociateText = CurrentStructAssociateText, OriginText = CurrentStructAssociateText });
        }

        public void ExeReplaceAssociate()
        {
            var associate = m_associate;
            if (associate != null && !string.IsNullOrEmpty(associate.Latex))
            {
                InsertStringByAssoicate(associate.Latex, true, associate.ReplaceRange, associate.MoveFor);
            }
        }

        #endregion
    }
}
