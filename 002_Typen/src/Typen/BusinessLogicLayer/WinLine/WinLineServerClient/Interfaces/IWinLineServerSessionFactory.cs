/*
 * Builds an IWinLineServerSession from a client, credentials, company, and optional language and
 * business year.
 */
namespace WinLineServerClient.Interfaces
{
    public interface IWinLineServerSessionFactory
    {
        IWinLineServerSession CreateSession(IWinLineServerClient client, string user, string password, string company, int language = 0, string businessyear = "");
    }
}
