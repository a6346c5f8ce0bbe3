using System;
using System.Drawing;
using System.Windows;
using H.NotifyIcon;
using H.NotifyIcon.Core;
using log4net;
using PrisaRix.Core;

namespace PrisaRix.TrayApp
{
    /// <summary>
    /// Symbol shown in a standard tray balloon (only the member the tray uses).
    /// </summary>
    public enum BalloonIcon
    {
        Info
    }

    /// <summary>
    /// The tray icon of MainWindow.xaml. H.NotifyIcon's TaskbarIcon supplies ShowCustomBalloon, CloseBalloon,
    /// ResetBalloonCloseTimer, AddBalloonClosingHandler, ToolTipText, the Preview... events and the
    /// BalloonShowing/BalloonClosing routed events (XAML finds inherited routed events through the base type);
    /// this class adds what the tray code calls in the form it calls it.
    /// </summary>
    public class SysTrayIcon : TaskbarIcon
    {
        private static readonly ILog Log = Logging.GetClientLogger();

        #region ctor

        public SysTrayIcon()
        {
            // The tray code shows its intro balloon from MainWindow's constructor, before the window is
            // shown; the base would create the shell icon only on Loaded, so it is created here. If the
            // taskbar is not there yet, the base tries again on Loaded and when the taskbar is created.
            try
            {
                ForceCreate(false);
            }
            catch (Exception e)
            {
                Log.Warn("Tray icon not created yet.", e);
            }
        }

        #endregion

        #region Members the tray code calls

        /// <summary>
        /// The base property is a dependency property; the tray code also sets it from timer threads
        /// (icon animation), so the value is handed to the icon's own thread. The base disposes the icon it
        /// held whenever the property changes, and the tray code sets its shared icons again and again, so
        /// the base is given a copy.
        /// </summary>
        public new Icon Icon
        {
            get { return base.Icon; }
            set
            {
                Icon copy = value == null ? null : (Icon)value.Clone();
                if (Dispatcher.CheckAccess())
                    base.Icon = copy;
                else
                    Dispatcher.Invoke(() => base.Icon = copy);
            }
        }

        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            ShowNotification(title, message, symbol == BalloonIcon.Info ? NotificationIcon.Info : NotificationIcon.None);
        }

        public void Close()
        {
            Dispose();
        }

        public static new SysTrayIcon GetParentTaskbarIcon(DependencyObject element)
        {
            return (SysTrayIcon)TaskbarIcon.GetParentTaskbarIcon(element);
        }

        #endregion
    }
}
