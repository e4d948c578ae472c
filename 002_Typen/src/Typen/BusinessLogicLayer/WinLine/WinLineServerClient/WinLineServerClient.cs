/*
 * Defines four internal exception types for import, export, login and logout failures, and a
 * client that owns one HttpClient rooted at the given server URL. The client checks a session id
 * against the server's ewlservice/test endpoint, either blocking or asynchronously. It also passes
 * itself to each new WinLineServerSession, built either from credentials or from an existing
 * session id.
 */
using RestSharp;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Security.Authentication;
using System.Threading.Tasks;
using System.Xml.Serialization;
using WinLineServerClient.Interfaces;

namespace WinLineServerClient
{
    /// <summary>
    /// Exception type for import failures; all four exception types here share the same standard
    /// constructor set.
    /// </summary>
    [Serializable]
    internal class WinLineServerImportFailedException : Exception
    {
        public WinLineServerImportFailedException()
        {
        }

        public WinLineServerImportFailedException(string? message) : base(message)
        {
        }

        public WinLineServerImportFailedException(string? message, Exception? innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Serialization constructor that rebuilds the exception from serialized data, as the
        /// Serializable attribute expects.
        /// </summary>
        protected WinLineServerImportFailedException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }

    [Serializable]
    internal class WinLineServerExportFailedException : Exception
    {
        public WinLineServerExportFailedException()
        {
        }

        public WinLineServerExportFailedException(string? message) : base(message)
        {
        }

        public WinLineServerExportFailedException(string? message, Exception? innerException) : base(message, innerException)
        {
        }

        protected WinLineServerExportFailedException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }

    [Serializable]
    internal class WinLineServerLoginException : Exception
    {
        public WinLineServerLoginException()
        {
        }

        public WinLineServerLoginException(string? message) : base(message)
        {
        }

        public WinLineServerLoginException(string? message, Exception? innerException) : base(message, innerException)
        {
        }

        protected WinLineServerLoginException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }

    [Serializable]
    internal class WinLineServerLogoutException : Exception
    {
        public WinLineServerLogoutException()
        {
        }

        public WinLineServerLogoutException(string? message) : base(message)
        {
        }

        public WinLineServerLogoutException(string? message, Exception? innerException) : base(message, innerException)
        {
        }

        protected WinLineServerLogoutException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }


    public class WinLineServerClient : IWinLineServerClient
    {
        /// <summary>
        /// Created once in the constructor with BaseAddress set, so relative paths such as
        /// "ewlservice/test" resolve against the server URL.
        /// </summary>
        private readonly System.Net.Http.HttpClient _httpClient;

        public System.Net.Http.HttpClient HttpClient
        {
            get { return _httpClient; }
        }



        public WinLineServerClient(string winLineServerUrl)
        {
            // Null and "" are both reported as ArgumentNullException; a non-empty but non-absolute
            // URL still throws UriFormatException from new Uri below.
            if (string.IsNullOrEmpty(winLineServerUrl)) throw new ArgumentNullException(nameof(winLineServerUrl));

            this.WinLineServerUrl = winLineServerUrl;
            this._httpClient = new System.Net.Http.HttpClient()
            {
                BaseAddress = new Uri(WinLineServerUrl),
            };
        }

        public string WinLineServerUrl { get; }

        /// <summary>
        /// Returns false without any request for a null or empty id. A non-success status throws
        /// AuthenticationException with the status and body; otherwise the result is true only if
        /// the body contains "Success", compared case-sensitively.
        /// </summary>
        public bool TestSession(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId)) return false;

            Stopwatch sw = Stopwatch.StartNew();
            // Waits on the task's Result, so the calling thread is held until the response
            // arrives.
            var response = _httpClient.GetAsync($"ewlservice/test?session={sessionId}").Result;
            sw.Stop();
            Console.WriteLine($"TestSession took {sw.ElapsedMilliseconds}ms");

            // The body is read before the status check so that it can be included in the exception
            // message.
            var resp = response.Content.ReadAsStringAsync().Result;
            if (!response.IsSuccessStatusCode) throw new AuthenticationException($"Couldn't test Session, Status is {response.StatusCode}, Content is {resp}");

            return resp.Contains("Success");
        }

        /// <summary>
        /// Same rules as TestSession, but awaits the request and body instead of holding the
        /// thread.
        /// </summary>
        public async Task<bool> TestSessionAsync(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId)) return false;

            Stopwatch sw = Stopwatch.StartNew();
            var response = await _httpClient.GetAsync($"ewlservice/test?session={sessionId}");
            sw.Stop();
            Console.WriteLine($"TestSessionAsync took {sw.ElapsedMilliseconds}ms");

            if (!response.IsSuccessStatusCode) throw new AuthenticationException($"Couldn't test Session, Status is {response.StatusCode}, Content is {await response.Content.ReadAsStringAsync()}");

            var resp = await response.Content.ReadAsStringAsync();
            return resp.Contains("Success");
        }




        /// <summary>
        /// Each call builds a new session object; businessyear "" and language 0 are passed on
        /// unchanged when omitted.
        /// </summary>
        public IWinLineServerSession CreateSession(string userId, string password, string company, string businessyear = "", int language = 0)
        {
            return new WinLineServerSession(this, userId, password, company, businessyear, language);
        }

        /// <summary>
        /// Wraps an already existing session id; no credentials are sent here.
        /// </summary>
        public IWinLineServerSession GetSession(string sessionId, string company = "")
        {
            return new WinLineServerSession(this, sessionId, company);
        }


    }
}
