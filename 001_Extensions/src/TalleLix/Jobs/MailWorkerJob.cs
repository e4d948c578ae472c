using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using eMail.BusinessObjects;
using MesoWorker.Module.BusinessObjects;
using TalleLix.Models;
using TalleLix.Services;
using MesoXPO;
using MesoXPO.Models;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Quartz;

namespace TalleLix.Jobs;

/// <summary>
/// The MailJournal exclusion in the SQL assumes runs never overlap; two parallel runs could both
/// select an incidence before either has written its journal row.
/// </summary>
[DisallowConcurrentExecution]
public class MailWorkerJob : IJob
{
    private readonly ILogger<MailWorkerJob> _logger;
    private readonly IMailService _mail;
    private readonly SystemUnitOfWork _sysUow;
    private readonly UnitOfWork _uow;
    private readonly IConfiguration _configuration;
    private readonly IMailsFromIncidence _mailsFromIncidence;

    public MailWorkerJob(ILogger<MailWorkerJob> logger, IMailService mail, SystemUnitOfWork sysUow, UnitOfWork unitOfWork, IConfiguration configuration, IMailsFromIncidence mailsFromIncidence)
    {
        _logger = logger;
        _mail      = mail;
        _sysUow     = sysUow;
        _uow        = unitOfWork;
        // Sets the process-wide static session to this job's unit of work, replacing it each time
        // a job instance is built.
        SystemUnitOfWork.SessionSystem = sysUow;
        _configuration = configuration;
        _mailsFromIncidence = mailsFromIncidence;
    }

