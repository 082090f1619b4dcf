using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace SollaTia.Controls.NumericUpDownControl
{
    /// <summary>
    /// A text box for a whole number between Minimum and Maximum; Value follows what is typed
    /// once it parses and lies in range.
    /// </summary>
    public class NumericBox : TextBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(double), typeof(NumericBox),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((NumericBox)d).ShowValue()));

        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public double Minimum { get; set; } = double.MinValue;

        public double Maximum { get; set; } = double.MaxValue;

        public NumericBox()
        {
            Text = "0";
        }

        private void ShowValue()
        {
            var text = Value.ToString(CultureInfo.CurrentCulture);
            if (Text != text)
            {
                Text = text;
            }
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (long.TryParse(Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var number) &&
                number >= Minimum && number <= Maximum)
            {
                Value = number;
            }
        }
    }
}
