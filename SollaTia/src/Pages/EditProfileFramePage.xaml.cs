/*
 * Hosts the profile editor's inner frame and switches it between the wizard page and the
 * plain-text page. The shared WireSockProfileView is this page's DataContext. Before each
 * navigation its view mode and wizard expansion are set. The page's DataContext is then handed to
 * whichever page the frame loads. Layout direction and font follow the culture at construction and
 * again whenever the Culture setting changes.
 */
using SollaTia.Events;
using SollaTia.Extensions;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using SollaTia.ViewModel;
using System.Windows.Media;

namespace SollaTia.Pages
{
    /// <summary>
    /// Interaction logic for EditProfileFramePage.xaml
    /// </summary>
    public partial class EditProfileFramePage
    {
        private readonly WireSockProfileView _wireSockProfileView;

        public EditProfileFramePage(ref WireSockProfileView wireSockProfileView)
        {
            _wireSockProfileView = wireSockProfileView;

            InitializeComponent();

            DataContext = wireSockProfileView;

            // Set FlowDirection based on Culture
            var culture = Thread.CurrentThread.CurrentCulture.Name;
            // The three listed cultures are right-to-left. OnCultureChanged runs only if the
            // current FlowDirection does not already match.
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
                // Image flipping runs once, here, based on the direction fixed just above.
                this.FlipPageImages();
            }

            // Register for settings update event, weakly, so that it does not keep the page alive
            WeakEventManager<AppSettings, SettingsUpdateEventArgs>.AddHandler(AppSettings.Default, nameof(AppSettings.SettingsUpdated), OnSettingsUpdated);
        }

        /// <summary>
        /// Set Edit Mod
        /// </summary>
        public void SetEditMode(EditMode mode)
        {
            // Each mode sets ViewMode and WizardExpansion before navigating, so the target page
            // finds them already set when it gets the DataContext in Frame_LoadCompleted.
            if (mode == EditMode.NewWizard)
            {
                if (DataContext is WireSockProfileView wireSockProfileView)
                {
                    wireSockProfileView.ViewMode = WireSockProfileViewMode.EditNew;
                    wireSockProfileView.WizardExpansion = WireSockProfileEditWizardExpansion.None;
                }

                NavigateEditFrame2?.Navigate(new Uri("pack://application:,,,/Pages/EditProfileWizardPage.xaml", UriKind.Absolute));
                // Drops the newest back-history entry so that switching modes does not pile up
                // back navigation in the frame.
                NavigateEditFrame2?.NavigationService.RemoveBackEntry();
            }
            else if (mode is EditMode.Wizard or EditMode.WizardSplitTunneling)
            {
                if (DataContext is WireSockProfileView wireSockProfileView)
                {
                    wireSockProfileView.ViewMode = WireSockProfileViewMode.EditProfile;
                    // Both wizard modes open the same page; only WizardSplitTunneling opens the
                    // split-tunneling expansion.
                    wireSockProfileView.WizardExpansion = mode == EditMode.WizardSplitTunneling ?
                        WireSockProfileEditWizardExpansion.SplitTunneling : WireSockProfileEditWizardExpansion.None;
                }

                NavigateEditFrame2?.Navigate(new Uri("pack://application:,,,/Pages/EditProfileWizardPage.xaml", UriKind.Absolute));
                NavigateEditFrame2?.NavigationService.RemoveBackEntry();
            }
            else if (mode == EditMode.NewText)
            {
                if (DataContext is WireSockProfileView wireSockProfileView)
                {
                    wireSockProfileView.ViewMode = WireSockProfileViewMode.EditNewText;
                    wireSockProfileView.WizardExpansion = WireSockProfileEditWizardExpansion.None;
                }
                NavigateEditFrame2?.Navigate(new Uri("pack://application:,,,/Pages/EditProfileTextPage.xaml", UriKind.Absolute));
                NavigateEditFrame2?.NavigationService.RemoveBackEntry();
            }
            else if (mode == EditMode.Text)
            {
                if (DataContext is WireSockProfileView wireSockProfileView)
                {
                    wireSockProfileView.ViewMode = WireSockProfileViewMode.EditText;
                    wireSockProfileView.WizardExpansion = WireSockProfileEditWizardExpansion.None;
                }
                NavigateEditFrame2?.Navigate(new Uri("pack://application:,,,/Pages/EditProfileTextPage.xaml", UriKind.Absolute));
                NavigateEditFrame2?.NavigationService.RemoveBackEntry();
            }
        }

        private void Frame_LoadCompleted(object sender, NavigationEventArgs e)
        {
            // Content shown inside a Frame does not inherit the page's DataContext, so it is
            // copied onto each page the frame loads.
            if (((Frame)sender).Content is FrameworkElement element)
                element.DataContext = DataContext;
        }

        protected void OnSettingsUpdated(object? sender, SettingsUpdateEventArgs e)
        {
            // Only the Culture setting is handled; every other setting change is ignored.
            if (e.Name == "Culture")
                OnCultureChanged(AppSettings.Default.Culture);
        }

        private void OnCultureChanged(string? culture)
        {
            // Right-to-left cultures get the bundled Vazirmatn font from the application's
            // resources; every other culture gets Segoe UI.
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
