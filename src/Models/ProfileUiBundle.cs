/*
 * Acts as the view model for one profile card. It keeps an observable list of ApplicationBundle
 * that is rebuilt from the Profile whenever its Applications property changes: the list is ordered
 * by state, or filtered by ParentModel.ProfileFilterText when filter text is present. It opens
 * ProfileDetails and SimilarProxies windows centred horizontally on the pointer and placed near
 * the bottom of the main window's LayoutRoot. It is also a drop target: dropped proxies go to
 * ParentModel.doUiObtainCore and dropped apps are moved through ProfileStorage. ParentModel must
 * be set before the profile raises changes, because IsFilter reads it.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using BrireNex.Core.Classes;
using BrireNex.Core.Types;
using System.Threading;
using BrireNex.Commands;
using BrireNex.ViewModels;
using System.Windows;
using BrireNex.Views;
using SharpFellows.Toolkit.Behaviours;
using IDropTarget = SharpFellows.Toolkit.Behaviours.IDropTarget;
using DropTarget = SharpFellows.Toolkit.Behaviours.DropTarget;
using BrireNex.SSCCore;

namespace BrireNex.Models
{
	public class ProfileUiBundle : UiBundleBase
	{
		/// <summary>
		/// The same collection instance is kept for the bundle's lifetime. Rebuilds clear it and
		/// refill it, so bindings to Applications stay attached.
		/// </summary>
		private ObservableCollection<ApplicationBundle> applications = new ObservableCollection<ApplicationBundle>();

		public Profile Profile
		{
			get
			{
				return this.profile;
			}
			set
			{
				this.profile = value;
				// The first fill ignores the filter text.
				RebuildCache();

				this.profile.PropertyChanged += (s, e) =>
				{
					if (e.PropertyName == "Applications")
					{
						if (IsFilter)
						{
							RebuildCacheByFilter();
							return;
						}

						RebuildCache();
					}
				};

				this.OnPropertyChanged("Profile");
			}
		}

		Boolean IsFilter
		{
			get
			{
				// Any text other than empty counts as an active filter.
				return ParentModel.ProfileFilterText != String.Empty;
			}
		}

		public MainViewModel ParentModel
		{
			get;
			set;
		}

		public void ShowInfo()
		{
			// Nothing opens unless the profile has a proxy installed.
			if (!Profile.IsProxyInstalled) return;

			// Reuses the existing window. If showing it throws, for example because the window was
			// already closed, a new window is created instead.
			if (this.info != null)
			{
				try
				{
					this.info.Show();
					this.info.Activate();
				}
				catch
				{
					showInfo();
				}
			}
			else
			{
				showInfo();
			}
		}

		public void CloseInfo()
		{
			if (this.info != null)
			{
				try
				{
					this.info.Close();
				}
				catch
				{

				}
			}

			// The similar-proxies window is closed 500 ms later on the UI dispatcher, and only if
			// its IsMouseEntered is false. This lets the pointer move from the card into the
			// window without the window closing.
			if (this.similar != null)
			{
				try
				{
					new Thread(() =>
						{
							Thread.Sleep(500);
							CommonStorage.MainDispatcher.BeginInvoke(new Action(() =>
							{
								try{
								if (!this.similar.IsMouseEntered)
								{
									this.similar.Close();
									this.similar = null;
								}
								}
								catch { }
							}), null);
						}).Start();;
				}
				catch
				{
					
				}
			}
		}

		/// <summary>
		/// Top is LayoutRoot's screen Y plus its desired height minus (50 + window height + 20).
		/// For example, 100 + 600 − (50 + 200 + 20) = 430. Left centres the window on the pointer:
		/// 500 − 300 / 2 = 350.
		/// </summary>
		private void showInfo()
		{
			info = new ProfileDetails(profile);

			var pt = MouseUtilities.CorrectGetAbsolutePosition();

			// default position is mouse pointer
			Int32 height = 50;

			var currentHeight = info.Height;

			var mainwindowinfo = ((MainView)System.Windows.Application.Current.MainWindow);
			var tl = mainwindowinfo.LayoutRoot.PointToScreen(new System.Windows.Point(0, 0));

			var appsize = mainwindowinfo.LayoutRoot.DesiredSize;
			// корректируем позицию так, чтобы запускное диалоговое окно оказалось внизу рабочего поля
			var a = tl.Y + (appsize.Height - (height + currentHeight + 20));


			info.Left = pt.X - info.Width / 2;
			info.Top = a;

			info.Show();
		}

		/// <summary>
		/// Uses the same placement as showInfo but without the 20 margin, so this window sits 20
		/// units lower. The guard matches canShowSimilars.
		/// </summary>
		void doShowSimilar()
		{
			if (Profile.IsProxyInstalled && Profile.ProxyRecord != null)
			{
				similar = new SimilarProxies(this);

				var pt = MouseUtilities.CorrectGetAbsolutePosition();

				// default position is mouse pointer
				Int32 height = 50;

				var currentHeight = similar.Height;

				var mainwindowinfo = ((MainView)System.Windows.Application.Current.MainWindow);
				var tl = mainwindowinfo.LayoutRoot.PointToScreen(new System.Windows.Point(0, 0));

				var appsize = mainwindowinfo.LayoutRoot.DesiredSize;
				// корректируем позицию так, чтобы запускное диалоговое окно оказалось внизу рабочего поля
				var a = tl.Y + (appsize.Height - (height + currentHeight + 0));

				similar.Left = pt.X - similar.Width / 2;
				similar.Top = a;

				similar.Show();
			}
		}

		Boolean canShowSimilars()
		{
			return Profile.IsProxyInstalled && Profile.ProxyRecord != null;
		}

		public ICommand ShowSimilar
		{
			get
			{
				return this.showSimilar ?? (this.showSimilar = new DelegateCommand(() => doShowSimilar(), () => canShowSimilars()));
			}
		}

		/// <summary>
		/// Does a case-insensitive substring match on the app name or path over all of the
		/// profile's Applications, keeping profile order. Failures are logged, not thrown.
		/// </summary>
		private void RebuildCacheByFilter()
		{
			applications.Clear();

			try
			{
				foreach (var app in profile.Applications)
				{
					if (app.AppName.ToLower().Contains(this.ParentModel.ProfileFilterText.ToLower()) || 
						app.AppPath.ToLower().Contains(this.ParentModel.ProfileFilterText.ToLower()))
						applications.Add(new ApplicationBundle { Application = app });
				}
			}
			catch (Exception e)
			{
				"OOOPS: {0} - {1}".ToLog(e.Message, e.StackTrace);
			}
		}

		/// <summary>
		/// Lists running apps first, then paused active apps, then apps that are not working. For
		/// example, running A, paused B and idle C give A, B, C. Working apps come only from
		/// ActiveApplications, because the third loop skips them.
		/// </summary>
		private void RebuildCache()
		{
			applications.Clear();

			try
			{
				foreach (var app in profile.ActiveApplications)
				{
					if (app.IsPaused) continue;

					applications.Add(new ApplicationBundle { Application = app });
				}

				foreach (var app in profile.ActiveApplications)
				{
					if (!app.IsPaused) continue;

					applications.Add(new ApplicationBundle { Application = app });
				}

				foreach (var app in profile.Applications)
				{
					if (app.IsWorking) continue;

					applications.Add(new ApplicationBundle { Application = app });
				}
			}
			catch (Exception)
			{

			}
		}

		public ICommand ObtainCommand
		{
			get;
			set;
		}

		public ICommand PauseCommand
		{
			get;
			set;
		}

		/// <summary>
		/// Profile must be set, or this throws.
		/// </summary>
		public override string ToString()
		{
			return Profile.Name;
		}

		public ObservableCollection<ApplicationBundle> Applications
		{
			get
			{
				return this.applications;
			}
		}

		Profile profile;
		ProfileDetails info;
		SimilarProxies similar;

		public ProfileUiBundle()
		{
		}

		/// <summary>
		/// Builds a new command on each read, unlike ShowSimilar, which is cached.
		/// </summary>
		public ICommand ShowInfoControl
		{
			get{ return new DelegateCommand(() =>  ShowInfo());}
		}

		DelegateCommand showSimilar;

		private DragDropEffects GetDropEffectsProxy(object o)
		{
			return DragDropEffects.Link;
		}

		private DragDropEffects GetDropEffectsApp(object o)
		{
			return DragDropEffects.Move;
		}

		private void DropProxy(object o)
		{
			UiDrivenObtainProxy(o);
		}

		/// <summary>
		/// This is public so a proxy can be obtained without a drag. Objects that are not a
		/// ProxyBundle are ignored.
		/// </summary>
		public void UiDrivenObtainProxy(object o)
		{
			if (o is ProxyBundle)
			{
				ParentModel.doUiObtainCore(this, ((ProxyBundle)o).Proxy, false);
			}
		}

		/// <summary>
		/// Moves the app only when its current profile is known and is different from this one.
		/// </summary>
		private void DropApp(object o)
		{
			if (o is ApplicationBundle)
			{
				var p = ((ApplicationBundle)o).Application;
				var src = ProfileStorage.DefaultInstance().FindApplicationProfile(p);

				if (src == null) return;
				if (src == profile) return; // we dont need to move
				ProfileStorage.DefaultInstance().MoveAppToProfile(src, Profile, p);
			}
		}

		private IDropTarget _target_proxy;
		/// <summary>
		/// Proxy drops report Link, while application drops report Move.
		/// </summary>
		public SharpFellows.Toolkit.Behaviours.IDropTarget ProxyReceiver
		{
			get
			{
				return _target_proxy ?? (_target_proxy = new DropTarget<ProxyBundle>(GetDropEffectsProxy, DropProxy));
			}
		}

		private IDropTarget _target_app;

		public IDropTarget AppReceiver
		{
			get
			{
				return _target_app ?? (_target_app = new DropTarget<ApplicationBundle>(GetDropEffectsApp, DropApp));
			}
		}

	}
}
