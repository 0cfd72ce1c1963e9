// Stands in for CSkin's CCWin.SkinControl.SkinButton: a flat WinForms Button whose skin colors map to
// its back color and flat appearance; the skin images are kept but not drawn.
using System.Drawing;
using System.Windows.Forms;
using CCWin.SkinClass;

namespace CCWin.SkinControl
{
    public class SkinButton : Button
    {
        public SkinButton()
        {
            FlatStyle = FlatStyle.Flat;
        }

        public ControlState ControlState { get; set; }
        public Image NormlBack { get; set; }
        public Image MouseBack { get; set; }
        public Image DownBack { get; set; }
        public bool IsDrawGlass { get; set; }

        public Color BaseColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public Color MouseBaseColor
        {
            get { return FlatAppearance.MouseOverBackColor; }
            set { FlatAppearance.MouseOverBackColor = value; }
        }

        public Color DownBaseColor
        {
            get { return FlatAppearance.MouseDownBackColor; }
            set { FlatAppearance.MouseDownBackColor = value; }
        }

        public Color BorderColor
        {
            get { return FlatAppearance.BorderColor; }
            set { FlatAppearance.BorderColor = value; }
        }

        public bool IsDrawBorder
        {
            get { return FlatAppearance.BorderSize > 0; }
            set { FlatAppearance.BorderSize = value ? 1 : 0; }
        }
    }
}
