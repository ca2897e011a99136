using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SystemIO = System.IO;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Reflection;
using DataGridLength = System.Windows.Controls.DataGridLength;

using BrireNex.Models;
using BrireNex.Controls;
using BrireNex.ViewModels;
using BrireNex.Commands;
using BrireNex.SSCCore.Types;
using System.Diagnostics;
namespace BrireNex.Views
{
    /// <summary>
    /// Interaction logic for MainView.xaml
    /// </summary>
    public partial class MainView : Window
    {
        private WindowState prevState;

        private DelegateCommand leecherDisplaySelectAll;
        private DelegateCommand leecherDisplayDeselectAll;
        private DelegateCommand ownDisplaySelectAll;
        private DelegateCommand ownDisplayDeselectAll;

        public MainView()
        {
            InitializeComponent();
            // Only the first three characters of the version are shown, so "1.4.2" becomes "1.4".
            // The version string must be at least three characters long, or Substring throws.
            this.Title = "TalriLix v.{0}  (https://talrilix.example)".FormatFor(CommonStorage.GetAppVersion().Substring(0,3));
            this.OwnDisplay.Loaded += new RoutedEventHandler (this.OwnDisplay_Loaded);
            this.Closing += new System.ComponentModel.CancelEventHandler(MainView_Closing);
            // When a page finishes navigating, the browser is switched to silent mode so script
            // errors do not pop up dialogs. This re-applies after every navigation, not only the
            // first.
            this.webBrowser.Navigated += (sender, args) => HideScriptErrors((WebBrowser)sender, true);


            // Ctrl+A and Ctrl+D are registered for both the own-proxy grid and the leecher grid.
            // Each command's CanExecute checks only its own view model's shortcut flag, and that
            // flag decides whether the gesture does anything for that grid.
            KeyBinding selectOwnProxyBinding = new KeyBinding();
            selectOwnProxyBinding.Command = OwnDisplaySelectAll;
            selectOwnProxyBinding.Gesture = new KeyGesture (System.Windows.Input.Key.A,ModifierKeys.Control);
            this.InputBindings.Add (selectOwnProxyBinding);

            KeyBinding deselectOwnProxyBinding = new KeyBinding();
            deselectOwnProxyBinding.Command = OwnDisplayDeselectAll;
            deselectOwnProxyBinding.Gesture = new KeyGesture (System.Windows.Input.Key.D,ModifierKeys.Control);
            this.InputBindings.Add (deselectOwnProxyBinding);


            KeyBinding selectLeecherDisplayBinding = new KeyBinding();
            selectLeecherDisplayBinding.Command = LeecherDisplaySelectAll;
            selectLeecherDisplayBinding.Gesture = new KeyGesture (System.Windows.Input.Key.A,ModifierKeys.Control);
            this.InputBindings.Add (selectLeecherDisplayBinding);

            KeyBinding deselectLeecherBinding = new KeyBinding();
            deselectLeecherBinding.Gesture = new KeyGesture (System.Windows.Input.Key.D,ModifierKeys.Control);
            deselectLeecherBinding.Command = LeecherDisplayDeselectAll;
            this.InputBindings.Add (deselectLeecherBinding);

            ContentRendered += MainView_ContentRendered;
            StateChanged += MainView_StateChanged;
            AccountDataProvider.DefaultInstance().CredentialsData.LoginCompleted += (s, url) =>
                Dispatcher.BeginInvoke(new Action(() => UpdateURLBrowser(url)));

        }


        /// <summary>
        /// Returning null gives the window no UI Automation peer, so automation clients see no
        /// element tree for it.
        /// </summary>
        protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
        {
            return null;
        }

