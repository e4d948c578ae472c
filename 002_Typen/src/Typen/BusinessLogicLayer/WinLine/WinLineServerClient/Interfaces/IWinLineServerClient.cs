/*
 * Exposes the server URL and hands out sessions, either for an existing session id or built from
 * credentials.
 */
namespace WinLineServerClient.Interfaces
{
    public interface IWinLineServerClient
    {
        string WinLineServerUrl { get; }
        IWinLineServerSession GetSession(string sessionId, string company = "");
        IWinLineServerSession CreateSession(string userId, string password, string company, string businessyear = "", int language = 0);
    }
}
