namespace WinLineServerClient.Options
{
    /// <summary>
    /// The two intervals are TimeSpan values, so configuration supplies them as time spans such as
    /// "00:05:00".
    /// </summary>
    public class SessionSettings
    {
        public string DefaultUser { get; set; }
        public string DefaultPassword { get; set; }
        public string DefaultCompany { get; set; }
        /// <summary>
        /// 0 matches the language default of the session constructor.
        /// </summary>
        public int DefaultLanguage { get; set; } = 0;
        public int MinimumSessions { get; set; } = 5;

        /// <summary>
        /// Gets or sets the interval at which the session's validity is periodically checked.
        /// </summary>
        /// <remarks>Use this property to configure how frequently the system verifies the session's
        /// status. Adjusting the interval can help balance between timely detection of expired sessions and reducing
        /// unnecessary checks. The default value is 5 minutes.</remarks>
        public TimeSpan ValidationInterval { get; set; } = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Gets or sets the interval at which the session is refreshed.
        /// </summary>
        /// <remarks>Use this property to control how often the session state is updated. The default
        /// refresh interval is one hour.</remarks>
        public TimeSpan SessionRefreshInterval { get; set; } = TimeSpan.FromHours(1);
    }
}