        public void HideScriptErrors(WebBrowser wb, bool Hide)
        {
            // The WebBrowser control keeps its COM browser in a private field, so it is reached
            // through reflection. If the field or its value is absent, the method returns without
            // changing anything.
            FieldInfo fiComWebBrowser = typeof(WebBrowser).GetField("_axIWebBrowser2", BindingFlags.Instance | BindingFlags.NonPublic);
            if (fiComWebBrowser == null) return;
            object objComWebBrowser = fiComWebBrowser.GetValue(wb);
            if (objComWebBrowser == null) return;
            objComWebBrowser.GetType().InvokeMember("Silent", BindingFlags.SetProperty, null, objComWebBrowser, new object[] { Hide });
        }


        public WindowState PrevState
        {
            get
            {
                return this.prevState;
            }
        }


        /// <summary>
        /// A minimized window is removed from the taskbar. prevState only records non-minimized
        /// states, so PrevState tells a restore whether to go back to Normal or Maximized.
        /// </summary>
        private void MainView_StateChanged(object sender, EventArgs e)
        {
            if (this.WindowState == WindowState.Minimized)
            {
                this.ShowInTaskbar = false;
            }
            else
            {
                prevState = this.WindowState;
                this.ShowInTaskbar = true;
            }
        }

        /// <summary>
        /// Runs once: the handler detaches itself after the first render. Auto-login runs after the
        /// boot settings are applied, so the layout radio buttons are already set.
        /// </summary>
        private void MainView_ContentRendered(object sender, EventArgs e)
        {
            ApplySettingsAtBoot();
            if (((MainViewModel)DataContext).IsAutoLoginEnabled)
            {
                ((MainViewModel)DataContext).ToggleAccountLoginVisibility.Execute(null);
                ((MainViewModel)DataContext).UiLogin.Execute(null);
            }
            this.ContentRendered -= MainView_ContentRendered;
            // The settings listener is attached only after the radio handlers exist. Attaching it
            // earlier would let a settings change run before ApplySettingsAtBoot.
            Properties.Settings.Default.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(Default_PropertyChanged);

        }

