using DevExpress.Xpo;

namespace MesoXPO.Models.SystemData
{
    /// <summary>
    /// Ein WinLine-Benutzer, z. B. der Ersteller eines Falls.
    /// </summary>
    public class Benutzer(Session session) : XPBaseObject(session)
    {
        [Key]
        public int Nummer { get; set; }
        public string? Name { get; set; }
        public string? Name2 { get; set; }
        public string? EMail { get; set; }
    }
}
