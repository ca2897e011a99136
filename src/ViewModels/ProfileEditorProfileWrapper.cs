/*
 * Lets the UI edit one profile through a buffer of temporary values, and writes them back to the
 * profile only when it is saved. Setting TargetProfile copies the profile's values into the
 * temporary fields, maps its auto-change enums to combo-box indexes and subscribes to the
 * profile's PropertyChanged. That handler turns profile changes into notifications for the
 * wrapper's own bound properties. SwitchToEditor turns on edit mode. SaveChanges writes changed
 * fields back and then runs the close logic, which reloads every buffer from the profile and
 * leaves edit mode. Pause, delete and icon changes act on the profile at once, outside this
 * buffer.
 */
using BrireNex.Commands;
using BrireNex.Core.Classes;
using BrireNex.Core.Types;
using BrireNex.Properties;
using System;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using System.Drawing.Imaging;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Input;
using TKageyu.Utils;

namespace BrireNex.ViewModels
{
    /// <summary>
    /// Враппер для профиля, с учетом вьюхи.
    /// </summary>
    public class ProfileEditorProfileWrapper : ViewModelBase
    {
        /// <summary>
        /// The wrapped profile, assigned only through TargetProfile, whose setter moves the
        /// PropertyChanged subscription from the old profile to the new one.
        /// </summary>
        Profile _targetProfile;
        /// <summary>
        /// Port last written to the profile, or -1 before a profile is assigned. doSaveChanges
        /// compares it with _TmpPort so that GatePort is written only when the buffered port has
        /// really changed.
        /// </summary>
        private int lastPort = -1;

        public ProfileEditorProfileWrapper()
        {
            
            IsPortInvalid = false;
        }

        /// <summary>
        /// Оберточный профиль
        /// </summary>
        public Profile TargetProfile
        {
            get
            {
                return _targetProfile;
            }
            set
            {
                // On the first assignment _targetProfile is still null, so the unsubscription
                // throws and the empty catch swallows the exception. On later assignments it
                // detaches the handler from the previous profile.
                try
                {
                    _targetProfile.PropertyChanged -= _targetProfile_PropertyChanged;
                }
                catch
                { }
                _targetProfile = value;
                // Edits go into these buffer fields, not the profile, until SaveChanges runs.
                // lastPort starts equal to the buffer, so an untouched port is not written back.
                _TmpPort = _targetProfile.GatePort;
                lastPort = _TmpPort;
                _TmpName = _targetProfile.Name;

                _TmpIsBlockNoProxy = _targetProfile.IsBlockNoProxyConnections;
                // Sets the backing field directly, so no notification is raised during assignment.
                // The running flag is the inverse of the paused flag.
                isSocksifying = !TargetProfile.IsProfilePaused;
                _targetProfile.PropertyChanged += _targetProfile_PropertyChanged;
                _TmpIsOverrideDNS = _targetProfile.IsOverrideDns;
                
                // Copied without the minimum-of-60 check that the IntervalTimer setter applies to
                // user input.
                intervalTimer = value.ProxyAutoChangeConditionValue;
                // Maps the enum to the combo order None, Anybody, SameCity, SameRegion,
                // SameCountry. Any other value falls back to index 0.
                switch (_targetProfile.ProxyAutochangePolitic)
                {
                    case AutochangePolitics.None:
                        SelectedPoliticIndex = 0;
                        break;
                    case AutochangePolitics.Anybody:
                        SelectedPoliticIndex = 1;
                        break;
                    case AutochangePolitics.SameCity:
                        SelectedPoliticIndex = 2;
                        break;
                    case AutochangePolitics.SameRegion:
                        SelectedPoliticIndex = 3;
                        break;
                    case AutochangePolitics.SameCountry:
                        SelectedPoliticIndex = 4;
                        break;
                    default:
                        SelectedPoliticIndex = 0;
                        break;
                }
                // Runs after the politic mapping. Setting condition index 0 also forces the
                // politic index to 0. For example, a profile with SameCity and condition None ends
                // with politic index 0, not 2.
                switch (_targetProfile.ProxyAutoChangeCondition)
                {
                    case AutochangeCondition.None:
                        SelectedConditionIndex = 0;
                        break;
                    case AutochangeCondition.ByDieEvent:
                        SelectedConditionIndex = 1;
                        break;
                    case AutochangeCondition.ByDieAndTimerEvent:
                        SelectedConditionIndex = 2;
                        break;
                    default:
                        SelectedConditionIndex = 0;
                        break;
                }
            }
        }

