namespace TalleLix.Jobs
{
    /// <summary>
    /// Eine Anlage für die ##Anlagen##-Liste: Anzeigename, optionaler Link und Größe.
    /// </summary>
    public record AttachmentItem(string DisplayName, string? Url, long? SizeBytes);
}
