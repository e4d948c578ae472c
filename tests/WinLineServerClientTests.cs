/*
 * Tests the WinLine server client against a WinLineServerApp that one fixture starts on a free
 * loopback port and shares across the class. Each test builds a fresh client from the factory for
 * that address. Where needed it logs in a session with the credentials the app was started with,
 * then checks session lifetime, import results, exports and the exceptions raised by failed calls.
 */
using System.Xml.Serialization;
using MesoXPO.Models.Enums;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using WinLineServerClient;
using WinLineServerClient.Classes.Results;
using WinLineServerClient.Enums;
using WinLineServerClient.Interfaces;
using Xunit;

public sealed class WinLineServerFixture : IAsyncLifetime
{
    private WebApplication _app = null!;
    public string Url { get; private set; } = "";

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system pick a port. The user, password and company given here
        // are the only credentials the tests log in with.
        _app = WinLineServer.WinLineServerApp.Create(["--urls", "http://127.0.0.1:0", "--User", "user", "--Password", "pw", "--Company", "500"]);
        await _app.StartAsync();
        // The bound address can only be read back after the start, once the port is known. The
        // trailing slash turns it into the base URL handed to the client factory.
        Url = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/";
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();
}

public class WinLineServerClientTests : IClassFixture<WinLineServerFixture>
{
    private readonly WinLineServerFixture _server;

    public WinLineServerClientTests(WinLineServerFixture server)
    {
        _server = server;
    }

    /// <summary>
    /// A new client is created on every access. Sessions live on the server, so a session opened by
    /// one client can be tested or reopened by another.
    /// </summary>
    private IWinLineServerClient Client => new WinLineServerClientFactory(_server.Url).CreateClient();

    /// <summary>
    /// Login returns true on success; as Error_paths shows, it throws on a wrong password instead
    /// of returning false.
    /// </summary>
    private IWinLineServerSession LoggedIn()
    {
        var session = Client.CreateSession("user", "pw", "500");
        Assert.True(session.Login());
        return session;
    }

    [Fact]
    public async Task Factory_client_tests_sessions()
    {
        var client = (WinLineServerClient.WinLineServerClient)Client;
        // Unknown and empty ids both test false instead of throwing.
        Assert.False(client.TestSession("unknown"));
        Assert.False(client.TestSession(""));
        var session = LoggedIn();
        Assert.True(client.TestSession(session.SessionId));
        Assert.True(await client.TestSessionAsync(session.SessionId));
        Assert.False(await client.TestSessionAsync("unknown"));
    }

    [Fact]
    public async Task Login_validity_logout_sync_async_and_dispose()
    {
        var session = LoggedIn();
        Assert.NotNull(session.LoggedInSince);
        Assert.True(session.IsValid());
        // GetSession reopens an existing id without logging in again, and the reopened session
        // compares equal to the original, as the HashSet lookup shows.
        var reopened = Client.GetSession(session.SessionId, "500");
        Assert.True(await reopened.IsValidAsync());
        Assert.Contains(reopened, new HashSet<IWinLineServerSession> { session });
        session.Logout();
        // Logout clears the id locally and ends the session on the server, so the reopened copy is
        // no longer valid.
        Assert.Equal("", session.SessionId);
        Assert.False(reopened.IsValid());

        var asyncSession = Client.CreateSession("user", "pw", "500");
        Assert.True(await asyncSession.LoginAsync());
        Assert.True(await asyncSession.IsValidAsync());
        var id = asyncSession.SessionId;
        await asyncSession.LogoutAsync();
        // LogoutAsync also clears LoggedInSince. The id was saved beforehand so the server side
        // can still be checked.
        Assert.Null(asyncSession.LoggedInSince);
        Assert.False(await Client.GetSession(id).IsValidAsync());

        var disposed = LoggedIn();
        id = disposed.SessionId;
        // Dispose logs the session out on the server.
        disposed.Dispose();
        Assert.False(Client.GetSession(id).IsValid());
    }

