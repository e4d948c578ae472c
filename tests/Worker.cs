/*
 * Builds the mail worker's host with the same CreateHostBuilder the program uses, pointed at
 * SQLite files in a temporary folder and at a netDumbster SMTP server. It seeds one complete
 * configuration: a default SMTP account, company 500 with mail settings, a workflow setting linked
 * to workflow 7, text block 1, creator 1 and customer D100. Tests add rows through the helper
 * methods into the one shared UnitOfWork. Run and Create commit it before running the job or the
 * mail builder in a fresh scope, and Rows reads back through a separate UnitOfWork.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using DevExpress.Xpo;
using eMail.BusinessObjects;
using MesoWorker.Module.BusinessObjects;
using MesoXPO.Models;
using MesoXPO.Models.SystemData;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MimeKit;
using netDumbster.smtp;
using Quartz;
using TalleLix.Jobs;
using TalleLix.Models;

/// <summary>The worker as Program.cs joins it, on a SQLite file in a temporary folder and an SMTP server on a free port.</summary>
public sealed class Worker : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("worker").FullName;
    public int Port { get; }
    public SimpleSmtpServer Smtp { get; }
    public IHost Host { get; }
    public UnitOfWork Uow { get; }
    public SmtpAccount Account { get; }
    public Company Company { get; }
    public MailSettings Settings { get; }
    public WorkflowSetting Setting { get; }
    public WorkflowSettingWorkflowLink Link { get; }

    public Worker()
    {
        // Binding port 0 and stopping the listener at once yields a free port, used both by the
        // SMTP server and by every SmtpAccount that points at it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Smtp = SimpleSmtpServer.Start(Port);
        // Both connection strings share one file and differ only in the catalog name appended:
        // MesoWorker for the worker's own data and CWLDATEN for WinLine.
        var db = $"Data Source={Path.Combine(Dir, "test.db")};Initial Catalog=";
        Host = MesoWorker.WorkerService.Program.CreateHostBuilder([$"--ConnectionStrings:ConnectionString={db}MesoWorker", $"--ConnectionStrings:WinLine={db}CWLDATEN",
            $"--WinLineSettings:WinlinePath={Dir}"]).Build();
        // All seeding goes through this one UnitOfWork, taken from a scope of the host so that it
        // uses the host's data layer.
        Uow = Host.Services.CreateScope().ServiceProvider.GetRequiredService<UnitOfWork>();
        Account = new SmtpAccount(Uow) { Name = "Standard", DefaultAccount = true, Host = "127.0.0.1", Port = Port, EMailAddress = "worker@example.com" };
        Company = new Company(Uow) { Active = true, CompanyNumber = "500" };
        Settings = NewMailSettings();
        Setting = NewSetting(Company, Settings);
        Link = Workflow(7, Setting);
        // In RTF the escaped braces print as literal braces, so the body reads "Text zu
        // {{Kurzbeschreibung}}." An incidence with "Drucker defekt" therefore renders as "Text zu
        // Drucker defekt.", and ##Empfaenger## becomes the salutation.
        _ = new Textbausteine(Uow) { Mesocomp = "500", Textbausteinnummer = 1, Kurzbeschreibung = "Fall {{Id}}", Textbaustein = @"{\rtf1\ansi ##Empfaenger##\par Text zu \{\{Kurzbeschreibung\}\}.\par}" };
        _ = new Benutzer(Uow) { Nummer = 1, Name = "Sachbearbeiter", EMail = "sb@example.com" };
        _ = new Kunde(Uow) { Mesocomp = "500", Mesoprim = "D100-500", Kontonummer = "D100" };
    }

    /// <summary>Rows are written by the next Run, Create or CommitChanges; a written row is not updated any more.</summary>
    public MailSettings NewMailSettings() =>
        new(Uow) { Enabled = true, SendToCustomerContact = true, RecipientsForErrors = "fehler@example.com", StaticSenderAddress = "service@example.com" };

    public WorkflowSetting NewSetting(Company company, MailSettings settings, int priority = 1) =>
        new(Uow) { Name = $"Service {priority}", Priority = priority, Company = company, MailSettings = settings };

    /// <summary>WinLine's workflow of that number (its text block is 1) and its link to the setting.</summary>
    public WorkflowSettingWorkflowLink Workflow(int number, WorkflowSetting setting, string company = "500")
    {
        _ = new CrmWorkflow(Uow) { Mesocomp = company, Nummer = number, MailtextbausteinExtern = 1 };
        return new WorkflowSettingWorkflowLink(Uow) { LinkSettings = setting, WorkflowNumber = number, Enabled = true };
    }

    /// <summary>
    /// Every contact belongs to account D100, the incidences' Kundenkonto. The mail tests expect
    /// Geschlecht 1 to render as Frau and 0 as Herr.
    /// </summary>
    public Ansprechpartner Contact(int key, string email, int geschlecht = 1, string name = "Meier", string company = "500") =>
        new(Uow) { Mesocomp = company, Key = key, Kontonummer = "D100", Vorname = "Vorname", Name = name, Geschlecht = geschlecht, Emailadresse = email };

    /// <summary>An incidence (id &gt; 0) or, with id 0, a step of workflow 7 by default.</summary>
    public CrmIncidencesUndSchritte Incidence(int id, int contact = 0, DateTime? date = null, string text = "Drucker defekt", int step = 1, int workflow = 7, string company = "500") =>
        new(Uow) { Mesokey = $"{company}-{id}-{step}-{workflow}", Mesocomp = company, Id = id, Schrittnummer = step, Status = 1, Datum = date ?? new DateTime(2026, 1, 1),
                   WorkflowNummer = workflow, Kurzbeschreibung = text, Kundenkonto = "D100", AnsprechpartnerKey = contact, Erstellernummer = 1 };

    public async Task Run()
    {
        // Pending rows are committed first, because the job reads through its own scope and sees
        // only committed data.
        Uow.CommitChanges();
        using var scope = Host.Services.CreateScope();
        // The job gets its dependencies from the new scope and a context that can only hand out a
        // cancellation token.
        await ActivatorUtilities.CreateInstance<MailWorkerJob>(scope.ServiceProvider).Execute(JobContext.Create());
    }

    public async Task<(Dictionary<MailData, Exception> MailsWithErrors, bool MissingRecipients)> Create(CrmIncidencesUndSchritte incidence)
    {
        Uow.CommitChanges();
        using var scope = Host.Services.CreateScope();
        // Runs the mail builder for one incidence with the default account and mail settings,
        // passing the temporary folder as the last argument.
        return await scope.ServiceProvider.GetRequiredService<IMailsFromIncidence>().CreateMailsFromIncidence(Account, incidence, Settings, null, Dir);
    }

    /// <summary>
    /// Each raw message the server kept is parsed as UTF-8 into a MimeMessage, in the order
    /// received.
    /// </summary>
    public List<MimeMessage> Received => Smtp.ReceivedEmail.Select(m => MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(m.Data)))).ToList();

    /// <summary>
    /// A new UnitOfWork on the same data layer reads committed rows only, not objects still pending
    /// in Uow.
    /// </summary>
    public List<T> Rows<T>() => new UnitOfWork(Uow.DataLayer).Query<T>().ToList();

    public void Dispose()
    {
        Smtp.Stop();
        Host.Dispose();
        Directory.Delete(Dir, true);
    }
}

/// <summary>A Quartz job context that only carries a cancellation token.</summary>
public class JobContext : DispatchProxy
{
    /// <summary>
    /// DispatchProxy generates an IJobExecutionContext whose member calls are all routed to Invoke.
    /// </summary>
    public static IJobExecutionContext Create() => Create<IJobExecutionContext, JobContext>();

    /// <summary>
    /// Every call returns CancellationToken.None, so the job can use only the context's
    /// CancellationToken.
    /// </summary>
    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => CancellationToken.None;
}