    public async Task Execute(IJobExecutionContext context)
    {
        _logger.LogInformation("Excuting MailWorker");

        // Only the database name is taken, because the query below runs on the company's data
        // connection and reaches MailJournal in this database by a three-part name.
        string databaseName = new SqlConnectionStringBuilder(_configuration.GetConnectionString("ConnectionString")).InitialCatalog;
        var winlinePath = _configuration.GetValue<string>("WinLineSettings:WinlinePath");

        // May be null; then an incidence with no account anywhere up the chain throws and ends its
        // setting.
        var defaultSmtpAccount = _uow.Query<SmtpAccount>().FirstOrDefault(s => s.DefaultAccount);

        // Deferred query: Count() below and the foreach each send it to the database.
        var companies = _uow.Query<Company>().Where(c => c.Active && c.WorkflowSettings.Any(w => w.MailSettings.Enabled));

        _logger.LogDebug("Found {CompanyCount} Companies with active MailSettings", companies.Count());

        foreach (var company in companies)
        {
            if (context.CancellationToken.IsCancellationRequested)
            {
                _logger.LogInformation("Job cancelled");
                return;
            }

            // Used only for the log line below; it is recomputed per setting and again per
            // incidence.
            SmtpAccount? smtpAccount = company.UseSmtpAcount ?? defaultSmtpAccount;
            MesoObjectLayer objectLayer = _sysUow.GetMesoObjectLayer(company.CompanyNumber, 0, false, false, null, false, false, false);

            // Disposed at the end of each company iteration, so objects from one company never
            // reach the next.
            using var mesoUow = objectLayer.GetDataUnitOfWork();

            _logger.LogDebug("Processing Company {Company} with MailAccount {MailAcccount}", company.CompanyNumber, smtpAccount?.Name);

            // One entry per link row, so a setting with several links is processed once per link;
            // lower Priority values come first.
            var workflowSettings = _uow.Query<WorkflowSettingWorkflowLink>()
                .Where(wl => wl.LinkSettings.Company.Oid == company.Oid)
                .Select(wl => wl.LinkSettings)
                .OrderBy(wl => wl.Priority);

            foreach (var workflowsetting in workflowSettings)
            {
                var workflows = workflowsetting.Workflows.Where(w => w.Enabled).Select(w => w.WorkflowNumber).ToList();

                // Skipping here also keeps the SQL valid, since an empty workflow list would
                // produce "c017 IN ()".
                if (!workflows.Any())
                {
                    _logger.LogDebug("No active Workflows found for {WorkflowSetting}", workflowsetting.Name);
                    continue;
                }

                if (context.CancellationToken.IsCancellationRequested)
                {
                    _logger.LogInformation("Job cancelled");
                    // Leaves only the setting loop; the company loop sees the token at its next
                    // pass and returns.
                    break;
                }

                DateTime fetchDate;
                // 1970-01-01 stands for no lower limit. "Since" wins over "after": with Since = 1
                // day and After = 5 days ago, only the last day is fetched.
                if (!(workflowsetting.MailSettings.FetchWorkflowsSinceActive && workflowsetting.MailSettings.FetchWorkflowsSince != null))
                {
                    fetchDate = new DateTime(1970, 1, 1);
                }
                else
                {
                    fetchDate = DateTime.Now.Subtract((TimeSpan)workflowsetting.MailSettings.FetchWorkflowsSince!);
                }

                // "After" applies only when "since" did not set a date.
                if (fetchDate == new DateTime(1970,1,1) && workflowsetting.MailSettings.FetchWorkflowsAfterActive)
                {
                    if(workflowsetting.MailSettings.FetchWorkflowsAfter != null)
                    {
                        fetchDate = (DateTime)workflowsetting.MailSettings.FetchWorkflowsAfter!;
                    }
                }

                smtpAccount = workflowsetting.UseSmtpAcount ?? company.UseSmtpAcount ?? defaultSmtpAccount;

                _logger.LogDebug("Processing WorkflowSetting {WorkflowSetting} with MailAccount {MailAcccount}", workflowsetting.Name, smtpAccount?.Name);
                _logger.LogDebug("Fetching Workflows since {FetchDate}", fetchDate);
                _logger.LogDebug("Found {Number} active Workflows", workflows.Count);

                string filterCriterion = "";
                // Filters of any other object type are ignored and do not narrow the query.
                if (workflowsetting.Filter?.ObjectType == typeof(CrmIncidencesUndSchritte))
                {
                    XPCollection<CrmIncidencesUndSchritte> filteredQuery = new XPCollection<CrmIncidencesUndSchritte>(mesoUow);

                    filteredQuery.Criteria = CriteriaOperator.Parse(workflowsetting.Filter.Criterion);

                    _logger.LogDebug("Applying Filter: {Filter}", workflowsetting.Filter.Criterion);

                    // Rows with Id > 0 are incidences; Id = 0 with a step number are single steps,
                    // matching c001 and c003 in the SQL.
                    var incidences = filteredQuery.Where(i => i.Id > 0)
                        .Select(i => i.Id)
                        .Distinct()
                        .ToList();

                    var actions = filteredQuery.Where(i => i.Id == 0 && i.Schrittnummer > 0)
                        .Select(i => i.Schrittnummer)
                        .Distinct()
                        .ToList();

                    _logger.LogDebug("Found {IncCount} incidences and {ActCount} actions from filter", incidences.Count, actions.Count);

                    var filterConditions = new List<string>();

                    if (incidences.Any())
                    {
                        // Example: incidence 1001 and step 5 give " AND ((c001 > 0 AND c001 IN
                        // (1001)) OR (c001 = 0 AND c003 IN (5)))".
                        filterConditions.Add("(c001 > 0 AND c001 IN (" + string.Join(",", incidences) + "))");
                    }

                    if (actions.Any())
                    {
                        filterConditions.Add("(c001 = 0 AND c003 IN (" + string.Join(",", actions) + "))");
                    }

                    if (filterConditions.Count > 0)
                    {
                        filterCriterion = " AND (" + string.Join(" OR ", filterConditions) + ")";
                    }
                    else
                    {
                        // Without this branch a filter that selects nothing would leave the query
                        // unrestricted.
                        filterCriterion = " AND 1 = 0"; // the filter matches nothing
                    }

                }


                // Only journal rows with MissingRecipients = 0 exclude an incidence, so ones that
                // lacked recipients are selected again every run. Oldest c005 first.
                string sql = $@"
                SELECT mesokey
                FROM dbo.t170 (NOLOCK)
                WHERE mesocomp = '{objectLayer.CompanyNr}'
                  AND c004 IN (1,-1)
                  AND c017  IN ({string.Join(",", workflows)})
                  AND (
                      (c001 > 0 AND c001 NOT IN (
                          SELECT IncidenceId
                          FROM {databaseName}.dbo.MailJournal (NOLOCK)
                          WHERE Company = '{company.Oid}'
                            AND MissingRecipients = 0
                            AND IncidenceId > 0
                            AND WorkflowNumber = t170.c017
                      ))
                      OR
                      (c001 = 0 AND c003 NOT IN (
                          SELECT StepNumber
                          FROM {databaseName}.dbo.MailJournal (NOLOCK)
                          WHERE Company = '{company.Oid}'
                            AND MissingRecipients = 0
                            AND IncidenceId = 0
                            AND WorkflowNumber = t170.c017
                      ))
                  )
                  AND c005 >= '{fetchDate:yyyyMMdd HH:mm:ss}'
                  {filterCriterion} ORDER BY t170.c005;";

                _logger.LogDebug("SQL: {Sql}", sql);

                var incidentsQuery = mesoUow
                    .GetObjectsByKeyFromQuery(mesoUow.DataLayer.Dictionary.GetClassInfo(typeof(CrmIncidencesUndSchritte)), true, sql);

                var incidents = incidentsQuery.Cast<CrmIncidencesUndSchritte>().ToList();

                // Any exception, a missing SMTP account included, ends the remaining incidences of
                // this setting; the next setting still runs.
                try
                {


                    _logger.LogDebug("Found {Number} Incidences", incidents.Count());

                    DevExpress.Persistent.BaseImpl.RichTextMailMergeData? mailMergeTemplate = workflowsetting.MailTemplate ?? workflowsetting.MailSettings.MailTemplate;

                    foreach (var incidence in incidents)
                    {
                        // Filter property:
                        if (workflowsetting.WorkflowProperties.Any(p => p.PropertyType != MesoXPO.Models.Enums.MesoPropertyTypeEnum.CheckBox))
                        {
                            // Non-checkbox properties: at least one of them must be present, not
                            // all.
                            if (!incidence.Eigenschaften.Any(e =>
                                (workflowsetting.WorkflowProperties.Where(p => p.PropertyType != MesoXPO.Models.Enums.MesoPropertyTypeEnum.CheckBox)
                                 .Select(p => p.PropertyNumber)).Contains(e.Eigenschaft)
                            ))
                            {
                                _logger.LogDebug("Incidence {Id}-{StepNr} does not match the WorkflowProperties", incidence.Id, incidence.Schrittnummer);
                                continue;
                            }
                        }

                        if (workflowsetting.WorkflowProperties.Any(p => p.PropertyType == MesoXPO.Models.Enums.MesoPropertyTypeEnum.CheckBox && p.CheckBoxPropertyValue == true))
                        {
                            // Checkbox true: at least one listed property must be set (Key 1) on
                            // the incidence.
                            if (!incidence.Eigenschaften.Any(e =>
                                e.Key == 1 &&
                                (
                                (workflowsetting.WorkflowProperties.Where(p => p.PropertyType == MesoXPO.Models.Enums.MesoPropertyTypeEnum.CheckBox && p.CheckBoxPropertyValue == true)
                                 .Select(p => p.PropertyNumber)).Contains(e.Eigenschaft)
                                )
                            ))
                            {
                                _logger.LogDebug("Incidence {Id}-{StepNr} does not include necessary CheckBox Property (true)", incidence.Id, incidence.Schrittnummer);
                                continue;
                            }
                        }

                        if (workflowsetting.WorkflowProperties.Any(p => p.PropertyType == MesoXPO.Models.Enums.MesoPropertyTypeEnum.CheckBox && p.CheckBoxPropertyValue == false))
                        {
                            // Checkbox false: any listed property that is set excludes the
                            // incidence.
                            if (incidence.Eigenschaften.Any(e =>
                                e.Key == 1 &&
                                (
                                (workflowsetting.WorkflowProperties.Where(p => p.PropertyType == MesoXPO.Models.Enums.MesoPropertyTypeEnum.CheckBox && p.CheckBoxPropertyValue == false)
                                 .Select(p => p.PropertyNumber)).Contains(e.Eigenschaft)
                                )
                            ))
                            {

                                _logger.LogDebug("Incidence {Id}-{StepNr} does include negative CheckBox Property (false)", incidence.Id, incidence.Schrittnummer);
                                continue;
                            }
                        }

                        if (context.CancellationToken.IsCancellationRequested)
                        {
                            _logger.LogInformation("Job cancelled");
                            // Stops the incidences of this setting; the setting loop checks the
                            // token before the next setting.
                            break;
                        }

                        // Single throws when the setting links the workflow number twice; the SQL
                        // already limits incidences to enabled workflow numbers.
                        var workflowLink = workflowsetting.Workflows.Single(w => w.WorkflowNumber == incidence.WorkflowNummer);
                        // Most specific account wins: link, setting, company, default.
                        smtpAccount = workflowLink.UseSmtpAcount ?? workflowsetting.UseSmtpAcount ?? company.UseSmtpAcount ?? defaultSmtpAccount;

                        if(smtpAccount == null)
                        {
                            throw new MissingSmtpAccounException();
                        }
                        var mailResult = await _mailsFromIncidence.CreateMailsFromIncidence(smtpAccount, incidence, workflowsetting.MailSettings, workflowLink.MailTemplate ?? mailMergeTemplate, winlinePath);

                        if (mailResult.MissingRecipients)
                        {
                            _logger.LogWarning("No recipients were found for {IncidenceId}-{StepNr}", incidence.Id, incidence.Schrittnummer);

                            // Without error recipients no journal row is written, so nothing
                            // records that the incidence lacked recipients.
                            bool sendMail = !string.IsNullOrEmpty(workflowsetting.MailSettings.RecipientsForErrors);

                            // Since missing-recipient incidences come back every run, this keeps
                            // the error mail to one per incidence (or step when Id is 0) and
                            // workflow.
                            bool alreadySent = incidence.Id > 0 ?
                                _uow.Query<MailJournal>().Any(m => m.Company == company && m.IncidenceId == incidence.Id && m.WorkflowNumber == incidence.WorkflowNummer && m.MissingRecipients) :
                                _uow.Query<MailJournal>().Any(m => m.Company == company && m.IncidenceId == 0 && m.StepNumber == incidence.Schrittnummer && m.WorkflowNumber == incidence.WorkflowNummer && m.MissingRecipients);

                            if (sendMail && !alreadySent)
                            {
                                await _mail.SendAsync(smtpAccount, new MailData(workflowsetting.MailSettings.RecipientsForErrors.Split(',').ToList(), $"Keine Mail-Empfänger für Fall {incidence.Id}-{incidence.Schrittnummer} - {incidence.Kurzbeschreibung}", $"Bitte Stammdaten prüfen - gibt es einen Mail-Empfänger im Ansprechpartner oder Kundenstamm?", workflowsetting.MailSettings.StaticSenderAddress));
                                _ = new MailJournal(_uow)
                                {
                                    IncidenceId = incidence.Id,
                                    StepNumber = incidence.Schrittnummer,
                                    WorkflowNumber = incidence.WorkflowNummer,
                                    Company = company,
                                    Recipients = string.Join(',', workflowsetting.MailSettings.RecipientsForErrors.Split(',')),
                                    Subject = $"Keine Mail-Empfänger für Fall {incidence.Id}-{incidence.Schrittnummer} - {incidence.Kurzbeschreibung}",
                                    Body = "Bitte Stammdaten prüfen - gibt es einen Mail-Empfänger im Ansprechpartner oder Kundenstamm?",
                                    Sent = false,
                                    MissingRecipients = true,
                                    SentWithAccount = smtpAccount
                                };
                                await _uow.CommitChangesAsync();
                            }
                        }
                        // The let clause creates one MailJournal per result as the sequence is
                        // enumerated, and the commit in the body saves it; Sent is true exactly
                        // when the result holds no exception.
                        foreach (var result in from result in mailResult.MailsWithErrors
                            let journal = new MailJournal(_uow)
                            {
                                IncidenceId = incidence.Id,
                                StepNumber = incidence.Schrittnummer,
                                WorkflowNumber = incidence.WorkflowNummer,
                                Company = company,
                                Recipients = string.Join(',', result.Key.To),
                                Subject = result.Key.Subject,
                                Body = result.Key.Body,
                                Sent = result.Value == null,
                                Error = result.Value?.ToString(),
                                SentWithAccount = smtpAccount
                            }
                            select result)
                        {
                            await _uow.CommitChangesAsync();

                            if(result.Value == null)
                            {
                                _logger.LogInformation("Mail has successfully been sent");
                            }
                            else
                            {
                                _logger.LogError(result.Value, "An error occured. The Mail could not be sent");
                            }
                            
                        
                            // The journal row is already committed when this runs, so a failure
                            // here does not undo it.
                            await _mailsFromIncidence.ProtokolliereMailversand(incidence, smtpAccount, workflowsetting.MailSettings, result.Key.To.ToArray(), result.Value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in MailWorkerJob");
                }

            }
        }
    }
}
