    /*
     * View model for a port selection dialog. Each time SelectedValue is set, the text is checked:
     * it must parse as an integer from 5000 to 65535 that ProxyStorage reports as available, and
     * IsSelectedPortInvalid reflects the result. Two commands pass the user's choice back to
     * subscribers: ConfirmPort raises PortConfirmed with the raw text, and DisableProfile raises
     * ProfileDisabled.
     */
    namespace BrireNex.ViewModels
{
    using BrireNex.Commands;
    using BrireNex.Core.Classes;
    using BrireNex.SSCCore.Types;
    using System;
    using System.Windows.Input;

    internal class SpecifyPortDialogViewModel : ViewModelBase
    {
        private const int MAX_PORT_NUMBER = 65535;
        private const int MIN_PORT_NUMBER = 5000;
        /// <summary>
        /// Starts out invalid, but the constructor sets SelectedValue at once, so the flag is
        /// recomputed before any binding reads it.
        /// </summary>
        private bool isPortInvalid = true;

        public SpecifyPortDialogViewModel()
        {
            // Proposes the lowest allowed port, 5000; it counts as valid only if storage reports
            // that port available.
            this.SelectedValue = MIN_PORT_NUMBER.ToString();
        }

        public bool IsSelectedPortInvalid
        {
            get
            {
                return this.isPortInvalid;
            }
        }

        #region SelectedValue property

        private string selectedValue;

        public string SelectedValue
        {
            get
            {
                return this.selectedValue;
            }
            set
            {
                this.selectedValue = value;

                try
                {
                    int port = int.Parse(this.selectedValue);
                    // For example "80" is below the minimum and "70000" above the maximum; text
                    // such as "abc" makes int.Parse throw, and each of these cases ends in the
                    // catch below.
                    if (port > MAX_PORT_NUMBER || port < MIN_PORT_NUMBER || !ProxyStorage.DefaultInstance().IsPortAvailable(port))
                    {
                        throw new Exception();
                    }
                    this.isPortInvalid = false;
                }
                catch
                {
                    this.isPortInvalid = true;
                }

                // Both properties are notified on every set, even when the validity flag did not
                // change.
                this.OnPropertyChanged("IsSelectedPortInvalid");
                this.OnPropertyChanged("SelectedValue");
            }
        }

        #endregion

        public event EventHandler<MessageEventArgs> PortConfirmed;

        #region ConfirmPort

        private DelegateCommand confirmPort;

        public ICommand ConfirmPort
        {
            get
            {
                if (this.confirmPort == null)
                {
                    this.confirmPort = new DelegateCommand(() => this.doConfirmCommand());
                }

                return this.confirmPort;
            }
        }

        private void doConfirmCommand()
        {
            if (this.PortConfirmed != null)
            {
                // The event carries the text as entered, not a parsed number; with no subscribers
                // nothing happens.
                this.PortConfirmed(this, new MessageEventArgs() { Message = this.selectedValue });
            }
        }
        #endregion

        public event EventHandler ProfileDisabled;

        #region DisableProfile

        private DelegateCommand disableProfile;

        public ICommand DisableProfile
        {
            get
            {
                if (this.disableProfile == null)
                {
                    this.disableProfile = new DelegateCommand(() => this.doDisableProfile());
                }

                return this.disableProfile;
            }
        }

        private void doDisableProfile()
        {
            if (this.ProfileDisabled != null)
            {
                this.ProfileDisabled(this, EventArgs.Empty);
            }
        }
        #endregion
    }
}
