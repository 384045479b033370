/*
 * Converts appointments and deadlines between local time and UTC, and expands appointments into a
 * list that adds derived preparation, outbound and return entries. AddAdditionalTermine drives the
 * work: for each appointment it runs ToUtc when asked, then ConvertReminder, then builds the extra
 * entries from the converted times. The small date helpers split a DateTime into date and time of
 * day and join them again, because the end is stored as separate DatumBis and UhrzeitBis. Inputs
 * are changed in place, not copied.
 */
using System;
using System.Collections.Generic;

namespace Velvitra.OnlineAkte.ClientServer
{
  static public class TermineTodosHelper
  {
    /// <summary>
    /// Offsets subtracted from an appointment's FrNr to number derived entries. With FrNr 1234,
    /// preparation gets -99998766, outbound -199998766 and return -299998766.
    /// </summary>
    private const int VORTERMIN = 100000000;
    private const int HINFAHRT = 200000000;
    private const int RUECKFAHRT = 300000000;
    /// <summary>
    /// Subtracted first when UrlaubsArt or UrlaubsTage is set, so FrNr 1234 becomes -399998766 and
    /// its derived numbers sit lower still.
    /// </summary>
    private const int URLAUB = 400000000;

    /// <summary>
    /// Uses only Hours, Minutes and Seconds of tm, so Days and milliseconds are dropped: 1.02:30
    /// gives 02:30 on date.
    /// </summary>
    static DateTime CombineDateTime(DateTime date, TimeSpan tm, DateTimeKind kind)
    {
      return new DateTime(date.Year, date.Month, date.Day,
        tm.Hours, tm.Minutes, tm.Seconds, kind);
    }

    /// <summary>
    /// The result has DateTimeKind.Unspecified, which ToUniversalTime treats as local and
    /// ToLocalTime treats as UTC.
    /// </summary>
    static DateTime DatePart(DateTime dt)
    {
      return new DateTime(dt.Year, dt.Month, dt.Day);
    }

    static TimeSpan TimePart(DateTime dt)
    {
      return new TimeSpan(dt.Hour, dt.Minute, dt.Second);
    }

    /// <summary>
    /// Converts the joined local value and writes both parts back, so the date rolls when the shift
    /// crosses midnight.
    /// </summary>
    private static void ToUtc(ref DateTime date, ref TimeSpan time)
    {
      DateTime dt = CombineDateTime(date, time, DateTimeKind.Local);
      dt = dt.ToUniversalTime();
      date = DatePart(dt);
      time = TimePart(dt);
    }

    /// <summary>
    /// Datum is converted whole, while the end, stored as DatumBis plus UhrzeitBis, is joined,
    /// converted and split again.
    /// </summary>
    public static void ToUtc(ref ParamTermin pt)
    {
      // to UTC because of sqlserver
      if (pt.Dauertermin == 1)
      {
        // For Dauertermin 1, the end time is shifted on the start day, and the end date is shifted
        // on its own, joined with the time already moved.
        DateTime dt = CombineDateTime(pt.Datum, pt.UhrzeitBis, DateTimeKind.Local);
        dt = dt.ToUniversalTime();
        pt.UhrzeitBis = TimePart(dt);

        dt = CombineDateTime(pt.DatumBis, pt.UhrzeitBis, DateTimeKind.Local);
        dt = dt.ToUniversalTime();
        pt.DatumBis = DatePart(dt);
      }
      else
      {
        // Example at UTC+1: an end on day 2 at 00:30 becomes day 1 at 23:30, so the date moves
        // with the time.
        DateTime dt = CombineDateTime(pt.DatumBis, pt.UhrzeitBis, DateTimeKind.Local);
        dt = dt.ToUniversalTime();
        pt.DatumBis = DatePart(dt);
        pt.UhrzeitBis = TimePart(dt);

        if (pt.Abwesenheit == 1)
        {
          pt.UhrzeitBis = pt.UhrzeitBis.Add(new TimeSpan(0, 1, 0));
        }
      }

      pt.Datum = pt.Datum.ToUniversalTime();
      pt.ZuletztGeaendertAm = pt.ZuletztGeaendertAm.ToUniversalTime();
      pt.ErinnerungsDatum = pt.ErinnerungsDatum.ToUniversalTime();
    }

    /// <summary>
    /// Reverses the plain ToUtc path: the end is joined as UTC, shifted to local time and split
    /// again.
    /// </summary>
    public static void ToLocalTime(ref ParamTermin pt)
    {
      DateTime dt = CombineDateTime(pt.DatumBis, pt.UhrzeitBis, DateTimeKind.Utc);
      dt = dt.ToLocalTime();
      pt.DatumBis = DatePart(dt);
      pt.UhrzeitBis = TimePart(dt);

      pt.Datum = pt.Datum.ToLocalTime();
      pt.ZuletztGeaendertAm = pt.ZuletztGeaendertAm.ToLocalTime();
      pt.ErinnerungsDatum = pt.ErinnerungsDatum.ToLocalTime();
    }

