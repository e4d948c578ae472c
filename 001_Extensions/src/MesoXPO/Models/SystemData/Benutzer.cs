using DevExpress.Xpo;

namespace MesoXPO.Models.SystemData
{
    /// <summary>
    /// Ein WinLine-Benutzer, z. B. der Ersteller eines Falls.
    /// </summary>
    public class Benutzer : XPBaseObject
    {
        public Benutzer(Session session) : base(session) { }

        [Key]
        public int Nummer { get; set; }
        public string? Name { get; set; }
        public string? Name2 { get; set; }
        public string? EMail { get; set; }
    }
}
