// Stands in for CSkin's CCWin.SkinControl.SkinCheckBox: a plain WinForms CheckBox that keeps the
// skin images the designer sets without drawing them.
using System.Drawing;
using System.Windows.Forms;
using CCWin.SkinClass;

namespace CCWin.SkinControl
{
    public class SkinCheckBox : CheckBox
    {
        public ControlState ControlState { get; set; }
        public Image NormlBack { get; set; }
        public Image MouseBack { get; set; }
        public Image DownBack { get; set; }
        public Image SelectedNormlBack { get; set; }
        public Image SelectedMouseBack { get; set; }
        public Image SelectedDownBack { get; set; }
    }
}
