using FormulaCommons;
using FormulaTextEditor.Data;
using FormulaTextEditor.Drawer.TextLayout;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace FormulaTextEditor.Drawer
{
    /// <summary>
    /// Lays out and draws a GlyphFormulaText in one typeface: its text as glyph runs, its links, its selected text and its formulas.
    /// </summary>
    public class GlyphRunTextDrawer
    {
        /// <summary>
        /// One character's glyph; Width and Height are in em and 0, with Typeface null, when the typeface has no such glyph.
        /// </summary>
        public class GlyphInfo
        {
            public GlyphInfo(GlyphTypeface typeface, char character)
            {
                Character = character;
                if (typeface != null && typeface.CharacterToGlyphMap.TryGetValue(character, out var index))
                {
                    Index = index;
                    Width = typeface.AdvanceWidths[index];
                    Height = typeface.Height;
                    Typeface = typeface;
                }
            }

            public double Width { get; }

            public double Height { get; }

            public ushort Index { get; }

            public char Character { get; }

            public GlyphTypeface Typeface { get; }
        }

        private GlyphRunTextDrawer(Typeface typeface, GlyphTypeface glyphTypeface, double lineGap)
        {
            Typeface = typeface;
            GlyphTypeface = glyphTypeface;
            LineGap = lineGap;
        }

        public Typeface Typeface { get; }

        public GlyphTypeface GlyphTypeface { get; }

        public double LineGap { get; }

        public static GlyphRunTextDrawer Create(string familySource, int styleIndex, double lineGap)
        {
            return Create(FontUtil.CreateTypeface(familySource, styleIndex), styleIndex, lineGap);
        }

        /// <summary>
        /// The typeface already carries its style; null when it has no glyph typeface.
        /// </summary>
        public static GlyphRunTextDrawer Create(Typeface typeface, int styleIndex, double lineGap)
        {
            if (typeface == null || !typeface.TryGetGlyphTypeface(out GlyphTypeface glyphTypeface))
            {
                return null;
            }
            return new GlyphRunTextDrawer(typeface, glyphTypeface, lineGap);
        }

        /// <summary>
        /// Lays the text out in lines of at most maxWidth and returns the content size without margins. Lines are
        /// placed one under the other and shifted right for right or centred text.
        /// </summary>
        public Size MeasureSize(GlyphFormulaText text, int maxWidth)
        {
            var layout = text.TextLayout;
            layout.Text = text.Text ?? "";
            layout.Formulas = text.Formulas;
            layout.LinkInfos = text.LinkInfos;
            layout.ImeTempText = text.IMEText;
            layout.InsertLocation = text.InsertLocation;
            layout.GlyphRunLines.Clear();
            var size = layout.GetGlyphRunLine(this, maxWidth, text.FontSize, LineGap);
            text.TotalWidth = size.Width;
            text.TotalHeight = size.Height;
            double y = 0;
            foreach (var line in layout.GlyphRunLines)
            {
                line.X = text.Alignment == TextAlignment.Right ? size.Width - line.Width : text.Alignment == TextAlignment.Center ? (size.Width - line.Width) / 2 : 0;
                line.Y = y;
                y += line.Height;
            }
            return size;
        }

        /// <summary>
        /// Draws the laid-out lines at offset: text on one baseline per line, selected text in selectForeground, links
        /// underlined in their brush (their drawn areas go to LinkInfo.LinkRects), formulas centred in the line.
        /// </summary>
        public void DrawFormulaText(GlyphFormulaText text, Range selectRange, Brush selectForeground, Point offset, Brush foreground, Brush background, Brush linkBrush, Brush lostLinkBrush, DrawingContext dc, bool usingOutContext)
        {
            var layout = text.TextLayout;
            var fontSize = layout.FontSize;
            var imeLength = text.IMEText?.Length ?? 0;
            text.LinkInfos?.ForEach(l => l.LinkRects = new Rect[0]);
            foreach (var line in layout.GlyphRunLines)
            {
                var top = offset.Y + line.Y;
                var baseline = top + (line.Height - GlyphTypeface.Height * fontSize) / 2 + GlyphTypeface.Baseline * fontSize;
                foreach (var block in line.Blocks)
                {
                    var brush = block.isLink ? (block.LinkLoss ? lostLinkBrush : linkBrush) : foreground;
                    var rect = new Rect(offset.X + block.X, top, block.Width, line.Height);
                    if (block is TextBlock textBlock && textBlock.Typeface != null)
                    {
                        DrawGlyphs(textBlock, selectRange, selectForeground, brush, new Point(rect.X, baseline), fontSize, dc);
                        if (block.isLink)
                        {
                            var y = baseline - GlyphTypeface.UnderlinePosition * fontSize;
                            dc.DrawLine(new Pen(brush, GlyphTypeface.UnderlineThickness * fontSize), new Point(rect.Left, y), new Point(rect.Right, y));
                        }
                    }
                    else if (block is FormulaBlock formulaBlock)
                    {
                        formulaBlock.Render(dc, new Point(rect.X, top + (line.Height - formulaBlock.Height) / 2), brush, background, usingOutContext);
                    }
                    if (block.isLink && text.LinkInfos != null)
                    {
                        // link ranges leave out the pending input-method text laid out at InsertLocation
                        var location = block.Location >= text.InsertLocation + imeLength ? block.Location - imeLength : block.Location;
                        var link = text.LinkInfos.FirstOrDefault(l => location >= l.LinkRange.Start && location < l.LinkRange.End);
                        if (link != null)
                        {
                            link.LinkRects = link.LinkRects.Concat(new[] { rect }).ToList();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One glyph run per stretch of glyphs that are all selected or all not.
        /// </summary>
        private void DrawGlyphs(TextBlock block, Range selectRange, Brush selectForeground, Brush foreground, Point origin, double fontSize, DrawingContext dc)
        {
            bool isSelected(int index) => selectForeground != null && block.Location + index >= selectRange.Start && block.Location + index < selectRange.End;
            var pixelsPerDip = (float)(SystemHandler.DpiY / 96.0);
            var x = origin.X;
            for (int start = 0, end; start < block.Length; start = end)
            {
                var selected = isSelected(start);
                for (end = start + 1; end < block.Length && isSelected(end) == selected; end++)
                {
                }
                // a slot of no width has no glyph: a block begun at a link's last character or at a full block starts with one
                var slots = Enumerable.Range(start, end - start).Where(i => block.m_advanceWidths[i] > 0).ToList();
                if (slots.Count == 0)
                {
                    continue;
                }
                var widths = slots.Select(i => block.m_advanceWidths[i]).ToList();
                var indexes = slots.Select(i => block.m_glyphIndexes[i]).ToList();
                var run = new GlyphRun(block.Typeface, 0, false, fontSize, pixelsPerDip, indexes, new Point(x, origin.Y), widths, null, null, null, null, null, null);
                dc.DrawGlyphRun(selected ? selectForeground : foreground, run);
                x += widths.Sum();
            }
        }
    }
}
