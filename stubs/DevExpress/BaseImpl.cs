// Stand-in for XAF's DevExpress.Persistent.BaseImpl (not served here): the base class with a Guid key and the mail-merge template.
using DevExpress.Xpo;

namespace DevExpress.Persistent.BaseImpl;

public abstract class BaseObject : XPBaseObject
{
    protected BaseObject(Session session) : base(session) => Oid = Guid.NewGuid();

    [Key]
    public Guid Oid { get; set; }
}

/// <summary>A mail-merge template: an RTF document with MERGEFIELDs.</summary>
public class RichTextMailMergeData(Session session) : BaseObject(session)
{
    public string? Name { get; set; }
    public byte[]? Template { get; set; }
}
