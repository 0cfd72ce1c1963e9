/*
 * Holds one skin's colors for the background, the root, main, normal and label nodes, and lines,
 * plus a Source string that also serves as its text form and two index fields.
 */
namespace WPFMindControls.Data
{
    using System;
    using System.Windows.Media;

    public class SkinInfo
    {
        private readonly Uri _source;
        public int ListIndex = 0;
        public int SkinIndex = 0;

        /// <summary>
        /// Only the label node colors get defaults, with back and border sharing one opaque color.
        /// Every other color stays the default Color, which is fully transparent, until it is set.
        /// </summary>
        public SkinInfo()
        {
            this.labelNodeBackColor = Color.FromArgb(0xff, 0xff, 0xf7, 0xe2);
            this.labelNodeBorderColor = Color.FromArgb(0xff, 0xff, 0xf7, 0xe2);
            this.labelNodeTextColor = Color.FromArgb(0xff, 0x33, 0x33, 0x33);
        }

        /// <summary>
        /// Returns Source, so it returns null while Source is unset.
        /// </summary>
        public override string ToString()
        {
            return this.Source;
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

        public Color labelNodeBackColor { get; set; }

        public Color labelNodeBorderColor { get; set; }

        public Color labelNodeTextColor { get; set; }

        public string Source { get; set; }
    }
}
