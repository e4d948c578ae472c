using eMail.BusinessObjects;
using MesoWorker.Module.BusinessObjects;
using MesoXPO.Models;
using MesoXPO.Models.Enums;
using MimeKit;
using Xunit;

public class MailWorkerRuleTests
{
    [Fact]
    public async Task Recipients_and_salutations()
    {
        using var w = new Worker();
        w.Contact(1, "anna@example.com").Briefanrede = "Liebe Anna,";
        _ = new Adresse(w.Uow) { Mesocomp = "500", Kontonummer = "D100", NatPerson = 1, Anrede = "Herr", Nachname = "Kunde", EMailAdresse = "kunde@example.com" };
        _ = new FaktStamm(w.Uow) { Mesocomp = "500", Kontonummer = "D100", RechnungsversandEMailAdresse = "rechnung@example.com" };
        _ = new Vertreterstamm(w.Uow) { Mesocomp = "500", Nummer = 3, Vertretername = "Vera Vertreter", EMail = "keine-adresse" };
        var incidence = w.Incidence(1001, 1);
        incidence.Vertreter = 3;
        w.Uow.CommitChanges();
        w.Uow.ExecuteScalar("ALTER TABLE Kunde ADD COLUMN Zusatz TEXT");
        w.Uow.ExecuteScalar("UPDATE Kunde SET Zusatz = 'zusatz@example.com;falsch'");
        var s = w.Settings;
        (s.SendToCustomer, s.SendToInvoiceEMailAddress, s.SendToCustomerAdditionalRecipient, s.AdditionalRecipientsFieldCustomer, s.SendToSalesRep) = (true, true, true, "Zusatz", true);
        (s.StaticRecipients, s.StaticRecipientsBcc) = ("static@example.com,kaputt", "bcc@example.com");

        var (mails, missing) = await w.Create(incidence);
        Assert.False(missing);
        var byRecipient = mails.ToDictionary(m => m.Key.To.Single());
        Assert.Equal(["anna@example.com", "keine-adresse", "kunde@example.com", "rechnung@example.com", "static@example.com", "zusatz@example.com"], byRecipient.Keys.Order());
        Assert.Contains("Liebe Anna,", byRecipient["anna@example.com"].Key.Body);
        Assert.All(["kunde@example.com", "rechnung@example.com", "zusatz@example.com"], r => Assert.Contains("Sehr geehrter Herr Kunde,", byRecipient[r].Key.Body));
        Assert.Contains("Vera Vertreter", byRecipient["keine-adresse"].Key.Body);
        Assert.Contains("Invalid eMail-Address keine-adresse", byRecipient["keine-adresse"].Value.Message);
        Assert.Contains("Sehr geehrte Damen und Herren,", byRecipient["static@example.com"].Key.Body);
        Assert.All(mails.Keys, m => Assert.Equal(["bcc@example.com"], m.Bcc));
        Assert.Equal(5, w.Smtp.ReceivedEmailCount);

        // customer address only as fallback for the contact
        (s.SendFallBackContactCustomer, s.SendToInvoiceEMailAddress, s.SendToCustomerAdditionalRecipient, s.SendToSalesRep, s.StaticRecipients) = (true, false, false, false, null);
        Assert.Equal(["anna@example.com"], (await w.Create(incidence)).MailsWithErrors.Keys.Select(m => m.To.Single()));

        // default contact when no customer recipient is found
        (s.SendToCustomer, s.SendFallBackCustomerDefaultContact) = (false, true);
        var inactive = w.Contact(3, "alt@example.com");
        (inactive.Sortierung, inactive.InaktivSeit) = (-2, new DateTime(2020, 1, 1));
        w.Contact(2, "bernd@example.com", 0, "Huber").Sortierung = -1;
        var (mail, _) = Assert.Single((await w.Create(w.Incidence(1002))).MailsWithErrors);
        Assert.Equal(("bernd@example.com", 2), (mail.To.Single(), mail.ContactId));
        Assert.Contains("Sehr geehrter Herr Huber,", mail.Body);
    }

