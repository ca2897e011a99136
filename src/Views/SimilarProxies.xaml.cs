/*
 * Lists the proxies of the tree in the same place (region) as the profile's proxy; choosing one
 * obtains it into that profile. IsMouseEntered follows the pointer, so the card does not close the
 * window while the pointer is on it.
 */
using System.Linq;
using System.Windows;
using BrireNex.Models;

namespace BrireNex.Views
{
    public partial class SimilarProxies
    {
        private readonly ProfileUiBundle bundle;

        public SimilarProxies(ProfileUiBundle bundle)
        {
            InitializeComponent();
            this.bundle = bundle;
            ProxyRecordBase current = bundle.Profile.ProxyRecord;
            if (current.HostRegion != null)
            {
                lstProxies.ItemsSource = current.HostRegion.Items.Where(r => r != current && r.IPAddress != current.IPAddress).ToList();
            }
        }

        public bool IsMouseEntered
        {
            get;
            private set;
        }

        private void Window_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            IsMouseEntered = true;
        }

        private void Window_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            IsMouseEntered = false;
        }

        private void Obtain_Click(object sender, RoutedEventArgs e)
        {
            ProxyRecordBase chosen = lstProxies.SelectedItem as ProxyRecordBase;
            if (chosen == null) return;
            bundle.ParentModel.doUiObtainCore(bundle, chosen, false);
            Close();
        }
    }
}
