/*
 * The view of SpecifyPortDialogViewModel, which whoever opens the window sets as its DataContext:
 * a port box with a warning while the port is invalid, OK (ConfirmPort) and "Disable profile"
 * (DisableProfile). The opener handles the model's PortConfirmed and ProfileDisabled and closes
 * the window.
 */
namespace BrireNex.Views
{
    public partial class SpecifyPortDialog
    {
        public SpecifyPortDialog()
        {
            InitializeComponent();
        }
    }
}
