/*
 * Keeps one lazily created set of drawers that nodes share: a material drawer and a list of text
 * drawers, at most one per typeface as FontUtil.TypeFaceEquals compares them. The constructor
 * builds the default-font drawer and registers it, so FindTextDrawer can return it too; other
 * typefaces join only through AddTextDrawer.
 */
using System.Collections.Generic;
using System.Windows.Media;
using FormulaTextEditor.Drawer;
using WPFMindControls.Data;

namespace WPFMindControls.Render
{
    /// <summary>
    /// 节点共用的绘制器：图形绘制器和按字体缓存的文字绘制器
    /// </summary>
    public class NodeRender
    {
        private static NodeRender _instance;

        private readonly List<GlyphRunTextDrawer> _textDrawers = new List<GlyphRunTextDrawer>();

        private NodeRender()
        {
            MaterialDrawer = new MaterialDrawer();
            // Create returns null when the typeface has no glyph typeface; AddTextDrawer then adds
            // nothing.
            DefaultDrawer = GlyphRunTextDrawer.Create(FontUtil.CreateTypeface(FontUtil.DefaultFontFamily.Source, 0), 0, FontUtil.DefaultLineGap);
            AddTextDrawer(DefaultDrawer);
        }

        public static NodeRender GetInstance()
        {
            if (_instance == null)
            {
                _instance = new NodeRender();
            }
            return _instance;
        }

        public MaterialDrawer MaterialDrawer { get; private set; }

        /// <summary>
        /// 默认字体的文字绘制器
        /// </summary>
        public GlyphRunTextDrawer DefaultDrawer { get; private set; }

        public GlyphRunTextDrawer FindTextDrawer(Typeface typeface)
        {
            return _textDrawers.Find(drawer => FontUtil.TypeFaceEquals(drawer.Typeface, typeface));
        }

        public void AddTextDrawer(GlyphRunTextDrawer textDrawer)
        {
            // A drawer whose typeface equals one already held is dropped, so the first one
            // registered stays in use.
            if (textDrawer != null && FindTextDrawer(textDrawer.Typeface) == null)
            {
                _textDrawers.Add(textDrawer);
            }
        }
    }
}
