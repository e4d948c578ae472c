using MesoXPO.Models.Enums;

using System.Xml;
using System.Xml.Serialization;

using WinLineServerClient.Classes.Results;
using WinLineServerClient.Enums;

namespace WinLineServerClient.Interfaces;

/// <summary>
/// Represents a WinLine session, that is used to do queries or imports
/// </summary>
public interface IWinLineServerSession: IDisposable
{
    /// <summary>
    /// The client whose URL this session's requests are sent to.
    /// </summary>
    IWinLineServerClient WinLineServerClient { get; }
    /// <summary>
    /// The DateTime of the last successful login
    /// </summary>
    DateTime? LoggedInSince { get; }
    /// <summary>
    /// The sessionid for this webservice session
    /// </summary>
    string SessionId { get; }
    /// <summary>
    /// Company, UserId and Password must all be non-empty for Login to send a login request.
    /// </summary>
    string Company { get; }
    /// <summary>
    /// When null or empty, no company year is sent at login.
    /// </summary>
    string? CompanyYear { get; }
    int Language { get; }
    string? UserId { get; }
    /// <summary>
    /// Null for sessions built from an existing session id. Those can only stay logged in while
    /// that id is still valid.
    /// </summary>
    string? Password { get; }
    /// <summary>
    /// A plain flag set around each server request. It gives no locking.
    /// </summary>
    bool IsBusy { get; }
    /// <summary>
    /// Checks if the current session is valid
    /// </summary>
    /// <returns>True if the current session is valid</returns>
    bool IsValid();
    /// <summary>
    /// Logs out of the winlineserver
    /// </summary>
    void Logout();
    /// <summary>
    /// Logs into the winlineserver with user, password and company
    /// </summary>
    /// <returns>True if logged in</returns>
    bool Login();
    /// <summary>
    /// Async counterparts of IsValid, Logout and Login, with the same preconditions and exceptions.
    /// </summary>
    Task<bool> IsValidAsync();
    Task LogoutAsync();
    Task<bool> LoginAsync();
    /// <summary>
    /// Makes a call to the winline server to import data
    /// </summary>
    /// <param name="webServiceType">The kind of webservice type, for imports it should be the <see cref="MesoXPO.Models.Enums.CWLTemplateTypeEnumeration.Static"/></param>
    /// <param name="templateName">The name of the import template</param>
    /// <param name="data">The data to import</param>
    /// <param name="byref">If true, then the data parameter is treated as a file path. </param>
    /// <param name="actionCode">The action the webservice should do, for example Import</param>
    /// <param name="importId">Optional id for a BAF file</param>
    MESOWebServiceResult Import(MesoXPO.Models.Enums.CWLTemplateTypeEnumeration webServiceType, string templateName, string data, bool byref = false, int actionCode = (int)ActionCodeEnum.Import, string importId = null, RemoveStackOptionEnum removeStackOption = RemoveStackOptionEnum.DeleteStackAfterBoooking);
    /// <summary>
    /// Export sends the key and data to the service. Content that is not XML comes back wrapped in
    /// a single root element.
    /// </summary>
    XmlDocument Export(MesoXPO.Models.Enums.CWLTemplateTypeEnumeration webServiceType, string templateName, bool byref, string data, string key);

}
