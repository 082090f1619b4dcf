/*
 * A WPF dialog that shows the current profile name and lets the user edit a copy of it, rejecting
 * typed characters from a fixed list. OK stores the edited text in NewProfileName and closes with
 * a true DialogResult. Cancel just closes, leaving NewProfileName unset.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Input;
using SollaTia.Extensions;

namespace SollaTia.Pages
{
    public partial class ProfileRenameDialog
    {
        public ProfileRenameDialog([NotNull] string strProfileName)
        {
            if (Owner == null)
                WindowStartupLocation = WindowStartupLocation.CenterScreen;

            InitializeComponent();
            TbProfileName.Text = strProfileName;
            TxNewProfileName.Text = strProfileName;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (FlowDirection == FlowDirection.RightToLeft)
                this.FlipWindowIcons();

            InvalidateVisual();
        }

        private void Window_OnContentRendered(object sender, EventArgs e)
        {
            InvalidateVisual();
        }
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Puts the caret after the prefilled name, so typing appends to it rather than
            // inserting at the start.
            TxNewProfileName.CaretIndex = TxNewProfileName.Text.Length;
            TxNewProfileName.Focus();
        }

        public string NewProfileName { get; private set; }

        private void Button_Okay(object sender, RoutedEventArgs e)
        {
            NewProfileName = TxNewProfileName.Text;
            // Setting DialogResult on a modal window closes it, and ShowDialog returns true.
            DialogResult = true;
        }

        private void Button_ClickCancel(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void FileNameValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            char[] arrInvalidFileNameChars = ['\\', '/', ':', '*', '?', '\\', '"', '<', '>', '|', ',', ';' ];
            // Marking the input handled discards it. For example, typing "a:b" in one composition
            // is rejected whole because it contains ':'.
            e.Handled = e.Text.IndexOfAny(arrInvalidFileNameChars) != -1;
        }
    }
}
