/*
 * Derives from the layout Grid, not a data grid, and adds no members.
 */
using System.Windows.Controls;

namespace BrireNex.Views
{
    public class SafeDataGrid : Grid
    {
    }
}
