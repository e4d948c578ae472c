namespace TalleLix.Jobs
{
    /// <summary>
    /// Eine Anlage für die ##Anlagen##-Liste: Anzeigename, optionaler Link und Größe.
    /// </summary>
    public class AttachmentItem
    {
        public AttachmentItem(string displayName, string? url, long? sizeBytes)
        {
            DisplayName = displayName;
            Url = url;
            SizeBytes = sizeBytes;
        }

        public string DisplayName { get; }
        public string? Url { get; }
        public long? SizeBytes { get; }
    }
}
