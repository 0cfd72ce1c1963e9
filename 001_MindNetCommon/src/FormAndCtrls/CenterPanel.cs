/*
 * A Panel whose ScrollToControl override keeps the current scroll position when a child gets
 * focus, instead of scrolling that child into view. Painting and disposal behave as for a plain
 * Panel.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MindNetCommon.FormAndCtrls
{
    public class CenterPanel : Panel
    {
        public CenterPanel()          
        {
            InitializeComponent();
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            base.OnPaint(pe);
        }

        /// <summary>
        /// Returning the current display location tells the base Panel to scroll nowhere, so
        /// focusing a partly hidden child does not make the panel jump.
        /// </summary>
        protected override Point ScrollToControl(Control activeControl)
        {
            return this.DisplayRectangle.Location;
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
        #endregion
    }

    
}
