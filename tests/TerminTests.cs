/*
 * Checks the provider's appointment and to-do functions, called by name through Call with a staff
 * or client login on a seeded Db. Appointments are written and read both as TERMINE rows and as
 * ParamTermin XML. The tests check that both forms give the same times, with the XML form in UTC
 * and the database in local time. The XML listings add derived entries and hide done and pool
 * items unless the firm's options in the shared ProviderConfiguration allow them. Modifying
 * through the XML forms must keep fields they do not show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AdvoNetCommon;
using AdvoNetCommon.RalmevoDB;
using Velvitra.OnlineAkte.ClientServer;
using Velvitra.OnlineAkte.ProviderCommon;
using Xunit;
using static AdvoNetCommon.LoginDataProv.eLoginType;
using static Tests.Db;

namespace Tests
{
  public class TerminTests
  {
    /// <summary>
    /// The query range in UTC: March 2026 up to its last midnight.
    /// </summary>
    static readonly DateTime Von = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc), Bis = new DateTime(2026, 3, 31, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Call results in XML form arrive as a string in the first element; this turns that string
    /// back into T.
    /// </summary>
    internal static T X<T>(object[] ar) { return (T)CsUtils.FromXml((string)ar[0], typeof(T)); }

    [Fact]
    public void TerminRowsAddModifyFill()
    {
      using (Db db = new Db())
      {
        RalmevoProvider p = db.Provider();
        TERMINEDataTable t = new TERMINEDataTable();
        TERMINERow r = t.NewTERMINERow();
        // The number AddTermin returns is put back into the row, so ModifyTermin below changes the
        // stored appointment.
        r.FRNR = 0; r.AKTE = 1; r.DATUM = new DateTime(2026, 3, 2, 10, 0, 0); r.DATUMBIS = r.DATUM; r.TEXT = "Termin";
        t.Rows.Add(r);
        r.FRNR = (int)p.Call(Staff, "AddTermin", t)[0];
        r.TEXT = "Verlegt";
        // ModifyTermin answers null instead of a result array.
        Assert.Null(p.Call(Staff, "ModifyTermin", t));
        TERMINEDataTable f = (TERMINEDataTable)p.Call(Staff, "FillTermin", r.FRNR)[0];
        Assert.Equal("Verlegt", f.Single().TEXT);
        Assert.Equal(1, f.Single().AKTE);
      }
    }

    [Fact]
    public void Termin2RoundTripsInUtc()
    {
      using (Db db = new Db())
      {
        RalmevoProvider p = db.Provider();
        ParamTermin pt = new ParamTermin { Nr = 1, Datum = new DateTime(2026, 3, 2, 9, 0, 0, DateTimeKind.Utc), DatumBis = new DateTime(2026, 3, 2), UhrzeitBis = new TimeSpan(10, 0, 0), Text = "Neu" };
        int nFrNr = (int)p.Call(Staff, "AddTermin2", CsUtils.ToXml(pt))[0];
        // The database holds local time, so 09:00 UTC is stored as 10:00 in a zone one hour ahead.
        // The values are compared to the minute as text.
        Assert.Equal(new DateTime(2026, 3, 2, 9, 0, 0).ToLocalTime().ToString("yyyy-MM-dd HH:mm"), ((DateTime)db.Scalar("select DATUM from TERMINE")).ToString("yyyy-MM-dd HH:mm"));
        pt = X<ParamTermin>(p.Call(Staff, "FillTermin2", nFrNr));
        // Read back through FillTermin2, the start is 09:00 again; DateTime equality ignores Kind,
        // so the UTC value matches.
        Assert.Equal(new DateTime(2026, 3, 2, 9, 0, 0), pt.Datum);
        Assert.Equal(new TimeSpan(10, 0, 0), pt.UhrzeitBis);
        // Saving records the staff login's name as the last editor.
        Assert.Equal("anna", pt.ZuletztGeaendertVon);
        pt.Text = "Geändert";
        p.Call(Staff, "ModifyTermin2", CsUtils.ToXml(pt));
        Assert.Equal("Geändert", X<ParamTermin>(p.Call(Staff, "FillTermin2", nFrNr)).Text);
      }
    }

    [Fact]
    public void TerminEndReadsTheSameThroughBothForms()
    {
      using (Db db = new Db())
      {
        RalmevoProvider p = db.Provider();
        TERMINEDataTable t = new TERMINEDataTable();
        TERMINERow r = t.NewTERMINERow();
        r.FRNR = 0; r.AKTE = 1; r.DATUM = new DateTime(2026, 3, 10, 9, 0, 0); r.DATUMBIS = r.DATUM.AddHours(1);
        t.Rows.Add(r);
        int nAlt = (int)p.Call(Staff, "AddTermin", t)[0];
        // The old form stores the end as one local DATUMBIS. The XML form splits it into DatumBis
        // and UhrzeitBis, whose sum must be the same instant in UTC.
        DateTime dtEnde = r.DATUMBIS.ToUniversalTime();
        ParamTermin pt = X<ParamTermin>(p.Call(Staff, "FillTermin2", nAlt));
        Assert.Equal(dtEnde, pt.DatumBis + pt.UhrzeitBis);
        // These columns make GetTermine2 add derived entries. The one with FrNr nAlt - 300000000
        // is expected to start at the appointment's end.
        db.Exec("update TERMINE set FAHRTANZEIGEN=2, ERNEUTERINNERN=30");
        Assert.Equal(dtEnde, X<List<ParamTermin>>(p.Call(Staff, "GetTermine2", Von, Bis)).Single(x => x.FrNr == nAlt - 300000000).Datum);

        // The new form's end is the same day two hours later, and the old form must read it as
        // DATUMBIS in local time.
        pt = new ParamTermin { Nr = 1, Datum = dtEnde, DatumBis = dtEnde.Date, UhrzeitBis = dtEnde.TimeOfDay.Add(TimeSpan.FromHours(2)), Text = "Neu" };
        int nNeu = (int)p.Call(Staff, "AddTermin2", CsUtils.ToXml(pt))[0];
        Assert.Equal(dtEnde.AddHours(2).ToLocalTime(), ((TERMINEDataTable)p.Call(Staff, "FillTermin", nNeu)[0]).Single().DATUMBIS);
      }
    }

    [Fact]
    public void ModifyTermin2KeepsPreparationAndTravelTime()
    {
      using (Db db = new Db())
      {
        RalmevoProvider p = db.Provider();
        // A row with preparation time and travel time set directly; the fill-then-modify round
        // trip below must not clear them.
        db.Exec("insert into TERMINE (FRNR, DATUM, DATUMBIS, UHRZEITBIS, TEXT, VORBEREITUNGSDAUER, FAHRZEIT) values (1, '2026-03-02 10:00:00', '2026-03-02 11:00:00', 396000000000, 'T', 18000000000, 27000000000)");
        p.Call(Staff, "ModifyTermin2", CsUtils.ToXml(X<ParamTermin>(p.Call(Staff, "FillTermin2", 1))));
        Assert.Equal(27000000000L, db.Scalar("select FAHRZEIT from TERMINE"));
        // The preparation entry is still derived after the modify and is second in the listing.
        Assert.Equal("Vortermin: T", X<List<ParamTermin>>(p.Call(Staff, "GetTermine2", Von, Bis))[1].Text);
      }
    }

    [Fact]
    public void Termine2ForStaffWithDerivedEntriesAndDoneOnlyWhenSet()
    {
      using (Db db = new Db())
      {
        RalmevoProvider p = db.Provider();
        // Four rows: an own one with travel shown, a done one with no lawyer, one of another staff
        // member, and one in May outside the range.
        db.Exec("insert into TERMINE (FRNR, DATUM, DATUMBIS, UHRZEITBIS, TEXT, ANWALT, FAHRTANZEIGEN, ERNEUTERINNERN, ORTFAHRZEIT, ERLEDIGT) values "
          + "(1, '2026-03-02 10:00:00', '2026-03-02 00:00:00', 396000000000, 'Eigen', 'AB', 1, 30, 'Köln', 0), (2, '2026-03-03 10:00:00', null, 0, 'Alle', null, 0, 0, null, 1), "
          + "(3, '2026-03-04 10:00:00', null, 0, 'Ben', 'CD', 0, 0, null, 0), (4, '2026-05-01 10:00:00', null, 0, 'Später', 'AB', 0, 0, null, 0)");
        // Clients are refused this listing.
        Assert.Contains("Diese Funktion ist nur für Mitarbeiter ausführbar.", Assert.Throws<AdvoNetException>(() => p.Call(Client, "GetTermine2", Von, Bis)).Message);

        List<ParamTermin> l = X<List<ParamTermin>>(p.Call(Staff, "GetTermine2", Von, Bis));
        // By default the listing holds only the own appointment and its derived outward trip, FrNr
        // 1 - 200000000. The done, foreign and May rows are left out.
        Assert.Equal(new[] { 1, 1 - 200000000 }, l.Select(t => t.FrNr));
        Assert.Equal("Hinfahrt nach Köln", l[1].Text);
        // The stored local 10:00 comes back as UTC.
        Assert.Equal(new DateTime(2026, 3, 2, 10, 0, 0).ToUniversalTime(), l[0].Datum);

        // Changes the shared configuration in memory only, since nothing here saves it. With done
        // appointments shown and another staff name passed, rows 2 and 3 are returned.
        ProviderConfiguration.Instance.Kanzleien["Kanzlei"].showDoneEventsOnSmartphone = "y";
        Assert.Equal(new[] { 2, 3 }, X<List<ParamTermin>>(p.Call(Staff, "GetTermine2", Von, Bis, "ben")).Select(t => t.FrNr));
      }
    }

    [Fact]
    public void ToDosAddModifyFillDeleteAndTheirListing()
    {
      using (Db db = new Db())
      {
        RalmevoProvider p = db.Provider();
        DateTime d = new DateTime(2026, 3, 5, 8, 0, 0, DateTimeKind.Utc);
        // Four to-dos: an own one with notes, one with no SB, a done one, and one of another staff
        // member.
        int n1 = (int)p.Call(Staff, "AddToDo", CsUtils.ToXml(new ParamFrist { Datum = d, Text = "Frist", SB = "AB", Notizen = "intern" }))[0];
        int n2 = (int)p.Call(Staff, "AddToDo", CsUtils.ToXml(new ParamFrist { Datum = d, Text = "Pool" }))[0];
        p.Call(Staff, "AddToDo", CsUtils.ToXml(new ParamFrist { Datum = d, Text = "Erledigt", SB = "AB", Erledigt = "J" }));
        p.Call(Staff, "AddToDo", CsUtils.ToXml(new ParamFrist { Datum = d, Text = "Ben", SB = "CD" }));
        Assert.Throws<AdvoNetException>(() => p.Call(Client, "GetToDos", Von, Bis));

        // By default only the own open to-do is returned, with its time as given and its notes
        // withheld.
        List<ParamFrist> l = X<List<ParamFrist>>(p.Call(Staff, "GetToDos", Von, Bis));
        Assert.Equal(new[] { "Frist" }, l.Select(f => f.Text));
        Assert.Equal(new DateTime(2026, 3, 5, 8, 0, 0), l[0].Datum);
        Assert.Null(l[0].Notizen);
        KanzleiElement k = ProviderConfiguration.Instance.Kanzleien["Kanzlei"];
        // Turning on done, pool and extra data adds those two and reveals the notes; the other
        // staff member's to-do still stays out.
        k.showDoneTasksOnSmartphone = k.showPoolTasksOnSmartphone = k.showExtraDataInTasksOnSmartphone = "y";
        l = X<List<ParamFrist>>(p.Call(Staff, "GetToDos", Von, Bis));
        Assert.Equal(new[] { "Frist", "Pool", "Erledigt" }, l.Select(f => f.Text));
        Assert.Equal("intern", l[0].Notizen);

        // FillToDo shows the notes while the extra-data option is on.
        ParamFrist pf = X<ParamFrist>(p.Call(Staff, "FillToDo", n1));
        Assert.Equal("intern", pf.Notizen);
        pf.Text = "Frist neu";
        p.Call(Staff, "ModifyToDo", CsUtils.ToXml(pf));
        Assert.Equal("Frist neu", X<ParamFrist>(p.Call(Staff, "FillToDo", n1)).Text);
        p.Call(Staff, "DeleteToDo", n2);
        // After DeleteToDo the row is gone, so the lookup returns null.
        Assert.Null(db.Scalar("select FRNR from FRISTEN where FRNR=:1", n2));
      }
    }

    [Fact]
    public void ModifyToDoKeepsHiddenExtraData()
    {
      using (Db db = new Db())
      {
        RalmevoProvider p = db.Provider();
        int n = (int)p.Call(Staff, "AddToDo", CsUtils.ToXml(new ParamFrist { Datum = Von, Text = "Frist", SB = "AB", Notizen = "intern", Gespraechspartner = "Max", Rufnummer = "0221 1" }))[0];
        // Filled without notes, the object is sent back unchanged, and the test expects the stored
        // notes, partner and number to survive the modify.
        ParamFrist pf = X<ParamFrist>(p.Call(Staff, "FillToDo", n));
        Assert.Null(pf.Notizen);
        p.Call(Staff, "ModifyToDo", CsUtils.ToXml(pf));
        Assert.Equal(1L, db.Scalar("select count(*) from FRISTEN where NOTIZEN='intern' and GESPRAECHSPARTNER='Max' and RUFNUMMER='0221 1'"));
      }
    }

    [Fact]
    public void StaffListsAndTerminDauer()
    {
      using (Db db = new Db())
      {
        RalmevoProvider p = db.Provider();
        // The value is 30 when no Termindauer row exists, and the row's value otherwise.
        Assert.Equal(30, X<int>(p.Call(Staff, "GetTerminDauer")));
        db.Exec("insert into SYSTEMVAR values ('Termindauer', 1, '45')");
        Assert.Equal(45, X<int>(p.Call(Staff, "GetTerminDauer")));
        Assert.Equal(new[] { "anna", "ben" }, X<string[]>(p.Call(Staff, "GetMitarbeiter")));
        Assert.Equal("AB", X<string>(p.Call(Staff, "GetKuerzel")));
        // Staff for appointments come with their full name and MaNr; the second has MaNr 2.
        List<ParamMitarbeiter> l = X<List<ParamMitarbeiter>>(p.Call(Staff, "GetMaForTermine"));
        Assert.Equal(new[] { "Anna Berg", "Ben Dorn" }, l.Select(m => m.Name));
        Assert.Equal(2, l[1].MaNr);
      }
    }

    [Fact]
    public void NullParametersAnswerArgumentNullException()
    {
      using (Db db = new Db())
      {
        RalmevoProvider p = db.Provider();
        // A null parameter array comes back as an AdvoNetException whose message names
        // ArgumentNullException.
        Assert.Contains("ArgumentNullException", Assert.Throws<AdvoNetException>(() => p.Call(Staff, "AddTermin2", (object[])null)).Message);
      }
    }
  }
}
