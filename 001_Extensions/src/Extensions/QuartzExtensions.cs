using Quartz;
using Microsoft.Extensions.Configuration;
using System;

namespace TalleLix.Extensions
{
    public static class ServiceCollectionQuartzConfiguratorExtensions
    {
        /// <summary>
        /// Registers job T and its triggers from the "Quartz:{class name of T}" section, and
        /// registers nothing when that section is absent.
        /// </summary>
        public static void AddJobAndTrigger<T>(this IServiceCollectionQuartzConfigurator quartz, IConfiguration config)
        where T : IJob
        {
            var jobName = typeof(T).Name;
            var configKey = $"Quartz:{jobName}";

            if (!config.GetSection(configKey).Exists())
                return;

            var schedulerKey = $"Quartz:{jobName}:scheduler";
            var startnowKey = $"Quartz:{jobName}:startnow";
            var enableKey = $"Quartz:{jobName}:enabled";
            var cronSchedule = config[schedulerKey];
            // Convert.ToBoolean turns a missing key (null) into false, so startnow and enabled are
            // off unless set. A value other than true or false throws FormatException.
            var startnow = Convert.ToBoolean(config[startnowKey]);
            var enabled = Convert.ToBoolean(config[enableKey]);

            // This check runs before the enabled check, so a disabled job without a schedule still
            // throws.
            if (string.IsNullOrEmpty(cronSchedule))
                throw new Exception($"No Quartz.NET Cron schedule found for job in configuration at {configKey}");

            // StoreDurably keeps the job registered even when no trigger is added below.
            var jobKey = new JobKey(jobName);

            // Register the job with the DI container
            quartz.AddJob<T>(opts => opts.WithIdentity(jobKey).StoreDurably());

            //if job is disabled, do nothig
            if (!enabled)
                return;

            // Create a trigger for the job
            // By default, it will be picked up by the Cron Schedule specified
            quartz.AddTrigger(opts => opts
                .ForJob(jobKey) // link to the job
                .WithIdentity($"{jobName}-trigger") // give the trigger a unique name
                .WithCronSchedule(cronSchedule)); // run on the configured cron schedule

            // The start-now trigger is added only for enabled jobs. It fires once right away,
            // alongside the cron trigger.
            if (!startnow)
                return;

            // Add another trigger just for first init Job starts insteadly
            quartz.AddTrigger(opts => opts
            .ForJob(jobKey) // link to the job
            .WithIdentity($"{jobName}-startnow") // give the trigger a unique name
            .StartNow());
        }
    }
}
