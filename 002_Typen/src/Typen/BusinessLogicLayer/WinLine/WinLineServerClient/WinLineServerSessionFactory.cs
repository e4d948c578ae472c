/*
 * Checks the arguments and builds a credential-based WinLineServerSession without logging in, so
 * callers still need Login or LoginAsync.
 */
using WinLineServerClient.Interfaces;

namespace WinLineServerClient;

public class WinLineServerSessionFactory : IWinLineServerSessionFactory
{

    public IWinLineServerSession CreateSession(IWinLineServerClient client, string user, string password, string company, int language = 0, string businessyear = "")
    {
        ArgumentNullException.ThrowIfNull(client, nameof(client));
        // Blank or whitespace-only user, password or company also throw ArgumentNullException, not
        // only null.
        if (string.IsNullOrWhiteSpace(user))
        {
            throw new ArgumentNullException(nameof(user));
        }
        if (string.IsNullOrWhiteSpace(password))
        {
            throw new ArgumentNullException(nameof(password));
        }
        if (string.IsNullOrWhiteSpace(company))
        {
            throw new ArgumentNullException(nameof(company));
        }

        // businessyear is passed before language here, matching the order of the constructor's
        // companyyear and language parameters.
        return new WinLineServerSession(client, user, password, company, businessyear, language);
    }
}
