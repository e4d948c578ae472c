using DevExpress.Xpo;

namespace MesoXPO
{
    /// <summary>
    /// Die Verbindung zur WinLine-Datenbank; liefert die Datenschicht eines Mandanten.
    /// </summary>
    public class SystemUnitOfWork : UnitOfWork
    {
        public SystemUnitOfWork(IDataLayer dataLayer) : base(dataLayer) { }

        public static SystemUnitOfWork? SessionSystem { get; set; }

        /// <param name="optionen">weitere Optionen der WinLine-Datenschicht; Mandant und Jahr teilen sich hier eine Datenbank</param>
        public MesoObjectLayer GetMesoObjectLayer(string companyNr, int mesoYear, params object?[] optionen) =>
            new(DataLayer, companyNr, mesoYear);
    }

    /// <summary>
    /// Die Datenschicht eines Mandanten und Jahres.
    /// </summary>
    public class MesoObjectLayer
    {
        private readonly IDataLayer _dataLayer;

        public MesoObjectLayer(IDataLayer dataLayer, string companyNr, int mesoYear)
        {
            _dataLayer = dataLayer;
            CompanyNr = companyNr;
            MesoYear = mesoYear;
        }

        public string CompanyNr { get; }
        public int MesoYear { get; }

        /// <summary>Eine Unit of Work, die nur die Zeilen dieses Mandanten (mesocomp) lädt.</summary>
        public UnitOfWork GetDataUnitOfWork() => new(new SimpleDataLayer(_dataLayer.Store, CompanyNr));
    }
}
