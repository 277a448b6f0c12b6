/*
 * Deletes one message on a new background thread through MailService.DeleteMessage. Constructing
 * the object starts the work, and no completion or error is reported back.
 */
using System.Threading;

namespace SylaTra
{
	class DeleteThread
	{
		private string _email;
		private string _messageId;

		internal DeleteThread( string email, string mid)
		{
			// A null or empty address or id starts no thread and raises no error.
			if ( string.IsNullOrEmpty(email) || string.IsNullOrEmpty(mid) ) return;

			_email = email;
			_messageId = mid; 
			new Thread(new ThreadStart(ThreadProc)).Start();
		}

		private void ThreadProc()
		{
			MailService.DeleteMessage( _email, _messageId );
		}
	}
}
