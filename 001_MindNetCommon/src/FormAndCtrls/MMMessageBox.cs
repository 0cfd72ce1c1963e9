/*
 * Shows a program prompt as a plain Windows Forms message box with only the text and default
 * buttons.
 */
using System.Windows.Forms;

namespace MindNetCommon.FormAndCtrls
{
    /// <summary>
    /// 程序的提示框
    /// </summary>
    public class MMMessageBox
    {
        public static void Show(string text)
        {
            MessageBox.Show(text);
        }
    }
}