        private void _targetProfile_PropertyChanged(object sender
            , PropertyChangedEventArgs e)
        {
            // Translates the profile's property names into the wrapper property names the view
            // binds to. Names not listed here only trigger the IsSocksifyingApp notification
            // raised after the switch.
            switch (e.PropertyName)
            {
                case "Name":
                    OnPropertyChanged("TmpName");
                    break;
                case "GatePort":
                    OnPropertyChanged("ProfilePort");
                    break;
                case "IsBlockNoProxyConnections":
                    OnPropertyChanged("TmpIsBlockNoProxy");
                    break;
                // A paused profile shows as not running. In the "processing" state, the flag is
                // false when Prev_state is "paused" and true otherwise. Any other unpaused state
                // shows as running.
                case "State":
                    if (TargetProfile.IsProfilePaused)
                    {
                        IsSocksifyingApp = false;
                    }
                    else
                    {
                        if (TargetProfile.State == "processing")
                        {
                            if (TargetProfile.Prev_state == "paused")
                                IsSocksifyingApp = false;
                            else
                                IsSocksifyingApp = true;
                        }
                        else
                            IsSocksifyingApp = true;
                    }
                    OnPropertyChanged("IsSocksifyingApp");
                    break;
                case "ProxyAutochangePolitic":
                    OnPropertyChanged("ProxyAutochangePolitic");
                    break;
                case "ProxyAutoChangeCondition":
                    OnPropertyChanged("ProxyAutoChangeCondition");
                    break;
                case "ProxyAutoChangeConditionValue":
                    OnPropertyChanged("IntervalTimer");
                    break;
            }
            // Raised after every profile change, whatever its name, so the run toggle is refreshed
            // each time.
            OnPropertyChanged("IsSocksifyingApp");
        }

        #region Временные поля
        string _TmpName;
        /// <summary>
        /// Проксируемое имя
        /// </summary>
        public string TmpName
        {
            get
            {
                return _TmpName;
            }
            set
            {
                // Sets the field without a change notification. Views that must refresh rely on
                // the explicit OnPropertyChanged("TmpName") calls in the commands.
                _TmpName = value;
            }
        }

        int _TmpPort;
        /// <summary>
        /// Проксируемый порт
        /// </summary>
        public int TmpPort
        {
            get
            {
                return _TmpPort;
            }
            set
            {
                _TmpPort = value;
            }
        }

        public bool IsEditMode { get; set; }

        /// <summary>
        /// Модель родителя
        /// </summary>
        public ProfileManagerViewModel Model { get; set; }

        /// <summary>
        /// Raised only by the ProfilePort setter, after a port passes validation.
        /// </summary>
        public event EventHandler
            ValidationSucceeded;

        private void OnValidationSucceeded()
        {
            // The handler is null when nobody has subscribed, so it is checked before being
            // invoked.
            if (ValidationSucceeded != null)
                ValidationSucceeded(this, EventArgs.Empty);
        }

        private bool _IsPortInvalid;
        /// <summary>
        /// Истинно, если TmpPort является неверным
        /// </summary>
        public bool IsPortInvalid
        {
            get { return _IsPortInvalid; }
            set
            {
                _IsPortInvalid = value;
                OnPropertyChanged("IsPortInvalid");
            }
        }


        private bool _TmpIsBlockNoProxy;
        /// <summary>
        /// Проксируемое значение IsBlockNoProxyConnections
        /// </summary>
        public bool TmpIsBlockNoProxy
        {
            get { return _TmpIsBlockNoProxy; }
            set
            {
                _TmpIsBlockNoProxy = value;
                OnPropertyChanged("TmpIsBlockNoProxy");
            }
        }

