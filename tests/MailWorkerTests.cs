/*
 * Exercises the mail worker end to end. Each mail test builds a Worker, seeds contacts,
 * incidences, text blocks and settings in its unit of work, and runs MailWorkerJob once or more.
 * It then checks what reached the local SMTP server and which MailJournal, CrmMailjournal or
 * Postausgangsbuch rows were written. The first test instead builds hosts from command-line
 * arguments to see which Quartz triggers the job gets, and the last one calls the attachment
 * placeholder helper directly. Between them the tests cover salutations, per-company text, the
 * precedence of SMTP accounts and templates, delivery into the Postausgangsbuch, and error
 * reporting.
 */
using System.Text;
using DevExpress.Persistent.BaseImpl;
using eMail.BusinessObjects;
using MesoWorker.Module.BusinessObjects;
using MesoXPO.Models;
using MesoXPO.Models.SystemData;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Quartz;
using TalleLix.Extensions;
using TalleLix.Jobs;
using Xunit;

public class MailWorkerTests
{
    [Fact]
    public async Task Quartz_registers_the_job_from_the_arguments()
    {
        // Builds a host whose arguments always give the job a cron schedule, reads the job's
        // triggers, and shuts the scheduler down before asserting. The job detail must exist even
        // when no trigger is registered. Cron triggers are reported by their expression and others
        // by key name, sorted so the order of registration does not matter.
        async Task<string[]> Triggers(params string[] args)
        {
            // not disposed: Quartz keeps the logger factory of the first host for the schedulers after it
            var host = MesoWorker.WorkerService.Program.CreateHostBuilder(["--Quartz:MailWorkerJob:scheduler=0 0 3 * * ?", .. args]).Build();
            var scheduler = await host.Services.GetRequiredService<ISchedulerFactory>().GetScheduler();
            var triggers = await scheduler.GetTriggersOfJob(new JobKey("MailWorkerJob"));
            var job = await scheduler.GetJobDetail(new JobKey("MailWorkerJob"));
            await scheduler.Shutdown();
            Assert.NotNull(job);
            return triggers.Select(t => t is ICronTrigger cron ? cron.CronExpressionString! : t.Key.Name).Order().ToArray();
        }

        // With no further arguments the job gets both the cron trigger and an immediate start
        // trigger named after the job.
        Assert.Equal(["0 0 3 * * ?", "MailWorkerJob-startnow"], await Triggers());
        // startnow=false removes only the immediate trigger.
        Assert.Equal(["0 0 3 * * ?"], await Triggers("--Quartz:MailWorkerJob:startnow=false"));
        // enabled=false leaves the job registered, as Triggers checks, but with no trigger at all.
        Assert.Empty(await Triggers("--Quartz:MailWorkerJob:enabled=false"));
        // An empty schedule already fails in CreateHostBuilder, before Build, with a plain
        // Exception.
        var error = Assert.Throws<Exception>(() => MesoWorker.WorkerService.Program.CreateHostBuilder(["--Quartz:MailWorkerJob:scheduler="]));
        Assert.Contains("No Quartz.NET Cron schedule", error.Message);
        // a job without a section of its own is skipped
        new ServiceCollection().AddQuartz(quartz => quartz.AddJobAndTrigger<MailWorkerJob>(new ConfigurationBuilder().Build()));
    }

