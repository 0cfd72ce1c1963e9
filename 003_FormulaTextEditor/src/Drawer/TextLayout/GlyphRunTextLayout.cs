/*
 * Lays out a string with embedded formula blocks and link ranges into width-limited GlyphRunLines,
 * then answers hit-testing questions against those lines: which line a point is on, where the
 * caret goes, which text range a drag selects and which rectangles to highlight. GetGlyphRunLine
 * drives layout and expects Text, Formulas, LinkInfos, ImeTempText and InsertLocation to be set
 * beforehand. It walks Text up to InsertLocation, then the pending input-method text, then the
 * rest of Text, and sends each position either to layoutFormula and AddFormula or through
 * AddCharToLayout to AddGlyphInfo. Those steps share the open line m_currentLine, the glyph
 * counter m_curTextBlockLength and the formula cursor, while Addline appends finished lines and
 * grows the total size. The hit-testing methods read GlyphRunLines and the block positions that
 * layout stored, so they depend on a prior layout pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Documents;
using System.Collections;
using FormulaTextEditor.Data;
using System.Windows.Controls;
using FormulaCommons;


namespace FormulaTextEditor.Drawer.TextLayout
{
    public class GlyphRunTextLayout
    {
        /// <summary>
        /// Lines in top-to-bottom order, each with its starting text position; the constructor
        /// hands this same list instance to EditPlace, and Addline appends to it.
        /// </summary>
        internal List<GlyphRunLine> GlyphRunLines { get; set; }

        internal TextAlignment textAlignment = TextAlignment.Left;
        /// <summary>
        /// Source text without the pending input-method text; formula Location values and link
        /// ranges index into it, and the character at a formula's Location is not drawn because
        /// layoutFormula places the formula there instead.
        /// </summary>
        internal string Text { get; set; }

        internal List<FormulaBlock> Formulas { get; set; }

        internal List<LinkInfo> LinkInfos { get; set; }

        /// <summary>
        /// Input-method text shown at InsertLocation but not yet part of Text; layout shifts every
        /// position at or after InsertLocation by its length, and GetGlyphRunLine replaces a null
        /// value with an empty string.
        /// </summary>
        internal string ImeTempText { get; set; }

        public double FontSize { get; set; } = 8;


        /// <summary>
        /// Position in Text where ImeTempText is shown; the caret that GetGlyphRunLine stores in
        /// EditPlace sits at this position plus the input-method text length.
        /// </summary>
        internal int InsertLocation { get; set; }

        /// <summary>
        /// Rectangle at the end of what was laid out before the second pass: the last block of the
        /// line that was open at that moment, or a 5-unit-wide strip just after that block when
        /// there is no input-method text. Y is the top of that line.
        /// </summary>
        internal Rect ImeLastTextRect;

        internal GlyphRunTextLayout()
        {
            _lineGap = 4;
            GlyphRunLines = new List<GlyphRunLine>();
            EditPlace = new TextPlace(GlyphRunLines);
            
        }

        /// <summary>
        /// Formulas hit by the last GetSelectedRange call; that method replaces the list and
        /// GetSelectionRectFromLine appends to it.
        /// </summary>
        public List<FormulaBlock> SelectedFormulas = new List<FormulaBlock>();

        /// <summary>
        /// Split point inside a glyph for caret hit-testing. For a glyph 10 wide starting at x 100,
        /// a click from 100 up to 106 puts the caret before the glyph, and a click past 106 up to
        /// 110 puts it after.
        /// </summary>
        private double ratio = 0.6;

        /// <summary>
        /// Rebuilds the layout for the given drawer, wrap width, font size and line gap, and
        /// returns the widest line's width and the sum of line heights including gaps. Lines are
        /// appended to GlyphRunLines, and EditPlace is set to the line and index holding
        /// InsertLocation plus the input-method length.
        /// </summary>
        internal Size GetGlyphRunLine(GlyphRunTextDrawer drawer, int lineWidth, double fontSize, double lineGap)
        {
            try
            {
                // AddGlyphInfo, AddFormula and Addline read these fields, so they are set before
                // any glyph is placed.
                FontSize = fontSize;
                m_lineWidth = lineWidth;
                _lineGap = lineGap;

                

                m_TotalWidth = 0;
                m_TotalHeight = 0;

                // The first line starts at position 0 in the drawer's typeface; each later line is
                // created by a break in AddGlyphInfo or AddFormula.
                m_currentLine = new GlyphRunLine(FontSize, drawer.GlyphTypeface, 0);

                m_currentLine.Location = 0;

                int len = Text.Length;
                Range linkRange;
                int imeTextLength = 0;
                // A missing ImeTempText becomes an empty string so the Length reads at the end of
                // layout and in the word-wrap rebuild do not fail on null.
                if (!string.IsNullOrEmpty(ImeTempText))
                {
                    imeTextLength = ImeTempText.Length;
                }
                else
                {
                    ImeTempText = "";
                }

                // SortFormula also points m_nextFormulaLocation at the first formula, which
                // layoutFormula compares with each text position.
                var formulaAtoms = SortFormula();

                var sortLinkInfos = SortLink();
                bool haveFormula = formulaAtoms.Count() > 0;
                bool haveLinks = sortLinkInfos != null && sortLinkInfos.Count > 0;
                m_nextFormulaIndex = 0;
                int linkIndex = 0;

                LinkInfo currentLink = null;
                linkRange = new Range();
                bool linkLoss = false;

                // Once the position s reaches the current link's End, moves currentLink to the
                // next link sorted by start, advancing at most one link per call, then recomputes
                // linkRange in layout positions. A link that straddles InsertLocation grows by the
                // input-method length so it still covers its own shifted text: Start 5 Length 5
                // with InsertLocation 7 and 3 input characters gives Start 5 Length 8. A link
                // starting at or after InsertLocation moves instead, so Start 8 becomes Start 11.
                Action<int> updateLinkRange = (s) =>
                {
                    if (currentLink != null)
                    {
                        if (s < currentLink.LinkRange.End)
                        {
                            linkRange = currentLink.LinkRange;
                        }
                        else
                        {
                            if (sortLinkInfos.Count > linkIndex + 1)
                            {
                                currentLink = sortLinkInfos[++linkIndex];
                            }
                            else
                            {
                                currentLink = null;
                            }
                        }
                    }
                    if (currentLink != null)
                    {
                        if (s < currentLink.LinkRange.End)
                        {
                            linkRange = currentLink.LinkRange;
                            if (linkRange.Start < InsertLocation && linkRange.End > InsertLocation && imeTextLength > 0)
                            {
                                linkRange = new Range(linkRange.Start, linkRange.Length + imeTextLength);
                            }
                            else if (linkRange.Start >= InsertLocation)
                            {
                                linkRange = new Range(linkRange.Start + imeTextLength, linkRange.Length);
                            }
                            // linkLoss is refreshed only while a link is current, so after the
                            // last link it keeps that link's value.
                            linkLoss = currentLink.Lost;
                        }
                    }
                };

                if (haveLinks)
                {
                    if (sortLinkInfos.Count > linkIndex)
                    {
                        currentLink = sortLinkInfos[linkIndex];
                    }
                }
                // Applies the same shift as updateLinkRange to the first link before the first
                // position is visited.
                if (currentLink != null)
                {
                    linkRange = currentLink.LinkRange;
                    if (linkRange.Start < InsertLocation && linkRange.End > InsertLocation && imeTextLength > 0)
                    {
                        linkRange = new Range(linkRange.Start, linkRange.Length + imeTextLength);
                    }
                    else if (linkRange.Start >= InsertLocation)
                    {
                        linkRange = new Range(linkRange.Start + imeTextLength, linkRange.Length);
                    }
                }
                // First pass: positions before InsertLocation, laid out unshifted with start
                // offset 0.
                for (int i = 0; i < InsertLocation; i++)
                {
                    updateLinkRange(i);

                    // When a formula sits at i, layoutFormula places it and the character at i is
                    // skipped; otherwise the character is measured and added.
                    if (!haveFormula || !layoutFormula(i, 0, formulaAtoms, linkRange, linkLoss))
                    {
                        var c = Text[i];
                        // AddCharToLayout may advance i by one to consume the line feed of a
                        // carriage return plus line feed pair.
                        AddCharToLayout(c, Text, drawer, 0, ref i, linkRange, linkLoss);
                    }
                }

                // ime text
                if (imeTextLength > 0)
                {
                    // Closing the open text block at InsertLocation, and again after the last
                    // input character, keeps the input-method text in blocks of its own, which the
                    // rectangle below relies on.
                    m_currentLine.TextBlockEnd(drawer.GlyphTypeface, ref m_curTextBlockLength, InsertLocation);
                    for (int i = 0; i < imeTextLength; i++)
                    {
                        var c = ImeTempText[i];
                        // Input characters take positions InsertLocation + i and get an empty link
                        // range, so AddGlyphInfo does not style them as link text even inside a
                        // straddling link.
                        AddCharToLayout(c, ImeTempText, drawer, InsertLocation, ref i, new Range(), linkLoss);
                    }
                    m_currentLine.TextBlockEnd(drawer.GlyphTypeface, ref m_curTextBlockLength, InsertLocation + imeTextLength);
                }
                if (m_currentLine.Blocks.Count > 0)
                {
                    var lastBlock = m_currentLine.Blocks[m_currentLine.Blocks.Count - 1];
                    // With input text, the last block holds the end of that text, so its own
                    // bounds are reported; otherwise a narrow rectangle after the last block marks
                    // the insertion point.
                    if (imeTextLength > 0)
                    {
                        ImeLastTextRect =  new Rect(lastBlock.X, m_TotalHeight, lastBlock.Width, lastBlock.Height);
                    }
                    else
                    {
                        ImeLastTextRect = new Rect(lastBlock.X + lastBlock.Width, m_TotalHeight, 5, lastBlock.Height);
                    }
                }
                else
                {
                    ImeLastTextRect = new Rect();
                }

                // Second pass: the remaining positions of Text. Characters (through the start
                // offset) and formulas (through imeLength) are both shifted, so position i of Text
                // is laid out at i + imeTextLength.
                if (InsertLocation < len)
                {
                    for (int i = InsertLocation; i < len; i++)
                    {
                        updateLinkRange(i);
                        if (!haveFormula || !layoutFormula(i, imeTextLength, formulaAtoms, linkRange, linkLoss))
                        {
                            var c = Text[i];
                            AddCharToLayout(c, Text, drawer, imeTextLength, ref i, linkRange, linkLoss);
                        }
                    }
                }
                
                // Closes the final open block at the total length of Text plus the input text.
                m_currentLine.TextBlockEnd(drawer.GlyphTypeface, ref m_curTextBlockLength, Text.Length + ImeTempText.Length);

                
                // The open line is appended even when empty, so every layout pass that returns
                // leaves at least one line.
                Addline(m_currentLine);

                // Finds the caret: the first line whose Location..End range, both ends inclusive,
                // holds InsertLocation + imeTextLength, so at a boundary the earlier line wins.
                // With lines at 0..10 and 10..20 and caret position 12, LineNum is 1 and
                // IndexAtLine is 2. If that line has blocks but none holds the position, EditPlace
                // is left unchanged.
                if (GlyphRunLines != null && GlyphRunLines.Count > 0)
                {
                    int index = 0;
                    foreach (var line in GlyphRunLines)
                    {
                        if (line.Location <= InsertLocation +imeTextLength && line.End >= InsertLocation + imeTextLength)
                        {
                            if (line.Blocks.Count > 0)
                            {
                                foreach (var item in line.Blocks)
                                {
                                    if (item.Location <= InsertLocation + imeTextLength && item.End >= InsertLocation + imeTextLength)
                                    {
                                        EditPlace.LineNum = index;
                                        EditPlace.IndexAtLine = InsertLocation + imeTextLength - line.Location;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // A line without blocks puts the caret at index 0.
                                EditPlace.LineNum = index;
                                EditPlace.IndexAtLine = 0;
                            }
                            break;
                        }
                        index++;
                    }
                }

                return new Size(m_TotalWidth, m_TotalHeight);
            }
            catch(Exception e)
            {
                // Shows an error message box, then rethrows to the caller.
                MessageBox.Show("加载节点内容失败！");
                throw e;
            }
        }

        /// <summary>
        /// Scans LinkInfos in stored order for the first link whose Start..End range (End
        /// exclusive) holds index. Returns an empty Range with linkLost false when no link matches
        /// or LinkInfos is null.
        /// </summary>
        private Range getLinkRangeAtIndex(int index, out bool linkLost)
        {
            linkLost = false;
            Range range = new Range();
            if (LinkInfos != null)
            {
                foreach (LinkInfo item in LinkInfos)
                {
                    if (index < item.LinkRange.End)
                    {
                        if (index >= item.LinkRange.Start)
                        {
                            range = item.LinkRange;
                            linkLost = item.Lost;
                            break;
                        }
                    }
                }
            }
            return range;
        }

        /// <summary>
        /// Returns a new list ordered by Location (stable for equal values) without reordering
        /// Formulas. Resets m_nextFormulaLocation to the first formula's Location, or to 0 when the
        /// list is empty.
        /// </summary>
        private List<FormulaBlock> SortFormula()
        {
            bool hasFormula = Formulas != null && Formulas.Count > 0;

            m_nextFormulaLocation = 0;
            if (hasFormula)
            {
                List<FormulaBlock> list = Formulas.OrderBy(u => u.Location).ToList();
                m_nextFormulaLocation = list[0].Location;
                return list;
            }
            return new List<FormulaBlock>() ;
        }

        /// <summary>
        /// Returns a new list ordered by link Start, or an empty list when LinkInfos is null or
        /// empty; it never returns null.
        /// </summary>
        internal List<LinkInfo> SortLink()
        {
            bool hasLinks = LinkInfos != null && LinkInfos.Count > 0;

            if (hasLinks)
            {
                return LinkInfos.OrderBy(u => u.LinkRange.Start).ToList();
            }
            return new List<LinkInfo>();
        }

        /// <summary>
        /// Consumes the sorted formulas one at a time: only the formula at m_nextFormulaIndex is
        /// compared, through m_nextFormulaLocation, so positions must be visited in increasing
        /// order. On a match the formula is flagged as link text when its shifted position index +
        /// imeLength lies in linkRange (End exclusive). AddFormula then places it and the cursor
        /// moves on. After the last formula, m_nextFormulaLocation keeps a value that later
        /// positions have already passed.
        /// </summary>
        private bool layoutFormula(int index, int imeLength, IList<FormulaBlock> formulaAtoms, Range linkRange, bool linkLost)
        {
            if (index == m_nextFormulaLocation)
            {
                var formulaNum = formulaAtoms.Count;
                FormulaBlock formulaAtom = formulaAtoms[m_nextFormulaIndex];
                if (index + imeLength >= linkRange.Start && index + imeLength < linkRange.End)
                {
                    formulaAtom.isLink = true;
                    formulaAtom.LinkLoss = linkLost;
                }
                else
                {
                    formulaAtom.isLink = false;
                    formulaAtom.LinkLoss = false;
                }
                AddFormula(formulaAtom, index + imeLength);
                if (m_nextFormulaIndex < formulaNum - 1)
                {
                    m_nextFormulaLocation = formulaAtoms[m_nextFormulaIndex + 1].Location;
                }
                m_nextFormulaIndex++;

                return true;
            }
            return false;
        }

        /// <summary>
        /// Measures c in the drawer's typeface and turns a carriage return or line feed into an
        /// end-of-line block. A carriage return followed by a line feed becomes one two-character
        /// block, and index is advanced past the line feed so the caller skips it. For a break,
        /// location is the position after it, which becomes the next line's Location: in ab + CR LF
        /// + cd, the break at 2 gives location 4, where c sits.
        /// </summary>
        private void AddCharToLayout(char c, string text, GlyphRunTextDrawer drawer, int startIndex, ref int index, Range linkRange, bool linkLost)
        {
            bool isSpecial = false;
            TextBlock endofline = null;
            GlyphRunTextDrawer.GlyphInfo glyphInfo = new GlyphRunTextDrawer.GlyphInfo(drawer.GlyphTypeface, c);
            if (c == '\r' || c == '\n')
            {
                endofline = new TextBlock(null, index + startIndex);
                endofline.Text = c.ToString();
                endofline.Length = 1;
                if (c == '\r' && ((index + 1) < text.Length) && text[index + 1] == '\n')
                {
                    endofline.Text = "\r\n";
                    endofline.Length = 2;
                }
                isSpecial = true;
            }
            
            // A zero-sized glyph means the typeface cannot draw c, so fallback fonts are tried;
            // line-break characters are exempt because AddGlyphInfo returns before drawing them.
            if (glyphInfo.Width == 0 || glyphInfo.Height == 0)
            {
                if (!isSpecial)
                {
                    glyphInfo = GetGlyphInfoInDefaultFont(c);
                }
            }

            int location = index + startIndex;
            if(endofline != null)
            {
                location += endofline.Length;
            }
            // A change of typeface closes the open block at this position so each text block keeps
            // a single typeface, and the block glyph counter restarts at 0.
            if (glyphInfo.Typeface != null && !m_currentLine.currentTextBlock.Typeface.Equals(glyphInfo.Typeface))
            {
                m_currentLine.TextBlockEnd(glyphInfo.Typeface,ref m_curTextBlockLength, location);
                m_curTextBlockLength = 0;
            }

            AddGlyphInfo(glyphInfo, drawer, endofline, startIndex, location, linkRange, linkLost);

            if (endofline != null)
            {
                if (endofline.Length == 2)
                {
                    index = index + 1;
                }
            }

        }

        /// <summary>
        /// Tries FontUtil.default_typeface, then FontUtil.final_typeface; if neither has a sized
        /// glyph, it falls back to a space in final_typeface so the position still takes up width.
        /// </summary>
        private GlyphRunTextDrawer.GlyphInfo GetGlyphInfoInDefaultFont(char c)
        {
            GlyphTypeface glyphTypeface = FontUtil.default_typeface;
            GlyphRunTextDrawer.GlyphInfo glyphInfo = new GlyphRunTextDrawer.GlyphInfo(glyphTypeface, c);
            if (glyphInfo.Width == 0 || glyphInfo.Height == 0)
            {
                glyphTypeface = FontUtil.final_typeface;
                glyphInfo = new GlyphRunTextDrawer.GlyphInfo(glyphTypeface, c);
            }
            if (glyphInfo.Width == 0 || glyphInfo.Height == 0)
            {
                glyphTypeface = FontUtil.final_typeface;
                glyphInfo = new GlyphRunTextDrawer.GlyphInfo(glyphTypeface, ' ');
            }

            return glyphInfo;
        }

        /// <summary>
        /// Only ASCII letters count, so word wrapping in AddGlyphInfo treats digits, punctuation
        /// and non-ASCII letters as break points.
        /// </summary>
        private bool IsLetter(char ch)
        {
            if (ch >= 'a' && ch <= 'z' || ch >= 'A' && ch <= 'Z')
                return true;
            return false;
        }

        /// <summary>
        /// Places one glyph at location on the open line. It starts a new line first when location
        /// holds a line break, or when the glyph width scaled by FontSize would push a non-empty
        /// line past m_lineWidth. The Width &gt; 0 check lets a glyph wider than the limit go on an
        /// empty line instead of breaking again and again. It also splits text blocks at link
        /// boundaries and when a block grows past glyphMaxTextLength.
        /// </summary>
        private void AddGlyphInfo(GlyphRunTextDrawer.GlyphInfo info, GlyphRunTextDrawer drawer, TextBlock endofline, int startIndex, int location, Range linkRange, bool linkLost)
        {
            GlyphRunLine currentLine = m_currentLine;
            if (endofline != null ||
                currentLine.Width > 0 && currentLine.Width + info.Width * FontSize > m_lineWidth)
            {
                currentLine.EndofLineMark = endofline;
                if (endofline == null)
                {
                    // Word wrap: scans the line text backwards, down to index 1, for the last
                    // non-letter. If none is found, indexAtLine stays on the last character; for
                    // an empty line it stays -1.
                    string lineText = currentLine.Text;

                    int indexAtLine = -1;
                    int lineStart = currentLine.Location;
                    if (currentLine.Length > 0)
                    {
                        indexAtLine = lineText.Length - 1;
                        for (int i = lineText.Length - 1; i > 0; i--)
                        {
                            if (!IsLetter(lineText[i]))
                            {
                                indexAtLine = i;
                                break;
                            }
                        }
                    }

                    char showChar = info.Character;
                    m_curTextBlockLength = 0;
                    // The line is rebuilt only when a word would be split: a non-letter exists at
                    // index 1 or later, it is not the line's last character, and the incoming
                    // character is a letter. For a full line "foo bar" and incoming x, indexAtLine
                    // is 3 (the space): "foo " stays, "bar" moves to a new line and x follows it.
                    // Otherwise the code below breaks at location and the glyph starts the next
                    // line.
                    if (indexAtLine != 0 && indexAtLine != currentLine.Length - 1 && IsLetter(showChar))
                    {
                        m_curTextBlockLength = 0;
                        // The replacement line starts at the old line's Location and re-adds
                        // characters 0..indexAtLine through AddCharToLayout, so glyphs, link
                        // styling and formulas are laid out again from the old line's text.
                        m_currentLine = new GlyphRunLine(FontSize, currentLine.Typeface, lineStart);
                        if (info.Typeface != null)
                        {
                            m_currentLine.currentTextBlock.Typeface = info.Typeface;
                        }

                        for (int i = 0; i <= indexAtLine; ++i)
                        {
                            bool hasFormula = false;
                            foreach (FormulaBlock item in currentLine.FormulaAtoms)
                            {
                                // A formula at or after the insert point was laid out shifted by
                                // the pending input-method text.
                                if ((item.Location >= InsertLocation ? item.Location + ImeTempText.Length : item.Location) - lineStart == i)
                                {
                                    hasFormula = true;
                                    AddFormula(item, lineStart + i);
                                }
                            }
                            if (!hasFormula)
                            {
                                char c = currentLine.Text[i];
                                bool isLost;
                                // Link state is looked up per position because the link cursor in
                                // GetGlyphRunLine only moves forward.
                                Range charLinkRange = getLinkRangeAtIndex(i + lineStart, out isLost);
                                AddCharToLayout(c, currentLine.Text, drawer, lineStart, ref i, charLinkRange, isLost);
                            }
                        }
                        // Closes the rebuilt first part at the position just after the break
                        // character, then appends it.
                        if (info.Typeface != null)
                        {
                            m_currentLine.TextBlockEnd(info.Typeface,ref m_curTextBlockLength, indexAtLine + 1 + lineStart);
                        }
                        else
                        {
                            m_currentLine.TextBlockEnd(currentLine.Typeface, ref m_curTextBlockLength, indexAtLine + 1 + lineStart);
                        }
                        Addline(m_currentLine);

                        // The rest of the old line, from just after the break to its End, goes
                        // onto a fresh line.
                        lineStart = lineStart + indexAtLine + 1;
                        m_currentLine = new GlyphRunLine(FontSize, currentLine.Typeface, lineStart);

                        int lineEnd = currentLine.End;
                        for (int i = 0; i < lineEnd - lineStart; i++)
                        {
                            foreach (FormulaBlock item in currentLine.FormulaAtoms)
                            {
                                if (item.Location - lineStart == i)
                                {
                                    AddFormula(item, lineStart + i);
                                }
                            }
                            // The text index is offset by indexAtLine + 1 because i counts from
                            // the new line's start, while the old line's text starts at its own
                            // Location.
                            char c = currentLine.Text[i + indexAtLine + 1];

                            bool isLost;
                            Range charLinkRange = getLinkRangeAtIndex(lineStart + i, out isLost);
                            AddCharToLayout(c, currentLine.Text, drawer, lineStart, ref i, charLinkRange, isLost);
                        }
                        // Places the incoming glyph again on the rebuilt line, which may wrap once
                        // more if the moved word plus the glyph is still too wide.
                        AddGlyphInfo(info, drawer, endofline, startIndex, location, linkRange, linkLost);
                        return;
                    }
                }
                // Plain break: closes the open block at location, finishes the line, and starts
                // the next line at location with the same typeface, switched to the glyph's
                // typeface when it has one.
                if (info.Typeface != null)
                {
                    m_currentLine.TextBlockEnd(info.Typeface, ref m_curTextBlockLength, location);
                }
                else
                {
                    m_currentLine.TextBlockEnd(m_currentLine.Typeface, ref m_curTextBlockLength,location);
                }
                Addline(m_currentLine);
                m_currentLine = new GlyphRunLine(FontSize, m_currentLine.Typeface, location);

                if (info.Typeface != null)
                {
                    m_currentLine.currentTextBlock.Typeface = info.Typeface;
                }
                // The line break is now the finished line's EndofLineMark and is not drawn as a
                // glyph.
                if(endofline != null)
                {
                    return;
                }

            }
            // Link flags are reset for each glyph and set again when location lies in the link. At
            // the link's Start the open block is closed so link text begins its own block: with
            // Start 5 Length 3, positions 5 to 7 are flagged and the block is closed after 7.
            m_currentLine.currentTextBlock.isLink = false;
            m_currentLine.currentTextBlock.LinkLoss = false;
            if (linkRange.Length > 0)
            {
                if (location == linkRange.Start)
                {
                    m_currentLine.TextBlockEnd(info.Typeface, ref m_curTextBlockLength, location);
                }
                if (location >= linkRange.Start && location <= linkRange.End - 1)
                {
                    m_currentLine.currentTextBlock.isLink = true;
                    m_currentLine.currentTextBlock.LinkLoss = linkLost;
                }
            }
            m_currentLine.SetGlyphInfo(info, m_curTextBlockLength, FontSize);
            // Also closes a block once its counter exceeds glyphMaxTextLength, capping the length
            // of each run.
            if ((location == linkRange.End - 1 && linkRange.Length > 0) || m_curTextBlockLength > glyphMaxTextLength)
            {
                m_currentLine.TextBlockEnd(m_currentLine.Typeface, ref m_curTextBlockLength, location);
            }
            // Counts glyphs in the open block; SetGlyphInfo received the count from before this
            // increment.
            m_curTextBlockLength++;
        }

        private const int glyphMaxTextLength = 400;

        /// <summary>
        /// Extra height that Addline adds to each line, so every hit-test that sums line heights
        /// already includes it.
        /// </summary>
        private double _lineGap;

        /// <summary>
        /// Cursor into the list from SortFormula: the next formula's Location and its index,
        /// advanced by layoutFormula.
        /// </summary>
        private int m_nextFormulaLocation;
        private int m_nextFormulaIndex;

        /// <summary>
        /// Wrap width, compared with line width plus glyph width times FontSize, or plus formula
        /// width.
        /// </summary>
        private int m_lineWidth;
        
        /// <summary>
        /// Widest line and running sum of line heights, returned by GetGlyphRunLine.
        /// </summary>
        private double m_TotalWidth;
        private double m_TotalHeight;
        /// <summary>
        /// Glyphs in the open text block of m_currentLine, passed by reference to the line's block
        /// methods.
        /// </summary>
        private int m_curTextBlockLength;
        /// <summary>
        /// Line being filled; replaced each time a line is finished.
        /// </summary>
        private GlyphRunLine m_currentLine;

        /// <summary>
        /// Turns a drag from startPoint to endPoint into one text range. Points are clamped to
        /// non-negative values and put in order; lines strictly between the start and end lines are
        /// taken whole, and the start and end lines are cut at the points. Formula selection flags
        /// are cleared first, so Formulas must not be null, and SelectedFormulas is rebuilt.
        /// Returns an empty Range when either point maps to no line, for example when there are no
        /// lines.
        /// </summary>
        public Range GetSelectedRange(Point startPoint, Point endPoint)
        {
            Range totalRange = new Range();
            SelectedFormulas = new List<FormulaBlock>();
            foreach (var item in Formulas)
            {
                item.Formula.IsSelected = false;
            }

            startPoint = new Point(Math.Max(startPoint.X, 0), Math.Max(startPoint.Y, 0));
            endPoint = new Point(Math.Max(endPoint.X, 0), Math.Max(endPoint.Y, 0));
            int startLine = -1, endLine = -1;
            GetStartLineAndEndLineIndex(ref startPoint, ref endPoint, ref startLine, ref endLine);
            if (startLine == -1 || endLine == -1)
            {
                return totalRange;
            }

            double lineHeight = 0;

            int lineIndex = 0;

            foreach (var line in GlyphRunLines)
            {
                if (lineIndex > startLine && lineIndex < endLine)
                {
                    totalRange = totalRange.AddRange(line.Range);
                }
                else
                {
                    if (startLine == endLine && startLine == lineIndex)
                    {
                        Range selectedRange = GetSelectionRectFromLine(line, startPoint, true, endPoint, true);
                        if (selectedRange.Length > 0)
                        {
                            totalRange = totalRange.AddRange(selectedRange);
                        }
                    }
                    else if (lineIndex == startLine)
                    {
                        Range selectedRange = GetSelectionRectFromLineStart(line, startPoint);
                        if (selectedRange.Length > 0)
                        {
                            totalRange = totalRange.AddRange(selectedRange);
                        }
                    }
                    else if (lineIndex == endLine)
                    {
                        Range selectedRange = GetSelectionRectFromLineEnd(line, endPoint);
                        if (selectedRange.Length > 0)
                        {
                            totalRange = totalRange.AddRange(selectedRange);
                        }
                    }

                    // Lines after the end line add nothing, so the loop stops there.
                    if (lineIndex > endLine)
                    {
                        break;
                    }
                }

                lineHeight += line.Height;
                lineIndex++;
            }
            return totalRange;
        }


        /// <summary>
        /// Resolves both points to line numbers and swaps them when the start comes later in
        /// reading order: first by line, then by X on the same line.
        /// </summary>
        private void GetStartLineAndEndLineIndex(ref Point startPoint, ref Point endPoint, ref int startLine, ref int endLine)
        {
            GetLineNumForPoint(startPoint, out startLine);

            GetLineNumForPoint(endPoint, out endLine);

            if (startLine > endLine || ((startLine == endLine) && (startPoint.X > endPoint.X)))
            {
                Point tmpPoint = new Point(startPoint.X, startPoint.Y);

                startPoint = new Point(endPoint.X, endPoint.Y);
                endPoint = tmpPoint;

                var tmpLine = startLine;
                startLine = endLine;
                endLine = tmpLine;
            }
        }

        /// <summary>
        /// The test rectangle runs from x 0 to pt.X, so only the vertical band matters.
        /// Rect.Contains counts both edges, so a point on a boundary goes to the upper line. A
        /// point below all lines maps to the last line, and with no lines lineNum stays -1. pt.X
        /// must not be negative, because Rect rejects a negative width.
        /// </summary>
        public void GetLineNumForPoint(Point pt, out int lineNum)
        {
            lineNum = -1;
            double lineHeight = 0;
            double lineWidth = 0;

            int lineIndex = 0;
            foreach (GlyphRunLine line in GlyphRunLines)
            {
                bool isLastLine = lineIndex == GlyphRunLines.Count - 1;
                Rect lineRect = new Rect(lineWidth, lineHeight, pt.X - lineWidth, line.Height);
                if (lineRect.Contains(pt) || (isLastLine && (lineNum == -1) && pt.Y > lineHeight))
                {
                    lineNum = lineIndex;
                    if (lineNum >= 0)
                    {
                        return;
                    }
                }

                lineHeight += line.Height;
                lineIndex++;
            }
        }

        /// <summary>
        /// Builds one highlight rectangle per line that overlaps the range (end exclusive). X and
        /// width come from the line; Y and height come from the line's band, which includes the
        /// line gap. Lines that give zero width add nothing, and skipped lines still advance the
        /// running Y.
        /// </summary>
        public List<Rect> GetSelectedRect(Range selectRange)
        {
            List<Rect> rects = new List<Rect>();
            double lineHeight = 0;
            int start = selectRange.Start;
            int end = selectRange.Start + selectRange.Length;

            foreach (GlyphRunLine line in GlyphRunLines)
            {
                if(line.Location >= end || line.Location + line.Length <= start)
                {
                    lineHeight += line.Height;
                    continue;
                }
                Rect rect = line.GetSelectedRect(selectRange);
                if(rect.Width != 0)
                {
                    rect = new Rect(
                        rect.X, lineHeight, rect.Width, line.Height);
                    rects.Add(rect);
                }
                lineHeight += line.Height;
            }
            return rects;
        }

        /// <summary>
        /// Moves editPlace, whose LineNum already names the target line, to the position on that
        /// line whose caret X is nearest idealPoint.X, and returns that caret point. It starts at
        /// index 0 with offset idealPoint.X minus the line-start X. When the ideal X lies left of
        /// the line start, that offset is negative, no candidate can beat it, and the caret stays
        /// at index 0.
        /// </summary>
        internal void GetOtherLineNearestPlace(TextPlace editPlace, double caretSize, Point idealPoint, out Point resultPoint)
        {
            editPlace.IndexAtLine = 0;
            int lineNum = editPlace.LineNum;
            GlyphRunLine line = GlyphRunLines[lineNum];
            int count = line.Blocks.Count;
            int lineLocation = line.Location;

            int lastIndex = lineLocation;
            Point p = editPlace.GetEditPoint(caretSize);
            double offset = idealPoint.X - p.X;
            Point placePoint = p;
            TextPlace place = new TextPlace(GlyphRunLines);
            place.IndexAtLine = 0;
            place.LineNum = lineNum;
            resultPoint = p;
            if (count != 0)
            {
                for (int i = 0; i < count; i++)
                {
                    BlockBase item = line.Blocks[i];
                    TextBlock text = item as TextBlock;
                    if (text != null)
                    {
                        for (int j = 0; j < text.Length; j++)
                        {

                            // Each character of a text block is one candidate position, counted
                            // from the line's Location.
                            if (lastIndex >= text.Location && lastIndex < text.End)
                            {
                                place.IndexAtLine = lastIndex - lineLocation;
                                placePoint = place.GetEditPoint(caretSize);
                                if (Math.Abs(placePoint.X - idealPoint.X) < offset)
                                {
                                    offset = Math.Abs(placePoint.X - idealPoint.X);
                                    resultPoint = placePoint;
                                    editPlace.IndexAtLine = place.IndexAtLine;
                                }
                                // Stops scanning when the line start is already right of the ideal
                                // X.
                                if (p.X - idealPoint.X > 0)
                                {
                                    return;
                                }
                            }
                            lastIndex++;
                        }
                    }
                    else if (item is FormulaBlock)
                    {
                        // A formula counts as one position.
                        place.IndexAtLine = lastIndex - lineLocation;
                        placePoint = place.GetEditPoint(caretSize);
                        if (Math.Abs(placePoint.X - idealPoint.X) < offset)
                        {
                            offset = Math.Abs(placePoint.X - idealPoint.X);
                            resultPoint = placePoint;
                            editPlace.IndexAtLine = place.IndexAtLine;
                        }
                        lastIndex++;
                    }
                }
            }
            // Finally tries the end of the line. If that is nearest, the caret goes before the
            // line break when there is one, otherwise after the line's last position.
            placePoint.X = line.Width + line.X;
            if (Math.Abs(placePoint.X - idealPoint.X) < offset)
            {
                resultPoint = placePoint;
                if (line.EndofLineMark != null)
                {
                    editPlace.IndexAtLine = line.EndofLineMark.Location - lineLocation;
                    return;
                }
                editPlace.IndexAtLine = line.Location + line.Length - lineLocation;
            }
        }

        /// <summary>
        /// Caret place built over GlyphRunLines; GetGlyphRunLine updates it.
        /// </summary>
        public TextPlace EditPlace { get; set; }

        public int MaxWidth { get; set; }

        /// <summary>
        /// Maps a point to a new caret place without touching EditPlace. The first line whose
        /// vertical band holds the point (edges inclusive) is hit-tested at the point's X when that
        /// X lies on the line's content, otherwise at the line's right end. A point below every
        /// line goes to the last line, with X clamped to that line's end.
        /// </summary>
        public TextPlace GetEditPlace(Point startPoint)
        {
            startPoint = new Point(Math.Max(startPoint.X, 0), Math.Max(startPoint.Y, 0));

            TextPlace place = new TextPlace(GlyphRunLines);
            place.IndexAtLine = 0;

            double _lineHeight = 0;
            double _lineWidth = 0;

            int lindex = 0;
            foreach (GlyphRunLine line in GlyphRunLines)
            {
                Rect lineRect = new Rect(_lineWidth, _lineHeight, line.X + line.Width, line.Height);
                Rect lineLeftRect = new Rect(_lineWidth, _lineHeight, startPoint.X - _lineWidth, line.Height);
                place.LineNum = GlyphRunLines.IndexOf(line);
                if (lineRect.Contains(startPoint))
                {
                    GetEditPlaceInLine(line, new Point(startPoint.X, _lineHeight), ref place);
                    return place;
                }
                if (lineLeftRect.Contains(startPoint))
                {
                    _lineWidth = line.X + line.Width;
                    GetEditPlaceInLine(line, new Point(_lineWidth, _lineHeight), ref place);
                    return place;
                }

                if (lindex == GlyphRunLines.Count - 1)
                {
                    if (startPoint.X > line.Width + line.X)
                    {
                        _lineWidth = line.Width + line.X;
                    }
                    else
                    {
                        _lineWidth = startPoint.X;
                    }
                    GetEditPlaceInLine(line, new Point(_lineWidth, _lineHeight), ref place);
                    return place;
                }
                _lineHeight += line.Height;
                lindex++;
            }

            return place;
        }

        /// <summary>
        /// Selects from startPoint to the end of the line, including the end-of-line allowance in
        /// GetSelectionRectFromLine.
        /// </summary>
        private Range GetSelectionRectFromLineStart(GlyphRunLine line, Point startPoint)
        {
            Point ex = new Point();
            return GetSelectionRectFromLine(line, startPoint, true, ex, false);
        }

        /// <summary>
        /// Selects from the line's left edge to endPoint.
        /// </summary>
        private Range GetSelectionRectFromLineEnd(GlyphRunLine line, Point endPoint)
        {
            Point ex = new Point();
            return GetSelectionRectFromLine(line, ex, false, endPoint, true);
        }

        /// <summary>
        /// Without an end point, the right edge reaches 0.2 times the line height past the content
        /// so the line break mark is covered. A line with no blocks but a line break selects the
        /// break once endX reaches that allowance: with line X 0 and height 20, any endX of 4 or
        /// more. The rectangle is line-local, from Y 0 to the line height; the line adds the
        /// covered positions to range and returns the formulas it hit.
        /// </summary>
        private Range GetSelectionRectFromLine(GlyphRunLine line, Point startPoint, bool needStart, Point endPoint, bool needEnd)
        {
            Range range = new Range();
            double startX = line.X;
            double offset = 0.2;
            double endX = line.Width + line.Height * offset + line.X;

            if (needStart)
            {
                startX = startPoint.X;
            }
            if (needEnd)
            {
                endX = endPoint.X;
            }

            if (line.Blocks.Count == 0 && line.EndofLineMark != null)
            {
                if (endX >= line.Height * offset + line.X)
                {
                    range = range.AddRange(line.EndofLineMark.Range);
                }
            }
            Rect selectRect = PointToRect(new Point(startX, 0), new Point(endX, line.Height));
            SelectedFormulas.AddRange(line.SelectedRect(selectRect, ref range));
            return range;
        }

        /// <summary>
        /// Normalizes two corner points into a rectangle whatever the drag direction; identical
        /// points give Rect.Empty.
        /// </summary>
        private Rect PointToRect(Point startPoint, Point endPoint)
        {
            if ((startPoint.X == endPoint.X) && (startPoint.Y == endPoint.Y))
            {
                return Rect.Empty;
            }
            Point topLeft = new Point(0,0);
            Point bottomRight = new Point(0, 0);
            if (startPoint.X <= endPoint.X)
            {
                topLeft.X = startPoint.X;
                bottomRight.X = endPoint.X;
            }
            else
            {
                bottomRight.X = startPoint.X;
                topLeft.X = endPoint.X;
            }
            if (startPoint.Y <= endPoint.Y)
            {
                topLeft.Y = startPoint.Y;
                bottomRight.Y = endPoint.Y;
            }
            else
            {
                bottomRight.Y = startPoint.Y;
                topLeft.Y = endPoint.Y;
            }
            return new Rect(topLeft, bottomRight);
        }

        /// <summary>
        /// Maps X to a caret index inside the line. Inside a glyph, positions before ratio of its
        /// width go before the glyph, and positions after go after it. For a formula, the split is
        /// at half its width.
        /// </summary>
        private void GetEditPlaceInLine(GlyphRunLine line, Point startPoint, ref TextPlace place)
        {
            double x = startPoint.X;
            place.IndexAtLine = 0;
            int lineLocation = 0;
            if (line.Blocks.Count != 0)
            {
                lineLocation = line.Location;
            }
            else
            {
                place.IndexAtLine = 0;
                return;
            }
            BlockBase last = line.Blocks.Last();
            BlockBase first = line.Blocks.First();

            // Past the last block, the caret goes after its last position.
            if (x >= last.X + last.Width)
            {
                place.IndexAtLine = last.Location + last.Length - lineLocation;
                return;
            }
            // At or left of the first block, the caret goes before it.
            if (x <= first.X)
            {
                place.IndexAtLine = first.Location - lineLocation;
                return;
            }

            foreach (BlockBase item in line.Blocks)
            {
                TextBlock text;
                if ((text = item as TextBlock) != null)
                {
                    // Walks the block's advance widths, adding up X, until the glyph under x is
                    // found.
                    if (x >= text.X && x <= text.X + text.Width)
                    {
                        double curX = text.X;
                        for (int j = 0; j < text.Length; j++)
                        {

                            try
                            {
                                double c = text.m_advanceWidths[j];
                                if (x >= curX && x < curX + c * ratio)
                                {
                                    place.IndexAtLine = j + text.Range.Start - lineLocation;
                                    return;
                                }
                                if (x > curX + c * ratio && x <= curX + c)
                                {
                                    place.IndexAtLine = j + text.Range.Start - lineLocation + 1;
                                    return;
                                }
                                curX += c;
                            }
                            catch (Exception)
                            {

                            }
                        }
                    }

                }
                else
                {
                    FormulaBlock formula = item as FormulaBlock;
                    if (formula != null)
                    {
                        // This branch does not return, so when x is past this formula's midpoint,
                        // a later text block or formula that contains x sets the final index
                        // instead.
                        if (x > formula.X && x <= formula.X + formula.Width / 2)
                        {
                            place.IndexAtLine = formula.Location - formula.Line.Location;
                        }
                        else if(x > formula.X + formula.Width / 2)
                        {
                            place.IndexAtLine = formula.Location - formula.Line.Location + 1;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Closes the open text block at location, and wraps to a new line when the formula would
        /// push a non-empty line past m_lineWidth. The formula is then added as one position, so
        /// the next text block starts at location + 1.
        /// </summary>
        private void AddFormula(FormulaBlock formula, int location)
        {
            m_currentLine.TextBlockEnd(m_currentLine.Typeface, ref m_curTextBlockLength, location);
            var formulaSize = formula.GetFormulaSize();
            if (m_currentLine.Width > 0 && m_currentLine.Width + formulaSize.Width > m_lineWidth)
            {
                Addline(m_currentLine);
                
                m_currentLine = new GlyphRunLine(FontSize, m_currentLine.Typeface, location);

            }
            m_currentLine.AddFormulaAtom(formula, ref m_curTextBlockLength, location + 1);

        }

        /// <summary>
        /// Adds the line gap to the line's own Height, places the end-of-line mark just after the
        /// content, widens the total width if needed, grows the total height and appends the line.
        /// Passing a line through here twice would add the gap twice.
        /// </summary>
        private void Addline(GlyphRunLine line)
        {
            line.Height += _lineGap;
            if (line.EndofLineMark != null)
            {
                line.EndofLineMark.SetXPositioninLine(line.Width);
            }
            this.m_TotalWidth = Math.Max(line.Width, this.m_TotalWidth);
            this.m_TotalHeight += line.Height;
            this.GlyphRunLines.Add(line);
        }

    }


}
