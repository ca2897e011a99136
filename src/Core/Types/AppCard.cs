/*
 * An application of a profile: its path and settings, its owner profile, whether it is paused or
 * running now, and its running processes. LaunchApp starts it through the socksification component
 * with its profile's gate. A change of owner, pause or running state is raised on the card and as
 * "Applications" on the profiles concerned.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using BrireNex.Core.Classes;

namespace BrireNex.Core.Types
{
    public class AppCard : NetStatProvider, INotifyPropertyChanged
    {
        Profile owner;
        bool isPaused;
        bool isWorking;
        List<ProcessCard> processes = new List<ProcessCard>();

        public AppCard()
        {
            this.AppIconPath = Properties.Settings.Default.EmptyIconPath;
        }

        public override string Information
        {
            get { return this.AppName; }
        }

        public string AppName { get; set; }

        public string AppPath { get; set; }

        public string AppIconPath { get; set; }

        public bool IsOverrideDns { get; set; }

        public bool IsOverrideLanguage { get; set; }

        public bool IsOverrideSystemTime { get; set; }

        public bool IsChildrensInheritsSettings { get; set; }

        public Profile Owner
        {
            get
            {
                return this.owner;
            }

            set
            {
                Profile old = this.owner;
                this.owner = value;
                this.OnPropertyChanged("Owner");
                this.OnOwnerApplicationsChanged(old);
                this.OnOwnerApplicationsChanged(value);
            }
        }

        /// <summary>
        /// A paused application is launched without the gate.
        /// </summary>
        public bool IsPaused
        {
            get
            {
                return this.isPaused;
            }

            set
            {
                this.isPaused = value;
                this.OnPropertyChanged("IsPaused");
                this.OnOwnerApplicationsChanged(this.owner);
            }
        }

        /// <summary>
        /// True while at least one of its processes runs.
        /// </summary>
        public bool IsWorking
        {
            get
            {
                return this.isWorking;
            }

            set
            {
                if (this.isWorking == value)
                {
                    return;
                }

                this.isWorking = value;
                this.OnPropertyChanged("IsWorking");
                this.OnOwnerApplicationsChanged(this.owner);
            }
        }

        public IEnumerable<ProcessCard> Processes
        {
            get { return this.processes; }
        }

        /// <summary>
        /// Takes the processes running now; cards of processes still running are kept.
        /// </summary>
        internal void UpdateProcesses(IEnumerable<ProcessInfo> running)
        {
            List<ProcessCard> now = running.Select(p => this.processes.FirstOrDefault(c => c.Info.Id == p.Id) ?? new ProcessCard(p)).ToList();
            bool bIsChanged = now.Count != this.processes.Count || now.Except(this.processes).Any();
            this.processes = now;
            if (bIsChanged)
            {
                this.OnPropertyChanged("Processes");
            }

            this.IsWorking = now.Count > 0;
        }

        void OnOwnerApplicationsChanged(Profile profile)
        {
            if (profile != null)
            {
                profile.OnPropertyChanged("Applications");
            }
        }

        /// <summary>
        /// Starts the application through the socksification component with its profile's gate
        /// port; its running state is tested again when it starts and when it exits.
        /// </summary>
        public void LaunchApp()
        {
            try
            {
                ProcessCommand command = new ProcessCommand()
                {
                    ProcessInfo = new ProcessInfo() { Name = this.AppName, Path = this.AppPath },
                    Command = this.isPaused ? ProcessingCommand.Ignore : ProcessingCommand.Socksificate,
                    GatePort = (uint)this.owner.GatePort
                };
                Process process = Socksifier.Launch(command);
                process.EnableRaisingEvents = true;
                process.Exited += (s, e) => AppStorage.DefaultInstance().EnumerateAndTestApplications();
                Logger.OnUserLogMessage(this, "Launched, process {0}".FormatFor(command.ProcessInfo.Id));
            }
            catch (Exception ex)
            {
                Logger.OnUserLogMessage(this, "Unable to launch {0}: {1}".FormatFor(this.AppPath, ex.Message));
            }

            AppStorage.DefaultInstance().EnumerateAndTestApplications();
        }
    }
}
