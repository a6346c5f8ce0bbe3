/*
 * Drives a tray balloon shown when work is finished, offering an immediate reboot or a reboot
 * later. Clicks go to delegate fields the caller assigns, and the SysTrayIcon that owns the
 * balloon is asked to close it or to restart its close timer. A closing handler registered in the
 * constructor marks the event handled and sets isClosing, and after that hovering no longer keeps
 * the balloon open.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using PrisaRix.Core;
using System.Security.Principal;
using System.Windows.Interop;
using System.Diagnostics.Eventing;
using System.Diagnostics.Eventing.Reader;
using System.Windows.Automation.Peers;
using Microsoft.Win32;
using System.Threading;
using PrisaRix.Core.WCF;
using DawsClient.WCF;
using DawsClient;

namespace PrisaRix.TrayApp
{
    public partial class ToasterAllDone : UserControl
    {
        /// <summary>
        /// Both callback fields are public single delegate fields, so a caller assigning with =
        /// replaces any earlier handler, while += chains another one.
        /// </summary>
        public delegate void ToasterClickedDelegate();
        public ToasterClickedDelegate OnToasterClicked;
        public ToasterClickedDelegate OnRebootLaterClicked;

        public ToasterAllDone()
        {
            InitializeComponent();

            // Mirrors the layout for right-to-left UI cultures; this is checked only once, at
            // construction.
            if (Thread.CurrentThread.CurrentUICulture.TextInfo.IsRightToLeft)
                this.FlowDirection = System.Windows.FlowDirection.RightToLeft;

            // Ties OnBalloonClosing to this control, so isClosing is set as soon as the tray icon
            // starts closing the balloon.
            SysTrayIcon.AddBalloonClosingHandler(this, OnBalloonClosing);

            BalloonTitle = Constants.AppDisplayName;
        }

        #region Dependency Properties
        // Using a DependencyProperty as the backing store for Message.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register("Message",
            typeof(string),
            typeof(ToasterAllDone),
            new FrameworkPropertyMetadata(""));

        public static readonly DependencyProperty BalloonTitleProperty =
            DependencyProperty.Register("BalloonTitle",
            typeof(string),
            typeof(ToasterAllDone),
            new FrameworkPropertyMetadata(""));

        public static readonly DependencyProperty BalloonIconProperty =
            DependencyProperty.Register("BalloonIcon",
            typeof(string),
            typeof(ToasterAllDone),
            new FrameworkPropertyMetadata(""));
        #endregion

        /// <summary>
        /// Set by OnBalloonClosing and never cleared in this class, so it stays true for the rest
        /// of this instance's life.
        /// </summary>
        private bool isClosing = false;

        private void OnBalloonClosing(object sender, RoutedEventArgs e)
        {
            e.Handled = true; //suppresses the popup from closing (e.g on a click)
            isClosing = true; //prevents the next fade-in
        }

        /// <summary>
        /// The close image counts as choosing to reboot later: the callback runs first, then the
        /// owning tray icon closes the balloon.
        /// </summary>
        private void imgClose_MouseDown(object sender, MouseButtonEventArgs e)
        {
            RebootLaterClicked();
            SysTrayIcon taskbarIcon = SysTrayIcon.GetParentTaskbarIcon(this);
            taskbarIcon.CloseBalloon();
        }

        /// <summary>
        /// Hovering restarts the tray icon's auto-close countdown, so the balloon stays up while
        /// the pointer is over it.
        /// </summary>
        private void grid_MouseEnter(object sender, MouseEventArgs e)
        {
            if (isClosing) return; //if we're already running the fadeout animation, do nothing

            SysTrayIcon taskbarIcon = SysTrayIcon.GetParentTaskbarIcon(this);
            taskbarIcon.ResetBalloonCloseTimer();
        }

        private void OnFadeOutCompleted(object sender, EventArgs e)
        {
            // The hard cast requires Parent to be a Popup; any other parent throws
            // InvalidCastException here.
            Popup popup = (Popup)this.Parent;
            popup.IsOpen = false;
        }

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

        private void AlmostAnywhere_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ToasterClicked();
        }

        public void ToasterClicked()
        {
            // The null check makes each callback optional; with no handler assigned, the click
            // does nothing.
            if (OnToasterClicked != null)
                OnToasterClicked();
        }

        public void RebootLaterClicked()
        {
            if (OnRebootLaterClicked != null)
                OnRebootLaterClicked();
        }

        private void RebootNowButton_Click(object sender, RoutedEventArgs e)
        {
            // The reboot action is logged to the event service before the reboot request goes out
            // through the WCF client.
            MiscUtils.LogEventToDawsAndWait(new Event()
            {
                EventType = EventType.PrisaRixPerformAction,
                ItemName = "Reboot"
            }, false);

            PrisaRixWcfClient.RebootMachine();
        }
    }
}
