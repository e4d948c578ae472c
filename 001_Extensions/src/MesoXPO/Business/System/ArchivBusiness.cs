/*
 * Turns WinLine archive records into ArchivdokumentDto objects, either one by archive id or all
 * documents of a voucher (a Dokumentenid within one company). Both paths go through Lade. Lade
 * joins the WinLine directory with the stored relative path and can drop documents whose file is
 * missing. It reads the file only on request and takes the form type from the first keyword entry.
 */
using MesoXPO.Business.Contracts.Data;
using MesoXPO.Models;

namespace MesoXPO.Business.System
{
    /// <summary>
    /// Lädt Dokumente aus dem WinLine-Archiv; die Dateien liegen unter dem WinLine-Verzeichnis.
    /// </summary>
    public class ArchivBusiness
    {
        private readonly SystemUnitOfWork _systemUnitOfWork;

        public ArchivBusiness(SystemUnitOfWork systemUnitOfWork)
        {
            _systemUnitOfWork = systemUnitOfWork;
        }

        /// <param name="mitInhalt">den Dateiinhalt laden</param>
        /// <param name="pruefeDatei">null liefern, wenn die Datei fehlt</param>
        /// <param name="mitFormularId">die Formular-Id aus der Beschlagwortung übernehmen</param>
        public ArchivdokumentDto? LadeDokument(int archivId, bool mitInhalt, string? winlinePath, bool pruefeDatei, bool mitFormularId)
        {
            var dokument = _systemUnitOfWork.GetObjectByKey(typeof(Archivdokument), archivId) as Archivdokument;
            return dokument == null ? null : Lade(dokument, mitInhalt, winlinePath, pruefeDatei, mitFormularId);
        }

        /// <summary>
        /// Runs synchronously and returns an already completed task. OfType drops the nulls Lade
        /// gives for missing files, so the list can be shorter than the matching rows.
        /// </summary>
        public Task<List<ArchivdokumentDto>> LadeBelegDokumente(int dokumentenid, string mesocomp, bool mitInhalt, string? winlinePath, bool pruefeDatei, bool mitFormularId) =>
            Task.FromResult(_systemUnitOfWork.Query<Archivdokument>().Where(d => d.Dokumentenid == dokumentenid && d.Mesocomp == mesocomp).ToList()
                .Select(d => Lade(d, mitInhalt, winlinePath, pruefeDatei, mitFormularId)).OfType<ArchivdokumentDto>().ToList());

        private static ArchivdokumentDto? Lade(Archivdokument dokument, bool mitInhalt, string? winlinePath, bool pruefeDatei, bool mitFormularId)
        {
            // Path.Combine returns the second part alone when it is rooted, so an absolute
            // Dateipfad ignores winlinePath. A null winlinePath leaves a relative path resolved
            // against the working directory.
            var pfad = Path.Combine(winlinePath ?? "", dokument.Dateipfad);
            // Without pruefeDatei a missing file is not noticed here, and with mitInhalt
            // File.ReadAllBytes then throws.
            if (pruefeDatei && !File.Exists(pfad)) return null;
            return new ArchivdokumentDto
            {
                Id = dokument.Id,
                Dateiname = dokument.Dateiname,
                Dateiinhalt = mitInhalt ? File.ReadAllBytes(pfad) : [],
                FormularId = mitFormularId ? dokument.Beschlagwortung.FirstOrDefault()?.Formulartyp ?? 0 : 0
            };
        }
    }
}
