using System.Net;
using System.Security.Authentication;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

using Microsoft.Extensions.Logging;

using RestSharp;

using WinLineServerClient.Classes.Results;
using WinLineServerClient.Enums;
using WinLineServerClient.Interfaces;

namespace WinLineServerClient;

public partial class WinLineServerSession : IWinLineServerSession
{
    /// <summary>
    /// Empty means "no session". IsValid, Login, Logout and Dispose all check it before contacting
    /// the server.
    /// </summary>
    private string _sessionId = "";

    /// <summary>
    /// Initializes a new instance of the <see cref="WinLineServerSession"/> class for an existing session identifier.
    /// </summary>
    /// <param name="winlineServerClient">The WinLine server client associated with this session. Cannot be null.</param>
    /// <param name="sessionId">The existing session identifier. Cannot be null.</param>
    /// <param name="company">The company name associated with the WinLine server session.</param>
    public WinLineServerSession(IWinLineServerClient winlineServerClient, string sessionId, string company = "")
    {
        this.WinLineServerClient = winlineServerClient ?? throw new ArgumentNullException(nameof(winlineServerClient));
        // Each session owns its own RestClient, and Dispose releases it.
        this.RestClient = new RestClient(this.WinLineServerClient.WinLineServerUrl);
        // This constructor sets no credentials. Login then succeeds only while this id is still
        // valid, otherwise it throws WinLineServerLoginException.
        this._sessionId = sessionId ?? throw new ArgumentNullException(nameof(sessionId));
        this.Company = company ?? "";
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="WinLineServerSession"/> class.
    /// </summary>
    /// <param name="winlineServerClient">The WinLine server client associated with this session. Cannot be null.</param>
    /// <param name="userId">The user identifier for the WinLine server session. Cannot be null.</param>
    /// <param name="password">The password used to authenticate the WinLine server session. Cannot be null.</param>
    /// <param name="company">The company name associated with the WinLine server session. Cannot be null.</param>
    public WinLineServerSession(IWinLineServerClient winlineServerClient, string userId, string password, string company, string companyyear = "", int language = 0)
    {
        this.WinLineServerClient = winlineServerClient ?? throw new ArgumentNullException(nameof(winlineServerClient));
        this.RestClient = new RestClient(this.WinLineServerClient.WinLineServerUrl);
        UserId = userId ?? throw new ArgumentNullException(nameof(userId));
        this.Company = company ?? throw new ArgumentNullException(nameof(company));
        Password = password ?? throw new ArgumentNullException(nameof(password));
        // May be null or empty. In that case the login request leaves out companyyear.
        this.CompanyYear = companyyear;
        this.Language = language;
    }
    /// <summary>
    /// Gets or sets a value indicating whether GET HTTP method should be used for all requests.
    /// </summary>
    public bool UseGetHttpMethod { get; set; }
    /// <summary>
    /// Gets a value indicating whether a login operation has been attempted.
    /// </summary>
    public bool LoginWasCalled { get; private set; }
    private RestClient RestClient { get; }
    /// <summary>
    /// Gets a value indicating whether the session is currently busy with an operation.
    /// </summary>
    public bool IsBusy { get; private set; }
    /// <summary>
    /// Gets the WinLine server client associated with this session.
    /// </summary>
    public IWinLineServerClient WinLineServerClient { get; }
    /// <summary>
    /// Gets the date and time when the session was successfully logged in.
    /// </summary>
    public DateTime? LoggedInSince { get; private set; }
    /// <summary>
    /// Gets the session identifier for the WinLine server session.
    /// </summary>
    public string SessionId => this._sessionId;
    /// <summary>
    /// Gets the company name associated with the WinLine server session.
    /// </summary>
    public string Company { get; }
    /// <summary>
    /// Gets the company year associated with the WinLine server session.
    /// </summary>
    public string? CompanyYear { get; }
    /// <summary>
    /// Gets the language code associated with the WinLine server session.
    /// </summary>
    public int Language { get; }
    /// <summary>
    /// Gets the username used for authentication with the WinLine server.
    /// </summary>
    public string? UserId { get; }
    /// <summary>
    /// Gets the password used for authentication with the WinLine server.
    /// </summary>
    public string? Password { get; }

    /// <summary>
    /// Asynchronously logs in to the WinLine server using the stored user credentials and establishes a session.
    /// </summary>
    /// <remarks>If a valid session already exists, this method returns immediately without performing a new
    /// login. The method uses the configured HTTP method (POST or GET) to send login credentials to the WinLine
    /// server. After a successful login, the session identifier is extracted from the server response and stored for
    /// subsequent authenticated requests.</remarks>
    /// <returns>A task that represents the asynchronous login operation. The task result is <see langword="true"/> if login is
    /// successful; otherwise, an exception is thrown.</returns>
    /// <exception cref="WinLineServerLoginException">Thrown if the user ID, password, or company is not provided.</exception>
    /// <exception cref="AuthenticationException">Thrown if the login attempt fails due to invalid credentials or other authentication errors.</exception>
    public async Task<bool> LoginAsync()
    {
        // Maybe we are already logged in with an existing session Id
        if (!string.IsNullOrEmpty(this.SessionId) && await this.IsValidAsync())
        {
            // An id that is still valid is reused as is. No request is sent and LoggedInSince
            // keeps its old value.
            return true;
        }

        // This check runs after the reuse attempt, so a session without credentials can still pass
        // while its id is valid.
        if (string.IsNullOrEmpty(this.UserId) || string.IsNullOrEmpty(this.Password) || string.IsNullOrEmpty(Company))
        {
            throw new WinLineServerLoginException("UserId, Password or Company is empty");
        }
        // Every parameter is sent as a URL query parameter, so choosing GET changes only the HTTP
        // verb.
        Method method = Method.Post;
        if (this.UseGetHttpMethod) { method = Method.Get; }
        // Company is added with encoding switched off, so the value must already be valid inside a
        // URL query.
        var request = new RestRequest("ewlservice/login", method) { RequestFormat = DataFormat.Xml }
        .AddQueryParameter("user", this.UserId)
        .AddQueryParameter("password", this.Password)
        .AddQueryParameter("company", Company, false);
        if (!string.IsNullOrEmpty(this.CompanyYear))
        {
            request.AddQueryParameter("companyyear", this.CompanyYear);
        }
        // The language is digits only, so it needs no encoding.
        request.AddQueryParameter("language", Language.ToString(), false);
        this.SetBusy(true);
        // Set before the request. Dispose logs out only sessions for which this flag is set.
        this.LoginWasCalled = true;
        var result = await this.RestClient.ExecuteAsync(request);
        this.SetBusy(false);
        // We expect the result to look like this if it was successful: result.Content = $"Success.Session={SessionId}";
        if (result.StatusCode == HttpStatusCode.OK)
        {
            // A successful body looks like "Success.Session=ABC123". The match below takes
            // everything after "Session=" up to the end of that line, here "ABC123".
            if (result.Content is not null && SessionRegex().IsMatch(result.Content))
            {
                Match match = Regex.Match(result.Content, "(Session=)(.*)");
                this._sessionId = match.Groups[2].Value;
            }
            else
            {
                // A 200 response without "Session=" counts as a failed login, and the server text
                // becomes the exception message.
                throw new WinLineServerLoginException(result.Content ?? "No content");
            }
            this.LoggedInSince = DateTime.Now;
            return true;
        }

        // Any status other than 200 ends here, with status and body in the message.
        throw new AuthenticationException($"Couldn't login, Status is {result.StatusCode}, Content is {result.Content}");
    }
    /// <summary>
    /// Asynchronously determines whether the current authentication session is valid.
    /// </summary>
    /// <remarks>If the session is not valid, the <c>LoggedInSince</c> property is reset to <see
    /// langword="null"/>. The method communicates with the authentication service to verify the session's
    /// status.</remarks>
    /// <returns>A task that represents the asynchronous operation. The task result is <see langword="true"/> if the session
    /// is valid; otherwise, <see langword="false"/>.</returns>
    /// <exception cref="AuthenticationException">Thrown if the session cannot be tested due to an authentication error or if the response from the authentication
    /// service indicates a failure.</exception>
    public async Task<bool> IsValidAsync()
    {
        if (string.IsNullOrEmpty(this.SessionId))
        {
            // Without an id, no test request is sent.
            return false;
        }
        Method method = Method.Post;
        if (this.UseGetHttpMethod) { method = Method.Get; }
        var request = new RestRequest("ewlservice/test", method)
            .AddQueryParameter("session", this.SessionId);
        this.SetBusy(true);
        var result = await this.RestClient.ExecuteAsync(request);
        this.SetBusy(false);
        string content = result.Content ?? "";
        // Here an empty body counts as an error and throws. IsValid instead returns false for it.
        if (result.StatusCode != HttpStatusCode.OK || string.IsNullOrEmpty(content))
        {
            throw new AuthenticationException($"Couldn't test Session, Status is {result.StatusCode}, Content is {content}");
        }
        // Any body containing "Success" counts as valid. On an invalid result only LoggedInSince
        // is cleared; the id is kept, so a later Login tests it again before logging in anew.
        var isValid = content.Contains("Success");
        if (!isValid)
        {
            this.LoggedInSince = null;
        }
        return isValid;
    }
    /// <summary>
    /// Determines whether the current authentication session is valid.
    /// </summary>
    /// <remarks>If the session is not valid, the <c>LoggedInSince</c> property is reset to <see
    /// langword="null"/>. This method communicates with the authentication service to verify the session's
    /// status.</remarks>
    /// <returns>true if the session is valid; otherwise, false.</returns>
    /// <exception cref="AuthenticationException">Thrown if the session cannot be tested successfully. This exception is raised when the authentication service
    /// returns an error status or an unexpected response.</exception>
    public bool IsValid()
    {
        if (string.IsNullOrEmpty(this.SessionId))
        {
            return false;
        }
        Method method = Method.Post;
        if (this.UseGetHttpMethod) { method = Method.Get; }
        var request = new RestRequest("ewlservice/test", method)
            .AddQueryParameter("session", this.SessionId);
        this.SetBusy(true);
        var result = this.RestClient.Execute(request);
        this.SetBusy(false);
        if (result.StatusCode != HttpStatusCode.OK)
        {
            throw new AuthenticationException($"Couldn't test Session, Status is {result.StatusCode}, Content is {result.Content}");
        }
        // A null body counts as invalid.
        var isValid = result.Content?.Contains("Success") == true;

        if (!isValid)
        {
            this.LoggedInSince = null;
        }

        return isValid;
    }
    /// <summary>
    /// Attempts to log in to the WinLine server using the configured user credentials and establishes a new session.
    /// </summary>
    /// <remarks>If a session already exists and is still valid, this method returns immediately without
    /// re-authenticating. The method uses the user ID, password, and company properties to authenticate. Upon
    /// successful login, the session ID is stored for subsequent requests. This method must be called before
    /// performing operations that require authentication.</remarks>
    /// <returns>A Boolean value indicating whether the login was successful. Returns <see langword="true"/> if login succeeds
    /// or if the session is already valid; otherwise, throws an exception.</returns>
    /// <exception cref="WinLineServerLoginException">Thrown if the user ID, password, or company is not provided.</exception>
    /// <exception cref="AuthenticationException">Thrown if the login attempt fails due to invalid credentials or other authentication errors.</exception>
    public bool Login()
    {
        // Maybe we are already logged in with an existing session Id
        if (!string.IsNullOrEmpty(this.SessionId) && this.IsValid())
        {
            // An existing valid id is reused with no login request, as in LoginAsync.
            return true;
        }

        // Checked only after the reuse attempt, for the same reason as in LoginAsync.
        if (string.IsNullOrEmpty(this.UserId) || string.IsNullOrEmpty(this.Password) || string.IsNullOrEmpty(Company))
        {
            throw new WinLineServerLoginException("UserId, Password or Company is empty");
        }
        Method method = Method.Post;
        if (this.UseGetHttpMethod) { method = Method.Get; }
        var request = new RestRequest("ewlservice/login", method) { RequestFormat = DataFormat.Xml }
            .AddQueryParameter("user", this.UserId)
            .AddQueryParameter("password", this.Password)
            .AddQueryParameter("company", Company, false);
        if (!string.IsNullOrEmpty(this.CompanyYear))
        {
            request.AddQueryParameter("companyyear", this.CompanyYear);
        }
        request.AddQueryParameter("language", Language.ToString(), false);
        this.SetBusy(true);
        this.LoginWasCalled = true;
        var result = this.RestClient.Execute(request);
        this.SetBusy(false);
        // We expect the result to look like this if it was successful: result.Content = $"Success.Session={SessionId}";
        if (result.StatusCode == HttpStatusCode.OK)
        {
            // Same "Success.Session=..." parsing as in LoginAsync.
            if (result.Content is not null && SessionRegex().IsMatch(result.Content))
            {
                Match match = Regex.Match(result.Content, "(Session=)(.*)");
                this._sessionId = match.Groups[2].Value;
            }
            else
            {
                throw new WinLineServerLoginException(result.Content ?? "No content");
            }
            this.LoggedInSince = DateTime.Now;
            return true;
        }

        throw new AuthenticationException($"Couldn't login, Status is {result.StatusCode}, Content is {result.Content}");
    }

    /// <inheritdoc />
    public async Task LogoutAsync()
    {
        // Not logged in
        if (string.IsNullOrWhiteSpace(this.SessionId))
        {
            // With no id there is nothing to log out and no request is sent.
            return;
        }

        Method method = Method.Post;
        if (this.UseGetHttpMethod) { method = Method.Get; }
        var request = new RestRequest("ewlservice/logout", method)
            .AddQueryParameter("session", this.SessionId);

        this.SetBusy(true);
        var result = await this.RestClient.ExecuteAsync(request);
        this.SetBusy(false);
        if (result.StatusCode == HttpStatusCode.OK)
        {
            // A 200 response whose body contains "Error" still counts as a failed logout.
            if (result.Content is not null && result.Content.Contains("Error"))
            {
                throw new WinLineServerLogoutException(result.Content);
            }
        }
        else
        {
            throw new AuthenticationException($"Couldn't logout {this.SessionId}");
        }
        // The state is cleared only after a successful logout. When this method throws, the id and
        // LoggedInSince stay as they were.
        this._sessionId = string.Empty;
        this.LoginWasCalled = false;
        this.LoggedInSince = null;
    }
    /// <summary>
    /// Ends the current WinLine server session and clears the session state.
    /// </summary>
    /// <remarks>This method sends a logout request to the WinLine server using the current session
    /// identifier. After successful logout, the session identifier and login state are cleared. If the session is
    /// already invalid or not logged in, no action is taken.</remarks>
    /// <exception cref="AuthenticationException">Thrown if the logout request fails due to an authentication error or if the server returns an error status.</exception>
    public void Logout()
    {
        // Cleared before any check. Even a logout that throws leaves LoggedInSince null while
        // SessionId is kept.
        LoggedInSince = null;
        // Not logged in
        if (string.IsNullOrWhiteSpace(this.SessionId))
        {
            return;
        }

        Method method = Method.Post;
        if (this.UseGetHttpMethod) { method = Method.Get; }
        var request = new RestRequest("ewlservice/logout", method)
            .AddQueryParameter("session", this.SessionId);

        this.SetBusy(true);
        var result = this.RestClient.Execute(request);
        this.SetBusy(false);
        if (result.StatusCode == HttpStatusCode.OK)
        {
            if (result.Content is not null && result.Content.Contains("Error"))
            {
                throw new WinLineServerLogoutException(result.Content);
            }
            // On success the id is cleared and LoginWasCalled is reset, so Dispose will not send a
            // second logout.
            this._sessionId = string.Empty;
            this.LoginWasCalled = false;
            return;
        }

        throw new AuthenticationException($"Couldn't logout {this.SessionId}");
    }
    /// <summary>
    /// Imports data into the specified WinLine web service template using the provided session credentials and options.
    /// </summary>
    /// <param name="webServiceType">The type of WinLine web service to use for the import operation.</param>
    /// <param name="templateName">The name of the import template to apply. This template defines the structure and mapping for the import data.</param>
    /// <param name="data">The data to import, formatted as a string according to the expectations of the selected template.</param>
    /// <param name="byref">true to send the data by reference; otherwise, false. The default is false.</param>
    /// <param name="actionCode">An integer code that specifies the import action to perform. The default is 1.</param>
    /// <param name="importId">An optional identifier for the import operation. Use this to track or reference the import job. Can be null.</param>
    /// <param name="removeStackOption">Specifies how the import stack should be handled after import completion. The default is to delete the stack after booking.</param>
    /// <returns>A MESOWebServiceResult object containing details about the result of the import operation, including any processing information returned by the service.</returns>
    /// <exception cref="WinLineServerImportFailedException">Thrown when the import operation fails due to a service error or unexpected response status.</exception>
    public MESOWebServiceResult Import(MesoXPO.Models.Enums.CWLTemplateTypeEnumeration webServiceType, string templateName, string data, bool byref = false, int actionCode = (int)ActionCodeEnum.Import, string importId = "", RemoveStackOptionEnum removeStackOption = RemoveStackOptionEnum.DeleteStackAfterBoooking)
    {
        // Import always uses POST, whatever UseGetHttpMethod says. The data travels as a query
        // parameter, inline or, with byref, as a path.
        var request = new RestRequest("ewlservice/import", Method.Post) { RequestFormat = RestSharp.DataFormat.Xml }
            .AddQueryParameter("session", this.SessionId)
            .AddQueryParameter("vorlage", templateName)
            .AddQueryParameter("type", ((int)webServiceType).ToString(), false)
            .AddQueryParameter("data", data)
            .AddQueryParameter("byref", byref ? "1" : "0", false)
            .AddQueryParameter("Actioncode", actionCode.ToString(), false)
            .AddQueryParameter("ImportId", importId)
            .AddQueryParameter("RemoveStack", ((int)removeStackOption).ToString(), false);
        SetBusy(true);
        var result = this.RestClient.Execute<MESOWebServiceResult>(request);
        SetBusy(false);
        // Any status other than 200 throws before the body is parsed.
        if (result.StatusCode != HttpStatusCode.OK)
        {
            throw new WinLineServerImportFailedException($"Import failed. {result.Content}, {result.StatusCode}");
        }
        // This is the same object as result.Data, so the entries added below end up in the
        // returned result.
        MESOWebServiceResult? deserialized = result.Data;
        try
        {
            XmlDocument xmlDoc = new();
            if (result.Content is not null)
            {
                xmlDoc.LoadXml(result.Content);
            }
            // The "//ResultDetails" query matches these elements anywhere in the document. Each
            // match is deserialized on its own into MultipleResultDetails.
            XmlNodeList? resultDetailsNodes = xmlDoc.SelectNodes("//ResultDetails");
            XmlSerializer serializer = new(typeof(MESOWebServiceResultResultDetails));
            // Only when the query finds no ResultDetails element does the singly deserialized
            // ResultDetails go into the list, so the list is not left empty in that case.
            if (resultDetailsNodes != null && resultDetailsNodes.Count == 0 && deserialized?.ResultDetails != null)
            {
                deserialized?.MultipleResultDetails.Add(deserialized.ResultDetails!);

            }
            if (resultDetailsNodes != null)
                foreach (XmlNode node in resultDetailsNodes)
                {
                    using TextReader reader = new StringReader(node.OuterXml);
                    deserialized?.MultipleResultDetails.Add((MESOWebServiceResultResultDetails)serializer.Deserialize(reader)!);
                }
        }
        catch (Exception ex)
        {
            // Any failure while loading or deserializing the XML, including content that is not
            // XML, is wrapped together with the raw content.
            throw new WinLineServerImportFailedException($"Import result could not be read. {result.Content}", ex);
        }


        // With no deserialized data, a new empty result comes back, whose OverallSuccess is false.
        return result.Data ?? new();

    }
    /// <summary>
    /// Exports data from WinLine using the specified template and returns the result as an XML document.
    /// </summary>
    /// <remarks>The method returns the raw data if the content type is XML; otherwise, the data is wrapped
    /// in an XML structure for consistency. Ensure that the input parameters are valid and match the requirements of the
    /// target WinLine service.</remarks>
    /// <param name="webServiceType">The type of WinLine web service to use for the export operation.</param>
    /// <param name="templateName">The name of the export template to apply. This determines the structure of the exported data.</param>
    /// <param name="byref">true to export the data by reference; otherwise, false for a copy. Passing by reference may improve performance for large datasets.</param>
    /// <param name="data">A string containing additional data or parameters required by the export template.</param>
    /// <param name="key">A unique key used to identify or authenticate the export request.</param>
    /// <returns>An XmlDocument containing the exported data. The structure of the document depends on the template and content
    /// returned by the service.</returns>
    /// <exception cref="WinLineServerExportFailedException">Thrown when the export operation fails due to a non-OK response from the WinLine service.</exception>
    public XmlDocument Export(MesoXPO.Models.Enums.CWLTemplateTypeEnumeration webServiceType, string templateName, bool byref, string data, string key)
    {
        // Export also always uses POST, whatever UseGetHttpMethod says.
        var request = new RestRequest("ewlservice/export", Method.Post) { RequestFormat = RestSharp.DataFormat.Xml }
        .AddQueryParameter("session", this.SessionId)
        .AddQueryParameter("vorlage", templateName)
        .AddQueryParameter("type", ((int)webServiceType).ToString(), false)
        .AddQueryParameter("key", key)
        .AddQueryParameter("data", data)
        .AddQueryParameter("byref", byref ? "1" : "0", false);
        SetBusy(true);
        var result = this.RestClient.Execute(request);
        SetBusy(false);
        if (result.StatusCode != HttpStatusCode.OK)
        {
            throw new WinLineServerExportFailedException($"Export failed. {result.Content}, {result.StatusCode}");
        }
        // If content is already XML then return it
        if (result.ContentType is not null && result.ContentType.Contains("xml"))
        {
            XmlDocument xml = new();
            if (result.Content is not null)
            {
                xml.LoadXml(result.Content);
            }
            return xml;
        }
        // We need to wrap content in XML
        XDocument xDocument = new();
        // Other content becomes the element's text, and XElement escapes it. Example: "a<b" gives
        // <WebServiceErgebnis>a&lt;b</WebServiceErgebnis>.
        xDocument.Add(new XElement("WebServiceErgebnis", result.Content));
        XmlDocument xmlDocument = new();
        // Converts the XDocument to the XmlDocument type the interface returns by going through
        // its string form.
        xmlDocument.LoadXml(xDocument.ToString());
        return xmlDocument;

    }

    /// <summary>
    /// Releases all resources used by the current <see cref="WinLineServerSession"/> instance.
    /// </summary>
    /// <remarks>Call this method when the session is no longer needed to ensure proper cleanup of network or
    /// authentication resources. If the session was logged in with a user account, the method will automatically log
    /// out the session before releasing resources. After calling this method, the session should not be used
    /// again.</remarks>
    public void Dispose()
    {
        // The using declaration disposes the client when the method ends, both on the early return
        // and after the logout.
        using var restClient = this.RestClient; // released when the method ends, after the logout
        if (string.IsNullOrWhiteSpace(this.SessionId))
        {
            return; // no session to be logged out
        }
        if (this.LoginWasCalled && !string.IsNullOrEmpty(this.UserId))
        {
            // only logout if we logged in with a user account
            // sending a logout to a reusable session id, would invalidate the session for all other users
            this.Logout();
        }
    }
    /// <summary>
    /// Sets the busy state of the object.
    /// </summary>
    /// <param name="value">A Boolean value indicating whether the object should be marked as busy. <see langword="true"/> to mark the
    /// object as busy; otherwise, <see langword="false"/>.</param>
    private void SetBusy(bool value)
    {
        // Only sets the flag. The request methods clear it again right after each call.
        this.IsBusy = value;
    }
    /// <summary>
    /// Determines whether the specified object is equal to the current WinLineServerSession by comparing their session
    /// identifiers.
    /// </summary>
    /// <remarks>Equality is based on the SessionId property; two sessions are considered equal if their
    /// SessionId values are the same, regardless of other state.</remarks>
    /// <param name="obj">The object to compare with the current WinLineServerSession instance. Can be null.</param>
    /// <returns>true if the specified object is a WinLineServerSession with the same SessionId as the current instance;
    /// otherwise, false.</returns>
    public override bool Equals(object? obj)
    {
        var winLineServerSession = obj as WinLineServerSession;
        // Equality uses SessionId only, so two sessions with empty ids are equal. Login and Logout
        // change SessionId, so a session stored in a hash-based collection must not log in or out
        // while it is stored there.
        return winLineServerSession is not null && this.SessionId == winLineServerSession.SessionId;
    }
    /// <summary>
    /// Determines whether the specified <see cref="WinLineServerSession"/> instance is equal to the current session.
    /// </summary>
    /// <remarks>Two instances are considered equal if their session identifiers match.</remarks>
    /// <param name="other">The <see cref="WinLineServerSession"/> to compare with the current session.</param>
    /// <returns><see langword="true"/> if the specified session has the same session identifier as the current session;
    /// otherwise, <see langword="false"/>.</returns>
    protected bool Equals(WinLineServerSession other)
    {
        return this.SessionId == other.SessionId;
    }
    /// <summary>
    /// Returns the hash code for the current WinLineServerSession instance.
    /// </summary>
    /// <remarks>The hash code is based on the SessionId property, like <see cref="Equals(object?)"/>.</remarks>
    /// <returns>An integer hash code for the current WinLineServerSession instance.</returns>
    public override int GetHashCode()
    {
        // Based on SessionId, so it changes whenever SessionId changes, as Equals does.
        return this.SessionId.GetHashCode();
    }

    /// <summary>
    /// Used only to test whether the body matches. Extraction uses Regex.Match with the same
    /// pattern.
    /// </summary>
    [GeneratedRegex("(Session=)(.*)")]
    private static partial Regex SessionRegex();
}
