using System;
using System.Windows;
using H.NotifyIcon.Core;
using log4net;
using PrisaRix.Core;

namespace PrisaRix.TrayApp
{
    /// <summary>
    /// Sends the "updates ready" notification to the Windows notification area. The WinRT toast API
    /// (Windows.UI.Notifications, through Microsoft.Toolkit.Uwp.Notifications) cannot be referenced from this
    /// net48 build, so the notification goes through the tray icon's shell notification (shown as a toast on
    /// Windows 10 and later); clicking it raises OnToastActivated.
    /// </summary>
    public static class ToastNotificationClass
    {
        private static readonly ILog Log = Logging.GetClientLogger();

        public delegate void ToastActivated(string args);

        public static event ToastActivated OnToastActivated;

        private static SysTrayIcon _trayIcon;
        private static string _pendingToastText;

        /// <summary>
        /// args: title, image (unused: the tray icon's own is shown), text. Returns false when the toast
        /// could not be shown. Called on the UI thread.
        /// </summary>
        public static bool sendToast(string[] args)
        {
            if (args == null || args.Length < 3)
                return false;

            try
            {
                SysTrayIcon trayIcon = Application.Current == null || Application.Current.MainWindow == null
                    ? null
                    : Application.Current.MainWindow.Content as SysTrayIcon;
                if (trayIcon == null)
                {
                    Log.Warn("No tray icon to send the toast from.");
                    return false;
                }

                if (_trayIcon != trayIcon)
                {
                    trayIcon.TrayBalloonTipClicked += TrayBalloonTipClicked;
                    trayIcon.TrayBalloonTipClosed += TrayBalloonTipClosed;
                    _trayIcon = trayIcon;
                }

                _pendingToastText = args[2];
                trayIcon.ShowNotification(args[0], args[2], NotificationIcon.Info);
                return true;
            }
            catch (Exception e)
            {
                Log.Warn("Error sending toast.", e);
                return false;
            }
        }

        private static void TrayBalloonTipClicked(object sender, RoutedEventArgs e)
        {
            // Only a click on the toast itself counts (not on the intro balloon).
            string text = _pendingToastText;
            _pendingToastText = null;
            if (text != null && OnToastActivated != null)
                OnToastActivated(text);
        }

        private static void TrayBalloonTipClosed(object sender, RoutedEventArgs e)
        {
            _pendingToastText = null;
        }
    }
}
