/*
 * Wraps one SQLite database file per user: every query or command method opens the connection on
 * demand through _Open, runs a single statement and then closes the connection again through
 * _Close. Because of this, the database_ field holds a live connection only for the length of one
 * call. Execute returns the affected-row count, or 0 after logging an error. Uniqueness violations
 * return 0 without being logged. Select returns rows as column-name Hashtables, and SelectOne goes
 * through _Select to read a single scalar. columnNames_ is reset and refilled by each select.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Collections;
using System.IO;
using System.Collections.Generic;

namespace SylaTra
{
  class SqliteTable
  {
    private string connStr_;
    /// <summary>
    /// The constructor replaces this value with a per-user name, so this initializer only holds
    /// until construction finishes.
    /// </summary>
    private string dbName_ = "sylatra.s3db"; //hard-coded for now...
    protected SQLiteConnection database_;
    protected SQLiteTransaction transaction_;
    /// <summary>
    /// Static, so every construction overwrites it and all instances share the last value.
    /// </summary>
    private static string projectRoot_;
    /// <summary>
    /// Set to null at the start of each select and filled from the first row read, so it stays null
    /// when a query returns no rows.
    /// </summary>
    protected string[] columnNames_ = new string[] {  };

    internal SqliteTable()
    {
      dbName_ = RegistrySettings.Username() + ".sylatra.s3db";
      projectRoot_ = Util.MyFolder();
    }

    /// <summary>
    /// Returns true straight away if the table already exists; otherwise it runs the given CREATE
    /// statement and reports whether exactly one table of that name exists afterwards.
    /// </summary>
    protected bool CreateTable(string name, string sql)
    {
      // Single quotes are doubled so the name stays inside the literal; for example, a'b becomes
      // 'a''b'.
      object tableExists = SelectOne("SELECT name FROM sqlite_master WHERE type='table' AND name='" + (name ?? string.Empty).Replace("'", "''") + "';");
      if (tableExists != null) return true;
      // ExecuteNonQuery on CREATE TABLE returns 0 in SQLite whether or not it worked, so the table
      // is looked up again.
      Execute(sql);
      return Select("SELECT name FROM sqlite_master WHERE type='table' AND name=@p0", name).Count == 1;

    }

    internal void EnsureColumnExists(string table, string column, string alter)
    {
      try
      {
        if (database_ == null)
        {
          _Open();
        }
        // Double quotes in the table name are doubled so the identifier stays quoted.
        using (var cmd = new SQLiteCommand("PRAGMA table_info(\"" + table.Replace("\"", "\"\"") + "\");", database_))
        {
          using (SQLiteDataReader reader = cmd.ExecuteReader())
          {
            while (reader.Read())
            {
              // Equals is an ordinal, case-sensitive comparison, so a column named "Title" does
              // not match "title".
              if (reader["name"].ToString().Equals(column))
              {
                _Close();
                return;
              }
            }
          }
        }

        using (var c = new SQLiteCommand(alter, database_))
        {
          c.ExecuteNonQuery();
          _Close();
        }

      }
      catch (System.Exception ex)
      {
        Logger.Instance.Error("Failed to update database with new column " + ex.Message);
      }

    }

    /// <summary>
    /// The file name is first tried relative to the process's current directory; if it is not found
    /// there, it is placed under projectRoot_. A missing file is created empty before connecting,
    /// so opening never fails just because the file is absent.
    /// </summary>
    protected bool _Open()
    {
      try
      {
        string test = dbName_;
        if (File.Exists(test))
        {
          test = this.dbName_;
        }
        else
        {
          test = projectRoot_ + "\\" + this.dbName_;
        }
        this.connStr_ = "Data Source=" + test + ";trusted_connection=true";
        if (!File.Exists(test))
        {
          Logger.Instance.Info("Creating new database " + dbName_);
          SQLiteConnection.CreateFile(test);
        }

        database_ = new SQLiteConnection(this.connStr_);
        database_.Open();
        return true;
      }
      catch (Exception e)
        {
        Logger.Instance.Error("Database.Open() " + e);
        return false;
      }
    }

    /// <summary>
    /// Reports only whether a connection object is held, not the state of that connection.
    /// </summary>
    public bool IsOpen()
    {
      return database_ != null;
    }
    protected void _Close()
    {
      if (database_ != null)
      {
        database_.Close();
        database_.Dispose();
      }
      database_ = null;
    }

    /// <summary>
    /// The value is cast, not converted, so a stored non-string value throws an
    /// InvalidCastException here. Missing and DBNull values give an empty string.
    /// </summary>
    protected string GetStringValue(Hashtable hash, string name)
    {
      if (hash == null || hash.Count == 0) { return string.Empty; }
      if (hash[name] != null && hash[name].GetType() != typeof(DBNull))
      {
        return (String)hash[name];
      }
      return string.Empty;
    }

    protected List<string> GetListValue(Hashtable hash, string name)
    {
      List<string> list = new List<string>();
      if (hash == null || hash.Count == 0 || hash[name] == null || hash[name].GetType() == typeof(System.DBNull)) { return list; }
      // Items are not trimmed: for example, "a, b" gives "a" and " b", and an empty string gives a
      // list holding one empty item.
      string[] split = hash[name].ToString().Split(",");
      foreach (string str in split)
      {
        list.Add(str);
      }
      return list;
    }

    //Testing
    private void LoadMath_Test()
    {
      string sql = "SELECT load_extension('./libsqlitefunctions.so');";
      Execute(sql);
    }

    private bool BeginTransaction()
    {
      try
      {
        if (database_ == null)
        {
          _Open();
        }
        // The transaction is kept in transaction_ for CommitTransaction to find.
        transaction_ = database_.BeginTransaction();
        return true;
      }
      catch (Exception e)
      {
        Logger.Instance.Error("BeginTransaction() " + e);
        return false;
      }
    }

    /// <summary>
    /// transaction_ is not cleared after a commit, so it still refers to the finished transaction.
    /// </summary>
    private void CommitTransaction()
    {
      try
      {
        if (transaction_ != null)
        {
          transaction_.Commit();
        }
      }
      catch (Exception e)
      {
        Logger.Instance.Error("CommitTransaction() " + e);
      }
    }

    /// <summary>
    /// The caller owns the returned command and is responsible for disposing it.
    /// </summary>
    private SQLiteCommand CreateCommand()
    {
      if (database_ == null)
      {
        _Open();
      }
      return new SQLiteCommand(@database_);
    }

    //Insert Test
    private void InsertTest()
    {
      // Begin transaction
      using (SQLiteTransaction transaction = database_.BeginTransaction())
      {
        // One positional parameter is reused for every row, and all 100000 inserts (ids 1 to
        // 100000) commit together as a single transaction.
        using (SQLiteCommand _cmd = new SQLiteCommand(@database_))
        {
          SQLiteParameter _param = new SQLiteParameter();

          // create parametrized command for insert
          _cmd.CommandText = "INSERT INTO MyTable (Id) VALUES(?)";
          _cmd.Parameters.Add(_param);

          for (int num = 0; num < 100000; num++)
          {
            _param.Value = (num + 1);
            _cmd.ExecuteNonQuery();
          }
        }
        transaction.Commit();
      }
    }

    internal int Execute(string sql, params object[] parms)
    {
      try
      {
        if (database_ == null)
        {
          _Open();
        }
        

        SQLiteCommand cmd = new SQLiteCommand(@database_);
        cmd.CommandText = sql;
        for(int i=0;i<parms.Length;i++)
        {
          cmd.Parameters.Add(new SQLiteParameter("@p" + i.ToString(), parms[i]));
        }
        return (cmd.ExecuteNonQuery());
      }
      catch (SQLiteException sqle)
      {
        // A uniqueness violation returns 0 without logging, so the caller cannot tell it apart
        // from a statement that changed no rows.
        if (sqle.Message.Contains("are not unique") || sqle.Message.Contains("must be unique"))
        {
          return 0;
        }
        Logger.Instance.Error("SQLite exception Update("+sql+") " + sqle);
        return 0;
      }
      catch (Exception e)
      {
        Logger.Instance.Error("Database.Update("+sql+") " + e);
        return 0;
      }
      finally
      {
        // Runs on success and on failure, so the connection is always closed before returning.
        _Close();
      }
    }
    internal int Execute(string sql, string[] paramNames,object[] parms)
    {
      try
      {
        if (@database_ == null)
        {
          _Open();
        }

       
        
        SQLiteCommand cmd = new SQLiteCommand(@database_);
        cmd.CommandText = sql;
        // Names and values are paired by index up to the shorter array; with three names and two
        // values, only two parameters are bound.
        for(int i=0;i<paramNames.Length && i < parms.Length;i++)
        {
          cmd.Parameters.Add(new SQLiteParameter(paramNames[i], parms[i]));
        }
        return (cmd.ExecuteNonQuery());
      }
      catch (SQLiteException sqle)
      {
        if (sqle.Message.Contains("are not unique") || sqle.Message.Contains("must be unique"))
        {
          return 0;
        }
        Logger.Instance.Error("SQLite exception Update("+sql+") " + sqle);
        return 0;
      }
      catch (Exception e)
      {
        Logger.Instance.Error("Database.Update("+sql+") " + e);
        return 0;
      }
      finally
      {
        _Close();
      }
    }

    internal int Execute(string sql)
    {
      SQLiteCommand cmd = null;
      
      try
      {
        if (@database_ == null)
        {
          _Open();
        }

        cmd = new SQLiteCommand(@database_);
        cmd.CommandText = sql;
        return (cmd.ExecuteNonQuery());
      }
      catch (SQLiteException sqle)
      {
        if (sqle.Message.Contains("are not unique") || sqle.Message.Contains("must be unique"))
        {
          return 0;
        }
        Logger.Instance.Error("SQLite exception Update("+sql+") " + sqle);
        return 0;
      }
      catch (Exception e)
      {
        Logger.Instance.Error("Database.Update("+sql+") " + e);
        return 0;
      }
      finally
      {
        if(cmd != null) { cmd.Dispose();  }
        _Close();
      }
    }

    /// <summary>
    /// Returns a value only when exactly one kept row has exactly one column. Zero rows, several
    /// rows or several columns give null. A NULL scalar also gives null, because _Select drops rows
    /// whose first value is DBNull.
    /// </summary>
    internal object SelectOne(string select)
    {
      var results = _Select(select);
      if(results.Count == 1 && results[0].Length == 1)
      {
        return results[0][0];
      }
      return null;

    }
    /// <summary>
    /// Unlike _Select, every row read is returned here, including rows whose first column is NULL.
    /// </summary>
    internal List<Hashtable> Select(string sql, params object[] parms)
    {
      columnNames_ = null;
      List <object[]> list = new List<object[]>();
      List<Hashtable> result = new List<Hashtable> ();
      try
      {
        if (@database_ == null)
        {
          _Open();
        }
        // _Open returns false and leaves the field null when the connection cannot be created, so
        // an empty result is returned.
        if (@database_ == null)
        {
          return result;
        }

       
        
        SQLiteCommand selectCmd = new SQLiteCommand(@database_);
        selectCmd.CommandText = sql;
        if (parms != null)
        {
          for(int i=0;i<parms.Length;i++)
          {
            selectCmd.Parameters.Add(new SQLiteParameter("@p" + i.ToString(), parms[i]));
          }
        }
       
        SQLiteDataReader reader = selectCmd.ExecuteReader();



        while (reader.Read())
        {
          object[] row = new object[reader.FieldCount];
          if (columnNames_ == null && reader.FieldCount > 0)
          {
            columnNames_ = new string[reader.FieldCount];
            for (int i = 0; i < reader.FieldCount; i++)
            {
              columnNames_[i] = reader.GetName(i);
            }

          }
          Hashtable hashy = new Hashtable();
          for (int i = 0; i < reader.FieldCount; i++)
          {
            row[i] = reader.GetValue(i);
            // Hashtable.Add throws on a repeated key, so a result with two columns of the same
            // name ends the read; the error is logged and the rows gathered so far are returned.
            hashy.Add(reader.GetName(i), reader.GetValue(i));
          }
          result.Add(hashy);
          if (!IsEmptyRow(row))
          {
            list.Add(row);
          }
          
        }
      }
      catch (Exception ex)
      {
        string parmstr=String.Empty;
        if(parms != null )
        {
          foreach(object objy in parms)
          {
            // Null arguments appear as empty entries, and every entry ends with a comma.
            parmstr += (objy != null ? objy.ToString() : null) + ",";
          }
        }
        Logger.Instance.Error("Database.Read("+sql+","+parmstr+") " + ex);
      }
      finally
      {
        _Close();
      }
      return (result);
    }

    private List<object[]> _Select(string sql)
    {
      columnNames_ = null;
      List<object[]> list = new List<object[]>();
      try
      {
        if (@database_ == null)
        {
          _Open();
        }
        if (@database_ == null)
        {
          return list;
        }

        SQLiteCommand selectCmd = new SQLiteCommand(@database_);
        selectCmd.CommandText = sql;
        SQLiteDataReader reader = selectCmd.ExecuteReader();


        while (reader.Read())
        {
          object[] row = new object[reader.FieldCount];
          if (columnNames_ == null && reader.FieldCount > 0)
          {
            columnNames_ = new string[reader.FieldCount];
            for (int i = 0; i < reader.FieldCount; i++)
            {
              columnNames_[i] = reader.GetName(i);
            }

          }

          for (int i = 0; i < reader.FieldCount; i++)
          {
            row[i] = reader.GetValue(i);
          }
          if (!IsEmptyRow(row))
          {
            list.Add(row);
          }
        }
      }
      catch (Exception e)
      {
        Logger.Instance.Error("Database.Read() " + e);
      }
      // Placed after the catch, which handles every exception, so the close still runs on failure.
      _Close();
      return (list);
    }

    
    /// <summary>
    /// Only the first column is checked: a row like [DBNull, 5] counts as empty. A missing or
    /// zero-length array also counts as empty.
    /// </summary>
    private bool IsEmptyRow(object[] row)
    {
      if (row == null || row.Length == 0)
      {
        return true;
      }

      if (row[0].GetType().ToString().Equals("System.DBNull"))
      {
        return true;
      }

      return false;
    }
    
  }
}
