/*
 * A tray balloon shown while a BIOS update is installing. It carries the same title, message and
 * icon dependency properties as the prompt balloon. The constructor fills in a fixed application
 * title and installing message. The parent Popup closes when the fade-out animation completes.
 * Clicks on the balloon are received but do nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using PrisaRix.Core.Localization;
using SysSrv = System.ServiceProcess;
using PrisaRix.Core;
using System.Threading;
using PrisaRix.Core.WCF;
using System.Collections.Generic;

namespace PrisaRix.TrayApp
{
    public partial class ToasterBiosInstalling : UserControl
    {
        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register("Message", typeof(string), typeof(ToasterBiosInstalling),
            new FrameworkPropertyMetadata(""));

        public static readonly DependencyProperty BalloonTitleProperty =
            DependencyProperty.Register("BalloonTitle", typeof(string), typeof(ToasterBiosInstalling),
            new FrameworkPropertyMetadata(""));

        public static readonly DependencyProperty BalloonIconProperty =
            DependencyProperty.Register("BalloonIcon", typeof(string), typeof(ToasterBiosInstalling),
            new FrameworkPropertyMetadata(""));

        /// <summary>
        /// A public list that callers may set; no code in this class reads or writes it.
        /// </summary>
        public List<Update> Updates;

        public string Message
        {
            get { return (string)GetValue(MessageProperty); }
            set { SetValue(MessageProperty, value); }
        }

        public string BalloonTitle
        {
            get { return (string)GetValue(BalloonTitleProperty); }
            set { SetValue(BalloonTitleProperty, value); }
        }

        public string BalloonIcon
        {
            get { return (string)GetValue(BalloonIconProperty); }
            set { SetValue(BalloonIconProperty, value); }
        }

        public ToasterBiosInstalling()
        {
            InitializeComponent();

            //Change the Flowdiretion
            if (System.Threading.Thread.CurrentThread.CurrentUICulture.TextInfo.IsRightToLeft)
                this.FlowDirection = FlowDirection.RightToLeft;

            // These are set after InitializeComponent, replacing the empty-string defaults with
            // the display name and the localized installing text.
            BalloonTitle = Constants.AppDisplayName;
            Message = Strings.MessageInstallingBios;
        }

        private void OnFadeOutCompleted(object sender, EventArgs e)
        {
            // Assumes the control sits directly inside a Popup; the cast fails otherwise.
            Popup pp = (Popup)Parent;
            pp.IsOpen = false;
        }
        /// <summary>
        /// Left empty, so a left click anywhere on this balloon has no effect.
        /// </summary>
        private void AlmostAnywhere_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }
    }
}
