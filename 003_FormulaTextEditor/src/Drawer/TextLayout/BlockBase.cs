/*
 * Base layout block: a position in the text (Location, Length, End), a measured size, and an x
 * offset inside its line. X adds the owning line's X when a line is attached.
 */
namespace FormulaTextEditor.Drawer.TextLayout
{
    public class BlockBase
    {
        private double _x;

        public double X
        {
            get
            {
                return (Line != null)?Line.X+_x:_x;
            }          
        }

        internal GlyphRunLine Line { get; set; }

        internal bool isLink = false;
        internal bool LinkLoss = false;

        public double Height { get; set; }

        public double Width { get; set; }

        public virtual int Location { get; set; }

        public virtual int Length { get; set; }

        /// <summary>
        /// End is one past the last covered index. For example, Location 5 and Length 3 cover 5 to
        /// 7, so End is 8.
        /// </summary>
        public int End => Location + Length;

        internal virtual void SetXPositioninLine(double x)
        {
            this._x = x;
        }
    }
}
