using eMail.BusinessObjects;
using MimeKit;

namespace TalleLix.Models
{
    /// <summary>
    /// Eine zu versendende Mail: Empfänger, Betreff, HTML-Text, Absender, Anlagen und eingebettete Grafiken.
    /// </summary>
    public class MailData(
        List<string> recipients,
        string subject,
        string body,
        string? displayMailAddress,
        string? displayMailName = null,
        string? replyTo = null,
        string? replyToDisplay = null,
        List<string>? bcc = null,
        List<string>? cc = null,
        Dictionary<string, byte[]>? attachments = null,
        int? contactId = null,
        Dictionary<string, byte[]>? emailGraphic = null)
    {
        public List<string> To { get; } = recipients;
        public List<string> Cc { get; } = cc ?? new List<string>();
        public List<string> Bcc { get; } = bcc ?? new List<string>();
        public string Subject { get; } = subject;
        public string Body { get; } = body;
        public Dictionary<string, byte[]> Attachments { get; } = attachments ?? new Dictionary<string, byte[]>();
        public int? ContactId { get; } = contactId;

        /// <summary>
        /// Baut die MIME-Nachricht; Grafiken werden als verknüpfte Ressourcen über ihre cid eingebunden.
        /// </summary>
        public MimeMessage ToMimeMessage(ISmtpAccount smtpAccount)
        {
            var message = new MimeMessage { Subject = Subject };
            message.From.Add(new MailboxAddress(displayMailName ?? smtpAccount.Name ?? "",
                string.IsNullOrWhiteSpace(displayMailAddress) ? smtpAccount.EMailAddress : displayMailAddress));
            if (!string.IsNullOrEmpty(replyTo))
                message.ReplyTo.Add(new MailboxAddress(replyToDisplay ?? "", replyTo));
            message.To.AddRange(To.Select(MailboxAddress.Parse));
            message.Cc.AddRange(Cc.Select(MailboxAddress.Parse));
            message.Bcc.AddRange(Bcc.Select(MailboxAddress.Parse));

            var builder = new BodyBuilder();
            var html = Body;
            foreach (var (name, content) in emailGraphic ?? new Dictionary<string, byte[]>())
            {
                var resource = builder.LinkedResources.Add(name, content);
                resource.ContentId = MimeKit.Utils.MimeUtils.GenerateMessageId();
                html = html.Replace($"src=\"{name}\"", $"src=\"cid:{resource.ContentId}\"").Replace($"src='{name}'", $"src='cid:{resource.ContentId}'");
            }
            builder.HtmlBody = html;
            foreach (var (name, content) in Attachments)
                builder.Attachments.Add(name, content);
            message.Body = builder.ToMessageBody();
            return message;
        }
    }
}
