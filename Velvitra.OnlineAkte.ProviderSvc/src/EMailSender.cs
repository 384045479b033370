/*
 * Sends the program's e-mails through System.Net.Mail with the SMTP settings EMailSmtpServer,
 * EMailSmtpPort, EMailSmtpUser and EMailSmtpPassword (kept encrypted) of appSettings; the sender is
 * the Kanzlei's EMailAddress and EMailName, with EMailBcc.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Xml;
using Velvitra.OnlineAkte.ProviderCommon;

namespace Velvitra.OnlineAkte.ProviderSvc
{
    public class EMailSender
    {
        /// <summary>
        /// A single shared sender; _oLock makes SendMails runs happen one at a time through it.
        /// </summary>
        private static EMailSender _instance = new EMailSender();
        public static EMailSender Instance { get { return _instance; } }

        private readonly object _oLock = new object();

        private static SmtpClient CreateClient()
        {
            ProviderConfiguration pc = ProviderConfiguration.Instance;
            // With no settings, the client uses localhost on port 25. A port setting that is not a
            // number makes Convert.ToInt32 throw.
            SmtpClient client = new SmtpClient(pc.GetAppSetting("EMailSmtpServer", "localhost"), Convert.ToInt32(pc.GetAppSetting("EMailSmtpPort", "25")));
            string strUser = pc.GetAppSetting("EMailSmtpUser");
            // Credentials are set only when a user is configured. The stored password is decrypted
            // first.
            if (!string.IsNullOrEmpty(strUser))
                client.Credentials = new NetworkCredential(strUser, ProviderService.DecryptPassword(pc.GetAppSetting("EMailSmtpPassword")));
            return client;
        }

        /// <summary>
        /// Sendet die E-Mail an email.Address, mit der Anrede vor dem Text; wirft bei einem Fehler.
        /// </summary>
        public void SendAndFormatEMail(EMail email, string strSubject, string strBody)
        {
            // Sending is marked before the client is built. Sent is reached only if Send returns,
            // so any exception leaves the mail without it.
            email.Sending();
            using (SmtpClient client = CreateClient())
            using (MailMessage msg = new MailMessage(new MailAddress(email.Kanzlei.EMailAddress, email.Kanzlei.EMailName), new MailAddress(email.Address, email.Name)))
            {
                // The Bcc address from the Kanzlei settings is added to every mail when one is
                // configured.
                if (!string.IsNullOrEmpty(email.Kanzlei.EMailBcc))
                    msg.Bcc.Add(email.Kanzlei.EMailBcc);
                msg.Subject = strSubject;
                // The salutation is separated from the text by one blank line. Without a
                // salutation the text stands alone.
                msg.Body = string.IsNullOrEmpty(email.Anrede) ? strBody : email.Anrede + "\r\n\r\n" + strBody;
                client.Send(msg);
            }
            email.Sent();
        }

        /// <summary>
        /// Benachrichtigt je Kanzlei und Datenbank jeden Mandanten über die online sichtbaren Einträge seiner Akten
        /// seit EMailLastSent, vermerkt die Mails nach LogMailsInHistory und LogMailErrorsInHistory in der Historie
        /// und setzt EMailLastSent.
        /// </summary>
        public void SendMails()
        {
            lock (_oLock)
            {
                ProviderConfiguration pc = ProviderConfiguration.Instance;
                string strLast = pc.GetAppSetting("EMailLastSent");
                // The time of the last run, read as local time. With none, MinValue makes the
                // first run include every matching entry.
                DateTime dtVon = string.IsNullOrEmpty(strLast) ? DateTime.MinValue : XmlConvert.ToDateTime(strLast, XmlDateTimeSerializationMode.Local);
                // dtBis is captured once for all databases and later stored as the next dtVon, so
                // consecutive runs cover adjoining periods.
                DateTime dtBis = DateTime.Now;
                // ToList works on copies, so the loops walk a fixed snapshot of the configuration.
                foreach (KanzleiElement kz in pc.Kanzleien.Values.ToList())
                {
                    foreach (DatabaseElement db in kz.Databases.Values.ToList())
                    {
                        try
                        {
                            SendMails(kz, db, dtVon, dtBis);
                        }
                        catch (Exception ex)
                        {
                            // A failing database is logged to its own log and the remaining
                            // databases are still processed.
                            LoggerManager.Instance.GetLogger(kz.Name, db.Name).Log(ex, "Fehler beim Versenden der E-Mails", eLogLevel.error);
                        }
                    }
                }
                // The new time is stored once all databases have been processed, including any
                // that threw and were logged.
                pc.SetEmailLastSent(dtBis);
                pc.Save();
            }
        }

        private void SendMails(KanzleiElement kz, DatabaseElement db, DateTime dtVon, DateTime dtBis)
        {
            Dictionary<int, EMail> mails = new Dictionary<int, EMail>();
            foreach (DataRow r in DBHelper2.GetMailEntries(db.ConnectionString, dtVon, dtBis).Rows)
            {
                int nBetNr = Convert.ToInt32(r["BETNR"]), nAkte = Convert.ToInt32(r["AKTE"]);
                EMail email;
                // One mail per participant. Address, name and salutation come from that
                // participant's first row.
                if (!mails.TryGetValue(nBetNr, out email))
                {
                    mails[nBetNr] = email = new EMail
                    {
                        Kanzlei = kz, Database = db.Name, Connection = db.ConnectionString, BetNr = nBetNr, Address = (string)r["EMAIL"],
                        Name = r["NAME"] as string, Anrede = r["BANREDE"] as string, Betreff = kz.EMailSubject
                    };
                }
                EMail.Akte akte;
                if (!email.Akten.TryGetValue(nAkte, out akte))
                    email.Akten[nAkte] = akte = new EMail.Akte(nAkte, r["AZ"] as string, r["RUBRUM"] as string);
                // Rows are grouped by Akte inside each mail, and each row adds its HNR to that
                // Akte.
                akte.HistoryEntries.Add(Convert.ToInt32(r["HNR"]));
            }
            foreach (EMail email in mails.Values)
            {
                try
                {
                    SendAndFormatEMail(email, email.Betreff, kz.EMailText + "\r\n\r\n" + email.AktenString + "\r\n\r\n" + ProviderService.OnlineAkteUrl());
                }
                catch (Exception ex)
                {
                    // A send error is stored on the mail and the loop moves on, so one bad address
                    // does not stop the others.
                    email.Error(ex.Message);
                }
                // Errors are logged only when LogMailErrorsInHistory is "y", successes only when
                // LogMailsInHistory is "y".
                if (email.HasError() ? kz.LogMailErrorsInHistory == "y" : kz.LogMailsInHistory == "y")
                {
                    foreach (int nAkte in email.Akten.Keys)
                        RalmevoDBHelper.AddHistoryEntry(email.Connection, nAkte, email.BetNr, DateTime.Now, "Onlineakte", "E-Mail",
                            string.Format("Benachrichtigung an {0}: {1}", email.Address, email.MailStatus), null, "Onlineakte", false, false, false);
                }
            }
        }

        /// <summary>
        /// Lädt den Mandanten mit dem Link zur Aktivierung ein (im Testmodus an die Adresse der Kanzlei);
        /// gibt null zurück oder den Fehler.
        /// </summary>
        public static string SendInvitationMail(string strDb, KanzleiElement kanzlei, int nBetNr, string strMail, string strBenutzer, string strBetName, bool bTest)
        {
            // In test mode the mail goes to the Kanzlei's own address, while the name and the link
            // still refer to the invited participant.
            EMail email = new EMail { Kanzlei = kanzlei, Database = strDb, BetNr = nBetNr, Address = bTest ? kanzlei.EMailAddress : strMail, Name = strBetName };
            // Kanzlei and database are URL-escaped into the query string; the BetNr and user name
            // go in as given.
            string strLink = string.Format("{0}?kanzlei={1}&db={2}&betnr={3}&benutzer={4}", ProviderService.OnlineAkteUrl(),
                Uri.EscapeDataString(kanzlei.Name), Uri.EscapeDataString(strDb), nBetNr, strBenutzer);
            try
            {
                Instance.SendAndFormatEMail(email, (bTest ? "[Test] " : string.Empty) + "Einladung zur Online-Akte der " + kanzlei.EMailName,
                    string.Format("Guten Tag {0},\r\n\r\nSie sind zur Online-Akte eingeladen. Ihr Benutzername ist {1}.\r\nUnter\r\n{2}\r\nvergeben Sie Ihr Kennwort.",
                    strBetName, strBenutzer, strLink));
                return null;
            }
            catch (Exception ex)
            {
                // Any failure is returned as its message instead of being thrown, so the caller
                // sees null or an error text.
                return ex.Message;
            }
        }
    }
}
