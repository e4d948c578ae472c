using DevExpress.Xpo;
using MesoXPO.Models.Base;
using MesoXPO.Models.SystemData;

namespace MesoXPO.Models
{
    /// <summary>
    /// Ein CRM-Fall (c001 &gt; 0) oder eine Aktion (c001 = 0) mit Schritt – WinLine-Tabelle t170.
    /// </summary>
    [Persistent("t170")]
    public class CrmIncidencesUndSchritte : CompanyBaseMesoyear
    {
        public CrmIncidencesUndSchritte(Session session) : base(session) { }

        [Persistent("c001")]
        public int Id { get; set; }
        [Persistent("c003")]
        public int Schrittnummer { get; set; }
        /// <summary>1 = offen, -1 = wiedereröffnet</summary>
        [Persistent("c004")]
        public int Status { get; set; }
        [Persistent("c005")]
        public DateTime Datum { get; set; }
        [Persistent("c017")]
        public int WorkflowNummer { get; set; }
        public string? Kurzbeschreibung { get; set; }
        public string? Kundenkonto { get; set; }
        public int AnsprechpartnerKey { get; set; }
        public int Vertreter { get; set; }
        public int Erstellernummer { get; set; }

        public List<Eigenschaftswert> Eigenschaften => Session.Query<Eigenschaftswert>().Where(e => e.Objektkey == Mesokey).ToList();
        public List<CrmUpload> Uploads => Session.Query<CrmUpload>().Where(u => u.Mesocomp == Mesocomp && u.IncidenceId == Id).ToList();
        public CrmWorkflow? Workflow => Session.Query<CrmWorkflow>().FirstOrDefault(w => w.Mesocomp == Mesocomp && w.Nummer == WorkflowNummer);
        public Beleg? AktuellsterBeleg => Session.Query<Beleg>().Where(b => b.Mesocomp == Mesocomp && b.IncidenceId == Id).OrderByDescending(b => b.Datum).FirstOrDefault();
        public Benutzer? Ersteller => Session.Query<Benutzer>().FirstOrDefault(b => b.Nummer == Erstellernummer);
        public Kunde? Kunde => Session.Query<Kunde>().FirstOrDefault(k => k.Mesocomp == Mesocomp && k.Kontonummer == Kundenkonto);
        public Ansprechpartner? AnsprechpartnerKunde => Session.Query<Ansprechpartner>().FirstOrDefault(a => a.Mesocomp == Mesocomp && a.Key == AnsprechpartnerKey && a.Key > 0);
        public Vertreterstamm? Vertreterstamm => Session.Query<Vertreterstamm>().FirstOrDefault(v => v.Mesocomp == Mesocomp && v.Nummer == Vertreter);
    }

    /// <summary>Der Wert einer WinLine-Eigenschaft (Nummer) eines Objekts; bei Checkboxen ist Key = 1 gesetzt.</summary>
    public class Eigenschaftswert : CompanyBaseMesoyear
    {
        public Eigenschaftswert(Session session) : base(session) { }

        public string Objektkey { get; set; } = "";
        public int Eigenschaft { get; set; }
        public int Key { get; set; }
        public string? Wert { get; set; }
    }

    /// <summary>Der Wert einer benutzerdefinierten Spalte eines Objekts.</summary>
    public class BenutzerdefinierteSpalte : CompanyBaseMesoyear
    {
        public BenutzerdefinierteSpalte(Session session) : base(session) { }

        public string Objektkey { get; set; } = "";
        public int Spalte { get; set; }
        public string? Text { get; set; }
        public decimal? Zahl { get; set; }
        public DateTime? Datum { get; set; }
    }

    /// <summary>Ein CRM-Workflow mit seinem Textbaustein für externe Mails.</summary>
    public class CrmWorkflow : CompanyBaseMesoyear
    {
        public CrmWorkflow(Session session) : base(session) { }

        public int Nummer { get; set; }
        public int MailtextbausteinExtern { get; set; }
    }

    /// <summary>Ein Beleg zu einem Fall; seine Dokumente liegen im Archiv unter der Dokumentenid.</summary>
    public class Beleg : CompanyBaseMesoyear
    {
        public Beleg(Session session) : base(session) { }

        public int IncidenceId { get; set; }
        public DateTime Datum { get; set; }
        public int Dokumentenid { get; set; }
    }

    /// <summary>Eine Datei, die zu einem Fall in einem Schritt hochgeladen und im Archiv (SpeicherortInfo = Archiv-Id) abgelegt wurde.</summary>
    public class CrmUpload : CompanyBaseMesoyear
    {
        public CrmUpload(Session session) : base(session) { }

        public int IncidenceId { get; set; }
        public int Stepnummer { get; set; }
        public string? SpeicherortInfo { get; set; }
        public string Dateiname { get; set; } = "";

        public Archivdokument? Archivupload => int.TryParse(SpeicherortInfo, out var id) ? Session.GetObjectByKey(typeof(Archivdokument), id) as Archivdokument : null;
    }

    /// <summary>Ein Dokument im WinLine-Archiv; die Datei liegt unter Dateipfad im WinLine-Verzeichnis.</summary>
    public class Archivdokument : XPBaseObject
    {
        public Archivdokument(Session session) : base(session) { }

        [Key]
        public int Id { get; set; }
        public string Mesocomp { get; set; } = "";
        public string Dateiname { get; set; } = "";
        public string Dateipfad { get; set; } = "";
        /// <summary>Die Dokumentenid des Belegs, zu dem das Dokument gehört.</summary>
        public int Dokumentenid { get; set; }

        public List<ArchivBeschlagwortung> Beschlagwortung => Session.Query<ArchivBeschlagwortung>().Where(b => b.DokumentId == Id).ToList();
    }

    /// <summary>Die Beschlagwortung eines Archivdokuments mit seinem Formulartyp.</summary>
    public class ArchivBeschlagwortung : XPBaseObject
    {
        public ArchivBeschlagwortung(Session session) : base(session) { }

        [Key]
        public int Id { get; set; }
        public int DokumentId { get; set; }
        public int Formulartyp { get; set; }
    }
}
