/*
 * Wraps the profile editor in a toolbar page: the inner EditProfileFramePage is shown in
 * NavigateEditFrame. The reload, save and close buttons are forwarded to the owning ProfilesPage.
 * It shares the WireSockProfileView with the inner page and forwards edit-mode changes to it.
 * Direction and font follow the culture, in the same way as the inner page.
 */
using SollaTia.Events;
using SollaTia.Extensions;
using System;
using System.Threading;
using System.Windows;
using SollaTia.ViewModel;
using System.Windows.Media;

namespace SollaTia.Pages
{
    /// <summary>
    /// Interaction logic for EditProfilePage.xaml
    /// </summary>
    public partial class EditProfilePage
    {
        /// <summary>
        /// Set from the constructor argument and replaced in OnLoaded if a ProfilesPage ancestor is
        /// found in the visual tree.
        /// </summary>
        private ProfilesPage _parent;
        private readonly WireSockProfileView _wireSockProfileView;
        private readonly EditProfileFramePage _editPage;

        public EditProfilePage(ProfilesPage parent, ref WireSockProfileView wireSockProfileView)
        {
            _parent = parent;
            _wireSockProfileView = wireSockProfileView;

            InitializeComponent();

            DataContext = wireSockProfileView;

            _editPage = new EditProfileFramePage(ref wireSockProfileView);
            // The inner page is created once here and kept, so SetEditMode can reach it later.
            NavigateEditFrame.Navigate(_editPage);

            // Copies the parent's toolbar height once, so the two toolbars line up.
            GridToolBar.Height = _parent.ToolbarHeight;

            // Set FlowDirection based on Culture
            var culture = Thread.CurrentThread.CurrentCulture.Name;
            if (culture == "fa-IR" || culture == "ar-SA" || culture == "ur-PK")
            {
                if (FlowDirection != FlowDirection.RightToLeft)
                    OnCultureChanged(culture);
            }
            else
            {
                if (FlowDirection != FlowDirection.LeftToRight)
                    OnCultureChanged(culture);
            }

            if (FlowDirection == FlowDirection.RightToLeft)
            {
                this.FlipPageImages();
            }

            Loaded += OnLoaded;

            // Register for settings update event, weakly, so that it does not keep the page alive
            WeakEventManager<AppSettings, SettingsUpdateEventArgs>.AddHandler(AppSettings.Default, nameof(AppSettings.SettingsUpdated), OnSettingsUpdated);
        }

        /// <summary>
        /// When object loaded, but is not displayed
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            DependencyObject? parent = VisualTreeHelper.GetParent((DependencyObject)sender);
            // Walks up the visual tree to the nearest ProfilesPage. If none is found, the page
            // passed to the constructor is kept.
            while (parent != null && parent is not ProfilesPage)
                parent = VisualTreeHelper.GetParent(parent);

            if (parent is ProfilesPage wireSockProfilesPage)
                _parent = wireSockProfilesPage;
        }

        /// <summary>
        /// Set Edit Mod
        /// </summary>
        public void SetEditMode(EditMode mode)
        {
            // Only forwards the mode; the inner page sets the view's mode and navigates.
            _editPage?.SetEditMode(mode);
        }

        #region toolbar events
        private void Button_ClickReload(object sender, RoutedEventArgs e)
        {
            // Each toolbar button calls the ProfilesPage found last, so it acts on whichever
            // parent is currently set.
            _parent.OnReloadConfigFromFile();
        }

        private void Button_ClickSave(object sender, RoutedEventArgs e)
        {
            _parent.OnSaveProfile();
        }

        private void Button_ClickClose(object sender, RoutedEventArgs e)
        {
            _parent.OnDiscardAndCloseEditPage();
        }

        #endregion

        protected void OnSettingsUpdated(object? sender, SettingsUpdateEventArgs e)
        {
            if (e.Name == "Culture")
                OnCultureChanged(AppSettings.Default.Culture);
        }

        private void OnCultureChanged(string? culture)
        {
            // Same culture list and fonts as EditProfileFramePage, so the outer and inner pages
            // change direction together.
            if (culture is "fa-IR" or "ar-SA" or "ur-PK")
            {
                FlowDirection = FlowDirection.RightToLeft;
                FontFamily = new FontFamily(new Uri("pack://application:,,,/"), "/Themes/Fonts/#Vazirmatn");
            }
            else
            {
                FlowDirection = FlowDirection.LeftToRight;
                FontFamily = new FontFamily("Segoe UI");
            }
        }
    }
}
