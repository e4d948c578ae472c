using DevExpress.Xpo;

namespace MesoXPO
{
    /// <summary>
    /// Die Verbindung zur WinLine-Datenbank; liefert die Datenschicht eines Mandanten.
    /// </summary>
    public class SystemUnitOfWork(IDataLayer dataLayer) : UnitOfWork(dataLayer)
    {
        public static SystemUnitOfWork? SessionSystem { get; set; }

        /// <param name="optionen">weitere Optionen der WinLine-Datenschicht; Mandant und Jahr teilen sich hier eine Datenbank</param>
        public MesoObjectLayer GetMesoObjectLayer(string companyNr, int mesoYear, params object?[] optionen) =>
            new(DataLayer, companyNr, mesoYear);
    }

    /// <summary>
    /// Die Datenschicht eines Mandanten und Jahres.
    /// </summary>
    public class MesoObjectLayer(IDataLayer dataLayer, string companyNr, int mesoYear)
    {
        public string CompanyNr { get; } = companyNr;
        public int MesoYear { get; } = mesoYear;

        public UnitOfWork GetDataUnitOfWork() => new(dataLayer);
    }
}
