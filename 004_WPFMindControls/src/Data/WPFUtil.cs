/*
 * Small WPF helper that builds menu items.
 */
namespace WPFMindControls.Data
{
    using System.Windows;
    using System.Windows.Controls;

    public class WPFUtil
    {
        public static MenuItem CreateMenuItem(string name, RoutedEventHandler e)
        {
            MenuItem item = new MenuItem();
            item.Header = name;
            // A null handler leaves the item with no Click subscriber.
            if (e != null)
            {
                item.Click += e;
            }
            return item;
        }
    }
}
