using DevExpress.Xpo;
using MesoXPO.Models;

namespace MesoXPO.Models.Base
{
    /// <summary>
    /// Basis der WinLine-Tabellen eines Mandanten und Jahres (mesokey, mesocomp, mesoyear).
    /// </summary>
    public abstract class CompanyBaseMesoyear : XPBaseObject
    {
        protected CompanyBaseMesoyear(Session session) : base(session) { }

        [Key, Persistent("mesokey")]
        public string Mesokey { get; set; } = "";
        [Persistent("mesocomp")]
        public string Mesocomp { get; set; } = "";
        [Persistent("mesoyear")]
        public int Mesoyear { get; set; }

        /// <summary>Der Wert der benutzerdefinierten Spalte dieses Objekts (Datum, Zahl oder Text).</summary>
        public T GetUserdefinedColumnValue<T>(int column)
        {
            var feld = Session.Query<BenutzerdefinierteSpalte>().FirstOrDefault(f => f.Objektkey == Mesokey && f.Spalte == column);
            object? value = (object?)feld?.Datum ?? (object?)feld?.Zahl ?? feld?.Text;
            return value is T t ? t : default!;
        }

        /// <summary>Der Wert der WinLine-Eigenschaft dieses Objekts als Text.</summary>
        public string ErmittleEigenschafswertAlsText(SystemUnitOfWork systemUnitOfWork, int propertyId) =>
            Session.Query<Eigenschaftswert>().FirstOrDefault(e => e.Objektkey == Mesokey && e.Eigenschaft == propertyId)?.Wert ?? "";
    }
}
