/*
 * Models the mail configuration tree. A WorkflowSetting belongs to a Company, points to its
 * MailSettings, optionally to a WorkflowFilter, an SMTP account and a template, and carries a
 * Priority. Its workflow links and required properties are separate objects that point back to it.
 * The Workflows and WorkflowProperties lists are rebuilt by query on every read. Company,
 * WorkflowSetting and each link can each name their own SMTP account, and settings and links their
 * own template; nothing here picks between them.
 */
using DevExpress.Persistent.BaseImpl;
using DevExpress.Xpo;
using eMail.BusinessObjects;
using MesoXPO.Models.Enums;

namespace MesoWorker.Module.BusinessObjects
{
    /// <summary>
    /// Mail-Einstellungen für eine Gruppe von WinLine-Workflows eines Mandanten.
    /// </summary>
    public class WorkflowSetting : BaseObject
    {
        public WorkflowSetting(Session session) : base(session) { }

        public string? Name { get; set; }
        public int Priority { get; set; }
        public Company? Company { get; set; }
        /// <summary>
        /// null! only silences the nullable check: the property still starts as null and has to be
        /// assigned before anything dereferences it.
        /// </summary>
        public MailSettings MailSettings { get; set; } = null!;
        public WorkflowFilter? Filter { get; set; }
        public SmtpAccount? UseSmtpAcount { get; set; }
        public RichTextMailMergeData? MailTemplate { get; set; }

        /// <summary>
        /// Each read returns a new list, so adding to or removing from it changes nothing stored.
        /// </summary>
        public List<WorkflowSettingWorkflowLink> Workflows => Session.Query<WorkflowSettingWorkflowLink>().Where(w => w.LinkSettings.Oid == Oid).ToList();
        public List<WorkflowProperty> WorkflowProperties => Session.Query<WorkflowProperty>().Where(p => p.WorkflowSetting.Oid == Oid).ToList();
    }

    /// <summary>
    /// Ein WinLine-Workflow (per Nummer) einer Workflow-Einstellung.
    /// </summary>
    public class WorkflowSettingWorkflowLink : BaseObject
    {
        public WorkflowSettingWorkflowLink(Session session) : base(session) { }

        public WorkflowSetting LinkSettings { get; set; } = null!;
        public int WorkflowNumber { get; set; }
        public bool Enabled { get; set; }
        public SmtpAccount? UseSmtpAcount { get; set; }
        public RichTextMailMergeData? MailTemplate { get; set; }
    }

    /// <summary>
    /// Eine Eigenschaft, die ein Fall haben muss (Checkbox: gesetzt oder nicht gesetzt).
    /// </summary>
    public class WorkflowProperty : BaseObject
    {
        public WorkflowProperty(Session session) : base(session) { }

        public WorkflowSetting WorkflowSetting { get; set; } = null!;
        public MesoPropertyTypeEnum PropertyType { get; set; }
        public int PropertyNumber { get; set; }
        public bool CheckBoxPropertyValue { get; set; }
    }

    /// <summary>
    /// Ein Kriterium (XPO-Criteria) auf Objekte eines Typs, z. B. CrmIncidencesUndSchritte.
    /// </summary>
    public class WorkflowFilter : BaseObject
    {
        public WorkflowFilter(Session session) : base(session) { }

        public Type? ObjectType { get; set; }
        public string? Criterion { get; set; }
    }
}