        private bool _TmpIsOverrideDNS = false;
        /// <summary>
        /// Проксируемое значение IsOverrideDns
        /// </summary>
        public bool TmpIsOverrideDNS
        {
            get { return _TmpIsOverrideDNS; }
            set
            {
                _TmpIsOverrideDNS = value;
                OnPropertyChanged("TmpIsOverrideDNS");
            }
        }

        /// <summary>
        /// Текущая установленная политика
        /// </summary>
        public string ProxyAutochangePolitic
        {
            get
            {
                // Gives the enum name as text for display. TargetProfile must be assigned first,
                // because the getter dereferences it.
                return TargetProfile.ProxyAutochangePolitic.ToString();
            }
        }


        /// <summary>
        /// Текущее установленное условие
        /// </summary>
        public string ProxyAutoChangeCondition
        {
            get
            {
                return TargetProfile.ProxyAutoChangeCondition.ToString();
            }
        }

        /// <summary>
        /// Current selected politic index.
        /// </summary>
        public int SelectedPoliticIndex { get; set; }

        private int selectedConditionIndex;
        /// <summary>
        /// Combo index for the auto-change condition: 0 None, 1 ByDieEvent, 2 ByDieAndTimerEvent.
        /// </summary>
        public int SelectedConditionIndex
        {
            get
            {
                return selectedConditionIndex;
            }
            set
            {
                this.selectedConditionIndex = value;
                // With no condition, no politic applies, so the politic combo is reset to 0 and
                // its binding is notified.
                if (value == 0)
                {
                    this.SelectedPoliticIndex = 0;
                    this.OnPropertyChanged("SelectedPoliticIndex");
                }
                this.OnPropertyChanged("SelectedConditionIndex");
            }
        }

        private int intervalTimer;
        /// <summary>
        /// Текущий интервал обновления в секундах.
        /// </summary>
        public string IntervalTimer
        {
            get
            {
                return intervalTimer.ToString();
            }
            set
            {
                // Numbers below 60 are ignored and the previous value stays. For example, "30"
                // leaves the value unchanged and "120" stores 120. Text that is not a number, or
                // that overflows int, restores the profile's saved value. The setter raises no
                // notification.
                try
                {
                    int a = int.Parse(value);
                    if (a >= 60)
                    {
                        intervalTimer = a;
                    }
                }
                catch
                {
                    intervalTimer = TargetProfile.ProxyAutoChangeConditionValue;
                }
            }
        }

        /// <summary>
        /// Проксируемый порт
        /// </summary>
        public string ProfilePort
        {
            get
            {
                return _TmpPort.ToString();
            }
            set
            {
                try
                {
                    int a = int.Parse(value);
                    // Accepts ports from 5000 to IPEndPoint.MaxPort (65535). A port the storage
                    // reports as taken is still allowed if it is the profile's own current
                    // GatePort. For example, "4000" fails the range check and "abc" fails to
                    // parse; both land in the catch.
                    if (a > System.Net.IPEndPoint.MaxPort || a < 5000 
                        || (!ProxyStorage.DefaultInstance().IsPortAvailable(a)
                                && a != TargetProfile.GatePort)
                        )
                        throw new Exception();
                    // On success the invalid flag clears, the buffer updates and
                    // ValidationSucceeded fires. On failure _TmpPort keeps its last valid value.
                    IsPortInvalid = false;
                    _TmpPort = a;
                    OnPropertyChanged("ProfilePort");
                    OnValidationSucceeded();
                }
                catch
                {
                    // Only flags the error. The rejected text is not stored, so the next read of
                    // ProfilePort shows the last accepted port.
                    IsPortInvalid = true;
                }
            }
        }

