/*
 * Compose window sized 25 units smaller than the main window, which must already exist. InitView
 * sets the default sender and titles replies. After a half-second delay it runs Compose on the UI
 * thread.
 */
using System.Windows;

namespace SylaTra
{
    public partial class ComposeWindow : System.Windows.Window
    {
        public ComposeWindow()
        {
            this.InitializeComponent();
            this.Height = MainWindow.Instance.Height - 25;
            this.Width = MainWindow.Instance.Width - 25;
            this._emailView._windowParent = this;
        }

        internal void InitView(PkeeMail reply = null, bool forward = false)
        {
            this._emailView._emailTop.SetFrom(RegistrySettings.GetComposeDefault());
            if (reply != null)
            {
                this.Title = "Reply...";
            }
            // The timer ticks on a pool thread, so Compose goes through Dispatcher.Invoke;
            // stopping at the first tick makes it run only once.
            System.Timers.Timer timer = new System.Timers.Timer(500);
            timer.Elapsed += (sender, args) =>
            {
                timer.Stop();
                this.Dispatcher.Invoke(() =>
                {
                    this._emailView.Compose(reply, forward);
                });
            };
            timer.Start();
        }
    }
}
