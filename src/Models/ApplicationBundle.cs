/*
 * Wraps one AppCard so a profile's application list can show it and act on it. It exposes a state
 * code, visibility flags, a "move to" menu and commands, and the commands pass their work to the
 * ProfileStorage and AppStorage singletons. Changes on the card or its owner profile are re-raised
 * as AppState, and a ProfileStorage DataUpdated event re-raises MoveToMenuItems. Each command and
 * the drag source is built on first read and then reused. When dragged, the bundle carries itself
 * as the data, which is what ProfileUiBundle's AppReceiver accepts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Input;
using BrireNex.Commands;
using BrireNex.Core;
using BrireNex.Core.Classes;
using BrireNex.Core.Types;
using BrireNex.Properties;
using SharpFellows.Toolkit.Behaviours;
using System.Windows;

namespace BrireNex.Models
{
	public class ApplicationBundle : UiBundleBase
	{
		#region Fields (1)

		/// <summary>
		/// The wrapped card stays null until Application is assigned, and AppState,
		/// StartAppVisibility and dolaunchApp dereference it, so Application must be set before the
		/// bundle is bound or used.
		/// </summary>
		private AppCard application;

		private DelegateCommand<Profile> _moveToProfile;

		private DelegateCommand _moveAppToDefaultProfile;

		private DelegateCommand _removeApp;

		private DelegateCommand _pauseApp;

		private DelegateCommand _launchApp;

		private IDragSource _source;

		#endregion Fields

		#region Constructors (1)

		public ApplicationBundle()
		{
			// Any change in profile storage makes the "move to" menu rebuild, so it always lists
			// the current profiles.
			ProfileStorage.DefaultInstance().DataUpdated += new EventHandler(ProfileStorage_DataUpdated);
		}

		void ProfileStorage_DataUpdated(object sender, EventArgs e)
		{
			OnPropertyChanged("MoveToMenuItems");
		}

		#endregion Constructors
		#region Event Handlers (1)

		/// <summary>
		/// One handler serves both the card and its owner profile, so pausing the whole profile
		/// also refreshes the state shown for this app.
		/// </summary>
		void application_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			OnPropertyChanged("AppState");
		}

		#endregion Event Handlers
		#region Properties (11)

		public AppCard Application
		{
			get
			{
				return application;
			}
			set
			{
				// Assigning null is ignored, and the previous card stays attached.
				if (value == null) return;

				try
				{
					// Detaching from the previous card and its owner stops the old card from
					// raising AppState on this bundle. Any error here is swallowed, so the new
					// card is still attached.
					if (application != null)
					{
						application.ToString().ToLog();
						application.PropertyChanged -= application_PropertyChanged;
						application.Owner.PropertyChanged -= application_PropertyChanged;
					}
				}
				catch (NullReferenceException)
				{
					;
				}
				catch (Exception)
				{
					;
				}

				application = value;
				application.PropertyChanged += application_PropertyChanged;
				// Owner is dereferenced without a check, so every assigned card must already
				// belong to a profile.
				application.Owner.PropertyChanged += application_PropertyChanged;
				OnPropertyChanged("Application");
			}
		}

		/// <summary>
		/// Returns "0" when the app is not working, "1" when it is working, and "2" when it is
		/// working but paused either by itself or through its owner profile. For example, IsWorking
		/// true, IsPaused false and owner paused gives "2".
		/// </summary>
		public string AppState
		{
			get
			{
				if (application.IsWorking)
				{
					if (application.IsPaused || application.Owner.IsProfilePaused)
						return "2";

					return "1";
				}

				return "0";
			}
		}

		public System.Windows.Visibility MoveToDefaultVisibility
		{
			get
			{
				// The app's profile is looked up on every read, and the item is hidden when that
				// profile is the default one.
				return ProfileStorage.DefaultInstance().FindApplicationProfile(Application).IsDefault ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
			}
		}

		public System.Windows.Visibility StartAppVisibility
		{
			get
			{
				return application.IsWorking ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
			}
		}

		/// <summary>
		/// Builds a new list on each read, with one item for every profile except the app's current
		/// one. For example, with profiles A, B and C and the app in B, the items are A and C, each
		/// bound to MoveToProfile with its profile as the parameter.
		/// </summary>
		public List<MenuItem> MoveToMenuItems
		{
			get
			{
				var item = ProfileStorage.DefaultInstance().FindApplicationProfile(Application);
				var result = new List<MenuItem>();

				foreach (var profile in ProfileStorage.DefaultInstance().Profiles)
				{
					if (profile != item)
					{
						var mi = new MenuItem();
						mi.Header = profile.Name;
						mi.Command = MoveToProfile;
						mi.CommandParameter = profile;
						result.Add(mi);
					}
				}

				return result;
			}
		}

		/// <summary>
		/// The source profile is looked up at execution time, so it is correct even after earlier
		/// moves.
		/// </summary>
		private void doMoveToProfile(Profile target)
		{
			ProfileStorage.DefaultInstance().MoveAppToProfile(
						ProfileStorage.DefaultInstance().FindApplicationProfile(Application),
						target,
						Application
						);
			
		}

		public ICommand MoveToProfile
		{
			get
			{
				return _moveToProfile ?? (_moveToProfile = new DelegateCommand<Profile>(p => doMoveToProfile(p)));
			}
		}

		private void doMoveAppToDefaultProfile()
		{
			ProfileStorage.DefaultInstance().MoveAppToProfile(
						ProfileStorage.DefaultInstance().FindApplicationProfile(Application),
						ProfileStorage.DefaultInstance().DefaultProfile,
						Application
						);

		}

		public ICommand MoveAppToDefaultProfile
		{
			get
			{
				return _moveAppToDefaultProfile ??
					   (_moveAppToDefaultProfile = new DelegateCommand( () => doMoveAppToDefaultProfile()));
			}
		}

		private void doRemoveApp()
		{
			AppStorage.DefaultInstance().RemoveApplication(Application);
		}

		public ICommand RemoveApp
		{
			get
			{
				return _removeApp ?? (_removeApp = new DelegateCommand(() => doRemoveApp()));
			}
		}

		private void doPauseApp()
		{
			// This flips only the card's own pause flag. A pause set on the owner profile is
			// separate and still counts in AppState.
			Application.IsPaused = !Application.IsPaused;
		}

		public ICommand PauseApp
		{
			get
			{
				return _pauseApp ?? (_pauseApp = new DelegateCommand(() => doPauseApp()));
			}
		}

		private void dolaunchApp()
		{
			application.LaunchApp();
		}

		public ICommand LaunchApp
		{ 
			get
			{
				return _launchApp ?? (_launchApp = new DelegateCommand(() => dolaunchApp()));
			}
		}

		/// <summary>
		/// Always returns Move, whatever bundle is passed.
		/// </summary>
		private DragDropEffects GetDragEffects(ApplicationBundle b)
		{
			return DragDropEffects.Move;
		}

		/// <summary>
		/// Ignores its argument and returns this bundle, which ProfileUiBundle.DropApp unwraps to
		/// reach the card.
		/// </summary>
		private object GetData(ApplicationBundle b)
		{
			return this;
		}

		public IDragSource DDSource
		{
			get
			{
				return _source ?? (_source = new DragSource<ApplicationBundle>(GetDragEffects, GetData));
			}
		}

		#endregion Properties
	}
}