    [Fact]
    public async Task Workflow_property_filters()
    {
        using var w = new Worker();
        _ = new WorkflowProperty(w.Uow) { WorkflowSetting = w.Setting, PropertyType = MesoPropertyTypeEnum.Text, PropertyNumber = 10 };
        _ = new WorkflowProperty(w.Uow) { WorkflowSetting = w.Setting, PropertyType = MesoPropertyTypeEnum.CheckBox, PropertyNumber = 20, CheckBoxPropertyValue = true };
        _ = new WorkflowProperty(w.Uow) { WorkflowSetting = w.Setting, PropertyType = MesoPropertyTypeEnum.CheckBox, PropertyNumber = 30, CheckBoxPropertyValue = false };
        w.Contact(1, "anna@example.com");
        void Incidence(int id, params (int Eigenschaft, int Key)[] properties)
        {
            w.Incidence(id, 1);
            foreach (var (eigenschaft, key) in properties)
                _ = new Eigenschaftswert(w.Uow) { Mesocomp = "500", Objektkey = $"i{id}", Eigenschaft = eigenschaft, Key = key };
        }
        Incidence(1001, (10, 0), (20, 1));
        Incidence(1002, (20, 1));
        Incidence(1003, (10, 0), (20, 0));
        Incidence(1004, (10, 0), (20, 1), (30, 1));
        await w.Run();
        Assert.Equal([1001], w.Rows<MailJournal>().Select(j => j.IncidenceId));
    }

    [Fact]
    public async Task Smtp_account_choice_and_missing_account()
    {
        using var w = new Worker();
        w.Contact(1, "anna@example.com");
        SmtpAccount Account(string name) => new(w.Uow) { Name = name, Host = "127.0.0.1", Port = w.Port };
        (w.Link.UseSmtpAcount, w.Setting.UseSmtpAcount, w.Company.UseSmtpAcount) = (Account("Workflow"), Account("Setting"), Account("Company"));
        Action[] unset = [() => w.Link.UseSmtpAcount = null, () => w.Setting.UseSmtpAcount = null, () => w.Company.UseSmtpAcount = null, () => w.Account.DefaultAccount = false];
        string[] expected = ["Workflow", "Setting", "Company", "Standard"];
        for (int i = 0; i < expected.Length; i++)
        {
            w.Incidence(1001 + i, 1);
            await w.Run();
            Assert.Equal(expected[i], w.Rows<MailJournal>().Single(j => j.IncidenceId == 1001 + i).SentWithAccount?.Name);
            unset[i]();
        }
        w.Incidence(1005, 1);
        await w.Run();
        Assert.Equal(4, w.Smtp.ReceivedEmailCount);
        Assert.DoesNotContain(w.Rows<MailJournal>(), j => j.IncidenceId == 1005);
    }

    [Fact]
    public async Task Fetch_date_and_criteria_filter()
    {
        using var w = new Worker();
        w.Contact(1, "anna@example.com");
        w.Incidence(1001, 1, DateTime.Now.AddDays(-10), "alt");
        w.Incidence(1002, 1, DateTime.Now.AddHours(-1), "neu und wichtig");
        w.Incidence(1003, 1, DateTime.Now.AddHours(-2), "neu");
        (w.Settings.FetchWorkflowsSinceActive, w.Settings.FetchWorkflowsSince) = (true, TimeSpan.FromDays(1));
        w.Setting.Filter = new WorkflowFilter(w.Uow) { ObjectType = typeof(CrmIncidencesUndSchritte), Criterion = "[Kurzbeschreibung] Like '%wichtig%' And [Datum] > #2020-01-01#" };
        await w.Run();
        Assert.Equal([1002], w.Rows<MailJournal>().Select(j => j.IncidenceId));

        w.Setting.Filter = null;
        (w.Settings.FetchWorkflowsSinceActive, w.Settings.FetchWorkflowsAfterActive, w.Settings.FetchWorkflowsAfter) = (false, true, DateTime.Now.AddDays(-5));
        await w.Run();
        Assert.Equal([1002, 1003], w.Rows<MailJournal>().Select(j => j.IncidenceId).Order());
    }

