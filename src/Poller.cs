/*
 * Runs a repeating background mail check at an interval in minutes read from settings. Start
 * creates the timer and Stop ends it.
 */
using System.Windows;
using System.Windows.Controls;

namespace SylaTra
{
	class Poller
	{
		private static System.Timers.Timer timer;

		internal static void Start()
		{
			double interval = RegistrySettings.GetDoubleValue("email.check.minutes");
			// Below 2 minutes no timer is created, so polling stays off.
			if (interval < 2)
				return;

			// Minutes to milliseconds: 5 gives 300000. Elapsed fires on a thread-pool thread and
			// repeats by default.
			timer = new System.Timers.Timer(interval * 60 * 1000);

			timer.Elapsed += async (sender, args) =>
			{
				Logger.Instance.Info("Checking for email in the background...");

				MainWindow.Instance.Dispatcher.Invoke(MainWindow.Instance.GetMailInBackground);
			};

			timer.Start();
		}

		internal static void Stop()
		{
			if (timer != null && timer.Enabled)
				timer.Stop();

			// Clearing the reference lets a later Start build a new timer with a freshly read
			// interval.
			timer = null;
		}
	}
}
