/*
 * Draws shapes into a DrawingContext the caller supplies: rounded rectangles, images, a circular
 * progress indicator with a caption under it, and a fixed, underlined gray caption. The progress
 * indicator is a closed path. GetProgressGeometry turns the fraction into an angle, GetPointOnCir
 * turns angles into points, and drawingArc joins an outer arc, a line and an inner arc. Below full
 * progress, a one-unit ring is drawn around the whole rect first, and the wedge is inset inside
 * it. The class holds no state, and each call draws at once.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

using FormulaCommons;

namespace FormulaTextEditor.Drawer
{
    public class MaterialDrawer
    {
        public MaterialDrawer()
        {
        }

        /// <summary>
        ///  绘制圆角矩阵
        /// </summary>
        /// <param name="rect"></param>
        /// <param name="radius"></param>
        /// <param name="brush"></param>
        /// <param name="pen"></param>
        /// <param name="dc"></param>
        public void DrawRoundedRectangle(Rect rect, double radius, Brush brush, Pen pen, DrawingContext dc)
        {
            dc.DrawRoundedRectangle(brush, pen, rect, radius,radius);
        }

        /// <summary>
        /// 绘画图片
        /// </summary>
        /// <param name="image"></param>
        /// <param name="rect"></param>
        /// <param name="dc"></param>
        public void DrawImage(ImageSource image, Rect rect, DrawingContext dc)
        {
            dc.DrawImage(image, rect);
        }

        /// <summary>
        /// 绘制进度条
        /// </summary>
        /// <param name="rect"></param>
        /// <param name="progress"></param>
        /// <param name="dc"></param>
        public void DrawProgress(Rect rect, double progress,Brush brush, DrawingContext dc)
        {
            // The outline ring is drawn only while progress is below 1, so at 1 or more only the
            // filled wedge remains.
            if (progress < 1)
            {
                dc.DrawGeometry(brush, null, GetCricleGeometry(rect));
            }

            // Insets the wedge by 3 units on each side so it sits inside the ring. For example,
            // (0,0,40,40) becomes (3,3,34,34). A rect narrower or shorter than 6 gives a negative
            // size, which the Rect constructor rejects with an exception.
            Rect pathRect = new Rect(rect.X+3, rect.Y+3, rect.Width-6, rect.Size.Height-6);
            dc.DrawGeometry(brush, null, GetProgressGeometry(progress, pathRect)); 
        }

        /// <summary>
        /// 绘制进度文本
        /// </summary>
        /// <param name="rect"></param>
        /// <param name="formattedText"></param>
        /// <param name="dc"></param>
        public void DrawProgressText(Rect rect, FormattedText formattedText,DrawingContext dc)
        {
            Size size = new Size(formattedText.Width, formattedText.Height);
            // Centers the caption horizontally and puts its top 10 units below the rect. For
            // example, a rect 40 wide with text 20 wide gives an offset of 10.
            double textOffsetX = (rect.Width - size.Width) /2;            
            Point textPoint = new Point(rect.X + textOffsetX, rect.Y + rect.Height + 10);
            dc.DrawText(formattedText, textPoint);
        } 

        /// <summary>
        /// The angle is in degrees, clockwise from straight up, because sin gives x and cos is
        /// subtracted from y, which grows downward. For example, center (20,20) with r 10 gives
        /// (20,10) at 0 and (30,20) at 90.
        /// </summary>
        private Point GetPointOnCir(Point CenterPoint, double r, double angel)
        {
            Point pTmp = new Point();
            pTmp.X = Math.Sin(angel * Math.PI / 180) * r + CenterPoint.X;
            pTmp.Y = CenterPoint.Y - Math.Cos(angel * Math.PI / 180) * r;
            return pTmp;
        }

        /// <summary>
        /// Starts at the outer first point, sweeps clockwise to the outer second point, draws a
        /// line inward, sweeps counterclockwise back to the inner first point, and closes. An inner
        /// radius of 0 gives a pie wedge, while an inner radius one less than the outer gives a
        /// thin band.
        /// </summary>
        private Geometry drawingArc(Point bigCirclefirstPoint, Point bigCirclesecondPoint, Point smallCirclefirstPoint, Point smallCirclesecondPoint, double bigCircleRadius, double smallCircleRadius, bool isLargeArc)
        {
            PathFigure pathfigure = new PathFigure() { IsClosed = true };
            pathfigure.StartPoint = bigCirclefirstPoint;
            pathfigure.Segments.Add(new ArcSegment
            {
                Point = bigCirclesecondPoint,
                IsLargeArc = isLargeArc,
                Size = new Size(bigCircleRadius, bigCircleRadius),
                SweepDirection = SweepDirection.Clockwise
            });
            pathfigure.Segments.Add(new LineSegment { Point = smallCirclesecondPoint });
            pathfigure.Segments.Add(new ArcSegment
            {
                Point = smallCirclefirstPoint,
                IsLargeArc = isLargeArc,
                Size = new Size(smallCircleRadius, smallCircleRadius),
                SweepDirection = SweepDirection.Counterclockwise
            });
            return new PathGeometry() { Figures = { pathfigure } };
        }

        private Geometry GetProgressGeometry(double percent, Rect rect)
        {
            bool isLargeArc = false;           
            // The fraction becomes degrees: 0.25 gives 90 and 0.75 gives 270. Past 180 the large
            // arc must be chosen, because two endpoints alone fit both the short and the long arc.
            double endAngel = percent* 360;
            if (endAngel >180)
            {
                isLargeArc = true;
            }

            // The radius comes from the width only, and the height is used only for the center, so
            // a non-square rect still gets a circle sized by its width.
            double bigCircleRadius = rect.Width / 2;
            double smallCircleRadius= 0;
            Point CenterPoint = new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
            Point bigCirclefirstPoint = GetPointOnCir(CenterPoint, bigCircleRadius, 0);
            Point bigCirclesecondPoint = GetPointOnCir(CenterPoint, bigCircleRadius, endAngel);
            Point smallCirclefirstPoint = GetPointOnCir(CenterPoint, smallCircleRadius, 0);
            Point smallCirclesecondPoint = GetPointOnCir(CenterPoint, smallCircleRadius, endAngel);
            return drawingArc(bigCirclefirstPoint, bigCirclesecondPoint, smallCirclefirstPoint, smallCirclesecondPoint, bigCircleRadius, smallCircleRadius, isLargeArc); ;
        }

        private Geometry GetCricleGeometry(Rect rect)
        {
            bool isLargeArc = false;
            // Stays just short of a full turn so that the arc's start and end points differ,
            // because an arc whose endpoints coincide is not drawn. Since this value is above 180,
            // isLargeArc is always true here.
            double endAngel = 359.964 ;
            if (endAngel > 180)
            {
                isLargeArc = true;
            }

            double bigCircleRadius = rect.Width / 2;
            // The inner radius is one less than the outer, which gives a ring 1 unit thick.
            double smallCircleRadius = bigCircleRadius-1;            
            Point CenterPoint = new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
            Point bigCirclefirstPoint = GetPointOnCir(CenterPoint, bigCircleRadius, 0);
            Point bigCirclesecondPoint = GetPointOnCir(CenterPoint, bigCircleRadius, endAngel);
            Point smallCirclefirstPoint = GetPointOnCir(CenterPoint, smallCircleRadius, 0);
            Point smallCirclesecondPoint = GetPointOnCir(CenterPoint, smallCircleRadius, endAngel);
            return drawingArc(bigCirclefirstPoint, bigCirclesecondPoint, smallCirclefirstPoint, smallCirclesecondPoint, bigCircleRadius, smallCircleRadius, isLargeArc); ;
        }

        public void DrawText(Rect rect, DrawingContext dc)
        {
            // Nothing is drawn unless both sides exceed 30.
            if (rect.Width > 30 && rect.Height > 30)
            {
                Point p = new Point();
                // Scales the font by the shorter side over 80, capped at 1. For example, a 40 by
                // 100 rect gives 0.5 and a 7-point size, while 80 or more keeps 14.
                double ratio = Math.Min(Math.Min(rect.Height, rect.Width) / 80, 1);
                FormattedText text = new FormattedText("重新加载", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Microsoft YaHei"), 14 * ratio, Brushes.Gray);
                double textWidth = text.WidthIncludingTrailingWhitespace;
                // Centers the text using its width including trailing whitespace, and puts its top
                // at three quarters of the rect height.
                p.X = rect.X + rect.Width / 2 - textWidth / 2;
                p.Y = rect.Y + rect.Height / 2 + rect.Height / 4;
                text.SetTextDecorations(TextDecorations.Underline);
                dc.DrawText(text, p);
            }
        }
    }
}
