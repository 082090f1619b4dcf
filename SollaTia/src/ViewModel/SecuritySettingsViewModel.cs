using SollaTia.Common;

namespace SollaTia.ViewModel
{
    public class SecuritySettingsViewModel : MyNotifyPropertyChanged
    {
        public SecuritySettingsViewModel()
        {
        }

        /// <summary>
        /// Follows the app manager; the encryption switch is enabled only in the Pro version.
        /// </summary>
        public bool IsProVersion => WireSockAppManager.IsProVersion;

        /// <summary>
        /// The service's setting: a change is stored in AppSettings and sent with SaveRemote.
        /// </summary>
        public bool EncryptProfiles
        {
            get
            {
                return AppSettings.Default.EncryptProfiles;
            }
            set
            {
                if (AppSettings.Default.EncryptProfiles != value)
                {
                    AppSettings.Default.EncryptProfiles = value;
                    AppSettings.Default.SaveRemote();
                }
            }
        }
    }
}
