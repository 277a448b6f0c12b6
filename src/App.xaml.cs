/*
 * Logs startup and wraps the base startup in a handler. On failure the handler opens the log
 * through the main window if one exists, and then shows the error message in a dialog.
 */
using System;
using System.Security.Authentication;
using System.Windows;

namespace SylaTra
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            Logger.Instance.Info("App Startup");

            try
            {
                base.OnStartup(e);
            }
            catch (Exception ex)
            {
                // The log is opened only when a main window instance exists.
                if (SylaTra.MainWindow.Instance != null)
                {
                    Logger.Instance.Info("View log");
                    SylaTra.MainWindow.Instance.OpenLog();
                }
                MessageBox.Show("Startup not going so well..." + ex.Message, "Problem...");
            }
        }
    }
}
