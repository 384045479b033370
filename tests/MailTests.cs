/*
 * Drives the running program through Svc, with an SmtpSink as its mail server, and checks the
 * mails it sends. These are the timed notice about new online history entries, the notice to the
 * firm about a client upload, the test mail and the invitation of a client. Settings edits the
 * config so the program mails to the sink's port. Each test reads the mails from the sink in
 * arrival order. When the server can't be reached, the tests check what the program records in the
 * database, its config and its log.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
  public class MailTests
  {
    /// <summary>
    /// The program's config with the SMTP port of the sink and the given appSettings.
    /// </summary>
    static Action<XDocument> Settings(SmtpSink sink, params string[] keyValues)
    {
      // The returned action runs on the loaded config before it is saved, so every change made
      // here is in the file the program reads at start.
      return x =>
      {
        // Each add element is matched by its key attribute; every such element must carry one, or
        // reading Value throws.
        foreach (XElement e in x.Descendants("add"))
        {
          string strKey = e.Attribute("key").Value;
          if (strKey == "EMailSmtpPort")
            e.SetAttributeValue("value", sink.Port);
          // keyValues is read as key, value pairs. The sink port is set first, so a pair naming
          // EMailSmtpPort would replace it. For example, Settings(sink, "EMailTime", "00:00:00")
          // gives a single pass with i = 0.
          for (int i = 0; i < keyValues.Length; i += 2)
            if (strKey == keyValues[i])
              e.SetAttributeValue("value", keyValues[i + 1]);
        }
      };
    }

    [Fact]
    public void NotificationsOnTimeAndByCommandWithHistory()
    {
      using (SmtpSink sink = new SmtpSink())
      using (Svc svc = new Svc(edit: Settings(sink, "EMailTime", "00:00:00")))
      {
        // One entry is marked online and one internal, both a minute old and both on Akte 1. With
        // EMailTime at midnight the mail is already due, and the Akte should be listed once.
        svc.Db.Exec("insert into HISTORY (AKTE, DATUM, ART, TEXT, ONLINE) values (1, :1, 'Brief', 'online', 1), (1, :1, 'Notiz', 'intern', 0)", DateTime.Now.AddMinutes(-1));
        string strMail = sink.Next(20);
        Assert.Contains("RCPT TO:<m@example.org>", strMail);
        Assert.Contains("Subject: Neues in Ihrer Online-Akte", strMail);
        Assert.Contains("Es gibt Neues in Ihren Akten:\r\n\r\nMüller ./. Schmidt   -   1/26", strMail);
        // A one-second wait that finds nothing shows that the two entries led to a single mail.
        Assert.Null(sink.Next(1));
        // This is polled because the running program, not this call, rewrites its config with the
        // time of the last sending.
        Assert.True(Svc.Wait(() => svc.Config().Contains("key=\"EMailLastSent\" value=\"" + DateTime.Now.Year)));
        Assert.Equal("Benachrichtigung an m@example.org: Versendet", svc.Db.Scalar("select TEXT from HISTORY where ART='E-Mail'"));

        // Asking again with nothing new since that time answers ok but sends no mail.
        Assert.Equal("ok", svc.Send("sendMails"));
        Assert.Null(sink.Next(1));
        svc.Db.Exec("insert into HISTORY (AKTE, DATUM, ART, TEXT, ONLINE) values (1, :1, 'Brief', 'neu', 1)", DateTime.Now);
        // Disposing the sink closes its port, so the next sending fails. The command still answers
        // ok, and the failure is stored as the newest E-Mail history entry, which the descending
        // HNR order picks.
        sink.Dispose();
        Assert.Equal("ok", svc.Send("sendMails"));
        Assert.StartsWith("Benachrichtigung an m@example.org: Fehler: ", (string)svc.Db.Scalar("select TEXT from HISTORY where ART='E-Mail' order by HNR desc"));
      }
    }

    [Fact]
    public void UploadNoticeAndTestMail()
    {
      using (SmtpSink sink = new SmtpSink())
      using (Svc svc = new Svc(edit: Settings(sink)))
      {
        // Waits until the program has published its database to the portal, so the portal calls
        // below reach it.
        Assert.True(svc.WaitPortal("freigegeben"));
        Assert.Equal("ok", svc.Send("changeKanzleiSetting", "Kanzlei", "EMailForUpload", "upload@kanzlei.example"));
        svc.Portal("login Mandant mueller pw");
        // A client adds a history entry with a file; with EMailForUpload set, this should mail the
        // notice to that address.
        svc.Portal("Kanzlei/kanzlei AddHistoryEntry 1 Brief /tmp/brief.pdf");
        string strMail = sink.Next();
        Assert.Contains("RCPT TO:<upload@kanzlei.example>", strMail);
        Assert.Contains("Subject: Datei-Upload in onlineakte für Kanzlei Kanzlei", strMail);
        Assert.Contains("Benutzer mueller hat die Datei brief.pdf am", strMail);

        // The recipient is the third part and the body the last, as the asserts below check.
        Assert.Equal("ok", svc.Send("sendTestMail", "von@kanzlei.example", "Kanzlei", "an@example.org", "An", "Test", "Hallo"));
        strMail = sink.Next();
        Assert.Contains("RCPT TO:<an@example.org>", strMail);
        Assert.Contains("Hallo", strMail);
        // Settings come back as ok, a TAB and the value.
        Assert.Equal("ok\tkanzlei@localhost", svc.Send("getKanzleiSetting", "Kanzlei", "EMailAddress"));
      }
    }

    [Fact]
    public void UploadNoticeThatFailsIsLoggedNotAnswered()
    {
      // The sink is closed before the program starts, so the configured port is known but nothing
      // listens on it.
      SmtpSink sink = new SmtpSink();
      sink.Dispose();
      using (Svc svc = new Svc(edit: Settings(sink)))
      {
        Assert.True(svc.WaitPortal("freigegeben"));
        Assert.Equal("ok", svc.Send("changeKanzleiSetting", "Kanzlei", "EMailForUpload", "upload@kanzlei.example"));
        svc.Portal("login Mandant mueller pw");
        svc.Portal("Kanzlei/kanzlei AddHistoryEntry 1 Brief /tmp/brief.pdf");
        // The portal prints (null) as the call's answer, so the failed mail does not become an
        // error for the client, and the entry itself is still stored.
        Assert.True(svc.WaitPortal("(null)"));
        Assert.Equal(1L, svc.Db.Scalar("select count(*) from HISTORY where TEXT='Brief'"));
        Assert.Contains("Fehler bei der Benachrichtigung über den neuen Eintrag zu Akte 1", svc.ProgramLog());
      }
    }

    [Fact]
    public void InvitedClientActivatesHisLoginOnce()
    {
      using (SmtpSink sink = new SmtpSink())
      using (Svc svc = new Svc(edit: Settings(sink)))
      {
        Assert.True(svc.WaitPortal("freigegeben"));
        // A BetNr that is not a number is refused with an error naming the parameter.
        Assert.Equal("error\tfalsches Parameterformat für BetNr", svc.Send("inviteMandant", "Kanzlei", "kanzlei", "zehn"));
        Assert.Equal("ok", svc.Send("inviteMandant", "Kanzlei", "kanzlei", "10"));
        string strMail = sink.Next();
        Assert.Contains("RCPT TO:<m@example.org>", strMail);
        string strUser = (string)svc.Db.Scalar("select BENUTZER from BET where BETNR=10");
        Assert.Contains("benutzer=" + strUser, strMail);
        // The invitation stores a login name but no password until the client activates it.
        Assert.Null(svc.Db.Scalar("select PASSWORT from BET where BETNR=10"));

        // The same JSON is sent twice below. The first activation answers Ok true and the second
        // Ok false, so a login can be activated only once.
        string strJson = "{'BetNr':10,'Benutzer':'" + strUser + "','Passwort':'neu'}";
        // Logs in under a name without a password so ActivateUserJson can be called before the
        // client has credentials.
        svc.Portal("login Mandant x");
        svc.Portal("Kanzlei/kanzlei CallFunctionStr ActivateUserJson " + strJson);
        Assert.True(svc.WaitPortal("{\"Ok\":true"));
        svc.Portal("Kanzlei/kanzlei CallFunctionStr ActivateUserJson " + strJson);
        Assert.True(svc.WaitPortal("{\"Ok\":false"));
        // Logging in with the newly set password works; the count 0 is what the test expects this
        // client to see.
        svc.Portal("login Mandant " + strUser + " neu");
        svc.Portal("Kanzlei/kanzlei GetAktenCount x");
        Assert.True(svc.WaitPortal("0"));

        // With this SYSTEMVAR row present, the invitation is expected at the firm's own address
        // instead of the client's.
        svc.Db.Exec("insert into SYSTEMVAR values ('onlineakte', 8, '1')");
        Assert.Equal("ok", svc.Send("inviteMandant", "Kanzlei", "kanzlei", "10"));
        Assert.Contains("RCPT TO:<kanzlei@localhost>", sink.Next());
        string strBenutzer = (string)svc.Db.Scalar("select BENUTZER from BET where BETNR=10");
        // With the mail server gone, the invitation answers an error and the stored login name
        // stays as it was.
        sink.Dispose();
        Assert.StartsWith("error\t", svc.Send("inviteMandant", "Kanzlei", "kanzlei", "10"));
        Assert.Equal(strBenutzer, svc.Db.Scalar("select BENUTZER from BET where BETNR=10"));
      }
    }
  }
}
