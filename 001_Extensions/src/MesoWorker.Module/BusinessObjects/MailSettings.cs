/*
 * Holds one setting's mail options as plain persisted fields. These cover whether mail is created
 * and a time window that is either relative (FetchWorkflowsSince) or absolute
 * (FetchWorkflowsAfter), each behind its own Active flag. They also cover the template and text
 * block override, fixed sender, reply-to and recipient addresses, switches for which customer,
 * contact or sales rep addresses to use, and the attachment rules. WorkflowStepSelectionEnum says
 * for AttachementsFromStep which steps attachments are taken from. Nothing here evaluates these
 * values, and no defaults are set beyond the language defaults.
 */
using DevExpress.Persistent.BaseImpl;
using DevExpress.Xpo;

namespace MesoWorker.Module.BusinessObjects
{
    public enum WorkflowStepSelectionEnum
    {
        /// <summary>
        /// All is 0, so a new MailSettings has AttachementsFromStep = All until it is set.
        /// </summary>
        All,
        Initial,
        AfterClosed,
        AfterReopen
    }

    /// <summary>
    /// Wie, an wen und mit welchen Anlagen Mails zu den Fällen einer Workflow-Einstellung erstellt werden.
    /// </summary>
    public class MailSettings : BaseObject
    {
        public MailSettings(Session session) : base(session) { }

        /// <summary>
        /// A bool starts as false, so a newly created MailSettings is disabled until Enabled is
        /// set.
        /// </summary>
        public bool Enabled { get; set; }
        public bool FetchWorkflowsSinceActive { get; set; }
        public TimeSpan? FetchWorkflowsSince { get; set; }
        public bool FetchWorkflowsAfterActive { get; set; }
        public DateTime? FetchWorkflowsAfter { get; set; }
        public RichTextMailMergeData? MailTemplate { get; set; }
        public int OverrideTextBlocknumber { get; set; }
        public string? RecipientsForErrors { get; set; }

        public string? StaticSenderAddress { get; set; }
        public string? StaticSenderName { get; set; }
        public string? ReplyTo { get; set; }
        public string? ReplyToName { get; set; }
        public string? StaticRecipients { get; set; }
        public string? StaticRecipientsBcc { get; set; }
        public string? DefaultSalutation { get; set; }

        public bool SendToCustomerContact { get; set; }
        public bool SendToCustomer { get; set; }
        public bool SendFallBackContactCustomer { get; set; }
        public bool SendToInvoiceEMailAddress { get; set; }
        public bool SendFallBackCustomerDefaultContact { get; set; }
        public bool SendToCustomerAdditionalRecipient { get; set; }
        public string? AdditionalRecipientsFieldCustomer { get; set; }
        public bool SendToSalesRep { get; set; }
        public bool SaveInPAB { get; set; }

        public bool IncludeAttachements { get; set; }
        public WorkflowStepSelectionEnum AttachementsFromStep { get; set; }
        public string? FilterArchiveFormIds { get; set; }
        public bool SkipIfArchiveFormAttatchmentIsMissing { get; set; }
        public bool IncludeVoucherAttachements { get; set; }
        public string? FilterVoucherAttachementsArchiveFormIds { get; set; }
        public bool SkipIfVoucherArchiveFormAttatchmentIsMissing { get; set; }
        public bool OnlyWithAttachments { get; set; }
    }
}
