/*
 * Stores a run of glyphs for one text block: glyph indexes and scaled advance widths in parallel
 * fixed arrays of 512 slots, plus the block's size and text. SetGlyphInfo fills one slot at a
 * time, and GlyphAtIndexContainXPosition tests one slot's glyph against a horizontal span.
 */
using FormulaCommons;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace FormulaTextEditor.Drawer.TextLayout
{
    public class TextBlock : BlockBase
    {
        internal GlyphTypeface Typeface { get; set; }

        internal Range Range
        {
            get
            {
                return new Range(Location, Length);
            }
        }

        internal string Text { get; set; }

        internal int End
        {
            get
            {
                return Length + Location;
            }
        }

        /// <summary>
        /// Slots are indexed by the glyph's position within the block; writing at index 512 or
        /// higher throws.
        /// </summary>
        internal ushort[] m_glyphIndexes = new ushort[512];
        internal double[] m_advanceWidths = new double[512];

        public TextBlock(GlyphTypeface typeface, int location)
        {
            Typeface = typeface;
            Text = "";
            Location = location;
        }

        /// <summary>
        /// True when the glyph starting at glyphX counts as covered by the span: wholly
        /// inside, at least half inside, or the span lies within the glyph and is wider than a
        /// third of it.
        /// </summary>
        public bool GlyphAtIndexContainXPosition(int glyphIndex, double glyphX, double xStartPosi, double xEndPosi)
        {
            var width = m_advanceWidths[glyphIndex];
            var c1 = glyphX >= xStartPosi && glyphX + width < xEndPosi;
            // Example: for a glyph at x 100 with width 12 and a span from 104 to 120, c1 fails
            // since 100 < 104, but c2 holds since 106 >= 104 and 112 <= 120.
            var c2 = (glyphX + width / 2 >= xStartPosi && glyphX + width <= xEndPosi) || (glyphX >= xStartPosi && glyphX + width / 2 <= xEndPosi);
            var c3 = (xStartPosi > glyphX && xEndPosi < glyphX + width && Math.Abs(xEndPosi - xStartPosi) > width / 3);
            return c1 || c2 || c3;
        }

        public Size SetGlyphInfo(GlyphRunTextDrawer.GlyphInfo glyphInfo, int index, double fontSize)
        {
            var adWidth = glyphInfo.Width * fontSize;
            // The returned width is the change from any advance already stored at this slot, so
            // rewriting an index does not count its width twice.
            var size = new Size(adWidth - m_advanceWidths[index], glyphInfo.Height * fontSize);

            Height = Math.Max(Height, size.Height);
            Width += size.Width;

            m_glyphIndexes[index] = glyphInfo.Index;
            m_advanceWidths[index] = glyphInfo.Width * fontSize;

            // Length only grows, to one past the highest index written.
            if (Length <= index)
            {
                Length = index + 1;
            }

            Text += glyphInfo.Character.ToString();
            return size;
        }
    }
}
