using DevExpress.Persistent.BaseImpl;
using DevExpress.Xpo;
using eMail.BusinessObjects;

namespace MesoWorker.Module.BusinessObjects
{
    /// <summary>
    /// Eine erstellte Mail zu einem Fall oder Schritt (Tabelle MailJournal, die der MailWorkerJob per SQL liest).
    /// </summary>
    public class MailJournal : BaseObject
    {
        public MailJournal(Session session) : base(session) { }

        public int IncidenceId { get; set; }
        public int StepNumber { get; set; }
        public int WorkflowNumber { get; set; }
        public Company? Company { get; set; }
        public string? Recipients { get; set; }
        public string? Subject { get; set; }
        public string? Body { get; set; }
        public bool Sent { get; set; }
        public string? Error { get; set; }
        public bool MissingRecipients { get; set; }
        public SmtpAccount? SentWithAccount { get; set; }
    }
}
