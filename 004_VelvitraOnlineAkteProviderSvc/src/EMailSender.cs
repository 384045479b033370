/*
 * Sends the notification, upload, test and invitation e-mails through System.Net.Mail.
 */
using System;
using Velvitra.OnlineAkte.ProviderCommon;

namespace Velvitra.OnlineAkte.ProviderSvc
{
    public class EMailSender
    {
        private static EMailSender _instance = new EMailSender();
        public static EMailSender Instance { get { return _instance; } }

        public void SendMails()
        {
            throw new NotImplementedException("issue 9");
        }

        public void SendAndFormatEMail(EMail email, string strSubject, string strBody)
        {
            throw new NotImplementedException("issue 9");
        }

        public static string SendInvitationMail(string strDb, KanzleiElement kanzlei, int nBetNr, string strMail, string strBenutzer, string strBetName, bool bTest)
        {
            throw new NotImplementedException("issue 9");
        }
    }
}
