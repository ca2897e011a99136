/*
 * Base of the view models and UI bundles: property change notification, and the profile commands
 * every view model offers (CreateNewProfile, ToggleProfilePausedState).
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using BrireNex.Commands;
using BrireNex.Core.Classes;
using BrireNex.Core.Types;

namespace BrireNex.ViewModels
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        /// <summary>
        /// New profiles take the first free port from here.
        /// </summary>
        const int FIRST_PROFILE_PORT = 5000;

        DelegateCommand createNewProfile;
        DelegateCommand<Profile> toggleProfilePausedState;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Adds a profile with a unique name on the first free port from 5000, its gate started.
        /// </summary>
        public ICommand CreateNewProfile
        {
            get
            {
                return createNewProfile ?? (createNewProfile = new DelegateCommand(() =>
                {
                    doCreateNewProfile();
                }));
            }
        }

        void doCreateNewProfile()
        {
            ProfileStorage profiles = ProfileStorage.DefaultInstance();
            ProxyStorage gates = ProxyStorage.DefaultInstance();
            int n = 1;
            while (profiles.Profiles.Any(p => p.Name == "Profile " + n))
                n++;

            ProfileGate gate = null;
            for (int port = FIRST_PROFILE_PORT; gate == null; port++)
            {
                if (!gates.IsPortAvailable(port))
                {
                    continue;
                }

                gate = gates.NewGate(port, "Profile " + n);
                try
                {
                    gate.StartServer();
                }
                catch (Exception)
                {
                    // another program holds the port
                    gates.RemoveGate(gate);
                    gate = null;
                }
            }

            Profile profile = profiles.BuildProfileWithDefaults();
            profile.Name = "Profile " + n;
            profile.Gate = gate;
            profiles.AddProfile(profile);
        }

        /// <summary>
        /// Pauses the Profile given as parameter, or resumes it when paused.
        /// </summary>
        public ICommand ToggleProfilePausedState
        {
            get
            {
                return toggleProfilePausedState ?? (toggleProfilePausedState = new DelegateCommand<Profile>((p) =>
                {
                    if (p.IsProfilePaused)
                    {
                        p.ResumeProfile();
                    }
                    else
                    {
                        p.PauseProfile();
                    }
                }));
            }
        }
    }
}
