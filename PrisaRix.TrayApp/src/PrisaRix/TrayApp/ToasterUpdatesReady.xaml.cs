/*
 * Drives a tray balloon announcing that updates are ready, with a details link that lists them, an
 * Update button and a Cancel button. The caller fills the public Updates list and assigns the
 * click delegates, and the control reads Updates when the link is clicked or Update is pressed.
 * Both paths drop BIOS updates unless the battery is at 20% or more, AC power is on and a display
 * is attached, and they write the filtered list back to Updates. A closing handler sets isClosing,
 * after which hovering stops extending the balloon's lifetime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using PrisaRix.Core;
using System.Security.Principal;
using System.Windows.Interop;
using System.Diagnostics.Eventing;
using System.Diagnostics.Eventing.Reader;
using Microsoft.Win32;
using System.Windows.Automation.Peers;
using PrisaRix.Core.WCF;
using System.Threading;
using DawsClient;
using DawsClient.WCF;
using log4net;

namespace PrisaRix.TrayApp
{
    public partial class ToasterUpdatesReady : UserControl
    {
        private static readonly ILog Log = Logging.GetClientLogger();

        #region Delegates

        public delegate void CancelClickedDelegate();
        public delegate void ToasterClickedDelegate();
        /// <summary>
        /// Receives the filtered Updates list, not necessarily the list the caller first assigned.
        /// </summary>
        public delegate void UpdateClickedDelegate(List<Update> updates);

        #endregion


        #region Callbacks

        public ToasterClickedDelegate OnToasterClicked;
        public UpdateClickedDelegate OnUpdateClicked;
        public CancelClickedDelegate OnCancelClicked;

        #endregion

        /// <summary>
        /// Defaults to false; it is set by OnBalloonClosing and never reset in this class.
        /// </summary>
        private bool isClosing;

        public ToasterUpdatesReady()
        {
            InitializeComponent();

            if (Thread.CurrentThread.CurrentUICulture.TextInfo.IsRightToLeft)
                this.FlowDirection = System.Windows.FlowDirection.RightToLeft;

            SysTrayIcon.AddBalloonClosingHandler(this, OnBalloonClosing);

            // Details starts out holding only a hyperlink with the localized details caption;
            // clicking it replaces that content with the update names.
            Details.Text = string.Empty;
            var run = new Run(Core.Localization.Strings.StringDetails);
            var link = new Hyperlink(run);
            link.Click += new RoutedEventHandler(detailsLink_Click);
            Details.Inlines.Add(link);

            BalloonTitle = Constants.AppDisplayName;
        }

        /// <summary>
        /// Builds a list of names, one per line, each prefixed with a dash; for updates A and B it
        /// shows "- A" and "- B" on two lines once Trim removes the final newline. Setting
        /// Details.Text removes the hyperlink, so the list is built only once.
        /// </summary>
        void detailsLink_Click(object sender, RoutedEventArgs e)
        {
            string formattedNames = string.Empty;
            try
            {
                List<Update> updatestemp = new List<Update>();
                foreach (Update a in Updates)
                {
                    // Type must equal "BIOS" exactly, since the comparison is case-sensitive.
                    // Because || short-circuits, the battery is checked first and AC power only if
                    // the battery is at 20% or more; for example, 15% battery skips the update
                    // without checking anything else. The display query runs only when both power
                    // checks pass.
                    if (a.Type == "BIOS")
                    {
                        //only show this BIOS if there is at least 20% battery and is on AC power
                        if ((Core.Win32Helper.BatteryLifePercent() < 20) || !Core.Win32Helper.AcPowerStatusOn())
                            continue;
                        //only show this BIOS if a display is attached
                        if (!WMIUtils.IsDisplayAttached())
                            continue;
                    }
                    updatestemp.Add(a);
                    formattedNames += "- " + a.Name + Environment.NewLine;
                }

                // This is reached only if the loop completes, so a later UpdateButton_Cick filters
                // a list that has already been filtered once.
                Updates = updatestemp;
            }
            catch
            { }
            // Also runs after an exception and shows the names gathered before it; a null Updates
            // throws at the foreach and leaves Details empty.
            Details.Text = formattedNames.Trim();
        }

        private void OnBalloonClosing(object sender, RoutedEventArgs e)
        {
            e.Handled = true; //suppresses the popup from closing (e.g on a click)
            isClosing = true; //prevents the next fade-in
        }


        private void grid_MouseEnter(object sender, MouseEventArgs e)
        {
            // Stops hover from reviving the close timer once closing has started.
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
            if (OnToasterClicked != null)
                OnToasterClicked();
        }

        /// <summary>
        /// Passes the list through unchanged; the Update button supplies the filtered Updates.
        /// </summary>
        public void UpdateClicked(List<Update> updates)
        {
            if (OnUpdateClicked != null)
                OnUpdateClicked(updates);
        }

        public void CancelClicked()
        {
            if (OnCancelClicked != null)
                OnCancelClicked();
        }

        #region Dependency Properties
        // Using a DependencyProperty as the backing store for Message.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register("Message",
            typeof(string),
            typeof(ToasterUpdatesReady),
            new FrameworkPropertyMetadata(""));

        public static readonly DependencyProperty BalloonTitleProperty =
            DependencyProperty.Register("BalloonTitle",
            typeof(string),
            typeof(ToasterUpdatesReady),
            new FrameworkPropertyMetadata(""));

        public static readonly DependencyProperty BalloonIconProperty =
            DependencyProperty.Register("BalloonIcon",
            typeof(string),
            typeof(ToasterUpdatesReady),
            new FrameworkPropertyMetadata(""));
        #endregion

        public List<Update> Updates;

        /// <summary>
        /// Both buttons are disabled before the callback runs, so neither can raise its callback
        /// again while the balloon closes.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            //close the window
            UpdateButton.IsEnabled = false;
            CancelButton.IsEnabled = false;
            CancelClicked();
            SysTrayIcon taskbarIcon = SysTrayIcon.GetParentTaskbarIcon(this);
            taskbarIcon.CloseBalloon();
        }

        private void UpdateButton_Cick(object sender, RoutedEventArgs e)
        {
            //disable buttons
            UpdateButton.IsEnabled = false;
            CancelButton.IsEnabled = false;

            //filter out non-available updates if needed.
            List<Update> tempupdates;
            try
            {
                tempupdates = new List<Update>();
                // Power and display state are checked again here, since they may have changed
                // after the details were shown. If this throws, the earlier Updates is sent without
                // its BIOS updates, or an empty list if Updates is null.
                foreach (Update a in Updates)
                {
                    // Uses the same power and display rules as detailsLink_Click, evaluated again
                    // at the moment of the click.
                    if (a.Type == "BIOS")
                    {
                        //only show this BIOS if there is at least 20% battery and is on AC power
                        if ((Core.Win32Helper.BatteryLifePercent() < 20) || !Core.Win32Helper.AcPowerStatusOn())
                            continue;
                        //only show this BIOS if a display is attached
                        if (!WMIUtils.IsDisplayAttached())
                            continue;
                    }
                    tempupdates.Add(a);
                }
                Updates = tempupdates;
            }
            catch (Exception ex)
            {
                Log.Error("Error filtering updates; sending them without BIOS updates.", ex);
                // FindAll builds a new list of every non-BIOS update; for example, [BIOS, Driver,
                // App] becomes [Driver, App].
                Updates = Updates == null ? new List<Update>() : Updates.FindAll(a => a.Type != "BIOS");
            }


            //send click
            UpdateClicked(Updates);
            //close balloon
            SysTrayIcon taskbarIcon = SysTrayIcon.GetParentTaskbarIcon(this);
            // The update callback has already returned by the time the balloon is asked to close.
            taskbarIcon.CloseBalloon();
        }
    }
}
