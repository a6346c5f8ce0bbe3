/*
 * A tray balloon control that asks the user whether to update the BIOS now or later. It exposes
 * title, message and icon strings as dependency properties. It passes clicks to callback fields
 * that the owner assigns. When the tray icon starts closing the balloon, the control cancels the
 * immediate close and records that closing has begun, so hovering no longer restarts the close
 * timer. The parent Popup is closed only when the fade-out animation finishes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Linq;
using PrisaRix.Core.Localization;
using SysSrv = System.ServiceProcess;
using PrisaRix.Core;
using System.Threading;

namespace PrisaRix.TrayApp
{
    public partial class ToasterBios : UserControl
    {
        /// <summary>
        /// Each of the three string properties is a registered dependency property with an
        /// empty-string default, so the XAML can bind to it and it is never null until a caller
        /// assigns null.
        /// </summary>
        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register("Message", typeof(string), typeof(ToasterBios),
            new FrameworkPropertyMetadata(""));

        public static readonly DependencyProperty BalloonTitleProperty =
            DependencyProperty.Register("BalloonTitle", typeof(string), typeof(ToasterBios),
            new FrameworkPropertyMetadata(""));

        public static readonly DependencyProperty BalloonIconProperty =
            DependencyProperty.Register("BalloonIcon", typeof(string), typeof(ToasterBios),
            new FrameworkPropertyMetadata(""));
        public delegate void ToasterClickedDelegate();
        public delegate void UdateBiosLaterClickedDelegate();
        public delegate void UdateBiosNowClickedDelegate();
        /// <summary>
        /// The owner assigns these callbacks, and any of them may be left null; the wrapper methods
        /// below check for null before invoking.
        /// </summary>
        public ToasterClickedDelegate OnToasterClicked;
        public ToasterClickedDelegate OnUpdateBiosLaterClicked;
        public ToasterClickedDelegate OnUpdateBiosNowClicked;

        /// <summary>
        /// Invokes the click callback only when one is assigned; otherwise the click does nothing.
        /// </summary>
        public void ToasterClicked()
        {
            if (OnToasterClicked != null)
                OnToasterClicked();
        }

        public void UpdateBiosLaterClicked()
        {
            if (OnUpdateBiosLaterClicked != null)
                OnUpdateBiosLaterClicked();
        }

        public void UpdateBiosNowClicked()
        {
            if (OnUpdateBiosNowClicked != null)
                OnUpdateBiosNowClicked();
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

        /// <summary>
        /// Set by OnBalloonClosing and never cleared, so it lasts for the life of this control
        /// instance.
        /// </summary>
        private bool isClosing = false;
        public ToasterBios()
        {
            InitializeComponent();

            //Change the Flowdiretion
            if (System.Threading.Thread.CurrentThread.CurrentUICulture.TextInfo.IsRightToLeft)
                this.FlowDirection = FlowDirection.RightToLeft;

            // Hooks this control into the tray icon's balloon-closing routed event, so
            // OnBalloonClosing runs before the balloon is hidden.
            SysTrayIcon.AddBalloonClosingHandler(this, OnBalloonClosing);
        }

        private void OnBalloonClosing(object sender, RoutedEventArgs e)
        {
            e.Handled = true; //suppresses the popup from being closed immediately
            // Records the closing so grid_MouseEnter stops resetting the close timer.
            isClosing = true;
        }

        //manual closing
        private void imgClose_MouseDown(object sender, MouseButtonEventArgs e)
        {
            //hide balloon...
            SysTrayIcon taskbarIcon = SysTrayIcon.GetParentTaskbarIcon(this);
            taskbarIcon.CloseBalloon();
        }

        private void grid_MouseEnter(object sender, MouseEventArgs e)
        {
            // Once closing has begun, moving the mouse onto the balloon no longer keeps it open.
            if (isClosing) return;

            //prevent hiding when mouse enters the balloon. 
            SysTrayIcon taskbarIcon = SysTrayIcon.GetParentTaskbarIcon(this);
            taskbarIcon.ResetBalloonCloseTimer();
        }

        private void OnFadeOutCompleted(object sender, EventArgs e)
        {
            // The control must be the direct child of a Popup, because the cast fails for any
            // other parent.
            Popup pp = (Popup)Parent;
            pp.IsOpen = false;
        }

        private void AlmostAnywhere_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ToasterClicked();
        }

        private void UpdateBiosLaterButton_Click(object sender, RoutedEventArgs e)
        {
            // The "later" callback runs first, and then both buttons are disabled so neither can
            // fire again while the balloon closes.
            UpdateBiosLaterClicked();
            UpdateBiosNowButton.IsEnabled = false;
            UpdateBiosLaterButton.IsEnabled = false;
            SysTrayIcon taskbarIcon = SysTrayIcon.GetParentTaskbarIcon(this);
            taskbarIcon.CloseBalloon();
        }

        private void UpdateBiosNowButton_Click(object sender, RoutedEventArgs e)
        {
            UpdateBiosNowButton.IsEnabled = false;
            UpdateBiosLaterButton.IsEnabled = false;
            SysTrayIcon taskbarIcon = SysTrayIcon.GetParentTaskbarIcon(this);
            taskbarIcon.CloseBalloon();
            UpdateBiosNowClicked();
        }

    }
}
