/*
 * Db builds a throwaway database file from the shipped schema in a new temp folder. It seeds that
 * file on demand and hands out a RalmevoProvider bound to it. The static logins match the seeded
 * users and passwords. TestLogger collects log lines, and ProviderExtensions adds a call with
 * object arguments. Test parallelization is switched off for the assembly, since every provider
 * here shares ProviderConfiguration.Instance.
 */
using System;
using System.IO;
using AdvoNetCommon;
using Velvitra.Ext.Data;
using Velvitra.OnlineAkte.ProviderCommon;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
  /// <summary>
  /// A folder of its own with a Kanzlei database built from the schema file.
  /// </summary>
  public class Db : IDisposable
  {
    /// <summary>
    /// A new guid for each instance keeps the folders of different tests apart.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "oa" + Guid.NewGuid().ToString("N"));
    public readonly string Conn;

    private bool _bSeeded;

    public Db()
    {
      Directory.CreateDirectory(Dir);
      // The connection string is just the database file's path, which is why tests can also copy
      // it as a file.
      Conn = Path.Combine(Dir, "kanzlei.db");
      Exec(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sql", "Ralmevo.sql")));
    }

    /// <summary>
    /// A provider of Kanzlei "Kanzlei" on its database "kanzlei" with staff anna (MANR 1, AB), ben (CD), client mueller
    /// (BETNR 10) in Akte 1 of two, lawyer ra (BETNR 11) and the Akten's files under Dir/akten.
    /// </summary>
    public RalmevoProvider Provider(string strKanzlei = "Kanzlei")
    {
      // The configuration is reloaded before the "kanzlei" database is added to the named Kanzlei.
      // The password "kpw" matches the Portal login.
      ProviderConfiguration.Instance.Load();
      Seed();
      ProviderConfiguration.Instance.Kanzleien[strKanzlei].Databases.Add("kanzlei", new DatabaseElement("kanzlei", Conn));
      return new RalmevoProvider(strKanzlei, "kanzlei", Conn, "kpw") { Logger = new TestLogger() };
    }

    public void Seed()
    {
      // Runs once per Db. The :1 parameter fills the Historie value with Dir/akten, where the file
      // tests expect the Akten's files.
      if (!_bSeeded)
        Exec("insert into SYSTEMVAR values ('Historie', 1, :1);"
        + "insert into MITARBEITER (MANR, KUERZEL, NAME, BENUTZER, PASSWORT) values (1, 'AB', 'Anna Berg', 'anna', 'pw'), (2, 'CD', 'Ben Dorn', 'ben', 'pw');"
        + "insert into BET (BETNR, ANREDE, VORNAME, NAME, EMAIL, BENUTZER, PASSWORT) values (10, 'Herr', 'Max', 'Müller', 'm@example.org', 'mueller', 'pw'), (11, 'Herr', null, 'Ra Rech', null, 'ra', 'pw');"
        + "insert into AKTEN (NR, AZ, RUBRUM) values (1, '1/26', 'Müller ./. Schmidt'), (2, '2/26', 'Meier ./. Kunz');"
        + "insert into AKTEBET (AKTE, BETNR, ROLLE, BETREFF) values (1, 10, 'Mandant', 'Kauf'), (1, 11, 'Anwalt', null)", Path.Combine(Dir, "akten"));
      _bSeeded = true;
    }

    /// <summary>
    /// Users and passwords mirror the rows written by Seed, and Login defaults to the Mandant type.
    /// </summary>
    public static readonly LoginDataProv Client = Login("mueller"), Lawyer = Login("ra", LoginDataProv.eLoginType.Anwalt),
      Staff = Login("anna", LoginDataProv.eLoginType.Mitarbeiter), Portal = Login("Kanzlei", LoginDataProv.eLoginType.OnlineAkte, "kpw");

    public static LoginDataProv Login(string strUser, LoginDataProv.eLoginType t = LoginDataProv.eLoginType.Mandant, string strPassword = "pw")
    {
      return new LoginDataProv { User = strUser, Password = strPassword, LoginType = t };
    }

    public void Exec(string strSql, params object[] args)
    {
      using (SqlBaseEnv env = new SqlBaseEnv(Conn))
      {
        // Each call opens its own environment and commits before disposing it.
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
      // A folder that is still in use is left behind instead of failing the test.
      try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
  }
}

namespace Tests
{
  public class TestLogger : Velvitra.OnlineAkte.ProviderCommon.ILogger
  {
    /// <summary>
    /// Each entry is the level followed by the message. The exception overload appends the
    /// exception's message.
    /// </summary>
    public readonly System.Collections.Generic.List<string> Lines = new System.Collections.Generic.List<string>();
    public Velvitra.OnlineAkte.ProviderCommon.eLogLevel LogLevel { get; set; }
    public void Log(string strMsg, Velvitra.OnlineAkte.ProviderCommon.eLogLevel ll) { Lines.Add(ll + " " + strMsg); }
    public void Log(Exception ex, string strMsg, Velvitra.OnlineAkte.ProviderCommon.eLogLevel ll) { Log(strMsg + " " + ex.Message, ll); }
  }

  public static class ProviderExtensions
  {
    /// <summary>
    /// The portal's object form of CallFunction, whatever the arguments' types.
    /// </summary>
    public static object[] Call(this Velvitra.OnlineAkte.ProviderCommon.RalmevoProvider p, AdvoNetCommon.LoginDataProv l, string strFunc, params object[] args)
    {
      // args arrives as one object array, so ParamSql or byte[] arguments are passed on unchanged.
      return p.CallFunction(l, strFunc, args);
    }
  }
}
