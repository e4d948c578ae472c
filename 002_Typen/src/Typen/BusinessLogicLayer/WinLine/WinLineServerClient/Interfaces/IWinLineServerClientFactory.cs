/*
 * Produces an IWinLineServerClient through its single CreateClient method.
 */
namespace WinLineServerClient.Interfaces
{
    public interface IWinLineServerClientFactory
    {
        IWinLineServerClient CreateClient();
    }
}
