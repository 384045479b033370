/*
 * Stand-in for the maker's library Velvitra.Ext (not served), with only the members the project
 * calls. Velvitra.Ext.Data stands in for the SQLBase access layer and hands on to SQLite through
 * Mono.Data.Sqlite: one connection and one transaction per SqlBaseEnv, SQL with positional :1, :2
 * parameters, and a plain database name stands for "Data Source=<name>".
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace Velvitra.Ext
{
  /// <summary>
  /// Longer strings first; strings of one length in ordinal order, so no two keys compare equal.
  /// </summary>
  public class ReverseStringLengthComparer : IComparer<string>
  {
    public int Compare(string x, string y)
    {
      int n = y.Length.CompareTo(x.Length);
      return n != 0 ? n : string.CompareOrdinal(x, y);
    }
  }
}

namespace Velvitra.Ext.Data
{
  public static class Config
  {
    /// <summary>
    /// false lets connections to one database be pooled.
    /// </summary>
    public static bool UseNonCachedDbConn = true;
  }

  public interface ISqlBaseEnvHolder : IDisposable
  {
    SqlBaseEnv V { get; }
  }

  public static class SqlBaseHelper
  {
    /// <summary>
    /// SQLBase needs its client path set; SQLite's library is found by Mono itself.
    /// </summary>
    public static void InitPath()
    {
    }

    /// <summary>
    /// The database's own message without the provider's leading lines.
    /// </summary>
    public static string FilterExMsg(DbException ex)
    {
      string[] lines = ex.Message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
      return lines.Length > 0 ? lines[lines.Length - 1] : ex.Message;
    }
  }

  /// <summary>
  /// Work that is not committed is rolled back on Dispose.
  /// </summary>
  public class SqlBaseEnv : ISqlBaseEnvHolder
  {
    private SqliteConnection _conn;
    private SqliteTransaction _trans;
    private SqliteCommand _cmd;

    public SqlBaseEnv(string strConnection)
    {
      if (!strConnection.Contains("="))
        strConnection = "Data Source=" + strConnection;
      if (!Config.UseNonCachedDbConn)
        strConnection += ";Pooling=True";
      _conn = new SqliteConnection(strConnection);
      _conn.Open();
      _trans = _conn.BeginTransaction();
    }

    public SqlBaseEnv V { get { return this; } }

    public object CCmdArg(object value)
    {
      return value ?? DBNull.Value;
    }

    public SqlBaseEnv InitCmd(string strSql, params object[] args)
    {
      if (_cmd != null)
        _cmd.Dispose();
      _cmd = _conn.CreateCommand();
      _cmd.Transaction = _trans;
      _cmd.CommandText = Regex.Replace(strSql, @"(?<!\w):(\d+)", "@p$1");
      for (int i = 0; args != null && i < args.Length; i++)
        _cmd.Parameters.AddWithValue("@p" + (i + 1), args[i] ?? DBNull.Value);
      return this;
    }

    /// <summary>
    /// null where the query found no row or a NULL.
    /// </summary>
    public object ExecScalar()
    {
      object o = _cmd.ExecuteScalar();
      return o is DBNull ? null : o;
    }

    public int ExecNonQuery()
    {
      return _cmd.ExecuteNonQuery();
    }

    public DbDataReader ExecReader()
    {
      return _cmd.ExecuteReader();
    }

    /// <summary>
    /// Loads the rows into t, converting each value to the type of t's column of that name.
    /// </summary>
    public T Fill<T>(T t) where T : DataTable
    {
      using (SqliteDataAdapter da = new SqliteDataAdapter(_cmd))
        da.Fill(t);
      return t;
    }

    /// <summary>
    /// The key the last insert on this connection gave its row.
    /// </summary>
    public int LastId()
    {
      return Convert.ToInt32(InitCmd("select last_insert_rowid()").ExecScalar());
    }

    public void Commit()
    {
      _trans.Commit();
      _trans = _conn.BeginTransaction();
    }

    public void Dispose()
    {
      if (_cmd != null)
        _cmd.Dispose();
      _trans.Dispose();
      _conn.Dispose();
    }
  }
}
