/*
 * Keeps a server URL and builds a new WinLineServerClient from it on every CreateClient call, each
 * with its own HttpClient.
 */
using WinLineServerClient.Interfaces;

namespace WinLineServerClient
{
	public class WinLineServerClientFactory : IWinLineServerClientFactory
	{
		private string serverUrl;

		public WinLineServerClientFactory(string serverUrl)
		{
			this.serverUrl = serverUrl;
		}

		public IWinLineServerClient CreateClient()
		{
			return new WinLineServerClient(this.serverUrl);
		}
	}
}