    [Fact]
    public void Import_reports_every_record_and_validation_stores_nothing()
    {
        using var session = LoggedIn();
        // Records are separated by line breaks and fields by semicolons, with the first field as
        // the key. The second record has an empty key and fails with ErrorCode 1, and the third
        // has only a key and fails with ErrorCode 2. One failure makes OverallSuccess false, while
        // each record still gets its own detail.
        var result = session.Import(CWLTemplateTypeEnumeration.Static, "Kunden", "K1;Meier\n;Ohne Schluessel\nK3", actionCode: (int)ActionCodeEnum.Import);
        Assert.False(result.OverallSuccess);
        Assert.Equal(3, result.MultipleResultDetails.Count);
        Assert.True(result.MultipleResultDetails[0].Success);
        Assert.Equal("K1", result.MultipleResultDetails[0].KeyValue);
        Assert.Equal((false, 1), (result.MultipleResultDetails[1].Success, result.MultipleResultDetails[1].ErrorCode));
        Assert.Equal((false, 2), (result.MultipleResultDetails[2].Success, result.MultipleResultDetails[2].ErrorCode));
        Assert.Contains("ErrorText=Key is missing", result.ResultDetailsAsString());

        // Validation reports success but stores nothing, so exporting K9 returns a
        // WebServiceErgebnis document instead of an Export.
        var validated = session.Import(CWLTemplateTypeEnumeration.Static, "Kunden", "K9;Nur geprueft", actionCode: (int)ActionCodeEnum.Validation);
        Assert.True(validated.OverallSuccess);
        Assert.Equal("WebServiceErgebnis", session.Export(CWLTemplateTypeEnumeration.Static, "Kunden", false, "", "K9").DocumentElement!.Name);
        // without an action code the records are imported
        session.Import(CWLTemplateTypeEnumeration.Static, "Kunden", "K8;Importiert");
        Assert.Equal("K8;Importiert", session.Export(CWLTemplateTypeEnumeration.Static, "Kunden", false, "", "K8").SelectSingleNode("/Export/Data")!.InnerText);
        // An empty import yields no details and therefore an empty string.
        Assert.Equal("", session.Import(CWLTemplateTypeEnumeration.Static, "Kunden", "").ResultDetailsAsString());

        // A result carrying a single ResultDetails element instead of a list must still be
        // rendered by ResultDetailsAsString.
        var single = (MESOWebServiceResult)new XmlSerializer(typeof(MESOWebServiceResult)).Deserialize(new StringReader(
            "<MESOWebServiceResult><OverallSuccess>false</OverallSuccess><ResultDetails><KeyValue>K7</KeyValue><ErrorText>Fehler</ErrorText></ResultDetails></MESOWebServiceResult>"))!;
        Assert.Contains("KeyValue=K7", single.ResultDetailsAsString());
    }

    [Fact]
    public void Export_returns_stored_xml_or_wraps_text()
    {
        using var session = LoggedIn();
        session.Import(CWLTemplateTypeEnumeration.Static, "Artikel", "A1;Schraube", actionCode: (int)ActionCodeEnum.Import);
        // A stored record comes back under /Export/Data exactly as imported. A missing key yields
        // a WebServiceErgebnis message instead of an exception.
        var xml = session.Export(CWLTemplateTypeEnumeration.Static, "Artikel", false, "", "A1");
        Assert.Equal("A1;Schraube", xml.SelectSingleNode("/Export/Data")!.InnerText);
        var missing = session.Export(CWLTemplateTypeEnumeration.Static, "Artikel", false, "", "A2");
        Assert.StartsWith("No record A2", missing.SelectSingleNode("/WebServiceErgebnis")!.InnerText);
    }

    [Fact]
    public async Task Error_paths()
    {
        Assert.Contains("wrong", Assert.Throws<WinLineServerLoginException>(() => Client.CreateSession("user", "bad", "500").Login()).Message);
        Assert.Contains("wrong", (await Assert.ThrowsAsync<WinLineServerLoginException>(() => Client.CreateSession("user", "bad", "500").LoginAsync())).Message);
        // The session factory checks its arguments before any server call: a blank user, an empty
        // password and an empty company all throw ArgumentNullException.
        var factory = new WinLineServerSessionFactory();
        Assert.Throws<ArgumentNullException>(() => factory.CreateSession(Client, " ", "pw", "500"));
        Assert.Throws<ArgumentNullException>(() => factory.CreateSession(Client, "user", "", "500"));
        Assert.Throws<ArgumentNullException>(() => factory.CreateSession(Client, "user", "pw", ""));
        Assert.True(factory.CreateSession(Client, "user", "pw", "500").Login());
        // Logout and import on an unknown session throw their own exception types rather than
        // returning a result.
        Assert.Throws<WinLineServerLogoutException>(() => Client.GetSession("unknown").Logout());
        await Assert.ThrowsAsync<WinLineServerLogoutException>(() => Client.GetSession("unknown").LogoutAsync());
        Assert.Throws<WinLineServerImportFailedException>(() => Client.GetSession("unknown").Import(CWLTemplateTypeEnumeration.Static, "Artikel", "A1;x"));
    }
}
