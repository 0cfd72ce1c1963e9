/*
 * Lays out one visual line of mixed text and formulas, and maps between character positions and x
 * offsets on that line. Glyphs are appended to a current TextBlock. A formula closes that block,
 * commits it to Blocks and takes one position of its own, so Blocks stays in left-to-right order.
 * The width-by-range, selection-span and rectangle hit-testing methods all walk Blocks and read
 * each TextBlock's per-glyph advance widths. TextPlace keeps a caret as a line number plus an
 * index on the line, derives a flat position from the shared line list, and turns the caret into a
 * drawing point.
 */
using FormulaCommons;
using MindMath.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace FormulaTextEditor.Drawer.TextLayout
{
    public class GlyphRunLine
    {
        internal GlyphTypeface Typeface;

        internal double X { get; set; }

        internal double Y { get; set; }

        internal double Width { get; set; }

        internal double Height { get; set; }

        internal List<FormulaBlock> FormulaAtoms { get; set; }

        internal List<BlockBase> Blocks { get; set; }

        internal TextBlock EndofLineMark { get; set; }

        /// <summary>
        /// This block receives new glyphs but enters Blocks only when TextBlockEnd commits it, so
        /// the range and selection methods don't see glyphs that haven't been committed yet.
        /// </summary>
        internal TextBlock currentTextBlock = null;

        private double currentFontSize;

        internal Range Range
        {
            get
            {
                return new Range(Location, Length);
            }
        }

        /// <summary>
        /// Holds one character per glyph and a single space per formula, so its length equals the
        /// line's position count.
        /// </summary>
        internal string Text { get; set; }

        internal int Location { get; set; }

        internal int Length { get; set; }

        internal int End
        {
            get
            {
                return Location + Length;
            }
        }

        /// <summary>
        /// Height starts at the font size so that an empty line still has height; the first text
        /// block starts at x 0 and at the line's location.
        /// </summary>
        public GlyphRunLine(double fontSize, GlyphTypeface typeface, int location)
        {
            Width = 0;
            Height = fontSize;
            Length = 0;
            Typeface = typeface;
            Blocks = new List<BlockBase>();
            currentTextBlock = new TextBlock(typeface, location)
            {
            };

            currentTextBlock.SetXPositioninLine(Width);
            currentFontSize = fontSize;
            Text = "";
            Location = location;
            FormulaAtoms = new List<FormulaBlock>();
        }

        /// <summary>
        /// Sums the widths of positions start through start+length-1 by walking Blocks in list
        /// order: a text position adds its advance width, and a formula adds its whole width for
        /// its single position. Example: a text block at location 10 with widths 5, 6, 7, with
        /// start 10 and length 2, gives 5 + 6 = 11. A start before the first block's location adds
        /// nothing, because each text block stops at the first position that lies before its start.
        /// </summary>
        public double GetContentWidthByRange(int start, int length = 1)
        {
            // A line with no committed blocks has no content, but if it carries an end-of-line
            // mark it still reports a tenth of its height; GetEditPoint uses this as the caret
            // offset on an empty line.
            if (Blocks.Count == 0)
            {
                if (EndofLineMark != null)
                {
                    return Height * 0.1;
                }
                return 0;
            }

            if (length <= 0)
            {
                return 0;
            }

            double contentWidth = 0;
            var curPosition = start;
            if (Blocks.Count != 0)
            {
                for (int i = 0; i < Blocks.Count; i++)
                {
                    var block = Blocks[i];
                    if (block is TextBlock t)
                    {
                        var blockStart = t.Range.Start;
                        var blockLength = t.Range.Length;
                        for (int j = 0; j < t.Length; j++)
                        {
                            // Stops once the requested count of positions has been reached.
                            if (curPosition >= start + length)
                            {
                                break;
                            }

                            if (curPosition >= blockStart && curPosition < blockStart + blockLength)
                            {
                                var glyphIndex = curPosition - t.Range.Start;
                                var width = t.m_advanceWidths[glyphIndex];
                                contentWidth += width;
                                curPosition++;
                            }
                            else if (curPosition < blockStart)
                            {
                                break;
                            }
                        }
                    }
                    else if (block is FormulaBlock f)
                    {
                        if (curPosition >= start + length)
                        {
                            break;
                        }
                        // A formula counts only if the walk has arrived exactly at its location,
                        // so a formula that lies past a gap is skipped.
                        if (curPosition == block.Location)
                        {
                            contentWidth += f.Width;
                            curPosition++;
                        }
                    }
                }
            }

            return contentWidth;
        }

        /// <summary>
        /// Adds one glyph to the current text block. The line grows by the width the block reports,
        /// which for a rewritten index is only the change in advance width.
        /// </summary>
        public void SetGlyphInfo(GlyphRunTextDrawer.GlyphInfo glyphInfo, int index, double fontSize)
        {
            var size = currentTextBlock.SetGlyphInfo(glyphInfo, index, fontSize);
            Width = Width + size.Width;
            Height = Math.Max(size.Height, this.Height);
            Text += glyphInfo.Character.ToString();
            // Length is taken from Text, which keeps it in step with the spaces added for
            // formulas.
            this.Length = Text.Length;
        }

        /// <summary>
        /// Places a formula at the current right edge and counts it as one position. Width is
        /// increased before TextBlockEnd so that the new text block starts after the formula. The
        /// pending text block is committed before the formula is added, which keeps Blocks in
        /// position order. TextBlockEnd resets currentStartIndex, and location becomes the new text
        /// block's start.
        /// </summary>
        internal void AddFormulaAtom(FormulaBlock formula, ref int currentStartIndex, int location)
        {
            if (FormulaAtoms == null)
            {
                FormulaAtoms = new List<FormulaBlock>();
            }
            formula.SetXPositioninLine(Width);
            formula.Line = this;
            Width += formula.Width;
            Height = Math.Max(formula.Height, this.Height);
            FormulaAtoms.Add(formula);
            this.Length++;
            TextBlockEnd(this.Typeface, ref currentStartIndex, location);
            AddBlock(formula);
            Text += " ";
        }


        /// <summary>
        /// Commits the current text block only if it holds glyphs, so empty blocks never reach
        /// Blocks. It then starts a fresh block at the current width and resets the caller's glyph
        /// index to 0.
        /// </summary>
        public void TextBlockEnd(GlyphTypeface typeface, ref int currentStartIndex, int location)
        {
            if (currentTextBlock.Length > 0)
            {
                AddBlock(currentTextBlock);
            }

            currentTextBlock = new TextBlock(typeface, location);
            currentTextBlock.SetXPositioninLine(Width);
            currentStartIndex = 0;
        }



        public void AddBlock(BlockBase block)
        {
            if (Blocks == null)
            {
                Blocks = new List<BlockBase>();
            }
            Blocks.Add(block);
            block.Line = this;
        }

        /// <summary>
        /// Returns the horizontal extent of the selection on this line as a Rect whose y and height
        /// are zero.
        /// </summary>
        public Rect GetSelectedRect(Range selectRange)
        {
            double xMin = double.MaxValue;
            double xMax = 0;

            var startLocation = selectRange.Start;
            // The exclusive end of the range.
            var end = selectRange.Start + selectRange.Length;
            // When the range covers the whole line, the span is the full line width minus any
            // formulas not marked AllNotCover: one at the line start moves xMin right, and any
            // other one shrinks xMax by its width. Every formula on the line is marked selected.
            if (startLocation <= Location && end >= End) {
                xMin = X;
                xMax = X + Width;
                foreach (var item in FormulaAtoms)
                {
                    if (item.Formula.SelectCoverType != SelectCoverType.AllNotCover)
                    {
                        if (item.Location == Location)
                        {
                            xMin += item.Width;
                        }
                        else 
                        {
                            xMax -= item.Width;
                        }
                    }
                    item.Formula.IsSelected = true;
                }
            }
            else
            {
                // Otherwise blocks are visited in location order. Fully covered blocks widen the
                // span, except formulas not marked AllNotCover, which are only flagged as
                // selected.
                foreach (var block in Blocks.OrderBy(p => p.Location).ToList())
                {
                    // 如果这个块完全在里面；
                    if (startLocation <= block.Location && end >= block.End)
                    {
                        if (block is FormulaBlock f)
                        {
                            f.Formula.IsSelected = true;
                            if (f.Formula.SelectCoverType != SelectCoverType.AllNotCover)
                            {
                                continue;
                            }
                        }
                        xMin = Math.Min(xMin, block.X);
                        xMax = Math.Max(xMax, block.X + block.Width);
                    }
                    else if (block is TextBlock t)
                    {
                        // 如果有交集；
                        if (t.Location < end && t.Location + t.Length > startLocation)
                        {
                            // For a partial overlap, the x of the first and last covered glyph is
                            // found by summing advance widths. Example: a block at location 5 with
                            // X 100 and all widths 10, and a range with start 6 and length 2,
                            // gives resultS 6, resultE 8 and a span from 110 to 130.
                            var resultS = Math.Max(startLocation, t.Location);
                            var resultE = Math.Min(end, t.Location + t.Length);
                            var startxMin = t.X;
                            for (int i = 0; i < resultS - t.Location; i++)
                            {
                                startxMin += t.m_advanceWidths[i];
                            }
                            var startxMax = startxMin;
                            for (int i = resultS - t.Location; i < resultE - t.Location; i++)
                            {
                                startxMax += t.m_advanceWidths[i];
                            }

                            xMin = Math.Min(xMin, startxMin);
                            xMax = Math.Max(xMax, startxMax);
                        }
                    }
                }
            }
            // If no block matched, xMin is still double.MaxValue, and the result collapses to an
            // empty Rect at 0.
            if (xMax < xMin)
            {
                xMax = 0;
                xMin = 0;
            }
            return new Rect(xMin, 0, xMax - xMin, 0);
        }

        /// <summary>
        /// Hit-tests a drag rectangle against the blocks horizontally, grows selectRange with each
        /// covered run, and returns the formulas it hits. The selection stays contiguous: once
        /// something is selected, the first block or glyph that isn't covered ends the walk.
        /// </summary>
        public List<FormulaBlock> SelectedRect(Rect selectedRect, ref Range selectRange)
        {
            double xMin = selectedRect.X;
            double xMax = selectedRect.Right;
            // An end-of-line mark is selected only when the rectangle reaches past the last block
            // by at least 0.2 times that block's height.
            double rectScale = 0.2;
            var stop = false;
            var startSelected = false;
            List<FormulaBlock> selectedFormulas = new List<FormulaBlock>();
            foreach (var block in Blocks)
            {
                if (stop)
                {
                    break;
                }

                if (block is TextBlock t)
                {
                    //如果选取框包含整个textblock
                    if (t.X >= xMin && t.X + t.Width <= xMax)
                    {
                        if (!startSelected)
                        {
                            startSelected = true;
                        }

                        selectRange = selectRange.AddRange(t.Range);
                        if (t.Location + t.Length == this.Location + this.Length && EndofLineMark != null)
                        {
                            if (t.X + t.Width + t.Height * rectScale <= xMax)
                            {
                                selectRange = selectRange.AddRange(EndofLineMark.Range);
                            }
                        }
                    }
                    else
                    {
                        //如果选取框与textblock没交集
                        if (t.X >= xMax || t.X + t.Width < xMin)
                        {
                            if (startSelected)
                            {
                                stop = true;
                                break;
                            }
                        }

                        // 判断是哪几个位置被包含；
                        double p = t.X;
                        int start = -1;
                        // If the selection began in an earlier block, this block's run starts at
                        // its first glyph.
                        if (startSelected) {
                            start = 0;
                        }
                        int end = -1;

                        // Walks the glyphs with a running x in p. start is the first covered
                        // glyph, and end is the first uncovered glyph after it. If one glyph
                        // throws an exception, the message is printed to debug output and that
                        // glyph is passed over.
                        for (int i = 0; i < t.Length; i++)
                        {
                            try
                            {
                                double width = t.m_advanceWidths[i];

                                //如果这个字符包含在Rect里面
                                if (t.GlyphAtIndexContainXPosition(i, p, xMin, xMax))
                                {
                                    if (!startSelected)
                                    {
                                        startSelected = true;
                                        start = i;
                                    }
                                }
                                else //如果这个字符不包含在Rect中；
                                {
                                    //在已经开始的情况下；说明已经结束；记录结束的位置；退出；
                                    if (startSelected)
                                    {
                                        end = i;
                                        stop = true;
                                        break;
                                    }
                                }
                                p += width;
                            }
                            catch (Exception e)
                            {
                                System.Diagnostics.Debug.Print(e.Message);
                            }
                        }
                        // If no uncovered glyph ended the run, the run extends to the end of the
                        // block.
                        if (!stop)
                        {
                            end = t.Length;
                        }

                        // Example: a block at location 20 with start 2 and end 5 adds the range
                        // 22, length 3. When end equals start, as when a started selection meets
                        // an uncovered first glyph, nothing is added.
                        if (start != -1 && end != -1 && end > start)
                        {
                            selectRange = selectRange.AddRange(new Range(start + t.Location, end - start));
                        }

                        //选择到为最后位置；看有没有最后的换行符需要选择；
                        if (t.Location + t.Length == this.Location + this.Length && EndofLineMark != null)
                        {
                            if (t.X + t.Width + t.Height * rectScale <= xMax)
                            {
                                selectRange = selectRange.AddRange(EndofLineMark.Range);
                            }
                        }
                    }
                }
                else if (block is FormulaBlock f)
                {
                    var selected = IsSelectedFormula(selectedRect, f);
                    if (selected)
                    {
                        if (!startSelected)
                        {
                            startSelected = true;
                        }
                        selectedFormulas.Add(f);
                        f.Formula.IsSelected = true;

                        // A formula adds exactly one position, at its location.
                        selectRange = selectRange.AddRange(new Range(f.Location, 1));
                    }
                    //如果选取框与公式没交集
                    else if (startSelected)
                    {
                        stop = true;
                        break;
                    }
                }
            }

            return selectedFormulas;
        }

        /// <summary>
        /// The formula's box is placed at y 0 with the formula's width and height, so selectRect
        /// must use the same line-relative coordinates.
        /// </summary>
        private bool IsSelectedFormula(Rect selectRect, FormulaBlock formulaAtom)
        {
            var point = new Point(formulaAtom.X, 0);
            var size = new Size(formulaAtom.Formula.FormulaWidth, formulaAtom.Formula.FormulaHeight);
            Rect formRect = new Rect(point, size);
            if (selectRect.IntersectsWith(formRect))
            {
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Represents a caret as a line number and an index on that line, over a shared list of lines;
    /// each setter recomputes the flat position held in TotalIndex.
    /// </summary>
    public class TextPlace
    {
        private int m_lineNum;
        private int m_indexAtLine;

        public TextPlace(List<GlyphRunLine> glyphRunLines)
        {
            this.Lines = glyphRunLines;
        }

        public List<GlyphRunLine> Lines { get; set; }

        /// <summary>
        /// 总位置，是换行符+所有文字之后的位置。
        /// </summary>
        private int TotalIndex { get; set; }

        /// <summary>
        /// 行号，在第几行；
        /// </summary>
        public int LineNum
        {
            get
            {
                return m_lineNum;
            }
            set
            {
                m_lineNum = value;
                updateTotalIndex();
            }
        }

        /// <summary>
        /// 行上的位置，在行上的第几位；
        /// </summary>
        public int IndexAtLine
        {
            get
            {
                return m_indexAtLine;
            }
            set
            {
                m_indexAtLine = value;
                updateTotalIndex();
            }
        }

        public int LocationCount()
        {
            return TotalIndex;
        }

        /// <summary>
        /// Sums the length plus end-of-line mark length of every line before LineNum, then adds
        /// IndexAtLine. Example: with lines of length 4 and 3 and one-position marks, LineNum 1 and
        /// IndexAtLine 2 give 4 + 1 + 2 = 7. LineNum must not exceed the line count, or Lines[i]
        /// throws.
        /// </summary>
        private void updateTotalIndex()
        {
            var totalIndex = 0;
            if (LineNum == 0)
            {
                TotalIndex = IndexAtLine;
            }
            for (int i = 0; i < LineNum; i++)
            {
                totalIndex += Lines[i].Length;
                if (Lines[i].EndofLineMark != null)
                {
                    totalIndex += Lines[i].EndofLineMark.Length;
                }

            }
            totalIndex += IndexAtLine;
            TotalIndex = totalIndex;
        }

        /// <summary>
        /// Sets the flat position directly without changing LineNum or IndexAtLine, so the two can
        /// disagree until one of those setters runs again.
        /// </summary>
        public void UpdateByTotalIndex(int totalIndex)
        {
            this.TotalIndex = totalIndex;
        }

        /// <summary>
        /// Y is the sum of the heights of the lines above, plus half the current line's height,
        /// minus half the caret size, which centres the caret vertically. X is the line's X plus
        /// the width of its first index positions. A LineNum past the last line yields (0, 0).
        /// </summary>
        public Point GetEditPoint(double caretSize)
        {
            if (LineNum < this.Lines.Count)
            {
                var point = new Point();
                var lineNum = LineNum;
                var index = IndexAtLine;
                for (int i = 0; i < lineNum; i++)
                {
                    point.Y += Lines[i].Height;
                }
                var line = Lines[LineNum];
                point.X = line.X;

                point.Y += Lines[lineNum].Height / 2 - caretSize / 2;
                point.X += Lines[lineNum].GetContentWidthByRange(Lines[lineNum].Location, index);
                return point;
            }

            return new Point();
        }
    }
}
