/*
 * Declares the contract for building mails from a CRM incidence and for logging their dispatch.
 */
using DevExpress.Persistent.BaseImpl;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.DB.Exceptions;
using eMail.BusinessObjects;
using MesoWorker.Module.BusinessObjects;
using TalleLix.Extensions;
using TalleLix.Models;
using TalleLix.Services;
using MesoXPO.Models;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Security.Principal;
using System.Threading.Tasks;

namespace TalleLix.Jobs
{
    public interface IMailsFromIncidence
    {
        /// <summary>
        /// The result pairs each failed mail's data with its exception and also carries a
        /// missing-recipients flag. The template and path parameters default to null.
        /// </summary>
        Task<(Dictionary<MailData, Exception> MailsWithErrors, bool MissingRecipients)> CreateMailsFromIncidence(
              ISmtpAccount smtpAccount
            , CrmIncidencesUndSchritte incidence
            , MailSettings workflowMailSettings
            , RichTextMailMergeData mailMergeTemplate = null
            , string winlinePath = null);

        /// <summary>
        /// Takes the concrete SmtpAccount here, unlike the ISmtpAccount used above.
        /// </summary>
        Task ProtokolliereMailversand(CrmIncidencesUndSchritte incidence, SmtpAccount account, MailSettings mailSettings, string[] empfaenger, Exception fehler);
    }
}
