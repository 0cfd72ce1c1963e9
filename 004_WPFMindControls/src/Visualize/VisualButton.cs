/*
 * Draws a rounded-rectangle button with an optional icon scaled into it and optional text lines,
 * which are used for tips. Frame is stored as Location and Size, so setting either one moves the
 * frame. Render reopens the visual's drawing and replays RenderInContext with the stored check
 * state. SetCheckState changes that state and redraws at once, while RenderInContext can also draw
 * into a caller's context with any state.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using WPFMindControls.Visualize;

namespace WPFMindControls
{
    /// <summary>
    /// 画在地图上的按钮：折叠、子图、公式、新建节点的图标按钮，以及提示框
    /// </summary>
    public class VisualButton : MindVisual
    {
        private bool _checked;

        public VisualButton(Rect frame, Geometry defaultGeometry, Geometry checkedGeometry, Brush foreColor, bool isChecked = false)
        {
            Frame = frame;
            DefaultGeometry = defaultGeometry;
            CheckedGeometry = checkedGeometry;
            ForeColor = foreColor;
            _checked = isChecked;
        }

        /// <summary>
        /// 没有图标的按钮，用作提示框
        /// </summary>
        public VisualButton(Rect frame, Brush foreColor) : this(frame, null, null, foreColor)
        {
        }

        public Point Location { get; set; }
        public Size Size { get; set; }

        public Rect Frame
        {
            get { return new Rect(Location, Size); }
            set
            {
                Location = value.Location;
                Size = value.Size;
            }
        }

        public double CornerRadius { get; set; } = 2;
        public Geometry DefaultGeometry { get; set; }
        public Geometry CheckedGeometry { get; set; }
        public Brush ForeColor { get; set; }
        public Brush BackColor { get; set; } = Brushes.White;

        /// <summary>
        /// 提示框的内容与其下的提示行
        /// </summary>
        public FormattedText ContentText { get; set; }
        public FormattedText TipText { get; set; }

        public void SetCheckState(bool isChecked)
        {
            _checked = isChecked;
            Render();
        }

        public void Render()
        {
            using (DrawingContext context = RenderOpen())
            {
                RenderInContext(context, _checked);
            }
        }

        public void RenderInContext(DrawingContext context, bool isChecked)
        {
            Rect frame = Frame;
            context.DrawRoundedRectangle(BackColor, new Pen(ForeColor, 1), frame, CornerRadius, CornerRadius);

            // A checked button that has no CheckedGeometry still shows DefaultGeometry.
            Geometry geometry = isChecked && CheckedGeometry != null ? CheckedGeometry : DefaultGeometry;
            // Empty or zero-size bounds are skipped because the scale below divides by their width
            // and height.
            if (geometry != null && !geometry.Bounds.IsEmpty && geometry.Bounds.Width > 0 && geometry.Bounds.Height > 0)
            {
                // 图标等比缩放到按钮内，四周留出 2 像素
                Rect bounds = geometry.Bounds;
                // Example: a 20×16 frame and 10×10 icon bounds give min(16/10, 12/10) = 1.2, so
                // the icon is drawn at 12×12.
                double scale = System.Math.Min((frame.Width - 4) / bounds.Width, (frame.Height - 4) / bounds.Height);
                // A frame 4 pixels or less in width or height gives a scale of zero or below, and
                // then no icon is drawn.
                if (scale > 0)
                {
                    TransformGroup transform = new TransformGroup();
                    // The steps apply in order: move the icon's centre to the origin, scale it,
                    // then move it to the frame's centre.
                    transform.Children.Add(new TranslateTransform(-bounds.X - bounds.Width / 2, -bounds.Y - bounds.Height / 2));
                    transform.Children.Add(new ScaleTransform(scale, scale));
                    transform.Children.Add(new TranslateTransform(frame.X + frame.Width / 2, frame.Y + frame.Height / 2));
                    context.PushTransform(transform);
                    context.DrawGeometry(ForeColor, null, geometry);
                    context.Pop();
                }
            }

            if (ContentText != null)
            {
                // The content and tip lines are centred as one block. Example: frame height 40,
                // content 14 and tip 12 give y = frame.Y + 7. Both lines start 5 pixels in from
                // the left.
                double y = frame.Y + (frame.Height - ContentText.Height - (TipText == null ? 0 : TipText.Height)) / 2;
                context.DrawText(ContentText, new Point(frame.X + 5, y));
                if (TipText != null)
                {
                    context.DrawText(TipText, new Point(frame.X + 5, y + ContentText.Height));
                }
            }
        }
    }
}