        private void Default_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "isFullBarNeeded")
            {
                // The Checked handlers are detached while IsChecked is set from code, so syncing
                // with the setting does not call SwapPanels a second time. They are attached again
                // afterwards.
                this.rbCompactNeeded.Checked -= new RoutedEventHandler(rbCompactNeeded_Checked);
                this.rbFullFeaturedNeeded.Checked -= new RoutedEventHandler(rbFullFeaturedNeeded_Checked);
                if (Properties.Settings.Default.isFullBarNeeded)
                {
                    this.rbFullFeaturedNeeded.IsChecked = true;
                }
                else
                {
                    this.rbCompactNeeded.IsChecked = true;
                }
                this.rbCompactNeeded.Checked += new RoutedEventHandler(rbCompactNeeded_Checked);
                this.rbFullFeaturedNeeded.Checked += new RoutedEventHandler(rbFullFeaturedNeeded_Checked);
            }
        }

        /// <summary>
        /// The radio button is set before its Checked handlers are attached, so restoring the saved
        /// layout at start-up does not call SwapPanels.
        /// </summary>
        private void ApplySettingsAtBoot()
        {
            if (Properties.Settings.Default.isFullBarNeeded)
            {
                this.rbFullFeaturedNeeded.IsChecked = true;
            }
            else
            {
                this.rbCompactNeeded.IsChecked = true;
            }
            this.rbCompactNeeded.Checked += new RoutedEventHandler(rbCompactNeeded_Checked);
            this.rbFullFeaturedNeeded.Checked += new RoutedEventHandler(rbFullFeaturedNeeded_Checked);

            // The custom country checklist is visible only when TypeLoadCountries is 1, the custom
            // mode.
            this.customCheckList.Visibility = Properties.Settings.Default.TypeLoadCountries == 1 ? Visibility.Visible : Visibility.Collapsed;

        }

        private void UpdateURLBrowser(string url)
        {
            webBrowser.Source = new Uri(url);
            StartInfo.Visibility = Visibility.Visible;
        }

        private void btnCloseStartInfo_Click(object sender, RoutedEventArgs e)
        {
            StartInfo.Visibility = Visibility.Collapsed;
        }

        private void btnShowPane_Click(object sender, RoutedEventArgs e)
        {
            LeftPane.Visibility = LeftPane.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        private void ProfileCard_MouseEnter(object sender, MouseEventArgs e)
        {
            ((ProfileUiBundle)((FrameworkElement)sender).DataContext).ShowInfo();
        }

        private void ProfileCard_MouseLeave(object sender, MouseEventArgs e)
        {
            ((ProfileUiBundle)((FrameworkElement)sender).DataContext).CloseInfo();
        }
        
        private void MainView_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The cast truncates the size, so a height of 612.8 is saved as 612.
            Properties.Settings.Default.MainWindowHeight = (int)this.Height;
            Properties.Settings.Default.MainWindowWidth = (int)this.Width;
            // Only Width.Value is stored, not the unit type. These keys must match the ones read
            // back in OwnDisplay_Loaded.
            Properties.Settings.Default.OpColumnWidthIP = ODCH_ip.Width.Value;
            Properties.Settings.Default.OpColumnWidthHosthame = ODCH_hostname.Width.Value;
            Properties.Settings.Default.OpColumnWidthPort = ODCH_Port.Width.Value;
            Properties.Settings.Default.OpColumnWidthPing = ODCH_Ping.Width.Value;
            Properties.Settings.Default.OpColumnWidthType = ODCH_Type.Width.Value;
            Properties.Settings.Default.OpColumnWidthCountry = ODCH_Country.Width.Value;
            Properties.Settings.Default.OpColumnWidthRegion = ODCH_Region.Width.Value;
            Properties.Settings.Default.OpColumnWidthCity = ODCH_City.Width.Value;
            Properties.Settings.Default.OpColumnWidthAddetAt = ODCH_AddedAt.Width.Value;
            Properties.Settings.Default.OpColumnWidthLastChecked = ODCH_LastCheckedAt.Width.Value;
            Properties.Settings.Default.OpColumnWidthStatus = ODCH_Status.Width.Value;
            Properties.Settings.Default.OpColumnWidthBlack = ODCH_Black.Width.Value;

            Properties.Settings.Default.SdColumnWidthInformation = SDHC_Information.Width.Value;
            Properties.Settings.Default.SdColumnWidthDownload = SDHC_Download.Width.Value;
            Properties.Settings.Default.SdColumnWidthUpload = SDHC_Upload.Width.Value;
            Properties.Settings.Default.SdColumnWidthDownloaded = SDHC_Downloaded.Width.Value;
            Properties.Settings.Default.SdColumnWidthUploaded = SDHC_Uploaded.Width.Value;

            Properties.Settings.Default.PlColumnWidthUrl = this.PLCH_Url.Width.Value;
            Properties.Settings.Default.PlColumnWidthType = this.PLCH_Type.Width.Value;
            Properties.Settings.Default.PlColumnWidthLastCheck = this.PLCH_LastCheck.Width.Value;
            Properties.Settings.Default.PlColumnWidthLastCount = this.PLCH_LastCount.Width.Value;

            // Country mode is stored as 0 for default, 1 for custom and 2 for all countries. If no
            // radio button is checked, it falls back to 0.
            if (this.radioDefault.IsChecked == true)
            {
                Properties.Settings.Default.TypeLoadCountries = 0;
            }
            else
            {
                if (this.radioCustom.IsChecked == true)
                {
                    Properties.Settings.Default.TypeLoadCountries = 1;
                }
                else
                {
                    if (this.radioAllCountries.IsChecked == true) Properties.Settings.Default.TypeLoadCountries = 2;
                    else Properties.Settings.Default.TypeLoadCountries = 0;
                }
            }

            ((MainViewModel)DataContext).SaveCredentials();
        }


        /// <summary>
        /// Widths for the own-proxy, statistics and leecher grids are all restored here, when the
        /// own-proxy grid loads. Each saved number becomes a DataGridLength.
        /// </summary>
        private void OwnDisplay_Loaded(object sender, RoutedEventArgs e)
        {
            ODCH_ip.Width = (DataGridLength)Properties.Settings.Default.OpColumnWidthIP;
            ODCH_hostname.Width = (DataGridLength)Properties.Settings.Default.OpColumnWidthHosthame;
            ODCH_Port.Width = (DataGridLength)Properties.Settings.Default.OpColumnWidthPort;
            ODCH_Ping.Width = (DataGridLength)Properties.Settings.Default.OpColumnWidthPing;
            ODCH_Type.Width = (DataGridLength)Properties.Settings.Default.OpColumnWidthType;
            ODCH_Country.Width = (DataGridLength)Properties.Settings.Default.OpColumnWidthCountry;
            ODCH_Region.Width = (DataGridLength)Properties.Settings.Default.OpColumnWidthRegion;
            ODCH_City.Width = (DataGridLength)Properties.Settings.Default.OpColumnWidthCity;
            ODCH_AddedAt.Width = (DataGridLength)Properties.Settings.Default.OpColumnWidthAddetAt;
            ODCH_LastCheckedAt.Width = (DataGridLength)Properties.Settings.Default.OpColumnWidthLastChecked;
            ODCH_Status.Width = (DataGridLength)Properties.Settings.Default.OpColumnWidthStatus;
            ODCH_Black.Width = (DataGridLength)Properties.Settings.Default.OpColumnWidthBlack;

            SDHC_Information.Width = (DataGridLength)Properties.Settings.Default.SdColumnWidthInformation;
            SDHC_Download.Width = (DataGridLength)Properties.Settings.Default.SdColumnWidthDownload;
            SDHC_Upload.Width = (DataGridLength)Properties.Settings.Default.SdColumnWidthUpload;
            SDHC_Downloaded.Width = (DataGridLength)Properties.Settings.Default.SdColumnWidthDownloaded;
            SDHC_Uploaded.Width = (DataGridLength)Properties.Settings.Default.SdColumnWidthUploaded;

            PLCH_Url.Width = (DataGridLength)Properties.Settings.Default.PlColumnWidthUrl;
            PLCH_Type.Width = (DataGridLength)Properties.Settings.Default.PlColumnWidthType;
            PLCH_LastCheck.Width = (DataGridLength)Properties.Settings.Default.PlColumnWidthLastCheck;
            PLCH_LastCount.Width = (DataGridLength)Properties.Settings.Default.PlColumnWidthLastCount;
        }
        /* TreeView stuff */

        private void ProxyTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            ((MainViewModel)DataContext).ProxyTreeSelectedItem = (AbstractProxyLocation)e.NewValue;
        }

        /* END TreeView stuff */

        #region DataGrid multiselection
        // For proxyleecher overview
        private void ProxyLeecherGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Mirrors the grid's selection into the view model's SelectedItems. The Contains
            // checks keep the list free of duplicates. Items that are not LeecherItem make the
            // cast throw, and they are skipped.
            var proxyLeecher = (ProxyLeecherViewModel)((System.Windows.Controls.DataGrid)sender).DataContext;
            foreach (object removedItem in e.RemovedItems)
            {
                try { if (proxyLeecher.SelectedItems.Contains((LeecherItem)removedItem)) { proxyLeecher.SelectedItems.Remove((LeecherItem)removedItem); } }
                catch { }
            }
            foreach (object addedItem in e.AddedItems)
            {
                try { if (!proxyLeecher.SelectedItems.Contains((LeecherItem)addedItem)) { proxyLeecher.SelectedItems.Add((LeecherItem)addedItem); } }
                catch { }     
            }
        }

        // For ownproxie overview
        private void OwnDisplay_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var ownProxies = (OwnProxyViewModel)((System.Windows.Controls.DataGrid)sender).DataContext;
            foreach (object removedItem in e.RemovedItems)
            {
                // If the item is not in Items, IndexOf returns -1 and the indexer throws. That
                // exception is swallowed, so the item is simply skipped.
                try { ownProxies.Items[ownProxies.Items.IndexOf((ProxyBundle)removedItem)].IsSelected = false; }
                catch { }
            }
            foreach (object addedItem in e.AddedItems)
            {
                try { ownProxies.Items[ownProxies.Items.IndexOf((ProxyBundle)addedItem)].IsSelected = true; }
                catch { }
            }
            // The view model is notified once, after all removals and additions in this event have
            // been applied.
            ownProxies.selectedItemsChanged();

        }
        

        /// <summary>
        /// Global selectall command
        /// </summary>
        public ICommand LeecherDisplaySelectAll
        {
            get
            {
                if (this.leecherDisplaySelectAll == null)
                {
                    this.leecherDisplaySelectAll = new DelegateCommand(() => this.SelectAllLeecherEntries_Click(null, null), () => this.IsLeecherDisplayOperable());
                }
                return this.leecherDisplaySelectAll;
            }
        }
        
        /// <summary>
        /// Global deselectall command
        /// </summary>
        public ICommand LeecherDisplayDeselectAll
        {
            get
            {
                if (this.leecherDisplayDeselectAll == null)
                {
                    this.leecherDisplayDeselectAll = new DelegateCommand(() => this.DeselectAllLeecherEntries_Click(null, null), () => this.IsLeecherDisplayOperable());
                }
                return this.leecherDisplayDeselectAll;
            }
        }

        private bool IsLeecherDisplayOperable ()
        {
            return ((ProxyLeecherViewModel)this.ProxyLeecherGrid.DataContext).IsLocalShortcutsEnabled;
        }
       

        /// <summary>
        /// Global selectall command
        /// </summary>
        public ICommand OwnDisplaySelectAll
        {
            get
            {
                if (this.ownDisplaySelectAll == null)
                {
                    this.ownDisplaySelectAll = new DelegateCommand(() => this.SelectAllOwnProxies_Click(null, null), () => this.IsOwnDisplayOperable());
                }
                return this.ownDisplaySelectAll;
            }
        }

        /// <summary>
        /// Global deselectall command
        /// </summary>
        public ICommand OwnDisplayDeselectAll
        {
            get
            {
                if (this.ownDisplayDeselectAll == null)
                {
                    this.ownDisplayDeselectAll = new DelegateCommand(() => this.DeselectAllOwnProxies_Click(null, null), () => this.IsOwnDisplayOperable());
                }
                return this.ownDisplayDeselectAll;
            }
        }

        private bool IsOwnDisplayOperable ()
        {
            return ((MainViewModel)this.DataContext).OwnProxiesModel.IsOwnProxyLocalShortcutsEnabled;
        }
       

        #region Button commands
        /// <summary>
        /// These handlers are also invoked by the keyboard commands with a null sender and args.
        /// That is why they re-check the shortcut flag themselves.
        /// </summary>
        private void SelectAllOwnProxies_Click(object sender, RoutedEventArgs e)
        {
            if (((MainViewModel)DataContext).OwnProxiesModel.IsOwnProxyLocalShortcutsEnabled)
            {
                this.OwnDisplay.SelectAll();
            }
        }

        private void DeselectAllOwnProxies_Click(object sender, RoutedEventArgs e)
        {
            if (((MainViewModel)DataContext).OwnProxiesModel.IsOwnProxyLocalShortcutsEnabled)
            {
                // Setting SelectedItem to null clears the whole selection.
                this.OwnDisplay.SelectedItem = null;
            }
        }

        private void SelectAllLeecherEntries_Click(object sender, RoutedEventArgs e)
        {
            if (((ProxyLeecherViewModel)this.ProxyLeecherGrid.DataContext).IsLocalShortcutsEnabled)
            {
                this.ProxyLeecherGrid.SelectAll();
            }
        }

        private void DeselectAllLeecherEntries_Click(object sender, RoutedEventArgs e)
        {
            if (((ProxyLeecherViewModel)this.ProxyLeecherGrid.DataContext).IsLocalShortcutsEnabled)
            {
                this.ProxyLeecherGrid.SelectedItem = null;
            }
        }
        #endregion

        #endregion multiselection
        private void OwnDisplay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.RightButton == MouseButtonState.Pressed)
            {
                sender.GetType().ToString().ToLog();
            }
        }

        private void rbFullFeaturedNeeded_Checked(object sender, RoutedEventArgs e)
        {
            ((MainViewModel)DataContext).SwapPanels();
        }

        private void rbCompactNeeded_Checked(object sender, RoutedEventArgs e)
        {
            ((MainViewModel)DataContext).SwapPanels();
        }

        private void incoming_port_box_TextChanged(object sender, TextChangedEventArgs e)
        {
            AlertDecision();
        }

        /// <summary>
        /// Shows the port error when the text is not an integer or lies outside 0 to 65535. An
        /// unparsable entry leaves port at 0. An out-of-range value such as 70000 stays as parsed
        /// and is still used in the comparison below.
        /// </summary>
        private void AlertDecision()
        {
            int port = 0;
            try
            {
                port = int.Parse(this.incoming_port_box.Text);
                this.incoming_port_error.Visibility = Visibility.Hidden;
                if (port < 0 || port > System.Net.IPEndPoint.MaxPort) { throw new ArgumentException(); }
            }
            catch
            {
                this.incoming_port_error.Visibility = Visibility.Visible;
            }
            
            // The restart alert appears in two cases: the allow box differs from its state when
            // the window was created, or incoming connections are allowed and the port differs
            // from the stored one.
            if (this.incoming_port_allow.IsChecked != initialIncomingConnectionState ||
               (Properties.Settings.Default.IsIncomingConnectionsAllowed && port != Properties.Settings.Default.IncomingConnectionPort))
            {
                this.incoming_port_alert.Visibility = Visibility.Visible;
            }
            else
            {
                this.incoming_port_alert.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Captured once, when the window is constructed. Later changes to the setting do not
        /// update this baseline.
        /// </summary>
        private bool initialIncomingConnectionState = Properties.Settings.Default.IsIncomingConnectionsAllowed;
        private void incoming_port_allow_Checked(object sender, RoutedEventArgs e)
        {
            AlertDecision();
        }

        private void MainView_Loaded(object sender, RoutedEventArgs e)
        {
            // A saved size is applied only if it is positive and above the window minimum. A value
            // of 0 means no size was ever saved.
            if (Properties.Settings.Default.MainWindowHeight > 0 &&
                Properties.Settings.Default.MainWindowHeight > MinHeight)
            {
                this.Height = Properties.Settings.Default.MainWindowHeight;
            }
            if (Properties.Settings.Default.MainWindowWidth > 0 &&
                Properties.Settings.Default.MainWindowWidth > MinWidth)
            {
                this.Width = Properties.Settings.Default.MainWindowWidth;
            }

        }

        private void ServerComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Expects one newly selected item in AddedItems.
            ComboBoxItem serverType = (ComboBoxItem)e.AddedItems[0];
            if (serverType.Content != null)
            {
                string Domain;
                switch (serverType.Content.ToString())
                {
                    // Each entry maps to a server domain through its displayed Content text.
                    // Renaming an item in the XAML breaks this mapping.
                    case "Main": Domain = "service.example";
                        break;
                    case "Mirror 1": Domain = "m1.service.example";
                        break;
                    case "Mirror 2": Domain = "m2.service.example";
                        break;
                    // Content that matches no entry leaves the current domain and data untouched.
                    default: return;
                }
                // The domain is switched before the refresh, so the refresh uses the new server.
                CommonStorage.ChangeServerDomain(Domain);
                ((MainViewModel)DataContext).RefreshAfterChangedDomain.Execute(null);
                // Debugger.Log writes only when a debugger is attached.
                System.Diagnostics.Debugger.Log(0, "", Domain);
            }
        }

        private void hyperlinkUrl_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://talrilix.example");
        }
    }
}
