namespace WinLineServerClient.Enums
{
    /// <summary>
    /// Specifies the action to be performed by the import web service.<br />
    /// The default is "import".
    /// </summary>
    public enum ActionCodeEnum
    {
        /// <summary>Just validate the data.</summary>
        Validation = 0,
        /// <summary> This is normal import.</summary>
        Import = 1,
        /// <summary>Import posting batch for bookings with immediate booking.</summary>
        PostingBatchImmidiateBooking = 2
    }
}
