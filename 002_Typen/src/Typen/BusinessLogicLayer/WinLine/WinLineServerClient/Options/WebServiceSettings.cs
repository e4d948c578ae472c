using System.ComponentModel.DataAnnotations;

namespace WinLineServerClient.Options
{
    /// <summary>
    /// The [Required] attributes take effect only when options validation with data annotations is
    /// enabled.
    /// </summary>
    public class WebServiceSettings
    {
        /// <summary>
        /// Gets or sets the URL of the WinLine server to connect to.
        /// </summary>
        [Required]
        public string ServerUrl { get; set; }
        /// <summary>
        /// Gets or sets the user name for authentication.
        /// </summary>
        [Required]
        public string UserName { get; set; }
        /// <summary>
        /// Gets or sets the password used for authentication purposes.
        /// </summary>
        [Required]
        public string Password { get; set; }
        /// <summary>
        /// Gets or sets the timeout duration, in hours, for a user session before it is automatically invalidated.
        /// </summary>
        /// <remarks>Set this property to control how long a session remains active without user activity.
        /// The default value is 8 hours. Adjusting this value can help balance security and user convenience.</remarks>
        public double SessionTimeoutHours { get; set; } = 8;

    }
}
