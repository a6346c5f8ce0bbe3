/*
 * Shows an about dialog for the application. The constructor mirrors the layout when the current
 * UI culture reads right to left. On load, the window fills in the close button label and the
 * about text from localized strings, the executing assembly's version, and the application display
 * name in the banner.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows;
using PrisaRix.Core;
using PrisaRix.Core.Localization;

namespace PrisaRix.TrayApp
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : System.Windows.Window
    {
       public AboutWindow()
        {
            InitializeComponent();
            // This is checked once at construction, so the flow direction follows the UI culture
            // of the thread that creates the window.
            if (System.Threading.Thread.CurrentThread.CurrentUICulture.TextInfo.IsRightToLeft)
                this.FlowDirection = FlowDirection.RightToLeft;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LocalizeStrings();
            BannerText.Text = Constants.AppDisplayName;
        }

        /// <summary>
        /// Localize the Strings on the Window
        /// </summary>
        private void LocalizeStrings()
        {
            CloseButton.Content = Strings.ButtonTextClose;

            //Set the Version Information
            VersionTextBox.Text = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            AboutTextBlock.Text = Strings.TextAbout + Environment.NewLine + Environment.NewLine + "(c) 2005-2014 Torritix Inc.";
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
