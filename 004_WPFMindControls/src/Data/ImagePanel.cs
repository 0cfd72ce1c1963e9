/*
 * Builds an image information dialog entirely in code. It is a two-column grid of label and
 * read-only text box rows, each bound one-way to a property of the shared ImageInfoData instance
 * set as DataContext. A closing button follows them. Rows are appended in call order, and the
 * button takes one extra row after the last of them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using WPFMindControls.Data;

namespace WPFMindControls
{
    /// <summary>
    /// 图片信息对话框：显示 ImageInfoData 中的图片ID、显示尺寸和服务器地址（可选中复制）
    /// </summary>
    public class ImagePanel : Window
    {
        public ImagePanel()
        {
            Title = "图片信息";
            Width = 420;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Owner = Application.Current?.MainWindow;
            DataContext = ImageInfoData.ShareInstance();

            Grid grid = new Grid { Margin = new Thickness(12) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            AddRow(grid, "图片ID：", "ImageID");
            AddRow(grid, "显示尺寸：", "ImageSize");
            AddRow(grid, "服务器地址：", "ImageUrl");

            // Being both default and cancel, the button is triggered by Enter and by Escape, and
            // either way it closes the dialog.
            Button okButton = new Button { Content = "确定", Width = 80, IsDefault = true, IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
            okButton.Click += (sender, e) => Close();
            // The row index is read before its definition is added, so the button lands in the new
            // last row below the data rows.
            Grid.SetRow(okButton, grid.RowDefinitions.Count);
            Grid.SetColumnSpan(okButton, 2);
            grid.RowDefinitions.Add(new RowDefinition());
            grid.Children.Add(okButton);
            Content = grid;
        }

        private static void AddRow(Grid grid, string label, string property)
        {
            // The current row count is the index of the row about to be appended.
            int row = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition());
            TextBlock name = new TextBlock { Text = label, Margin = new Thickness(0, 4, 8, 4) };
            TextBox value = new TextBox { IsReadOnly = true, BorderThickness = new Thickness(0), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
            // The path is the bare property name, resolved against the window's DataContext;
            // one-way means nothing is written back.
            value.SetBinding(TextBox.TextProperty, new Binding(property) { Mode = BindingMode.OneWay });
            Grid.SetRow(name, row);
            Grid.SetRow(value, row);
            Grid.SetColumn(value, 1);
            grid.Children.Add(name);
            grid.Children.Add(value);
        }
    }
}
