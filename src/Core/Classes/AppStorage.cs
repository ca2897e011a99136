/*
 * Keeps every application card of every profile (a card's Owner says which). Adding, removing and
 * clearing raise "Applications" on the profiles concerned. EnumerateAndTestApplications marks which
 * applications run now and gives each card its running processes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BrireNex.Core.Types;

namespace BrireNex.Core.Classes
{
    public class AppStorage
    {
        static object locker = new object();

        static AppStorage _instance;

        ObservableCollection<AppCard> applications = new ObservableCollection<AppCard>();

        AppStorage()
        {
        }

        public static AppStorage DefaultInstance()
        {
            lock (locker)
            {
                if (_instance == null)
                {
                    _instance = new AppStorage();
                }
            }

            return _instance;
        }

        /// <summary>
        /// All cards; also the lock of every change of owner.
        /// </summary>
        public ObservableCollection<AppCard> Applications
        {
            get { return this.applications; }
        }

        /// <summary>
        /// Adds the card unless a card with its path is kept already (an application belongs to
        /// one profile). isTestDeferred: true when the caller tests all applications afterwards
        /// (loading), false to test at once whether it runs.
        /// </summary>
        public void AddApplication(AppCard app, bool isTestDeferred)
        {
            lock (this.applications)
            {
                if (this.applications.Any(a => string.Equals(a.AppPath, app.AppPath, StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }

                this.applications.Add(app);
            }

            NotifyOwner(app);
            if (!isTestDeferred)
            {
                this.EnumerateAndTestApplications();
            }
        }

        public void RemoveApplication(AppCard app)
        {
            lock (this.applications)
            {
                this.applications.Remove(app);
            }

            NotifyOwner(app);
        }

        public void Clear()
        {
            List<AppCard> removed;
            lock (this.applications)
            {
                removed = this.applications.ToList();
                this.applications.Clear();
            }

            foreach (AppCard app in removed)
            {
                NotifyOwner(app);
            }
        }

        /// <summary>
        /// Finds each application's processes by name and path (the path where the system lets
        /// it be read) and sets its Processes and IsWorking.
        /// </summary>
        public void EnumerateAndTestApplications()
        {
            List<AppCard> apps;
            lock (this.applications)
            {
                apps = this.applications.ToList();
            }

            foreach (AppCard app in apps)
            {
                List<ProcessInfo> running = new List<ProcessInfo>();
                try
                {
                    foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(app.AppPath)))
                    {
                        string path = null;
                        try
                        {
                            path = p.MainModule.FileName;
                        }
                        catch (Exception)
                        {
                        }

                        if (path == null || string.Equals(path, app.AppPath, StringComparison.OrdinalIgnoreCase))
                        {
                            running.Add(new ProcessInfo() { Id = p.Id, Name = p.ProcessName, Path = path ?? app.AppPath });
                        }
                    }
                }
                catch (Exception ex)
                {
                    "Unable to test application {0}: {1}".ToLog(app.AppPath, ex.Message);
                }

                app.UpdateProcesses(running);
            }
        }

        static void NotifyOwner(AppCard app)
        {
            if (app.Owner != null)
            {
                app.Owner.OnPropertyChanged("Applications");
            }
        }
    }
}
