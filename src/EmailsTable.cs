/*
 * Keeps all mail in one SQLite Emails table, with a folder column and SQLite's rowid as the
 * message id that callers pass back. The first instance creates the table, adds columns that older
 * databases lack, and builds indexes on date, received_by and folder. Received mail is skipped
 * when its uid is already stored, and outgoing mail gets a uid built here. Flags and bodies are
 * updated by rowid, and query rows are mapped into PkeeMail objects. Deleting moves mail to
 * Deleted, except that mail already in Deleted or Spam is removed, and a sweep removes such mail
 * older than 30 days.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Windows;

namespace SylaTra
{
    internal class EmailsTable : SqliteTable
    {
        internal const string Inbox = "Inbox";
        internal const string Sent = "Sent";
        internal const string Drafts = "Drafts";
        internal const string Spam = "Spam";
        internal const string Deleted = "Deleted";
        private string CREATEEMAIL =
            "CREATE TABLE [Emails] ( "
            + "[from] VARCHAR NOT NULL, "
            + "[to] VARCHAR NOT NULL, "
            + "[received_by] VARCHAR, "
            + "[cc] VARCHAR, "
            + "[read] BOOLEAN Default 0, "
            + "[ai] BOOLEAN Default 0, "
            + "[date] INTEGER NOT NULL, "
            + "[subject] VARCHAR, "
            + "[html] VARCHAR, "
            + "[text] VARCHAR, "
            + "[folder] VARCHAR, "
            + "[attachments] VARCHAR, "
            + "[uid] VARCHAR)";

        private static bool _done = false;
        internal EmailsTable()
        {
            if (!_done)
            {
                CreateTable("Emails", CREATEEMAIL);
                EnsureColumnsExists();
                CreateIndexes();
            }
            _done = true;
        }

        private void CreateIndexes()
        {
            Execute(@"CREATE INDEX If Not Exists idx_date ON Emails (date)");
            Execute(@"CREATE INDEX If Not Exists idx_received_by ON Emails (received_by)");
            Execute(@"CREATE INDEX If Not Exists idx_folder ON Emails (folder)");
        }

        private void EnsureColumnsExists()
        {
            var hasAIColumn = false;
            var hasFolderColumn = false;
            var hasHighlightColumn = false;

            try
            {
                if (database_ == null)
                    _Open();

                using (var command = new SQLiteCommand("PRAGMA table_info(Emails);", database_))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (reader["name"].ToString() == "ai")
                            hasAIColumn = true;
                        if (reader["name"].ToString() == "folder")
                            hasFolderColumn = true;
                        if (reader["name"].ToString() == "highlight")
                            hasHighlightColumn = true;
                    }
                }

                if (!hasAIColumn)
                {
                    using (var command = new SQLiteCommand("ALTER TABLE Emails ADD COLUMN ai BOOLEAN Default 0;", database_))
                    {
                        command.ExecuteNonQuery();
                    }
                }

                if (!hasFolderColumn)
                {
                    using (var command = new SQLiteCommand("ALTER TABLE Emails ADD COLUMN folder VARCHAR;", database_))
                    {
                        command.ExecuteNonQuery();
                    }
                }
                if (!hasHighlightColumn)
                {
                    using (var command = new SQLiteCommand("ALTER TABLE Emails ADD COLUMN highlight BOOLEAN Default 0;", database_))
                    {
                        command.ExecuteNonQuery();
                    }
                }
                _Close();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Failed to update database with new columns " + ex.Message);
            }
        }

        /// <summary>
        /// Static, so all instances share one lock around checking for and inserting received mail.
        /// </summary>
        private static readonly object _emailLock = new();

        /// <summary>
        /// Returns false without inserting when a row with this uid already exists, so downloading
        /// the same message again adds no duplicate. The uid is stored as "&lt;Message-Id&gt;.&lt;account&gt;",
        /// the form DeleteMessage looks for; once stored, pk carries that uid, its rowid and folder.
        /// </summary>
        internal bool InsertReceivedEmail(PkeeMail pk, string folder)
        {
            var date = Util.date2Unix(pk.date);
            pk.uid += "." + pk.received_by;
            lock (_emailLock)
            {
                var sql = "Select rowid From Emails Where (uid = @p0)";
                var rows = Select(sql, pk.uid);
                if (rows.Count > 0)
                    return false;

                // Attachments are stored as one comma-joined string; for example a.pdf and b.png
                // become "a.pdf,b.png".
                var attz = string.Empty;
                for (var i = 0; i < pk.attachments.Count; i++)
                {
                    if (attz.Length > 0)
                        attz += ",";
                    attz += pk.attachments[i];
                }
                sql = "Insert Into Emails (uid,  `to`,     received_by,  `from`, cc,   read, date,   subject,    html,   text,     folder, attachments) "
          + "Values            (@p0,   @p1,     @p2,           @p3,   @p4,  @p5,  @p6,    @p7,        @p8,    @p9,      @p10,   @p11)";
                // Received mail is stored unread, and ai and highlight keep their column defaults
                // of 0.
                if (Execute(sql, pk.uid, pk.to, pk.received_by, pk.from, pk.cc, 0, date, pk.subject, pk.html, pk.text, folder, attz) != 1)
                    return false;
                pk.rowid = Util.GetInt(Select("Select rowid From Emails Where (uid = @p0)", pk.uid)[0]["rowid"], -1);
                pk.folder = folder;
                return true;
            }
        }
        /// <summary>
        /// Outgoing mail is stored as read with an empty received_by, and attachments are kept as
        /// file names without directories. The uid is the sender, a dot and the unix date; for
        /// example, sender s at date 100 gives "s.100". The method returns true whatever Execute
        /// reports.
        /// </summary>
        internal bool InsertOutgoing(PkeeMail pk, bool draft = false)
        {
            var date = Util.date2Unix(pk.date);
            var txtAttachments = string.Empty;
            for (var i = 0; i < pk.attachments.Count; i++)
            {
                var file = Path.GetFileName(pk.attachments[i])!;
                if (i == 0)
                    txtAttachments = file;
                else
                    txtAttachments = txtAttachments + "," + file;
            }
            var folder = draft ? Drafts : Sent;
            var uid = pk.from + "." + date;
            var sql = "Insert Into Emails (uid, `to`,  received_by, `from`,   cc,    read, date,   subject,    html,    text,    folder, attachments) "
                      + "Values             (@p0, @p1,   @p2,          @p3,     @p4,   @p5,  @p6,    @p7,        @p8,     @p9,     @p10,   @p11)";

            Execute(sql, uid, pk.to, string.Empty, pk.from, pk.cc, 1, date, pk.subject, pk.html, pk.text, folder, txtAttachments!);
            return true;
        }

        internal void MarkAIed(int id)
        {
            var sql = "Update Emails Set ai = 1 Where rowid = @p0";
            Execute(sql, id);
        }

        internal void MarkRead(int id)
        {
            var sql = "Update Emails Set read = 1 Where rowid = @p0";
            Execute(sql, id);
        }

        internal bool Update(int id, string subject, string html)
        {
            var sql = "Update Emails Set html = @p0, subject = @p1 Where rowid = @p2";
            return Execute(sql, html, subject, id) == 1;
        }

        /// <summary>
        /// The subject changes only while the stored subject still equals pkee.subject. The method
        /// returns false if the row is gone or its subject has already changed.
        /// </summary>
        internal bool UpdateSubject(PkeeMail pkee, string subject)
        {
            var sql = "Update Emails Set subject = @p0 Where rowid = @p1 And subject = @p2";
            return Execute(sql, subject, pkee.rowid, pkee.subject) == 1;
        }

        internal bool UpdateHighlight(PkeeMail pkee)
        {
            var sql = "Update Emails Set highlight = @p0 Where rowid = @p1";
            return Execute(sql, pkee.highlight, pkee.rowid) == 1;
        }
        public bool Update(int id, string name, string email, string key)
        {
            var sql = "Update Emails Set name = @p0,email = @p1, key = @p2 Where rowid = " + id;
            return Execute(sql, name, email, key) == 1;
        }
        internal bool UpdateHtml(PkeeMail pkee)
        {
            var sql = "Update Emails Set html = @p0 Where rowid = @p1";
            return Execute(sql, pkee.html, pkee.rowid) == 1;
        }

        internal bool UpdateText(PkeeMail pkee)
        {
            var sql = "Update Emails Set text = @p0 Where rowid = @p1";
            return Execute(sql, pkee.text, pkee.rowid) == 1;
        }


        /// <summary>
        /// The upper bound becomes the last millisecond of the to day, so mail from any time that
        /// day is included; for example, noon becomes 23:59:59.999. A missing from becomes 0, the
        /// start of unix time. html is not selected, so the results, newest first, carry empty html
        /// until LoadHtmlAndText fills it.
        /// </summary>
        internal List<PkeeMail> GetAllEmails(DateTime? from, DateTime? to, string folder)
        {
            var sql =
                "Select rowid, `from`, `to`, received_by, cc, read, ai, date, subject, text, folder, attachments, uid, highlight From Emails"
                + " Where folder = @p2" + " And date >= @p0 And date <= @p1 Order By date desc";
            // An empty to, as a cleared date picker gives, means today, the filter's default.
            to ??= DateTime.Today;
            var _to = new DateTime(to!.Value.Year, to!.Value.Month, to!.Value.Day, 23, 59, 59);
            var endOfDay = _to.AddMilliseconds(999);
            var f = from.HasValue ? Util.date2Unix(from.Value) : 0;
            var t = to.HasValue ? Util.date2Unix(endOfDay) : 0;
            var rows = Select(sql, new object[] { f, t, folder });
            return hashList2PkeeList(rows);
        }

        /// <summary>
        /// Loads both bodies by rowid on demand; an unknown rowid leaves pkee unchanged.
        /// </summary>
        internal void LoadHtmlAndText(PkeeMail pkee)
        {
            var sql = "Select html,text From Emails Where rowid = @p0";
            var hashes = Select(sql, pkee.rowid);
            if (hashes.Count == 0)
                return;
            var hash = hashes[0];
            pkee.text = Fill("text", hash);
            pkee.html = Fill("html", hash);
        }
        /// <summary>
        /// Returns rows for one account and folder whose rowid is above lastrowid, that is, stored
        /// after the last row the caller saw. A null lastrowid becomes -1, so every row matches.
        /// </summary>
        internal List<PkeeMail> GetNewEmails(string received_by, int? lastrowid, string folder = "Inbox")
        {
            var sql = "Select rowid,* From Emails Where rowid > @p0 And received_by = @p1 And folder = @p2 Order By date desc";
            var id = !lastrowid.HasValue ? -1 : lastrowid.Value;
            var rows = Select(sql, id, received_by, folder);
            return hashList2PkeeList(rows);
        }

        /// <summary>
        /// Ordering by rowid picks the most recently stored row rather than the newest date. The
        /// result has at most one entry and is empty when none match.
        /// </summary>
        internal List<PkeeMail> GetLastReceivedBy(string received_by, string mailbox)
        {
            var sql = "Select rowid,* From Emails Where received_by = @p0 And folder = @p1 Order By rowid desc limit 1";
            var rows = Select(sql, received_by, mailbox);
            return hashList2PkeeList(rows);
        }

        private List<PkeeMail> hashList2PkeeList(List<Hashtable> rows)
        {
            var list = new List<PkeeMail>();
            for (var i = 0; i < rows.Count; i++)
                list.Add(hash2Pkee(rows[i]));
            return list;
        }

        /// <summary>
        /// Missing or NULL text columns become empty strings through Fill, so queries that select
        /// fewer columns still map. ai and attachments keep the PkeeMail defaults when they are
        /// absent or NULL.
        /// </summary>
        private PkeeMail hash2Pkee(Hashtable row)
        {
            var pkee = new PkeeMail();
            pkee.rowid = Util.GetInt(row["rowid"], 0);
            pkee.uid = Fill("uid", row);
            pkee.to = Fill("to", row);
            pkee.from = Fill("from", row);
            pkee.received_by = Fill("received_by", row);
            pkee.read = Util.GetBool(row["read"]);
            var date = row["date"];
            pkee.date = Util.unix2DateTime(Util.GetInt(date, 0));
            if (row.ContainsKey("ai") && row["ai"]!.GetType() != typeof(DBNull))
            {
                pkee.ai = Util.GetBool(row["ai"]);
            }
            pkee.cc = Fill("cc", row);
            pkee.text = Fill("text", row);
            pkee.html = Fill("html", row);
            pkee.folder = Fill("folder", row);
            // A missing key leaves highlight unchanged; otherwise it becomes true only when the
            // value's text is "true", in any case.
            var highlight = row["highlight"];
            if (highlight != null)
                pkee.highlight = highlight.ToString()!.ToLower().Equals("true");

            if (row.ContainsKey("attachments") && row["attachments"]!.GetType() != typeof(DBNull))
            {
                pkee.attachments = GetListValue(row, "attachments");
            }
            pkee.subject = Fill("subject", row);
            return pkee;
        }

        /// <summary>
        /// Returns an empty string for a column that is absent from the row or NULL.
        /// </summary>
        private string Fill(string field, Hashtable row)
        {
            if (row.ContainsKey(field) && row[field]!.GetType() != typeof(DBNull))
                return GetStringValue(row, field);
            return string.Empty;
        }


        /// <summary>
        /// Mail in any other folder moves to Deleted, and mail already in Spam or Deleted is
        /// removed for good. The folder condition means nothing happens if the row is no longer in
        /// mailbox.
        /// </summary>
        internal void Delete(int id, string mailbox)
        {
            var move = $"Update Emails Set folder = 'Deleted' Where rowid = {id} and folder = @p0";
            if (mailbox.Equals(Spam) || mailbox.Equals(Deleted))
                move = $"Delete From Emails Where rowid = {id} and folder = @p0";
            _ = Execute(move, mailbox);
        }

        /// <summary>
        /// Removes, across all folders, every message received by the address and every message
        /// sent from it, matching the address exactly.
        /// </summary>
        internal void DeleteAll(string email)
        {
            var sql = "Delete From Emails Where received_by = @p0";
            Execute(sql, email);
            sql = "Delete From Emails Where `from` = @p0";
            Execute(sql, email);
        }

        /// <summary>
        /// Removes for good the mail in Deleted or Spam whose message date, not the time it was
        /// moved, is more than 30 days before now.
        /// </summary>
        internal void DeleteOldDeleted()
        {
            var then = DateTime.Now.AddDays(-30);
            var before = Util.date2Unix(then);
            var sql = $"Delete From Emails Where (folder = 'Deleted' or folder = '{Spam}') and date < {before}";
            Execute(sql);
        }

        public static string _copyright = "Copyright (c) 2023 - 2025 vendor.example All rights reserved";
    }
}
