/*
 * Code-behind for the general settings page; the constructor only builds the XAML-defined tree
 * through InitializeComponent and does no further setup in code.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SollaTia.ViewModel;

namespace SollaTia.Pages
{
    /// <summary>
    /// Interaction logic for GeneralSettingsPage.xaml
    /// </summary>
    public partial class GeneralSettingsPage : Page
    {
        public GeneralSettingsPage()
        {
            InitializeComponent();
        }
    }
}
