/*
 * The program's settings: user-scoped ones are set and saved, application-scoped ones are read only.
 * Defaults come from the attributes below.
 */
using System.Configuration;

namespace BrireNex.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("AppTemporary/")]
        public string AppTemporary
        {
            get { return (string)this["AppTemporary"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("empty")]
        public string EmptyIconPath
        {
            get { return (string)this["EmptyIconPath"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("Data/Images/Profiles/")]
        public string NonAppImagesPath
        {
            get { return (string)this["NonAppImagesPath"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("4999")]
        public int defaultGatePort
        {
            get { return (int)this["defaultGatePort"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("4998")]
        public int IncomingConnectionPort
        {
            get { return (int)this["IncomingConnectionPort"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("False")]
        public bool IsIncomingConnectionsAllowed
        {
            get { return (bool)this["IsIncomingConnectionsAllowed"]; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("127.0.0.1:8080")]
        public string ServiceDomain
        {
            get { return (string)this["ServiceDomain"]; }
            set { this["ServiceDomain"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool isFullBarNeeded
        {
            get { return (bool)this["isFullBarNeeded"]; }
            set { this["isFullBarNeeded"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("700")]
        public int MainWindowHeight
        {
            get { return (int)this["MainWindowHeight"]; }
            set { this["MainWindowHeight"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("1100")]
        public int MainWindowWidth
        {
            get { return (int)this["MainWindowWidth"]; }
            set { this["MainWindowWidth"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int TypeLoadCountries
        {
            get { return (int)this["TypeLoadCountries"]; }
            set { this["TypeLoadCountries"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string SelectedCountries
        {
            get { return (string)this["SelectedCountries"]; }
            set { this["SelectedCountries"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("ByApplication")]
        public string SdPresentationMode
        {
            get { return (string)this["SdPresentationMode"]; }
            set { this["SdPresentationMode"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string SdSelectedProfile
        {
            get { return (string)this["SdSelectedProfile"]; }
            set { this["SdSelectedProfile"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("90")]
        public double OpColumnWidthIP
        {
            get { return (double)this["OpColumnWidthIP"]; }
            set { this["OpColumnWidthIP"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("90")]
        public double OpColumnWidthHosthame
        {
            get { return (double)this["OpColumnWidthHosthame"]; }
            set { this["OpColumnWidthHosthame"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("90")]
        public double OpColumnWidthPort
        {
            get { return (double)this["OpColumnWidthPort"]; }
            set { this["OpColumnWidthPort"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("90")]
        public double OpColumnWidthPing
        {
            get { return (double)this["OpColumnWidthPing"]; }
            set { this["OpColumnWidthPing"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("90")]
        public double OpColumnWidthType
        {
            get { return (double)this["OpColumnWidthType"]; }
            set { this["OpColumnWidthType"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("90")]
        public double OpColumnWidthCountry
        {
            get { return (double)this["OpColumnWidthCountry"]; }
            set { this["OpColumnWidthCountry"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("90")]
        public double OpColumnWidthRegion
        {
            get { return (double)this["OpColumnWidthRegion"]; }
            set { this["OpColumnWidthRegion"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("90")]
        public double OpColumnWidthCity
        {
            get { return (double)this["OpColumnWidthCity"]; }
            set { this["OpColumnWidthCity"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("90")]
        public double OpColumnWidthAddetAt
        {
            get { return (double)this["OpColumnWidthAddetAt"]; }
            set { this["OpColumnWidthAddetAt"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("90")]
        public double OpColumnWidthLastChecked
        {
            get { return (double)this["OpColumnWidthLastChecked"]; }
            set { this["OpColumnWidthLastChecked"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("90")]
        public double OpColumnWidthStatus
        {
            get { return (double)this["OpColumnWidthStatus"]; }
            set { this["OpColumnWidthStatus"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("90")]
        public double OpColumnWidthBlack
        {
            get { return (double)this["OpColumnWidthBlack"]; }
            set { this["OpColumnWidthBlack"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("220")]
        public double SdColumnWidthInformation
        {
            get { return (double)this["SdColumnWidthInformation"]; }
            set { this["SdColumnWidthInformation"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("90")]
        public double SdColumnWidthDownload
        {
            get { return (double)this["SdColumnWidthDownload"]; }
            set { this["SdColumnWidthDownload"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("90")]
        public double SdColumnWidthUpload
        {
            get { return (double)this["SdColumnWidthUpload"]; }
            set { this["SdColumnWidthUpload"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("90")]
        public double SdColumnWidthDownloaded
        {
            get { return (double)this["SdColumnWidthDownloaded"]; }
            set { this["SdColumnWidthDownloaded"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("90")]
        public double SdColumnWidthUploaded
        {
            get { return (double)this["SdColumnWidthUploaded"]; }
            set { this["SdColumnWidthUploaded"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("220")]
        public double PlColumnWidthUrl
        {
            get { return (double)this["PlColumnWidthUrl"]; }
            set { this["PlColumnWidthUrl"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("90")]
        public double PlColumnWidthType
        {
            get { return (double)this["PlColumnWidthType"]; }
            set { this["PlColumnWidthType"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("90")]
        public double PlColumnWidthLastCheck
        {
            get { return (double)this["PlColumnWidthLastCheck"]; }
            set { this["PlColumnWidthLastCheck"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("90")]
        public double PlColumnWidthLastCount
        {
            get { return (double)this["PlColumnWidthLastCount"]; }
            set { this["PlColumnWidthLastCount"] = value; }
        }
    }
}
