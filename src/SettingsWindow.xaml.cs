/*
 * Settings tool window that publishes itself as the static Instance while open and clears it on
 * closing. It restores and saves its size in the registry under "setwin".
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;

namespace SylaTra;

/// <summary>
/// Interaction logic for SettingsWindow.xaml
/// </summary>
public partial class SettingsWindow : Window
{
    internal static SettingsWindow Instance;

    public SettingsWindow()
    {
        this.InitializeComponent();
        SettingsWindow.Instance = this;

        this.WindowStyle = WindowStyle.ToolWindow;
        this.Icon = new BitmapImage(new Uri("pack://application:,,,/images/tool.png"));

        int w = 0, h = 0;
        // load size info
        RegistrySettings.GetSize("setwin", out w, out h);

        // Stored sizes are applied only between 1 and 4999; otherwise the XAML size stays.
        if (w > 0 && w < 5000) this.Width = w;
        if (h > 0 && h < 5000) this.Height = h;
    }

    internal void OpenMyEmailAddress()
    {
        // Reveals the email address panel inside the setup control.
        this.setupControlDude.emailAddressStack.Visibility = System.Windows.Visibility.Visible;
    }

    protected void WindowLocationChanged(object sender, EventArgs e)
    {
    }
    protected void WindowSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // save last size
        // when minimized it sends zeros (do not save)
        if (this.ActualWidth > 0) RegistrySettings.SaveSize("setwin", (int)this.ActualWidth, (int)this.ActualHeight);
    }

    protected void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        SettingsWindow.Instance = null;
    }

    internal void ShowYourself()
    {
    }
}
