/*
 * One row of a checkable list, showing a title, an icon and a checkbox; a click on the row, its
 * label or its icon toggles the checkbox. The row keeps an index used for alternating background
 * colors and a target id supplied by its owner. IsChecked, Check and UnCheck expose the checkbox
 * state.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MindNetCommon.FormAndCtrls
{
    public partial class ListItemCtrl : UserControl
    {
        public ListItemCtrl(string name,int index,string mapId)
        {
            InitializeComponent();
            this.SetTitle(name);
            _index = index;
            this._targetId = mapId;
            // The index is assigned before this call because the color depends on it.
            this.SetBackgroundColor();
        }

        int _index;

        /// <summary>
        /// 当前的控件的下标
        /// </summary>
        public int Id
        {
            get { return _index; }
            // Changing Id does not recolor the row; SetBackgroundColor has to be called
            // afterwards.
            set { _index = value; }
        }

        //当前对应的 云项目的ID
        string _targetId;

        /// <summary>
        /// 当前对应的 云项目的ID
        /// </summary>
        public string TargetId
        {
            get { return _targetId; }
            set { _targetId = value; }
        }

        /// <summary>
        /// 为Label设置控件名
        /// </summary>
        public void SetTitle(string name)
        {
            label1.Text = name;
        }

        private Color DefOddIdColor = Color.FromArgb(252, 252, 252);   //基数行的颜色
        private Color DefEvenIdColor = Color.FromArgb(245, 246, 247);  //偶数行的颜色

        /// <summary>
        /// 根据奇数和偶数来设置不同的颜色
        /// </summary>
        public void SetBackgroundColor()
        {
            // Even indexes get the darker shade and odd ones the lighter, so index 0 is darker. A
            // negative odd index gives -1 here, matching neither branch, so the row keeps the
            // designer's background color.
            if (_index % 2 == 0)
            {
                this.BackColor = DefEvenIdColor;
            }
            else if (_index % 2 == 1)
            {
                this.BackColor = DefOddIdColor;
            }
        }

        /// <summary>
        /// 将对应的CookBox设置为选中状态
        /// </summary>
        public void Check()
        {
            this.skinCheckBox1.Checked = true;
        }

        /// <summary>
        /// 将对应的CookBox设置为未选中状态
        /// </summary>
        public void UnCheck()
        {
            this.skinCheckBox1.Checked = false;
        }

        /// <summary>
        /// 对应的CookBox是否是选中状态
        /// </summary>
        public bool IsChecked
        {
            get { return this.skinCheckBox1.Checked; }
        }

        private void label1_MouseClick(object sender, MouseEventArgs e)
        {
            // All three click handlers flip the checkbox the same way, so the whole row acts as
            // one toggle.
            this.skinCheckBox1.Checked = !this.skinCheckBox1.Checked;
        }

        private void CloudProjectCtrl_MouseClick(object sender, MouseEventArgs e)
        {
            this.skinCheckBox1.Checked = !this.skinCheckBox1.Checked;
        }

        private void pictureBox1_MouseClick(object sender, MouseEventArgs e)
        {
            this.skinCheckBox1.Checked = !this.skinCheckBox1.Checked;
        }
    }
}
