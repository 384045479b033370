using System;
using System.IO;
using Velvitra.Ext.Data;

namespace Tests
{
  /// <summary>
  /// A folder of its own with a Kanzlei database built from the schema file.
  /// </summary>
  public class Db : IDisposable
  {
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "oa" + Guid.NewGuid().ToString("N"));
    public readonly string Conn;

    public Db()
    {
      Directory.CreateDirectory(Dir);
      Conn = Path.Combine(Dir, "kanzlei.db");
      Exec(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Ralmevo.sql")));
    }

    public void Exec(string strSql, params object[] args)
    {
      using (SqlBaseEnv env = new SqlBaseEnv(Conn))
      {
        env.InitCmd(strSql, args).ExecNonQuery();
        env.Commit();
      }
    }

    public object Scalar(string strSql, params object[] args)
    {
      using (SqlBaseEnv env = new SqlBaseEnv(Conn))
        return env.InitCmd(strSql, args).ExecScalar();
    }

    public void Dispose()
    {
      try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
  }
}