    [Fact]
    public async Task Attachment_rules()
    {
        using var w = new Worker();
        w.Contact(1, "anna@example.com");
        foreach (var (id, name, file, form, voucher) in new[] { (1, "Foto", "a1.bin", 5, 0), (2, "Lieferschein.pdf", "a2.pdf", 6, 0), (3, "Rechnung.pdf", "r.pdf", 8, 77), (4, "Fehlt.pdf", "fehlt.pdf", 5, 0) })
        {
            _ = new Archivdokument(w.Uow) { Id = id, Mesocomp = "500", Dateiname = name, Dateipfad = file, Dokumentenid = voucher };
            _ = new ArchivBeschlagwortung(w.Uow) { DokumentId = id, Formulartyp = form };
            if (id != 4) File.WriteAllBytes(Path.Combine(w.Dir, file), [(byte)id]);
        }
        foreach (var (step, archiveId, name) in new[] { (0, "1", "Foto"), (1, "2", "Lieferschein.pdf"), (0, "4", "Fehlt.pdf") })
            _ = new CrmUpload(w.Uow) { Mesocomp = "500", IncidenceId = 1001, Stepnummer = step, SpeicherortInfo = archiveId, Dateiname = name };
        _ = new Beleg(w.Uow) { Mesocomp = "500", IncidenceId = 1001, Datum = DateTime.Now, Dokumentenid = 77 };
        var incidence = w.Incidence(1001, 1);
        var s = w.Settings;
        async Task<string[]?> Attachments() => (await w.Create(incidence)).MailsWithErrors.Keys.SingleOrDefault()?.Attachments.Keys.Order().ToArray();

        (s.IncludeAttachements, s.AttachementsFromStep) = (true, WorkflowStepSelectionEnum.Initial);
        Assert.Equal(["Foto.pdf"], await Attachments());
        (s.AttachementsFromStep, s.FilterArchiveFormIds) = (WorkflowStepSelectionEnum.All, "6");
        Assert.Equal(["Lieferschein.pdf"], await Attachments());
        (s.FilterArchiveFormIds, s.SkipIfArchiveFormAttatchmentIsMissing) = ("9", true);
        Assert.Null(await Attachments());
        (s.IncludeAttachements, s.SkipIfArchiveFormAttatchmentIsMissing, s.IncludeVoucherAttachements, s.FilterVoucherAttachementsArchiveFormIds) = (false, false, true, "8");
        Assert.Equal(["Rechnung.pdf"], await Attachments());
        (s.FilterVoucherAttachementsArchiveFormIds, s.SkipIfVoucherArchiveFormAttatchmentIsMissing) = ("9", true);
        Assert.Null(await Attachments());
        (s.SkipIfVoucherArchiveFormAttatchmentIsMissing, s.OnlyWithAttachments) = (false, true);
        Assert.Null(await Attachments());
        s.OnlyWithAttachments = false;
        Assert.Empty((await Attachments())!);
    }

    [Fact]
    public async Task Variables_with_formats_and_embedded_images()
    {
        using var w = new Worker();
        w.Contact(1, "anna@example.com");
        w.Settings.OverrideTextBlocknumber = 2;
        _ = new Textbausteine(w.Uow)
        {
            Mesocomp = "500", Textbausteinnummer = 2, Kurzbeschreibung = "Fall {{Id:00000}} vom {UserColumn:33:dd.MM.yy}",
            Textbaustein = @"{\rtf1\ansi \{UserColumn:33:yyyy-MM-dd\} \{UserColumn:34:0.00\} \{Property:10\} \{\{Datum:dd.MM.yyyy\}\} \{\{Kunde.Kontonummer\}\} \{Image:logo.png|alt=Logo|width=120\}\par}"
        };
        _ = new BenutzerdefinierteSpalte(w.Uow) { Mesocomp = "500", Objektkey = "i1001", Spalte = 33, Datum = new DateTime(2026, 3, 4) };
        _ = new BenutzerdefinierteSpalte(w.Uow) { Mesocomp = "500", Objektkey = "i1001", Spalte = 34, Zahl = 12.5m };
        _ = new Eigenschaftswert(w.Uow) { Mesocomp = "500", Objektkey = "i1001", Eigenschaft = 10, Wert = "Premium" };
        _ = new Grafiken(w.Uow) { Dateiname = "logo.png", Mesobin = [1, 2, 3] };

        var (mail, _) = Assert.Single((await w.Create(w.Incidence(1001, 1))).MailsWithErrors);
        Assert.Equal("Fall 01001 vom 04.03.26", mail.Subject);
        Assert.Contains("2026-03-04 12,50 Premium 01.01.2026 D100 <img src=\"logo.png\" alt=\"Logo\" width=\"120\" />", mail.Body);
        var received = Assert.Single(w.Received);
        var image = Assert.Single(received.BodyParts.OfType<MimePart>(), p => p.ContentId != null);
        Assert.Contains($"src=\"cid:{image.ContentId}\"", received.HtmlBody);
    }
}
