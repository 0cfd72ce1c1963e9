/*
 * Holds a color scheme: background and line colors, plus back, border and text colors for root,
 * main and normal nodes, all of which can be set. Label-node colors are read-only and fixed by the
 * constructor, so every instance has the same ones. Settable colors start as the default Color,
 * which is Color.Empty, until they are assigned.
 */
using System.Drawing;

namespace Business.BusinessModel.Model
{
    public class SkinModel
    {
        public SkinModel()
        {
            // Label back and border use the same color, so a label's border blends into its fill;
            // the text is a grey of 51 on each channel.
            this._labelNodeBackColor = Color.FromArgb(255, 247, 226);
            this._labelNodeBorderColor = Color.FromArgb(255, 247, 226);
            this._labelNodeTextColor = Color.FromArgb(51, 51, 51);
        }

        public Color backColor { get; set; }

        public Color rootNodeBackColor { get; set; }

        public Color rootNodeBorderColor { get; set; }

        public Color rootNodeTextColor { get; set; }

        public Color mainNodeBackColor { get; set; }

        public Color mainNodeBorderColor { get; set; }

        public Color mainNodeTextColor { get; set; }

        public Color normalNodeBackColor { get; set; }

        public Color normalNodeBorderColor { get; set; }

        public Color normalNodeTextColor { get; set; }

        public Color lineColor { get; set; }

        private Color _labelNodeBackColor;

        /// <summary>
        /// Getter only, so label colors can change only inside this class.
        /// </summary>
        public Color labelNodeBackColor
        {
            get
            {
                return this._labelNodeBackColor;
            }
        }

        private Color _labelNodeBorderColor;

        public Color labelNodeBorderColor
        {
            get
            {
                return this._labelNodeBorderColor;
            }
        }

        private Color _labelNodeTextColor;

        public Color labelNodeTextColor
        {
            get
            {
                return this._labelNodeTextColor;
            }
        }

    }
}
