/*
 * Describes an SMTP server and sender. MailService and MailData read it through ISmtpAccount, and
 * SmtpAccount stores it with a DefaultAccount flag that is not part of the interface.
 */
using DevExpress.Persistent.BaseImpl;
using DevExpress.Xpo;

namespace eMail.BusinessObjects
{
    /// <summary>
    /// Die Serverdaten eines SMTP-Kontos, über das Mails versendet werden.
    /// </summary>
    public interface ISmtpAccount
    {
        string? Name { get; }
        string? Host { get; }
        int Port { get; }
        bool UseSsl { get; }
        string? UserName { get; }
        string? Password { get; }
        /// <summary>Absenderadresse, wenn die Mail selbst keine hat.</summary>
        string? EMailAddress { get; }
    }

    public class SmtpAccount : BaseObject, ISmtpAccount
    {
        public SmtpAccount(Session session) : base(session) { }

        public string? Name { get; set; }
        public bool DefaultAccount { get; set; }
        public string? Host { get; set; }
        /// <summary>
        /// 25 unless set; with UseSsl false, MailService connects with SecureSocketOptions.None.
        /// </summary>
        public int Port { get; set; } = 25;
        public bool UseSsl { get; set; }
        public string? UserName { get; set; }
        public string? Password { get; set; }
        public string? EMailAddress { get; set; }
    }
}
