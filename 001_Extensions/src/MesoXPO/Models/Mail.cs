/*
 * Maps the WinLine tables used around outgoing mail: numbered text blocks with a short
 * description, and graphics stored as bytes under their file name. It also maps the outbox book
 * entry with its addresses, text and flags, and the CRM mail journal rows per incident and step.
 * These classes only carry columns; no behavior is defined here.
 */
using DevExpress.Xpo;
using MesoXPO.Models.Base;

namespace MesoXPO.Models
{
    /// <summary>Ein Textbaustein (RTF) mit seinem Betreff.</summary>
    public class Textbausteine : CompanyBaseMesoyear
    {
        public Textbausteine(Session session) : base(session) { }

        /// <summary>
        /// A plain column; the object itself is keyed by the inherited string Mesokey.
        /// </summary>
        public int Textbausteinnummer { get; set; }
        public string? Kurzbeschreibung { get; set; }
        public string? Textbaustein { get; set; }
    }

    /// <summary>Eine Grafik, auf die Mail-Texte mit &lt;img src="Dateiname"&gt; verweisen.</summary>
    public class Grafiken : XPBaseObject
    {
        public Grafiken(Session session) : base(session) { }

        /// <summary>
        /// The file name is the key, so a second graphic with the same name can't be stored.
        /// </summary>
        [Key]
        public string Dateiname { get; set; } = "";
        /// <summary>
        /// Nullable, so a graphic row may have no content.
        /// </summary>
        public byte[]? Mesobin { get; set; }
    }

    /// <summary>Ein Eintrag im WinLine-Postausgangsbuch.</summary>
    public class Postausgangsbuch : CompanyBaseMesoyear
    {
        public Postausgangsbuch(Session session) : base(session) { }

        /// <summary>
        /// An ordinary int column here; the persistent key is the inherited Mesokey.
        /// </summary>
        public int Key { get; set; }
        public string? KeyKonto { get; set; }
        public string? Body { get; set; }
        public string? Subject { get; set; }
        public string? Name1 { get; set; }
        public int Wfnr { get; set; }
        public int Usewf { get; set; }
        public int Gelesen { get; set; }
        public int Typ { get; set; }
        public int Tag { get; set; }
        public int Hasattachment { get; set; }
        public int User { get; set; }
        public int Aktion { get; set; }
        public int Status { get; set; }
        public string? Email { get; set; }
        public string? Bcc { get; set; }
        public string? Cc { get; set; }
        public string? Firstline { get; set; }
        public DateTime Datum { get; set; }
        public int Groupkey { get; set; }
        public byte[]? Mesobin { get; set; }
    }

    /// <summary>Das CRM-Mailjournal: ein Eintrag je Empfänger einer Mail zu einem Fall.</summary>
    public class CrmMailjournal : CompanyBaseMesoyear
    {
        public CrmMailjournal(Session session) : base(session) { }

        public int IncidenceId { get; set; }
        public int SchrittNummer { get; set; }
        public string? EmailAdresse { get; set; }
        public int Erfolgreich { get; set; }
        public int Flag { get; set; }
    }
}
