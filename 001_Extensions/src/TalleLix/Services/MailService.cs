/*
 * Sends one message per call over a fresh SMTP connection. It connects, logs in only when a user
 * name is set, sends the message MailData builds for this account and then disconnects.
 */
using eMail.BusinessObjects;
using MailKit.Net.Smtp;
using MailKit.Security;
using TalleLix.Models;

namespace TalleLix.Services
{
    /// <summary>
    /// Versendet Mails per SMTP über die Serverdaten des Kontos.
    /// </summary>
    public class MailService : IMailService
    {
        public async Task<bool> SendAsync(ISmtpAccount smtpAccount, MailData mailData, CancellationToken ct = default)
        {
            using var client = new SmtpClient();
            await client.ConnectAsync(smtpAccount.Host, smtpAccount.Port, smtpAccount.UseSsl ? SecureSocketOptions.Auto : SecureSocketOptions.None, ct);
            if (!string.IsNullOrEmpty(smtpAccount.UserName))
                await client.AuthenticateAsync(smtpAccount.UserName, smtpAccount.Password, ct);
            await client.SendAsync(mailData.ToMimeMessage(smtpAccount), ct);
            await client.DisconnectAsync(true, ct);
            // Failures arrive as exceptions, so false is never returned.
            return true;
        }
    }
}
