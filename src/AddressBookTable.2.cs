/*
 * Keeps contacts, each with a name, an email, a key string and a creation time, in an SQLite
 * AddressBook table through the SqliteTable base. Rows are addressed by SQLite's implicit rowid.
 * Lookups by email lower-case both sides. Update(email, namekey) and UpdateKey insert a row when
 * no email matches, so they also serve to add contacts.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace SylaTra
{
    internal class AddressBookTable : SqliteTable
    {
        /// <summary>
        /// The primary key includes created, so the same name and email inserted at different times
        /// are stored as separate rows. GetId then returns the newest of them.
        /// </summary>
        private string ADDRESSBOOK = "CREATE TABLE [AddressBook] (" +
	                                    "[name] VARCHAR NOT NULL," +
	                                    "[email] VARCHAR NOT NULL," +
	                                    "[key] VARCHAR NULL, " +
	                                    "[created] INTEGER NOT NULL, " +
	                                    "PRIMARY KEY ([name],[email],[created]))";
        public AddressBookTable() : base()
        {
            this.CreateTable("AddressBook", this.ADDRESSBOOK);
        }

        public bool Insert(string name, string email, string key, DateTime when)
        {
            string sql = "Insert Into AddressBook values (@p0, @p1, @p2, @p3)";
            long date = Util.date2Unix(when);
            object[] prms = new object[] { name, email, key, date};
            // True only when exactly one row was written.
            return this.Execute(sql, prms) == 1;
        }

        internal object GetId(string email)
        {
            // Case-insensitive match. Returns the newest matching rowid, or null when there is
            // none.
            string sql = "Select rowid From AddressBook Where LOWER(email) = @p0 order by rowid desc";
            List<Hashtable> rows = this.Select(sql, new object[] { email.ToLower() });
            return rows.Count > 0 ? rows[0]["rowid"] : null;
        }

        /// <summary>
        /// Returns the lower-cased email of the first row whose name matches case-insensitively; a
        /// null or blank name gives null without a query.
        /// </summary>
        internal object GetEmail(string name)
        {
            if (name == null || name.Trim().Length == 0) { return null; }
            string sql = "Select LOWER(email) As email From AddressBook Where LOWER(name) = @p0";
            List<Hashtable> rows = this.Select(sql, new object[] { name.ToLower() });
            return rows.Count > 0 ? rows[0]["email"] : null;
        }

        internal bool Update(int id, string name, string email)
        {
            // The extra condition leaves the row untouched and returns false when name and email
            // are already equal.
            string sql = "Update AddressBook Set name = @p0, email = @p1 Where rowid = " + id.ToString() + " and (name != @p0 or email != @p1)";
            return this.Execute(sql, new object[] { name, email }) == 1;
        }

        /// <summary>
        /// namekey must be exactly name then key; any other length is ignored. A known email has
        /// its name and key replaced. An unknown one is inserted with the local time, whereas _save
        /// inserts with UTC.
        /// </summary>
        internal void Update(string email, string[] namekey)
        {
            if (namekey.Length != 2) { return; }
            object oid = this.GetId(email);
            if (oid != null)
            {
                int id = int.Parse(oid.ToString());
                this.Update(id, namekey[0], email);
                this.UpdateKey(email, namekey[1]);
            }
            else
            {
                this.Insert(namekey[0], email, namekey[1], DateTime.Now);
            }
        }

        /// <summary>
        /// Inserts a nameless row when the address is unknown; otherwise returns true only when a
        /// row's key actually changed.
        /// </summary>
        internal bool UpdateKey(string from, string key)
        {
            if (this.GetId(from) == null)
            {
                return this.Insert(string.Empty, from, key, DateTime.Now);
            }
            string sql = "Update AddressBook Set key = @p0 Where email = @p1 and key != @p0";
            return this.Execute(sql, new object[] { key, from }) == 1;
        }

        internal object GetTheirKey(string email)
        {
            string sql = "Select key From AddressBook Where LOWER(email) = @p0";
            List<Hashtable> rows = this.Select(sql, new object[] { email.ToLower() });
            return rows.Count > 0 ? rows[0]["key"] : null;
        }

        /// <summary>
        /// Ordered by lower-cased name so the grid lists contacts alphabetically regardless of
        /// case.
        /// </summary>
        internal List<Hashtable> GetAll()
        {
            string sql = "Select rowid,name,email,key,created From AddressBook order by LOWER(name)";
            return this.Select(sql);
        }

        /// <summary>
        /// Removes every row with exactly this email; null or empty input is ignored.
        /// </summary>
        internal void Delete(string email)
        {
            if (email == null || email.Length < 1) { return; }
            string sql = "Delete From AddressBook Where email = @p0";
            this.Execute(sql, new object[] { email });
        }

        internal void Delete(int id)
        {
            string sql = "Delete From AddressBook Where rowid = @p0";
            this.Execute(sql, new object[] { id });
        }
    }

    internal class Setting
    {
        internal string name = string.Empty;
        internal string value = string.Empty;
    }
}
