/*
 * Downloads mail for one account on a new thread. run stores its arguments and starts _Reader,
 * which calls MailService.ReadEmails, decrements the shared threadcount and then raises
 * ReaderFinishedEvent unless spam is set.
 */
using System;
using System.Threading;

namespace SylaTra
{
	class ReaderThread
	{
		internal event EventHandler ReaderFinishedEvent;

		internal static int threadcount = 0;
		internal string email;
		internal bool spam;
		internal int? lastrowid;

		private string _password;

		internal void run( string email, string password, int? lastrowid, bool spam)
		{
			this.email = email;
			_password = password;
			this.lastrowid = lastrowid;
			this.spam = spam;

			new Thread(new ThreadStart(_Reader)).Start();
		}

		private void _Reader()
		{
			try 
			{ 
				// Failures are only logged, so the finish event below still fires after a failed
				// download.
				MailService.ReadEmails(email, _password); 
			}
			catch (Exception e) { Logger.Instance.Error("Problem downloading emails " + e.Message); }

			try
			{
				Interlocked.Decrement(ref threadcount);

				if( !spam && ReaderFinishedEvent != null)
					ReaderFinishedEvent.Invoke(this, EventArgs.Empty);
			}
			catch (Exception e) { Logger.Instance.Error("Problem processing new emails " + e.Message); }
		}
	}
}
