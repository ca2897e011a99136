/*
 * View model for the proxy-leecher window, which lists the sites that proxy lists are fetched
 * from. Whenever LeecherStorage reports an update or a clean, it rebuilds the bindable Items
 * collection from storage and drops selected sites that are gone. Commands add and remove sites,
 * open a parser's settings, and start a parse run over the selected or all sites. A run keeps up
 * to three parses going: each parser callback records the site's last check, passes any parsed
 * proxies to OwnProxyStorage, and claims the next site index from a shared counter. When the last
 * worker runs out of sites, duplicates are removed through OwnProxyModel and IsParseRunning is
 * cleared.
 */
namespace BrireNex.ViewModels
{
    using BrireNex.Commands;
    using BrireNex.Models;
    using BrireNex.SSCCore;
    using BrireNex.SSCCore.Classes;
    using BrireNex.SSCCore.LeecherParsersBase;
    using BrireNex.SSCCore.Types;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Input;

    /// <summary>
    /// OwnProxyModel must be set before a parse run ends, because the last finishing worker locks
    /// on it and executes its RemoveDups command.
    /// </summary>
    public class ProxyLeecherViewModel : ViewModelBase
    {
        public ProxyLeecherViewModel()
        {
            // Both storage events go to the same handler, so any change in storage rebuilds Items
            // from scratch rather than patching it.
            LeecherStorage.DefaultInstance().DataUpdated += this.ProxyLeecherViewModel_DataUpdated;
            LeecherStorage.DefaultInstance().StorageCleaned += this.ProxyLeecherViewModel_DataUpdated;
            // Removals made on Items, for example by the bound view, are forwarded to storage
            // through this handler.
            this.items.CollectionChanged += items_CollectionChanged;
        }

        /// <summary>
        /// Prepends, so the newest message is shown first; the log keeps growing until the Clear
        /// log command empties it.
        /// </summary>
        private void PushToLeecherLog(string message)
        {
            this.LogData = message + Environment.NewLine + this.LogData;
        }

        private void ProxyLeecherViewModel_DataUpdated(object sender, EventArgs e)
        {
            lock (this.items)
            {
                // Clear raises a Reset action, which items_CollectionChanged does not forward to
                // storage, so rebuilding the list never deletes sites from storage.
                this.items.Clear();
                foreach (LeecherItem item in LeecherStorage.DefaultInstance().Items)
                {
                    this.items.Add(item);
                }
                // Holding the flag false while the selection is pruned disables the commands whose
                // CanExecute reads it; each set also raises the change notices through UpdateUi.
                this.IsLocalShortcutsEnabled = false;
                if (!this.Items.Any<LeecherItem>())
                {
                    this.selectedItems.Clear();
                }
                else
                {
                    // Walks backwards so RemoveAt does not shift entries that are still to be
                    // checked; any selected site no longer in the rebuilt list is dropped.
                    for (int i = this.selectedItems.Count - 1; i >= 0; i--)
                    {
                        if (!this.Items.Contains(this.selectedItems[i]))
                        {
                            this.selectedItems.RemoveAt(i);
                        }
                    }
                }
                this.IsLocalShortcutsEnabled = true;
            }

            this.PushToLeecherLog("Website collection loaded");
            this.OnPropertyChanged("Items");                 
        }
            
        /// <summary>
        /// Checked by ParseNextSite before it claims a site and again before it starts a parse.
        /// </summary>
        private bool parseStopFlag;
        private bool isLocalShortcutsEnabled;
        private bool isParseRunning;

        public bool IsLocalShortcutsEnabled
        {
            get
            {
                return this.isLocalShortcutsEnabled;
            }
            set
            {
                this.isLocalShortcutsEnabled = value;
                this.UpdateUi();
            }
        }

        /// <summary>
        /// IsUiEnabled is derived from both flags, so a change to either one notifies all three
        /// properties.
        /// </summary>
        private void UpdateUi()
        {
            this.OnPropertyChanged("IsLocalShortcutsEnabled");
            this.OnPropertyChanged("IsParseRunning");
            this.OnPropertyChanged("IsUiEnabled");
        }

        public bool IsParseRunning
        {
            get
            {
                return this.isParseRunning;
            }
            set
            {
                this.isParseRunning = value;
                this.UpdateUi();
            }
        }

