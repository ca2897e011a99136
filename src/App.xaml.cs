/*
 * The application: sets the main dispatcher, loads profiles, own proxies and leecher sites, shows
 * MainView with its MainViewModel, opens UnhandledExceptionWindow as a dialog for an unhandled
 * exception (the process ends when it closes), and saves everything and the settings on exit.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using BrireNex.Core.Classes;
using BrireNex.SSCCore.Classes;
using BrireNex.ViewModels;
using BrireNex.Views;

namespace BrireNex
{
    public partial class App : Application
    {
        /// <summary>
        /// Data/profiles.xml beside the program, as ProfileStorage reads it.
        /// </summary>
        public static readonly string ProfilesFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "profiles.xml");
        public static readonly string OwnProxiesFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "ownproxies.xml");

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            CommonStorage.MainDispatcher = this.Dispatcher;
            MainViewModel.BeginOnUiThread = action => this.Dispatcher.BeginInvoke(action);
            this.DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += (s, a) =>
                this.Dispatcher.Invoke(new Action(() => ShowUnhandledException(a.ExceptionObject as Exception)));

            Directory.CreateDirectory(Path.GetDirectoryName(ProfilesFile));

            // The view models subscribe to the storages first, so the loads below reach them.
            MainViewModel model = new MainViewModel();
            ProfileStorage.DefaultInstance().LoadFromFile(ProfilesFile);
            OwnProxyStorage.DefaultInstance().LoadFromFile(OwnProxiesFile);
            LeecherStorage.DefaultInstance().LoadFromFile(LeecherStorage.DataFile);

            MainView view = new MainView();
            view.DataContext = model;
            this.MainWindow = view;
            view.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            ProfileStorage.DefaultInstance().SaveToFile(ProfilesFile);
            OwnProxyStorage.DefaultInstance().IsExitPreparing = true;
            OwnProxyStorage.DefaultInstance().SaveToFile(OwnProxiesFile);
            LeecherStorage.DefaultInstance().SaveToFile(LeecherStorage.DataFile);
            BrireNex.Properties.Settings.Default.Save();
            ProxyStorage.DefaultInstance().Dispose();
            base.OnExit(e);
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            e.Handled = true;
            ShowUnhandledException(e.Exception);
        }

        private void ShowUnhandledException(Exception ex)
        {
            "Unhandled exception: {0}".ToLog(ex);
            new UnhandledExceptionWindow("TalriLix", ex == null ? "Unknown error" : ex.Message,
                ex == null ? string.Empty : ex.ToString(), MessageBoxImage.Error, this).ShowDialog();
        }
    }
}
