/*
 * Calls the provider class directly against a freshly seeded Db in each test, without the service
 * or portal. The tests cover login checks, Akten listing, history entries and who sees them, and
 * parties before and after a schema version. They also cover claims with their balance, file
 * access through path replacement, appointments and saving of the configuration. Client, Lawyer,
 * Staff and Portal are logins reached through the static import of Db. Provider() hands out a
 * provider bound to that database, optionally for another firm as with "Ohne". The last test works
 * on the ProviderConfiguration singleton and removes the keys it set before its final save.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using AdvoNetCommon;
using AdvoNetCommon.Enums;
using Velvitra.OnlineAkte.ProviderCommon;
using Xunit;
using static AdvoNetCommon.LoginDataProv.eLoginType;
using static Tests.Db;

namespace Tests
{
  public class ProviderTests
  {

    [Fact]
    public void LoginPerTypeAndWrongPasswordRefused()
    {
      using (Db db = new Db())
      {
        RalmevoProvider p = db.Provider();
        // Each of these logins is accepted: CheckMandant answers null rather than throwing.
        foreach (LoginDataProv l in new[] { Client, Lawyer, Staff, Portal, Db.Login("10", GerichtsvollzieherBetNr) })
          Assert.Null(p.CheckMandant(l));
        // A wrong password for each login type and an unknown name all give the same message and
        // code 101, so the answer does not tell whether the name exists.
        foreach (LoginDataProv l in new[] { Db.Login("mueller", Mandant, "x"), Db.Login("anna", Mitarbeiter, "x"), Db.Login("Kanzlei", OnlineAkte, "x"), Db.Login("wer") })
        {
          AdvoNetException ex = Assert.Throws<AdvoNetException>(() => p.CheckMandant(l));
          Assert.Equal("Falscher Name oder falsches Kennwort", ex.Message);
          Assert.Equal(101, ex.Code);
        }
      }
    }

    [Fact]
    public void MaintenanceMessageWithoutLogin()
    {
      using (Db db = new Db())
      {
        RalmevoProvider p = db.Provider();
        // Needs no login: a null login with an empty parameter array still returns the message.
        Assert.Equal(new[] { "Wartung um 18 Uhr" }, p.CallFunction(null, "GetMaintenanceMessage", new string[0]));
      }
    }

    [Fact]
    public void GetAktenPagesAndCountsAndLawyerSeesHisOwn()
    {
      using (Db db = new Db())
      {
        RalmevoProvider p = db.Provider();
        // Staff see both seeded Akten, and the filter "meier" keeps one of them.
        Assert.Equal(2, p.GetAktenCount(Staff, ""));
        Assert.Equal(1, p.GetAktenCount(Staff, "meier"));
        // With filter "*" and the arguments 1 and 1, exactly one row comes back, the second Akte.
        Assert.Equal("2/26", p.GetAkten(Staff, "*", 1, 1).Rows.Cast<System.Data.DataRow>().Single()["AZ"]);
        // A lawyer sees only his own Akte, and a null filter with zeros still returns it.
        Assert.Equal(1, p.GetAktenCount(Lawyer, ""));
        Assert.Equal(1, p.GetAkten(Lawyer, null, 0, 0).Rows[0]["NR"]);
      }
    }

    [Fact]
    public void HistoryEntriesAndWhoSeesThem()
    {
      using (Db db = new Db())
      {
        RalmevoProvider p = db.Provider();
        RalmevoProvider.AddedToHistoryEventArgs seen = null;
        // Keeps the last event args, so each call can be checked for whether it raised
        // NewHistoryEntry.
        p.NewHistoryEntry += (s, e) => seen = e;
        p.AddHistoryEntry(Client, 1, "Brief", "/tmp/brief.pdf");
        Assert.Equal("1/26", seen.Az);
        Assert.Equal("Müller ./. Schmidt", seen.Rubrum);
        // DateTime.MinValue is accepted as the date; the event still fires and reports the type
        // Notiz.
        p.AddHistoryEntry(Staff, 1, DateTime.MinValue, "anna", "Notiz", "intern", null, false, false);
        Assert.Equal("Notiz", seen.Art);
        seen = null;
        // With the last flag true no event is raised, so seen stays null.
        p.AddHistoryEntry(Lawyer, 1, DateTime.Now, "ra", "Download aus Onlineakte", "brief.pdf", null, false, true);
        Assert.Null(seen);
        // An entry made through another firm's provider must not show up in this firm's history of
        // Akte 1.
        db.Provider("Ohne").AddHistoryEntry(Lawyer, 1, DateTime.Now, "ra", "Download aus Onlineakte", "nicht", null, false, true);

        // The portal login sees all three entries, including the internal note; the client sees
        // only the other two.
        Assert.Equal(new[] { "Brief", "intern", "brief.pdf" }, p.GetHistory(Portal, 1).Rows.Cast<System.Data.DataRow>().Select(r => r["TEXT"]));
        Assert.Equal(new[] { "Brief", "brief.pdf" }, p.GetHistory(Client, 1).Rows.Cast<System.Data.DataRow>().Select(r => r["TEXT"]));
        Assert.Equal(11L, db.Scalar("select BETNR from HISTORY where TEXT='brief.pdf'"));
      }
    }

    [Fact]
    public void BeteiligteBeforeAndFromVersion31()
    {
      using (Db db = new Db())
      {
        RalmevoProvider p = db.Provider();
        // Without a Version row, the parties come back with BETREFF as DBNull.
        Assert.Equal(DBNull.Value, p.GetBeteiligte(Staff, 1).Rows[0]["BETREFF"]);
        db.Exec("insert into SYSTEMVAR values ('Version', 1, '3.1')");
        // A new provider is taken after the Version row is inserted; the test relies on it reading
        // 3.1 and then filling BETREFF.
        p = db.Provider();
        var t = p.GetBeteiligte(Staff, 1);
        Assert.Equal(new object[] { "Müller", "Ra Rech" }, t.Rows.Cast<System.Data.DataRow>().Select(r => r["NAME"]));
        Assert.Equal("Kauf", t.Rows[0]["BETREFF"]);
      }
    }

    [Fact]
    public void AkteWithOpponentRepresentativeClaimsAndBookings()
    {
      using (Db db = new Db())
      {
        RalmevoProvider p = db.Provider();
        int nGegner;
        // The opponent's party number comes back through nGegner for the representative below. The
        // rubrum is built as client ./. opponent.
        int nAkte = p.AddAkte(Client, "Kaufpreis", "1", "AB", null, null, "Firma", null, null, "Schmidt GmbH", null, "Weg 1", "12345", "Ort", "D", null,
          DateTime.MinValue, null, null, null, null, null, out nGegner);
        Assert.Equal("Müller ./. Schmidt GmbH", db.Scalar("select RUBRUM from AKTEN where NR=:1", nAkte));
        int nVertreter = p.AddGesVertreter(Client, nAkte, nGegner, "Herr", null, "Karl", "Schmidt", null, null, null, null, null, "Geschäftsführer", null);
        Assert.Equal(new object[] { "Mandant", "Gegner", "GesVertreter" }, p.GetBeteiligte(Client, nAkte).Rows.Cast<System.Data.DataRow>().Select(r => r["ROLLE"]));
        // The representative is linked to the opponent through VERTRITT.
        Assert.Equal((long)nGegner, db.Scalar("select VERTRITT from AKTEBET where BETNR=:1", nVertreter));

        // A main claim of 1000.50 and costs of 20 are added, and a payment of 500 is booked
        // between their dates.
        p.AddForderung(Client, nAkte, "Kaufpreis", "R-1", 1000.50m, new DateTime(2026, 1, 1), artForderung.Hauptforderung, 5m, new DateTime(2026, 2, 1));
        p.AddForderung(Client, nAkte, "Mahnung", "R-2", 20m, new DateTime(2026, 3, 1), artForderung.Kosten, 0m, new DateTime(2026, 3, 1));
        db.Exec("insert into BUCHUNGEN (AKTE, BUCHUNGSDATUM, TEXT, BETRAG) values (:1, '2026-02-15', 'Zahlung', 500)", nAkte);
        Assert.Equal(1000.50m, p.GetForderungen(Client, nAkte).Rows[0]["BETRAG"]);
        Assert.Equal((int)artForderung.Kosten, p.GetForderungen(Client, nAkte).Rows[1]["ART"]);
        Assert.Equal(500m, p.GetBuchungen(Client, nAkte).Rows[0]["BETRAG"]);
        // The account lists claims and the payment by date, with the payment negative: 1000.50 in
        // January, -500 in February, 20 in March.
        Assert.Equal(new object[] { 1000.50m, -500m, 20m }, p.GetFauf(Client, nAkte).Rows.Cast<System.Data.DataRow>().Select(r => r["BETRAG"]));
        System.Data.DataRow s = p.GetFaufStatus(Client, nAkte).Rows[0];
        // The status row gives claims, paid and open: 1000.50 + 20 = 1020.50 claimed, 500 paid,
        // and 1020.50 - 500 = 520.50 open.
        Assert.Equal(new object[] { 1020.50m, 500m, 520.50m }, s.ItemArray);
      }
    }

    [Fact]
    public void FilesThroughHistoryDirAndPathReplacement()
    {
      using (Db db = new Db())
      {
        RalmevoProvider p = db.Provider();
        // A client's history folder is the Akte's folder and a lawyer's is its ra subfolder. For
        // Akte 2, which the lawyer cannot see, there is none.
        Assert.Equal(Path.Combine(db.Dir, "akten", "1"), p.GetHistoryDir(Client, 1));
        Assert.Equal(Path.Combine(db.Dir, "akten", "1", "ra"), p.GetHistoryDir(Lawyer, 1));
        Assert.Null(p.GetHistoryDir(Lawyer, 2));
        // Makes X:\Akten the Akten root, so files below it count as inside the Akten folder.
        db.Exec("update SYSTEMVAR set WERT='X:\\Akten' where BEREICH='Historie'");

        string strStandort;
        // The two prefixes overlap. "x:\akten\a.txt" matches both regardless of case, and the
        // longer one wins: X:\Akten\ becomes db.Dir + "/", giving db.Dir + "/a.txt" and the
        // location "lang".
        p.AddPathReplacement("X:\\", db.Dir + "/x/", "kurz");
        p.AddPathReplacement("X:\\Akten\\", db.Dir + "/", "lang");
        Assert.Equal(db.Dir + "/a.txt", p.ModifyPath("x:\\akten\\a.txt", out strStandort));
        Assert.Equal("lang", strStandort);

        // Creating a 4-byte file succeeds once; a second call for the existing file returns false.
        Assert.True(p.CreateFile(Client, "X:\\Akten\\a.txt", 4));
        Assert.False(p.CreateFile(Client, "X:\\Akten\\a.txt", 4));
        p.WriteToFile(Client, "X:\\Akten\\a.txt", 1, new byte[] { 7, 8 });
        // Writing 2 bytes at offset 3 would end at 5, past the length 4, so it throws.
        Assert.Throws<AdvoNetException>(() => p.WriteToFile(Client, "X:\\Akten\\a.txt", 3, new byte[] { 1, 2 }));
        Assert.Equal(4, p.GetFileLength(Lawyer, "X:\\Akten\\a.txt"));
        Assert.Equal(new byte[] { 7, 8 }, p.GetFilePart(Lawyer, "X:\\Akten\\a.txt", 1, 2));
        Assert.Equal("Die Datei b.txt wurde nicht gefunden.", Assert.Throws<AdvoNetException>(() => p.GetFileLength(Lawyer, "X:\\Akten\\b.txt")).Message);
        // The connection string, used as a path, lies outside the Akten root and is refused.
        Assert.Contains("nicht im Ordner der Akten", Assert.Throws<AdvoNetException>(() => p.GetFilePart(Lawyer, db.Conn, 0, 2)).Message);
        // A path outside the root is refused, and no file is left behind.
        Assert.Throws<AdvoNetException>(() => p.CreateFile(Client, db.Dir + "/neu.txt", 4));
        Assert.False(File.Exists(db.Dir + "/neu.txt"));
      }
    }

    [Fact]
    public void TermineOfAkteAndDelete()
    {
      using (Db db = new Db())
      {
        RalmevoProvider p = db.Provider();
        // Two appointments, one with NR 1 and one with NR 2.
        db.Exec("insert into TERMINE (FRNR, NR, DATUM, TEXT) values (1, 1, '2026-03-01 10:00:00', 'Verhandlung'), (2, 2, '2026-03-02 10:00:00', 'Fremd')");
        DateTime von = new DateTime(2026, 3, 1), bis = new DateTime(2026, 3, 31);
        // The last argument 0 returns all that a login may see: staff get both, the client only NR
        // 1. With 2, only that appointment remains.
        Assert.Equal(2, p.GetTermine(Staff, von, bis, 0).Rows.Count);
        Assert.Equal("Verhandlung", p.GetTermine(Client, von, bis, 0).Single().TEXT);
        Assert.Equal(2, p.GetTermine(Staff, von, bis, 2).Single().FRNR);
        p.DeleteTermin(Staff, 1);
        // After FRNR 1 is deleted, the client sees none.
        Assert.Empty(p.GetTermine(Client, von, bis, 0));
      }
    }

    [Fact]
    public void ConfigurationSavesAndReloadsSettings()
    {
      // The singleton is shared by all tests in the process, so the keys set here are removed
      // again before the last save.
      ProviderConfiguration pc = ProviderConfiguration.Instance;
      pc.Load();
      Assert.Equal("kpw", pc.Kanzleien["Ohne"].Password);
      Assert.Null(pc.Kanzleien["Niemand"]);
      pc.SetAppSetting("TestWert", "1");
      // The time is written in ISO form, which the StartsWith below checks.
      pc.SetEmailLastSent(new DateTime(2026, 1, 1));
      pc.Save();
      pc.Load();
      Assert.Equal("1", pc.GetAppSetting("TestWert"));
      Assert.Contains("TestWert", pc.GetAppSettingNames("Test"));
      Assert.StartsWith("2026-01-01T00:00:00", pc.GetAppSetting("EMailLastSent"));
      Assert.True(pc.RemoveAppSetting("TestWert"));
      Assert.True(pc.RemoveAppSetting("EMailLastSent"));
      pc.Save();
      pc.Load();
      // An absent key returns the given default.
      Assert.Equal("-", pc.GetAppSetting("TestWert", "-"));
    }
  }
}
