/*
 * Backs a network-statistics view. It keeps a log text built from Logger messages and exposes
 * DataSource, whose list depends on the selected profile and a presentation mode. ProfileStorage
 * updates and property changes on the selected profile and its AppCard objects raise change
 * notifications, and each read of the list getters builds a new list. ProfileSelectorSource puts a
 * placeholder profile in front of the stored profiles; selecting it lists every profile and turns
 * off log filtering. The first read of ProfileSelectorSource restores the selection saved in
 * settings, and Mode writes each change back to the settings object.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.ComponentModel;
using System.Windows.Input;

using BrireNex.Commands;
using BrireNex.Core.Classes;
using BrireNex.Core.Types;
using BrireNex.Core.Interfaces;

using SSCCore = BrireNex.SSCCore;


namespace BrireNex.ViewModels
{
    public class NetStatisticsViewModel : ViewModelBase
    {

        public NetStatisticsViewModel()
        {
            ProfileStorage.DefaultInstance().DataUpdated += NetStatisticsViewModel_DataUpdated;

            try
            {
                // The field is written directly rather than through Mode, so loading does not
                // write the value back to settings; a missing or unparsable setting throws and
                // lands in the catch below.
                mode = (PresentationMode)Enum.Parse(typeof(PresentationMode), Properties.Settings.Default.SdPresentationMode);
            }
            catch
            {
                mode = PresentationMode.ByApplication;
            }

            Logger.UserLogMessage += new EventHandler<SSCCore.Types.MessageEventArgs>(Logger_UserLogMessage);

        }

        /// <summary>
        /// BeginInvoke queues the update on CommonStorage.MainDispatcher, so LogData is changed on
        /// that dispatcher's thread. Each entry is prepended, so the newest message comes first.
        /// Senders other than Profile, AppCard or ProfileGate add nothing, and any exception inside
        /// the queued action is swallowed.
        /// </summary>
        void Logger_UserLogMessage(object sender, SSCCore.Types.MessageEventArgs e)
        {
            CommonStorage.MainDispatcher.BeginInvoke(new Action(() =>
            {
                try
                {

                    if (!isFlagsEnabled)
                    {
                        if (sender is Profile)
                        {
                            // Example: a message "started" from a profile named Home becomes
                            // "[Home] started", then a newline, then the older text.
                            LogData =
                                "[{0}] {1}".FormatFor(((Profile)sender).Name, e.Message) +
                                Environment.NewLine + LogData;
                        }
                        else if (sender is AppCard)
                        {
                            LogData =
                                "[App: {0}; Profile {1}] {2}".FormatFor(((AppCard)sender).AppName, ((AppCard)sender).Owner.Name, e.Message) +
                                Environment.NewLine + LogData;
                        }
                        else if (sender is ProfileGate)
                        {
                            Profile targetProfile = null;
                            try
                            {
                                // First throws when no stored profile has the gate's server port;
                                // the empty catch leaves targetProfile null, which selects the
                                // unknown-profile text below.
                                targetProfile = ProfileStorage.DefaultInstance().Profiles.First(x => x.GatePort == ((ProfileGate)sender).GetServerPort);
                            }
                            catch { }

                            if (targetProfile != null)
                            {
                                LogData =
                                    "[{0}] {1}".FormatFor(targetProfile.Name, e.Message) +
                                    Environment.NewLine + LogData;
                            }
                            else
                            {
                                LogData =
                                    "[unknown profile] {0}".FormatFor(e.Message) +
                                    Environment.NewLine + LogData;
                            }
                        }
                        
                    }
                    else
                    {
                        // Flags was enabled
                        if (sender is Profile && ((Profile)sender).GatePort == SelectedProfile.GatePort)
                        {
                            // With flags on, a message is kept only when its source's gate port
                            // equals SelectedProfile.GatePort.
                            LogData =
                                "[{0}] {1}".FormatFor(((Profile)sender).Name, e.Message) +
                                Environment.NewLine + LogData;
                        }
                        else if (sender is AppCard && ((AppCard)sender).Owner.GatePort == SelectedProfile.GatePort)
                        {
                            LogData =
                                "[App: {0}; Profile {1}] {2}".FormatFor(((AppCard)sender).AppName, ((AppCard)sender).Owner.Name, e.Message) +
                                Environment.NewLine + LogData;
                        }
                        else if (sender is ProfileGate && ((ProfileGate)sender).GetServerPort == SelectedProfile.GatePort)
                        {
                            // The port already matches the selected profile here, yet the name
                            // still comes from the first stored profile with that port, with the
                            // unknown-profile text if none is found.
                            Profile targetProfile = null;
                            try
                            {
                                targetProfile = ProfileStorage.DefaultInstance().Profiles.First(x => x.GatePort == ((ProfileGate)sender).GetServerPort);
                            }
                            catch { }

                            if (targetProfile != null)
                            {
                                LogData =
                                    "[{0}] {1}".FormatFor(targetProfile.Name, e.Message) +
                                    Environment.NewLine + LogData;
                            }
                            else
                            {
                                LogData =
                                    "[unknown profile] {0}".FormatFor(e.Message) +
                                    Environment.NewLine + LogData;
                            }
                        }
                    }

                }
                catch { }
            }));
        }

        /// <summary>
        /// Both lists are re-announced because their getters rebuild from ProfileStorage on each
        /// read.
        /// </summary>
        void NetStatisticsViewModel_DataUpdated(object sender, EventArgs e)
        {
            OnPropertyChanged("DataSource");
            OnPropertyChanged("ProfileSelectorSource");
        }

        string logData = string.Empty;
        public string LogData
        {
            get
            {
                return logData;
            }

            set
            {
                // The text is stored before Counter is bumped so that a trim in Counter works on
                // the new text; the notification is raised first, so the view shows the untrimmed
                // text until the next change.
                logData = value;
                OnPropertyChanged("LogData");
                Counter++;
            }
        }

        /// <summary>
        /// Counts LogData writes since the last trim, including clears.
        /// </summary>
        byte counter;
        byte Counter
        {
            get
            {
                return counter;
            }

            set
            {
                counter = value;
                try
                {
                    // Trimming happens on the 255th write after a reset. Because entries are
                    // prepended, keeping the first half keeps the newest ones: a 1000-character
                    // log keeps characters 0 to 499. Only the field changes here, so no
                    // notification reports the trim.
                    if (counter >= byte.MaxValue)
                    {
                        logData = logData.Remove(logData.Length / 2);
                        counter = 0;
                    }
                }
                catch
                {
                    // Reached when logData is null, since Remove then throws; the text is reset to
                    // empty.
                    logData = string.Empty;
                    counter = 0;
                }
            }
        }

        DelegateCommand clearLog;
        private void doClearLog()
        {
            // Clearing goes through the property so the view is notified and the counter still
            // advances.
            LogData = string.Empty;
        }
        public ICommand ClearLog
        {
            get
            {
                // The command is created on first read and the same instance is returned
                // afterwards.
                if (clearLog == null)
                {
                    clearLog = new DelegateCommand(new Action(() => { doClearLog(); }));
                }

                return clearLog;
            }
        }

        /// <summary>
        /// Stays true until ProfileSelectorSource is first read; that read restores the saved
        /// selection and clears it.
        /// </summary>
        bool isInit = true;

        private enum PresentationMode
        {
            ByApplication,
            ByProcess,
            ByConnection
        }
        private PresentationMode mode;
        private PresentationMode Mode
        {
            get
            {
                return mode;
            }

            set
            {
                mode = value;
                // Only the settings object is updated here; writing it to disk is left to whatever
                // saves the settings.
                Properties.Settings.Default.SdPresentationMode = mode.ToString();
            }
        }

        Profile selectedProfile;
        /// <summary>
        /// True while a real profile is selected; Logger_UserLogMessage then keeps only messages
        /// tied to that profile's gate port.
        /// </summary>
        bool isFlagsEnabled;
        public bool IsFlagsEnabled
        {
            get
            {
                return isFlagsEnabled;
            }
            set
            {
                isFlagsEnabled = value;
                OnPropertyChanged("IsFlagsEnabled");
            }
        }

        public Profile SelectedProfile
        {
            get
            {
                return selectedProfile;
            }
            set
            {
                if (selectedProfile != null)
                {
                    try
                    {
                        // Unsubscribe from the previous profile and its application cards before
                        // replacing it, so their changes no longer refresh this view.
                        selectedProfile.PropertyChanged -= SelectedProfile_PropertyChanged;
                        foreach (AppCard app in selectedProfile.Applications)
                            app.PropertyChanged -= app_PropertyChanged;
                    } catch {}
                }

                selectedProfile = value;

                // Assigning null skips both branches, so IsFlagsEnabled and the saved name keep
                // their previous values.
                if (SelectedProfile != null)
                {
                    // Check if nothing selected
                    if (SelectedProfile.Name == DUMMY_PROFILE_NAME && SelectedProfile.Gate == null)
                    {
                        IsFlagsEnabled = false;
                        // Saving an empty name makes the next start select the placeholder, which
                        // sits at index 0 of the selector list.
                        Properties.Settings.Default.SdSelectedProfile = string.Empty;
                    }
                    else
                    {
                        // Only a real profile gets this subscription; its application cards are
                        // subscribed by the Applications and Processes getters.
                        selectedProfile.PropertyChanged += SelectedProfile_PropertyChanged;
                        IsFlagsEnabled = true;
                        Properties.Settings.Default.SdSelectedProfile = selectedProfile.Name;
                    }
                }

                OnPropertyChanged("SelectedProfile");
                OnPropertyChanged("DataSource");
            }
        }

        private void SelectedProfile_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the applications view depends on the profile's application list; the process
            // view refreshes through app_PropertyChanged.
            if (e.PropertyName == "Applications" && Mode == PresentationMode.ByApplication)
            {
                OnPropertyChanged("DataSource");
            }
        }

        /// <summary>
        /// Flattens the processes of unpaused application cards into one list and returns null for
        /// the placeholder.
        /// </summary>
        public IEnumerable<NetStatProvider> Processes
        {
            get
            {
                if (SelectedProfile != null)
                    if (SelectedProfile.Name == DUMMY_PROFILE_NAME && SelectedProfile.Gate == null) { return null; }

                List<NetStatProvider> processesTemporary = new List<NetStatProvider>();

                foreach (AppCard card in SelectedProfile.Applications)
                {
                    // Every card is subscribed once, as in Applications, so a change of its
                    // processes refreshes the list.
                    card.PropertyChanged -= app_PropertyChanged;
                    card.PropertyChanged += app_PropertyChanged;
                    // Only IsPaused is checked here; Applications also requires IsWorking.
                    if (!card.IsPaused)
                    {
                        foreach (ProcessCard process in card.Processes)
                        {
                            processesTemporary.Add(process);
                        }
                    }
                }

                return processesTemporary;
            }
        }

        /// <summary>
        /// Rebuilt on every read of Applications.
        /// </summary>
        List<NetStatProvider> applicationsTemporary;
        public IEnumerable<NetStatProvider> Applications
        {
            get
            {
                if (SelectedProfile != null)
                {
                    if (SelectedProfile.Name == DUMMY_PROFILE_NAME && SelectedProfile.Gate == null) { return null; }

                    //Before leaving, unregister from app property changes.
                    foreach (AppCard app in SelectedProfile.Applications)
                        app.PropertyChanged -= app_PropertyChanged;
                }

                applicationsTemporary = new List<NetStatProvider>();
                // Every card is subscribed, including those not working, so a card that starts
                // working raises IsWorking and refreshes the view.
                foreach (AppCard app in SelectedProfile.Applications)
                {
                    //Welcoming new app
                    app.PropertyChanged += app_PropertyChanged;

                    // Only working, unpaused cards are listed.
                    if (app.IsWorking && !app.IsPaused)
                        applicationsTemporary.Add(app);
                }

                return applicationsTemporary;
            }
        }

        /// <summary>
        /// The mode decides which card change matters: IsWorking in the applications view,
        /// Processes in the process view; the connection view ignores all of them.
        /// </summary>
        void app_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {

            switch (Mode)
            {
                case PresentationMode.ByApplication:
                    if (e.PropertyName == "IsWorking")
                    {
                        OnPropertyChanged("DataSource");
                    }
                    break;

                case PresentationMode.ByProcess:
                    if (e.PropertyName == "Processes")
                    {
                        OnPropertyChanged("DataSource");
                    }
                    break;

                default:
                
                    break;
            }
            
        }

        /// <summary>
        /// Listed as DataSource while the placeholder is selected.
        /// </summary>
        public IEnumerable<NetStatProvider> Profiles
        {
            get
            {
                // Temporary one, we copy it with an enumerator. We really don't want to use x:array.
                List<NetStatProvider> profilesTemporary = new List<NetStatProvider>(ProfileStorage.DefaultInstance().Profiles.Count);

                foreach (Profile profile in ProfileStorage.DefaultInstance().Profiles)
                {
                    profilesTemporary.Add(profile);
                }

                return profilesTemporary;
            }
        }

        public IEnumerable<NetStatProvider> ProfileSelectorSource
        {
            get
            {
                // Temporary one, we copy it with an enumerator. We really don't want to use x:array.
                List<NetStatProvider> profilesTemporary = new List<NetStatProvider>(ProfileStorage.DefaultInstance().Profiles.Count);

                // The placeholder has a null Gate, which together with its name marks it as
                // "nothing selected" throughout this class.
                Profile profileDummy = new Profile();
                profileDummy.Gate = null;
                profileDummy.Name = DUMMY_PROFILE_NAME;

                profilesTemporary.Add(profileDummy);

                foreach (Profile profile in ProfileStorage.DefaultInstance().Profiles)
                {
                    profilesTemporary.Add(profile);
                }

                if (isInit)
                {
                    // The saved name is compared with every entry, including the placeholder; if
                    // none matches, SelectedProfile stays null and DataSource returns null.
                    if (Properties.Settings.Default.SdSelectedProfile != string.Empty)
                    {
                        foreach (Profile profile in profilesTemporary)
                        {
                            if (profile.Name == Properties.Settings.Default.SdSelectedProfile)
                            {
                                // Setting SelectedProfile inside this getter raises its
                                // notifications while the view is still reading the selector list.
                                SelectedProfile = profile;
                                break;
                            }
                        }
                    }
                    else
                    {
                        // Index 0 always holds the placeholder, so with no saved name the
                        // placeholder is selected.
                        SelectedProfile = (Profile)profilesTemporary[0];
                    }

                    isInit = false;
                }

                return profilesTemporary;
            }
        }

        /// <summary>
        /// All three flags are announced together so that each bound control refreshes, along with
        /// the list for the new mode.
        /// </summary>
        void NotifyAboutFlagUpdates()
        {
            OnPropertyChanged("IsViewByApp");
            OnPropertyChanged("IsViewByCon");
            OnPropertyChanged("IsViewByProc");
            OnPropertyChanged("DataSource");
        }

        public bool IsViewByApp
        {
            get
            {
                return Mode == PresentationMode.ByApplication;
            }
            set
            {
                // False leaves Mode unchanged; only true switches the mode, and the flags are
                // re-announced either way.
                if (value)
                {
                    Mode = PresentationMode.ByApplication;
                }

                NotifyAboutFlagUpdates();
            }
        }

        public bool IsViewByProc
        {
            get
            {
                return Mode == PresentationMode.ByProcess;
            }
            set
            {
                if (value)
                {
                    Mode = PresentationMode.ByProcess;
                }

                NotifyAboutFlagUpdates();
            }
        }

        public bool IsViewByCon
        {
            get
            {
                return Mode == PresentationMode.ByConnection;
            }
            set
            {
                if (value)
                {
                    Mode = PresentationMode.ByConnection;
                }

                NotifyAboutFlagUpdates();
            }
        }

        public IEnumerable<NetStatProvider> DataSource
        {
            get
            {
                // check if nothing selected
                if (SelectedProfile != null)
                {
                    
                    // With the placeholder selected, every stored profile is listed instead of
                    // per-profile data.
                    if (SelectedProfile.Name == DUMMY_PROFILE_NAME && SelectedProfile.Gate == null) { 
                        return Profiles;
                    }
                    
                    switch (Mode)
                    {
                        case PresentationMode.ByApplication:
                            return Applications;

                        case PresentationMode.ByProcess:
                            return Processes;

                        // No list exists for the connection view, so the view receives null.
                        case PresentationMode.ByConnection:
                            return null;

                        default:
                            return null;
                    }
                    
                    
                }
                return null;
            }
        }

        /// <summary>
        /// Name given to the placeholder entry; a real profile with this name is told apart only by
        /// having a non-null Gate.
        /// </summary>
        const string DUMMY_PROFILE_NAME = "Profiles";

    }

}
