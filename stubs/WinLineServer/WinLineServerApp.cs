// Stand-in for WinLine's web service "ewlservice" (the WinLine server can't be had here).
// A small HTTP server with login, test, logout, import and export; sessions and imported records live in memory.
// User, password and company come from the settings User, Password and Company (arguments such as --User admin).
using System.Collections.Concurrent;
using System.Xml.Linq;

namespace WinLineServer;

public static class WinLineServerApp
{
    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var user = app.Configuration["User"] ?? "admin";
        var password = app.Configuration["Password"] ?? "secret";
        var company = app.Configuration["Company"] ?? "500";
        var sessions = new ConcurrentDictionary<string, string>();
        var records = new ConcurrentDictionary<(string Template, string Key), string>();
        string[] methods = ["GET", "POST"];
        bool Live(string? session) => session != null && sessions.ContainsKey(session);
        var refused = Results.Text("Error: session is not valid", statusCode: 401);

        app.MapMethods("/ewlservice/login", methods, (HttpRequest request) =>
        {
            var q = request.Query;
            if (q["user"] != user || q["password"] != password || q["company"] != company)
                return Results.Text("Error: user, password or company is wrong");
            var id = Guid.NewGuid().ToString("N");
            sessions[id] = company;
            return Results.Text($"Success.Session={id}");
        });
        app.MapMethods("/ewlservice/test", methods, (string? session) =>
            Results.Text(Live(session) ? "Success" : "Error: session is not valid"));
        app.MapMethods("/ewlservice/logout", methods, (string? session) =>
            Results.Text(session != null && sessions.TryRemove(session, out _) ? "Success" : "Error: session is not valid"));

        app.MapMethods("/ewlservice/import", methods, (string? session, string? vorlage, string? data, int? actioncode) =>
        {
            if (!Live(session)) return refused;
            var details = new List<XElement>();
            foreach (var record in (data ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var fields = record.Split(';');
                var (code, error) = string.IsNullOrWhiteSpace(fields[0]) ? (1, "Key is missing")
                    : fields.Length < 2 ? (2, "Record has no data fields") : (0, "");
                if (code == 0 && actioncode != 0) records[(vorlage ?? "", fields[0])] = record;
                details.Add(new XElement("ResultDetails",
                    new XElement("KeyValue", fields[0]), new XElement("VoucherNumber", ""),
                    new XElement("Success", code == 0 ? "true" : "false"),
                    new XElement("ErrorCode", code), new XElement("ErrorText", error)));
            }
            var result = new XElement("MESOWebServiceResult",
                new XElement("OverallSuccess", details.Count > 0 && details.All(d => (string?)d.Element("Success") == "true") ? "true" : "false"),
                details);
            return Results.Text(result.ToString(), "application/xml");
        });

        app.MapMethods("/ewlservice/export", methods, (string? session, string? vorlage, string? key) =>
        {
            if (!Live(session)) return refused;
            if (!records.TryGetValue((vorlage ?? "", key ?? ""), out var record))
                return Results.Text($"No record {key} for template {vorlage}");
            var export = new XElement("Export", new XElement("Vorlage", vorlage), new XElement("Key", key), new XElement("Data", record));
            return Results.Text(export.ToString(), "application/xml");
        });
        return app;
    }
}
