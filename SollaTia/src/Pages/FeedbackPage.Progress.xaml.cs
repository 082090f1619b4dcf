/*
 * Turns a feedback upload's progress state into the status text shown on the progress page. It
 * also builds that page, mirroring its images when it lays out right to left.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using SollaTia.Extensions;
using SollaTia.ViewModel;

namespace SollaTia.Pages
{
    /// <summary>
    /// Declares FeedbackProgress in and string out for designers and tooling; the conversion itself
    /// happens in Convert.
    /// </summary>
    [ValueConversion(typeof(FeedbackProgress), typeof(string))]

    public class FeedbackProgressStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null value is read as FeedbackProgressNone, so an unset binding source shows an
            // empty string rather than failing the cast.
            var progress = FeedbackProgress.FeedbackProgressNone;
            if (value != null)
            {
                progress = (FeedbackProgress)value;
            }
            switch (progress)
            {
                case FeedbackProgress.FeedbackProgressNone:
                    return string.Empty;
                case FeedbackProgress.FeedbackProgressPreparing:
                    return Properties.Resources.xstrGatheringDebugData;
                case FeedbackProgress.FeedbackProgressSending:
                    return Properties.Resources.xstrUploadingFeedback;
                case FeedbackProgress.FeedbackProgressFailed:
                    return Properties.Resources.xstrFailedToUpload;
            }
            // Reached by any FeedbackProgress value not listed above, which likewise shows
            // nothing.
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            // UnsetValue tells the binding engine that no value was produced, so a two-way binding
            // would leave its source untouched.
            return DependencyProperty.UnsetValue;
        }
    }

    /// <summary>
    /// Interaction logic for FeedbackPage.Progress.xaml
    /// </summary>
    public partial class FeedbackProgressPage : Page
    {
        public FeedbackProgressPage()
        {
            InitializeComponent();

            // in Windows, the value corresponding to right-to-left languages is written as "RightToLeft".
            if (this.FlowDirection == FlowDirection.RightToLeft)
            {
                this.FlipPageImages();
            }
        }
    }
}
