/*
 * xUnit tests of the mail worker's rules. Each test builds a fresh Worker, seeds WinLine rows
 * through its unit of work and changes the mail settings. It then either calls Create for one
 * incidence and inspects the mails with their errors, or calls Run and reads the MailJournal rows
 * and the SMTP counter. Settings are changed in place between assertions, so each later step
 * inherits the earlier values unless they are set again.
 */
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
        // The contact's Briefanrede is expected verbatim as the salutation of her mail (checked at
        // 725).
        w.Contact(1, "anna@example.com").Briefanrede = "Liebe Anna,";
        // NatPerson = 1 with Anrede "Frau" and Nachname "Kunde" is expected to become "Sehr
        // geehrte Frau Kunde," for the customer, invoice and additional addresses alike.
        _ = new Adresse(w.Uow) { Mesocomp = "500", Kontonummer = "D100", NatPerson = 1, Anrede = "Frau", Nachname = "Kunde", EMailAdresse = "kunde@example.com" };
        _ = new FaktStamm(w.Uow) { Mesocomp = "500", Kontonummer = "D100", RechnungsversandEMailAdresse = "rechnung@example.com" };
        // The rep's EMail is not an address, yet a mail to it is still expected, carrying the
        // error checked at 728.
        _ = new Vertreterstamm(w.Uow) { Mesocomp = "500", Nummer = 3, Vertretername = "Vera Vertreter", EMail = "keine-adresse" };
        var incidence = w.Incidence(1001, 1);
        incidence.Vertreter = 3;
        // The commit has to come first so that the UPDATE below finds the Kunde row.
        w.Uow.CommitChanges();
        // AdditionalRecipientsFieldCustomer names this column, so it is added by raw SQL.
        w.Uow.ExecuteScalar("ALTER TABLE Kunde ADD COLUMN Zusatz TEXT");
        w.Uow.ExecuteScalar("UPDATE Kunde SET Zusatz = 'zusatz@example.com;falsch'");
        var s = w.Settings;
        (s.SendToCustomer, s.SendToInvoiceEMailAddress, s.SendToCustomerAdditionalRecipient, s.AdditionalRecipientsFieldCustomer, s.SendToSalesRep) = (true, true, true, "Zusatz", true);
        (s.StaticRecipients, s.StaticRecipientsBcc) = ("static@example.com,kaputt", "bcc@example.com");

        var (mails, missing) = await w.Create(incidence);
        Assert.False(missing);
        var byRecipient = mails.ToDictionary(m => m.Key.To.Single());
        // Six recipients with exactly one To address each: contact, customer, invoice, additional,
        // rep and static.
        Assert.Equal(["anna@example.com", "keine-adresse", "kunde@example.com", "rechnung@example.com", "static@example.com", "zusatz@example.com"], byRecipient.Keys.Order());
        Assert.Contains("Liebe Anna,", byRecipient["anna@example.com"].Key.Body);
        Assert.All(["kunde@example.com", "rechnung@example.com", "zusatz@example.com"], r => Assert.Contains("Sehr geehrte Frau Kunde,", byRecipient[r].Key.Body));
        Assert.Contains("Vera Vertreter", byRecipient["keine-adresse"].Key.Body);
        Assert.Contains("Invalid eMail-Address keine-adresse", byRecipient["keine-adresse"].Value.Message);
        Assert.Contains("Sehr geehrte Damen und Herren,", byRecipient["static@example.com"].Key.Body);
        // The single BCC address is expected on every mail, whatever its recipient.
        Assert.All(mails.Keys, m => Assert.Equal(["bcc@example.com"], m.Bcc));
        // There are six mails but only five SMTP receipts, because the mail to "keine-adresse"
        // does not go out.
        Assert.Equal(5, w.Smtp.ReceivedEmailCount);

        // customer address only as fallback for the contact
        (s.SendFallBackContactCustomer, s.SendToInvoiceEMailAddress, s.SendToCustomerAdditionalRecipient, s.SendToSalesRep, s.StaticRecipients) = (true, false, false, false, null);
        // SendToCustomer is still true from above, yet only the contact's address is expected
        // here.
        Assert.Equal(["anna@example.com"], (await w.Create(incidence)).MailsWithErrors.Keys.Select(m => m.To.Single()));

        // default contact when no customer recipient is found
        (s.SendToCustomer, s.SendFallBackCustomerDefaultContact) = (false, true);
        // Contact 3 has the lowest Sortierung (-2) but carries InaktivSeit, so it must not be
        // picked.
        var inactive = w.Contact(3, "alt@example.com");
        (inactive.Sortierung, inactive.InaktivSeit) = (-2, new DateTime(2020, 1, 1));
        w.Contact(2, "bernd@example.com", 0, "Huber").Sortierung = -1;
        // This incidence is created without a contact argument. The expected default contact is 2
        // (Sortierung -1), and ContactId records it.
        var (mail, _) = Assert.Single((await w.Create(w.Incidence(1002))).MailsWithErrors);
        Assert.Equal(("bernd@example.com", 2), (mail.To.Single(), mail.ContactId));
        Assert.Contains("Sehr geehrter Herr Huber,", mail.Body);

        // the default salutation for a contact without a first name
        s.DefaultSalutation = "Guten Tag,";
        // Without a Vorname, DefaultSalutation replaces the generated salutation.
        w.Contact(4, "ohne.vorname@example.com").Vorname = null;
        (mail, _) = Assert.Single((await w.Create(w.Incidence(1003, 4))).MailsWithErrors);
        Assert.Contains("Guten Tag,", mail.Body);
    }

    [Fact]
    public async Task Workflow_property_filters()
    {
        using var w = new Worker();
        // The text property 10 has no value to match, so an incidence only needs a value row for
        // it.
        _ = new WorkflowProperty(w.Uow) { WorkflowSetting = w.Setting, PropertyType = MesoPropertyTypeEnum.Text, PropertyNumber = 10 };
        // The checkbox properties are compared through Key: 20 must have Key = 1, and 30 must not
        // have Key = 1.
        _ = new WorkflowProperty(w.Uow) { WorkflowSetting = w.Setting, PropertyType = MesoPropertyTypeEnum.CheckBox, PropertyNumber = 20, CheckBoxPropertyValue = true };
        _ = new WorkflowProperty(w.Uow) { WorkflowSetting = w.Setting, PropertyType = MesoPropertyTypeEnum.CheckBox, PropertyNumber = 30, CheckBoxPropertyValue = false };
        w.Contact(1, "anna@example.com");
        void Incidence(int id, params (int Eigenschaft, int Key)[] properties)
        {
            var incidence = w.Incidence(id, 1);
            foreach (var (eigenschaft, key) in properties)
                _ = new Eigenschaftswert(w.Uow) { Mesocomp = "500", Objektkey = incidence.Mesokey, Eigenschaft = eigenschaft, Key = key };
        }
        // Only 1001 passes. 1002 lacks property 10, 1003 has 20 with Key 0, and 1004 has 30 set
        // although its required value is false.
        Incidence(1001, (10, 0), (20, 1));
        Incidence(1002, (20, 1));
        Incidence(1003, (10, 0), (20, 0));
        Incidence(1004, (10, 0), (20, 1), (30, 1));
        await w.Run();
        Assert.Equal([1001], w.Rows<MailJournal>().Select(j => j.IncidenceId));
    }

    [Fact]
    public async Task Fetch_date_since_wins_over_after()
    {
        using var w = new Worker();
        (w.Settings.FetchWorkflowsSinceActive, w.Settings.FetchWorkflowsSince) = (true, TimeSpan.FromDays(1));
        (w.Settings.FetchWorkflowsAfterActive, w.Settings.FetchWorkflowsAfter) = (true, DateTime.Now.AddDays(-5));
        // A fresh settings object with only the "after" date, used for workflow 8.
        var afterOnly = w.NewMailSettings();
        (afterOnly.FetchWorkflowsAfterActive, afterOnly.FetchWorkflowsAfter) = (true, DateTime.Now.AddDays(-5));
        w.Workflow(8, w.NewSetting(w.Company, afterOnly, 2));
        w.Contact(1, "anna@example.com");
        foreach (var workflow in new[] { 7, 8 })
        {
            // The same ids are created for both workflows, aged 10 days, 3 days and 1 hour.
            w.Incidence(1001, 1, DateTime.Now.AddDays(-10), workflow: workflow);
            w.Incidence(1002, 1, DateTime.Now.AddDays(-3), workflow: workflow);
            w.Incidence(1003, 1, DateTime.Now.AddHours(-1), workflow: workflow);
        }
        await w.Run();
        // Workflow 7 has both windows active and keeps only the 1-hour-old 1003, so the 1-day
        // "since" window wins over the 5-day "after" date. Workflow 8 has only "after", so it
        // keeps 1002 and 1003 and drops the 10-day-old 1001.
        Assert.Equal([(7, 1003), (8, 1002), (8, 1003)], w.Rows<MailJournal>().Select(j => (j.WorkflowNumber, j.IncidenceId)).Order());
    }

    [Fact]
    public async Task Criteria_filters_narrow_incidences_and_steps()
    {
        using var w = new Worker();
        // The default workflow's filter requires both the text match and a date after 2020-01-01.
        w.Setting.Filter = new WorkflowFilter(w.Uow) { ObjectType = typeof(CrmIncidencesUndSchritte), Criterion = "[Kurzbeschreibung] Like '%wichtig%' && [Datum] > #2020-01-01#" };
        w.Workflow(10, w.NewSetting(w.Company, w.Settings, 4)).LinkSettings.Filter =
            new WorkflowFilter(w.Uow) { ObjectType = typeof(CrmIncidencesUndSchritte), Criterion = "[Kurzbeschreibung] = 'Z'" };
        w.Workflow(8, w.NewSetting(w.Company, w.Settings, 2)).LinkSettings.Filter =
            new WorkflowFilter(w.Uow) { ObjectType = typeof(CrmIncidencesUndSchritte), Criterion = "Contains([Kurzbeschreibung], 'defekt')" };
        w.Workflow(9, w.NewSetting(w.Company, w.Settings, 3)).LinkSettings.Filter =
            new WorkflowFilter(w.Uow) { ObjectType = typeof(CrmIncidencesUndSchritte), Criterion = "[Kurzbeschreibung] = 'A' || [Kurzbeschreibung] = 'B'" };
        w.Contact(1, "anna@example.com");
        w.Incidence(1001, 1, text: "wichtig");
        // Matches the text, but the 2019 date fails the date part, so no mail is expected.
        w.Incidence(1002, 1, new DateTime(2019, 1, 1), "wichtig");
        w.Incidence(1003, 1, text: "normal");
        // Action rows (id 0) go through the same filter, and the journal keys them by step number
        // (expected (0, 5)).
        w.Incidence(0, 1, step: 5, text: "Aktion wichtig");
        w.Incidence(0, 1, step: 6, text: "Aktion");
        // Keeps the fixture's default text and is expected to match Contains 'defekt', while
        // "Rechnung" at 813 is not.
        w.Incidence(2001, 1, workflow: 8);
        w.Incidence(2002, 1, text: "Rechnung", workflow: 8);
        w.Incidence(3001, 1, text: "A", workflow: 9);
        w.Incidence(3002, 1, text: "B", workflow: 9);
        w.Incidence(3003, 1, text: "C", workflow: 9);
        // The filter of workflow 10 requires text 'Z', so 4001 gets no mail.
        w.Incidence(4001, 1, workflow: 10);
        await w.Run();
        // A second run must not resend. The journal still has five rows and SMTP five receipts.
        await w.Run();

        Assert.Equal([(0, 5), (1001, 1), (2001, 1), (3001, 1), (3002, 1)], w.Rows<MailJournal>().Select(j => (j.IncidenceId, j.StepNumber)).Order());
        Assert.Equal(5, w.Smtp.ReceivedEmailCount);
    }

    [Fact]
    public async Task Attachment_rules()
    {
        using var w = new Worker();
        w.Contact(1, "anna@example.com");
        // Each tuple gives the archive id, display name, file, form type and voucher Dokumentenid;
        // only document 3 belongs to voucher 77.
        foreach (var (id, name, file, form, voucher) in new[] { (1, "Foto", "a1.bin", 5, 0), (2, "Lieferschein.pdf", "a2.pdf", 6, 0), (3, "Rechnung.pdf", "r.pdf", 8, 77),
                     (4, "Fehlt.pdf", "fehlt.pdf", 5, 0), (5, "Bericht.docx", "b.docx", 7, 0) })
        {
            _ = new Archivdokument(w.Uow) { Id = id, Mesocomp = "500", Dateiname = name, Dateipfad = file, Dokumentenid = voucher };
            _ = new ArchivBeschlagwortung(w.Uow) { Id = id, DokumentId = id, Formulartyp = form };
            // No file is written for document 4, so its attachment cannot be read.
            if (id != 4) File.WriteAllBytes(Path.Combine(w.Dir, file), [(byte)id]);
        }
        // Uploads per step: step 0 has Foto and Fehlt.pdf, step 1 Lieferschein, step 2 Bericht (no
        // extension), step 3 Lieferschein again.
        foreach (var (step, archiveId, name) in new[] { (0, "1", "Foto"), (1, "2", "Lieferschein.pdf"), (0, "4", "Fehlt.pdf"), (2, "5", "Bericht"), (3, "2", "Lieferschein.pdf") })
            _ = new CrmUpload(w.Uow) { Mesocomp = "500", IncidenceId = 1001, Stepnummer = step, SpeicherortInfo = archiveId, Dateiname = name };
        _ = new Beleg(w.Uow) { Mesocomp = "500", IncidenceId = 1001, Datum = DateTime.Now, Dokumentenid = 77 };
        // The incidence is at step 2, which decides the AfterClosed and AfterReopen selections
        // below.
        var incidence = w.Incidence(1001, 1, step: 2);
        var s = w.Settings;
        // SingleOrDefault gives null when no mail is produced, which is how the skip rules are
        // checked.
        async Task<string[]?> Attachments() => (await w.Create(incidence)).MailsWithErrors.Keys.SingleOrDefault()?.Attachments.Keys.Order().ToArray();

        (s.IncludeAttachements, s.AttachementsFromStep) = (true, WorkflowStepSelectionEnum.Initial);
        // Initial takes the step-0 uploads. The unreadable Fehlt.pdf is left out without blocking
        // the mail, and "Foto" is expected as "Foto.pdf".
        Assert.Equal(["Foto.pdf"], await Attachments());
        s.AttachementsFromStep = WorkflowStepSelectionEnum.AfterClosed;
        Assert.Equal(["Bericht.pdf"], await Attachments());
        s.AttachementsFromStep = WorkflowStepSelectionEnum.AfterReopen;
        Assert.Equal(["Lieferschein.pdf"], await Attachments());
        (s.AttachementsFromStep, s.FilterArchiveFormIds) = (WorkflowStepSelectionEnum.All, "6,7");
        // Form types 6 and 7 keep Lieferschein and Bericht and drop Foto (form 5).
        Assert.Equal(["Bericht.pdf", "Lieferschein.pdf"], await Attachments());
        (s.FilterArchiveFormIds, s.SkipIfArchiveFormAttatchmentIsMissing) = ("9", true);
        // No upload has form 9, and with the skip flag set no mail is produced at all.
        Assert.Null(await Attachments());
        (s.IncludeAttachements, s.SkipIfArchiveFormAttatchmentIsMissing, s.IncludeVoucherAttachements, s.FilterVoucherAttachementsArchiveFormIds) = (false, false, true, "8");
        // Upload attachments are off. The voucher rule takes document 3 through the Beleg's
        // Dokumentenid 77 and its form 8.
        Assert.Equal(["Rechnung.pdf"], await Attachments());
        (s.FilterVoucherAttachementsArchiveFormIds, s.SkipIfVoucherArchiveFormAttatchmentIsMissing) = ("9", true);
        Assert.Null(await Attachments());
        (s.SkipIfVoucherArchiveFormAttatchmentIsMissing, s.OnlyWithAttachments) = (false, true);
        // OnlyWithAttachments also suppresses the mail when nothing matches form 9.
        Assert.Null(await Attachments());
        s.OnlyWithAttachments = false;
        // Without that flag the mail is created with an empty attachment list.
        Assert.Empty((await Attachments())!);
    }

    [Fact]
    public async Task Variables_with_formats_and_embedded_images()
    {
        using var w = new Worker();
        w.Contact(1, "anna@example.com");
        // Selects Textbaustein 2 instead of the workflow's text block.
        w.Settings.OverrideTextBlocknumber = 2;
        // In the RTF body the placeholder braces are escaped as \{ \}, because plain braces are
        // RTF group delimiters.
        _ = new Textbausteine(w.Uow)
        {
            Mesocomp = "500", Textbausteinnummer = 2, Kurzbeschreibung = "Fall {{Id:00000}} vom {UserColumn:33:dd.MM.yy}",
            Textbaustein = @"{\rtf1\ansi \{UserColumn:33:yyyy-MM-dd\} \{UserColumn:34:0.00\} \{Property:10\} \{\{Datum:dd.MM.yyyy\}\} \{\{Kunde.Kontonummer\}\} \{Image:logo.png|alt=Logo|width=120\}\par}"
        };
        var incidence = w.Incidence(1001, 1);
        // Column 33 holds a date and column 34 a number; each placeholder applies its own format
        // to its value type.
        _ = new BenutzerdefinierteSpalte(w.Uow) { Mesocomp = "500", Objektkey = incidence.Mesokey, Spalte = 33, Datum = new DateTime(2026, 3, 4) };
        _ = new BenutzerdefinierteSpalte(w.Uow) { Mesocomp = "500", Objektkey = incidence.Mesokey, Spalte = 34, Zahl = 12.5m };
        _ = new Eigenschaftswert(w.Uow) { Mesocomp = "500", Objektkey = incidence.Mesokey, Eigenschaft = 10, Wert = "Premium" };
        _ = new Grafiken(w.Uow) { Dateiname = "logo.png", Mesobin = [1, 2, 3] };

        var (mail, _) = Assert.Single((await w.Create(incidence)).MailsWithErrors);
        // Id 1001 with format 00000 gives 01001, and 2026-03-04 with dd.MM.yy gives 04.03.26.
        Assert.Equal("Fall 01001 vom 04.03.26", mail.Subject);
        // 12.5 with 0.00 is expected as "12,50" (decimal comma). The fixture's default Datum is
        // expected as 01.01.2026, and Kunde.Kontonummer follows the navigation to D100.
        Assert.Contains("2026-03-04 12,50 Premium 01.01.2026 D100 <img src=\"logo.png\" alt=\"Logo\" width=\"120\" />", mail.Body);
        var received = Assert.Single(w.Received);
        // In the sent message the Grafiken bytes become an inline MIME part with a Content-ID, and
        // the HTML src points to cid: instead of the file name.
        var image = Assert.Single(received.BodyParts.OfType<MimePart>(), p => p.ContentId != null);
        Assert.Contains($"src=\"cid:{image.ContentId}\"", received.HtmlBody);
    }
}
