/*
 * Stores address book entries in a SQLite table whose primary key is name, email and creation
 * time, and refers to rows by SQLite's implicit rowid. Lookups by email and by name compare
 * lower-cased values, so they ignore case, while Delete compares the email exactly. The
 * constructor creates the table, so every instance works on it.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace SylaTra
{
    internal class AddressBookTable: SqliteTable
    {
        private string ADDRESSBOOK =
             "CREATE TABLE [AddressBook] ("
           + "	[name] VARCHAR NOT NULL,"
           + "	[email] VARCHAR NOT NULL,"
           + "	[key] VARCHAR NULL,"
           + "	[created] INTEGER NOT NULL,"
           + "	PRIMARY KEY ([name],[email],[created]))";

        public AddressBookTable()
        {
            CreateTable("AddressBook", ADDRESSBOOK);
        }

        public bool Insert(string name, string email, string key, DateTime when)
        {
            var sql = "Insert Into AddressBook values (@p0, @p1, @p2, @p3)";
            var date = Util.date2Unix(when);
            return Execute(sql, name, email, key, date) == 1;
        }

        internal object GetId(string email)
        {
            var sql = "Select rowid From AddressBook Where LOWER(email) = @p0 order by rowid desc";
            var rows = Select(sql, email.ToLower());
            return rows.Count > 0 ? rows[0]["rowid"] : null;
        }

        internal object GetEmail(string name)
        {
            if (name == null || name.Trim().Length == 0)
                return null;
            var sql = "Select LOWER(email) As email From AddressBook Where LOWER(name) = @p0";
            var rows = Select(sql, name.ToLower());
            return rows.Count > 0 ? rows[0]["email"] : null;
        }

        internal bool Update(int id, string name, string email)
        {
            var sql = "Update AddressBook Set name = @p0, email = @p1 "
                           + "Where rowid = " + id + " and (name != @p0 or email != @p1)";
            return Execute(sql, name, email) == 1;
        }

        /// <summary>
        /// namekey holds the name, then the key. For an email already stored, the name and the key
        /// are updated. An unknown email is inserted with the given key and local time.
        /// </summary>
        internal void Update(string email, string[] namekey)
        {
            if (namekey.Length != 2)
                return;
            var id = GetId(email);
            if (id != null)
            {
                var iid = int.Parse(id.ToString()!);
                Update(iid, namekey[0], email);
                this.UpdateKey(email, namekey[1]);
            }
            else
                _ = Insert(namekey[0], email, namekey[1], DateTime.Now);
        }

        internal bool UpdateKey(string from, string key)
        {
            if (this.GetId(from) == null)
            {
                // An unknown sender is stored with an empty name.
                return this.Insert(string.Empty, from, key, DateTime.Now);
            }
            // Matches email exactly, case included, and changes the row only when the key differs.
            string sql = "Update AddressBook Set key = @p0 Where email = @p1 and key != @p0";
            return this.Execute(sql, new object[] { key, from }) == 1;
        }

        internal object GetTheirKey(string email)
        {
            string sql = "Select key From AddressBook Where LOWER(email) = @p0";
            List<Hashtable> rows = this.Select(sql, new object[] { email.ToLower() });
            return rows.Count > 0 ? rows[0]["key"] : null;
        }

        internal List<Hashtable> GetAll()
        {
            var sql = "Select rowid,name,email,key,created From AddressBook order by LOWER(name)";
            return Select(sql);
        }


        internal void Delete(string email)
        {
            if (email == null || email.Length < 1)
                return;
            var sql = "Delete From AddressBook Where email = @p0";
            Execute(sql, email);
        }

        internal void Delete(int id)
        {
            var sql = "Delete From AddressBook Where rowid = @p0";
            Execute(sql, id);
        }

    }
}
