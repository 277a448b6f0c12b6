/*
 * Fades the toolbar after the mouse leaves the window and restores it when the mouse enters. One
 * timer drives this: leaving starts it at the pause interval, and its first tick switches it to 50
 * ms. Each tick lowers opacity by 0.04 until it drops below 0.61. The interval itself marks
 * whether a tick is the first.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace SylaTra;

/// <summary>
/// Interaction logic for TopbarWindow.xaml
/// </summary>
public partial class TopBarWindow : Window
{
    private const int pause = 1999;
    internal MainWindow mainWindow;
    private System.Timers.Timer fadetimer = new(pause);

    public TopBarWindow()
    {
        InitializeComponent();
    }

    protected void TopbarLoaded(object sender, RoutedEventArgs e)
    {
        this.fadetimer.Elapsed += (a, args) => { this.FadeAway(); };
    }

    private async void FadeAway()
    {
        try
        {
            if (this.fadetimer.Interval == pause) // first shot upon timer setup
            {
                this.fadetimer.Stop();
                this.fadetimer.Interval = 50; // next every 50 milliseconds, 20 per second
                this.fadetimer.Start();
            }

            // The timer fires on a pool thread, so the opacity change is marshalled to the UI
            // thread. From 1.0 it takes ten ticks: 0.64 after nine, then 0.60 after ten, which
            // stops the timer.
            await Dispatcher.Invoke(async() => {
                var stack = this.mainToolbar.FadeToolbar;
                stack.Opacity -= .04;
                if (this.mainToolbar.FadeToolbar.Opacity < .61)
                    this.fadetimer.Stop();
            });
        }
        catch (Exception) { }
    }

    protected void TopbarWindowMouseMove(object sender, MouseEventArgs e)
    {
        // mainWindow must be set before the pointer moves over this window.
        mainWindow.TopbarMouseMove(sender, e);
    }

    protected void TopbarMouseEnter(object sender, MouseEventArgs e)
    {
        this.fadetimer.Stop();
        this.mainToolbar.FadeToolbar.Opacity = 1;
    }

    protected void TopbarMouseLeave(object sender, MouseEventArgs e)
    {
        // Resetting to pause makes the next tick count as the first again.
        this.fadetimer.Interval = pause;
        this.fadetimer.Start();
    }
}
