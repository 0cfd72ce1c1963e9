/*
 * Bundles one editable piece of formula text for layout: the string, font size, alignment, formula
 * blocks and link infos, plus the size and caret fields the layout fills in. Each instance owns
 * its own GlyphRunTextLayout, created with the object. The constructor takes the caret place from
 * that layout instead of building a separate one.
 */
using FormulaCommons;
using System.Collections.Generic;
using System.Windows;

namespace FormulaTextEditor.Drawer.TextLayout
{
    public class GlyphFormulaText
    {
        internal string Text { get; set; }
        internal string IMEText { get; set; }
        internal int InsertLocation { get; set; }
        internal TextPlace EditPlace { get; set; }
        public TextAlignment Alignment { get; set; }
        public List<FormulaBlock> Formulas { get; set; }
        public List<LinkInfo> LinkInfos { get; set; }

        public double TotalWidth { get; set; }
        public double TotalHeight { get; set; }

        public double FontSize { get; set; }

        /// <summary>
        /// Created once per instance and never replaced, because EditPlace keeps a reference into
        /// this layout's state.
        /// </summary>
        internal readonly GlyphRunTextLayout TextLayout = new GlyphRunTextLayout();

        public GlyphFormulaText(string text,
            double fontSize,
            List<FormulaBlock> formulas,
            List<LinkInfo> linkInfos,
            TextAlignment alignment)
        {
            Alignment = alignment;
            Text = text;
            Formulas = formulas;
            LinkInfos = linkInfos;
            FontSize = fontSize;
            // The caret is the place the layout sets, on the layout's own line list, so it sees
            // lines added later without being rebuilt.
            EditPlace = TextLayout.EditPlace;
        }
    }
}
