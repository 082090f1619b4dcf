using SollaTia.Common;

namespace SollaTia.ViewModel
{
    public class SecuritySettingsViewModel : MyNotifyPropertyChanged
    {
        public SecuritySettingsViewModel()
        {
        }

        /// <summary>
        /// This view model always reports false.
        /// </summary>
        public bool IsProVersion => false;

        public bool EncryptProfiles { get; set; }
    }
}
