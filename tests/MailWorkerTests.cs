using System.Globalization;
using System.Text;
using DevExpress.Persistent.BaseImpl;
using eMail.BusinessObjects;
using MesoWorker.Module.BusinessObjects;
using MesoXPO.Models;
using MesoXPO.Models.Enums;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Quartz;
using TalleLix.Extensions;
using TalleLix.Jobs;
using Xunit;

public class MailWorkerTests
{
    [Fact]
    public async Task Quartz_registers_the_job_from_configuration()
    {
        using var w = new Worker("--Quartz:MailWorkerJob:startnow=true", "--Quartz:MailWorkerJob:enabled=true");
        var scheduler = await w.Host.Services.GetRequiredService<ISchedulerFactory>().GetScheduler();
        var triggers = await scheduler.GetTriggersOfJob(new JobKey("MailWorkerJob"));
        await scheduler.Shutdown();
        Assert.Equal(["MailWorkerJob-startnow", "MailWorkerJob-trigger"], triggers.Select(t => t.Key.Name).Order());
        Assert.Equal("0 0 3 * * ?", triggers.OfType<ICronTrigger>().Single().CronExpressionString);
    }

    [Fact]
    public async Task Quartz_enabled_startnow_and_missing_cron()
    {
        async Task<string[]?> Triggers(string enabled, string startnow)
        {
            var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Quartz:MailWorkerJob:scheduler"] = "0 0 3 * * ?", ["Quartz:MailWorkerJob:enabled"] = enabled, ["Quartz:MailWorkerJob:startnow"] = startnow
            }).Build();
            var services = new ServiceCollection().AddLogging();
            services.AddQuartz(q => { q.SchedulerName = Guid.NewGuid().ToString(); q.AddJobAndTrigger<MailWorkerJob>(config); });
            var scheduler = await services.BuildServiceProvider().GetRequiredService<ISchedulerFactory>().GetScheduler();
            var key = new JobKey("MailWorkerJob");
            var triggers = await scheduler.CheckExists(key) ? (await scheduler.GetTriggersOfJob(key)).Select(t => t.Key.Name).ToArray() : null;
            await scheduler.Shutdown();
            return triggers;
        }

        Assert.Empty((await Triggers("false", "true"))!);
        Assert.Equal(["MailWorkerJob-trigger"], await Triggers("true", "false"));
        var noCron = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Quartz:MailWorkerJob:enabled"] = "true" }).Build();
        var error = Assert.Throws<Exception>(() => new ServiceCollection().AddQuartz(q => q.AddJobAndTrigger<MailWorkerJob>(noCron)));
        Assert.Contains("No Quartz.NET Cron schedule", error.Message);
    }

    [Fact]
    public async Task Mail_run_sends_journals_and_sends_nothing_twice()
    {
        using var w = new Worker();
        w.Contact(1, "anna@example.com");
        w.Contact(2, "bernd@example.com", 0, "Huber");
        w.Incidence(1001, 1);
        w.Incidence(1002, 2);
        w.Incidence(1003);
        await w.Run();

        Assert.Equal(["anna@example.com", "bernd@example.com", "fehler@example.com"], w.Received.Select(m => m.To.Mailboxes.Single().Address).Order());
        Assert.Contains("Sehr geehrter Herr Huber,", w.Received.Single(m => m.Subject == "Fall 1002").HtmlBody);
        var journal = w.Rows<MailJournal>().OrderBy(j => j.IncidenceId).Select(j => (j.IncidenceId, j.Recipients, j.Sent, j.MissingRecipients, j.SentWithAccount?.Name));
        Assert.Equal([(1001, "anna@example.com", true, false, "Standard"), (1002, "bernd@example.com", true, false, "Standard"), (1003, "fehler@example.com", false, true, "Standard")], journal);
        Assert.Equal([(1001, "anna@example.com", 1), (1002, "bernd@example.com", 1)],
            w.Rows<CrmMailjournal>().OrderBy(j => j.IncidenceId).Select(j => (j.IncidenceId, j.EmailAdresse, j.Erfolgreich)));

        await w.Run();
        Assert.Equal(3, w.Smtp.ReceivedEmailCount);
        Assert.Equal(3, w.Rows<MailJournal>().Count);
    }

    [Fact]
    public async Task Mail_from_text_block()
    {
        using var w = new Worker();
        w.Contact(1, "anna@example.com");
        var (mails, missing) = await w.Create(w.Incidence(1001, 1));
        var (mail, error) = Assert.Single(mails);
        Assert.Null(error);
        Assert.False(missing);
        Assert.Equal(("Fall 1001", 1, "service@example.com"), (mail.Subject, mail.ContactId, w.Received.Single().From.Mailboxes.Single().Address));
        Assert.Contains("Sehr geehrte Frau Meier,", mail.Body);
        Assert.Contains("Text zu Drucker defekt.", mail.Body);
    }

    [Fact]
    public async Task Mail_from_merge_template()
    {
        using var w = new Worker();
        w.Contact(1, "anna@example.com");
        var template = new RichTextMailMergeData(w.Uow)
        {
            Name = "Vorlage",
            Template = Encoding.Latin1.GetBytes(@"{\rtf1\ansi ##Empfaenger##\par Betreff: {\field{\*\fldinst MERGEFIELD Kurzbeschreibung}{\fldrslt \'abKurzbeschreibung\'bb}}\par}")
        };
        var (mail, _) = Assert.Single((await w.Create(w.Incidence(1001, 1), template)).MailsWithErrors);
        Assert.Equal("Drucker defekt", mail.Subject);
        Assert.Contains("Sehr geehrte Frau Meier,", mail.Body);
        Assert.Contains("Betreff: Drucker defekt", mail.Body);
        Assert.DoesNotContain("«", mail.Body);
    }

    [Fact]
    public async Task Delivery_into_Postausgangsbuch()
    {
        using var w = new Worker();
        w.Settings.SaveInPAB = true;
        w.Contact(1, "anna@example.com");
        w.Incidence(1001, 1);
        await w.Run();

        Assert.Equal(0, w.Smtp.ReceivedEmailCount);
        var pab = Assert.Single(w.Rows<Postausgangsbuch>());
        Assert.Equal(("anna@example.com", "Fall 1001", "1", 1, 4, "Sehr geehrte Frau Meier,"), (pab.Email, pab.Subject, pab.KeyKonto, pab.Groupkey, pab.Typ, pab.Firstline));
        var rtf = Encoding.ASCII.GetString(pab.Mesobin!);
        Assert.Contains(@"anna@example.com; \par}!!!Trennung!!!", rtf);
        Assert.Contains(@"\fs20 Fall 1001\par}", rtf);
        Assert.True(Assert.Single(w.Rows<MailJournal>()).Sent);
    }

    [Fact]
    public async Task Protocol_writes_a_row_per_recipient_and_an_error_mail()
    {
        using var w = new Worker();
        var incidence = w.Incidence(1001);
        w.Uow.CommitChanges();
        await w.Service.ProtokolliereMailversand(incidence, w.Account, w.Settings, ["a@example.com", "b@example.com"], new Exception("SMTP kaputt"));

        Assert.Equal([("a@example.com", 0), ("b@example.com", 0)], w.Rows<CrmMailjournal>().Select(j => (j.EmailAdresse, j.Erfolgreich)).Order());
        var mail = Assert.Single(w.Received);
        Assert.Equal(("fehler@example.com", "Fehler beim Versand an a@example.com, b@example.com für Fall 1001 - Drucker defekt"), (mail.To.Mailboxes.Single().Address, mail.Subject));
        Assert.Contains("SMTP kaputt", mail.HtmlBody);
    }

    [Fact]
    public void Anlagen_placeholder_in_plain_text_and_html()
    {
        var files = new Dictionary<string, byte[]> { ["Rechnung.pdf"] = new byte[2048] };
        var nl = Environment.NewLine;
        Assert.Equal($"Hallo\nAnlagen:{nl}    • Rechnung.pdf (PDF, 2 KB){nl}\nGruß", MailTemplateAttachments.ReplaceAnlagenPlaceholderAuto("Hallo\n##Anlagen##\nGruß", files));
        Assert.Equal("Hallo\n\nGruß", MailTemplateAttachments.ReplaceAnlagenPlaceholderAuto("Hallo\n##Anlagen##\nGruß", new Dictionary<string, byte[]>()));
        Assert.Equal("<p style=\"color:red\">Anlagen:</p><ul style=\"color:red\"><li style=\"color:red\">Rechnung.pdf (PDF, 2 KB)</li></ul><p>Gruß</p>",
            MailTemplateAttachments.ReplaceAnlagenPlaceholderAuto("<p style=\"color:red\">##Anlagen##</p><p>Gruß</p>", files));
        Assert.Equal("<p>Gruß</p>", MailTemplateAttachments.ReplaceAnlagenPlaceholderAuto("<p>##Anlagen##</p><p>Gruß</p>", new Dictionary<string, byte[]>()));
    }
}
