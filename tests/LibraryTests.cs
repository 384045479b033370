/*
 * Tests shared helpers without a running service: XML serialization, version packing, UTC
 * conversion of appointments and deadlines, and the extra preparation and travel entries. They
 * also cover the upload file manager, password encryption, address and salutation text, the e-mail
 * summary and the plugin attribute. Expected times are January 2026 values converted through the
 * machine's local time zone, so they are computed with Utc rather than written as fixed UTC times.
 */
using System;
using System.IO;
using System.Linq;
using Velvitra.Ext.Data;
using Velvitra.OnlineAkte.ClientServer;
using Velvitra.OnlineAkte.Plugin;
using Velvitra.OnlineAkte.ProviderCommon;
using Xunit;

namespace Tests
{
  public class LibraryTests
  {
    /// <summary>
    /// Treats day, hour and minute in January 2026 as local time and returns that moment in UTC.
    /// </summary>
    static DateTime Utc(int d, int h, int m) { return new DateTime(2026, 1, d, h, m, 0, DateTimeKind.Local).ToUniversalTime(); }

    [Fact]
    public void XmlRoundTripKeepsDerivedRootAndRefusesDtd()
    {
      // The root element keeps the derived type's name. A document with a DOCTYPE is refused with
      // InvalidOperationException or a subclass of it.
      string xml = CsUtils.ToXml(new ParamAkteExt { Id = 7, Az = "1/26", Notariat = true });
      Assert.Contains("<ParamAkteExt", xml);
      ParamAkteExt a = (ParamAkteExt)CsUtils.FromXml(xml, typeof(ParamAkteExt));
      Assert.Equal("1/26", a.Az);
      Assert.True(a.Notariat);
      Assert.ThrowsAny<InvalidOperationException>(() => CsUtils.FromXml("<!DOCTYPE ParamAkte []><ParamAkte/>", typeof(ParamAkte)));
    }

    [Fact]
    public void VersionPacksIntoInt()
    {
      // 300120045 = 3 × 100000000 + 12 × 10000 + 4 × 10 + 5, and IntToVersion must give back
      // 3.12.4.5.
      Assert.Equal(300120045, CsUtils.VersionToInt(new Version(3, 12, 4, 5)));
      Assert.Equal(new Version(3, 12, 4, 5), CsUtils.IntToVersion(300120045));
    }

    [Fact]
    public void TerminAndFristConvertToUtcAndBack()
    {
      ParamTermin pt = new ParamTermin { Datum = new DateTime(2026, 1, 1, 10, 0, 0), DatumBis = new DateTime(2026, 1, 2), UhrzeitBis = new TimeSpan(0, 30, 0) };
      TermineTodosHelper.ToUtc(ref pt);
      Assert.Equal(Utc(1, 10, 0), pt.Datum);
      // The end is checked as DatumBis plus UhrzeitBis, so date and time of day must move together
      // through the conversion and back.
      Assert.Equal(Utc(2, 0, 30), pt.DatumBis + pt.UhrzeitBis);
      TermineTodosHelper.ToLocalTime(ref pt);
      Assert.Equal(new DateTime(2026, 1, 2, 0, 30, 0), pt.DatumBis + pt.UhrzeitBis);

      ParamTermin pa = new ParamTermin { DatumBis = new DateTime(2026, 1, 2), UhrzeitBis = new TimeSpan(0, 30, 0), Abwesenheit = 1 };
      TermineTodosHelper.ToUtc(ref pa);
      // With Abwesenheit set and no start given, the same 00:30 end comes out one minute later
      // after conversion.
      Assert.Equal(Utc(2, 0, 31), pa.DatumBis + pa.UhrzeitBis);

      // Dauertermin: the end time moves on the start day, the end date on its own.
      ParamTermin pd = new ParamTermin { Datum = new DateTime(2026, 1, 1, 10, 0, 0), DatumBis = new DateTime(2026, 1, 5), UhrzeitBis = new TimeSpan(0, 30, 0), Dauertermin = 1 };
      TermineTodosHelper.ToUtc(ref pd);
      // UhrzeitBis is the UTC time of 00:30 on the start day. DatumBis is 5 January plus that
      // time, converted to UTC and cut to its date.
      Assert.Equal(Utc(1, 0, 30).TimeOfDay, pd.UhrzeitBis);
      Assert.Equal((new DateTime(2026, 1, 5) + Utc(1, 0, 30).TimeOfDay).ToUniversalTime().Date, pd.DatumBis);

      // Deadline and Vorfrist are each converted on their own, and they convert back to the
      // original local time.
      ParamFrist pf = new ParamFrist { Datum = new DateTime(2026, 1, 3, 9, 0, 0), Vorfrist = new DateTime(2026, 1, 1, 9, 0, 0) };
      TermineTodosHelper.ToUtc(ref pf);
      Assert.Equal(Utc(3, 9, 0), pf.Datum);
      Assert.Equal(Utc(1, 9, 0), pf.Vorfrist);
      TermineTodosHelper.ToLocalTime(ref pf);
      Assert.Equal(new DateTime(2026, 1, 3, 9, 0, 0), pf.Datum);
    }

