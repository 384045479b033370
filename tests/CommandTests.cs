/*
 * Drives a running service through its text command channel and checks the tab-separated replies.
 * Each reply starts with "ok" or "error" and is followed by values or a message, separated by
 * tabs. The three tests cover global settings, Kanzleien and their databases. Before a step that
 * depends on it, each test waits for the portal side to report a database as "freigegeben" or
 * "aufgehoben". Every test runs its own Svc inside a using block.
 */
using Xunit;

namespace Tests
{
  public class CommandTests
  {
    [Fact]
    public void SettingsCommands()
    {
      using (Svc svc = new Svc())
      {
        Assert.True(svc.WaitPortal("freigegeben"));
        // A value comes back after "ok" and a tab. A missing argument and an unknown command each
        // give their own error text.
        Assert.Equal("ok\thttp://localhost:8080/onlineakte/", svc.Send("getSetting", "OnlineAkteUrl"));
        Assert.Equal("error\tfehlender Parameter", svc.Send("getSetting"));
        Assert.Equal("error\tunbekannter Befehl", svc.Send("gibtsnicht"));
        // The new key is written to the configuration file, as the Config text shows. listSettings
        // with "Ne" finds only that key, while the unfiltered list begins with RemotePort.
        Assert.Equal("ok", svc.Send("changeSetting", "Neu", "1"));
        Assert.Contains("key=\"Neu\" value=\"1\"", svc.Config());
        Assert.Equal("ok\tNeu", svc.Send("listSettings", "Ne"));
        Assert.StartsWith("ok\tRemotePort\tLorroRenServer1", svc.Send("listSettings"));
        Assert.Equal("ok", svc.Send("remSetting", "Neu"));
        Assert.DoesNotContain("key=\"Neu\"", svc.Config());

        // EMailTime reads back in hours:minutes:seconds form. Setting EMailInterval afterwards
        // empties EMailTime, and the 10 given comes back as 30.
        Assert.Equal("ok", svc.Send("changeSetting", "EMailTime", "07:30"));
        Assert.Equal("ok\t07:30:00", svc.Send("getSetting", "EMailTime"));
        Assert.Equal("ok", svc.Send("changeSetting", "EMailInterval", "10"));
        Assert.Equal("ok\t30", svc.Send("getSetting", "EMailInterval"));
        Assert.Equal("ok\t", svc.Send("getSetting", "EMailTime"));
        // A time that doesn't parse is refused, and the interval is left as it was.
        Assert.StartsWith("error", svc.Send("changeSetting", "EMailTime", "später"));
        Assert.Equal("ok\t30", svc.Send("getSetting", "EMailInterval"));

        // The test moves its own RemotePort to the new value and waits for Listening before the
        // next Send, because later commands must go to the new port.
        int nOld = svc.RemotePort, nNew = nOld + 1;
        Assert.Equal("ok", svc.Send("changeSetting", "RemotePort", nNew.ToString()));
        svc.RemotePort = nNew;
        Assert.True(Svc.Wait(svc.Listening));
        Assert.Equal("ok\t" + nNew, svc.Send("getSetting", "RemotePort"));
      }
    }

