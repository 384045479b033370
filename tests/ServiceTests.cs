/*
 * Starts the real program under mono-service through Svc and watches it from outside. It reads
 * portal output lines, the event log, the program log, the config file and the TAB command port.
 * The tests cover publishing at start and unpublishing at stop, and the end when there is no firm
 * configuration. They also cover a wrong password that is not retried, and republishing after the
 * portal process is killed.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
  public class ServiceTests
  {
    /// <summary>
    /// Regex.Escape makes the part literal, so this counts its non-overlapping occurrences.
    /// </summary>
    static int Count(string str, string strPart) { return Regex.Matches(str, Regex.Escape(strPart)).Count; }

    [Fact]
    public void StartPublishesWithEncryptedPasswordsAndStopUnpublishes()
    {
      using (Svc svc = new Svc())
      {
        Assert.True(svc.WaitPortal("freigegeben: Kanzlei/kanzlei"));
        Assert.Contains("Onlineakte Provider wurde gestartet", svc.EventLog());
        // After start, the passwords in the config carry the *#* prefix and the plain one is gone.
        Assert.Matches("Password=\"\\*#\\*", svc.Config());
        Assert.DoesNotContain("geheim", svc.Config());
        Assert.Matches("key=\"EMailSmtpPassword\" value=\"\\*#\\*", svc.Config());
        Assert.True(svc.Listening());
        svc.Portal("login Mitarbeiter anna pw");
        svc.Portal("Kanzlei/kanzlei GetAktenCount \"\"");
        Assert.True(svc.WaitPortal("2"));
        svc.Portal("Kanzlei/kanzlei GetVersion");
        Assert.True(svc.WaitPortal("100000000"));

        svc.Stop();
        Assert.True(svc.WaitPortal("aufgehoben: Kanzlei/kanzlei"));
        Assert.Contains("Onlineakte Provider wurde beendet", svc.EventLog());
        Assert.False(svc.Listening());
      }
    }

    [Fact]
    public void WithoutKanzleienTheProgramLogsAndEnds()
    {
      using (Svc svc = new Svc(bKanzleien: false))
      {
        Assert.True(Svc.Wait(() => svc.EventLog().Contains("Die Konfiguration konnte nicht gelesen werden. Onlineakte Provider wird beendet.")));
        Assert.False(svc.Listening());
      }
    }

    [Fact]
    public void WrongPasswordIsNotRetriedUntilTheKanzleiChanges()
    {
      using (Svc svc = new Svc("falsch"))
      {
        // Reloading the unchanged config does not try the wrong password again, so the log keeps a
        // single entry.
        Assert.True(Svc.Wait(() => svc.ProgramLog().Contains("Falsches Kennwort")));
        Assert.Equal("ok", svc.Send("loadConfig"));
        Assert.Equal(1, Count(svc.ProgramLog(), "Falsches Kennwort"));
        // Changing the firm's password makes the next reload publish again.
        Assert.Equal("ok", svc.Send("changeKanzleiSetting", "Kanzlei", "Password", "geheim"));
        Assert.Equal("ok", svc.Send("loadConfig"));
        Assert.True(svc.WaitPortal("freigegeben: Kanzlei/kanzlei"));

        // a database that left the configuration is unpublished
        File.WriteAllText(Path.Combine(svc.ProgDir, "ProviderSvc.exe.config"), Regex.Replace(svc.Config(), "<Database (?:[^>]*/>|.*?</Database>)", "", RegexOptions.Singleline));
        Assert.Equal("ok", svc.Send("loadConfig"));
        Assert.True(svc.WaitPortal("aufgehoben: Kanzlei/kanzlei"));
      }
    }

    [Fact]
    public void AfterALostConnectionTheNextMinuteRepublishes()
    {
      using (Svc svc = new Svc())
      {
        Assert.True(svc.WaitPortal("freigegeben: Kanzlei/kanzlei"));
        Assert.Equal("y", svc.Send("isonline"));
        svc.KillPortal();
        // With the portal gone this command fails. The failure logs the ended connection and turns
        // isonline to n.
        Assert.StartsWith("error", svc.Send("addDatabase", "Kanzlei", "zwei", svc.Db.Conn));
        Assert.Contains("Verbindung beendet mit Host tcp://127.0.0.1:" + svc.PortalPort, svc.ProgramLog());
        Assert.Equal("n", svc.Send("isonline"));
        svc.StartPortal();
        // Each WaitPortal counts only lines it has not yet seen, so two publish lines must arrive.
        // The first may take up to 80 seconds.
        Assert.True(svc.WaitPortal("freigegeben: Kanzlei/", 80));
        Assert.True(svc.WaitPortal("freigegeben: Kanzlei/"));
        Assert.Equal("y", svc.Send("isonline"));

        // a restart with no call in between
        svc.KillPortal();
        Assert.True(Svc.Wait(() => svc.Send("isonline") == "n"));
        svc.StartPortal();
        // With no command in between to notice the loss, only the program's own timed attempt can
        // republish, hence the 130 seconds.
        Assert.True(svc.WaitPortal("freigegeben: Kanzlei/kanzlei", 130));
        svc.Portal("login Mitarbeiter anna pw");
        svc.Portal("Kanzlei/kanzlei GetAktenCount \"\"");
        Assert.True(svc.WaitPortal("2"));
      }
    }
  }
}
