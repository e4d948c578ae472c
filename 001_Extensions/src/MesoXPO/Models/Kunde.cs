/*
 * Maps a WinLine customer account and the rows attached to it. Kunde reaches its address, billing
 * master and contacts by querying on the same Mesocomp and Kontonummer each time a navigation
 * property is read. Adresse, FaktStamm, Ansprechpartner and Vertreterstamm are plain column
 * holders. ViewKontenstamm instead runs its own SQL against table Kunde to read any column by name
 * for one Mesoprim.
 */
using DevExpress.Xpo;
using MesoXPO.Models.Base;

namespace MesoXPO.Models
{
    /// <summary>
    /// Ein Kundenkonto; Adresse, Fakturastamm und Ansprechpartner hängen über die Kontonummer daran.
    /// </summary>
    public class Kunde : CompanyBaseMesoyear
    {
        public Kunde(Session session) : base(session) { }

        public string Mesoprim { get; set; } = "";
        public string Kontonummer { get; set; } = "";

        /// <summary>
        /// FirstOrDefault has no ordering: if several rows share company and account, which one is
        /// returned is not fixed, and no match gives null. The same holds for FaktStamm.
        /// </summary>
        public Adresse? Adresse => Session.Query<Adresse>().FirstOrDefault(a => a.Mesocomp == Mesocomp && a.Kontonummer == Kontonummer);
        public FaktStamm? FaktStamm => Session.Query<FaktStamm>().FirstOrDefault(f => f.Mesocomp == Mesocomp && f.Kontonummer == Kontonummer);
        /// <summary>
        /// Inactive contacts are included, since InaktivSeit is not filtered here.
        /// </summary>
        public List<Ansprechpartner> Ansprechpartner => Session.Query<Ansprechpartner>().Where(a => a.Mesocomp == Mesocomp && a.Kontonummer == Kontonummer).ToList();
    }

    public class Adresse : CompanyBaseMesoyear
    {
        public Adresse(Session session) : base(session) { }

        public string Kontonummer { get; set; } = "";
        /// <summary>1 = natürliche Person</summary>
        public int NatPerson { get; set; }
        public string? Anrede { get; set; }
        public string? Vorname { get; set; }
        public string? Nachname { get; set; }
        public string? EMailAdresse { get; set; }
    }

    public class FaktStamm : CompanyBaseMesoyear
    {
        public FaktStamm(Session session) : base(session) { }

        public string Kontonummer { get; set; } = "";
        public string? RechnungsversandEMailAdresse { get; set; }
    }

    public class Ansprechpartner : CompanyBaseMesoyear
    {
        public Ansprechpartner(Session session) : base(session) { }

        /// <summary>Der Schlüssel des Ansprechpartners.</summary>
        public int Key { get; set; }
        public string Kontonummer { get; set; } = "";
        public string? Vorname { get; set; }
        public string? Name { get; set; }
        public string? Kurzanrede { get; set; }
        /// <summary>0 = männlich, 1 = weiblich</summary>
        public int Geschlecht { get; set; }
        public string? Briefanrede { get; set; }
        public string? Emailadresse { get; set; }
        /// <summary>negativ = Standard-Ansprechpartner</summary>
        public int Sortierung { get; set; }
        public DateTime? InaktivSeit { get; set; }
    }

    /// <summary>
    /// Sicht auf den Kontenstamm (Tabelle Kunde) mit direktem Zugriff auf beliebige Spalten.
    /// </summary>
    [Persistent("Kunde")]
    public class ViewKontenstamm : XPBaseObject
    {
        public ViewKontenstamm(Session session) : base(session) { }

        [Key]
        public string Mesoprim { get; set; } = "";

        /// <summary>
        /// Quotes the column name in double quotes after deleting any double quote in it, and
        /// doubles single quotes in Mesoprim, e.g. O'Neil becomes 'O''Neil'. The result is matched
        /// with a type pattern, not converted. A NULL (DBNull) or a value whose boxed type differs
        /// from T, such as a long asked for as int, gives default.
        /// </summary>
        public T GetColumnValueDirect<T>(string column, bool throwOnError)
        {
            try
            {
                var value = Session.ExecuteScalar($"SELECT \"{column.Replace("\"", "")}\" FROM Kunde WHERE Mesoprim = '{Mesoprim.Replace("'", "''")}'");
                return value is T t ? t : default!;
            }
            catch when (!throwOnError)
            {
                // Reached only when throwOnError is false; otherwise the exception filter lets
                // every failure, for example an unknown column, propagate.
                return default!;
            }
        }
    }

    public class Vertreterstamm : CompanyBaseMesoyear
    {
        public Vertreterstamm(Session session) : base(session) { }

        public int Nummer { get; set; }
        public string? Vertretername { get; set; }
        public string? EMail { get; set; }
    }
}
