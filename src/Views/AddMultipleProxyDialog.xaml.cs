/*
 * A text box for pasting many proxies at once. ProxiesRaw holds the pasted text once OK closes the
 * window and stays empty when it closes any other way; the opener reads it in its Closing handler.
 */
using System.Windows;

namespace BrireNex.Views
{
    public partial class AddMultipleProxyDialog
    {
        public AddMultipleProxyDialog()
        {
            InitializeComponent();
            ProxiesRaw = string.Empty;
        }

        /// <summary>
        /// The text box's text when OK closed the window, empty otherwise.
        /// </summary>
        public string ProxiesRaw
        {
            get;
            private set;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            ProxiesRaw = txtProxies.Text;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
