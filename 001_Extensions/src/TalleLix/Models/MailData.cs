/*
 * Carries one outgoing mail and builds the MimeKit message for it. The constructor stores
 * recipients, subject and HTML body as given and replaces missing copy, blind copy and attachment
 * collections with empty ones. It keeps sender, reply-to and inline graphics private for
 * ToMimeMessage. That method fills sender gaps from the SMTP account, parses every address and
 * embeds each graphic as a linked resource, pointing matching src attributes at it. It then adds
 * the attachments.
 */
using eMail.BusinessObjects;
using MimeKit;

namespace TalleLix.Models
{
    /// <summary>
    /// Eine zu versendende Mail: Empfänger, Betreff, HTML-Text, Absender, Anlagen und eingebettete Grafiken.
    /// </summary>
    public class MailData
    {
        private readonly string? _displayMailAddress;
        private readonly string? _displayMailName;
        private readonly string? _replyTo;
        private readonly string? _replyToDisplay;
        private readonly Dictionary<string, byte[]>? _emailGraphic;

        public MailData(List<string> recipients, string subject, string body, string? displayMailAddress, string? displayMailName = null,
            string? replyTo = null, string? replyToDisplay = null, List<string>? bcc = null, List<string>? cc = null,
            Dictionary<string, byte[]>? attachments = null, int? contactId = null, Dictionary<string, byte[]>? emailGraphic = null)
        {
            // The list is stored by reference, not copied, so later changes by the caller show in
            // To.
            To = recipients;
            Subject = subject;
            Body = body;
            _displayMailAddress = displayMailAddress;
            _displayMailName = displayMailName;
            _replyTo = replyTo;
            _replyToDisplay = replyToDisplay;
            Bcc = bcc ?? new List<string>();
            Cc = cc ?? new List<string>();
            Attachments = attachments ?? new Dictionary<string, byte[]>();
            ContactId = contactId;
            _emailGraphic = emailGraphic;
        }

        public List<string> To { get; }
        public List<string> Cc { get; }
        public List<string> Bcc { get; }
        public string Subject { get; }
        public string Body { get; }
        public Dictionary<string, byte[]> Attachments { get; }
        public int? ContactId { get; }

        /// <summary>
        /// Baut die MIME-Nachricht; Grafiken werden als verknüpfte Ressourcen über ihre cid eingebunden.
        /// </summary>
        public MimeMessage ToMimeMessage(ISmtpAccount smtpAccount)
        {
            var message = new MimeMessage { Subject = Subject };
            // The name falls back to the account name and then to an empty string. An empty
            // display name is kept, since only null counts. The address uses the account's unless
            // _displayMailAddress has visible text.
            message.From.Add(new MailboxAddress(_displayMailName ?? smtpAccount.Name ?? "",
                string.IsNullOrWhiteSpace(_displayMailAddress) ? smtpAccount.EMailAddress : _displayMailAddress));
            if (!string.IsNullOrEmpty(_replyTo))
                message.ReplyTo.Add(new MailboxAddress(_replyToDisplay ?? "", _replyTo));
            // MailboxAddress.Parse throws on an address it cannot parse, so one bad entry in To,
            // Cc or Bcc stops the whole message.
            message.To.AddRange(To.Select(MailboxAddress.Parse));
            message.Cc.AddRange(Cc.Select(MailboxAddress.Parse));
            message.Bcc.AddRange(Bcc.Select(MailboxAddress.Parse));

            var builder = new BodyBuilder();
            var html = Body;
            foreach (var (name, content) in _emailGraphic ?? new Dictionary<string, byte[]>())
            {
                var resource = builder.LinkedResources.Add(name, content);
                resource.ContentId = MimeKit.Utils.MimeUtils.GenerateMessageId();
                // Only exact quoted references are rewritten: src="logo.png" becomes src="cid:"
                // plus the generated id. An unquoted or differently spelled name stays unchanged,
                // and the graphic is still added as a linked resource.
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
