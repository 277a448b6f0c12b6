/*
 * A settings window that keeps a static reference to itself while open and restores and saves its
 * size in the registry under "setwin".
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace SylaTra
{
    public partial class SettingsWindow : Window
    {
        internal static SettingsWindow Instance;
        public SettingsWindow()
        {
            InitializeComponent();
            Instance = this;
            this.WindowStyle = WindowStyle.ToolWindow;
            RegistrySettings.GetSize("setwin", out int width, out int height);
            // Stored sizes outside 1 to 4999 are ignored, leaving the default size in place.
            if (width > 0 && width < 5000)
                Width = width;
            if (height > 0 && height < 5000)
                Height = height;
        }

        internal void OpenMyEmailAddress()
        {
            this.setupControlDude.emailAddressStack.Visibility = Visibility.Visible;
        }

        protected void WindowLocationChanged(object sender, EventArgs e)
        {
        }

        protected void WindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Saving is skipped while the window has no measured width yet, which would otherwise
            // store a zero size.
            if (ActualWidth <= 0)
                return;
            RegistrySettings.SaveSize("setwin", (int)ActualWidth, (int)ActualHeight);
        }

        protected void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Instance, set in the constructor, is reset to null once the window closes.
            Instance = null;
        }

        internal void ShowYourself()
        {
        }
    }

}
