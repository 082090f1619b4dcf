using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ICSharpCode.AvalonEdit.Document;
using SollaTia.Controls.AvalonEditAddon;
using SollaTia.ViewModel;

namespace SollaTia.Pages
{
    /// <summary>
    /// Edits the profile text (WireSockProfileView.ProfileBody). Each edit goes into a TextDocument
    /// that MyDocumentHighlighter validates line by line; the messages of the lines it marks are
    /// listed under the text.
    /// </summary>
    public partial class EditProfileTextPage : Page
    {
        private WireSockProfileView? _wireSockProfileView;
        private TextDocument? _document;
        private TextMarkerService? _textMarkerService;
        private MyDocumentHighlighter? _highlighter;

        public EditProfileTextPage()
        {
            InitializeComponent();

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The profile view is handed over as DataContext by the frame that loads this page.
            _wireSockProfileView = DataContext as WireSockProfileView;
            if (_wireSockProfileView == null)
            {
                return;
            }

            // The text box is filled before the document exists, so filling it is not an edit.
            _document = null;
            TextBoxProfile.Text = _wireSockProfileView.ProfileBody ?? string.Empty;

            _document = new TextDocument(TextBoxProfile.Text);
            _textMarkerService = new TextMarkerService();
            _highlighter = new MyDocumentHighlighter(_document, _textMarkerService, _wireSockProfileView);
            _highlighter.ProcessDocument();
            ShowMarkers();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _highlighter?.Dispose();
            _highlighter = null;
            _document = null;
        }

        private void TextBoxProfile_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_document == null || _wireSockProfileView == null)
            {
                return;
            }

            _document.Text = TextBoxProfile.Text;
            _wireSockProfileView.ProfileBody = _document.Text;
            _wireSockProfileView.ConfigUpdated = true;
            ShowMarkers();
        }

        private void ShowMarkers()
        {
            ListBoxMarkers.ItemsSource = _textMarkerService?.TextMarkers.Select(marker => marker.ToolTip).ToList();
        }
    }
}
