#if !DISABLE_WRAPPERS

using System.Collections.ObjectModel;
using System.Windows.Input;
using BrireNex.Commands;
namespace BrireNex.ViewModels
{
#if !OW_WCF_TRIAL
    /// <summary>
    /// МодельПредставления для визуализации
    /// </summary>
    public class ProfileManagerViewModel : ViewModelBase
    {
        #region Instances

        DelegateCommand _createProfile;

        #endregion

        #region Constructors
        public ProfileManagerViewModel()
        {
            Init();
        }

        private void Init()
        {
            PortForAdding = 0;
            NameForAdding = string.Empty;
            IsNameForAddingValid = false;
            IsPortForAddingValid = false;
            Core.Classes.ProfileStorage.DefaultInstance().DataUpdated += (s, e) =>
                {
                    Wrap();
                    OnPropertyChanged("Items");
                };
            Wrap();
        }
        #endregion
        #region Wrapper
        public void Wrap()
        {
            items.Clear();
            Core.Classes.ProfileStorage mgr = Core.Classes.ProfileStorage.DefaultInstance();
            mgr.Profiles.Count.Times(x =>
                {
                    items.Add(new ProfileEditorProfileWrapper()
                    {
                        IsEditMode = false,
                        TargetProfile = mgr.Profiles[x],
                        Model = this,
                    });
                });
        }
        ObservableCollection<ProfileEditorProfileWrapper> items = new ObservableCollection
            <ProfileEditorProfileWrapper>();

        /// <summary>
        /// Объект выбранный в MainDisplay
        /// </summary>
        public object MainDisplaySelectedItem { get; set; }
        /// <summary>
        /// Порт нового профиля
        /// </summary>
        public int PortForAdding { get; set; }
        /// <summary>
        /// Имя нового профиля
        /// </summary>
        public string NameForAdding { get; set; }
        /// <summary>
        /// Истинно, если PortForAdding верен
        /// </summary>
        public bool IsPortForAddingValid { get; private set; }
        /// <summary>
        /// Истинно, если NameForAdding верен
        /// </summary>
        public bool IsNameForAddingValid { get; private set; }
        /// <summary>
        /// Обертки всех профилей
        /// </summary>
        public ObservableCollection<ProfileEditorProfileWrapper> Items
        {
            get
            {
                return items;
            }
        }
        #endregion
        #region Commands

       
        void doCreateProfile()
        {
            CreateNewProfile.Execute(null);
        }
        /// <summary>
        /// Команда создания профиля после действия, производимого пользователем
        /// </summary>
        public ICommand CreateProfileUi
        {
            get
            {
                if (_createProfile == null)
                    _createProfile = new DelegateCommand(() =>
                        {
                            doCreateProfile();
                        });
                return _createProfile;
            }
        }


        #endregion
    }
#endif
}
#endif