        private bool isSocksifying;
        /// <summary>
        /// Holds the requested running state. It becomes a pause or resume only when SaveChanges
        /// compares it with IsProfilePaused.
        /// </summary>
        public bool IsSocksifyingApp
        {
            get
            {
                return isSocksifying;
            }
            set
            {
                isSocksifying = value;
                OnPropertyChanged("IsSocksifyingApp");
            }
        }

        #endregion

        #region Commands
        DelegateCommand _switchToEditor;

        void doSwitchToEditor()
        {
            // IsEditMode is an auto-property with no notification, so the change is announced by
            // hand.
            IsEditMode = true;
            OnPropertyChanged("IsEditMode");
        }

        public ICommand SwitchToEditor
        {
            get
            {
                // Each command is created on first access and then cached, so every binding gets
                // the same instance.
                if (_switchToEditor == null)
                    _switchToEditor = new DelegateCommand(() =>
                        {
                            doSwitchToEditor();
                        });
                return _switchToEditor;
            }
        }

        DelegateCommand _closeEditor;
        void doCloseEditor()
        {

            // Discards unsaved name, port, flag, DNS, interval, pause and auto-change edits by
            // reading them back from the profile. These casts assume the enum values equal the
            // combo indexes used in the TargetProfile setter.
            TmpName = TargetProfile.Name;
            OnPropertyChanged("TmpName");
            // Writes the field rather than ProfilePort, so the stored port is restored without
            // being checked again or raising ValidationSucceeded.
            _TmpPort = TargetProfile.GatePort;
            OnPropertyChanged("ProfilePort");
            TmpIsBlockNoProxy = TargetProfile.IsBlockNoProxyConnections;
            TmpIsOverrideDNS = TargetProfile.IsOverrideDns;
            intervalTimer = TargetProfile.ProxyAutoChangeConditionValue;
            OnPropertyChanged("IntervalTimer");
            IsSocksifyingApp = !TargetProfile.IsProfilePaused;
            SelectedConditionIndex = (int)TargetProfile.ProxyAutoChangeCondition;
            SelectedPoliticIndex = (int)TargetProfile.ProxyAutochangePolitic;
            OnPropertyChanged("SelectedPoliticIndex");
            IsEditMode = false;
            OnPropertyChanged("IsEditMode");
        }

        public ICommand CloseEditor
        {
            get
            {
                if (_closeEditor == null)
                    _closeEditor = new DelegateCommand(() =>
                        {
                            doCloseEditor();
                        });
                return _closeEditor;
            }
        }

        DelegateCommand uiPauseProfile;
        void doUiPauseProfile()
        {
            // Pausing runs at once through the shared command and bypasses the edit-and-save flow.
            // The State change then updates IsSocksifyingApp.
            ToggleProfilePausedState.Execute(TargetProfile);
        }

        public ICommand UiPauseProfile
        {
            get
            {
                if (uiPauseProfile == null)
                    uiPauseProfile = new DelegateCommand(() =>
                        {
                            doUiPauseProfile();
                        });
                return uiPauseProfile;
            }
        }


        DelegateCommand editProfileIcon;