    [Fact]
    public async Task Mail_run_sends_journals_and_sends_nothing_twice()
    {
        using var w = new Worker();
        // Contact 1 keeps the default Geschlecht 1 and name Meier, while contact 2 gets 0 and
        // Huber; the assertions below expect these to render as Frau and Herr.
        w.Contact(1, "anna@example.com");
        w.Contact(2, "bernd@example.com", 0, "Huber");
        w.Incidence(1001, 1);
        w.Incidence(1002, 2);
        w.Incidence(1003);
        await w.Run();

        Assert.Equal(["anna@example.com", "bernd@example.com", "fehler@example.com"], w.Received.Select(m => m.To.Mailboxes.Single().Address).Order());
        // The subject comes from text block 1, "Fall {{Id}}", so incidence 1001 gives "Fall 1001".
        // The sender is the settings' StaticSenderAddress, not the account's own address.
        var anna = w.Received.Single(m => m.Subject == "Fall 1001");
        Assert.Equal("service@example.com", anna.From.Mailboxes.Single().Address);
        Assert.Contains("Sehr geehrte Frau Meier,", anna.HtmlBody);
        Assert.Contains("Text zu Drucker defekt.", anna.HtmlBody);
        Assert.Contains("Sehr geehrter Herr Huber,", w.Received.Single(m => m.Subject == "Fall 1002").HtmlBody);
        var journal = w.Rows<MailJournal>().OrderBy(j => j.IncidenceId).Select(j => (j.IncidenceId, j.Recipients, j.Sent, j.MissingRecipients, j.SentWithAccount?.Name));
        Assert.Equal([(1001, "anna@example.com", true, false, "Standard"), (1002, "bernd@example.com", true, false, "Standard"), (1003, "fehler@example.com", false, true, "Standard")], journal);
        // CrmMailjournal gets a row only for the two mails that went to a contact, each with
        // Erfolgreich 1.
        Assert.Equal([(1001, "anna@example.com", 1), (1002, "bernd@example.com", 1)],
            w.Rows<CrmMailjournal>().OrderBy(j => j.IncidenceId).Select(j => (j.IncidenceId, j.EmailAdresse, j.Erfolgreich)));

        // the same incidence id in another workflow is mailed all the same
        w.Workflow(8, w.Setting);
        w.Incidence(1001, 1, workflow: 8);
        await w.Run();
        await w.Run();
        // The count rises from 3 to only 4 over the two runs, and the new journal row carries
        // workflow 8, so incidences already journaled are not mailed again.
        Assert.Equal(4, w.Smtp.ReceivedEmailCount);
        Assert.Equal([7, 7, 7, 8], w.Rows<MailJournal>().Select(j => j.WorkflowNumber).Order());
    }

    [Fact]
    public async Task Each_company_gets_its_own_text_and_recipient()
    {
        using var w = new Worker();
        var company = new Company(w.Uow) { Active = true, CompanyNumber = "600" };
        // Company 600 gets its own workflow setting, reached through workflow 7 of Mandant 600,
        // and it shares the default MailSettings.
        w.Workflow(7, w.NewSetting(company, w.Settings), "600");
        // Text block 1 of company 600 gives the second incidence its subject "Vorgang 1001" and
        // its body.
        _ = new Textbausteine(w.Uow) { Mesocomp = "600", Textbausteinnummer = 1, Kurzbeschreibung = "Vorgang {{Id}}", Textbaustein = @"{\rtf1\ansi Mandant 600\par}" };
        _ = new Kunde(w.Uow) { Mesocomp = "600", Mesoprim = "D100-600", Kontonummer = "D100" };
        w.Contact(1, "anna@example.com");
        // Contact key 1 exists in both companies, and each incidence must pick the contact of its
        // own company.
        w.Contact(1, "anna@600.example.com", company: "600");
        w.Incidence(1001, 1);
        w.Incidence(1001, 1, company: "600");
        await w.Run();

        var mails = w.Received.ToDictionary(m => m.To.Mailboxes.Single().Address);
        Assert.Equal(["anna@600.example.com", "anna@example.com"], mails.Keys.Order());
        Assert.Equal(("Fall 1001", "Vorgang 1001"), (mails["anna@example.com"].Subject, mails["anna@600.example.com"].Subject));
        Assert.Contains("Text zu Drucker defekt.", mails["anna@example.com"].HtmlBody);
        Assert.Contains("Mandant 600", mails["anna@600.example.com"].HtmlBody);
    }

