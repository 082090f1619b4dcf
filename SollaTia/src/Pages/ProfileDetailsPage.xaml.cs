/*
 * Code-behind for a page that shows one profile's details, with a ProfileDetailsView as its data
 * context that is refreshed each time the page loads. The edit, rename and delete buttons hand
 * their work to the parent ProfilesPage. The page also listens to application settings changes,
 * and when the culture setting changes it switches its flow direction and font.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SollaTia.Events;
using SollaTia.Extensions;
using SollaTia.ViewModel;
using FontFamily = System.Windows.Media.FontFamily;

namespace SollaTia.Pages;

/// <summary>
/// Interaction logic for ProfileDetailsPage.xaml
/// </summary>
public partial class ProfileDetailsPage : Page
{
    private readonly ProfilesPage _parent;
    public ProfileDetailsPage(ProfilesPage parent, ProfileDetailsView profileDetailsView)
    {
        _parent = parent;
        InitializeComponent();
        DataContext = profileDetailsView;

        // set the toolbar height
        GridToolBar.Height = _parent.ToolbarHeight;

        // mirror images
        if (FlowDirection == FlowDirection.RightToLeft)
            this.FlipPageImages();

        // A weak subscription: the static settings event does not keep this page reachable.
        WeakEventManager<AppSettings, SettingsUpdateEventArgs>.AddHandler(AppSettings.Default, nameof(AppSettings.SettingsUpdated), OnSettingsUpdated);
        base.Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // If the data context has been replaced by another type or by null, the refresh is
        // skipped.
        if (DataContext is ProfileDetailsView model)
        {
            model.Update();
        }
    }

    /// <summary>
    /// Both edit buttons use the same parent navigation and differ only in the EditMode they pass.
    /// </summary>
    private void Button_ClickEditProfile(object sender, RoutedEventArgs e) => _parent.NavigateToEditPage(EditMode.Wizard);
    private void Button_ClickEditText(object sender, RoutedEventArgs e) => _parent.NavigateToEditPage(EditMode.Text);
    private void Button_ClickDeleteProfile(object sender, RoutedEventArgs e) => _parent.Button_ClickDeleteProfile(sender, e);
    public void Button_ClickRenameProfile(object sender, RoutedEventArgs e) => _parent.Button_ClickRenameProfile(sender, e);

    protected void OnSettingsUpdated(object sender, SettingsUpdateEventArgs e)
    {
        // Only the "Culture" setting is handled, and every other setting name is ignored.
        if (e.Name == "Culture")
        {
            this.OnCultureChanged(AppSettings.Default.Culture);
        }
    }

    private void OnCultureChanged(string culture)
    {
        // These three cultures get right-to-left layout with the bundled Vazirmatn font. Every
        // other value, including null, gets left-to-right layout with Segoe UI.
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
