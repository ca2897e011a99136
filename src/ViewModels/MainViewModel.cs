/*
 * The main window's view model: sign-in and the service's proxy list with its country filter, the
 * profile cards and the obtaining of proxies into profiles (by hand, by drop and by automatic
 * change), the own-proxy, leecher, statistics and profile-manager view models, and the layout of
 * the window (shown panel, full or compact bar).
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Xml.Linq;
using BrireNex.Commands;
using BrireNex.Core.Classes;
using BrireNex.Core.Types;
using BrireNex.Models;
using BrireNex.Properties;
using BrireNex.SSCCore.Classes;
using BrireNex.SSCCore.Types;
using SharpFellows.Toolkit.Behaviours;

namespace BrireNex.ViewModels
{
    public class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// The one main model; CountryLoadFilterItem reaches it when a country is (de)selected.
        /// </summary>
        public static MainViewModel WindowSettings;

        /// <summary>
        /// Login, password and auto-login, beside the profiles.
        /// </summary>
        public static readonly string CredentialsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "account.xml");

        ObservableCollection<ProfileUiBundle> profileBundles = new ObservableCollection<ProfileUiBundle>();
        ObservableCollection<CountryLoadFilterItem> countryFilterItems = new ObservableCollection<CountryLoadFilterItem>();

        /// <summary>
        /// Builds the panels' view models, listens to the storages and the service, loads the
        /// saved credentials and builds the profile cards.
        /// </summary>
        public MainViewModel()
        {
            WindowSettings = this;

            OwnProxiesModel = new OwnProxyViewModel { MainModel = this };
            LeecherModel = new ProxyLeecherViewModel { MainModel = this, OwnProxyModel = OwnProxiesModel };
            StatisticsModel = new NetStatisticsViewModel();
            ProfileManagerModel = new ProfileManagerViewModel();

            ProfileStorage storage = ProfileStorage.DefaultInstance();
            storage.DataUpdated += (s, e) => RebuildProfileBundles();
            storage.ProfileProxyAutochangeNeeded += (s, e) => AutochangeProxy((Profile)s);
            storage.ProfileGateCreationError += (s, e) => ProfileStorage_ProfileGateCreationError(e);
            ProxyRecordStorage.DefaultInstance().PropertyChanged += (s, e) => OnPropertyChanged("ProxyTreeItems");
            ServiceWorker.DefaultInstance().ServerWarning += (s, e) => ShowMessage(e.Message);
            Credentials.LoadProxyListFailed += (s, e) => ShowMessage("The proxy list was not loaded: " + e.Message);
            UserInfoProvider.DefaultInstance().DataChanged += (s, e) => OnPropertyChanged("UserInfo");

            LoadCredentials();
            RebuildProfileBundles();
        }

        #region View models of the panels

        /// <summary>
        /// The own-proxy panel.
        /// </summary>
        public OwnProxyViewModel OwnProxiesModel { get; private set; }
        /// <summary>
        /// The proxy leecher panel; what it finds goes to the own proxies.
        /// </summary>
        public ProxyLeecherViewModel LeecherModel { get; private set; }
        /// <summary>
        /// The network statistics panel.
        /// </summary>
        public NetStatisticsViewModel StatisticsModel { get; private set; }
        /// <summary>
        /// The profile manager panel.
        /// </summary>
        public ProfileManagerViewModel ProfileManagerModel { get; private set; }
        /// <summary>
        /// The signed-in account's licence and proxy counts.
        /// </summary>
        public UserInfoProvider UserInfo { get { return UserInfoProvider.DefaultInstance(); } }
        /// <summary>
        /// The account's login and password, and its sign-in and list-load events.
        /// </summary>
        public Account Credentials { get { return AccountDataProvider.DefaultInstance().CredentialsData; } }

        #endregion

        #region Profiles

        /// <summary>
        /// One card a profile, rebuilt whenever the profile storage changes.
        /// </summary>
        public IEnumerable<ProfileUiBundle> ProfileBundles
        {
            get { return profileBundles; }
        }

        void RebuildProfileBundles()
        {
            Action rebuild = () =>
            {
                profileBundles.Clear();
                foreach (Profile p in ProfileStorage.DefaultInstance().Profiles.ToList())
                {
                    ProfileUiBundle bundle = new ProfileUiBundle { ParentModel = this };
                    bundle.Profile = p;
                    bundle.PauseCommand = ToggleProfilePausedState;
                    bundle.ObtainCommand = new DelegateCommand(() => ObtainFromSelectedLocation(bundle), () => ProxyTreeSelectedItem != null);
                    profileBundles.Add(bundle);
                }
            };
            RunOnUi(rebuild);
        }

        /// <summary>
        /// Queues an action on the window's thread; App sets it with the main dispatcher.
        /// </summary>
        public static Action<Action> BeginOnUiThread;

        /// <summary>
        /// Runs the action on the window's thread, or at once while there is no window.
        /// </summary>
        static void RunOnUi(Action action)
        {
            if (BeginOnUiThread == null)
            {
                action();
            }
            else
            {
                BeginOnUiThread(action);
            }
        }

        string profileFilterText = string.Empty;
        /// <summary>
        /// Cards show only the applications whose name or path holds this text.
        /// </summary>
        public string ProfileFilterText
        {
            get { return profileFilterText; }
            set
            {
                profileFilterText = value ?? string.Empty;
                OnPropertyChanged("ProfileFilterText");
                foreach (ProfileUiBundle bundle in profileBundles)
                {
                    bundle.Profile.OnPropertyChanged("Applications");     // each card refills itself by the filter
                }
            }
        }

        ICommand clearProfileFilter;
        /// <summary>
        /// Empties the profile filter, so the cards show every application again.
        /// </summary>
        public ICommand ClearProfileFilter
        {
            get
            {
                return clearProfileFilter ?? (clearProfileFilter = new DelegateCommand(() =>
                {
                    ProfileFilterText = string.Empty;
                }));
            }
        }

        IDragSource proxyDragSource;
        /// <summary>
        /// Rows of the own-proxy grid drag their ProxyBundle onto a profile card.
        /// </summary>
        public IDragSource ProxyDragSource
        {
            get
            {
                return proxyDragSource ?? (proxyDragSource = new DragSource<ProxyBundle>(
                    b => System.Windows.DragDropEffects.Link, b => b));
            }
        }

        ICommand pauseAllProfiles;
        /// <summary>
        /// Pauses every profile.
        /// </summary>
        public ICommand PauseAllProfiles
        {
            get
            {
                return pauseAllProfiles ?? (pauseAllProfiles = new DelegateCommand(() =>
                {
                    ProfileStorage.DefaultInstance().Profiles.ToList().ForEach(p => p.PauseProfile());
                }));
            }
        }

        ICommand resumeAllProfiles;
        /// <summary>
        /// Resumes every profile.
        /// </summary>
        public ICommand ResumeAllProfiles
        {
            get
            {
                return resumeAllProfiles ?? (resumeAllProfiles = new DelegateCommand(() =>
                {
                    ProfileStorage.DefaultInstance().Profiles.ToList().ForEach(p => p.ResumeProfile());
                }));
            }
        }

        ICommand removeNotExistingApplications;
        /// <summary>
        /// Drops the applications whose program is no longer on the disk.
        /// </summary>
        public ICommand RemoveNotExistingApplications
        {
            get
            {
                return removeNotExistingApplications ?? (removeNotExistingApplications = new DelegateCommand(() =>
                {
                    foreach (AppCard app in AppStorage.DefaultInstance().Applications.ToList().Where(a => !File.Exists(a.AppPath)))
                        AppStorage.DefaultInstance().RemoveApplication(app);
                }));
            }
        }

        /// <summary>
        /// Asks the user for another port for the profile, or to disable it (only with a window).
        /// </summary>
        void ProfileStorage_ProfileGateCreationError(ProfileEventArgs e)
        {
            if (BeginOnUiThread == null)
            {
                return;
            }
            BeginOnUiThread(() =>
            {
                SpecifyPortDialogViewModel model = new SpecifyPortDialogViewModel();
                Views.SpecifyPortDialog dialog = new Views.SpecifyPortDialog { DataContext = model, Title = e.profile.Name + ": " + e.Data };
                model.PortConfirmed += (s, a) =>
                {
                    e.profile.GatePort = int.Parse(a.Message);
                    dialog.Close();
                };
                model.ProfileDisabled += (s, a) =>
                {
                    e.profile.PauseProfile();
                    dialog.Close();
                };
                dialog.ShowDialog();
            });
        }

        #endregion

        #region Obtaining proxies

        /// <summary>
        /// Puts the proxy into the bundle's profile: an own proxy at once, a service proxy after
        /// the service gives it out (an internal one through its backconnect session).
        /// </summary>
        public void doUiObtainCore(ProfileUiBundle bundle, ProxyRecordBase proxy, bool isAutochange)
        {
            Profile profile = bundle.Profile;
            if (proxy is ProxyRecordOwn)
            {
                profile.InstallProxy(proxy);
                return;
            }

            string usedServers = string.Join(",", ProfileStorage.DefaultInstance().Profiles
                .Where(p => p.ProxyRecord != null && !(p.ProxyRecord is ProxyRecordOwn))
                .Select(p => p.ProxyRecord.Id.ToString()));
            try
            {
                ServiceWorker.DefaultInstance().ObtainProxy(proxy, usedServers, q => OnProxyObtained(profile, q));
            }
            catch (Exception ex)
            {
                Logger.OnUserLogMessage(profile, ex.Message);
            }
        }

        void OnProxyObtained(Profile profile, ServiceWorker.ProxyObtainQuery query)
        {
            if (!query.bSuccess)
            {
                Logger.OnUserLogMessage(profile, "Proxy not obtained: " + query.error);
                return;
            }

            UserInfoProvider info = UserInfoProvider.DefaultInstance();
            info.EscortDBProxiesRemained = query.SocksLeft;
            info.EscortDBTodayUsed = query.SocksTodayGeted;
            info.OnDataChanged();

            ProxyRecordBase record = query.proxyRecord;
            if (record is ProxyRecordInternal)
            {
                ServiceWorker.DefaultInstance().ObtainBackconnectSession(record.Id, query.RedirectServerIP, query.RedirectServerPort, s =>
                {
                    if (s.bSuccess)
                    {
                        profile.InstallProxy(record, s.sRedirectServerIP, s.nRedirectServerPort);
                    }
                    else
                    {
                        Logger.OnUserLogMessage(profile, "Session not obtained: " + s.error);
                    }
                });
            }
            else if (record is ProxyRecordInternalDevice)
            {
                profile.InstallProxy(record, query.RedirectServerIP, query.RedirectServerPort);
            }
            else
            {
                profile.InstallProxy(record);
            }
        }

        /// <summary>
        /// A profile whose proxy must change gets the best proxy its politic allows.
        /// </summary>
        void AutochangeProxy(Profile profile)
        {
            ProxyRecordBase next = ProxyRecordStorage.DefaultInstance().FindAutochangeProxy(profile.ProxyRecord, profile.ProxyAutochangePolitic);
            ProfileUiBundle bundle = profileBundles.FirstOrDefault(b => b.Profile == profile);
            if (next != null && bundle != null)
            {
                doUiObtainCore(bundle, next, true);
            }
        }

        AbstractProxyLocation proxyTreeSelectedItem;
        /// <summary>
        /// The country or region selected in the tree; the cards' obtain buttons take from it.
        /// </summary>
        public AbstractProxyLocation ProxyTreeSelectedItem
        {
            get { return proxyTreeSelectedItem; }
            set
            {
                proxyTreeSelectedItem = value;
                OnPropertyChanged("ProxyTreeSelectedItem");
            }
        }

        /// <summary>
        /// A snapshot of the tree's countries, taken anew whenever the tree changes.
        /// </summary>
        public List<Country> ProxyTreeItems
        {
            get
            {
                lock (ProxyRecordStorage.DefaultInstance().Countries)
                {
                    return ProxyRecordStorage.DefaultInstance().Countries
                        .Where(c => c.Name.IndexOf(proxyTreeFilterText, StringComparison.OrdinalIgnoreCase) >= 0
                            || c.Items.Any(r => r.Name.IndexOf(proxyTreeFilterText, StringComparison.OrdinalIgnoreCase) >= 0))
                        .ToList();
                }
            }
        }

        string proxyTreeFilterText = string.Empty;
        /// <summary>
        /// The tree shows only the countries whose name, or one of whose regions' names, holds this text.
        /// </summary>
        public string ProxyTreeFilterText
        {
            get { return proxyTreeFilterText; }
            set
            {
                proxyTreeFilterText = value ?? string.Empty;
                OnPropertyChanged("ProxyTreeFilterText");
                OnPropertyChanged("ProxyTreeItems");
            }
        }

        ICommand clearProxyTreeFilter;
        /// <summary>
        /// Empties the tree filter, so the tree shows every country again.
        /// </summary>
        public ICommand ClearProxyTreeFilter
        {
            get
            {
                return clearProxyTreeFilter ?? (clearProxyTreeFilter = new DelegateCommand(() =>
                {
                    ProxyTreeFilterText = string.Empty;
                }));
            }
        }

        /// <summary>
        /// The service proxies of the tree marked as favourite.
        /// </summary>
        public List<ProxyRecordBase> Favorites
        {
            get
            {
                lock (ProxyRecordStorage.DefaultInstance().Countries)
                {
                    return ProxyRecordStorage.DefaultInstance().Countries.SelectMany(c => c.Items).SelectMany(r => r.Items)
                        .Where(r => r.IsFavorite && !(r is ProxyRecordOwn)).ToList();
                }
            }
        }

        ICommand toggleFavorite;
        /// <summary>
        /// Adds the service proxy given to the favourites, or takes it out of them.
        /// </summary>
        public ICommand ToggleFavorite
        {
            get
            {
                return toggleFavorite ?? (toggleFavorite = new DelegateCommand<ProxyRecordBase>((r) =>
                {
                    ServiceWorker.DefaultInstance().Favorites(r, !r.IsFavorite);
                    r.IsFavorite = !r.IsFavorite;
                    OnPropertyChanged("Favorites");
                }, (r) =>
                {
                    return r != null && !(r is ProxyRecordOwn);
                }));
            }
        }

        ICommand blockProxy;
        /// <summary>
        /// Puts the service proxy given on the block list; once the service has answered, the list is loaded again without it.
        /// </summary>
        public ICommand BlockProxy
        {
            get
            {
                return blockProxy ?? (blockProxy = new DelegateCommand<ProxyRecordBase>((r) =>
                {
                    ServiceWorker.DefaultInstance().Blocklist(r, true, result => LoadList());
                }, (r) =>
                {
                    return r != null && !(r is ProxyRecordOwn);
                }));
            }
        }

        ICommand checkProxyInDNBL;
        /// <summary>
        /// Asks the service whether the proxy given is listed in the DNBLs; the answer goes into the record.
        /// </summary>
        public ICommand CheckProxyInDNBL
        {
            get
            {
                return checkProxyInDNBL ?? (checkProxyInDNBL = new DelegateCommand<ProxyRecordBase>((r) =>
                {
                    ServiceWorker.DefaultInstance().CheckInDNBL(r, q => { });
                }, (r) =>
                {
                    return r != null;
                }));
            }
        }

        /// <summary>
        /// A card's obtain button takes the best proxy of the location selected in the tree.
        /// </summary>
        void ObtainFromSelectedLocation(ProfileUiBundle bundle)
        {
            IEnumerable<Region> regions = proxyTreeSelectedItem is Country
                ? ((Country)proxyTreeSelectedItem).Items
                : new[] { proxyTreeSelectedItem as Region };
            ProxyRecordBase best = regions.Where(r => r != null).SelectMany(r => r.Items)
                .OrderBy(r => r, new ProxyRecordBaseAutochangeComparer()).FirstOrDefault();
            if (best != null)
            {
                doUiObtainCore(bundle, best, false);
            }
        }

        #endregion

        #region Sign-in

        bool isAutoLoginEnabled;
        /// <summary>
        /// Sign in at start with the saved credentials; kept with them in the credentials file.
        /// </summary>
        public bool IsAutoLoginEnabled
        {
            get { return isAutoLoginEnabled; }
            set
            {
                isAutoLoginEnabled = value;
                OnPropertyChanged("IsAutoLoginEnabled");
            }
        }

        bool isLoginInProgress;
        /// <summary>
        /// True while a sign-in waits for the service's answer; UiLogin is disabled meanwhile.
        /// </summary>
        public bool IsLoginInProgress
        {
            get { return isLoginInProgress; }
            set
            {
                isLoginInProgress = value;
                OnPropertyChanged("IsLoginInProgress");
            }
        }

        ICommand toggleAccountLoginVisibility;
        /// <summary>
        /// Shows the Login popup, or closes it when it is shown.
        /// </summary>
        public ICommand ToggleAccountLoginVisibility
        {
            get
            {
                return toggleAccountLoginVisibility ?? (toggleAccountLoginVisibility = new DelegateCommand(() =>
                {
                    TogglePopup.Execute("Login");
                }));
            }
        }

        ICommand uiLogin;
        /// <summary>
        /// Signs in from the window; not while a sign-in is in progress.
        /// </summary>
        public ICommand UiLogin
        {
            get
            {
                return uiLogin ?? (uiLogin = new DelegateCommand(() =>
                {
                    Login();
                }, () =>
                {
                    return !IsLoginInProgress;
                }));
            }
        }

        /// <summary>
        /// Signs in with the credentials of the account provider.
        /// </summary>
        public void Login()
        {
            IsLoginInProgress = true;
            ServiceWorker.DefaultInstance().Login(OnLoginEnd, Credentials.Login, Credentials.Password);
        }

        void OnLoginEnd(ServiceWorker.LoginQuery query)
        {
            IsLoginInProgress = false;
            if (!query.bSuccess)
            {
                ShowMessage("Sign-in failed: " + query.error);
                Credentials.OnLoginFailed();
                return;
            }

            UserInfoProvider info = UserInfoProvider.DefaultInstance();
            info.AccountName = Credentials.Login;
            info.License = query.License;
            info.LicenseExpired = query.LicenseExpired;
            info.EscortDBExpired = query.EscortDBExpired;
            info.EscortDBLicense = query.EscortDBLicense;
            info.EscortDBProxiesRemained = query.EscortDBProxiesRemained;
            info.EscortDBTodayUsed = query.EscortDBTodayUsed;
            info.IsAccountActive = true;
            info.OnDataChanged();

            if (ShownPopup == "Login")
            {
                ShownPopup = null;
            }
            Credentials.OnLoginCompleted(query.EscortShowURL);
            LoadList();
        }

        ICommand logout;
        /// <summary>
        /// Signs out: the session ends, the service's proxies leave the tree and the account is shown
        /// inactive.
        /// </summary>
        public ICommand Logout
        {
            get
            {
                return logout ?? (logout = new DelegateCommand(() =>
                {
                    ServiceWorker.DefaultInstance().ClearSession();
                    ProxyRecordStorage.DefaultInstance().ClearServiceRecords();
                    ProxyRecordStorage.DefaultInstance().OnPropertyChanged("Countries");
                    UserInfoProvider.DefaultInstance().IsAccountActive = false;
                    UserInfoProvider.DefaultInstance().OnDataChanged();
                    ShownPopup = null;
                }));
            }
        }

        ICommand refreshAfterChangedDomain;
        /// <summary>
        /// After another server is chosen: a new session there, then the list again.
        /// </summary>
        public ICommand RefreshAfterChangedDomain
        {
            get
            {
                return refreshAfterChangedDomain ?? (refreshAfterChangedDomain = new DelegateCommand(() =>
                {
                    ServiceWorker.DefaultInstance().ClearSession();
                    if (!string.IsNullOrEmpty(Credentials.Login))
                    {
                        Login();
                    }
                }));
            }
        }

        void LoadCredentials()
        {
            try
            {
                XElement account = XElement.Load(CredentialsFile);
                Credentials.Login = account.Attribute("login").Value;
                Credentials.Password = account.Attribute("password").Value;
                IsAutoLoginEnabled = bool.Parse(account.Attribute("autologin").Value);
            }
            catch (Exception ex)
            {
                "No saved credentials: {0}".ToLog(ex.Message);
            }
        }

        /// <summary>
        /// Keeps the login and password (with auto-login) for the next start.
        /// </summary>
        public void SaveCredentials()
        {
            try
            {
                new XElement("account",
                    new XAttribute("login", Credentials.Login ?? string.Empty),
                    new XAttribute("password", Credentials.Password ?? string.Empty),
                    new XAttribute("autologin", IsAutoLoginEnabled)).Save(CredentialsFile);
            }
            catch (Exception ex)
            {
                "Credentials not saved: {0}".ToLog(ex.Message);
            }
        }

        #endregion

        #region Proxy list

        /// <summary>
        /// The country filter: every country (0 default, 2 all) or the selected ones (1 custom).
        /// </summary>
        public int TypeLoadCountries
        {
            get { return Settings.Default.TypeLoadCountries; }
            set
            {
                Settings.Default.TypeLoadCountries = value;
                OnPropertyChanged("TypeLoadCountries");
                CustomFilterActivation();
            }
        }

        /// <summary>
        /// The countries to tick for the custom filter, each with its count of proxies.
        /// </summary>
        public IEnumerable<CountryLoadFilterItem> CountryFilterItems
        {
            get { return countryFilterItems; }
        }

        /// <summary>
        /// Loads the list again with the filter now chosen.
        /// </summary>
        public void CustomFilterActivation()
        {
            if (ServiceWorker.DefaultInstance().IsLogedIn)
            {
                LoadList();
            }
        }

        /// <summary>
        /// Number of the newest list load; the callbacks of an older one change nothing.
        /// </summary>
        int nListLoad;
        readonly object listLoadLock = new object();

        /// <summary>
        /// Loads the service's proxy list into the tree, with the countries the filter chooses.
        /// </summary>
        public void LoadList()
        {
            string filter = Settings.Default.TypeLoadCountries == 1 ? Settings.Default.SelectedCountries : string.Empty;
            int nLoad;
            lock (listLoadLock)
            {
                nLoad = ++nListLoad;
            }
            Action<Action> ifNewest = action =>
            {
                lock (listLoadLock)
                {
                    if (nLoad == nListLoad)
                    {
                        action();
                    }
                }
            };
            try
            {
                ServiceWorker.DefaultInstance().LoadList(filter, q => ifNewest(() => OnLoadListEnd(q)),
                    (q, count) => ifNewest(ProxyRecordStorage.DefaultInstance().ClearServiceRecords),
                    (q, line) => ifNewest(() => ProxyRecordStorage.DefaultInstance().AddServiceRecord(line)));
            }
            catch (Exception ex)
            {
                Credentials.OnLoadProxyListFailed(ex.Message);
            }
        }

        void OnLoadListEnd(ServiceWorker.ProxyListLoadQuery query)
        {
            if (!query.bSuccess)
            {
                Credentials.OnLoadProxyListFailed(query.error);
                return;
            }
            ProxyRecordStorage.DefaultInstance().OnPropertyChanged("Countries");
            RunOnUi(UpdateCountryFilterItems);
        }

        /// <summary>
        /// Every country the service has listed so far, with its count of proxies now.
        /// </summary>
        void UpdateCountryFilterItems()
        {
            foreach (Country country in ProxyTreeItems)
            {
                int amount = country.Items.Sum(r => r.Items.Count);
                CountryLoadFilterItem item = countryFilterItems.FirstOrDefault(i => i.Code == country.CountryCode);
                if (item != null)
                {
                    item.Amount = amount;
                }
                else
                {
                    countryFilterItems.Add(new CountryLoadFilterItem(country.CountryCode, country.Name,
                        Settings.Default.SelectedCountries.Split(',').Contains(country.CountryCode), amount));
                }
            }
        }

        #endregion

        #region Layout

        string shownPanel = "Profiles";
        /// <summary>
        /// The panel on the right: Profiles, Statistics, OwnProxies or Leecher.
        /// </summary>
        public string ShownPanel
        {
            get { return shownPanel; }
            set
            {
                shownPanel = value;
                OnPropertyChanged("ShownPanel");
            }
        }

        ICommand showPanel;
        /// <summary>
        /// Shows the panel named by the parameter.
        /// </summary>
        public ICommand ShowPanel
        {
            get
            {
                return showPanel ?? (showPanel = new DelegateCommand<string>((p) =>
                {
                    ShownPanel = p;
                }));
            }
        }

        string shownPopup;
        /// <summary>
        /// The popup shown over the window: Login, Account, Statistic, Tools or Favorites; null for none.
        /// </summary>
        public string ShownPopup
        {
            get { return shownPopup; }
            set
            {
                shownPopup = value;
                OnPropertyChanged("ShownPopup");
            }
        }

        ICommand togglePopup;
        /// <summary>
        /// Shows the popup named by the parameter, or closes it when it is the one shown.
        /// </summary>
        public ICommand TogglePopup
        {
            get
            {
                return togglePopup ?? (togglePopup = new DelegateCommand<string>((p) =>
                {
                    ShownPopup = ShownPopup == p ? null : p;
                }));
            }
        }

        List<string> privateStatisticLines = new List<string>();
        /// <summary>
        /// The account's statistics as the service gives them, a line each.
        /// </summary>
        public List<string> PrivateStatisticLines
        {
            get { return privateStatisticLines; }
        }

        ICommand showPrivateStatistics;
        /// <summary>
        /// Asks the service for the account's statistics and shows them in the Statistic popup.
        /// </summary>
        public ICommand ShowPrivateStatistics
        {
            get
            {
                return showPrivateStatistics ?? (showPrivateStatistics = new DelegateCommand(() =>
                {
                    ServiceWorker.DefaultInstance().PrivateStatistics(result =>
                    {
                        privateStatisticLines = result.Split(new[] { Environment.NewLine },
                            StringSplitOptions.RemoveEmptyEntries).ToList();
                        OnPropertyChanged("PrivateStatisticLines");
                        ShownPopup = "Statistic";
                    });
                }));
            }
        }

        /// <summary>
        /// Whether the full bar is shown rather than the compact one; kept in the settings.
        /// </summary>
        public bool IsFullBarNeeded
        {
            get { return Settings.Default.isFullBarNeeded; }
        }

        /// <summary>
        /// Switches between the full and the compact bar.
        /// </summary>
        public void SwapPanels()
        {
            Settings.Default.isFullBarNeeded = !Settings.Default.isFullBarNeeded;
            OnPropertyChanged("IsFullBarNeeded");
        }

        /// <summary>
        /// Shows the message to the user; without a window it goes to the log only.
        /// </summary>
        void ShowMessage(string message)
        {
            Logger.OnUserLogMessage(this, message);
            if (BeginOnUiThread != null)
            {
                BeginOnUiThread(() => System.Windows.MessageBox.Show(message));
            }
        }

        #endregion
    }
}