    /// <summary>
    /// Shifts all six DateTime fields; Dauer is a span and is left as is.
    /// </summary>
    public static void ToUtc(ref ParamFrist pf)
    {
      // to UTC because of sqlserver
      pf.Datum = pf.Datum.ToUniversalTime();
      pf.DatumBeginn = pf.DatumBeginn.ToUniversalTime();
      pf.Vorfrist = pf.Vorfrist.ToUniversalTime();
      pf.Erledigt_Datum = pf.Erledigt_Datum.ToUniversalTime();
      pf.ZuletztGeaendertAm = pf.ZuletztGeaendertAm.ToUniversalTime();
      pf.ErinnerungsDatum = pf.ErinnerungsDatum.ToUniversalTime();
    }

    public static void ToLocalTime(ref ParamFrist pf)
    {
      pf.Datum = pf.Datum.ToLocalTime();
      pf.DatumBeginn = pf.DatumBeginn.ToLocalTime();
      pf.Vorfrist = pf.Vorfrist.ToLocalTime();
      pf.Erledigt_Datum = pf.Erledigt_Datum.ToLocalTime();
      pf.ZuletztGeaendertAm = pf.ZuletztGeaendertAm.ToLocalTime();
      pf.ErinnerungsDatum = pf.ErinnerungsDatum.ToLocalTime();
    }

    /// <summary>
    /// Acts only for Erinnerung 1 and fills whichever of ErinnerungsDatum and ErinnerungsDauer is
    /// missing from the other. If both or neither are set, nothing changes.
    /// </summary>
    public static void ConvertReminder(ref ParamTermin pt)
    {
      // Nov 2017.
      // The old OA database did not include a "reminder date".
      // Therefore we used a timespan to denote how long
      // before the termin the reminder has to start.
      // Nowadays we have two fields:
      //   <<date>> and <<duration from app start until termin start>>.
      // Pay attention, the type of the (new) date field is "datetime" but
      // in real life the termins are only accurate up to the minute.
      // When we prepare termins we sometimes (depending on the options
      // of a specific termin) need to subtrackt the earlier reminder span
      // from another timespan. Now we have real world termins with different
      // reminder times, therefore we cannot rely any more only on the one or
      // the other value.
      // The only solution would (should) have been to copy this logic. We
      // have forgotten it, therefore we try here a guesstimate.

      if (pt.Erinnerung == 1)
      {
        if ((pt.ErinnerungsDatum > DateTime.MinValue) && (pt.ErinnerungsDauer == TimeSpan.Zero))
        {
          // Example: a start of 10:00 and a reminder date of 09:15 give 45 minutes; a gap over
          // 23:59 leaves the duration at zero.
          TimeSpan ts = pt.Datum.Subtract(pt.ErinnerungsDatum);
          if (ts <= new TimeSpan(23, 59, 0))
          {
            pt.ErinnerungsDauer = ts;
            pt.ErinnerungsDauerTicks = ts.Ticks;
          }
        }
        else if ((pt.ErinnerungsDatum == DateTime.MinValue) && (pt.ErinnerungsDauer != TimeSpan.Zero))
        {
          pt.ErinnerungsDatum = pt.Datum.Subtract(pt.ErinnerungsDauer);
        }
      }

    }

