// Stands in for CSkin's CCWin.SkinControl.SkinTextBox: a white container whose inner SkinTxt
// (a watermark TextBox) fills it inside its padding; the text-box members forward to SkinTxt and
// the skin images and mouse states are kept without being drawn.
using System.Drawing;
using System.Windows.Forms;
using CCWin.SkinClass;

namespace CCWin.SkinControl
{
    public class SkinTextBox : UserControl
    {
        public SkinTextBox()
        {
            BackColor = Color.White;
            SkinTxt.Dock = DockStyle.Fill;
            Controls.Add(SkinTxt);
        }

        public WaterTextBox SkinTxt { get; } = new WaterTextBox();

        public ControlState MouseState { get; set; }
        public ControlState IconMouseState { get; set; }
        public Image Icon { get; set; }
        public bool IconIsButton { get; set; }
        public Image NormlBack { get; set; }
        public Image MouseBack { get; set; }
        public Image DownBack { get; set; }

        public override string Text
        {
            get { return SkinTxt.Text; }
            set { SkinTxt.Text = value; }
        }

        public char IsPasswordChat
        {
            get { return SkinTxt.PasswordChar; }
            set { SkinTxt.PasswordChar = value; }
        }

        public bool IsSystemPasswordChar
        {
            get { return SkinTxt.UseSystemPasswordChar; }
            set { SkinTxt.UseSystemPasswordChar = value; }
        }

        public string[] Lines
        {
            get { return SkinTxt.Lines; }
            set { SkinTxt.Lines = value; }
        }

        public int MaxLength
        {
            get { return SkinTxt.MaxLength; }
            set { SkinTxt.MaxLength = value; }
        }

        public bool Multiline
        {
            get { return SkinTxt.Multiline; }
            set { SkinTxt.Multiline = value; }
        }

        public bool ReadOnly
        {
            get { return SkinTxt.ReadOnly; }
            set { SkinTxt.ReadOnly = value; }
        }

        public ScrollBars ScrollBars
        {
            get { return SkinTxt.ScrollBars; }
            set { SkinTxt.ScrollBars = value; }
        }

        public HorizontalAlignment TextAlign
        {
            get { return SkinTxt.TextAlign; }
            set { SkinTxt.TextAlign = value; }
        }

        public bool WordWrap
        {
            get { return SkinTxt.WordWrap; }
            set { SkinTxt.WordWrap = value; }
        }

        public Color WaterColor
        {
            get { return SkinTxt.WaterColor; }
            set { SkinTxt.WaterColor = value; }
        }

        public string WaterText
        {
            get { return SkinTxt.WaterText; }
            set { SkinTxt.WaterText = value; }
        }
    }
}
