/*
 * Keeps the user's own proxy list, shown in a WPF list view, in step with the shared
 * OwnProxyStorage, and runs the commands that add, check, copy, remove and apply those proxies.
 * Storage events rebuild the observable items collection, and user edits to that collection are
 * written back to storage. Each direction detaches the other's handler while it works, so changes
 * do not echo back. A check runs on background threads as up to 30 parallel workflows. Each
 * workflow tests one proxy as SOCKS5, retries it as SOCKS4 on a failure other than a timeout,
 * parses the server answer into location data and then claims the next index. Counters and flags
 * raise property changes so the toolbar, progress figures and context menus follow the current
 * state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using BrireNex.Classes;
using BrireNex.Commands;
using BrireNex.Core.Classes;
using BrireNex.Core.Types;
using BrireNex.Models;
using BrireNex.SSCCore.Classes;

using DataFormats = System.Windows.DataFormats;
using Clipboard = System.Windows.Clipboard;
using Profile = BrireNex.Core.Types.Profile;
using ProxyBundle = BrireNex.Models.ProxyBundle;

namespace BrireNex.ViewModels
{
    /// <summary>
    /// View model for the own-proxy list: one instance holds the list, the state of the current
    /// check run and the commands bound to the toolbar and context menus.
    /// </summary>
    public class OwnProxyViewModel : ViewModelBase
    {
        /// <summary>
        /// Default storage instance that items is rebuilt from. The removal, clear and bulk-add
        /// commands edit this storage, not the list.
        /// </summary>
        OwnProxyStorage stg = OwnProxyStorage.DefaultInstance();
        /// <summary>
        /// Bundles shown in the list view. Each wraps one stored proxy together with its selection
        /// flag and the status saved before a check.
        /// </summary>
        ObservableCollection<ProxyBundle> items = new ObservableCollection<ProxyBundle>();

        #region Own Proxy

        /// <summary>
        /// Wires both directions of the sync: storage loads and updates rebuild the list, and list
        /// changes are written to storage. Profile storage updates only refresh the profile
        /// submenu.
        /// </summary>
        public OwnProxyViewModel()
        {
            isCheckRunning = false;
            stg.DataUpdated += new EventHandler(stg_DataUpdated);
            stg.DataLoaded += new EventHandler(stg_DataUpdated);
            items.CollectionChanged += new NotifyCollectionChangedEventHandler(items_CollectionChanged);
            ProfileStorage.DefaultInstance().DataUpdated += new EventHandler(OwnProxyViewModel_DataUpdated);
        }

        /// <summary>
        /// Selection lives in each bundle's IsSelected, and an ObservableCollection does not report
        /// property changes of its items. The view calls this after a selection change so the three
        /// selection-dependent properties are read again.
        /// </summary>
        public void selectedItemsChanged()
        {
            OnPropertyChanged("IsContextMenuEnabled");
            OnPropertyChanged("IsSetProxyToMenuEnabled");
            OnPropertyChanged("IsVisibleContextMenuOwnProxy");
        }

        /// <summary>
        /// ObtainMenuItems is rebuilt on every read, so raising its change is enough to show added,
        /// removed or renamed profiles.
        /// </summary>
        void OwnProxyViewModel_DataUpdated(object sender, EventArgs e)
        {
            OnPropertyChanged("ObtainMenuItems");
        }

        // all functions below are for store actions between core storage and gui listview
        void items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Move and Replace actions are ignored; only additions, removals and resets reach
            // storage. ProxiesTotal is raised whatever the action.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:

                    AddProxyToDataStorage(e);

                    break;
                case NotifyCollectionChangedAction.Remove:

                    RemoveProxyFromDataStorage(e);

                    break;
                case NotifyCollectionChangedAction.Reset:

                    MakeProxyReset(e);

                    break;
            }
            OnPropertyChanged("ProxiesTotal");
        }

        /// <summary>
        /// A Reset clears storage only when the list is empty afterwards, so a reset that leaves
        /// items in place keeps the stored proxies.
        /// </summary>
        void MakeProxyReset(NotifyCollectionChangedEventArgs e)
        {
            if (Items.Count == 0) {
                stg.Clear();
            }
        }

        /// <summary>
        /// The storage's DataUpdated handler is detached during removal, so a DataUpdated raised by
        /// the removal does not rebuild the list from inside the collection's own change
        /// notification. Several removed items go to storage in one range call and a single item
        /// through RemoveProxy. An event with no old items changes nothing.
        /// </summary>
        void RemoveProxyFromDataStorage(NotifyCollectionChangedEventArgs e)
        {
            // Removing a freshly created delegate works because delegates with the same target and
            // method compare equal.
            stg.DataUpdated -= new EventHandler(stg_DataUpdated);
            if (e.OldItems.Count > 1)
            {
                List<ProxyRecordOwn> proxies = new List<ProxyRecordOwn>(e.OldItems.Count);
                foreach (object o in e.OldItems)
                {
                    proxies.Add(((ProxyBundle)o).Proxy as ProxyRecordOwn);
                }

                stg.RemoveProxyRange(proxies);
            }
            else
                if (e.OldItems.Count == 1)
                {
                    stg.RemoveProxy(((ProxyBundle)e.OldItems[0]).Proxy as ProxyRecordOwn);
                }
            stg.DataUpdated += new EventHandler(stg_DataUpdated);
        }

        /// <summary>
        /// Each new bundle is stored one at a time, with the storage handler detached around each
        /// call for the same reason as in removal.
        /// </summary>
        void AddProxyToDataStorage(NotifyCollectionChangedEventArgs e)
        {
            foreach (object o in e.NewItems)
            {
                stg.DataUpdated -= new EventHandler(stg_DataUpdated);
                // An item created by the "New Item" command has no ProxyRecordOwn yet
                if (((ProxyBundle)o).Proxy == null) {
                    ((ProxyBundle)o).Proxy = new ProxyRecordOwn { AddingDate = DateTime.Now };
                }
                stg.AddProxy(((ProxyBundle)o).Proxy as ProxyRecordOwn);
                stg.DataUpdated += new EventHandler(stg_DataUpdated);
            }
        }

        /// <summary>
        /// Detaching items_CollectionChanged during the rebuild keeps the rebuild from writing back
        /// to storage. Without it, items.Clear() would raise Reset and clear the storage through
        /// MakeProxyReset, and each Add would store the proxy again.
        /// </summary>
        void stg_DataUpdated(object sender, EventArgs e)
        {
            items.CollectionChanged -= new NotifyCollectionChangedEventHandler(items_CollectionChanged);
            RebuildCache();
            items.CollectionChanged += new NotifyCollectionChangedEventHandler(items_CollectionChanged);
        }

        /// <summary>
        /// Replaces the whole list with fresh, unselected bundles, one per stored proxy in storage
        /// order, so any selection in the view is lost on each storage update. stg.Proxies is
        /// locked while it is enumerated.
        /// </summary>
        void RebuildCache()
        {
            items.Clear();
            lock (stg.Proxies)
            {
                foreach (ProxyRecordOwn p in stg.Proxies)
                {
                    // The fallback code is written into the stored record itself, not just into
                    // the bundle.
                    if (p.CountryCode == string.Empty)
                    {
                        // If Country not known, then fallback country's code is set
                        p.CountryCode = Countries.GetFallbackCode();
                    }
                    Items.Add(
                        new ProxyBundle
                        {
                            IsSelected = false,
                            Proxy = p,
                            previousStatus = p.Status
                        }
                    );
                }
            }
            // Raised here because the collection handler that normally raises it is detached
            // during a rebuild.
            OnPropertyChanged("ProxiesTotal");
        }

        #endregion

        /// <summary>
        /// Index of the next check_items entry to be claimed; once a run has started it changes
        /// only through Interlocked.
        /// </summary>
        int nNextCheckIndex = 0;
        /// <summary>
        /// Number of workflows still alive in the current run; the workflow whose decrement brings
        /// it to zero ends the run.
        /// </summary>
        int nWorkflowsCount = 0;
        /// <summary>
        /// Set by Stop. Check callbacks and CheckNextItem return early while it is set, and each
        /// run clears it when it starts.
        /// </summary>
        bool checkStopFlag = false;
        /// <summary>
        /// True from the start of FillStorageWithProxyList until the parsed proxies are stored;
        /// while it is set, IsCanExecute returns false.
        /// </summary>
        bool isStorageFilling = false;
        /// <summary>
        /// Items of the current run: a snapshot list for Check Bads and Check Selected, the live
        /// items collection for Check All.
        /// </summary>
        IEnumerable<ProxyBundle> check_items;
        int proxiesToCheck;
        int proxiesChecked;
        int proxiesValid;
        bool _isLongOperation;
        bool _IsCheckRunning;

        /// <summary>
        /// Keeps a proxy listed only under its current host region. A region is skipped only when
        /// it is proxy.HostRegion and also its HostCountry is the country being walked. In all
        /// other regions each reference to the proxy is removed, walking backwards so that RemoveAt
        /// does not shift entries not yet visited. Example: a proxy whose host region changed from
        /// A to B on a new check is dropped from A and kept in B.
        /// </summary>
        void CleanupProxyStorage(ProxyRecordOwn proxy)
        {
            // Remove the proxy from every region of the program's tree except its own host region
            foreach (Country c in ProxyRecordStorage.DefaultInstance().Countries)
            {
                foreach (Region r in c.Items)
                {
                    if (r.HostCountry != c || r != proxy.HostRegion)
                    {
                        for (int i = r.Items.Count - 1; i >= 0; --i)
                        {
                            if (r.Items[i] == proxy)
                            {
                                r.Items.RemoveAt(i);
                                r.OnPropertyChanged("Items");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills a proxy's location data from a check answer split on '#'. Field 0 must be
        /// ResultOK, field 2 is the host name, 3 the country, 4 the region, 5 the city and 6 the
        /// timezone; field 1 is not read. Any exception, including indexing a too-short answer,
        /// marks the proxy OFFLINE, so a proxy ends READY only when the whole answer was parsed.
        /// The bundle is locked while it is being filled.
        /// </summary>
        void ParseCheckAnswer(ProxyBundle item, string result)
        {
            lock (item) {
                ProxyRecordOwn p = item.Proxy as ProxyRecordOwn;
                try {
                    // if the answer is correct
                    string[] answ = result.Split('#');
                    if (answ[0] != "ResultOK") throw new Exception("Wrong result from server");

                    p.HostName = answ[2];
                    p.City = answ[5];
                    p.HostCountry = OwnProxyStorage.GetOrCreateCountry(string.Empty, answ[3]);
                    p.CountryName = p.HostCountry.Name;
                    p.CountryCode = p.HostCountry.CountryCode;
                    p.HostRegion = OwnProxyStorage.GetOrCreateRegion(p.HostCountry, answ[4]);
                    p.RegionName = p.HostRegion.Name;
                    // A timezone that is not an integer does not fail the answer: it is stored as
                    // 999 and the proxy can still become READY. An integer out of range throws
                    // OverflowException instead, and the outer catch turns that into OFFLINE.
                    try {
                        p.Timezone = int.Parse(answ[6]);
                    } catch (FormatException) {
                        p.Timezone = 999;
                    }
                    p.LastChecked = DateTime.Now;
                    p.Status = OwnProxyStatus.READY;

                    // The proxy is added to its host region only if it is not already listed
                    // there. It is then removed from every other region it was listed under, such
                    // as the region from an earlier check.
                    bool isContains = false;
                    foreach (ProxyRecordBase p2 in p.HostRegion.Items) {
                        if (p2 == p) isContains = true;
                    }

                    if (!isContains) {
                        p.HostRegion.Items.Add(p);
                        p.HostRegion.OnPropertyChanged("Items");
                    }
                    CleanupProxyStorage(p);
                } 
                catch (Exception) {
                    p.Status = OwnProxyStatus.OFFLINE;
                }
            }
        }

        /// <summary>
        /// Success callback for the SOCKS4 retry. After a stop it marks the proxy OFFLINE with an
        /// unknown type and returns without counting the item or pulling another.
        /// </summary>
        void DoneCheckResultSocks4(ProxyBundle item, string result, int ping)
        {
            if (checkStopFlag) {
                ((item.Proxy) as ProxyRecordOwn).Status = OwnProxyStatus.OFFLINE;
                item.Proxy.Type = PROXY_TYPE.PROXY_UNKNOWN;
                return;
            }
            item.Proxy.Type = PROXY_TYPE.PROXY_SOCKS4;
            item.Proxy.Ping = ping;

            ParseCheckAnswer(item, result);

            // Each finished check pulls the next item, so the number of parallel workflows stays
            // constant until the queue runs out. A proxy counts as valid only when the answer
            // parsed; a wrong answer leaves it OFFLINE.
            ++ProxiesChecked;
            if (((item.Proxy) as ProxyRecordOwn).Status == OwnProxyStatus.READY)
                ++ProxiesValid;
            CheckNextItem();
        }

        /// <summary>
        /// Success callback for the first SOCKS5 attempt; the type and measured ping are recorded
        /// before the answer is parsed. After a stop the result is dropped without touching the
        /// proxy.
        /// </summary>
        void DoneCheckResultSocks5(ProxyBundle item, string result, int ping)
        {
            if (checkStopFlag) return;
            item.Proxy.Type = PROXY_TYPE.PROXY_SOCKS5;
            item.Proxy.Ping = ping;

            ParseCheckAnswer(item, result);

            ++ProxiesChecked;
            if (((item.Proxy) as ProxyRecordOwn).Status == OwnProxyStatus.READY)
                ++ProxiesValid;
            CheckNextItem();
        }

        /// <summary>
        /// A failed SOCKS4 retry is the final outcome for that proxy: it is counted as checked but
        /// not valid, and the workflow moves on.
        /// </summary>
        void FailCheckResultSocks4(ProxyBundle item, string result, PROXY_CHECK_RESULT fail_code)
        {
            if (checkStopFlag) return;
            ((item.Proxy) as ProxyRecordOwn).Status = OwnProxyStatus.OFFLINE;
            item.Proxy.Type = PROXY_TYPE.PROXY_UNKNOWN;
            ++ProxiesChecked;
            CheckNextItem();
        }

        /// <summary>
        /// A SOCKS5 timeout marks the proxy OFFLINE at once. Any other failure retries the same
        /// address and port as SOCKS4, passing the bundle as state so that the SOCKS4 callbacks
        /// finish the item and keep the workflow going.
        /// </summary>
        void FailCheckResultSocks5(ProxyBundle item, string result_str, PROXY_CHECK_RESULT fail_code)
        {
            if (checkStopFlag) return;

            if (fail_code == PROXY_CHECK_RESULT.RESULT_TIMEOUT)
            {
                ((item.Proxy) as ProxyRecordOwn).Status = OwnProxyStatus.OFFLINE;
                ++ProxiesChecked;
                CheckNextItem();
                return;
            }
            // retry the proxy as socks4
            ProxySocks4 p = new ProxySocks4(item.Proxy.IPAddress, (item.Proxy as ProxyRecordOwn).Port, 0);
            p.OnProxyReady += (obj, _result_str, ping) =>
            {
                DoneCheckResultSocks4(obj as ProxyBundle, _result_str, ping);
            };
            p.OnCheckFail += (obj, _result_str, result_code) =>
            {
                FailCheckResultSocks4((ProxyBundle)obj, _result_str, result_code);
            };
            p.CheckProxy(item);
        }

        /// <summary>
        /// A proxy counts as bad when its type is unknown or its status is BAD or OFFLINE; Check
        /// Bads selects its items with this test.
        /// </summary>
        bool isProxyBad(ProxyRecordOwn p)
        {
            return (p.Type == PROXY_TYPE.PROXY_UNKNOWN || p.Status == OwnProxyStatus.BAD || p.Status == OwnProxyStatus.OFFLINE);
        }

        /// <summary>
        /// One step of a workflow: claim the next index, start a SOCKS5 check for it and let that
        /// check's callback call this method again. When no index is left, the workflow ends by
        /// decrementing nWorkflowsCount. Example: with 100 items, 30 workflows take indexes 0 to 29
        /// at the start. Each finished check takes 30, 31 and so on, and once an index of 100 or
        /// more is claimed the workflows end one by one.
        /// </summary>
        void CheckNextItem()
        {
            if (checkStopFlag) {
                return;
            }

            int idx = -1;

            if (nNextCheckIndex < check_items.Count() && !checkStopFlag) {
                // Interlocked claims the index, so each index is checked by exactly one workflow
                // even when callbacks ask at the same time.
                idx = Interlocked.Increment(ref nNextCheckIndex) - 1;
            }
            else {
                idx = -1;
            }

            // Checked again because several workflows may pass the first test together and take
            // indexes beyond the end.
            if (idx >= 0 && idx < check_items.Count() && !checkStopFlag)
            {
                var item = check_items.ElementAt(idx);
                // Ping is reset and the current status saved before the status becomes CHECKING,
                // so Stop can put the saved status back.
                item.Proxy.Ping = 9999;
                item.previousStatus = ((item.Proxy) as ProxyRecordOwn).Status;
                ((item.Proxy) as ProxyRecordOwn).Status = OwnProxyStatus.CHECKING;

                ProxySocks5 p = null;
                // Proxies marked WithAuth are checked with their username and password; all others
                // are checked without credentials.
                if ((item.Proxy as ProxyRecordOwn).WithAuth) {
                    p = new ProxySocks5(
                        item.Proxy.IPAddress,
                        (item.Proxy as ProxyRecordOwn).Port,
                        0,
                        (item.Proxy as ProxyRecordOwn).Username,
                        (item.Proxy as ProxyRecordOwn).Password
                    );
                }
                else {
                    p = new ProxySocks5(
                        item.Proxy.IPAddress,
                        (item.Proxy as ProxyRecordOwn).Port,
                        0
                    );
                }
                // The checker hands back as obj the bundle that was given to CheckProxy, which
                // ties each answer to its item.
                p.OnProxyReady += (obj, result, ping) =>
                {
                    DoneCheckResultSocks5(obj as ProxyBundle, result, ping);
                };
                p.OnCheckFail += (obj, result_str, result_code) =>
                {
                    FailCheckResultSocks5((ProxyBundle)obj, result_str, result_code);
                };
                p.CheckProxy(item);                
            }
            else {
                // Only the workflow whose decrement reaches zero or below clears isCheckRunning
                // and reduces the shared record tree.
                if (Interlocked.Decrement(ref nWorkflowsCount) <= 0) {
                    isCheckRunning = false;
                    SSCCore.Classes.ProxyRecordStorage.DefaultInstance().ReduceTree();
                }
            }
        }

        public int ProxiesTotal
        {
            get {
                return Items.Count();
            }
        }

        public int ProxiesToCheck
        {
            get
            {
                return proxiesToCheck;
            }
            set
            {
                proxiesToCheck = value;
                OnPropertyChanged("ProxiesToCheck");
            }
        }

        public int ProxiesChecked
        {
            get
            {
                return proxiesChecked;
            }
            set
            {
                proxiesChecked = value;
                OnPropertyChanged("ProxiesChecked");
                OnPropertyChanged("ProxiesLeft");
            }
        }

        /// <summary>
        /// Derived, not stored: with 30 to check and 12 checked it returns 18. The ProxiesChecked
        /// setter raises its change, since nothing else does.
        /// </summary>
        public int ProxiesLeft
        {
            get
            {
                return proxiesToCheck - proxiesChecked;
            }
        }

        public int ProxiesValid
        {
            get
            {
                return proxiesValid;
            }
            set
            {
                proxiesValid = value;
                OnPropertyChanged("ProxiesValid");
            }
        }

        /// <summary>
        /// Set around long storage edits such as removing bad proxies or clearing the list. It
        /// raises the same three notifications as isCheckRunning, since IsToolBarActive depends on
        /// both.
        /// </summary>
        public bool isLongOperation
        {
            get
            {
                return _isLongOperation;
            }
            set
            {
                _isLongOperation = value;
                OnPropertyChanged("IsToolBarActive");
                OnPropertyChanged("isCheckRunning");
                OnPropertyChanged("isNotCheckRunning");
            }
        }

        public bool isCheckRunning
        {
            get
            {
                return _IsCheckRunning;
            }
            set
            {
                _IsCheckRunning = value;
                OnPropertyChanged("IsToolBarActive");
                OnPropertyChanged("isCheckRunning");
                OnPropertyChanged("isNotCheckRunning");
            }
        }

        public bool isNotCheckRunning
        {
            get
            {
                return !_IsCheckRunning;
            }
        }

        /// <summary>
        /// Has no backing field; it is refreshed by the setters of isLongOperation, isCheckRunning
        /// and IsOwnProxyLocalShortcutsEnabled.
        /// </summary>
        public bool IsToolBarActive
        {
            get {
                return IsCanExecute();
            }
        }

        /// <summary>
        /// Assigned from outside; doObtainToProfile reads its ProfileBundles and calls
        /// doUiObtainCore on it.
        /// </summary>
        public MainViewModel MainModel { get; set; }

        bool isOwnProxyLocalShortcutsEnabled = true;
        /// <summary>
        /// Turning this off makes IsCanExecute false, so the commands gated by it report that they
        /// cannot run.
        /// </summary>
        public bool IsOwnProxyLocalShortcutsEnabled
        {
            get
            {
                return isOwnProxyLocalShortcutsEnabled;
            }
            set
            {
                isOwnProxyLocalShortcutsEnabled = value;
                OnPropertyChanged("IsOwnProxyLocalShortcutsEnabled");
                OnPropertyChanged("IsToolBarActive");
            }
        }

        public ObservableCollection<ProxyBundle> Items
        {
            get
            {
                return items;
            }
        }

        /// <summary>
        /// Builds a new menu item for each stored profile on every read. Each item runs the shared
        /// ObtainToProfile command with its own profile as the parameter.
        /// </summary>
        public List<MenuItem> ObtainMenuItems
        {
            get
            {
                List<MenuItem> list = new List<MenuItem>();
                foreach (Profile p in ProfileStorage.DefaultInstance().Profiles)
                {
                    MenuItem menuItem = new MenuItem();
                    menuItem.Header = p.Name;
                    menuItem.Command = ObtainToProfile;
                    menuItem.CommandParameter = p;
                    list.Add(menuItem);
                }
                return list;
            }
        }

        /// <summary>
        /// Hides the own-proxy context menu entirely when nothing is selected.
        /// </summary>
        public Visibility IsVisibleContextMenuOwnProxy
        {
            get
            {
                if (this.IsContextMenuEnabled) return Visibility.Visible;
                else return Visibility.Collapsed;
            }
        }

        public bool IsContextMenuEnabled
        {
            get
            {
                if (this.Items != null)
                    return Items.Any(i => i.IsSelected == true);
                return false;
            }
        }

        /// <summary>
        /// True only when exactly one bundle is selected, the same test as CanWorkWithSingleOnly.
        /// </summary>
        public bool IsSetProxyToMenuEnabled
        {
            get
            {
                if (this.Items != null)
                    return (from i in Items
                            where i.IsSelected == true
                            select i).Count() == 1;
                return false;
            }
        }

        #region Buttons CanExecute

        /// <summary>
        /// Common enable test for the toolbar commands: shortcuts are enabled and no check, bulk
        /// add or long operation is under way. Stop does not use it, so Stop stays available while
        /// a check runs.
        /// </summary>
        bool IsCanExecute()
        {
            return (isOwnProxyLocalShortcutsEnabled && !isCheckRunning && !isStorageFilling && !isLongOperation);
        }

        #endregion

        #region Ctrl+V

        /// <summary>
        /// Feeds clipboard text into the same bulk-add path as the Add Proxy List dialog; nothing
        /// happens when the clipboard holds no text.
        /// </summary>
        void doCtrlvInsert()
        {
			var data = Clipboard.GetData(DataFormats.Text);
			if (data != null) {
				FillStorageWithProxyList(data.ToString());
			}
        }

        DelegateCommand ctrlvInsert;
        public ICommand CtrlvInsert
        {
            get
            {
                // Each command is created on its first read and reused afterwards, so bindings
                // always get the same instance.
                return ctrlvInsert ?? (ctrlvInsert = new DelegateCommand(() =>
                {
                    doCtrlvInsert();
                }, () =>
                {
                    return IsCanExecute();
                }));
            }
        }

        #endregion

        #region Stop

        /// <summary>
        /// Setting checkStopFlag first makes pending callbacks return early and stops new items
        /// from being claimed. Items still in CHECKING get their previousStatus back on a separate
        /// thread under the items lock, while the tree reduction and the run flag are handled here
        /// at once.
        /// </summary>
        void doStopCheck() {
            checkStopFlag = true;
            new Thread(() => {
                lock (items) {
                    foreach (ProxyBundle item in items) {
                        if ((item.Proxy as ProxyRecordOwn).Status == OwnProxyStatus.CHECKING) {
                            (item.Proxy as ProxyRecordOwn).Status = item.previousStatus;
                        }
                    }
                }
            }).Start();
            SSCCore.Classes.ProxyRecordStorage.DefaultInstance().ReduceTree();
            isCheckRunning = false;
        }

        DelegateCommand stopCheck;
        public ICommand StopCheck
        {
            get
            {
                return stopCheck ?? (stopCheck = new DelegateCommand(() =>
                {    
                    doStopCheck();
                }, () =>
                {
                    return canStopCheck();
                }));
            }
        }

        /// <summary>
        /// Stop is enabled until it is used; the flag is cleared again only when the next check run
        /// starts.
        /// </summary>
        bool canStopCheck()
        {
            return (checkStopFlag == false);
        }
        #endregion

		#region Apply

		/// <summary>
		/// Applies the one selected proxy, through MainModel, to the profile passed in from the
		/// submenu. First() throws when nothing matches, so the selection lookup relies on
		/// CanExecute allowing this command only with exactly one selection.
		/// </summary>
		void doObtainToProfile(Profile target) {
            var proxy = (from s in this.Items
				   where s.IsSelected == true
				   select s).First();

			var bundle = (from p in MainModel.ProfileBundles
				 where p.Profile == target
				 select p).First();
			if (bundle != null)
			{
				MainModel.doUiObtainCore(bundle, proxy.Proxy, false);
			}
		}

		DelegateCommand<object> obtainToProfile;
        public ICommand ObtainToProfile
        {
            get
            {
                return obtainToProfile ?? (obtainToProfile = new DelegateCommand<object>((target) =>
                {
                    doObtainToProfile((Profile)target);
                }, (target) =>
                {
                    return (CanWorkWithSingleOnly() && (IsCanExecute()));
                }));
            }
        }

        #endregion

        #region Check Bads

        /// <summary>
        /// Runs on a new thread so that setting up the run does not hold the UI thread.
        /// </summary>
        void doCheckBads()
        {
            new Thread(() => {
                CheckBadsInner();
            }).Start();
        }

        /// <summary>
        /// Starts a check of every bad proxy. check_items is a snapshot list, so later list changes
        /// do not alter the run. If building the snapshot throws or the snapshot is empty, the run
        /// ends and isCheckRunning goes back to false.
        /// </summary>
        void CheckBadsInner()
        {
            // The test and the set are one step under the lock, so two commands started together
            // cannot both begin a run.
            lock (items)
            {
                if (isCheckRunning)
                    return;

                isCheckRunning = true;
            }
            // The counters are reset only after the run flag has been claimed, so a second start
            // returns early and cannot reset them under a running check.
            nWorkflowsCount = 0;
            nNextCheckIndex = 0;
            try {
                check_items = (from x in items
                               where isProxyBad(x.Proxy as ProxyRecordOwn)
                               select x).ToList();
            } catch {
                check_items = null;
            }

            if (check_items == null || check_items.Count() == 0) {
                isCheckRunning = false;
                return;
            }

            // Progress counters are set before any workflow starts, so the callbacks count up from
            // zero.
            ProxiesValid = 0;
            ProxiesChecked = 0;
            ProxiesToCheck = check_items.Count();
            checkStopFlag = false;            
            lock (items)
            {                
                // At most 30 workflows start, or fewer when there are fewer items; each later item
                // is taken by whichever workflow finishes first.
                for (int i = 0; i < check_items.Count() && i < 30; ++i)
                {
                    // The counter grows atomically before each start, so it reaches zero only when
                    // no check is running.
                    Interlocked.Increment(ref nWorkflowsCount);
                    CheckNextItem();
                }
            } // items-lock
        }

        DelegateCommand checkBads;
        public ICommand CheckBads
        {
            get
            {
                return checkBads ?? (checkBads = new DelegateCommand(() =>
                {
                    doCheckBads();
                }, () =>
                {
                    return IsCanExecute();
                }));
            }
        }

        #endregion

        #region Check Selected

        void doCheckSelected()
        {
            new Thread(() => { 
                checkSelectedInner(); 
            }).Start();
        }

        /// <summary>
        /// Same run setup as Check Bads, except that the snapshot holds the selected bundles.
        /// </summary>
        void checkSelectedInner() {
            Thread.Sleep(1000);
            lock (items)
            {
                if (isCheckRunning) return;

                isCheckRunning = true;
            }
            nWorkflowsCount = 0;
            nNextCheckIndex = 0;
            try
            {
                check_items = (from x in items
                               where x.IsSelected == true
                               select x).ToList();
            }
            catch
            {
                check_items = null;
            }

            if (check_items == null || check_items.Count() == 0)
            {
                isCheckRunning = false;
                return;
            }

            ProxiesValid = 0;
            ProxiesChecked = 0;
            ProxiesToCheck = check_items.Count();
            checkStopFlag = false;
            lock (items)
            {
                for (int i = 0; i < check_items.Count() && i < 30; ++i)
                {
                    Interlocked.Increment(ref nWorkflowsCount);
                    CheckNextItem();
                }
            } // items-lock
        }

        DelegateCommand checkSelected;
        public ICommand CheckSelected
        {
            get
            {
                return checkSelected ?? (checkSelected = new DelegateCommand(() =>
                {
                    doCheckSelected();
                }, () =>
                {
                    return IsCanExecute();
                }));
            }
        }

        #endregion

        #region Check ALL

        void doCheckAll()
        {
            new Thread(() => { 
                CheckAllInner(); 
            }).Start();
        }

        /// <summary>
        /// Checks the whole list. Here check_items is the live items collection, so CheckNextItem
        /// reads its current contents through Count and ElementAt. The setup is done under the
        /// items lock.
        /// </summary>
        void CheckAllInner() {
            Thread.Sleep(1000);
            lock (items)
            {
                if (isCheckRunning) return;

                isCheckRunning = true;
            }
            nWorkflowsCount = 0;
            nNextCheckIndex = 0;
            lock (items)
            {
                check_items = items;
                ProxiesValid = 0;
                ProxiesChecked = 0;
                ProxiesToCheck = check_items.Count();
                checkStopFlag = false;
                for (int i = 0; i < items.Count && i < 30; ++i)
                {
                    Interlocked.Increment(ref nWorkflowsCount);
                    CheckNextItem();
                }
            } // items-lock
        }

        DelegateCommand checkAll;
        public ICommand CheckAll
        {
            get
            {
                return checkAll ?? (checkAll = new DelegateCommand(() =>
                {
                    doCheckAll();
                }, () =>
                {
                    return IsCanExecute();
                }));
            }
        }

        #endregion

        #region Check DNBL

        /// <summary>
        /// Shared CanExecute test for the actions that work on a single proxy only.
        /// </summary>
        bool CanWorkWithSingleOnly()
        {
            return (from s in this.Items
                    where s.IsSelected == true
                    select s).Count() == 1;
        }

        /// <summary>
        /// Runs the selected bundle's own CheckDNBL command; First() relies on CanExecute ensuring
        /// that exactly one bundle is selected.
        /// </summary>
        void doCheckDNBL()
        {
            (from s in this.Items
             where s.IsSelected == true
             select s).First().CheckDNBL.Execute(null);
        }

        DelegateCommand checkDNBL;
        public ICommand CheckDNBL
        {
            get
            {
                return checkDNBL ?? (checkDNBL = new DelegateCommand(() =>
                {
                    doCheckDNBL();
                }, () =>
                {
                    return (CanWorkWithSingleOnly() && IsCanExecute());
                }));
            }
        }

        #endregion

        #region Remove Proxy

        /// <summary>
        /// Removes the selected proxies from storage; the list view itself is not edited here.
        /// ReduceTree then runs on the shared record storage.
        /// </summary>
        void doRemoveProxy()
        {
            List<ProxyRecordOwn> selected = new List<ProxyRecordOwn>();
            foreach (ProxyBundle b in (from s in Items
                                               where s.IsSelected == true
                                               select s))
            {
                selected.Add(b.Proxy as ProxyRecordOwn);
            }
            
            stg.RemoveProxyRange(selected);
            SSCCore.Classes.ProxyRecordStorage.DefaultInstance().ReduceTree();
        }

        DelegateCommand removeProxy;
        public ICommand RemoveProxy
        {
            get
            {
                return removeProxy ?? (removeProxy = new DelegateCommand(() =>
                {
                    doRemoveProxy();
                }, () =>
                {
                    return IsCanExecute();
                }));
            }
        }

        #endregion

        #region Copy To Clipboard

        void doCopyProxyToClipboard()
        {            
            StringBuilder text = new StringBuilder();
            List<ProxyRecordOwn> selected = new List<ProxyRecordOwn>();
            foreach (ProxyBundle b in (from s in Items
                                       where s.IsSelected == true
                                       select s))
            {
                selected.Add(b.Proxy as ProxyRecordOwn);
            }
            foreach (ProxyRecordOwn p in selected) {
                text.AppendLine(p.IPAddress + ":" + p.Port.ToString());
            }
            // A failed copy, for example while another program holds the clipboard, leaves the
            // clipboard as it was, and the user is told.
            try {
                Clipboard.SetText(text.ToString());
            }
            catch { 
                MessageBox.Show("Unable to copy the proxies to the clipboard", "Attention", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        DelegateCommand copyProxyToClipboard;
        public ICommand CopyProxyToClipboard
        {
            get
            {
                return copyProxyToClipboard ?? (copyProxyToClipboard = new DelegateCommand(() =>
                {
                    doCopyProxyToClipboard();
                }, () =>
                {
                    return IsCanExecute();
                }));
            }
        }
        #endregion

        #region Remove Bads

        /// <summary>
        /// After confirmation, removes on a background thread each proxy whose status is neither
        /// READY nor CHECKING, so proxies under an unfinished check are kept. isLongOperation turns
        /// the toolbar off while this runs.
        /// </summary>
        void doRemoveBads() {
            if (MessageBox.Show("Do you really want to delete all bad or unchecked proxies?", "Attention", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) {
                new Thread(() => {
                    isLongOperation = true;
                    var toRemove = new List<ProxyRecordOwn>();
                    foreach (var i in Items) {
                        if ((i.Proxy as ProxyRecordOwn).Status != OwnProxyStatus.READY && (i.Proxy as ProxyRecordOwn).Status != OwnProxyStatus.CHECKING) {
                            toRemove.Add(i.Proxy as ProxyRecordOwn);
                        }
                    }
                    stg.RemoveProxyRange(toRemove);
                    SSCCore.Classes.ProxyRecordStorage.DefaultInstance().ReduceTree();
                    isLongOperation = false;
                }).Start();
            }
        }

        DelegateCommand removeBads;
        public ICommand RemoveBads
        {
            get
            {
                return removeBads ?? (removeBads = new DelegateCommand(() =>
                {
                    doRemoveBads();
                }, () =>
                {
                    return IsCanExecute();
                }));
            }
        }
        #endregion

        #region Clear

        /// <summary>
        /// After confirmation, clears storage on a background thread; the list is not edited here.
        /// </summary>
        void doClearList() {
            if (MessageBox.Show("Do you really want to delete whole list of your proxies?", "Attention", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) {
                new Thread(() => {
                    isLongOperation = true;
                    stg.Clear();
                    isLongOperation = false;
                }).Start();
            }
        }

        DelegateCommand clearList;
        public ICommand ClearList
        {
            get
            {
                return clearList ?? (clearList = new DelegateCommand(() =>
                {
                    doClearList();
                }, () =>
                {
                    return IsCanExecute();
                }));
            }
        }
        #endregion

        #region Remove Dups

        /// <summary>
        /// Finds proxies with the same address and port in storage while holding its lock, and
        /// removes them only after the lock is released. Walking from the end, it gathers for each
        /// proxy all proxies that share its port and address, and lists all but the first in
        /// storage order. With copies A, B and C, A is kept, and B and C are listed three times
        /// each, once per member of the group.
        /// </summary>
        void doRemoveDups() {
            new Thread(() => {
                var proxiesToRemove = new List<ProxyRecordOwn>();
                isLongOperation = true;
                lock (stg.Proxies) {
                    for (int i = stg.Proxies.Count - 1; i >= 0; --i) {
                        var found = from p in stg.Proxies.Where(p => p.Port == stg.Proxies[i].Port && p.IPAddress == stg.Proxies[i].IPAddress) select p;
                        if (found.Count() >= 2) {
                            for (int j = 1; j < found.Count(); ++j) {
                                proxiesToRemove.Add(found.ElementAt(j));
                            }
                        }
                    }
                }

                stg.RemoveProxyRange(proxiesToRemove);
                ProxyRecordStorage.DefaultInstance().ReduceTree();
                isLongOperation = false;
            }).Start();
        }

        DelegateCommand removeDups;
        public ICommand RemoveDups
        {
            get
            {
                return removeDups ?? (removeDups = new DelegateCommand(() =>
                {
                    doRemoveDups();
                }, () =>
                {
                    return IsCanExecute();
                }));
            }
        }

        #endregion

		#region Add Proxy List

		/// <summary>
		/// Opens the dialog without blocking; its text is read when it closes, and an empty text
		/// adds nothing.
		/// </summary>
		void doAddProxyList()
		{
			var dialog = new Views.AddMultipleProxyDialog();			
			dialog.Closing += (s, e) => {
				if (dialog.ProxiesRaw != string.Empty) {
					FillStorageWithProxyList(dialog.ProxiesRaw);
				}				
			};
			dialog.Show();
		}

		/// <summary>
		/// Bulk add in two stages. The raw text is parsed on one thread; when the helper raises
		/// ParseDataReady, another thread turns each parsed entry into a record and stores them all
		/// in one BulkAddProxy call. isStorageFilling stays true through both stages, and
		/// duplicates are removed afterwards, so repeated pastes do not leave copies.
		/// </summary>
		public void FillStorageWithProxyList(string raw)
		{
			isStorageFilling = true;
			var helper = new BulkAddProxyHelper();
			helper.ParseDataReady += (s, e) => {
				new Thread(() => {
					var stack = helper.StackAddresses;
					var proxiesToAdd = new List<ProxyRecordOwn>();
					foreach (BulkAddProxyHelper.StackData d in stack) {
						CoreLangExtensions.ToLog("[+] Adding proxy: {0} Auth: {1}", d, d.withAuth);
						// Port and SocksPort both take the parsed port and HttpPort is 0. The type
						// starts as SOCKS5, and a later check sets it from the result.
						proxiesToAdd.Add(new ProxyRecordOwn {
							AddingDate = DateTime.Now,
							IPAddress = d.ip,
							HttpPort = 0,
							SocksPort = d.port,
							Port = d.port,
							Username = d.username,
							Password = d.password,
							WithAuth = d.withAuth,
							Type = PROXY_TYPE.PROXY_SOCKS5
						});
					}						
					stg.BulkAddProxy(proxiesToAdd);
					isStorageFilling = false;
					doRemoveDups();
				}).Start();
			};
			// Parsing starts only after the ParseDataReady handler is attached, so a fast parse
			// cannot signal before anyone is listening.
			new Thread(() => {
				helper.Parse(raw);
			}).Start();
		}

		DelegateCommand addProxyList;
		public ICommand AddProxyList
		{
			get
			{
				return addProxyList ?? (addProxyList = new DelegateCommand(() =>
				{
					doAddProxyList();
				}, () =>
				{
					return IsCanExecute();
				}));
			}
		}
		#endregion
	}
}
