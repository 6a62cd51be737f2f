/*
 * Parses command-line options, sets up logging and runs one tenant migration through Migrator. The
 * orchestrator context gets its own connection string, and the other three contexts share the
 * platform connection string. All four contexts, the tenant names and the logger go to Migrator. A
 * failure is logged and rethrown, and the closing key prompt appears only after a successful run
 * with Quiet off.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using CommandLine;
using Microsoft.EntityFrameworkCore;
using MsiToK8sTenantMigrator.Models;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace MsiToK8sTenantMigrator
{
    class Program
    {
        static void Main(string[] args)
        {
            // WithParsed runs only when parsing succeeds. On bad arguments, the default parser
            // prints help and the migration never starts.
            Parser.Default.ParseArguments<MigrateOptions>(args)
                .WithParsed(opts =>
                {
                    // Wait blocks the synchronous Main, so any exception from the migration
                    // surfaces wrapped in an AggregateException.
                    ExecuteMSIToOMSTenantMigration(opts).Wait();
                });
        }

        static async Task ExecuteMSIToOMSTenantMigration(MigrateOptions options)
        {
            Logger logger = LogManager.GetCurrentClassLogger();

            // Logging is reconfigured only on Linux, and on other platforms NLog keeps whatever
            // configuration it loaded by itself.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // configure nlog.
                var config = new LoggingConfiguration();
                var logfile = new FileTarget("logfile") { FileName = Environment.CurrentDirectory + "/migration_log.txt" };
                var logconsole = new ConsoleTarget("logconsole");
                // The file gets Debug and above while the console gets Info and above, so debug
                // detail appears only in migration_log.txt in the working directory.
                config.AddRule(LogLevel.Debug, LogLevel.Fatal, logfile, "*");
                config.AddRule(LogLevel.Info, LogLevel.Fatal, logconsole, "*");
                LogManager.Configuration = config;
            }


            try
            {
                var orchestratorDbContextOptions = new DbContextOptionsBuilder<OrchestratorDbContext>()
                    .UseSqlServer(options.OrchestratorDbConnectionString).Options;

                var omsDbContextOptions = new DbContextOptionsBuilder<OmsDbContext>()
                    .UseSqlServer(options.PlatformConnectionString).Options;

                var locationDbContextOptions = new DbContextOptionsBuilder<LocationDbContext>()
                    .UseSqlServer(options.PlatformConnectionString).Options;

                var auditDbContextOptions = new DbContextOptionsBuilder<AuditDbContext>()
                    .UseSqlServer(options.PlatformConnectionString).Options;

                await new Migrator(
                    new OrchestratorDbContext(orchestratorDbContextOptions),
                    new OmsDbContext(omsDbContextOptions),
                    new LocationDbContext(locationDbContextOptions),
                    new AuditDbContext(auditDbContextOptions),
                    options.TenantNames,
                    logger).MigrateAsync();

            }
            catch (Exception exception)
            {
                logger.Error("Migration failed", exception);
                // Rethrowing keeps the original stack and skips the key prompt below.
                throw;
            }

            if (!options.Quiet)
            {
                Console.WriteLine("Press any key to continue.");
                Console.ReadKey();
            }
        }
    }
}
