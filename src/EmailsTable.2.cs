/*
 * Stores mail in an SQLite Emails table, one row per message, grouped by a folder name. The first
 * constructor in a process creates the table, adds the ai and folder columns when absent and
 * builds indexes; later ones skip that work. Received mail is deduplicated on uid plus receiving
 * account under a shared lock. Outgoing mail is filed as Sent or Drafts. Reads turn rows into
 * PkeeMail objects, mapping NULL to empty strings. Deleting moves mail to Deleted, or removes it
 * outright when it is already in Spam or Deleted. DeleteOldDeleted purges both folders after 30
 * days.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Windows;

namespace SylaTra
{
    internal class EmailsTable : SqliteTable
    {
        /// <summary>
        /// Stored verbatim in the folder column; Delete and DeleteOldDeleted also use the literals
        /// 'Deleted' and 'Spam' in SQL, so these values must match them.
        /// </summary>
        internal const string Inbox = "Inbox";
        internal const string Sent = "Sent";
        internal const string Drafts = "Drafts";
        internal const string Spam = "Spam";
        internal const string Deleted = "Deleted";

        public static string _copyright = "Copyright (c) 2023 - 2025 ContosoSoft.example All rights reserved";

        /// <summary>
        /// There is no primary key; InsertReceivedEmail's lookup of uid is the only guard against
        /// storing a message twice.
        /// </summary>
        private string CREATEEMAIL = "CREATE TABLE " +
                                        "[Emails] ( " +
	                                        "[from] VARCHAR NOT NULL, " +
	                                        "[to] VARCHAR NOT NULL, " +
	                                        "[received_by] VARCHAR, " +
	                                        "[cc] VARCHAR, " +
                                            "[read] BOOLEAN Default 0, " +
                                            "[ai] BOOLEAN Default 0, " +
	                                        "[date] INTEGER NOT NULL, " +
	                                        "[subject] VARCHAR, " +
	                                        "[html] VARCHAR, " +
	                                        "[text] VARCHAR, " +
                                            "[folder] VARCHAR, " +
                                            "[attachments] VARCHAR, " +
                                            "[uid] VARCHAR)";

        /// <summary>
        /// Static, so all instances share it. It is set after the first constructor's schema work
        /// even when AddAiToTable logged a failure, so that work is not retried in this process.
        /// </summary>
        private static bool _done = false;

        internal EmailsTable() : base()
        {
            if (!EmailsTable._done)
            {
                this.CreateTable("Emails", this.CREATEEMAIL);
                this.AddAiToTable();
                this.CreateIndex();
            }
            EmailsTable._done = true;
        }

        private void CreateIndex()
        {
            // If Not Exists lets these statements run against a database that already has the
            // indexes.
            this.Execute("CREATE INDEX If Not Exists idx_date ON Emails (date)");
            this.Execute("CREATE INDEX If Not Exists idx_received_by ON Emails (received_by)");
            this.Execute("CREATE INDEX If Not Exists idx_folder ON Emails (folder)");
        }

        private void AddAiToTable()
        {
            bool found = false;
            bool foundFolder = false;
            try
            {
                if (this.database_ == null)
                    this._Open();
                using (var command = new System.Data.SQLite.SQLiteCommand("PRAGMA table_info(Emails);", database_))
                {
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            if (reader["name"].ToString() == "ai")
                                found = true;
                            if (reader["name"].ToString() == "folder")
                                foundFolder = true;

                        }
                    }
                }
                if (!found)
                {
                    using (var cmd = new System.Data.SQLite.SQLiteCommand("ALTER TABLE Emails ADD COLUMN ai BOOLEAN Default 0;", database_))
                        cmd.ExecuteNonQuery();
                }
                if (!foundFolder)
                {
                    using (var cmd = new System.Data.SQLite.SQLiteCommand("ALTER TABLE Emails ADD COLUMN folder VARCHAR;", database_))
                        cmd.ExecuteNonQuery();
                }
                this._Close();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Failed to update database with new columns " + ex.Message);
            }
        }

        /// <summary>
        /// Static so every EmailsTable instance serializes the check-then-insert below; without it
        /// two threads could both see no row and insert the same message.
        /// </summary>
        private static readonly object _emailLock = new object();

        internal bool InsertReceivedEmail(PkeeMail pk, string folder)
        {
            // Combines server uid and receiving account, e.g. uid "42" for "a@x" gives "42.a@x",
            // so one uid in two accounts yields two rows.
            string uuid = pk.uid + "." + pk.received_by;
            lock (_emailLock)
            {
                List<Hashtable> rows = this.Select("Select rowid From Emails Where uid = @p0", new object[] { uuid });
                if (rows.Count > 0)
                {
                    // False means the message was already stored; nothing is written.
                    return false;
                }
                string attachments = string.Empty;
                // Joins the entries with commas as given, e.g. "a.pdf" and "b.png" become
                // "a.pdf,b.png".
                for (int i = 0; i < pk.attachments.Count; i++)
                {
                    if (attachments.Length > 0)
                        attachments += ",";
                    attachments += pk.attachments[i];
                }
                long dt = Util.date2Unix(pk.date);
                string sql = @"Insert Into Emails (uid,  `to`,     received_by,  `from`, cc,   read, date,   subject,    html,   text,     folder, attachments) Values 
                                                   (@p0,   @p1,     @p2,           @p3,   @p4,  @p5,  @p6,    @p7,        @p8,    @p9,      @p10,   @p11)";
                object[] prms = new object[] { uuid, pk.to, pk.received_by, pk.from, pk.cc,
                                        0, dt, pk.subject, pk.html, pk.text, folder, attachments };
                return this.Execute(sql, prms) == 1;
            }
        }

        /// <summary>
        /// Stores the message as read, with an empty received_by, in Drafts or Sent. Its uid is
        /// built from sender and date. Returns true whatever Execute reports.
        /// </summary>
        internal bool InsertOutgoing(PkeeMail pk, bool draft = false)
        {
            long dt = Util.date2Unix(pk.date);
            string attachments = string.Empty;
            for (int i = 0; i < pk.attachments.Count; i++)
            {
                // Only the file name is kept, e.g. C:\docs\a.pdf becomes a.pdf.
                string fn = Path.GetFileName(pk.attachments[i]);
                if (i == 0)
                    attachments = fn;
                else
                    attachments += "," + fn;
            }
            string folder = draft ? Drafts : Sent;
            string uuid = pk.from +"." + dt.ToString();
            string sql = @"Insert Into Emails (uid, `to`,  received_by, `from`,   cc,    read, date,   subject,    html,    text,    folder, attachments) Values 
                                               (@p0, @p1,   @p2,          @p3,     @p4,   @p5,  @p6,    @p7,        @p8,     @p9,     @p10,   @p11)";
            object[] prms = new object[] { uuid, pk.to, string.Empty, pk.from, pk.cc,
                                        1, dt,  pk.subject, pk.html, pk.text, folder, attachments};
            this.Execute(sql, prms);
            return true;
        }

        internal void MarkAIed(int id)
        {
            string sql = "Update Emails Set ai = 1 Where rowid = @p0";
            this.Execute(sql, new object[] { id});
        }

        internal void MarkRead(int id)
        {
            string sql = "Update Emails Set read = 1 Where rowid = @p0";
            this.Execute(sql, new object[] {id });
        }

        internal bool Update(int id, string subject, string html)
        {
            string sql = "Update Emails Set html = @p0, subject = @p1 Where rowid = @p2";
            return this.Execute(sql, new object[] { html, subject,  id }) == 1;
        }

        /// <summary>
        /// Changes the subject only when the stored one still equals pkee.subject; otherwise
        /// returns false.
        /// </summary>
        internal bool UpdateSubject(PkeeMail pkee, string subject)
        {
            string sql = "Update Emails Set subject = @p0 Where rowid = @p1 And subject = @p2";
            return this.Execute(sql, new object[] { subject,  pkee.rowid, pkee.subject }) == 1;
        }

        public bool Update(int id, string name, string email, string key)
        {
            string sql = "Update Emails Set name = @p0,email = @p1, key = @p2 Where rowid = " + id.ToString();
            return this.Execute(sql, new object[] { name, email, key }) == 1;
        }

        internal bool UpdateHtml(PkeeMail pkee)
        {
            string sql = "Update Emails Set html = @p0 Where rowid = @p1";
            return this.Execute(sql, new object[] { pkee.html, pkee.rowid }) == 1;
        }

        internal bool UpdateText(PkeeMail pkee)
        {
            string sql = "Update Emails Set text = @p0 Where rowid = @p1";
            return this.Execute(sql, new object[] { pkee.text, pkee.rowid }) == 1;
        }

        /// <summary>
        /// to must have a value. Both bounds are inclusive and to is stretched to the end of its
        /// day, e.g. 3 May 10:00 becomes 3 May 23:59:59.999. html and text are not selected;
        /// LoadHtml fills them later.
        /// </summary>
        internal List<PkeeMail> GetAllEmails(DateTime? from, DateTime? to, string folder)
        {
            string sql = "Select rowid, `from`, `to`, received_by, cc, read, ai, date, subject, folder, attachments, uid From Emails" +
                    " Where folder = @p2" +
                    " And date >= @p0 And date <= @p1 Order By date desc";
            DateTime to2 = new DateTime(to.Value.Year, to.Value.Month, to.Value.Day, 23, 59, 59);
            to2 = to2.AddMilliseconds(999);
            // Without from, the lower bound is 0, so all earlier mail matches.
            long f = from.HasValue ? Util.date2Unix(from.Value) : 0;
            long t = to.HasValue ? Util.date2Unix(to2) : 0;            
            var rows = this.Select(sql, new object[] { f, t, folder });
            return this.HashList2Pkee(rows);
        }

        /// <summary>
        /// Leaves pkee unchanged when the row no longer exists.
        /// </summary>
        internal void LoadHtml(PkeeMail pkee)
        {
            string sql = "Select html,text From Emails Where rowid = @p0";
            var rows = this.Select(sql, new object[] { pkee.rowid });
            if (rows.Count == 0) { return;  }
            Hashtable row = rows[0];
            pkee.text = this.GetString("text", row);
            pkee.html = this.GetString("html", row);
        }

        /// <summary>
        /// Returns rows after lastrowid, or all rows when it is null (-1), ordered by date rather
        /// than rowid.
        /// </summary>
        internal List<PkeeMail> GetNewEmails(string received_by, int? lastrowid, string folder = "Inbox")
        {
            string sql = "Select rowid,* From Emails Where rowid > @p0 And received_by = @p1 And folder = @p2 Order By date desc";
            long rid = !lastrowid.HasValue ? -1: lastrowid.Value;
            var rows = this.Select(sql, new object[] { rid, received_by, folder });
            return this.HashList2Pkee(rows);
        }

        /// <summary>
        /// The list holds at most one message: the one with the highest rowid.
        /// </summary>
        internal List<PkeeMail> GetLastReceivedBy(string received_by, string mailbox)
        {
            string sql = "Select rowid,* From Emails Where received_by = @p0 And folder = @p1 Order By rowid desc limit 1";
            var rows = this.Select(sql, new object[] { received_by, mailbox });
            return this.HashList2Pkee(rows);
        }

        private List<PkeeMail> HashList2Pkee(List<Hashtable> rows)
        {
            List<PkeeMail> list = new List<PkeeMail>();
            for (int i = 0; i < rows.Count; i++)
            {
                list.Add(this.hash2Pkee(rows[i]));
            }
            return list;
        }

        /// <summary>
        /// Missing or NULL text columns become empty strings and rowid becomes 0 when missing. ai
        /// and attachments keep PkeeMail's own defaults when absent or NULL. date is converted back
        /// from its stored Unix value.
        /// </summary>
        private PkeeMail hash2Pkee(Hashtable row)
        {
            PkeeMail pkee = new PkeeMail();

            pkee.rowid = Util.GetInt(row["rowid"], 0);
            pkee.uid = this.GetString("uid", row);
            pkee.to = this.GetString("to", row);
            pkee.from = this.GetString("from", row);
            pkee.received_by = this.GetString("received_by", row);
            pkee.read = Util.GetBool(row["read"]);
            object val = row["date"];
            pkee.date = Util.unix2DateTime(Util.GetInt(val, 0));
            if (row.ContainsKey("ai") && row["ai"].GetType() != typeof(DBNull))
            {
                pkee.ai = Util.GetBool(row["ai"]);
            }
            pkee.cc = this.GetString("cc", row);
            pkee.text = this.GetString("text", row);
            pkee.html = this.GetString("html", row);
            pkee.folder = this.GetString("folder", row);
            if (row.ContainsKey("attachments") && row["attachments"].GetType() != typeof(DBNull))
            {
                pkee.attachments = this.GetListValue(row, "attachments");
            }
            pkee.subject = this.GetString("subject", row);
            return pkee;
        }

        /// <summary>
        /// Returns an empty string when the field is absent from the row or holds NULL.
        /// </summary>
        private string GetString(string field, Hashtable row)
        {
            if (row.ContainsKey(field) && row[field].GetType() != typeof(DBNull) )
            {
                return this.GetStringValue(row, field);
            }
            return string.Empty;
        }

        /// <summary>
        /// Only acts on a row still in mailbox. From Spam or Deleted the row is removed for good;
        /// from any other folder it is moved to Deleted.
        /// </summary>
        internal void Delete(int id, string mailbox)
        {
            string sql = $"Update Emails Set folder = 'Deleted' Where rowid = {id} and folder = @p0";
            if (mailbox.Equals(Spam) || mailbox.Equals(Deleted))
            {
                sql = $"Delete From Emails Where rowid = {id} and folder = @p0";
            }
            this.Execute(sql, new object[] { mailbox });
        }

        /// <summary>
        /// Removes all mail received by this address and all mail sent from it.
        /// </summary>
        internal void DeleteAll(string email)
        {
            string sql = "Delete From Emails Where received_by = @p0";
            this.Execute(sql, new object[] { email });
            sql = "Delete From Emails Where `from` = @p0";
            this.Execute(sql, new object[] { email });
        }

        /// <summary>
        /// Uses each message's own date against local now minus 30 days, not the time it was
        /// deleted, so old mail moved to Deleted can go at the next run.
        /// </summary>
        internal void DeleteOldDeleted()
        {
            long dt = Util.date2Unix(DateTime.Now.AddDays(-30));
            string sql = $"Delete From Emails Where (folder = 'Deleted' or folder = 'Spam') and date < {dt}";
            this.Execute(sql);
        }
    }
}
