/*
 * Shows the server manager's region servers in a combo box and keeps the selection in step with
 * the manager in both directions. The constructor copies the list and the current selection,
 * subscribes to ServerChanged, and makes itself the DataContext so the XAML binds items and
 * selectedItem. A user pick is sent to the manager by id. A change from the manager updates
 * selectedItem and raises PropertyChanged so the combo box follows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using BrireNex.Core.Types;

namespace BrireNex.Controls
{
    /// <summary>
    /// Interaction logic for ServerSelector.xaml
    /// </summary>
    public partial class ServerSelector : UserControl, INotifyPropertyChanged
    {
        public ServerSelector()
        {
            InitializeComponent();

            items = CommonStorage.serverManager.RegionServers;
            selectedItem = CommonStorage.serverManager.SelectedServer;

            CommonStorage.serverManager.ServerChanged += new EventHandler(serverManager_ServerChanged);

            this.DataContext = this;
        }

        bool supressOSC = false;
        private void serverManager_ServerChanged(object sender, EventArgs e)
        {
                this.supressOSC = true;
                this.selectedItem = CommonStorage.serverManager.SelectedServer;

                if (PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs("selectedItem"));
                this.supressOSC = false;
        }

        public List<RegionServerModel> items { get; set; }
        public RegionServerModel selectedItem { get; set; }


        private void lstServers_SelectionChanged_1(object sender, SelectionChangedEventArgs e)
        {
                // The combo box following a change from the manager is not a user pick.
                if (this.supressOSC)
                    return;

                // Expects at least one added item and takes the first one as the chosen server.
                RegionServerModel model = (RegionServerModel)e.AddedItems[0];
                CommonStorage.serverManager.setSelectedServerById(model.Id);

                CommonStorage.serverManager.OnServerChanged();
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
