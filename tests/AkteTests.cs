/*
 * Exercises the provider's Akten, Beteiligte, Rechte, history, booking and media functions, each
 * test inside a using block of its own Db. Most calls go by function name through p.Call or
 * p.CallFunction with a Staff or Client login, and typed results are passed through X before they
 * are compared. Rows are set up beforehand with db.Exec and checked afterwards with db.Scalar or
 * the provider's table getters, so each assertion ties a call to stored data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using AdvoNetCommon;
using Velvitra.OnlineAkte.ClientServer;
using Velvitra.OnlineAkte.ProviderCommon;
using Xunit;
using static AdvoNetCommon.LoginDataProv.eLoginType;
using static Tests.Db;
using static Tests.TerminTests;

namespace Tests
{
  public class AkteTests
  {

    [Fact]
    public void GetAktenByWildcardStatusAndWhoAsks()
    {
      using (Db db = new Db())
      {
        RalmevoProvider p = db.Provider();
        // Akte 2 gets a filing date so the status filter has one filed and one running Akte to
        // tell apart: with * and Alle both 1 and 2 come back, with Mei* and Abgelegt only 2, and
        // with Mei* and Laufend none.
        db.Exec("update AKTEN set ABGELEGT='2026-01-01' where NR=2");
        Assert.Equal(new[] { 1, 2 }, X<List<ParamAkte>>(p.Call(Staff, "GetAkten", "*", "Alle")).Select(a => a.Id));
        Assert.Equal(new[] { 2 }, X<List<ParamAkte>>(p.Call(Staff, "GetAkten", "Mei*", "Abgelegt")).Select(a => a.Id));
        Assert.Empty(X<List<ParamAkte>>(p.Call(Staff, "GetAkten", "Mei*", "Laufend")));
        // The client login gets only the Akte with Az 1/26 for the same * and Alle, so the result
        // also depends on who asks, not only on pattern and status.
        Assert.Equal(new[] { "1/26" }, X<List<ParamAkte>>(p.Call(Client, "GetAkten", "*", "Alle")).Select(a => a.Az));
        // With the status argument left out, the failure reaches the caller as an AdvoNetException
        // whose message names ArgumentException.
        Assert.Contains("ArgumentException", Assert.Throws<AdvoNetException>(() => p.Call(Staff, "GetAkten", "*")).Message);
        // The logger, cast to TestLogger, must hold a debug line with the JSON of the first Akte
        // returned above.
        Assert.Contains("debug [{\"Id\":1,\"Az\":\"1/26\"", string.Join("\n", ((TestLogger)p.Logger).Lines));
      }
    }

    [Fact]
    public void RechteOfStaffAndClientWithUploadTypes()
    {
      using (Db db = new Db())
      {
        RalmevoProvider p = db.Provider();
        // Two rights for MANR 1 and one for BETNR 10; the expected arrays show them sorted, each
        // followed by an UploadFileTypes_ entry listing pdf and txt.
        db.Exec("insert into RECHTE (MANR, BETNR, RECHT) values (1, null, 'Termine'), (1, null, 'Akten'), (null, 10, 'Upload')");
        Assert.Equal(new[] { "Akten", "Termine", "UploadFileTypes_pdf txt" }, X<string[]>(p.Call(Staff, "GetRechte")));
        Assert.Equal(new[] { "Upload", "UploadFileTypes_pdf txt" }, X<string[]>(p.Call(Client, "GetRechte")));
        // A provider for a Kanzlei named Ohne answers GetRechte for an Anwalt login with null
        // instead of an array.
        Assert.Null(new RalmevoProvider("Ohne", "kanzlei", db.Conn, "kpw").Call(Db.Login("ra", Anwalt), "GetRechte"));
      }
    }

    [Fact]
    public void CreateMandantThenGetBetWithAnschriftAndBriefAnrede()
    {
      using (Db db = new Db())
      {
        RalmevoProvider p = db.Provider();
        db.Exec("insert into ANREDE values ('Frau', 'Sehr geehrte Frau*')");
        // CreateMandant takes 33 positional values; only the set slots are filled and the rest
        // stay null, and index 32 is given as a short.
        object[] v = new object[33];
        v[0] = "Schulz"; v[1] = "Frau"; v[2] = "0221 1"; v[8] = "s@example.org"; v[27] = "Eva"; v[28] = "Gasse 2"; v[29] = "50667"; v[30] = "Köln"; v[31] = new DateTime(1980, 5, 1); v[32] = (short)1;
        int nBetNr = (int)p.Call(Staff, "CreateMandant", v)[0];
        ParamBet b = X<ParamBet>(p.Call(Staff, "GetBet", nBetNr));
        // The address joins Anrede, first name with surname, street, an empty line, and postcode
        // with city, with CRLF between them.
        Assert.Equal("Frau\r\nEva Schulz\r\nGasse 2\r\n\r\n50667 Köln", b.Anschrift);
        // The ANREDE row maps Frau to a pattern ending in *; the expected salutation shows the *
        // replaced by the surname followed by a comma.
        Assert.Equal("Sehr geehrte Frau Schulz,", b.BAnrede);
        Assert.Equal("0221 1", b.TelPrivat);
        db.Exec("update BET set BETREFF2='Kauf' where BETNR=:1", nBetNr);
        Assert.Equal("Kauf", X<ParamBet2>(p.Call(Staff, "GetBet2", nBetNr)).Betreff2);
      }
    }

    [Fact]
    public void CreateAktenAndAssignParties()
    {
      using (Db db = new Db())
      {
        RalmevoProvider p = db.Provider();
        object[] a = new object[22];
        // CreateAkte takes 22 values; the two strings at 1 and 2 end up as MANDANTENREF and as the
        // Gegner's BETREFF, and the first two results both hold the new Akte number.
        a[0] = 11; a[1] = "M-1"; a[2] = "G-1"; a[5] = (short)1; a[10] = "Anna Berg";
        object[] r = p.Call(Staff, "CreateAkte", a);
        int nAkte = (int)r[0];
        Assert.Equal(nAkte, r[1]);
        Assert.Equal("M-1", db.Scalar("select MANDANTENREF from AKTEN where NR=:1", nAkte));
        Assert.Equal("G-1", db.Scalar("select BETREFF from AKTEBET where AKTE=:1 and ROLLE='Gegner'", nAkte));

        object[] a2 = new object[24];
        // With -1 at index 0 and Az 77/26, CreateAkte2 returns 77, the part before the slash, as
        // its second result, and the decimal at index 23 is stored in RECHTSGEBIET.
        a2[0] = -1; a2[1] = "77/26"; a2[23] = 3.5m;
        r = p.Call(Staff, "CreateAkte2", a2);
        Assert.Equal(77, r[1]);
        Assert.Equal(3.5m, db.Scalar("select RECHTSGEBIET from AKTEN where AZ='77/26'"));

        // CreateAkteMandantGegner returns the BETNR 10 it was given, and its last argument is
        // written to RUBRUM.
        Assert.Equal(10, p.Call(Staff, "CreateAkteMandantGegner", nAkte, 10, "M-2", null, null, null, null, null, 0.5m, "Müller ./. Rech")[0]);
        Assert.Equal("Müller ./. Rech", db.Scalar("select RUBRUM from AKTEN where NR=:1", nAkte));
        Assert.Null(p.Call(Staff, "AssignAddressToAkte", nAkte, 11, null, (short)3, "Zeuge", "B1", null, null));
        // The roles come back as Gegner, Mandant and 3: the address assigned with the short 3 and
        // the text Zeuge is listed with role 3.
        Assert.Equal(new object[] { "Gegner", "Mandant", "3" }, p.GetBeteiligte(Staff, nAkte).Rows.Cast<System.Data.DataRow>().Select(x => x["ROLLE"]));
        // After the Mandant was assigned, the client login finds the new Akte exactly once.
        Assert.Equal(1, X<List<ParamAkte>>(p.Call(Client, "GetAkten", "*", "Alle")).Count(x => x.Id == nAkte));
      }
    }

    [Fact]
    public void EingangspostForTheSachbearbeiterOfANewAkte()
    {
      using (Db db = new Db())
      {
        RalmevoProvider p = db.Provider();
        object[] a = new object[22];
        // An Akte created with -1 at index 0; the history entry the client adds to it is then the
        // only Eingangspost the staff login sees.
        a[0] = -1; a[10] = "Anna Berg";
        int nAkte = (int)p.Call(Staff, "CreateAkte", a)[0];
        p.AddHistoryEntry(Client, nAkte, "Brief", null);
        Assert.Equal(nAkte, X<List<ParamEingangspost>>(p.Call(Staff, "GetEingangspost")).Single().Akte);
      }
    }

    [Fact]
    public void AddBuchungAnswersNrOrMessage()
    {
      using (Db db = new Db())
      {
        RalmevoProvider p = db.Provider();
        // The booking goes in as XML, and the first string answered is the NR of the new BUCHUNG
        // row.
        string[] r = p.CallFunction(Staff, "AddBuchung", CsUtils.ToXml(new ParamBuchung { Akte = 1, Betrag = 99.5m, Text = "Zahlung", Buchungsdatum = new DateTime(2026, 2, 1) }));
        Assert.Equal(99.5m, p.GetBuchungen(Staff, 1).Rows[0]["BETRAG"]);
        Assert.Equal(r[0], p.GetBuchungen(Staff, 1).Rows[0]["NR"].ToString());
        // For an unknown Akte the answer is null followed by the error text, not an exception.
        Assert.Equal(new[] { null, "Die Akte 9 wurde nicht gefunden." }, p.CallFunction(Staff, "AddBuchung", CsUtils.ToXml(new ParamBuchung { Akte = 9 })));
      }
    }

    [Fact]
    public void HistoryEingangspostUnreadAndRead()
    {
      using (Db db = new Db())
      {
        RalmevoProvider p = db.Provider();
        // Three entries: HNR 1 online and flagged with POSTEINGANGSB, HNR 2 internal and flagged
        // with POSTEINGANG, HNR 3 online but on Akte 2.
        db.Exec("update AKTEN set SB='AB'; insert into HISTORY (HNR, AKTE, DATUM, ART, TEXT, POSTEINGANG, POSTEINGANGSB, ONLINE) values "
          + "(1, 1, '2026-01-01', 'Brief', 'online', 0, 1, 1), (2, 1, '2026-01-02', 'Notiz', 'intern', 1, 0, 0), (3, 2, '2026-01-03', 'Brief', 'fremd', 0, 0, 1)");
        // Staff sees both entries of Akte 1, the client only the online one, and on Akte 2 the
        // client sees nothing.
        Assert.Equal(new[] { 1, 2 }, X<List<ParamHistory>>(p.Call(Staff, "GetHistory", 1)).Select(h => h.HNr));
        Assert.Equal(new[] { 1 }, X<List<ParamHistory>>(p.Call(Client, "GetHistory", 1)).Select(h => h.HNr));
        Assert.Empty(X<List<ParamHistory>>(p.Call(Client, "GetHistory", 2)));
        // Eingangspost lists HNR 1 and 2, one flagged through each column, while HNR 3 has neither
        // flag.
        Assert.Equal(new[] { 1, 2 }, X<List<ParamEingangspost>>(p.Call(Staff, "GetEingangspost")).Select(h => h.HNr));
        Assert.Contains("nur für Mitarbeiter", Assert.Throws<AdvoNetException>(() => p.Call(Client, "GetEingangspost")).Message);
        List<ParamUnreadHistory> u = X<List<ParamUnreadHistory>>(p.Call(Client, "GetUnreadHistory"));
        Assert.Equal("1/26", u.Single().Az);
        Assert.Contains("nur für Mandanten", Assert.Throws<AdvoNetException>(() => p.Call(Staff, "GetUnreadHistory")).Message);

        // Marking entry 1 of Akte 1 read gives true; entry 2, which is not online, gives false;
        // afterwards nothing is unread.
        Assert.Equal(true, p.Call(Client, "HistoryEntryRead", 1, 1)[0]);
        Assert.Equal(false, p.Call(Client, "HistoryEntryRead", 2, 1)[0]);
        Assert.Empty(X<List<ParamUnreadHistory>>(p.Call(Client, "GetUnreadHistory")));
        Assert.Contains("Zu wenig Parameter", Assert.Throws<AdvoNetException>(() => p.Call(Client, "HistoryEntryRead", 1)).Message);
      }
    }

    [Fact]
    public void LogoAndCssFromMediaFolder()
    {
      using (Db db = new Db())
      {
        RalmevoProvider p = db.Provider();
        // Media lies beside the provider's assembly; while it is missing, GetLogo answers one null
        // and GetCss one null string.
        string strMedia = Path.Combine(Path.GetDirectoryName(typeof(RalmevoProvider).Assembly.Location), "Media");
        Assert.Equal(new object[1], p.Call(Client, "GetLogo"));
        Assert.Equal(new string[1], p.CallFunction(Client, "GetCss", new string[0]));
        Directory.CreateDirectory(strMedia);
        try
        {
          // A 2x2 PNG and a CSS file placed there make GetLogo return non-empty bytes and GetCss
          // the file's text.
          using (Bitmap bm = new Bitmap(2, 2))
            bm.Save(Path.Combine(strMedia, "KanzleiLogo.png"), System.Drawing.Imaging.ImageFormat.Png);
          File.WriteAllText(Path.Combine(strMedia, "Kanzlei.css"), "body { color: red }");
          Assert.NotEmpty((byte[])p.Call(Client, "GetLogo")[0]);
          Assert.Equal(new[] { "body { color: red }" }, p.CallFunction(Client, "GetCss", new string[0]));
        }
        finally
        {
          // The folder is deleted in finally, so the other tests again run without media files.
          Directory.Delete(strMedia, true);
        }
      }
    }
  }
}
