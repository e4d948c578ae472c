/*
 * Builds the outgoing e-mails for one incidence and then sends them or files them in an outbox
 * table. The body comes from a rich-text mail-merge template or from an RTF text block, turned
 * into HTML. ReplaceVariables then fills in its placeholders, EmbedImages collects inline
 * pictures, and archive and voucher documents are gathered as attachments. One MailData is created
 * per recipient (contact, customer address, invoice address, fallback contact, additional field
 * recipients, sales rep, static recipients), and each is paired with an error or null. Only the
 * mails paired with null are sent, or saved through SaveInPAB, which stores the message as
 * delimiter-separated RTF blocks built by ConvertMimeMessageToRtf. ProtokolliereMailversand is a
 * separate entry point that journals each address and can report errors by mail.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Xpo;
using DevExpress.XtraRichEdit;
using DevExpress.XtraRichEdit.API.Native;
using DevExpress.XtraRichEdit.Export;
using DevExpress.XtraRichEdit.Export.Html;
using eMail.BusinessObjects;
using MesoWorker.Module.BusinessObjects;
using TalleLix.Models;
using TalleLix.Services;
using MesoXPO;
using MesoXPO.Business.Contracts.Data;
using MesoXPO.Business.System;
using MesoXPO.Models;
using MesoXPO.Models.SystemData;
using Microsoft.Extensions.Logging;
using MimeKit;

namespace TalleLix.Jobs;

/// <summary>
/// Holds no per-call state; everything that varies between incidences flows through method
/// parameters, so one instance can serve many calls.
/// </summary>
public class MailsFromIncidence: IMailsFromIncidence
{
	/// <summary>
	/// Also handed to every WinLineObjectValueResolver created in ReplaceVariables, so resolver
	/// messages appear under this class's category.
	/// </summary>
	ILogger<MailsFromIncidence> _logger;
 	private readonly ArchivBusiness _archiv;
    private readonly IMailService _mail;
    /// <summary>
    /// Shared system unit of work used for three things: resolving placeholder values, looking up
    /// Grafiken rows for inline images, and obtaining the per-company data layer in SaveInPAB.
    /// </summary>
    private readonly SystemUnitOfWork _sysUow;
		// Regex-Pattern als static readonly für bessere Performance

	private static readonly Regex VariableRx =
		new Regex(@"\{\{(?<expr>.+?)(?::(?<fmt>[^}]+))?\}\}", RegexOptions.Compiled | RegexOptions.CultureInvariant);

	/// <summary>
	/// Case-insensitive, and the id must be all digits, so {property:12} matches but {Property:abc}
	/// is left in the text untouched; the optional format runs up to the first closing brace.
	/// </summary>
	private static readonly Regex PropertyRx =
		new Regex(@"\{Property:(?<id>\d+)(?::(?<fmt>[^}]+))?\}",
			RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

	/// <summary>
	/// Same shape as the property token, but the id addresses a user-defined column resolved
	/// against the incidence; a format suffix like :yyyy-MM-dd is applied only to formattable
	/// values.
	/// </summary>
	private static readonly Regex UserColumnRx =
		new Regex(@"\{UserColumn:(?<id>\d+)(?::(?<fmt>[^}]+))?\}",
			RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

	/// <summary>
	/// The optional parts must appear in the fixed order alt, width, height.
	/// {Image:logo.png|width=120} matches with no alt, while {Image:logo.png|height=50|width=120}
	/// does not match at all and stays as literal text. The source may not contain a closing brace
	/// or a pipe.
	/// </summary>
	private static readonly Regex ImageRx =
		new Regex(
			@"\{Image:(?<src>[^}|]+)(?:\|alt=(?<alt>[^}|]*))?(?:\|width=(?<w>\d+))?(?:\|height=(?<h>\d+))?\}",
			RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

	/// <summary>
	/// Only stores the injected services; no I/O happens until CreateMailsFromIncidence is called.
	/// </summary>
	public MailsFromIncidence(ILogger<MailsFromIncidence> logger, ArchivBusiness archivBusiness,
		IMailService mail, SystemUnitOfWork sysUow)
	{
		_logger = logger;
		_archiv = archivBusiness;
		_mail = mail;
		_sysUow = sysUow;
	}
	
	/// <summary>
	/// Returns every mail that was built, keyed by its MailData, with null for success or the
	/// exception explaining why it was not sent, plus a flag that is true only when no
	/// customer-side recipient could be found. Early exits return an empty dictionary and false.
	/// incidence.Ersteller is dereferenced unconditionally, and incidence.Workflow is dereferenced
	/// whenever no template is given.
	/// </summary>
	public async Task<(Dictionary<MailData, Exception> MailsWithErrors,bool MissingRecipients)> CreateMailsFromIncidence(ISmtpAccount smtpAccount,CrmIncidencesUndSchritte incidence,
		MailSettings workflowMailSettings,
		RichTextMailMergeData? mailMergeTemplate = null,string? winlinePath=null)
	{
		// A null value marks a mail that is still eligible for sending; the send loop at the end
		// only picks those entries.
		Dictionary<MailData, Exception> mails = new Dictionary<MailData, Exception>();
		_logger.LogDebug("Processing Incidence {Incidence}-{StepNr}", incidence.Id, incidence.Schrittnummer);
		string mailText = "";
		// The incidence's short description is the first subject candidate; a text block found
		// below may replace it with its own subject.
		var subject = ReplaceVariables(incidence.Kurzbeschreibung ?? "Kein Betreff", incidence,_sysUow);
		_logger.LogDebug("Replacing Vars for Subject {SourceSubject}: {Subject}",incidence.Kurzbeschreibung??"Kein Betreff", subject);
		// A mail-merge template takes precedence, and in that case the workflow text-block
		// settings are not consulted at all.
		if (mailMergeTemplate != null)
		{
			_logger.LogDebug("Using MailMergeTemplate {Template}",mailMergeTemplate.Name);
			using var serverDocument = new RichEditDocumentServer();
			serverDocument.LoadDocument(mailMergeTemplate.Template);
				// 2) MailMerge – eine Seite (ein Datensatz)
			MailMergeOptions mergeOptions = serverDocument.Document.CreateMailMergeOptions();
			// A one-element data source makes the merge produce exactly one record, the current
			// incidence.
			mergeOptions.DataSource = new List<CrmIncidencesUndSchritte> { incidence };
			var ms = new MemoryStream();
			// The handler must be attached before MailMerge runs so that the HTML export uses
			// these options. Images are embedded inline, styles are written as style attributes,
			// and only the body element is exported, so the result can be dropped straight into a
			// mail body.
			serverDocument.BeforeExport += (s, e) =>
			{
				if (e.DocumentFormat != DocumentFormat.Html) return;
				var opts  = (HtmlDocumentExporterOptions)e.Options;   // NICHT linksseitig an e.Options binden

				opts.UseHtml5 = true;
				opts.KeepExternalImageSize = true;
				opts.EmbedImages = true;
				opts.CssPropertiesExportType = CssPropertiesExportType.Style;
				opts.ExportRootTag = ExportRootTag.Body;
			};
			// The merge leaves the stream positioned at its end, which is why it is rewound before
			// reading.
			serverDocument.MailMerge(mergeOptions, ms, DocumentFormat.Html);
			ms.Seek(0,SeekOrigin.Begin);
			mailText = await new StreamReader(ms).ReadToEndAsync();
			
		}
		else
		{
			// A positive override number wins; otherwise the workflow's external text-block number
			// is used. If neither is positive, mailText stays empty and the method returns at the
			// emptiness check below.
			int nummerTextbaustein = workflowMailSettings.OverrideTextBlocknumber > 0
				? workflowMailSettings.OverrideTextBlocknumber
				: incidence.Workflow.MailtextbausteinExtern;
			if (nummerTextbaustein > 0)
			{
				_logger.LogDebug("Using Textbaustein {Textbaustein}", nummerTextbaustein);
				// Single throws if no text block or more than one text block carries this number,
				// and that exception leaves the method.
				var textBaustein = incidence.Session.Query<Textbausteine>().Single(t => t.Textbausteinnummer == nummerTextbaustein);
				using var documentserver = new RichEditDocumentServer();
				documentserver.RtfText = textBaustein.Textbaustein;
				// The stored RTF is converted to HTML by assigning RtfText and reading HtmlText on
				// the same document server.
				mailText = documentserver.HtmlText;
				_logger.LogDebug("Using Textbaustein Subject: {Subject}", textBaustein.Kurzbeschreibung);
				// The text block's own subject replaces the incidence subject; when it is null,
				// the already-resolved subject is run through replacement again.
				subject = ReplaceVariables(textBaustein.Kurzbeschreibung ?? subject, incidence,_sysUow);
				_logger.LogDebug("Replaced Vars for Textbaustein Subject: {Subject}",  subject);
			}
		}
		// Covers a template that rendered nothing as well as a missing text block; no mails are
		// built and the missing-recipient flag stays false.
		if (string.IsNullOrEmpty(mailText))
		{
			_logger.LogWarning("No Text found for Incidence {Incidence}-{StepNr}", incidence.Id, incidence.Schrittnummer);
			return (mails,false);
		}
		// Placeholders are resolved on the final HTML, so tokens coming from the template, from
		// merged field values or from the text block are all expanded here.
		mailText = ReplaceVariables(mailText, incidence, _sysUow);
		// Runs after variable replacement, so img tags produced from {Image:...} tokens are
		// included in the lookup.
		var embedded = EmbedImages(mailText,_sysUow);
		Dictionary<string, byte[]> attachments = new Dictionary<string, byte[]>();
		// This gate applies only when skipping is enabled and a filter list exists. The list is
		// comma-separated and compared to Formulartyp as a string; for example, "12,15" accepts an
		// archive upload tagged with form type 15.
		if (workflowMailSettings.SkipIfArchiveFormAttatchmentIsMissing&&!string.IsNullOrEmpty(workflowMailSettings.FilterArchiveFormIds))
		{
			if (incidence.Uploads.Count == 0 || !incidence.Uploads.Where(u => u.Archivupload != null)
					.Any(upload =>
						upload.Archivupload.Beschlagwortung.Any(b =>
							workflowMailSettings.FilterArchiveFormIds.Split(',').Contains(b.Formulartyp.ToString()))))
			{
				_logger.LogInformation("Incidence {Id}-{StepNr} has no Attachment with this Form Ids {FormIds}", incidence.Id,incidence.Schrittnummer, workflowMailSettings.FilterArchiveFormIds);
				return (mails,false);
			}
		}
		if (workflowMailSettings.IncludeAttachements)
		{
			if (incidence.Uploads is { Count: > 0 })
			{
				foreach (var upload in incidence.Uploads.Where(u => u.Archivupload != null))
				{
					// Step selection: All takes every upload, Initial takes step 0, AfterClosed
					// takes uploads from the incidence's current step, and AfterReopen takes step
					// 1.
					if (workflowMailSettings.AttachementsFromStep == WorkflowStepSelectionEnum.All ||
					    (workflowMailSettings.AttachementsFromStep==WorkflowStepSelectionEnum.Initial&&upload.Stepnummer==0)||
					    (workflowMailSettings.AttachementsFromStep==WorkflowStepSelectionEnum.AfterClosed&&upload.Stepnummer==incidence.Schrittnummer)||
					    (workflowMailSettings.AttachementsFromStep==WorkflowStepSelectionEnum.AfterReopen&&upload.Stepnummer==1))
					{
						// The same form-type filter used by the gate above is applied per upload,
						// so uploads with no matching tag are not attached.
						if (!string.IsNullOrEmpty(workflowMailSettings.FilterArchiveFormIds) &&
						    !upload.Archivupload.Beschlagwortung.Any(b =>
							    workflowMailSettings.FilterArchiveFormIds.Split(',').Contains(b.Formulartyp.ToString())))
						{
							continue;
						}
						// SpeicherortInfo must hold a numeric archive id; anything else is logged
						// and the upload is skipped.
						if (int.TryParse(upload.SpeicherortInfo, out int archiveId))
						{
							var document = _archiv.LadeDokument(archiveId, true, winlinePath, true, false);
							if (document == null)
							{
								_logger.LogWarning("Attachment {Attachment} not found",upload.Dateiname);
								continue;
							}
							_logger.LogDebug("Found Attachment {Attachment} with Archive File Name {ArchiveFileName} ({ArchiveId})", upload.Dateiname, document.Dateiname, document.Id);
							string dateiname = upload.Dateiname;
							// Example: upload "Rechnung" with archive file "Scan.pdf" becomes
							// "Rechnung.pdf". An upload name ending in "pdf" without a dot, such
							// as "Rechnungpdf", takes the archive file name instead. If neither
							// name has an extension, ".pdf" is appended to the upload name.
							if (!HatDateiendung(dateiname))
							{
								_logger.LogDebug("Attachment {Attachment} has no file extension - using archive file name {ArchiveFileName}", upload.Dateiname, document.Dateiname);
								if (!HatDateiendung(document.Dateiname))
								{
									_logger.LogWarning("Attachment {Attachment} and Archive file {ArchiveFileName} have no file extension - using pdf", upload.Dateiname, document.Dateiname);
									dateiname = upload.Dateiname + ".pdf";
								}
								else
								{
									dateiname = !dateiname.EndsWith("pdf", StringComparison.CurrentCultureIgnoreCase)
										? Path.ChangeExtension(dateiname, "pdf") ?? ""
										: document.Dateiname;
									_logger.LogDebug("Attachment {Attachment} using archive file name {ArchiveFileName} with pdf extension", upload.Dateiname, dateiname);
								}
							}
							// TryAdd keeps the first document for a given file name, and later
							// uploads with the same name are dropped without a log entry.
							attachments.TryAdd(dateiname, document.Dateiinhalt);
						}
						else
						{
							_logger.LogWarning("Attachment {Attachment} has no valid SpeicherortInfo",upload.Dateiname);
						}
					}
				}
			}

		}

		// Requires a latest voucher with a positive document id; a null voucher makes the lifted
		// comparison false, so the block is skipped.
		if (workflowMailSettings.IncludeVoucherAttachements&&incidence.AktuellsterBeleg?.Dokumentenid>0)
		{
			List<ArchivdokumentDto> belegDokumente=await _archiv.LadeBelegDokumente(incidence.AktuellsterBeleg.Dokumentenid,
				incidence.Mesocomp, true, winlinePath, true, true);
			// An empty or missing setting yields no ids, which means every voucher document is
			// accepted. Empty entries such as in "12,,15" are discarded.
			var formularIds = workflowMailSettings.FilterVoucherAttachementsArchiveFormIds?.Split(',', StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>();
			if (belegDokumente != null)
			{
				int dokumenteMitFilter = 0;
				foreach (var dokument in belegDokumente)
				{
					// A voucher document whose name is already attached is skipped and does not
					// count toward dokumenteMitFilter.
					if(attachments.ContainsKey(dokument.Dateiname))continue;
					if ((formularIds.Length==0 || formularIds.Contains(dokument.FormularId.ToString())))
					{
						dokumenteMitFilter++;
						attachments.Add(dokument.Dateiname,dokument.Dateiinhalt);
						_logger.LogDebug("Added Voucher Attachment {Attachment} with Archive File Name {ArchiveFileName} ({ArchiveId})",dokument.Dateiname,dokument.Dateiname,dokument.Id);
					}
				}
				// The whole incidence is abandoned when the setting is on and no voucher document
				// was added, including the case where every match was skipped as a duplicate name.
				if(workflowMailSettings.SkipIfVoucherArchiveFormAttatchmentIsMissing&&dokumenteMitFilter==0)
				{
					_logger.LogWarning("No Voucher Attachments found for Incidence {Incidence}-{StepNr} (ArchiveId {ArchiveId}) - skipping", incidence.Id, incidence.Schrittnummer, incidence.AktuellsterBeleg.Dokumentenid);
					return (mails,false);
				}
			}
				
		}
				
		
		_logger.LogDebug("Found {AttachmentCount} Attachments", attachments.Count);
		// The count includes both archive uploads and voucher documents collected above.
		if (workflowMailSettings.OnlyWithAttachments&&attachments.Count==0)
		{
			_logger.LogWarning("No Attachments found for Incidence {Incidence}-{StepNr} - skipping", incidence.Id, incidence.Schrittnummer);
			return (mails,false);
		}
		// Runs once the attachment set is final and before per-recipient salutations are inserted,
		// using the placeholder name "Anlagen" and German culture.
		mailText = MailTemplateAttachments.ReplaceAnlagenPlaceholderAuto(mailText,attachments, "Anlagen", CultureInfo.GetCultureInfo("de-DE"));
		Exception? error = null;
		// The sender error is attached to every mail built below, so when neither the creator's
		// address nor the static sender is valid, all mails are returned with this error and none
		// are sent.
		if (!IsEmailValid(incidence.Ersteller.EMail) && !IsEmailValid(workflowMailSettings.StaticSenderAddress))
		{
			error = new Exception("No Sender Information");
		}
		if(error!= null)_logger.LogError(error,"No valid Sender Information");
		string? replyTo = null;
		// An invalid reply-to address is dropped without a log entry, and the mail then has no
		// reply-to.
		if(!string.IsNullOrEmpty(workflowMailSettings.ReplyTo)&&IsEmailValid(workflowMailSettings.ReplyTo))
		{
			replyTo = workflowMailSettings.ReplyTo;
		}

		string? replyToDisplay = null;
		if (!string.IsNullOrEmpty(workflowMailSettings.ReplyToName))
		{
			replyToDisplay = workflowMailSettings.ReplyToName;
		}

		// Both lists are split on commas and invalid entries are silently dropped. A missing
		// setting gives null rather than an empty list.
		var staticRecipientsBcc = workflowMailSettings.StaticRecipientsBcc?.Split(',').Where(IsEmailValid).ToList();
		var staticRecipientsTo = workflowMailSettings.StaticRecipients?.Split(',').Where(IsEmailValid).ToList();
		// The static sender address is preferred when valid. The display name falls back from
		// StaticSenderName to the creator's Name2 and then to Name.
		string displayMailAddress = IsEmailValid(workflowMailSettings.StaticSenderAddress)?workflowMailSettings.StaticSenderAddress:incidence.Ersteller.EMail;
		string displayMailName = 
			!string.IsNullOrEmpty(workflowMailSettings.StaticSenderName) ? workflowMailSettings.StaticSenderName :
				!string.IsNullOrEmpty(incidence.Ersteller.Name2) ? incidence.Ersteller.Name2 : incidence.Ersteller.Name;
		
		// Counts only customer-side mails (contact, customer address, invoice address, fallback
		// contact); additional, sales-rep and static recipients do not affect the
		// missing-recipient flag.
		int counter = 0;
		// An-Kunde
		if (workflowMailSettings.SendToCustomerContact)
		{
			// Only null is excluded here; an invalid address still produces a MailData, which is
			// then paired with an exception so it is reported rather than sent.
			if (incidence.AnsprechpartnerKunde?.Emailadresse != null)
			{
				var vorname = incidence.AnsprechpartnerKunde?.Vorname;
				var name = incidence.AnsprechpartnerKunde?.Name;
				var anrede = incidence.AnsprechpartnerKunde?.Kurzanrede;
				var geschlecht = incidence.AnsprechpartnerKunde?.Geschlecht;
				var briefanrede = incidence.AnsprechpartnerKunde?.Briefanrede;
				// Salutation precedence is Briefanrede, then a gender-based greeting, then
				// DefaultSalutation. The gender branch needs both first name and surname; for
				// example, Geschlecht 1 and Name "Muster" give "Sehr geehrte Frau Muster,". Any
				// other gender value gives the fixed neutral greeting, not DefaultSalutation.
				var empfaenger = workflowMailSettings.DefaultSalutation ?? "Sehr geehrte Damen und Herren,";
				if (!string.IsNullOrEmpty(briefanrede))
				{
					empfaenger = briefanrede;
				}
				else
				{
					if (!string.IsNullOrWhiteSpace(incidence.AnsprechpartnerKunde?.Vorname))
					{
						if (!string.IsNullOrWhiteSpace(incidence.AnsprechpartnerKunde?.Name))
						{
							switch (geschlecht)
							{
								case 0:
									empfaenger = $"Sehr geehrter Herr {incidence.AnsprechpartnerKunde.Name},";
									break;
								case 1:
									empfaenger = $"Sehr geehrte Frau {incidence.AnsprechpartnerKunde.Name},";
									break;
								default:
									empfaenger = "Sehr geehrte Damen und Herren,";
									break;
							}
						}
					}
				}

				// Replace returns a copy, so the shared mailText keeps its ##Empfaenger##
				// placeholder for the recipients handled later.
				var kontaktSpezifischesMailText = mailText.Replace("##Empfaenger##", empfaenger);
				_logger.LogDebug("Replacing Variables for Contact {Vorname} {Nachname} {Anrede} - {Briefanrede}", 
					vorname, name, anrede, empfaenger);
				// The contact's key is carried as the contact id, which SaveInPAB writes to
				// KeyKonto.
				MailData mailData = new MailData(
					[incidence.AnsprechpartnerKunde?.Emailadresse],
					subject, kontaktSpezifischesMailText, 
					displayMailAddress, displayMailName, 
					replyTo, replyToDisplay,
					staticRecipientsBcc,
					null,
					attachments, incidence.AnsprechpartnerKunde.Key, embedded);

				mails.Add(mailData, error);
				// Replaces the entry's value with a new exception that keeps any sender error as
				// its inner exception.
				if (!IsEmailValid(incidence.AnsprechpartnerKunde?.Emailadresse))
				{
					mails[mailData] = new Exception($"Invalid eMail-Address {incidence.AnsprechpartnerKunde?.Emailadresse}",error);
				}
				counter++;
			}
		}
		// An-Kunden
		if (workflowMailSettings.SendToCustomer)
		{
			if (!string.IsNullOrEmpty(incidence.Kunde?.Adresse?.EMailAdresse))
			{
				if (IsEmailValid(incidence.Kunde?.Adresse?.EMailAdresse))
				{
					// The customer address acts as a fallback only when both SendToCustomerContact
					// and SendFallBackContactCustomer are set. In that case it is used just when
					// the contact has no valid address. With either flag off, the customer address
					// always gets its own mail.
					if (workflowMailSettings is not { SendToCustomerContact: true, SendFallBackContactCustomer: true } ||
					    incidence.AnsprechpartnerKunde?.Emailadresse == null ||
					    !IsEmailValid(incidence.AnsprechpartnerKunde?.Emailadresse))
					{
						var kunde = incidence.Kunde;
						// Non-persons keep DefaultSalutation. For natural persons (NatPerson ==
						// 1), Anrede "Herr" or "Frau" in any casing produces a greeting with the
						// surname, and any other Anrede keeps the default.
						var mailTextKunde = mailText.Replace("##Empfaenger##",
							(workflowMailSettings.DefaultSalutation ?? "Sehr geehrte Damen und Herren,"));
						if (kunde.Adresse.NatPerson == 1)
						{
							_logger.LogDebug("Customer is a Person");
							var vorname = kunde.Adresse.Vorname ?? "";
							var name = kunde.Adresse.Nachname ?? "";
							var anrede = kunde.Adresse.Anrede ?? "";
							var empfaenger = workflowMailSettings.DefaultSalutation ?? "Sehr geehrte Damen und Herren,";
							if (kunde.Adresse.Anrede?.ToLower() == "herr")
							{
								empfaenger = $"Sehr geehrter Herr {kunde.Adresse.Nachname},";
							}
							else if (kunde.Adresse.Anrede?.ToLower() == "frau")
							{
								empfaenger = $"Sehr geehrte Frau {kunde.Adresse.Nachname},";
							}
							_logger.LogDebug(
								"Replacing Variables for Person {Vorname} {Nachname} {Anrede} - {Briefanrede}",
								vorname,
								name, anrede, empfaenger);
							mailTextKunde = mailText.Replace("##Empfaenger##", empfaenger);
						}

						MailData mailDataKunde = new MailData(
							[
								incidence.Kunde?.Adresse?.EMailAdresse
							],
							subject, mailTextKunde, displayMailAddress, displayMailName, replyTo, replyToDisplay,
							staticRecipientsBcc,
							attachments: attachments, emailGraphic: embedded);
						mails.Add(mailDataKunde, error);
						if (!IsEmailValid(incidence.Kunde?.Adresse?.EMailAdresse))
						{
							throw new Exception($"Invalid eMail-Address {incidence.Kunde?.Adresse?.EMailAdresse}",error);
						}

						counter++;
					}
				}
			}
		}
		// An Rechnungs-eMail-Adresse Kunde senden
		if (workflowMailSettings.SendToInvoiceEMailAddress)
		{
			// Handled independently of the customer-address branch, with the same salutation
			// rules.
			if (!string.IsNullOrEmpty(incidence.Kunde?.FaktStamm?.RechnungsversandEMailAdresse))
			{
				if (IsEmailValid(incidence.Kunde?.FaktStamm?.RechnungsversandEMailAdresse))
				{
					var kunde = incidence.Kunde;
					var mailTextKunde = mailText.Replace("##Empfaenger##",
						(workflowMailSettings.DefaultSalutation ?? "Sehr geehrte Damen und Herren,"));
					if (kunde.Adresse.NatPerson == 1)
					{
						_logger.LogDebug("Customer is a Person");
						var vorname = kunde.Adresse.Vorname ?? "";
						var name = kunde.Adresse.Nachname ?? "";
						var anrede = kunde.Adresse.Anrede ?? "";
						var empfaenger = workflowMailSettings.DefaultSalutation ?? "Sehr geehrte Damen und Herren,";
						if (kunde.Adresse.Anrede?.ToLower() == "herr")
						{
							empfaenger = $"Sehr geehrter Herr {kunde.Adresse.Nachname},";
						}
						else if (kunde.Adresse.Anrede?.ToLower() == "frau")
						{
							empfaenger = $"Sehr geehrte Frau {kunde.Adresse.Nachname},";
						}
						_logger.LogDebug(
							"Replacing Variables for Person {Vorname} {Nachname} {Anrede} - {Briefanrede}",
							vorname,
							name, anrede, empfaenger);
						mailTextKunde = mailText.Replace("##Empfaenger##", empfaenger);
					}

					MailData mailDataKunde = new MailData(
						[
							incidence.Kunde?.FaktStamm?.RechnungsversandEMailAdresse
						],
						subject, mailTextKunde, displayMailAddress, displayMailName, replyTo, replyToDisplay,
						staticRecipientsBcc,
						attachments: attachments, emailGraphic: embedded);
					mails.Add(mailDataKunde, error);
					if (!IsEmailValid(incidence.Kunde?.FaktStamm?.RechnungsversandEMailAdresse))
					{
						throw new Exception($"Invalid eMail-Address {incidence.Kunde?.FaktStamm?.RechnungsversandEMailAdresse}",error);
					}

					counter++;
				}
			}
		}
		// Set only when the fallback search below also produced no customer-side mail.
		bool keineEmpfaenger = false;
		if (counter == 0)
		{
			_logger.LogWarning("No valid Customer Mail Recipients found for Incidence {Incidence}", incidence.Id);
			// The fallback contact is the first one with a negative Sortierung, a non-empty
			// address and no InaktivSeit date; its salutation follows the same precedence as the
			// primary contact.
			if (workflowMailSettings.SendFallBackCustomerDefaultContact)
			{
				_logger.LogDebug("Searching FallBack Customer Default Contact");
				if (!incidence.Kunde.Ansprechpartner.Any(k =>
					    k.Sortierung < 0 && !string.IsNullOrEmpty(k.Emailadresse) && !k.InaktivSeit.HasValue))
				{
					_logger.LogWarning("Skipping default contact for Incidence {Id} - no valid contacts found",
						incidence.Id);
				}
				else
				{
					var defaultCustomerContact = incidence.Kunde.Ansprechpartner.First(k =>
						k.Sortierung < 0 && !string.IsNullOrEmpty(k.Emailadresse) && !k.InaktivSeit.HasValue);
					if (defaultCustomerContact != null)
					{
						_logger.LogDebug("Found default contact {Contact} for Incidence {Id}",
							defaultCustomerContact.Name, incidence.Id);
						if (defaultCustomerContact.Emailadresse != null)
						{
							var vorname = defaultCustomerContact?.Vorname;
							var name = defaultCustomerContact?.Name;
							var anrede = defaultCustomerContact?.Kurzanrede;
							var geschlecht = defaultCustomerContact?.Geschlecht;
							var briefanrede = defaultCustomerContact?.Briefanrede;
							var empfaenger = workflowMailSettings.DefaultSalutation ?? "Sehr geehrte Damen und Herren,";
							if (!string.IsNullOrEmpty(briefanrede))
							{
								empfaenger = briefanrede;
							}
							else
							{
								if (!string.IsNullOrWhiteSpace(defaultCustomerContact?.Vorname))
								{
									if (!string.IsNullOrWhiteSpace(defaultCustomerContact?.Name))
									{
										switch (geschlecht)
										{
											case 0:
												empfaenger = $"Sehr geehrter Herr {defaultCustomerContact.Name},";
												break;
											case 1:
												empfaenger = $"Sehr geehrte Frau {defaultCustomerContact.Name},";
												break;
											default:
												empfaenger = "Sehr geehrte Damen und Herren,";
												break;
										}
									}
								}
							}

							string kontaktSpezifischesMailText = mailText.Replace("##Empfaenger##", empfaenger);
							_logger.LogDebug("Replacing Variables for Contact {Vorname} {Nachname} {Anrede} - {Briefanrede}", 
								vorname, name, anrede, empfaenger);
							// The fallback contact's key is passed as the contact id, as for the
							// primary contact.
							MailData mailData = new MailData(
								[defaultCustomerContact?.Emailadresse],
								subject, kontaktSpezifischesMailText,
								displayMailAddress, displayMailName,
								replyTo, replyToDisplay,
								staticRecipientsBcc,
								attachments: attachments, contactId: defaultCustomerContact.Key,
								emailGraphic: embedded);
							mails.Add(mailData, error);
							if (!IsEmailValid(defaultCustomerContact?.Emailadresse))
							{
								mails[mailData] = new Exception($"Invalid eMail-Address {defaultCustomerContact?.Emailadresse}",error);
							}
	
							counter++;
						}
					}

				}
			}
			if (counter == 0)
			{
				keineEmpfaenger = true;
			}
		}

		// Requires the flag, a non-blank customer account and a configured field name. The field
		// is read from the customer's ViewKontenstamm row and split on semicolons, unlike the
		// comma-separated static lists.
		if (workflowMailSettings.SendToCustomerAdditionalRecipient&&!string.IsNullOrWhiteSpace(incidence.Kundenkonto)&&
		    !string.IsNullOrEmpty(workflowMailSettings.AdditionalRecipientsFieldCustomer))
		{
			// Any failure while loading the view or building these mails is logged and swallowed;
			// mails already added in this loop stay in the result.
			try
			{
				var viewKunde = await incidence.Session
					.GetObjectByKeyAsync<ViewKontenstamm>(incidence.Kunde.Mesoprim);
				string? recipients = viewKunde.GetColumnValueDirect<string>(workflowMailSettings.AdditionalRecipientsFieldCustomer, false);
				if (!string.IsNullOrEmpty(recipients))
				{
					foreach (string recipient in recipients.Split(';'))
					{
						if (IsEmailValid(recipient))
						{
							var kunde = incidence.Kunde;
							var mailTextKunde = mailText.Replace("##Empfaenger##",
								(workflowMailSettings.DefaultSalutation ?? "Sehr geehrte Damen und Herren,"));
							if (kunde.Adresse.NatPerson == 1)
							{
								_logger.LogDebug("Customer is a Person");
								var vorname = kunde.Adresse.Vorname ?? "";
								var name = kunde.Adresse.Nachname ?? "";
								var anrede = kunde.Adresse.Anrede ?? "";
								var empfaenger = workflowMailSettings.DefaultSalutation ?? "Sehr geehrte Damen und Herren,";
								if (kunde.Adresse.Anrede?.ToLower() == "herr")
								{
									empfaenger = $"Sehr geehrter Herr {kunde.Adresse.Nachname},";
								}
								else if (kunde.Adresse.Anrede?.ToLower() == "frau")
								{
									empfaenger = $"Sehr geehrte Frau {kunde.Adresse.Nachname},";
								}
								_logger.LogDebug(
									"Replacing Variables for Person {Vorname} {Nachname} {Anrede} - {Briefanrede}",
									vorname,
									name, anrede, empfaenger);
								mailTextKunde = mailText.Replace("##Empfaenger##", empfaenger);
							}

							MailData mailDataKunde = new MailData([recipient],
								subject, mailTextKunde, displayMailAddress, displayMailName, replyTo, replyToDisplay,
								staticRecipientsBcc,
								attachments: attachments, emailGraphic: embedded);
							mails.Add(mailDataKunde, error);
							if (!IsEmailValid(recipient))
							{
								throw new Exception($"Invalid eMail-Address {recipient}",error);
							}
						}
						else
						{
							// Invalid entries are logged and not added to the result at all,
							// unlike invalid primary-contact addresses.
							_logger.LogError("Invalid eMail-Address {Recipient}", recipient);
						}
					}
				}
			}
			catch (Exception e)
			{
				_logger.LogError(e, "Error reading additional recipients from field {Field} in Customer {Customer}", workflowMailSettings.AdditionalRecipientsFieldCustomer, incidence.Kunde.Mesoprim);
			}
		}
		// An Vertreter senden
		if (workflowMailSettings.SendToSalesRep&&incidence.Vertreter > 0)
		{
			// Here the placeholder is replaced with the rep's name alone, with no greeting phrase.
			// A null rep address produces no mail, while an invalid one produces a mail paired
			// with an exception.
			string mailTextVertreter = mailText.Replace("##Empfaenger##", incidence.Vertreterstamm?.Vertretername ?? "");
			if (incidence.Vertreterstamm?.EMail != null)
			{
				MailData mailData = new MailData(
					[incidence.Vertreterstamm?.EMail],
					subject, mailTextVertreter,
					displayMailAddress, displayMailName,
					replyTo, replyToDisplay,
					staticRecipientsBcc,
					attachments: attachments, emailGraphic: embedded);
				mails.Add(mailData,IsEmailValid(incidence.Vertreterstamm?.EMail)?error:new Exception($"Invalid eMail-Address {incidence.Vertreterstamm?.EMail}",error));
				
			}
		}
		//Statische Empfänger-eMails hinzufügen
		if (staticRecipientsTo != null)
		{
			foreach (var toAddress in staticRecipientsTo)
			{
				// Static recipients always get the fixed neutral greeting, ignoring
				// DefaultSalutation.
				string mailTextStatisch = mailText.Replace("##Empfaenger##", "Sehr geehrte Damen und Herren,");
				MailData mailData = new MailData(
					[toAddress],
					subject, mailTextStatisch,
					displayMailAddress, displayMailName,
					replyTo, replyToDisplay,
					staticRecipientsBcc,
					attachments: attachments, emailGraphic: embedded);
				mails.Add(mailData,IsEmailValid(toAddress)?error:new Exception($"Invalid eMail-Address {toAddress}",error));
			}
		}

		_logger.LogDebug("Created {MailCount} Mails. Recipients are: {Recipients}", mails.Count,
			string.Join(", ",
				mails.Keys.Select(m => string.Join(", ", m.To))));

		// Only mails without an error are processed. A send or save failure is recorded as that
		// mail's value, so the caller sees the outcome for each mail.
		foreach (var mailToSend in mails.Where(m=>m.Value==null).Select(m=>m.Key))
		{
			try
			{
				if (workflowMailSettings.SaveInPAB)
				{
					await SaveInPAB(smtpAccount,mailToSend, incidence.Id, incidence.Ersteller.Nummer,incidence.Mesocomp);
				}
				else
				{
					await SendMailAsync(smtpAccount,mailToSend);
				}
				
			}
			catch (Exception e)
			{
				mails[mailToSend] = e;
			}
		}
		return (mails,keineEmpfaenger);
	}
	
    /// <summary>
    /// Maps each img src to stored image bytes for use as embedded mail graphics. Sources already
    /// starting with data:image are skipped. Each remaining src is looked up in Grafiken by exact
    /// file name, for example &lt;img src="logo.png"&gt; with a Grafiken row named "logo.png"
    /// yields an entry under "logo.png". Unknown sources are left out, and repeated sources are
    /// added once.
    /// </summary>
    private static Dictionary<string, byte[]> EmbedImages(string html,SystemUnitOfWork sysUow)
    {
	    Dictionary<string, byte[]> images = new Dictionary<string, byte[]>();
	    // Built on every call; group 1 captures the attribute value between single or double
	    // quotes.
	    var regex = new Regex(
		    "<img[^>]+src=['\"](?!data:image)([^'\"]+)['\"][^>]*>",
		    RegexOptions.IgnoreCase);

	    // Finde alle <img src="...">-Tags, deren src nicht mit data:image beginnt
	    var matches = regex.Matches(html);
	    foreach (Match match in matches)
	    {
		    string src      = match.Groups[1].Value;
		    // One query per matching tag, including repeated sources.
		    var pictureTable = new XPQuery<Grafiken>(sysUow).FirstOrDefault(g=>g.Dateiname==src);
		    if (pictureTable != null && !images.ContainsKey(src))
		    {
			    images.Add(src,pictureTable.Mesobin);
		    }
	    }
	    return images;
    }
    
	   /// <summary>
	   /// Writes one CrmMailjournal row per address, with Erfolgreich 1 when no error was passed
	   /// and 0 otherwise, committing after each row. The session must be a UnitOfWork, or the cast
	   /// throws InvalidCastException. When an error is given and error recipients are configured,
	   /// the full exception text is mailed to them.
	   /// </summary>
	   public async Task ProtokolliereMailversand(CrmIncidencesUndSchritte incidence, SmtpAccount account, MailSettings mailSettings,
		   string[] empfaenger, Exception fehler)
	   {
		   foreach (var email in empfaenger)
		   {
			   new CrmMailjournal(incidence.Session)
			   {
				   IncidenceId = incidence.Id, Mesocomp = incidence.Mesocomp,
				   Erfolgreich = (fehler == null) ? 1 : 0,
				   EmailAdresse = email, Flag = 0, SchrittNummer = incidence.Schrittnummer, Mesoyear = incidence.Mesoyear
			   };
			   await ((UnitOfWork)incidence.Session).CommitChangesAsync();
		   }
		   // The notice goes to the comma-separated RecipientsForErrors, using the static sender
		   // address as the display address.
		   if (fehler != null&&!string.IsNullOrEmpty(mailSettings.RecipientsForErrors))
		   {
			   await _mail.SendAsync(account, new MailData(recipients: mailSettings.RecipientsForErrors.Split(',').ToList(),
				   subject: $"Fehler beim Versand an {string.Join(", ", empfaenger)} für Fall {incidence.Id} - {incidence.Kurzbeschreibung}",
				   body: fehler.ToString(),
				   displayMailAddress: mailSettings.StaticSenderAddress), CancellationToken.None);
		   }
	   }
	   
	   /// <summary>
	   /// Produces a single string of sections separated by "!!!Trennung!!!": To, Cc, Bcc, subject
	   /// and body, each as its own RTF document (or empty), then an attachment count field, then
	   /// an optional block for the first attachment only, and finally a fixed sender section.
	   /// SaveInPAB stores this string as the outbox binary.
	   /// </summary>
	   public string ConvertMimeMessageToRtf(MimeMessage message)
	   {
		   StringBuilder builder = new StringBuilder();
		   // An 
		   builder.Append(ConvertEmailsToRtf(message.To));
		   builder.Append("!!!Trennung!!!");
		   // Cc
		   builder.Append(ConvertEmailsToRtf(message.Cc));
		   builder.Append("!!!Trennung!!!");
		   // Bcc
		   builder.Append(ConvertEmailsToRtf(message.Bcc));
		   builder.Append("!!!Trennung!!!");
		   // Betreff
		   builder.Append(ConvertStringToRtf(message.Subject));
		   builder.Append("!!!Trennung!!!");
		   // Body
		   builder.Append(ConvertBodyToRtf(message));
		   builder.Append("!!!Trennung!!!");
		   // Attachments 
		   builder.Append("0!!!Trennung!!!");
		   var anhang = message.Attachments?.FirstOrDefault();
		   if (anhang != null)
		   {
			   // Only the first attachment is serialized, as base64 content and file name, each
			   // wrapped in its own start and end markers.
			   var name = ((MimePart)anhang).FileName;
			   var base64 = ConvertAttachmentToBase64(anhang);
			   builder.Append("$$$AnfangBase64$$$");
			   builder.Append(base64);
			   builder.Append("$$$EndeBase64$$$");
			   builder.Append("$$$AnfangFilename$$$");
			   builder.Append(name);
			   builder.Append("$$$EndeFilename$$$");
		   }
		   // Absender
		   builder.Append(
			   $"!!!Trennung!!!info@versender.example!!!Trennung!!!Beispiel GmbH!!!Trennung!!!Postausgangsbuch!!!Trennung!!!");
		   
		   return builder.ToString();
	   }
	   /// <summary>
	   /// Null or empty lists give an empty section. Otherwise each address is written followed by
	   /// "; \par" inside a Tahoma 10-point RTF document; addresses are not RTF-escaped.
	   /// </summary>
	   private string ConvertEmailsToRtf(InternetAddressList addresses)
	   {
		   if (addresses == null || !addresses.Any())
			   return string.Empty;

		   var builder = new StringBuilder();
		   builder.Append(@"{\rtf1\ansi\ansicpg1252\deff0\nouicompat\deflang1031{\fonttbl{\f0\fnil\fcharset0 Tahoma;}}{\colortbl ;\red0\green0\blue0;}{\*\generator Riched20 10.0.22621}\viewkind4\uc1 \pard\cf1\f0\fs20 ");
		   foreach (var address in addresses)
		   {
			   builder.Append(address.ToString());
			   builder.Append("; \\par");
		   }
		   // RTF-Dokument abschließen
		   builder.Append("}");
		   return builder.ToString();
	   }
	   /// <summary>
	   /// Null or empty text gives an empty section rather than an empty RTF document.
	   /// </summary>
	   private string ConvertStringToRtf(string text)
	   {
		   if (string.IsNullOrEmpty(text))
			   return string.Empty;

		   return @"{\rtf1\ansi\ansicpg1252\deff0\nouicompat\deflang1031{\fonttbl{\f0\fnil\fcharset0 Tahoma;}}\viewkind4\uc1\pard\f0\fs20 " + EscapeRtf(text) + @"\par}";
	   }

	   /// <summary>
	   /// Uses only the plain-text body, so an HTML-only message yields an empty but still
	   /// well-formed RTF document.
	   /// </summary>
	   private string ConvertBodyToRtf(MimeMessage message)
	   {
		   var body = message.TextBody ?? string.Empty;
		   return @"{\rtf1\ansi\ansicpg1252\deff0\nouicompat\deflang1031{\fonttbl{\f0\fnil\fcharset0 Arial;}}\viewkind4\uc1\pard\cf1\highlight2\f0\fs20 " + EscapeRtf(body) + @"\par}";
	   }

	   /// <summary>
	   /// Backslashes are escaped first so the backslashes added before braces are not doubled. For
	   /// example, a{b} becomes a\{b\} and \x becomes \\x.
	   /// </summary>
	   private static string EscapeRtf(string text) => text.Replace(@"\", @"\\").Replace("{", @"\{").Replace("}", @"\}");

	   /// <summary>
	   /// For a MimePart the decoded content is used, with the transfer encoding removed. An
	   /// embedded message is serialized whole, and any other entity type yields an empty base64
	   /// string.
	   /// </summary>
	   private string ConvertAttachmentToBase64(MimeEntity attachment)
	   {
		   using var stream = new MemoryStream();
		   if (attachment is MimePart part)
		   {
			   part.Content.DecodeTo(stream);
		   }
		   else if (attachment is MessagePart messagePart)
		   {
			   messagePart.Message.WriteTo(stream);
		   }

		   return Convert.ToBase64String(stream.ToArray());
	   }
	   
	   /// <summary>
	   /// Expands the four token kinds in a fixed order: user columns, properties, images, then
	   /// {{expression}} tokens, using German formatting unless a provider is given. Because later
	   /// passes run over the output of earlier ones, a resolved value that itself contains a later
	   /// token, such as {{Id}}, is expanded again.
	   /// </summary>
	   private string ReplaceVariables(string text, CrmIncidencesUndSchritte fall,SystemUnitOfWork sysUow,
		   IFormatProvider formatProvider = null)
	   {
		   if (formatProvider == null)
		   {
			   formatProvider = CultureInfo.GetCultureInfo("de-DE");
		   }
		   
		   // A fresh resolver per call, bound to the logger and to the unit of work that was
		   // passed in.
		   WinLineObjectValueResolver resolver = new WinLineObjectValueResolver(_logger, sysUow);
		   // 1) Unterstützt: {UserColumn:33} und {UserColumn:33:yyyy-MM-dd}
		   string t = text;
		   t = UserColumnRx.Replace(t, m =>
		   {
			   // The pattern guarantees digits, but an id beyond the int range throws
			   // OverflowException out of ReplaceVariables.
			   int columnId = int.Parse(m.Groups["id"].Value, CultureInfo.InvariantCulture);
			   string? fmt = m.Groups["fmt"].Success ? m.Groups["fmt"].Value : null;

			   var v = resolver.GetUserdefinedColumnValueObject(columnId, fall);
			   return FormatValue(v, fmt, formatProvider);
		   });
		   // 2) Unterstützt: {Property:2101} und {Property:2101:dd.MM.yyyy}
		   t = PropertyRx.Replace(t, m =>
		   {
			   int propertyId = int.Parse(m.Groups["id"].Value, CultureInfo.InvariantCulture);
			   string? fmt = m.Groups["fmt"].Success ? m.Groups["fmt"].Value : null;

			   // Properties arrive as text, with null treated as empty, so formatting has to parse
			   // the text first.
			   string raw = resolver.GetWinLinePropertyValueText(propertyId, fall) ?? string.Empty;
			   return ApplyFormatToStringIfPossible(raw, fmt, formatProvider);
		   });

		   // 3) Images: {Image:src|alt=...|width=...|height=...}
		   t = ImageRx.Replace(t, m =>
		   {
			   // Example: {Image:logo.png|alt=Logo|width=120} becomes <img src="logo.png"
			   // alt="Logo" width="120" />. Source and alt are HTML-encoded, and width and height
			   // can only be digits.
			   string src = (m.Groups["src"].Value ?? "").Trim();
			   string alt = (m.Groups["alt"].Success ? m.Groups["alt"].Value : "").Trim();
			   string w = m.Groups["w"].Success ? $" width=\"{m.Groups["w"].Value}\"" : "";
			   string h = m.Groups["h"].Success ? $" height=\"{m.Groups["h"].Value}\"" : "";
			   string altAttr = string.IsNullOrEmpty(alt) ? "" : $" alt=\"{WebUtility.HtmlEncode(alt)}\"";
			   return $"<img src=\"{WebUtility.HtmlEncode(src)}\"{altAttr}{w}{h} />";
		   });
		   
		   // The lazy expression stops at the first colon that starts a format ending in }}. For
		   // example, {{Datum:dd.MM.yyyy}} gives expression "Datum" and format "dd.MM.yyyy". The
		   // format cannot contain a closing brace.
		   t = VariableRx.Replace(t, m =>
		   {
			   string expr = m.Groups["expr"].Value.Trim();
			   string? fmt = m.Groups["fmt"].Success ? m.Groups["fmt"].Value : null;

			   var value = resolver.GetObjectPropertyValue(expr, fall);
			   return FormatValue(value, fmt, formatProvider);
		   });
		   
		   return t;
	   }
	   /// <summary>
	   /// No cancellation token is passed, so a send cannot be cancelled from here.
	   /// </summary>
	   private async Task SendMailAsync(ISmtpAccount smtpAccount,MailData mailData)
	   {
		   await _mail.SendAsync(smtpAccount, mailData, CancellationToken.None);
	   }
    /// <summary>
    /// Instead of sending, stores the mail as an outbox entry in the company's own data unit of
    /// work. The plain-text first line feeds Firstline, and the serialized RTF sections are stored
    /// in Mesobin as code page 1252 bytes. Groupkey is the current maximum plus one, or 1 when the
    /// table is empty.
    /// </summary>
    private async Task SaveInPAB(ISmtpAccount smtpAccount,MailData mailToSend, int workflowNummer,
	    int absender, string mesocomp)
    {
	    const int PostausgangsEintragsnummer = 100000;
	    
        // Resolves the data layer for the given company; its MesoYear is copied onto the entry.
        var dataLayer = _sysUow.GetMesoObjectLayer(mesocomp, 0);
		using var mesoUow = dataLayer.GetDataUnitOfWork();
		
		string mailText;
		// Converts the HTML body to plain text by assigning HtmlText and reading Text on a
		// throwaway document server.
		using (var converter = new RichEditDocumentServer())
		{
			converter.HtmlText = mailToSend.Body;
			mailText = converter.Text;
		}
		// KeyKonto is the contact id as text, or "0" when the mail has no contact.
		Postausgangsbuch eintrag = new Postausgangsbuch(mesoUow)
		{
			Key = PostausgangsEintragsnummer,// Sonderbuchungsnummer
			KeyKonto = mailToSend.ContactId?.ToString()??"0", 
			Body = mailToSend.Body,
			Subject = mailToSend.Subject,// Betreff
			Name1 = "-1", 
			Wfnr = workflowNummer, // Workflow-Nummer
			Usewf = 1, // Workflow-Nummer verwenden
			Gelesen = 0, 
			Typ = 4, // Typ = 4 = eMail-ausgang
			Tag = 0, 
			Hasattachment = mailToSend.Attachments?.Count > 0 ? 1 : 0,
			User = absender, 
			Aktion = 1,
			Status = 1, 
			Email = string.Join(";", mailToSend.To),// eMail-Adressen an
			Bcc = string.Join(";", mailToSend.Bcc),// Bcc
			Cc = string.Join(";", mailToSend.Cc),// Cc
			
			Firstline = mailText?.Split(Environment.NewLine)[0], 
			Datum = DateTime.Now,// Datum und Zeit
			Groupkey = (mesoUow.Query<Postausgangsbuch>().Max(p => (int?)p.Groupkey) ?? 0) + 1 //Gruppen nummer für mehrere e-mails
			, Mesocomp = mesocomp, Mesoyear = dataLayer.MesoYear, Mesobin = CodePagesEncodingProvider.Instance.GetEncoding(1252)!.GetBytes(ConvertMimeMessageToRtf(mailToSend.ToMimeMessage(smtpAccount)))
		};
        // The entry is created in mesoUow and only persisted by this commit; the unit of work is
        // then disposed with the method scope.
        await mesoUow.CommitChangesAsync();

    }

	   /// <summary>
	   /// Null or empty input is rejected before the attribute check, which accepts any non-empty
	   /// string passing EmailAddressAttribute.
	   /// </summary>
	   public bool IsEmailValid(string? mailAddress)
	   {
		   if (string.IsNullOrEmpty(mailAddress))
		   {
			   return false;
		   }
		   return new EmailAddressAttribute().IsValid(mailAddress);
	   }

	   /// <summary>
	   /// Example: "bericht.pdf" gives true, while "bericht" and "bericht." give false, because
	   /// GetExtension returns an empty string for a trailing dot.
	   /// </summary>
	   private bool HatDateiendung(string dateiname)
	   {
		   return !string.IsNullOrEmpty(Path.GetExtension(dateiname));
	   }
	   /// <summary>
	   /// Null becomes empty text. A format is applied only to IFormattable values such as dates
	   /// and numbers, and is ignored for strings; other values use Convert.ToString with the
	   /// provider.
	   /// </summary>
	   private static string FormatValue(object? value, string? fmt, IFormatProvider provider)
	   {
		   if (value == null) return string.Empty;

		   // Format-String -> IFormattable? (z. B. DateTime, Decimal)
		   if (!string.IsNullOrEmpty(fmt) && value is IFormattable f)
			   return f.ToString(fmt, provider);

		   // Fallback: Invariant/Current-Provider kennen
		   return Convert.ToString(value, provider) ?? string.Empty;
	   }
	   
	   /// <summary>
	   /// Without a format the text is returned unchanged. Otherwise it is parsed as a date first,
	   /// then as decimal, then as double, with the first success formatted. For example, "1e30"
	   /// exceeds the decimal range and is formatted as a double. Text that parses as nothing is
	   /// returned as is.
	   /// </summary>
	   private static string ApplyFormatToStringIfPossible(string? text, string? fmt, IFormatProvider provider)
	   {
		   if (string.IsNullOrEmpty(fmt)) return text ?? string.Empty;
		   if (string.IsNullOrEmpty(text)) return string.Empty;

		   // Datum
		   if (DateTime.TryParse(text, provider, DateTimeStyles.None, out var dt))
			   return dt.ToString(fmt, provider);

		   // Dezimal/Float/Int
		   if (decimal.TryParse(text, NumberStyles.Any, provider, out var dec))
			   return dec.ToString(fmt, provider);

		   if (double.TryParse(text, NumberStyles.Any, provider, out var dbl))
			   return dbl.ToString(fmt, provider);

		   if (long.TryParse(text, NumberStyles.Any, provider, out var lng))
			   return lng.ToString(fmt, provider);

		   // Fallback: unverändert
		   return text;
	   }
}