    //the linkedlist must contain ParamTermin objects for additionals or virtual termins
    public static LinkedList<ParamTermin> AddAdditionalTermine(
      IEnumerable<ParamTermin> termine, string strMitarbeiter, bool bToUtc)
    {
      // For each appointment, the list holds the appointment itself, then its preparation,
      // outbound and return entries as their conditions allow. Appointments of other staff are
      // left out.
      LinkedList<ParamTermin> termineVA = new LinkedList<ParamTermin>();
      foreach (ParamTermin ptSrc in termine)
      {
        // pt refers to the caller's object, so the FrNr shift, UTC conversion and reminder fill
        // change the input too; passing the same objects again shifts them a second time.
        ParamTermin pt = ptSrc;
        // An empty Anwalt counts for everyone; the name match is exact and case-sensitive.
        if (string.IsNullOrEmpty(pt.Anwalt) || (pt.Anwalt == strMitarbeiter))
        {
          if (pt.UrlaubsArt != 0 || pt.UrlaubsTage != 0)
          {
            pt.FrNr -= URLAUB;
          }

          if (bToUtc)
          {
            ToUtc(ref pt);
          }

          // Nov 2017.
          // A bug within the advonet termin DB storage: instead of storing
          // the reminder (minutes) used by the client, the reminder date 
          // <This is the absolute point in time when the reminder starts
          // and different for each client.> is/was evaluated and used by
          // the server.
          ConvertReminder(ref pt);
          termineVA.AddLast(pt);

          // A span of ErneutErinnern minutes; it sets the length of both travel entries and how
          // far the preparation entry moves earlier when outbound travel is shown.
          TimeSpan tsFahrzeit = new TimeSpan( 0, pt.ErneutErinnern, 0 );

          // VorbereitungsDauer if positive, else ErinnerungsDauer for Vortermin 1 when it is at
          // least one minute, else zero, which adds no preparation entry.
          TimeSpan tsVorbereitung = (pt.VorbereitungsDauer.TotalMinutes > 0)
              ? pt.VorbereitungsDauer
              : (((pt.Vortermin == 1) && (pt.ErinnerungsDauer >= new TimeSpan(0, 1, 0)))
                  ? pt.ErinnerungsDauer
                  : TimeSpan.Zero);

          if (tsVorbereitung.TotalMinutes > 0)
          { // Vorbereitungszeit
            ParamTermin ptVis = new ParamTermin();
            ptVis.FrNr = pt.FrNr - VORTERMIN;
            ptVis.ZuletztGeaendertAm = pt.ZuletztGeaendertAm;
            ptVis.Notiz = "";
            // With outbound travel, preparation ends where travel starts: a start of 10:00 with 30
            // minutes of preparation and 45 of travel gives 08:45 to 09:15. Without travel, it
            // gives 09:30 to 10:00.
            if ((pt.FahrtAnzeigen == 1) || (pt.FahrtAnzeigen == 3))
            { // Hinfahrt
              ptVis.Datum = pt.Datum.Subtract(tsVorbereitung).Subtract(tsFahrzeit);
              ptVis.DatumBis = pt.Datum.Subtract(tsFahrzeit).Date;
              ptVis.UhrzeitBis = (pt.Datum.Subtract(tsFahrzeit)).TimeOfDay;
            }
            else
            {
              ptVis.Datum = pt.Datum.Subtract(tsVorbereitung);
              ptVis.DatumBis = pt.Datum.Date;
              ptVis.UhrzeitBis = pt.Datum.TimeOfDay;
            }
            ptVis.Text = "Vortermin: " + pt.Text;
            ptVis.Dauertermin = pt.Dauertermin;
            ptVis.Turnus = pt.Turnus;
            ptVis.TurnusArt = pt.TurnusArt;
            termineVA.AddLast(ptVis);
          }

          if ((pt.FahrtAnzeigen == 1) || (pt.FahrtAnzeigen == 3))
          { // Hinfahrt
            ParamTermin ptVis = new ParamTermin();
            ptVis.FrNr = pt.FrNr - HINFAHRT;
            ptVis.ZuletztGeaendertAm = pt.ZuletztGeaendertAm;
            // Outbound travel ends at the appointment start and begins the travel span before it,
            // 09:15 to 10:00 in the example above.
            ptVis.Datum = pt.Datum.Subtract(tsFahrzeit);
            ptVis.DatumBis = pt.Datum.Date;
            ptVis.UhrzeitBis = pt.Datum.TimeOfDay;
            ptVis.Text = "Hinfahrt nach " + pt.OrtFahrzeit;
            ptVis.Raum = pt.Raum;
            ptVis.Dauertermin = pt.Dauertermin;
            ptVis.Turnus = pt.Turnus;
            ptVis.TurnusArt = pt.TurnusArt;
            ptVis.Notiz = "";
            termineVA.AddLast(ptVis);
          }

          if ((pt.FahrtAnzeigen == 2) || (pt.FahrtAnzeigen == 3))
          { // Rückfahrt
            ParamTermin ptVis = new ParamTermin();
            ptVis.FrNr = pt.FrNr - RUECKFAHRT;
            ptVis.ZuletztGeaendertAm = pt.ZuletztGeaendertAm;
            // The end is joined as Utc whatever bToUtc was. The return runs the travel span from
            // there and rolls the date past midnight, so an end at 23:30 with 45 minutes of travel
            // finishes at 00:15 the next day.
            ptVis.Datum = CombineDateTime(pt.DatumBis, pt.UhrzeitBis, DateTimeKind.Utc);
            ptVis.UhrzeitBis = ptVis.Datum.Add(tsFahrzeit).TimeOfDay;
            ptVis.DatumBis = ptVis.Datum.Add(tsFahrzeit).Date;
            ptVis.Text = "Rückfahrt von " + pt.OrtFahrzeit;
            ptVis.Raum = pt.Raum;
            ptVis.Dauertermin = pt.Dauertermin;
            ptVis.Turnus = pt.Turnus;
            ptVis.TurnusArt = pt.TurnusArt;
            ptVis.Notiz = "";
            termineVA.AddLast(ptVis);
          }
        }
      }
      return termineVA;
    }
  }
}
