/*
 * Contract for sending one mail through a given SMTP account and reporting success as a boolean.
 */
using eMail.BusinessObjects;
using TalleLix.Models;
using System.Threading;
using System.Threading.Tasks;

namespace TalleLix.Services
{
    public interface IMailService
    {
        Task<bool> SendAsync(ISmtpAccount smtpAccount, MailData mailData, CancellationToken ct = default);
    }
}
