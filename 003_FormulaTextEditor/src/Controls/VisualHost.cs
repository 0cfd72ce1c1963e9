/*
 * Canvas that reports the items in Visuals as its visual children, so WPF draws and hit-tests
 * them; Visuals must be assigned before the host is measured or AddVisual is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Controls;

namespace FormulaTextEditor.Controls
{
    internal class VisualHost : Canvas
    {
        public List<Visual> Visuals { get; set; }
        protected override int VisualChildrenCount
        {
            get
            {
                return Visuals.Count;
            }
        }

        protected override Visual GetVisualChild(int index)
        {
            if (index < 0 || index >= Visuals.Count)
            {
                throw new ArgumentOutOfRangeException();
            }
            return Visuals[index];
        }
        public void AddVisual(Visual visual)
        {
            // A visual already in the list is skipped, so adding it twice neither duplicates it
            // nor parents it again.
            if (!Visuals.Contains(visual))
            {
                Visuals.Add(visual);
                AddVisualChild(visual);
                AddLogicalChild(visual);
            }
        }
        public void RemoveVisual(Visual visual)
        {
            Visuals.Remove(visual);
            RemoveVisualChild(visual);
            RemoveLogicalChild(visual);
        }
    }
}
