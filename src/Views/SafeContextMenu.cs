/*
 * Subclasses ContextMenu without adding any members or behaviour of its own.
 */
using System.Windows.Controls;

namespace BrireNex.Views
{
    public class SafeContextMenu : ContextMenu
    {
    }
}
