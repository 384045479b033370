/*
 * Read-only string settings of a Kanzlei: its name, the mail sender, Bcc, display name, text and
 * subject, upload-related entries, and the switches for logging mails and mail errors in the
 * history.
 */
namespace Velvitra.OnlineAkte.ProviderCommon
{
    /// <summary>
    /// Schnittstelle, die Kanzleidata bereitstellt.
    /// </summary>
    public interface IKanzleiData
    {
        string Name { get; }
        string EMailAddress { get; }
        string EMailBcc { get; }
        string EMailName { get; }
        string EMailText { get; }
        string EMailSubject { get; }
        string EMailForUpload { get; }
        string LogMailsInHistory { get; }
        string LogMailErrorsInHistory { get; }
        string UploadFileTypes { get; }
    }
}