    [Fact]
    public async Task Template_and_smtp_account_from_workflow_setting_company_or_default()
    {
        // Sources are ordered from most to least specific: the workflow link, the workflow
        // setting, then the company (account) or MailSettings (template), and finally the default
        // account, which has no template.
        string[] accounts = ["Workflow", "Setting", "Company", "Standard"], templates = ["Workflow", "Setting", "Einstellungen"];
        SmtpAccount Account(Worker w, string name) => new(w.Uow) { Name = name, Host = "127.0.0.1", Port = w.Port };
        RichTextMailMergeData Template(Worker w, string name) => new(w.Uow)
        {
            Name = name,
            Template = Encoding.Latin1.GetBytes($@"{{\rtf1\ansi ##Empfaenger##\par Vorlage {name}: {{\field{{\*\fldinst MERGEFIELD Kurzbeschreibung}}{{\fldrslt \'abKurzbeschreibung\'bb}}}}\par}}")
        };
        // At a given level every source from that index on is configured, so the most specific
        // remaining one must win. For example, level 1 leaves out the link and expects the
        // "Setting" account and template. Level 3 leaves only the default account, and level 4,
        // with DefaultAccount false, has nothing to send with.
        for (int level = 0; level <= accounts.Length; level++)
        {
            using var w = new Worker();
            if (level <= 0) (w.Link.UseSmtpAcount, w.Link.MailTemplate) = (Account(w, accounts[0]), Template(w, templates[0]));
            if (level <= 1) (w.Setting.UseSmtpAcount, w.Setting.MailTemplate) = (Account(w, accounts[1]), Template(w, templates[1]));
            // The third level splits: the account sits on the company and the template on the
            // MailSettings.
            if (level <= 2) (w.Company.UseSmtpAcount, w.Settings.MailTemplate) = (Account(w, accounts[2]), Template(w, templates[2]));
            w.Account.DefaultAccount = level <= 3;
            w.Contact(1, "anna@example.com");
            w.Incidence(1001, 1);
            await w.Run();

            // Without any account the incidence is neither mailed nor journaled.
            if (level == accounts.Length)
            {
                Assert.Equal(0, w.Smtp.ReceivedEmailCount);
                Assert.Empty(w.Rows<MailJournal>());
                continue;
            }
            var journal = Assert.Single(w.Rows<MailJournal>());
            Assert.Equal(accounts[level], journal.SentWithAccount?.Name);
            Assert.Contains("Sehr geehrte Frau Meier,", journal.Body);
            // With no template the text block is used, hence the "Fall" subject.
            if (level == 3)
            {
                Assert.Equal("Fall 1001", journal.Subject);
                continue;
            }
            // A template takes its subject from the incidence's Kurzbeschreibung and fills the
            // MERGEFIELD in the body, and the field's displayed placeholder result must not
            // remain.
            Assert.Equal("Drucker defekt", journal.Subject);
            Assert.Contains($"Vorlage {templates[level]}: Drucker defekt", journal.Body);
            Assert.DoesNotContain("«", journal.Body);
        }

        // a workflow's or setting's own account and template do not carry over to the next incidence or setting
        using var run = new Worker();
        (run.Link.UseSmtpAcount, run.Link.MailTemplate, run.Setting.UseSmtpAcount) = (Account(run, "Workflow"), Template(run, "Workflow"), Account(run, "Setting"));
        // Workflow 8 links to the same setting but has no account or template of its own on its
        // link, so it gets the setting's account and text block 1.
        run.Workflow(8, run.Setting);
        // Workflow 9 gets a second setting with priority 2 and neither an account nor a template,
        // so it falls back to the Standard account.
        run.Workflow(9, run.NewSetting(run.Company, run.Settings, 2));
        run.Contact(1, "anna@example.com");
        foreach (var workflow in new[] { 7, 8, 9 })
            run.Incidence(1000 + workflow, 1, new DateTime(2026, 1, workflow), workflow: workflow);
        await run.Run();
        Assert.Equal([(1007, "Drucker defekt", "Workflow"), (1008, "Fall 1008", "Setting"), (1009, "Fall 1009", "Standard")],
            run.Rows<MailJournal>().OrderBy(j => j.IncidenceId).Select(j => (j.IncidenceId, j.Subject, j.SentWithAccount?.Name)));
    }

    [Fact]
    public async Task Delivery_into_Postausgangsbuch()
    {
        using var w = new Worker();
        (w.Settings.SaveInPAB, w.Settings.OverrideTextBlocknumber) = (true, 2);
        _ = new Textbausteine(w.Uow) { Mesocomp = "500", Textbausteinnummer = 2, Kurzbeschreibung = "Störung {{Id}}", Textbaustein = @"{\rtf1\ansi ##Empfaenger##\par}" };
        w.Contact(1, "anna@example.com");
        w.Incidence(1001, 1);
        await w.Run();

        Assert.Equal(0, w.Smtp.ReceivedEmailCount);
        var pab = Assert.Single(w.Rows<Postausgangsbuch>());
        // KeyKonto holds the contact key as text, and Firstline equals the rendered salutation.
        Assert.Equal(("anna@example.com", "Störung 1001", "1", 1, 4, "Sehr geehrte Frau Meier,"), (pab.Email, pab.Subject, pab.KeyKonto, pab.Groupkey, pab.Typ, pab.Firstline));
        // Mesobin stores the RTF as Latin-1 bytes. The recipient list comes first and is ended by
        // the separator, and the subject follows in a 10-point paragraph.
        var rtf = Encoding.Latin1.GetString(pab.Mesobin!);
        Assert.Contains(@"anna@example.com; \par}!!!Trennung!!!", rtf);
        Assert.Contains(@"\fs20 Störung 1001\par}", rtf);
        // Filing into the Postausgangsbuch counts as sent in the journal.
        Assert.True(Assert.Single(w.Rows<MailJournal>()).Sent);
    }