        public bool IsUiEnabled
        {
            get
            {
                // True only while shortcuts are enabled and no parse run is active.
                return this.isLocalShortcutsEnabled && !this.isParseRunning;
            }
        }
        
        /// <summary>
        /// Command predicates and the remove and settings actions lock this list before reading it.
        /// </summary>
        private List<LeecherItem> selectedItems = new List<LeecherItem>();
        public List<LeecherItem> SelectedItems
        {
            get
            {
                return this.selectedItems;
            }
        }

        private ObservableCollection<LeecherItem> items = new ObservableCollection<LeecherItem>();
        public ObservableCollection<LeecherItem> Items
        {
            get
            {
                return this.items;
            }
            // Moves the CollectionChanged handler to the new collection so removals keep reaching
            // storage; no PropertyChanged is raised here.
            set
            {
                this.items.CollectionChanged -= items_CollectionChanged;
                this.items = value;
                this.items.CollectionChanged += items_CollectionChanged;
            }
        }

        private void items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Remove actions are forwarded to storage; Reset, Add and the rest just refresh
            // ProxiesTotal.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Remove:
                    List<LeecherItem> oldItems = new List<LeecherItem>();
                    foreach (object item in e.OldItems)
                    {
                        oldItems.Add((LeecherItem)item);
                    }
                    // Skips the storage call when the removal carried no items.
                    if (oldItems.Any())
                    {
                        lock (LeecherStorage.DefaultInstance())
                        {
                            LeecherStorage.DefaultInstance().RemoveItems(oldItems, true);
                        }
                    }
                    break;
            }
            this.OnPropertyChanged("ProxiesTotal");
        }

        private MainViewModel mainModel;

        public MainViewModel MainModel
        {
            get
            {
                return this.mainModel;
            }
            set
            {
                this.mainModel = value;
            }
        }

        private OwnProxyViewModel ownProxyModel;

        public OwnProxyViewModel OwnProxyModel
        {
            get
            {
                return this.ownProxyModel;
            }
            set
            {
                this.ownProxyModel = value;
            }
        }

        #region Bindable properties
        private string logData = string.Empty;
        public string LogData
        {
            get
            {
                return this.logData;
            }
            set
            {
                this.logData = value;
                this.OnPropertyChanged("LogData");
            }
        }
        #endregion

        #region "Clear log" property

        /// <summary>
        /// Created on first access; it can run only while IsLocalShortcutsEnabled is true.
        /// </summary>
        private DelegateCommand clearLog;

        public ICommand ClearLog
        {
            get
            {
                if (this.clearLog == null)
                {
                    this.clearLog = new DelegateCommand(() => this.doClearLog(), () => this.IsLocalShortcutsEnabled);
                }

                return this.clearLog;
            }
        }

        private void doClearLog()
        {
            this.LogData = string.Empty;
        }

        #endregion

        #region "Add site" property

        private DelegateCommand addSite;

        public ICommand AddSite
        {
            get
            {
                if (this.addSite == null)
                {
                    this.addSite = new DelegateCommand(() => this.doAddSite());
                }

                return this.addSite;
            }
        }

        /// <summary>
        /// Opens the add form without blocking; the form asks for matching parsers through
        /// EnumerateParsers and reports the user's choice through ParserSelected.
        /// </summary>
        private void doAddSite()
        {
            Views.AddLeecherSite addForm = new Views.AddLeecherSite();
            addForm.EnumerateParsers += addForm_EnumerateParsers;
            addForm.ParserSelected += addForm_ParserSelected;
            addForm.Show();
        }

        void addForm_ParserSelected(object sender, ObjectEventArgs e)
        {
            // Item1 is taken as the site URL and Item2 as the parser key; the new site appears in
            // Items only after storage raises DataUpdated.
            Tuple<string, string> pair = (Tuple<string, string>)e.DataObject;
            LeecherItem proxyItem = new LeecherItem();
            proxyItem.LastCheck = "unknown";
            proxyItem.LastCount = "0";
            proxyItem.URL = pair.Item1;
            proxyItem.ParserUnid = pair.Item2;

            LeecherStorage.DefaultInstance().AddItem(proxyItem);            
        }

        void addForm_EnumerateParsers(object sender, MessageEventArgs e)
        {
            // Runs on a new thread and offers every registered parser whose IsHandler accepts the
            // URL in the message, keyed by registry key with a name and description pair;
            // Dictionary.Add throws if the same key appears twice.
            Thread parseThread = new Thread(() =>
            {
                LeecherParserManager leecherParserMgr = LeecherParserManager.DefaultInstance();
                Dictionary<string, Tuple<string, string>> parserPairsList = new Dictionary<string, Tuple<string,string>>();
                foreach (KeyValuePair<string, ILeecherParserBase> keyValue in leecherParserMgr.ParserRegistry)
                {
                    if (keyValue.Value.IsHandler(e.Message))
                    {
                        string parserUnid = keyValue.Key;
                        string parserName = keyValue.Value.GetParserName();
                        string parserDesc = keyValue.Value.GetParserDescription();
                        parserPairsList.Add(parserUnid, new Tuple<string, string>(parserName, parserDesc));
                    }
                }

                ((Views.AddLeecherSite)sender).SetParserSelectorItems(parserPairsList);
            });
            parseThread.Start();
        }
        #endregion

        #region Remove selected property

        private DelegateCommand removeSelectedEntries;

        public ICommand RemoveSelectedEntries
        {
            get
            {
                if (this.removeSelectedEntries == null)
                {
                    // Enabled only while shortcuts are enabled and at least one site is selected;
                    // the selection list is read under its own lock.
                    this.removeSelectedEntries = new DelegateCommand(() => this.doRemoveSelectedEntries(), () =>
                        {
                            bool result = false;
                            lock (this.selectedItems)
                            {
                                result = this.isLocalShortcutsEnabled && (this.selectedItems.Any());
                            }
                            return result;
                        });
                }

                return this.removeSelectedEntries;
            }
        }

        private void doRemoveSelectedEntries()
        {
            // Passes the live selection list; stale selections are then pruned when storage raises
            // DataUpdated.
            lock (this.selectedItems)
            {
                LeecherStorage.DefaultInstance().RemoveItems(this.selectedItems);
            }
        }
        #endregion

        #region "Remove all entries" property

        private DelegateCommand removeAllEntries;

        public ICommand RemoveAllEntries
        {
            get
            {
                if (this.removeAllEntries == null)
                {
                    this.removeAllEntries = new DelegateCommand(() => this.doRemoveAllEntries());
                }

                return this.removeAllEntries;
            }
        }

        private void doRemoveAllEntries()
        {
            // Anything but a Yes answer leaves storage untouched.
            if (MessageBox.Show("Do you really want to delete all entries?", "Attention", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            LeecherStorage.DefaultInstance().Clear();
        }
        #endregion
        #region "Show settings" property

        private DelegateCommand showSettings;

        public ICommand ShowSettings
        {
            get
            {
                if (this.showSettings == null)
                {
                    this.showSettings = new DelegateCommand(() => this.doShowSettings(), () =>
                        {
                            bool result = false;
                            lock (this.selectedItems)
                            {
                                // Enabled only when exactly one site is selected, since the
                                // settings dialog applies to a single site.
                                result = this.isLocalShortcutsEnabled && (this.selectedItems.Any()) && this.selectedItems.Count == 1;
                            }
                            return result;
                        });
                }

                return this.showSettings;
            }
        }

        private void doShowSettings()
        {
            // Repeats the CanExecute check because the selection may change between enabling and
            // execution.
            if ((!this.selectedItems.Any()) || (this.selectedItems.Count != 1))
            {
                return;
            }
                        
            LeecherItem site = null;
            lock (this.selectedItems)
            {
                site = this.selectedItems.First();
            }
            // The parser's settings delegate is called with the site URL on the main dispatcher
            // because it may open UI.
            CommonStorage.MainDispatcher.BeginInvoke(new Action(() =>
            {
                if (site != null)
                {
                    LeecherParserManager.DefaultInstance().GetParser(site).GetShowSettingsDelegate()(site.URL);
                }
            }));
        }
        #endregion

        #region HelperVars
        /// <summary>
        /// parseSource is the list a run walks, nParseJobsCount the number of workers still
        /// counted, and nNextParseIndex the last index claimed, starting at -1 so the first
        /// increment yields 0.
        /// </summary>
        private List<LeecherItem> parseSource;
        private int nParseJobsCount;
        private int nNextParseIndex = -1;
        #endregion

        #region "Get proxies" propery

        private DelegateCommand getProxies;

        public ICommand GetProxies
        {
            get
            {
                if (this.getProxies == null)
                {
                    // Needs only a selection; it does not check IsUiEnabled, so it can be run
                    // while a parse is already in progress.
                    this.getProxies = new DelegateCommand(() => this.doGetProxies(true), () => this.selectedItems.Any());
                }

                return this.getProxies;
            }
        }
        #endregion
        
        #region "Get all proxies" property

        private DelegateCommand getAllProxies;

        public ICommand GetAllProxies
        {
            get
            {
                if (this.getAllProxies == null)
                {
                    this.getAllProxies = new DelegateCommand(() => this.doGetProxies(false));
                }

                return this.getAllProxies;
            }
        }
        #endregion

        
        private void doGetProxies(bool parseOnlySelected)
        {
            // Returns without touching IsParseRunning when storage has no sites, or when only
            // selected sites were asked for and none are selected.
            if (!LeecherStorage.DefaultInstance().Items.Any())
            {
                return;
            }

            if (parseOnlySelected && !this.selectedItems.Any())
            {
                return;
            }

            // Copies the selection so changes made to it during the run do not alter the list
            // being walked.
            List<LeecherItem> customSelectedItems = new List<LeecherItem>(this.selectedItems);

            this.IsParseRunning = true;

            if (parseOnlySelected)
            {
                this.parseSource = customSelectedItems;
            }
            else
            {
                this.parseSource = LeecherStorage.DefaultInstance().Items;
            }

            // Reset before the thread starts so that every run claims indexes from 0.
            this.nNextParseIndex = -1;
            this.nParseJobsCount = 0;

            Thread parseThread = new Thread(() =>
            {
                // Starts at most three workers; each one moves on to the next site from its parse
                // callback, so the count of running jobs stays at three or less. Each worker is
                // counted atomically before it starts, so the count reaches zero only when no parse
                // is running.
                for (int i = 0; i < parseSource.Count && i < 3; i++)
                {
                    Interlocked.Increment(ref this.nParseJobsCount);
                    this.ParseNextSite();
                }
            });
            parseThread.Start();
        }

        /// <summary>
        /// Claims the next index or retires a worker. Example with 5 sites: workers claim 0, 1 and
        /// 2; callbacks then claim 3 and 4; the next claims yield 5 (above the bound) and -1 (index
        /// already at Count), so those workers decrement; the third decrement reaches 0 and
        /// finishes the run.
        /// </summary>
        private void ParseNextSite()
        {
            if (parseStopFlag)
            {
                return;
            }

            int workIndex=-1;

            // The bound check and the increment are not one atomic step, so two workers can push
            // the index past the end; the check below catches an index of Count or more.
            if (nNextParseIndex < parseSource.Count() && !parseStopFlag)
            {
                workIndex = Interlocked.Increment(ref nNextParseIndex);
            }
            else
            {
                workIndex = -1;
            }

            if (workIndex>=0 && !parseStopFlag && workIndex < parseSource.Count)
            {
                LeecherItem site = parseSource[workIndex];
                // The success or failure callback calls ParseNextSite again, so this worker slot
                // continues; returning here keeps the worker counted.
                LeecherParserManager.DefaultInstance().GetParser(site).Parse(
                    site.URL, 
                    parser_ParseSucceeded, 
                    parser_ParseFailed, 
                    parser_StatusChanged);
                return;
            }

            // Only the worker that brings the count to 0 or below runs duplicate removal and
            // clears IsParseRunning.
            if (Interlocked.Decrement(ref this.nParseJobsCount) <= 0)
            {
                lock (OwnProxyModel)
                {
                    OwnProxyModel.RemoveDups.Execute(null);
                }
                this.IsParseRunning = false;
            }
        }

        void parser_StatusChanged(LeecherMessageCallbackArgs e)
        {
            ILeecherParserBase leecher = (ILeecherParserBase)e.sender;
            string msg = string.Empty;
            // Maps each known status code to a phrase; any other code falls back to a generic
            // wording.
            switch (e.Message)
            {
                case CoreSettings.LeecherStatus.CONNECT_TRY:
                    msg = "Trying connect to";
                    break;
                case CoreSettings.LeecherStatus.CONNECT_SUCCESS:
                    msg = "Connect succeeded";
                    break;
                case CoreSettings.LeecherStatus.CONNECT_FAIL:
                    msg = "Connect failed";
                    break;
                case CoreSettings.LeecherStatus.AUTHORIZE_TRY:
                    msg = "Trying to authorize on";
                    break;
                case CoreSettings.LeecherStatus.AUTHORIZE_SUCCESS:
                    msg = "Authorization succeeded";
                    break;
                case CoreSettings.LeecherStatus.AUTHORIZE_FAIL:
                    msg = "Authorization failed";
                    break;
                case CoreSettings.LeecherStatus.DOWNLOAD_TRY:
                    msg = "Trying download";
                    break;
                case CoreSettings.LeecherStatus.DOWNLOAD_SUCCESS:
                    msg = "Download succeeded";
                    break;
                case CoreSettings.LeecherStatus.DOWNLOAD_FAIL:
                    msg = "Download failed";
                    break;
                case CoreSettings.LeecherStatus.PARSE_TRY:
                    msg = "Trying parse";
                    break;
                case CoreSettings.LeecherStatus.PARSE_SUCCESS:
                    msg = "Parsing succeeded";
                    break;
                case CoreSettings.LeecherStatus.PARSE_FAIL:
                    msg = "Parsing failed";
                    break;
                default:
                    msg = "doing something with";
                    break;
            }

            // The log line is built and prepended on the main dispatcher because LogData is bound
            // to the UI.
            CommonStorage.MainDispatcher.BeginInvoke(new Action(() =>
            {
                PushToLeecherLog("{0}: {1} {2}".FormatFor(leecher.GetParserName(), msg, e.CurrentUrl));
            }));
        }

        void parser_ParseFailed(LeecherParseCallbackArgs e)
        {
            lock (this.items)
            {
                LeecherItem item;
                try
                {
                    // First throws when no site has this URL; the catch turns that into null, and
                    // only the first site with a matching URL is updated.
                    item = this.items.Where(x => x.URL == e.Url).First();
                }
                catch
                {
                    item = null;
                }

                if (item != null)
                {
                    item.LastCheck = DateTime.Now.ToString();
                    item.LastCount = "0";
                }
            }
            // A failed site still moves the chain on to the next site.
            this.ParseNextSite();
        }

        void parser_ParseSucceeded(LeecherParseCallbackArgs e)
        {
            List<ProxyRecordOwn> recordsList;

            lock (this.items)
            {
                LeecherItem item;
                try
                {
                    item = this.items.Where(x => x.URL == e.Url).First();
                }
                catch
                {
                    item = null;
                }

                if (item != null)
                {
                    item.LastCheck = DateTime.Now.ToString();
                    // The count comes from the parser's reported Count, not from the number of
                    // entries kept below.
                    item.LastCount = e.Count.ToString();
                }
            }

            recordsList = new List<ProxyRecordOwn>();
            foreach (string ip_port in e.ProxiesList)
            {
                string[] parts = ip_port.Split(':');
                int port;

                try
                {
                    port = int.Parse(parts[1]);
                }
                catch
                {
                    // Entries with no colon (index out of range) or a non-numeric port (format
                    // error) are skipped.
                    continue;
                }

                // The same port fills all three port fields and the type is left unknown, so the
                // record does not say which protocol it uses.
                ProxyRecordOwn newProxyData = new ProxyRecordOwn()
                {
                    AddingDate = DateTime.Now,
                    IPAddress = parts[0],
                    HttpPort = port,
                    SocksPort = port,
                    Port = port,
                    Type = Core.Types.PROXY_TYPE.PROXY_UNKNOWN
                };

                recordsList.Add(newProxyData);
            }

            // The whole batch is passed in one call, even when it is empty, before this worker
            // moves to the next site.
            OwnProxyStorage.DefaultInstance().BulkAddProxy(recordsList);
            this.ParseNextSite();
        }
    }
}
