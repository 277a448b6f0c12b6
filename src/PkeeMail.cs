/*
 * Holds one mail message as plain fields. Translate fills it from a MimeKit message: Message-Id,
 * sender, comma-joined recipients, local date and body. In spam mode the HTML is rebuilt from
 * extracted text instead of kept.
 */
using MimeKit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SylaTra
{
	public class PkeeMail
	{
		internal string to { get; set; } = string.Empty;
		internal string received_by { get; set; } = string.Empty;
		internal string from { get; set; } = string.Empty;
		internal string cc { get; set; } = string.Empty;
		internal string bcc { get; set; } = string.Empty;
		internal string subject { get; set; } = string.Empty;
		internal string html { get; set; } = string.Empty;
		internal string text { get; set; } = string.Empty;
		internal string folder { get; set; } = string.Empty;
		internal DateTime date { get; set; } = DateTime.Now;
		internal List<string> attachments = new List<string>();
		internal bool highlight;
		internal int rowid = -1;
		internal string uid { get; set; } = string.Empty;
		internal bool read { get; set; }
		internal bool ai { get; set; }
		internal bool sent { get; set; }

		internal static PkeeMail Translate(string address, MimeMessage message, List<string> attaches, bool spam = false)
		{
			PkeeMail mail = new PkeeMail();
			mail.uid = message.MessageId;
			mail.received_by = address;
			mail.attachments = attaches;
			mail.subject = message.Subject;

			// A subject gets two trailing spaces; a missing one becomes empty, as YouGotMail reads it.
			if (mail.subject != null)
				mail.subject += "  ";
			else
				mail.subject = string.Empty;

			foreach (InternetAddress i in message.From)
			{
				if (i is MailboxAddress m)
				{
					string ads = m.Address;
					string name = m.Name;
					if (name != null && name.Length > 0)
						mail.from = name + "<" + ads + ">";
					else
						mail.from = ads;
				}
			}

			foreach (InternetAddress i in message.To)
			{
				if (i is MailboxAddress m)
				{
					string ads = m.Address;

					string name = m.Name;
					if (mail.to.Length > 0)
						mail.to += ",";
					if (name != null && name.Length > 0)
						mail.to += name + "<" + ads + ">";
					else
						mail.to += ads;
				}
			}

			mail.date = message.Date.LocalDateTime;

			// text stays empty when the message has no text part.
			if (!string.IsNullOrEmpty(message.TextBody))
			{
				mail.text = HATHelper.CleanText(message.TextBody);
			}

			// In spam mode the original markup is dropped: text comes from the HTML body, and html
			// is generated from that text.
			if (spam)
			{
				mail.text = HATHelper.Html2Text(message.HtmlBody);
				mail.html = Util.Text2Html(mail.text);
			}
			else
			{
				mail.html = message.HtmlBody;
			}

			return mail;
		}

		private static string CleanGmail(string data)
		{
			if (data == null || data.Length < 1)
				return string.Empty;

			try
			{
				byte[] bytes = Convert.FromBase64String(data.Replace('-', '+').Replace('_', '/'));

				return (new string(Encoding.ASCII.GetChars(bytes)));
			}
			catch (Exception)
			{
			}
			return data;
		}

		/// <summary>
		/// Tries URL-safe base64 ('-' to '+', '_' to '/') decoded as ASCII. If the input is not
		/// valid base64, it is kept, e.g. "hi" stays "hi" while "aGk=" becomes "hi". Curly double
		/// quotes are then turned into backticks.
		/// </summary>
		protected static string CleanText(string data)
		{
			if (data == null || data.Length < 1)
				return string.Empty;

			try
			{
				byte[] bytes = Convert.FromBase64String(data.Replace('-', '+').Replace('_', '/'));

				data = (new string(Encoding.ASCII.GetChars(bytes)));
			}
			catch (Exception)
			{
			}
			return data.Replace("“", "`")
					.Replace("”", "`");
		}

		public static string _copyright = "Copyright (c) 2023 - 2025 RalriTro.com All rights reserved";
	}
}
