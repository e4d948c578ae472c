// Example: the WinLineServerClient against a WinLine server (or the stand-in in stubs/WinLineServer).
// dotnet run --project 002_Typen/example -- <server url> <user> <password> <company>
using MesoXPO.Models.Enums;
using WinLineServerClient;
using WinLineServerClient.Enums;

// Needs server url, user, password and company; fewer than four arguments end with exit code 1.
if (args.Length < 4)
{
    Console.WriteLine("usage: <server url> <user> <password> <company>");
    return 1;
}
var client = new WinLineServerClientFactory(args[0]).CreateClient();
// Casts to the concrete WinLineServerClient to reach TestSession, so a factory returning another
// type would throw InvalidCastException.
Console.WriteLine($"TestSession(unknown): {((WinLineServerClient.WinLineServerClient)client).TestSession("unknown")}");

var session = client.CreateSession(args[1], args[2], args[3]);
Console.WriteLine($"Login: {session.Login()}, Session={session.SessionId}, IsValid: {session.IsValid()}");

var result = session.Import(CWLTemplateTypeEnumeration.Static, "Artikel", "4711;Schraube;0.10\n4712;Mutter;0.05", actionCode: (int)ActionCodeEnum.Import);
Console.WriteLine($"Import OverallSuccess: {result.OverallSuccess}");
Console.WriteLine($"Import details: {result.ResultDetailsAsString()}");

Console.WriteLine($"Export 4711: {session.Export(CWLTemplateTypeEnumeration.Static, "Artikel", false, "", "4711").OuterXml}");

// Attaches a second handle to the same session id.
var sameSession = client.GetSession(session.SessionId, args[3]);
Console.WriteLine($"GetSession({sameSession.SessionId}) IsValid: {sameSession.IsValid()}");

session.Logout();
// Validity is checked on the second handle after logging out through the first.
Console.WriteLine($"Logout done, IsValid: {sameSession.IsValid()}");
return 0;
