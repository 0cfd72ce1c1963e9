/*
 * A checkable list of cloud items (ListItemCtrl rows in a CenterPanel) with select all, select
 * none and the owner's buttons, each of which gets the TargetIds of the checked rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using MindNetCommon.FormAndCtrls;

namespace MindNetForWPF
{
    public class CloudListForm : UserControl
    {
        private readonly CenterPanel listPanel = new CenterPanel { Dock = DockStyle.Fill, AutoScroll = true };
        private readonly FlowLayoutPanel buttonPanel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36 };
        private readonly List<ListItemCtrl> rows = new List<ListItemCtrl>();

        /// <param name="items">The name and identifier of each row.</param>
        public CloudListForm(IEnumerable<Tuple<string, string>> items)
        {
            foreach (var item in items)
            {
                var row = new ListItemCtrl(item.Item1, rows.Count, item.Item2);
                row.Top = rows.Count * row.Height;
                row.Width = 380;
                rows.Add(row);
                listPanel.Controls.Add(row);
            }
            AddButton("全选", ids => rows.ForEach(r => r.Check()));
            AddButton("全不选", ids => rows.ForEach(r => r.UnCheck()));
            Controls.Add(listPanel);
            Controls.Add(buttonPanel);
        }

        public void AddButton(string text, Action<List<string>> click)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += (s, e) => click(rows.Where(r => r.IsChecked).Select(r => r.TargetId).ToList());
            buttonPanel.Controls.Add(button);
        }
    }
}
