/*
 * Logs startup and catches an exception thrown by base startup. It then opens the log through the
 * main window, when one exists, and shows the message in a box.
 */
using System;
using System.Windows;

namespace SylaTra
{
    public partial class App : System.Windows.Application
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