    [Fact]
    public void ConvertReminderFillsTheMissingHalf()
    {
      // Given a duration, the reminder date is Datum minus that duration: 10:00 − 45 min = 9:15.
      // Given the date, the same 45 minutes are derived.
      ParamTermin p1 = new ParamTermin { Erinnerung = 1, Datum = new DateTime(2026, 1, 1, 10, 0, 0), ErinnerungsDauer = TimeSpan.FromMinutes(45) };
      TermineTodosHelper.ConvertReminder(ref p1);
      Assert.Equal(new DateTime(2026, 1, 1, 9, 15, 0), p1.ErinnerungsDatum);

      ParamTermin p2 = new ParamTermin { Erinnerung = 1, Datum = new DateTime(2026, 1, 1, 10, 0, 0), ErinnerungsDatum = new DateTime(2026, 1, 1, 9, 15, 0) };
      TermineTodosHelper.ConvertReminder(ref p2);
      Assert.Equal(TimeSpan.FromMinutes(45), p2.ErinnerungsDauer);

      // A reminder date 25 hours earlier, on the day before, gives a zero duration.
      ParamTermin p3 = new ParamTermin { Erinnerung = 1, Datum = new DateTime(2026, 1, 2, 10, 0, 0), ErinnerungsDatum = new DateTime(2026, 1, 1, 9, 0, 0) };
      TermineTodosHelper.ConvertReminder(ref p3);
      Assert.Equal(TimeSpan.Zero, p3.ErinnerungsDauer);
    }

    [Fact]
    public void AddAdditionalTermineAddsPreparationAndTravel()
    {
      // A 10:00–11:00 appointment of AB with 30 minutes of preparation, 45 in ErneutErinnern and
      // FahrtAnzeigen 3.
      ParamTermin pt = new ParamTermin
      {
        FrNr = 1234, Datum = new DateTime(2026, 1, 1, 10, 0, 0), DatumBis = new DateTime(2026, 1, 1), UhrzeitBis = new TimeSpan(11, 0, 0),
        VorbereitungsDauer = TimeSpan.FromMinutes(30), ErneutErinnern = 45, FahrtAnzeigen = 3, OrtFahrzeit = "Köln", Anwalt = "AB"
      };
      ParamTermin other = new ParamTermin { FrNr = 5, Anwalt = "XY" };
      ParamTermin urlaub = new ParamTermin { FrNr = 6, UrlaubsTage = 1 };
      // Filtering for "AB" drops the entry of XY, while the Urlaub entry stays.
      ParamTermin[] l = TermineTodosHelper.AddAdditionalTermine(new[] { pt, other, urlaub }, "AB", false).ToArray();

      // Extra entries get the source FrNr minus 100000000, 200000000 or 300000000 for preparation,
      // outward and return travel, and the Urlaub entry gets minus 400000000.
      Assert.Equal(new[] { 1234, 1234 - 100000000, 1234 - 200000000, 1234 - 300000000, 6 - 400000000 }, l.Select(t => t.FrNr));
      // Travel takes the 45 minutes: outward from 9:15, return 11:00–11:45. The 30-minute
      // preparation runs from 8:45 to 9:15.
      Assert.Equal(new DateTime(2026, 1, 1, 8, 45, 0), l[1].Datum);
      Assert.Equal(new TimeSpan(9, 15, 0), l[1].UhrzeitBis);
      Assert.Equal("Hinfahrt nach Köln", l[2].Text);
      Assert.Equal(new DateTime(2026, 1, 1, 9, 15, 0), l[2].Datum);
      Assert.Equal(new DateTime(2026, 1, 1, 11, 0, 0), l[3].Datum);
      Assert.Equal(new TimeSpan(11, 45, 0), l[3].UhrzeitBis);

      // over two days, from 00:30: the preparation ends before the travel, on the day before
      ParamTermin lang = new ParamTermin { Datum = new DateTime(2026, 1, 2, 0, 30, 0), DatumBis = new DateTime(2026, 1, 3), VorbereitungsDauer = TimeSpan.FromMinutes(30), ErneutErinnern = 45, FahrtAnzeigen = 1 };
      // 00:30 − 45 minutes of travel = 23:45 on 1 January, which is where the preparation ends.
      ParamTermin vor = TermineTodosHelper.AddAdditionalTermine(new[] { lang }, "AB", false).ElementAt(1);
      Assert.Equal(new DateTime(2026, 1, 1), vor.DatumBis);
      Assert.Equal(new TimeSpan(23, 45, 0), vor.UhrzeitBis);
    }