    [Fact]
    public void KanzleiCommands()
    {
      using (Svc svc = new Svc())
      {
        Assert.True(svc.WaitPortal("freigegeben"));
        Assert.Equal("ok\tKanzlei", svc.Send("getKanzleien"));
        Assert.Equal("ok\tKanzlei", svc.Send("getKanzleienForDatabase", "kanzlei"));
        Assert.Equal("ok", svc.Send("getKanzleienForDatabase", "keine"));
        Assert.Equal("ok", svc.Send("addKanzlei", "Zweite", "pw2"));
        Assert.Equal("error\tKanzlei existiert bereits", svc.Send("addKanzlei", "Zweite", "pw3"));
        Assert.Equal("ok\tKanzlei\tZweite", svc.Send("getKanzleien"));
        Assert.DoesNotContain("pw2", svc.Config());
        // The password is not in the config as plain text. The six-character comparison against
        // "ok\t" plus the prefix holds only if the prefix is three characters long.
        Assert.Equal("ok\t" + Velvitra.OnlineAkte.ProviderCommon.Utils.EncryptePasswordPrefix, svc.Send("getKanzleiSetting", "Zweite", "Password").Substring(0, 6));

        Assert.Equal("ok", svc.Send("changeKanzleiSetting", "Kanzlei", "EMailName", "Kanzlei Recht"));
        Assert.Equal("ok\tKanzlei Recht", svc.Send("getKanzleiSetting", "Kanzlei", "EMailName"));
        // An unknown Kanzlei and a missing value give different error texts. Note "fehlende
        // Parameter" here against "fehlender Parameter" for getSetting.
        Assert.Equal("error\tunbekannte Kanzlei", svc.Send("getKanzleiSetting", "Dritte", "EMailName"));
        Assert.Equal("error\tfehlende Parameter", svc.Send("changeKanzleiSetting", "Kanzlei", "EMailName"));

        // Removing the Kanzlei makes the portal withdraw its database, and afterwards only
        // "Zweite" is listed.
        Assert.Equal("ok", svc.Send("remKanzlei", "Kanzlei"));
        Assert.True(svc.WaitPortal("aufgehoben: Kanzlei/kanzlei"));
        Assert.Equal("ok\tZweite", svc.Send("getKanzleien"));
      }
    }

    [Fact]
    public void DatabaseCommands()
    {
      using (Svc svc = new Svc())
      {
        Assert.True(svc.WaitPortal("freigegeben: Kanzlei/kanzlei"));
        Assert.Equal("ok", svc.Send("addDatabase", "Kanzlei", "zwei", svc.Db.Conn));
        Assert.True(svc.WaitPortal("freigegeben: Kanzlei/zwei"));
        // Adding a database name that is already published is refused. Database names are listed
        // after "ok", one per tab.
        Assert.Equal("error\tDie Datenbank wurde schon freigegeben", svc.Send("addDatabase", "Kanzlei", "zwei", svc.Db.Conn));
        Assert.Equal("ok\tkanzlei\tzwei", svc.Send("getDatabases", "Kanzlei"));
        Assert.Equal("ok\t" + svc.Db.Conn, svc.Send("getConnectionString", "Kanzlei", "zwei"));
        Assert.Equal("error\tunbekannte Datenbank", svc.Send("getConnectionString", "Kanzlei", "drei"));

        Assert.Equal("ok", svc.Send("remDatabase", "Kanzlei", "zwei"));
        Assert.True(svc.WaitPortal("aufgehoben: Kanzlei/zwei"));
        Assert.DoesNotContain("\"zwei\"", svc.Config());
        // After republish the test expects both a withdrawal and a new publication of kanzlei.
        Assert.Equal("ok", svc.Send("republish"));
        Assert.True(svc.WaitPortal("aufgehoben: Kanzlei/kanzlei"));
        Assert.True(svc.WaitPortal("freigegeben: Kanzlei/kanzlei"));

        // without a Kanzlei's name, the only one
        Assert.Equal("ok", svc.Send("addDatabase", "", "drei", svc.Db.Conn));
        Assert.True(svc.WaitPortal("freigegeben: Kanzlei/drei", 3));
        Assert.Equal("ok", svc.Send("remDatabase", "", "drei"));
        Assert.True(svc.WaitPortal("aufgehoben: Kanzlei/drei", 3));
      }
    }

    [Fact]
    public void DatabaseWithoutConnectionStringIsReachedByItsName()
    {
      using (Svc svc = new Svc())
      {
        // The database file is copied into the program folder as zwei.db. addDatabase is then sent
        // without a connection string, so the file has to be found by that name alone.
        System.IO.File.Copy(svc.Db.Conn, System.IO.Path.Combine(svc.ProgDir, "zwei.db"));
        Assert.True(svc.WaitPortal("freigegeben: Kanzlei/kanzlei"));
        Assert.Equal("ok", svc.Send("addDatabase", "Kanzlei", "zwei.db"));
        Assert.True(svc.WaitPortal("freigegeben: Kanzlei/zwei.db"));
        // The query runs as staff member anna. The expected 2 equals the two AKTEN rows that
        // Db.Seed writes.
        svc.Portal("login Mitarbeiter anna pw");
        svc.Portal("Kanzlei/zwei.db GetAktenCount \"\"");
        Assert.True(svc.WaitPortal("2"));
      }
    }
  }
}
