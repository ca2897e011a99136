/*
 * A tree view whose items expand when selected and collapse when unselected; double-clicks are
 * handled before the items see them. Both the tree and each item generate TreeViewItemEx
 * containers, so this behaviour holds at every nesting level.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrireNex.Controls
{
    public class TreeViewEx : TreeView
    {
        protected override void OnPreviewMouseDoubleClick(MouseButtonEventArgs e)
        {
            // Marking the preview as handled keeps the double-click from reaching the items and
            // toggling their expansion.
            e.Handled = true;
        }

        protected override System.Windows.DependencyObject GetContainerForItemOverride()
        {
            return new TreeViewItemEx();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return (item is TreeViewItemEx);
        }
    }

    public class TreeViewItemEx : TreeViewItem
    {
        protected override System.Windows.DependencyObject GetContainerForItemOverride()
        {
            return new TreeViewItemEx();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return (item is TreeViewItemEx);
        }

        protected override void OnSelected(RoutedEventArgs e)
        {
            this.IsExpanded = true;
            base.OnSelected(e);
        }

        protected override void OnUnselected(RoutedEventArgs e)
        {
            this.IsExpanded = false;
            base.OnUnselected(e);
        }
    }
}
