using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Tests
{
  /// <summary>
  /// The portal stand-in and the provider program under mono-service, as their users run them, on a
  /// seeded database; the program runs from a copy in the database's folder with its config made from App.config.
  /// </summary>
  public class Svc : IDisposable
  {
    public readonly Db Db = new Db();
    public readonly int PortalPort = FreePort();
    public int RemotePort = FreePort();
    public readonly string ProgDir;
    private readonly ConcurrentQueue<string> _portalOut = new ConcurrentQueue<string>();
    private Process _portal, _svc;

    static int FreePort()
    {
      TcpListener l = new TcpListener(IPAddress.Loopback, 0);
      l.Start();
      int n = ((IPEndPoint)l.LocalEndpoint).Port;
      l.Stop();
      return n;
    }

    static string Built(string strProject)
    {
      DirectoryInfo di = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'));
      return Path.GetFullPath(Path.Combine(di.FullName, "../../../..", strProject, "bin", di.Parent.Name, "net48"));
    }

    /// <param name="strPassword">the Kanzlei's password in the program's config; the portal knows "geheim"</param>
    /// <param name="edit">changes to the program's config</param>
    public Svc(string strPassword = "geheim", bool bKanzleien = true, Action<XDocument> edit = null)
    {
      Db.Seed();
      ProgDir = Path.Combine(Db.Dir, "prog");
      Directory.CreateDirectory(ProgDir);
      foreach (string f in Directory.GetFiles(Built("Velvitra.OnlineAkte.ProviderSvc")))
        File.Copy(f, Path.Combine(ProgDir, Path.GetFileName(f)));
      string strConfig = Path.Combine(ProgDir, "ProviderSvc.exe.config");
      XDocument x = XDocument.Load(Path.Combine(Built("Velvitra.OnlineAkte.ProviderSvc"), "../../../App.config"));
      foreach (XElement e in x.Descendants("add"))
        e.SetAttributeValue("value", e.Attribute("key").Value == "RemotePort" ? RemotePort.ToString() : e.Attribute("key").Value == "EMailSmtpPassword" ? "smtp"
          : e.Attribute("key").Value == "LorroRenServer1" ? string.Format("tcp://127.0.0.1:{0}/OnlineAkteServer", PortalPort) : e.Attribute("value").Value);
      x.Descendants("Kanzlei").Single().SetAttributeValue("Password", strPassword);
      x.Descendants("Database").Single().SetAttributeValue("ConnectionString", Db.Conn);
      if (!bKanzleien)
        x.Descendants().Where(e => e.Name == "Kanzleien" || (string)e.Attribute("name") == "Kanzleien").Remove();
      if (edit != null)
        edit(x);
      x.Save(strConfig);

      StartPortal();
      _svc = Start("mono-service", "--no-daemon -l:" + Path.Combine(Db.Dir, "svc.lock") + " ProviderSvc.exe");
    }

    public void StartPortal()
    {
      _portal = Start("mono", Path.Combine(Built("stubs/PortalServer"), "PortalServer.exe") + " " + PortalPort + " Kanzlei=geheim");
      _portal.OutputDataReceived += (s, e) => { if (e.Data != null) _portalOut.Enqueue(e.Data); };
      _portal.BeginOutputReadLine();
      Assert(WaitPortal("Portal wartet"));
    }

    public void KillPortal()
    {
      _portal.Kill();
      _portal.WaitForExit();
    }

    private Process Start(string strFile, string strArgs)
    {
      ProcessStartInfo psi = new ProcessStartInfo(strFile, strArgs)
      {
        UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = ProgDir
      };
      psi.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(Db.Dir, "evlog");
      return Process.Start(psi);
    }

    private static void Assert(bool b)
    {
      Xunit.Assert.True(b);
    }

    /// <summary>
    /// Waits up to nSeconds until a condition holds.
    /// </summary>
    public static bool Wait(Func<bool> f, int nSeconds = 10)
    {
      for (DateTime dt = DateTime.Now.AddSeconds(nSeconds); DateTime.Now < dt; Thread.Sleep(100))
        if (f())
          return true;
      return f();
    }

    /// <summary>
    /// Waits for a line of the portal's output that holds str, counting only lines not seen by an earlier wait.
    /// </summary>
    public bool WaitPortal(string str, int nSeconds = 10)
    {
      return Wait(() => { string s; while (_portalOut.TryDequeue(out s)) if (s.Contains(str)) return true; return false; }, nSeconds);
    }

    public void Portal(string strLine)
    {
      _portal.StandardInput.WriteLine(strLine);
    }

    /// <summary>
    /// One command to the program's config port, parts joined by TAB; the answer line.
    /// </summary>
    public string Send(params string[] parts)
    {
      using (TcpClient c = new TcpClient("127.0.0.1", RemotePort))
      using (StreamReader r = new StreamReader(c.GetStream(), Encoding.UTF8))
      {
        byte[] ar = Encoding.UTF8.GetBytes(string.Join("\t", parts) + "\n");
        c.GetStream().Write(ar, 0, ar.Length);
        return r.ReadLine();
      }
    }

    public bool Listening()
    {
      try { new TcpClient("127.0.0.1", RemotePort).Close(); return true; }
      catch (SocketException) { return false; }
    }

    public string EventLog()
    {
      string strDir = Path.Combine(Db.Dir, "evlog");
      return Directory.Exists(strDir) ? string.Join("\n", Directory.GetFiles(strDir, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText)) : "";
    }

    public string ProgramLog()
    {
      string strFile = Path.Combine(ProgDir, "Logs", "Kanzlei_kanzlei.log");
      return File.Exists(strFile) ? File.ReadAllText(strFile) : "";
    }

    public string Config()
    {
      return File.ReadAllText(Path.Combine(ProgDir, "ProviderSvc.exe.config"));
    }

    /// <summary>
    /// Stops the program as the service manager does (SIGTERM) and waits for its end.
    /// </summary>
    public void Stop()
    {
      if (_svc.HasExited)
        return;
      Process.Start("kill", "-TERM " + _svc.Id).WaitForExit();
      _svc.WaitForExit(15000);
    }

    public void Dispose()
    {
      Stop();
      if (!_svc.HasExited)
        _svc.Kill();
      if (!_portal.HasExited)
        _portal.Kill();
      Db.Dispose();
    }
  }
}