    [Fact]
    public void UploadFileManagerWritesFilesInsideItsFolder()
    {
      using (Db db = new Db())
      {
        UploadFileManager m = UploadFileManager.Instance;
        string strError;
        // NewFile takes a name, an absolute folder and a size in bytes. It returns an id, or null
        // with strError set.
        string id = m.NewFile("a.txt", db.Dir, 3, out strError);
        // a.txt is taken already, so the second file is named a_1.txt.
        string id2 = m.NewFile("a.txt", db.Dir, 1, out strError);
        Assert.Equal("a_1.txt", m.GetFileName(id2));
        Assert.Null(m.NewFile("../x.txt", db.Dir, 1, out strError));
        Assert.Equal("Ungültiger Dateiname.", strError);
        Assert.Null(m.NewFile("x.txt", "rel", 1, out strError));
        Assert.Equal("Das Verzeichnis muss absolut angegeben werden.", strError);
        // Passing the first id as the guid is refused, because it already exists.
        Assert.Null(m.NewFile("y.txt", db.Dir, 1, id, out strError));
        Assert.Equal("Die Guid existiert bereits", strError);

        // With size 3, the file is incomplete after 2 bytes. Adding 2 more would pass the size and
        // throws, while 1 more completes it.
        Assert.True(m.AddData(id, new byte[] { 1, 2 }));
        Assert.False(m.Complete(id));
        Assert.Throws<ArgumentOutOfRangeException>(() => m.AddData(id, new byte[] { 3, 4 }));
        Assert.True(m.AddData(id, new byte[] { 3 }));
        Assert.True(m.Complete(id));
        Assert.True(m.Close(id));
        // A second Close of the same id returns false.
        Assert.False(m.Close(id));
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(db.Dir, "a.txt")));

        // DeleteFile removes the file of an id that was never closed.
        Assert.True(m.DeleteFile(id2));
        Assert.False(File.Exists(Path.Combine(db.Dir, "a_1.txt")));
      }
    }

    [Fact]
    public void PasswordsRoundTripInBothModes()
    {
      foreach (bool b in new[] { true, false })
      {
        // Both modes must turn the text, including '#' and 'ü', into something else and back into
        // the same text.
        string s = Utils.EncryptPassword("Geheim#1ü", b);
        Assert.NotEqual("Geheim#1ü", s);
        Assert.Equal("Geheim#1ü", Utils.DecryptPassword(s, b));
      }
    }

    [Fact]
    public void AnschriftAndBriefAnrede()
    {
      // With Eheleute, street "Weg 1" is followed by an empty line before the postcode. With
      // Familie, the title comes before the first name and no empty line appears.
      Assert.Equal("Eheleute Müller\r\nWeg 1\r\n\r\n12345 Ort", Utils.MakeAnschrift("Eheleute", "Hans", "Eheleute Müller", null, null, "Weg 1", "12345", "Ort"));
      Assert.Equal("Familie\r\nDr. Hans Müller\r\n12345 Ort", Utils.MakeAnschrift("Familie", "Hans", "Müller", "Dr.", null, null, "12345", "Ort"));
      using (Db db = new Db())
      {
        // In the expected results each '*' becomes the surname. "Eheleute" has no row of its own
        // but gets the "Herr und Frau" pattern, with "Eheleute " dropped from the name and a line
        // break after the inner comma.
        db.Exec("insert into ANREDE (ANREDE, BANREDE) values (:1, :2), (:3, :4)", "Herr", "Sehr geehrter Herr*", "Herr und Frau", "Sehr geehrte Frau*, sehr geehrter Herr*");
        using (SqlBaseEnv env = new SqlBaseEnv(db.Conn))
        {
          Assert.Equal("Sehr geehrter Herr Müller,", Utils.MakeBriefAnrede(env, "Herr", null, "Müller", null));
          Assert.Equal("Sehr geehrte Frau Müller,\r\nsehr geehrter Herr Müller,", Utils.MakeBriefAnrede(env, "Eheleute", null, "Eheleute Müller", null));
          Assert.Equal("Sehr geehrte Frau Kunz,\r\nsehr geehrter Herr Kunz,", Utils.MakeBriefAnrede(env, "Herr und Frau", null, "Kunz", null));
        }
      }
    }

    [Fact]
    public void EMailListsAktenAndKeepsItsError()
    {
      EMail m = new EMail();
      m.Akten[1] = new EMail.Akte(1, "1/26", "A ./. B");
      m.Akten[2] = new EMail.Akte(2, "2/26", "C ./. D");
      // Each Akte is written as Rubrum, "   -   ", Az, and the Akten are joined with ", ".
      Assert.Equal("A ./. B   -   1/26, C ./. D   -   2/26", m.AktenString);
      // Akten with the same number compare equal although Az and Rubrum differ.
      Assert.Equal(new EMail.Akte(1, "x", "y"), m.Akten[1]);
      m.Error("kein Server");
      Assert.True(m.HasError());
      // MailStatus shows the stored error text after "Fehler: ".
      Assert.Equal("Fehler: kein Server", m.MailStatus);
    }

    [Fact]
    public void PluginPrefixMustNotBeEmpty()
    {
      // Assert.Throws matches the exact type, so null must give ArgumentNullException and the
      // empty string plain ArgumentException.
      Assert.Throws<ArgumentNullException>(() => new ProviderPluginAttribute(null));
      Assert.Throws<ArgumentException>(() => new ProviderPluginAttribute(""));
    }
  }
}