        private bool isDialogResultBinaryFile(string path)
        {
            // Lower-cases the path, so "Tool.EXE" and "lib.Dll" count as binaries and their icon
            // is extracted rather than the file being copied.
            return path.ToLower().EndsWith(".exe") || path.ToLower().EndsWith(".dll");
        }
        /// <summary>
        /// Shows a file picker. An exe or dll is turned into a PNG of its large icon; any other
        /// file is copied as it is into the images folder under the application base directory. In
        /// both cases the resulting path is stored in TargetProfile.IconPath.
        /// </summary>
        void doEditProfileIcon()
        {
            var dlg = new OpenFileDialog();
            dlg.Filter = "Executable file|*.exe|Dynamic library|*.dll|Bitmap Image File (bmp)|*.bmp|Graphics Interchange Format (gif)|*.gif|Image file format for icons (ico)|*.ico|JPEG image (jpg)|*.jpg|Portable Network Graphics image (png)|*.png|HD Photo (wdp)|*.wdp|Tagged Image File Format (tiff)|*.tiff|All files|*.*";
            dlg.DefaultExt = "*.jpg";
            dlg.Title = "Select an image, or exe or dll wich contains it.";
            dlg.Multiselect = false;
            dlg.ValidateNames = true;
            dlg.CheckPathExists = true;
            dlg.CheckFileExists = true;
            string destinationDir;

            var result = dlg.ShowDialog();
            // ShowDialog returns a nullable bool, so a cancelled or closed dialog (false or null)
            // ends the command.
            if (!(result == true))
                return;

            // An error while creating the folder is swallowed here. In the binary branch the
            // folder is checked and created again before the copy.
            destinationDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Settings.Default.NonAppImagesPath);
            if (!Directory.Exists(destinationDir))
                try
                {
                    Directory.CreateDirectory(destinationDir);
                }
                catch (System.Exception)
                {
                }
            if (isDialogResultBinaryFile(dlg.FileName))
            {
                // The PNG is first written under a GUID name in the temporary folder, then copied
                // to the images folder and the temporary copy deleted.
                string tempPath = AppDomain.CurrentDomain.BaseDirectory + Settings.Default.AppTemporary;
                string fn = Guid.NewGuid().ToString() + ".png";
                string filename = tempPath + fn;


                if (!Directory.Exists(tempPath))
                    Directory.CreateDirectory(tempPath);
                // FileMode.CreateNew throws if the file already exists, so any file with that name
                // is deleted first.
                if (File.Exists(filename))
                    File.Delete(filename);

                FileStream stream = new FileStream(filename, FileMode.CreateNew);



                try
                {
                    Icon f = TKageyu.Utils.IconExtractor.ExtractIconLarge(dlg.FileName);

                    // A null result is turned into a Win32Exception so it reaches the same message
                    // box as extraction errors.
                    if (f == null)
                        throw new Win32Exception();
                    // The icon and its bitmap are disposed at once, so their GDI handles are freed.
                    using (f)
                    using (Bitmap bitmap = f.ToBitmap())
                    {
                        bitmap.Save(stream, ImageFormat.Png);
                    }
                    stream.Close();

                    if (!Directory.Exists(destinationDir))
                        Directory.CreateDirectory(destinationDir);

                    File.Copy(filename, destinationDir + fn);
                    File.Delete(filename);
                    // The icon path changes only after the PNG has been copied. Extraction errors
                    // leave the old icon in place.
                    TargetProfile.IconPath = destinationDir + fn;
                }
                catch (Win32Exception)
                {
                    MessageBox.Show("Unable to load icon from specified file", "Attention", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    stream.Close();
                }
            }
            else
            {
                try
                {
                    string path = Path.Combine(destinationDir, dlg.SafeFileName);
                    // When a file of the same name is already in the images folder, a GUID prefix
                    // gives the copy a new name instead of overwriting the existing file.
                    if (File.Exists(path))
                    path = Path.Combine(destinationDir, Guid.NewGuid().ToString() + dlg.SafeFileName);
                    File.Copy(dlg.FileName, path);
                    TargetProfile.IconPath = path;

                }
                catch
                {
                    // Any failure to copy the image, including a missing images folder, sets the
                    // profile's icon to the configured empty icon.
                    TargetProfile.IconPath = Settings.Default.EmptyIconPath;
                }

            }
            dlg.Reset();
        }

        public ICommand EditProfileIcon
        {
            get
            {
                if (editProfileIcon == null)
                    editProfileIcon = new DelegateCommand(() =>
                        {
                            doEditProfileIcon();
                        });
                return editProfileIcon;
            }
        }

        DelegateCommand _deleteProfile;

