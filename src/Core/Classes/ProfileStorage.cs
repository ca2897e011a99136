namespace BrireNex.Core.Classes
{
    using System;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml.Linq;
    using BrireNex.Core.Interfaces;
    using BrireNex.Core.Types;
    using BrireNex.Properties;
    using BrireNex.SSCCore.Types;

    /// <summary>
    ///     Needed for storing and managing profiles.
    /// </summary>
    public class ProfileStorage : IStorage
    {
        /// <summary>
        ///     Lock object.
        /// </summary>
        private static object locker = new object();

        /// <summary>
        ///     Storage instance
        /// </summary>
        private static ProfileStorage _instance = null;

        /// <summary>
        ///     Collection of all profiles
        /// </summary>
        private ObservableCollection<Profile> profiles = new ObservableCollection<Profile>();

        /// <summary>
        ///     Initializes a new instance of the <see cref="ProfileStorage" /> class.
        /// </summary>
        private ProfileStorage()
        {
            // The constructor is private. Instances come only from DefaultInstance, and Init
            // starts the default gate.
            this.Init(); // Initialize new storage and all related objects
        }

        /// <summary>
        ///     Returns instance of singleton.
        /// </summary>
        /// <returns>Profile list instance</returns>
        public static ProfileStorage DefaultInstance()
        {
            // The lock makes only one thread create the instance, since the constructor starts the
            // default gate server.
            lock (locker)
            {
                if (_instance == null)
                {
                    _instance = new ProfileStorage();
                }
            }

            return _instance;
        }

        /// <summary>
        ///     Initializes the storage with the default profile.
        /// </summary>
        private void Init()
        {
            // The default profile has to be added first so that it lands at index 0, which
            // DefaultProfile reads.
            this.AddProfile(new Profile(true)); // Automatic adding default profile on init

            this.DefaultProfile.Name = TextResources.DefaultProfileName; // Default name for it
            this.DefaultProfile.IsActive = true; // Always active
            this.DefaultProfile.SocksificationRule = this.GetDefaultRule(); // default rule
            // The default profile shares the gate object from ProxyStorage.DefaultGate.
            // BuildProfileWithDefaults hands out that same gate.
            this.DefaultProfile.Gate = ProxyStorage.DefaultInstance().DefaultGate; // Default gate (default profile needed gate).
            this.DefaultProfile.Gate.StartServer(); // Starting default gate server
        }

        /// <summary>
        ///     Gets or sets default profile (all not binded apps with it).
        /// </summary>
        /// <value>The default.</value>
        public Profile DefaultProfile
        {
            get
            {
                // The default profile always sits at index 0. Init adds it first, Clear puts it
                // back first, and SaveToFile skips index 0 for that reason, so nothing may insert
                // ahead of it.
                return this.profiles[0];
            }

            set
            {
                this.profiles[0] = value;
            }
        }

        /// <summary>
        ///     Gets profiles
        /// </summary>
        /// <value>Profiles collection.</value>
        public ObservableCollection<Profile> Profiles
        {
            get
            {
                return this.profiles;
            }
        }

        /// <summary>
        ///     Clears the specified storage.
        /// </summary>
        public void Clear()
        {
            lock (this.profiles)
            {
                Profile buf = this.DefaultProfile;
                // Clear keeps the default profile. After this call the collection holds exactly
                // one item, the same default profile object, with its gate still running. Its
                // applications are not removed here. The dropped profiles' own gates are stopped
                // and their ports freed.
                foreach (Profile dropped in this.profiles)
                {
                    this.ReleaseOwnGate(dropped);
                }

                this.profiles.Clear();
                this.profiles.Add(buf);
            }
        }

        /// <summary>
        ///     Upload speed
        /// </summary>
        public double Upload
        {
            // Totals are summed over every profile, including the default one.
            get
            {
                double res = 0;
                foreach (var profile in this.Profiles)
                {
                    res += profile.Upload;
                }

                return res;
            }
        }

        /// <summary>
        ///     Download speed
        /// </summary>
        public double Download
        {
            get
            {
                double res = 0;
                foreach (var profile in this.Profiles)
                {
                    res += profile.Download;
                }

                return res;
            }
        }

        /// <summary>
        /// Find application owner
        /// </summary>
        /// <param name="application">Application to search</param>
        /// <returns>Return owner profile</returns>
        public Profile FindApplicationProfile(AppCard application)
        {
            // A null application gives null. Otherwise this returns the card's Owner, which may
            // itself be null.
            if (application == null)
            { // If application not found, then return null
                return null;
            }

            if (application.Owner != null)
            {
                return application.Owner;
            }

            return null;
        }

        /// <summary>
        ///     Moves app to profile.
        /// </summary>
        /// <param name="source">Source profile.</param>
        /// <param name="destination">The destination profile</param>
        /// <param name="application">Application to move.</param>
        public void MoveAppToProfile(Profile source, Profile destination, AppCard application)
        {
            // The applications collection is locked so an owner change does not race with other
            // code walking the application list.
            lock (AppStorage.DefaultInstance().Applications)
            {
                // When source and destination are the same, nothing happens.
                if (source == destination) // If same, then no need to move
                {
                    return;
                }

                // Only an application actually listed in the source profile is moved. Otherwise
                // the call does nothing.
                if (source.Applications.Contains(application)) // Each app can be only in one profile
                {
                    // Ownership lives on the card. Changing Owner is the whole move, and the card
                    // takes the destination's DNS override setting.
                    application.Owner = destination; // just replace owner, because all applications are fully managed by this app
                    application.IsOverrideDns = destination.IsOverrideDns; // and apply dns override setting
                }
            }
        }

        /// <summary>
        ///     Merges the profiles.
        /// </summary>
        /// <param name="source">Source profile.</param>
        /// <param name="destination">The destination profile</param>
        public void MergeProfiles(Profile source, Profile destination)
        {
            lock (this.profiles)
            {
                lock (AppStorage.DefaultInstance().Applications)
                {
                    if (source == destination) // same profiles = no need to merge + exceptions.
                    {
                        return;
                    }

                    lock (AppStorage.DefaultInstance().Applications)
                    {
                        foreach (AppCard a in AppStorage.DefaultInstance().Applications)
                        {
                            // Applications are chosen by their Owner field, not by
                            // source.Applications.
                            if (a.Owner == source)
                            {
                                this.MoveAppToProfile(source, destination, a); // just move all apps to new destination
                            }
                        }
                    }

                    // A failure to stop the source gate is only logged. The profile is still
                    // removed, so a merge never stops halfway.
                    try
                    {
                        this.ReleaseOwnGate(source); // a profile whose gate failed shares the default one
                    }
                    catch (Exception badgateException)
                    {
                        string.Format("[PROFILE STORAGE] Something wrong with MergeProfiles, while stopping gate. Message: {0}", badgateException.Message).ToLog();
                    }

                    source.AutochangeNeeded -= this.Profile_AutochangeNeeded; // a removed profile asks for no proxy
                    this.profiles.Remove(source); // delete source
                }
            }

            // This is raised outside the locks, so DataUpdated handlers run without holding the
            // profile or application collection.
            this.OnDataUpdated(); // adnd in the end - to applystyle
        }

        /// <summary>
        ///     Stops the profile's own gate and frees its port; the shared default gate keeps running.
        /// </summary>
        /// <param name="profile">Profile whose gate goes.</param>
        private void ReleaseOwnGate(Profile profile)
        {
            ProxyStorage gates = ProxyStorage.DefaultInstance();
            if (profile.Gate != gates.DefaultGate)
            {
                profile.Gate.StopServer();
                gates.RemoveGate(profile.Gate);
            }
        }

        /// <summary>
        ///     Gets the default rule.
        /// </summary>
        /// <returns>Returns default rule</returns>
        public Rule GetDefaultRule()
        {
            // By address, the rule applies to everything except 127.0.0.1. By port, it applies to
            // the full range 0 to 65535.
            return new Rule()
            {
                Action = ProcessingCommand.Socksificate,
                AddressProcessingMethod = ProcessingMethod.ProcessExceptFolowing,
                PortProcessingMethod = ProcessingMethod.ProcessFolowing,
                Name = TextResources.Unnamed,
                Addresses = { new IPv4Range("127.0.0.1", "127.0.0.1") },
                Ports = { new PortRange(0, UInt16.MaxValue) },
                IsActive = true
            };
        }

        /// <summary>
        /// Returns profile with default settings filled
        /// </summary>
        /// <returns>New profile object</returns>
        public Profile BuildProfileWithDefaults()
        {
            return new Profile()
            {
                Name = "Default profile", // Default name
                Gate = ProxyStorage.DefaultInstance().DefaultGate, // Set default gate
                IsActive = true, // enable profile
                SocksificationRule = this.GetDefaultRule(), // socksification is ok
            };
        }

        /// <summary>
        ///     Adds the profile.
        /// </summary>
        /// <param name="p">Profile to add.</param>
        public void AddProfile(Profile p)
        {
            // The handler is attached before the profile is added, so autochange events from every
            // profile added here are forwarded by this storage with the profile as sender.
            p.AutochangeNeeded += this.Profile_AutochangeNeeded;
            lock (this.profiles)
            {
                this.profiles.Add(p);
            }

            // DataUpdated is raised after the lock is released.
            this.OnDataUpdated();
        }

        /// <summary>
        ///     Autochange event
        /// </summary>
        /// <param name="sender">Profile</param>
        /// <param name="e">Empty</param>
        private void Profile_AutochangeNeeded(object sender, EventArgs e)
        {
            this.OnProfileProxyAutochangeNeeded(sender);
        }

        /// <summary>
        ///     Removes the profile.
        /// </summary>
        /// <param name="profile">Profile to remove.</param>
        public void RemoveProfile(Profile profile)
        {
            // Removing a profile never drops its applications. They are handed to the default
            // profile first. Passing the default profile itself returns early in MergeProfiles.
            this.MergeProfiles(profile, this.DefaultProfile);
        }

        /// <summary>
        ///     Occurs when [storage cleaned].
        /// </summary>
        public event EventHandler StorageCleaned;

        /// <summary>
        ///     Called when [storage cleaned].
        /// </summary>
        private void OnStorageCleaned()
        {
            if (this.StorageCleaned != null)
            {
                this.StorageCleaned(this, EventArgs.Empty);
            }
        }

        /// <summary>
        ///     Occurs when [data updated] (Sort of [needed apply style])
        /// </summary>
        public event EventHandler DataUpdated;

        /// <summary>
        ///     Called when [data updated].
        /// </summary>
        private void OnDataUpdated()
        {
            if (this.DataUpdated != null)
            {
                this.DataUpdated(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Occurs when [profile need autochange proxy ip (after period or bytes)]
        /// </summary>
        public event EventHandler ProfileProxyAutochangeNeeded;

        /// <summary>
        /// Occurs when [profile proxy autochange needed]
        /// </summary>
        /// <param name="sender">Profile.</param>
        private void OnProfileProxyAutochangeNeeded(object sender)
        {
            if (this.ProfileProxyAutochangeNeeded != null)
            {
                this.ProfileProxyAutochangeNeeded(sender, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Occurs when [profile gate creation error in xml configuration]
        /// </summary>
        public event EventHandler<ProfileEventArgs> ProfileGateCreationError;

        /// <summary>
        /// Called when [profile gate creation error] raises when catch some exceptions while creating profile gates
        /// </summary>
        /// <param name="message">Error message.</param>
        /// <param name="profile">Profile, that makes this error.</param>
        public void OnProfileGateCreationError(string message, Profile profile)
        {
            if (this.ProfileGateCreationError != null)
            {
                this.ProfileGateCreationError(this, new ProfileEventArgs() { Data = message, profile = profile });
            }
        }

        /// <summary>
        ///     Saves to file.
        /// </summary>
        /// <param name="FileName">Name of the file.</param>
        public void SaveToFile(string FileName)
        {
            XDocument doc = new XDocument();
            XElement xprofiles = new XElement("profiles"); // profiles root
            try
            {
                lock (this.profiles)
                {
                    // The loop starts at 1 because index 0 is the default profile, which is
                    // written below as a separate "default_profile" element. LoadFromFile relies
                    // on this split too.
                    for (int i = 1; i < this.profiles.Count; i++)
                    {
                        XElement profile = new XElement("profile"); // create element profile for serialize profile object
                        try
                        {
                            profile.Add(new XAttribute("Name", this.profiles[i].Name)); // add name attribute to xml element

                            profile.Add(new XAttribute("IsActive", this.profiles[i].IsActive)); // add is profile active
                            profile.Add(new XAttribute("gatePort", this.profiles[i].GatePort)); // add port attribute
                            profile.Add(new XAttribute("isOverrideDns", this.profiles[i].IsOverrideDns)); // add dns override
                            profile.Add(new XAttribute("isOverrideSystemTime", this.profiles[i].IsOverrideSystemTime)); // is system time need to be overrided
                            profile.Add(new XAttribute("isChildProcessesCapturing", this.profiles[i].IsChildProcessesCapturing)); // add child processes capturing
                            string tempIconPath = this.profiles[i].IconPath; // add profile icon path
                            // The stored icon path keeps only the file name for user icons. For
                            // example, a path to a file "a.png" becomes "a.png". Packed resource
                            // URIs, the empty-icon marker and the AppTemporary value are written
                            // unchanged. LoadFromFile rebuilds the full path from
                            // NonAppImagesPath.
                            if (this.profiles[i].IconPath != Settings.Default.EmptyIconPath)
                            {
                                if ((!this.profiles[i].IconPath.Contains("pack://application:,,,/TalriLix;component/Data/Images/")) && (this.profiles[i].IconPath != Settings.Default.AppTemporary))
                                {
                                    try
                                    {
                                        tempIconPath = Path.GetFileName(this.profiles[i].IconPath);
                                    }
                                    catch
                                    {
                                        // no need to log
                                    }
                                }
                            }

                            profile.Add(new XAttribute("iconPath", tempIconPath));
                            profile.Add(new XAttribute("IsBlockNoProxyConnections", this.profiles[i].IsBlockNoProxyConnections)); // add connections prohibited without proxy
                            profile.Add(new XAttribute("IsPaused", this.profiles[i].IsProfilePaused)); // add paused

                            profile.Add(new XAttribute("AutochangePolitics", this.profiles[i].ProxyAutochangePolitic.ToString())); // add autochange ip politics
                            profile.Add(new XAttribute("AutochangeCondition", this.profiles[i].ProxyAutoChangeCondition)); // add autochange ip politic polity
                            profile.Add(new XAttribute("AutochangeConditionValue", this.profiles[i].ProxyAutoChangeConditionValue)); // add autochange ip politic consition value
                        }
                        catch (Exception exc)
                        {
                            "Exception occured while creating element for profile: {0} / {1}".ToLog(this.profiles[i].Name, exc.Message);
                        }
                        
                        XElement apps = new XElement("applications"); // create application list
                        foreach (AppCard a in this.profiles[i].Applications) // and enum it
                        {
                            string tempIconPathForApp = a.AppIconPath;
                            // App icons are reduced to the file name in the same way. On load they
                            // are resolved against the AppTemporary folder, not NonAppImagesPath.
                            if (a.AppIconPath != Settings.Default.EmptyIconPath)
                            {
                                if ((!a.AppIconPath.Contains("pack://application:,,,/TalriLix;component/Data/Images/")) && (a.AppIconPath != Settings.Default.AppTemporary))
                                {
                                    try
                                    {
                                        tempIconPathForApp = Path.GetFileName(a.AppIconPath);
                                    }
                                    catch
                                    {
                                        // no need to log
                                    }
                                }
                            }

                            try
                            {
                                XElement app = new XElement("application"); // create application
                                app.Add(new XAttribute("Name", a.AppName));
                                app.Add(new XAttribute("Path", a.AppPath));
                                app.Add(new XAttribute("IconPath", tempIconPathForApp));
                                app.Add(new XAttribute("OvrerrideDns", a.IsOverrideDns));
                                app.Add(new XAttribute("OverrideLanguage", a.IsOverrideLanguage));
                                app.Add(new XAttribute("OverrideTime", a.IsOverrideSystemTime));
                                app.Add(new XAttribute("CaptureChildrens", a.IsChildrensInheritsSettings));
                                app.Add(new XAttribute("IsPaused", a.IsPaused));
                                apps.Add(app);
                            }
                            catch (Exception exc)
                            {
                                "Exception occured while create element for application: {0}/{1}".ToLog(a.AppName, exc.Message);
                            }
                        }

                        profile.Add(apps); // add application list to profile
                        xprofiles.Add(profile); // add profile to profile list
                    }
                }

                #region default profile
                
                XElement defaultProfile = new XElement("default_profile"); // serialize default profile
                try
                {
                    defaultProfile.Add(new XAttribute("gatePort", this.DefaultProfile.GatePort));
                    defaultProfile.Add(new XAttribute("isOverrideDns", this.DefaultProfile.IsOverrideDns));
                    defaultProfile.Add(new XAttribute("isOverrideSystemTime", this.DefaultProfile.IsOverrideSystemTime));
                    defaultProfile.Add(new XAttribute("isChildProcessesCapturing", this.DefaultProfile.IsChildProcessesCapturing));
                    string tempIconPath = this.DefaultProfile.IconPath;
                    if (this.DefaultProfile.IconPath != Settings.Default.EmptyIconPath)
                    {
                        if ((!this.DefaultProfile.IconPath.Contains("pack://application:,,,/TalriLix;component/Data/Images/")) && (this.DefaultProfile.IconPath != Settings.Default.AppTemporary))
                        {
                            try
                            {
                                tempIconPath = Path.GetFileName(this.DefaultProfile.IconPath);
                            }
                            catch
                            {
                                // no need to log
                            }
                        }
                    }

                    defaultProfile.Add(new XAttribute("iconPath", tempIconPath));
                    defaultProfile.Add(new XAttribute("IsBlockNoProxyConnections", this.DefaultProfile.IsBlockNoProxyConnections));
                    defaultProfile.Add(new XAttribute("IsPaused", this.DefaultProfile.IsProfilePaused)); // add paused
                    
                    defaultProfile.Add(new XAttribute("AutochangePolitics", this.DefaultProfile.ProxyAutochangePolitic.ToString())); // add autochange ip politics
                    defaultProfile.Add(new XAttribute("AutochangeCondition", this.DefaultProfile.ProxyAutoChangeCondition)); // add autochange ip politic polity
                    defaultProfile.Add(new XAttribute("AutochangeConditionValue", this.DefaultProfile.ProxyAutoChangeConditionValue)); // add autochange ip politic consition value
                }
                catch (Exception exc)
                {
                    "Exception occured while creating element for default profile: {0}".ToLog(exc.Message);
                }

                XElement defaultProfileApps = new XElement("applications"); // applist for default
                foreach (AppCard a in this.DefaultProfile.Applications)
                {
                    string tempIconPathForApp = a.AppIconPath;
                    if (a.AppIconPath != Settings.Default.EmptyIconPath)
                    {
                        if ((!a.AppIconPath.Contains("pack://application:,,,/TalriLix;component/Data/Images/")) && (a.AppIconPath != Settings.Default.AppTemporary))
                        {
                            try
                            {
                                tempIconPathForApp = Path.GetFileName(a.AppIconPath);
                            }
                            catch
                            {
                                // no need to log
                            }
                        }
                    }

                    XElement defaultProfileApp = new XElement("application");
                    try
                    {
                        defaultProfileApp.Add(new XAttribute("Name", a.AppName));
                        defaultProfileApp.Add(new XAttribute("Path", a.AppPath));
                        defaultProfileApp.Add(new XAttribute("IconPath", tempIconPathForApp));
                        defaultProfileApp.Add(new XAttribute("OvrerrideDns", a.IsOverrideDns));
                        defaultProfileApp.Add(new XAttribute("OverrideLanguage", a.IsOverrideLanguage));
                        defaultProfileApp.Add(new XAttribute("OverrideTime", a.IsOverrideSystemTime));
                        defaultProfileApp.Add(new XAttribute("CaptureChildrens", a.IsChildrensInheritsSettings));
                        defaultProfileApp.Add(new XAttribute("IsPaused", a.IsPaused));
                        defaultProfileApps.Add(defaultProfileApp);
                    }
                    catch (Exception exc)
                    {
                        "Exception occured while create element for application: {0}/{1}".ToLog(a.AppName, exc.Message);
                    }
                }

                defaultProfile.Add(defaultProfileApps);
                xprofiles.Add(defaultProfile);

                #endregion
            
                doc.Add(xprofiles); // add all profiles
                try
                {
                    // A write failure is only logged. The caller gets no exception, and the file
                    // on disk stays as it was before.
                    doc.Save(FileName); // and save
                }
                catch (Exception exc)
                {
                    ("No premission for writing file:" + exc.Message.ToString()).ToLog();
                }
            }
            catch (Exception e)
            {
                "PROFILE STORAGE SAVE FAULT INFO BEGIN".ToLog();
                e.Source.ToLog();
                // Frame 0 of the exception's stack trace is the frame that threw. Its line number
                // is known only when symbol files are present.
                var st = new System.Diagnostics.StackTrace(e, true);
                "Frame:".ToLog();
                System.Diagnostics.StackFrame frame = st.GetFrame(0);
                frame.ToString().ToLog();
                string.Format("Exception occurs on line #{0}", frame.GetFileLineNumber().ToString()).ToLog();
                "Additional info:".ToLog(); // Write additional info to log
                e.Message.ToLog();
                e.StackTrace.ToLog();
                e.Source.ToLog();
                e.TargetSite.ToString().ToLog();
                "PROFILE STORAGE SAVE FAULT INFO END".ToLog();
            }
        }

        /// <summary>
        ///     Loads from file.
        /// </summary>
        /// <param name="FileName">Name of the file.</param>
        public void LoadFromFile(string FileName)
        {
            // The reader is kept outside the try so the finally block can close it on both success
            // and failure.
            TextReader rd = null; // needed for closing file after opening
            try
            {
                // The default profile survives Clear, so the loaded values below are applied to
                // the existing default object, not to a new one.
                this.Clear(); // clean all

                rd = new StreamReader(FileName, Encoding.UTF8); // open
                var doc = XElement.Load(rd); // and parse
                // Each profile is read inside its own try, so one bad entry is skipped and the
                // others still load.
                foreach (var profile in doc.Elements("profile").Select(p => p))
                {
                    Profile pr = null;
                    try
                    {
                        pr = this.BuildProfileWithDefaults(); // create new profile object with default values

                        pr.Name = profile.Attribute("Name").Value; // set loaded name
                        pr.IsActive = bool.Parse(profile.Attribute("IsActive").Value); // is active profile = loaded value
                        int loadedPort = int.Parse(profile.Attribute("gatePort").Value); // gate port for this profile
                        try
                        {
                            // A gate failure does not drop the profile. The error is reported
                            // through the event, and the profile is still added with the default
                            // gate from BuildProfileWithDefaults.
                            pr.Gate = ProxyStorage.DefaultInstance().NewGate(loadedPort, pr.Name); // check port availability. if unavaiable, then it will trigger an exception
                            pr.Gate.StartServer(); // start profile server
                        }
                        catch (Exception badgateException)
                        {
                            ProxyStorage gates = ProxyStorage.DefaultInstance();
                            if (pr.Gate != gates.DefaultGate) // the new gate did not start: it goes, the default gate stays
                            {
                                gates.RemoveGate(pr.Gate);
                                pr.Gate = gates.DefaultGate;
                            }
                            this.OnProfileGateCreationError(badgateException.Message, pr); // trigers exception
                        }

                        pr.IsOverrideDns = bool.Parse(profile.Attribute("isOverrideDns").Value); // is dns need to be overrided
                        pr.IsOverrideSystemTime = bool.Parse(profile.Attribute("isOverrideSystemTime").Value); // is system time need to be overrided
                        pr.IsChildProcessesCapturing = bool.Parse(profile.Attribute("isChildProcessesCapturing").Value); // capturing child=need or not?
                        try
                        {
                            string tempIconPath = profile.Attribute("iconPath").Value;
                            // A stored empty string maps to the empty-icon marker. The marker
                            // itself matches neither branch, so IconPath is left as it was.
                            if (tempIconPath != string.Empty)
                            {
                                if (tempIconPath != Settings.Default.EmptyIconPath)
                                {
                                    // This rebuilds the full path that SaveToFile cut down to a
                                    // file name. When no such file exists, only packed resource
                                    // URIs are kept. Otherwise IconPath keeps the value set by
                                    // BuildProfileWithDefaults.
                                    string iconFullPath = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Settings.Default.NonAppImagesPath), tempIconPath); // need to construct full path
                                    string.Format("{0} {1}", iconFullPath, pr.Name).ToLog();
                                    if (File.Exists(iconFullPath)) // try to find
                                    {
                                        pr.IconPath = iconFullPath; // if ok, then ok
                                    }
                                    else if (tempIconPath.Contains("pack://application:,,,/TalriLix;component/Data/Images/"))  // try to find it in resources
                                    {
                                        pr.IconPath = tempIconPath; // if ok, then just set
                                    }
                                }
                            }
                            else
                            {
                                pr.IconPath = Settings.Default.EmptyIconPath;
                            }
                        }
                        catch
                        {
                            // no logging
                        }

                        pr.IsBlockNoProxyConnections = bool.Parse(profile.Attribute("IsBlockNoProxyConnections").Value); // is blocked connections without proxy ip allowed
                        bool IsPausedLoaded = bool.Parse(profile.Attribute("IsPaused").Value);
                        // Pausing goes through PauseProfile rather than setting a flag, so
                        // whatever PauseProfile does also happens on load.
                        if (IsPausedLoaded) // reading property
                        {
                            pr.PauseProfile();
                        }

                        try
                        {
                            // Older or hand-edited files without this attribute fall back to None
                            // instead of skipping the profile.
                            pr.ProxyAutochangePolitic = (AutochangePolitics)Enum.Parse(typeof(AutochangePolitics), profile.Attribute("AutochangePolitics").Value); // and enum
                        }
                        catch
                        {
                            pr.ProxyAutochangePolitic = AutochangePolitics.None;
                        }

                        try
                        {
                            pr.ProxyAutoChangeCondition = (AutochangeCondition)Enum.Parse(typeof(AutochangeCondition), profile.Attribute("AutochangeCondition").Value); // and enum
                            pr.ProxyAutoChangeConditionValue = int.Parse(profile.Attribute("AutochangeConditionValue").Value);
                        }
                        catch
                        {
                            pr.ProxyAutoChangeCondition = AutochangeCondition.None;
                            // Any parse failure of either condition attribute resets both values
                            // together, so a condition is never left paired with a stale value.
                            pr.ProxyAutoChangeConditionValue = 60;
                        }

                        // This uses Descendants, so application elements nested at any depth under
                        // "applications" are picked up.
                        foreach (var app in profile.Descendants("applications").Descendants("application")) // app parsing
                        {
                            string tempAppIconPath = string.Empty;
                            try
                            {
                                string tempIconPath = app.Attribute("IconPath").Value;
                                if (tempIconPath != string.Empty)
                                {
                                    if (tempIconPath != Settings.Default.EmptyIconPath)
                                    {
                                        // App icons resolve against AppTemporary. If no file
                                        // exists there and the value is not a packed resource,
                                        // tempAppIconPath stays empty.
                                        string appIconFullPath = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Settings.Default.AppTemporary), tempIconPath);
                                        string.Format("{0} {1}", appIconFullPath, app.Attribute("Name").Value).ToLog();
                                        if (File.Exists(appIconFullPath))
                                        {
                                            tempAppIconPath = appIconFullPath;
                                        }
                                        else if (tempIconPath.Contains("pack://application:,,,/TalriLix;component/Data/Images/"))
                                        {
                                            tempAppIconPath = tempIconPath;
                                        }
                                    }
                                }
                                else
                                {
                                    tempAppIconPath = Settings.Default.EmptyIconPath;
                                }
                            }
                            catch
                            {
                                // no logging
                            }

                            AppStorage.DefaultInstance().AddApplication(
                                new AppCard
                                {
                                    Owner = pr,
                                    AppName = app.Attribute("Name").Value,
                                    AppPath = app.Attribute("Path").Value,
                                    AppIconPath = tempAppIconPath,
                                    IsOverrideDns = bool.Parse(app.Attribute("OvrerrideDns").Value),
                                    IsOverrideLanguage = bool.Parse(app.Attribute("OverrideLanguage").Value),
                                    IsOverrideSystemTime = bool.Parse(app.Attribute("OverrideTime").Value),
                                    IsChildrensInheritsSettings = bool.Parse(app.Attribute("CaptureChildrens").Value),
                                    IsPaused = bool.Parse(app.Attribute("IsPaused").Value),
                                    IsWorking = false
                                },
                                true);
                        }

                        // The profile is added only after all of its applications have been
                        // created with Owner set to it. If any attribute fails to parse before
                        // this line, the outer catch skips the profile, but applications already
                        // added to AppStorage for it stay there.
                        this.AddProfile(pr); // APP PARSED
                    }
                    catch 
                    {
                        // no logging; a gate already started for the skipped profile is stopped
                        if (pr != null)
                        {
                            this.ReleaseOwnGate(pr);
                        }
                    } // sometimes there can be a problem with profile port, or profile name - empty profile names not allowed
                }
  
                // If this element or any of the attributes read below is missing or cannot be
                // parsed, the whole load drops to the fallback catch. Profiles already loaded into
                // the collection stay there.
                XElement rxdefaultprofile = doc.Element("default_profile"); // default profile
                this.DefaultProfile.IsOverrideDns = bool.Parse(rxdefaultprofile.Attribute("isOverrideDns").Value); // is dns need to be overrided
                this.DefaultProfile.IsOverrideSystemTime = bool.Parse(rxdefaultprofile.Attribute("isOverrideSystemTime").Value); // is system time need to be overrided
                this.DefaultProfile.IsChildProcessesCapturing = bool.Parse(rxdefaultprofile.Attribute("isChildProcessesCapturing").Value); // capturing child=need or not?
                this.DefaultProfile.IsBlockNoProxyConnections = bool.Parse(rxdefaultprofile.Attribute("IsBlockNoProxyConnections").Value); // is blocked connections without proxy ip allowed
                bool IsPausedLoadedDefaultProfile = bool.Parse(rxdefaultprofile.Attribute("IsPaused").Value);
                if (IsPausedLoadedDefaultProfile) // reading property
                {
                    this.DefaultProfile.PauseProfile();
                }

                try
                {
                    this.DefaultProfile.ProxyAutochangePolitic = (AutochangePolitics)Enum.Parse(typeof(AutochangePolitics), rxdefaultprofile.Attribute("AutochangePolitics").Value); // and enum
                }
                catch
                {
                    this.DefaultProfile.ProxyAutochangePolitic = AutochangePolitics.None;
                }

                try
                {
                    this.DefaultProfile.ProxyAutoChangeCondition = (AutochangeCondition)Enum.Parse(typeof(AutochangeCondition), rxdefaultprofile.Attribute("AutochangeCondition").Value); // and enum
                    this.DefaultProfile.ProxyAutoChangeConditionValue = int.Parse(rxdefaultprofile.Attribute("AutochangeConditionValue").Value); 
                }
                catch
                {
                    this.DefaultProfile.ProxyAutoChangeCondition = AutochangeCondition.None;
                    this.DefaultProfile.ProxyAutoChangeConditionValue = 60;
                }

                try
                {
                    string tempIconPath = rxdefaultprofile.Attribute("iconPath").Value;
                    if (tempIconPath != string.Empty)
                    {
                        if (tempIconPath != Settings.Default.EmptyIconPath)
                        {
                            string iconFullPath = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Settings.Default.NonAppImagesPath), tempIconPath); // need to construct full path
                            string.Format("{0} default profile", iconFullPath).ToLog();
                            if (File.Exists(iconFullPath)) // try to find
                            {
                                this.DefaultProfile.IconPath = iconFullPath; // if ok, then ok
                            }
                            else if (tempIconPath.Contains("pack://application:,,,/TalriLix;component/Data/Images/"))  // try to find it in resources
                            {
                                this.DefaultProfile.IconPath = tempIconPath; // if ok, then just set
                            }
                        }
                    }
                    else
                    {
                        this.DefaultProfile.IconPath = Settings.Default.EmptyIconPath;
                    }
                }
                catch
                {
                    // no logging
                }

                foreach (var app in rxdefaultprofile.Descendants("applications").Descendants("application")) // app parsing
                {
                    string tempAppIconPath = string.Empty;
                    try
                    {
                        string tempIconPath = app.Attribute("IconPath").Value;
                        if (tempIconPath != string.Empty)
                        {
                            if (tempIconPath != Settings.Default.EmptyIconPath)
                            {
                                string appIconFullPath = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Settings.Default.AppTemporary), tempIconPath);
                                string.Format("{0} {1}", appIconFullPath, app.Attribute("Name").Value).ToLog();
                                if (File.Exists(appIconFullPath))
                                {
                                    tempAppIconPath = appIconFullPath;
                                }
                                else if (tempIconPath.Contains("pack://application:,,,/TalriLix;component/Data/Images/"))
                                {
                                    tempAppIconPath = tempIconPath;
                                }
                            }
                        }
                        else
                        {
                            tempAppIconPath = Settings.Default.EmptyIconPath;
                        }
                    }
                    catch
                    {
                        // no logging
                    }

                    AppStorage.DefaultInstance().AddApplication(
                                new AppCard
                                {
                                    Owner = this.DefaultProfile,
                                    AppName = app.Attribute("Name").Value,
                                    AppPath = app.Attribute("Path").Value,
                                    AppIconPath = tempAppIconPath,
                                    IsOverrideDns = bool.Parse(app.Attribute("OvrerrideDns").Value),
                                    IsOverrideLanguage = bool.Parse(app.Attribute("OverrideLanguage").Value),
                                    IsOverrideSystemTime = bool.Parse(app.Attribute("OverrideTime").Value),
                                    IsChildrensInheritsSettings = bool.Parse(app.Attribute("CaptureChildrens").Value),
                                    IsPaused = bool.Parse(app.Attribute("IsPaused").Value),
                                    IsWorking = false
                                },
                                true);
                }
            }
            catch (Exception exc)
            {
                "Troubles while loading profiles from  {0} / {1}".ToLog(exc.Message, exc.Source);
                // Applications added before the failure are dropped, so no card keeps pointing at
                // a profile that the fallback replaces.
                AppStorage.DefaultInstance().Clear();
                // In the fallback path the default profile is replaced by a new object built from
                // defaults. It does not get the AutochangeNeeded handler, because that is attached
                // only in AddProfile.
                this.DefaultProfile = this.BuildProfileWithDefaults(); // build all default required
                this.DefaultProfile.IsDefault = true;
                this.DefaultProfile.IsOverrideDns = true;
                this.DefaultProfile.IconPath = "pack://application:,,,/TalriLix;component/Data/Images/shield_green.png";
                Profile errorprofile = this.BuildProfileWithDefaults();
                errorprofile.Name = "Ignore";
                errorprofile.PauseProfile();
                errorprofile.IsBlockNoProxyConnections = false;
                // The fallback "Ignore" profile takes the first free port above the default gate
                // port. For example, if the default is 1080 and 1081 is busy but 1082 is free, it
                // gets 1082.
                if (ProxyStorage.DefaultInstance().IsPortAvailable(Settings.Default.defaultGatePort + 1))
                {
                    errorprofile.Gate = ProxyStorage.DefaultInstance().NewGate(Settings.Default.defaultGatePort + 1, "Ignore");
                }
                else
                {
                    // The search starts at offset 1, so the default gate port itself is never
                    // reused for this profile. The loop has no upper bound and ends only when a
                    // port is reported free.
                    int ctr = 1;
                    while (!ProxyStorage.DefaultInstance().IsPortAvailable(Settings.Default.defaultGatePort + ctr))
                    {
                        ctr++;
                    }

                    errorprofile.Gate = ProxyStorage.DefaultInstance().NewGate(Settings.Default.defaultGatePort + ctr, "Ignore");
                }

                errorprofile.Gate.StartServer();
                errorprofile.IconPath = "pack://application:,,,/TalriLix;component/Data/Images/error.png";
                this.AddProfile(errorprofile);
            }
            finally // close file after all
            {
                try
                {
                    if (rd != null)
                    {
                        rd.Close();
                    }
                }
                catch
                {
                    "Unable to close file reader in ProfileStorage".ToLog();
                }
            }

            // This runs after both a successful and a fallback load, so loaded cards start with
            // IsWorking false and are tested afterwards.
            AppStorage.DefaultInstance().EnumerateAndTestApplications();
        }
    }
}
