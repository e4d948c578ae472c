namespace WinLineServerClient.Enums
{
    /// <summary>
    /// Import sends the numeric value of this enum as the RemoveStack query parameter.
    /// </summary>
    public enum RemoveStackOptionEnum
    {
        /// <summary>
        /// "Keep0" = Keep after import
        /// </summary>
        KeepStack = 0,
        /// <summary>
        /// "Remove" = Remove after booking
        /// </summary>
        DeleteStackAfterBoooking = 1
    }
}
