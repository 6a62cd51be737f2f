/*
 * Defines the command-line options for the "migrate" verb: two required connection strings (the
 * source Orchestrator database and the platform database), a required comma-separated tenant list,
 * and an optional quiet flag.
 */
namespace MsiToK8sTenantMigrator
{
    using CommandLine;
    using Microsoft.EntityFrameworkCore.Migrations;
    using System.ComponentModel.DataAnnotations;
    using System.Linq;

    [Verb("migrate")]
    public class MigrateOptions
    {
        /// <summary>
        /// Required, so parsing fails if this option is not given.
        /// </summary>
        [Option('s', "orchestratorDbConnectionString", Required = true, HelpText = "The connection string of the source Orchestrator database.")]
        public string OrchestratorDbConnectionString { get; set; }

        [Option('p', "platformDbConnectionString", Required = true, HelpText = "The connection string of platform database")]
        public string PlatformConnectionString { get; set; }

        [Option('t', "tenantName", Required = true, HelpText = "The list of the tenant(s)' names that need to migrated from Orchestrator to OMS. Please input in the following format \"tenant1,tenant2,...,tenant5\" ")]
        public string TenantNames { get; set; }

        /// <summary>
        /// Defaults to false when the flag is not given.
        /// </summary>
        [Option('q', "quiet", Default = false, Required = false, HelpText = "If set, user input step is not required to exit.")]
        public bool Quiet { get; set; }
    }
}
