/*
 * Builds and runs a generic host that registers two XPO units of work, archive and mail services,
 * and a Quartz schedule for MailWorkerJob. Main first resolves both units of work in a short-lived
 * scope, so their data layers are opened with AutoCreateOption.DatabaseAndSchema before the
 * scheduler starts. It then runs until the host is shut down.
 */
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using MesoXPO;
using MesoXPO.Business.System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Quartz;
using TalleLix.Extensions;
using TalleLix.Jobs;
using TalleLix.Services;

namespace MesoWorker.WorkerService;

public static class Program
{
    public static void Main(string[] args)
    {
        using var host = CreateHostBuilder(args).Build();
        using (var scope = host.Services.CreateScope())
        {
            // Öffnet beide Datenbanken, damit fehlende Tabellen beim Start angelegt werden
            scope.ServiceProvider.GetRequiredService<UnitOfWork>();
            scope.ServiceProvider.GetRequiredService<SystemUnitOfWork>();
        }
        host.Run();
    }

    public static HostApplicationBuilder CreateHostBuilder(string[] args)
    {
        // Using AppContext.BaseDirectory as the content root makes appsettings load from the
        // executable's folder instead of the current working directory.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
        IConfiguration configuration = builder.Configuration;

        // Both units of work are scoped, so each scope gets its own instance; the "!" passes the
        // connection string through without a check for a missing entry.
        builder.Services.AddScoped(_ => new UnitOfWork(XpoDefault.GetDataLayer(configuration.GetConnectionString("ConnectionString")!, AutoCreateOption.DatabaseAndSchema)));
        builder.Services.AddScoped(_ => new SystemUnitOfWork(XpoDefault.GetDataLayer(configuration.GetConnectionString("WinLine")!, AutoCreateOption.DatabaseAndSchema)));
        builder.Services.AddScoped<ArchivBusiness>();
        builder.Services.AddScoped<IMailService, MailService>();
        builder.Services.AddScoped<IMailsFromIncidence, MailsFromIncidence>();

        builder.Services.AddQuartz(quartz => quartz.AddJobAndTrigger<MailWorkerJob>(configuration));
        // WaitForJobsToComplete makes host shutdown wait until a running MailWorkerJob has
        // finished, so it is not cut off mid-run.
        builder.Services.AddQuartzHostedService(options => options.WaitForJobsToComplete = true);
        return builder;
    }
}