    [Fact]
    public async Task Failed_mail_is_journaled_and_reported_to_the_error_recipients()
    {
        using var w = new Worker();
        // Without a static sender the creator's address is needed. User 2, the creator of 1001,
        // has none, so its mail fails with "No Sender Information".
        w.Settings.StaticSenderAddress = null;
        _ = new Benutzer(w.Uow) { Nummer = 2, Name = "Ohne Adresse" };
        w.Contact(1, "anna@example.com");
        w.Incidence(1001, 1).Erstellernummer = 2;
        // a malformed address of the contact, and of the default contact taken for an incidence without one
        w.Settings.SendFallBackCustomerDefaultContact = true;
        // Contact 3, with Sortierung -1, is expected to serve as the default contact for incidence
        // 999, whose contact key is 0.
        w.Contact(3, "carl@@example").Sortierung = -1;
        w.Incidence(999, 0, new DateTime(2025, 1, 1));
        w.Incidence(1000, 3, new DateTime(2025, 1, 2));
        await w.Run();

        var journal = w.Rows<MailJournal>().OrderBy(j => j.IncidenceId).ToList();
        Assert.Equal([(999, "carl@@example", false), (1000, "carl@@example", false), (1001, "anna@example.com", false)], journal.Select(j => (j.IncidenceId, j.Recipients, j.Sent)));
        // Both incidences that reach carl@@example fail on address validation.
        Assert.All(journal.Take(2), j => Assert.Contains("Invalid eMail-Address carl@@example", j.Error));
        Assert.Contains("No Sender Information", journal[2].Error);
        // Every failed incidence still gets a CrmMailjournal row, with Erfolgreich 0.
        Assert.Equal([("anna@example.com", 0), ("carl@@example", 0), ("carl@@example", 0)], w.Rows<CrmMailjournal>().Select(j => (j.EmailAdresse, j.Erfolgreich)).Order());
        var mail = Assert.Single(w.Received, m => m.Subject.Contains("Fall 1001"));
        Assert.Equal(3, w.Smtp.ReceivedEmailCount);
        // The report for 1001 goes to the error recipients and names the intended recipient, the
        // incidence and its Kurzbeschreibung in the subject.
        Assert.Equal(("fehler@example.com", "Fehler beim Versand an anna@example.com für Fall 1001 - Drucker defekt"), (mail.To.Mailboxes.Single().Address, mail.Subject));
        Assert.Contains("No Sender Information", mail.HtmlBody);
    }

    [Fact]
    public void Anlagen_placeholder_in_plain_text_and_html()
    {
        // 2048 bytes are shown as 2 KB, with the upper-case extension as the type.
        var files = new Dictionary<string, byte[]> { ["Rechnung.pdf"] = new byte[2048] };
        var nl = Environment.NewLine;
        // In plain text the placeholder line becomes a heading plus an indented bullet per file.
        // The generated lines end in Environment.NewLine while the surrounding text keeps its own
        // line breaks, and with no files the placeholder is simply removed.
        Assert.Equal($"Hallo\nAnlagen:{nl}    • Rechnung.pdf (PDF, 2 KB){nl}\nGruß", MailTemplateAttachments.ReplaceAnlagenPlaceholderAuto("Hallo\n##Anlagen##\nGruß", files));
        Assert.Equal("Hallo\n\nGruß", MailTemplateAttachments.ReplaceAnlagenPlaceholderAuto("Hallo\n##Anlagen##\nGruß", new Dictionary<string, byte[]>()));
        // In HTML the paragraph holding the placeholder becomes an "Anlagen:" paragraph and a list
        // that take over its style. With no files the whole paragraph goes, and a bare placeholder
        // gets unstyled markup appended in its place.
        Assert.Equal("<p style=\"color:red\">Anlagen:</p><ul style=\"color:red\"><li style=\"color:red\">Rechnung.pdf (PDF, 2 KB)</li></ul><p>Gruß</p>",
            MailTemplateAttachments.ReplaceAnlagenPlaceholderAuto("<p style=\"color:red\">##Anlagen##</p><p>Gruß</p>", files));
        Assert.Equal("<p>Gruß</p>", MailTemplateAttachments.ReplaceAnlagenPlaceholderAuto("<p>##Anlagen##</p><p>Gruß</p>", new Dictionary<string, byte[]>()));
        Assert.Equal("<p>Gruß</p>Anlagen:<ul><li>Rechnung.pdf (PDF, 2 KB)</li></ul>", MailTemplateAttachments.ReplaceAnlagenPlaceholderAuto("<p>Gruß</p>##Anlagen##", files));
    }
}
