/*
 * Persists a WinLine company with an active flag, its company number and an optional SMTP account.
 * Its workflow settings are not stored on it: they are looked up by their Company reference each
 * time the list is read.
 */
using DevExpress.Persistent.BaseImpl;
using DevExpress.Xpo;
using eMail.BusinessObjects;

namespace MesoWorker.Module.BusinessObjects
{
    /// <summary>
    /// Ein WinLine-Mandant, für den der Worker Mails versendet.
    /// </summary>
    public class Company : BaseObject
    {
        public Company(Session session) : base(session) { }

        public bool Active { get; set; }
        /// <summary>Die WinLine-Mandantennummer (mesocomp).</summary>
        public string CompanyNumber { get; set; } = "";
        public SmtpAccount? UseSmtpAcount { get; set; }

        public List<WorkflowSetting> WorkflowSettings => Session.Query<WorkflowSetting>().Where(w => w.Company != null && w.Company.Oid == Oid).ToList();
    }
}
