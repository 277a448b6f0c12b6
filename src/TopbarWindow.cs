/*
 * Fades the toolbar panel of a top-bar window after the mouse leaves it, restores it when the
 * mouse enters, and passes mouse moves on to the main window. One timer first waits 1999 ms, then
 * ticks every 50 ms to lower the opacity on the UI thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using GroupBox = System.Windows.Controls.GroupBox;
using System.Threading;

namespace SylaTra;

/// <summary>
/// Interaction logic for TopbarWindow.xaml
/// </summary>
public partial class TopBarWindow : Window
{
    System.Timers.Timer timer = new(pause);
    const int pause = 1999;
    internal MainWindow mainWindow;
    public TopBarWindow()
    {
        InitializeComponent();

    }

    protected void TopbarLoaded(object sender, RoutedEventArgs e)
    {
        timer.Elapsed += (object? a, System.Timers.ElapsedEventArgs? args) => { FadeAway();};
    }

    private async void FadeAway()
    {
        try
        {
            // Only the first tick after the pause switches to the 50 ms rate. From opacity 1, ten
            // steps of 0.04 reach 0.60, which is below 0.61, and the timer stops.
            if (timer.Interval == pause)
            {
                timer.Stop();
                timer.Interval = 50;
                timer.Start();
            }
            // Elapsed runs on a thread-pool thread, so the opacity change is marshalled to the
            // window's dispatcher.
            await Dispatcher.Invoke(async () =>
            {
                StackPanel panel = this.mainToolbar.FadeToolbar;
                panel.Opacity -= 0.04;
                if (this.mainToolbar.FadeToolbar.Opacity < 0.61)
                {
                    timer.Stop();
                }
            });
        }
        catch (Exception)
        {
        }
    }

    protected void TopbarWindowMouseMove(object sender, MouseEventArgs e)
    {
        mainWindow.TopbarMouseMove(sender, e);
    }

    protected void TopbarMouseEnter(object sender, MouseEventArgs e)
    {
        timer.Stop();
        this.mainToolbar.FadeToolbar.Opacity = 1;
    }

    protected void TopbarMouseLeave(object sender, MouseEventArgs e)
    {
        timer.Interval = pause;
        timer.Start();

    }
}