        void doDeleteProfile()
        {
            if (MessageBox.Show("Do you really want to delete profile: \"{0}\"?".FormatFor(TargetProfile.Name), "Warning!", 
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // Runs only after a Yes answer. The manager view model rebuilds its wrapper list
                // whenever the storage raises DataUpdated.
                ProfileStorage.DefaultInstance().RemoveProfile(TargetProfile);
            }
        }

        public ICommand DeleteProfile
        {
            get
            {
                if (_deleteProfile == null)
                    _deleteProfile = new DelegateCommand(() =>
                        {
                            doDeleteProfile();
                        });
                return _deleteProfile;
            }
        }

        DelegateCommand _saveChanges;

        void doSaveChanges()
        {
            // The port is checked for availability once more at save time. If it has been taken
            // since it was validated, GatePort stays unchanged, and the close step then reloads
            // the buffer from the profile.
            if (lastPort != _TmpPort && ProxyStorage.DefaultInstance().IsPortAvailable(_TmpPort))
            {
                TargetProfile.GatePort = _TmpPort;
                OnPropertyChanged("ProfilePort");
                lastPort = _TmpPort;
            }
            // Each field is compared before it is written, so the profile raises PropertyChanged
            // only for values that actually changed.
            if (TargetProfile.ProxyAutoChangeConditionValue != intervalTimer)
            {
                TargetProfile.ProxyAutoChangeConditionValue = intervalTimer;
                OnPropertyChanged("IntervalTimer");
            }
            if (TargetProfile.Name != _TmpName)
            {
                TargetProfile.Name = _TmpName;
                OnPropertyChanged("TmpName");
            }
            if (TargetProfile.IsBlockNoProxyConnections != _TmpIsBlockNoProxy)
            {
                TargetProfile.IsBlockNoProxyConnections = _TmpIsBlockNoProxy;
                OnPropertyChanged("TmpIsBlockNoProxy");
            }
            // IsSocksifyingApp true means "should run". Equality with IsProfilePaused therefore
            // means the requested state differs from the actual state, and the profile is resumed
            // or paused to match.
            if (TargetProfile.IsProfilePaused == IsSocksifyingApp)
            {
                if (IsSocksifyingApp == true)
                {
                    TargetProfile.ResumeProfile();
                }
                else
                {
                    TargetProfile.PauseProfile();
                }
            }
            if (TargetProfile.IsOverrideDns != _TmpIsOverrideDNS)
            {
                TargetProfile.IsOverrideDns = _TmpIsOverrideDNS;
                OnPropertyChanged("TmpIsOverrideDNS");
            }
            // The politic and condition are always written, even when they are unchanged. Indexes
            // outside the combo ranges store None.
            switch (SelectedPoliticIndex)
            {
                case 0:
                    TargetProfile.ProxyAutochangePolitic =
                        AutochangePolitics.None;
                    break;
                case 1:
                    TargetProfile.ProxyAutochangePolitic =
                        AutochangePolitics.Anybody;
                    break;
                case 2:
                    TargetProfile.ProxyAutochangePolitic =
                        AutochangePolitics.SameCity;
                    break;
                case 3:
                    TargetProfile.ProxyAutochangePolitic =
                        AutochangePolitics.SameRegion;
                    break;
                case 4:
                    TargetProfile.ProxyAutochangePolitic =
                        AutochangePolitics.SameCountry;
                    break;
                default:
                    TargetProfile.ProxyAutochangePolitic =
                        AutochangePolitics.None;
                    break;
            }
            switch (SelectedConditionIndex)
            {
                case 0:
                    TargetProfile.ProxyAutoChangeCondition = AutochangeCondition.None;
                    break;
                case 1:
                    TargetProfile.ProxyAutoChangeCondition = AutochangeCondition.ByDieEvent;
                    break;
                case 2:
                    TargetProfile.ProxyAutoChangeCondition = AutochangeCondition.ByDieAndTimerEvent;
                    break;
                default:
                    TargetProfile.ProxyAutoChangeCondition = AutochangeCondition.None;
                    break;
            }
            // Reloads every buffer from the now-updated profile and leaves edit mode, so the view
            // shows the values as stored.
            doCloseEditor();
        }

        public ICommand SaveChanges
        {
            get
            {
                if (_saveChanges == null)
                    _saveChanges = new DelegateCommand(() =>
                        {
                            doSaveChanges();
                        });
                return _saveChanges;
            }
        }

        #endregion
    }
}
