/*
 * Opens a compose window slightly smaller than the main window and fills its email view with a new
 * message, a reply or a forward. InitView sets the default sender at once, then waits half a
 * second before composing.
 */
using System.Windows;

namespace SylaTra
{
    /// <summary>
    /// Interaction logic for ComposeWindow.xaml
    /// </summary>
    public partial class ComposeWindow : Window
    {
        public ComposeWindow()
        {
            InitializeComponent();
            Height = MainWindow.Instance!.Height - 25;
            Width = MainWindow.Instance!.Width - 25;
            _emailView._windowParent = this;
        }

        internal void InitView(PkeeMail? reply = null, bool forward = false)
        {
            _emailView._emailTop.SetFrom(RegistrySettings.GetComposeDefault());
            if (reply != null)
                Title = "Reply...";
            var timer = new System.Timers.Timer(500);
            timer.Elapsed += (sender, args) =>
            {
                timer.Stop();
                // The timer's Elapsed event runs off the UI thread, so Compose goes through the
                // Dispatcher. The timer stops itself first, so it fires only once.
                Dispatcher.Invoke(() => _emailView.Compose(reply, forward));
            };
            timer.Start();
        }
    }
}
