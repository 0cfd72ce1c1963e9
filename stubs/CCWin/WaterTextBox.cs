// Stands in for CSkin's inner text box of SkinTextBox: a WinForms TextBox that draws its watermark
// text while it is empty and has no focus, and keeps a password box masked.
using System.Drawing;
using System.Windows.Forms;

namespace CCWin.SkinControl
{
    public class WaterTextBox : TextBox
    {
        private string _waterText = "";

        public Color WaterColor { get; set; } = Color.DarkGray;

        public string WaterText
        {
            get { return _waterText; }
            set { _waterText = value; Invalidate(); }
        }

        /// <summary>
        /// Mono's TextBox drops the system password character when it goes multiline and doesn't
        /// restore it when it goes single-line again: a password box is masked again then.
        /// </summary>
        public override bool Multiline
        {
            get { return base.Multiline; }
            set
            {
                if (value == base.Multiline)
                    return;
                base.Multiline = value;
                if (!value && UseSystemPasswordChar)
                {
                    UseSystemPasswordChar = false;
                    UseSystemPasswordChar = true;
                }
            }
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg == 0xF && Text.Length == 0 && !Focused && !string.IsNullOrEmpty(_waterText))
            {
                using (Graphics g = CreateGraphics())
                {
                    TextRenderer.DrawText(g, _waterText, Font, ClientRectangle, WaterColor, TextFormatFlags.Left | TextFormatFlags.NoPadding);
                }
            }
        }

        protected override void OnTextChanged(System.EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
        }

        protected override void OnGotFocus(System.EventArgs e)
        {
            base.OnGotFocus(e);
            Invalidate();
        }

        protected override void OnLostFocus(System.EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }
    }
}
