/*
 * A handle drawn at Frame as a rectangle filled with Color and edged by a one-pixel white pen.
 * Changing Frame or Color shows only after Render is called again.
 */
using System.Windows;
using System.Windows.Media;
using WPFMindControls.Visualize;

namespace WPFMindControls
{
    /// <summary>
    /// 插图节点四边与四角的缩放手柄
    /// </summary>
    public class VisualAdorner : MindVisual
    {
        public VisualAdorner(Rect frame, Brush color)
        {
            Frame = frame;
            Color = color;
        }

        public Rect Frame { get; set; }
        public Brush Color { get; set; }

        public void Render()
        {
            using (DrawingContext context = RenderOpen())
            {
                context.DrawRectangle(Color, new Pen(Brushes.White, 1), Frame);
            }
        }
    }
}
