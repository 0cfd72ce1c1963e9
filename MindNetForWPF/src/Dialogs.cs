/*
 * The plain windows of the program: a window with one text field (and, when a list is given, the
 * items that match the typed text), and a window that hosts a WinForms control.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;

namespace MindNetForWPF
{
    public static class Dialogs
    {
        /// <summary>
        /// 输入一段文字；list不为空时列出与文字相符的项（以display属性显示），可选其中一项
        /// </summary>
        /// <returns>False when the window is cancelled.</returns>
        public static bool Ask(string title, ref string text, Func<string, IEnumerable> list, out object choice, string display = null)
        {
            var box = new TextBox { Text = text, Margin = new Thickness(8) };
            // The list box is always created so that SelectedItem can be read below; with no list
            // it stays collapsed and choice comes back null.
            var items = new ListBox { Height = 160, Margin = new Thickness(8, 0, 8, 0), Visibility = list == null ? Visibility.Collapsed : Visibility.Visible, DisplayMemberPath = display };
            var ok = new Button { Content = "确定", IsDefault = true, Width = 80, Margin = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Right };
            var panel = new StackPanel();
            panel.Children.Add(box);
            panel.Children.Add(items);
            panel.Children.Add(ok);
            var window = new Window { Title = title, Content = panel, Width = 420, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Application.Current.MainWindow };
            if (list != null)
            {
                box.TextChanged += (s, e) => items.ItemsSource = list(box.Text);
                // Fills the list once for the starting text, because the TextChanged handler is
                // added after Text was set and runs only on later edits.
                items.ItemsSource = list(box.Text);
                // A double click accepts the window with whatever item is selected at that moment.
                items.MouseDoubleClick += (s, e) => window.DialogResult = true;
            }
            // Setting DialogResult on a window shown by ShowDialog closes it.
            ok.Click += (s, e) => window.DialogResult = true;
            window.Loaded += (s, e) => box.Focus();
            // Closing the window any other way leaves DialogResult unset or false, and that counts
            // as cancelled.
            bool done = window.ShowDialog() == true;
            // text and choice are written back even when the window is cancelled, so only the
            // return value tells the two cases apart.
            text = box.Text;
            choice = items.SelectedItem;
            return done;
        }

        public static bool Ask(string title, ref string text)
        {
            object choice;
            // The list-free form: choice is always discarded and only the typed text is returned.
            return Ask(title, ref text, null, out choice);
        }

        /// <summary>
        /// 承载WinForms控件的窗口
        /// </summary>
        public static Window Host(string title, System.Windows.Forms.Control control, double width, double height)
        {
            // The window is returned unshown, so the caller picks Show or ShowDialog; it is
            // centred on the main window it belongs to.
            return new Window { Title = title, Content = new WindowsFormsHost { Child = control }, Width = width, Height = height, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Application.Current.MainWindow };
        }
    }
}
