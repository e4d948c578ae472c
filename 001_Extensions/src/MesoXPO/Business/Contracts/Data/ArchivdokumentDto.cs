namespace MesoXPO.Business.Contracts.Data
{
    /// <summary>
    /// Ein Archivdokument mit seinem Inhalt.
    /// </summary>
    public class ArchivdokumentDto
    {
        public int Id { get; set; }
        public string Dateiname { get; set; } = "";
        public byte[] Dateiinhalt { get; set; } = [];
        public int FormularId { get; set; }
    }
}
