using System;
using System.ServiceModel;
using System.Windows;
using log4net;
using PrisaRix.Core;
using PrisaRix.Core.WCF;

namespace PrisaRix.TrayApp
{
    /// <summary>
    /// Starts the tray: "/fromservice" when the Windows service launched it, "/nointro" to hide the intro
    /// balloon. The application ends when MainWindow closes (Exit menu, service stopping or upgrading).
    /// </summary>
    public partial class App : Application
    {
        private static readonly ILog Log = Logging.GetClientLogger();

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            bool launchedByWindowsService = false;
            bool hideIntroBalloon = false;
            foreach (string arg in e.Args)
            {
                if (string.Equals(arg, "/fromservice", StringComparison.OrdinalIgnoreCase))
                    launchedByWindowsService = true;
                else if (string.Equals(arg, "/nointro", StringComparison.OrdinalIgnoreCase))
                    hideIntroBalloon = true;
            }
            Log.InfoFormat("Tray app starting (from service: {0}, hide intro: {1}).", launchedByWindowsService, hideIntroBalloon);

            var mainWindow = new MainWindow(hideIntroBalloon, launchedByWindowsService);
            this.MainWindow = mainWindow;

            // MainWindow logs and tells the user when it cannot reach the service; there is nothing to show then.
            if (PrisaRixWcfClient.CommChannelState != CommunicationState.Opened)
            {
                Shutdown(1);
                return;
            }

            // Showing creates the window handle: MainWindow then hides itself as a message-only window
            // (OnSourceInitialized) and the tray icon is loaded.
            mainWindow.Show();
        }
    }
}
