using System;
using System.IO;
using System.Reflection;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using SqlServerStandIn;
using Xunit;

namespace MsiToK8sTenantMigrator.Tests
{
    /// <summary>
    /// Each test runs the program through its own entry point against the SQL Server stand-in, on a fresh copy
    /// of the sample data in a temporary folder. The tests of this class run one after another.
    /// </summary>
    public class MigrateTests : IDisposable
    {
        // Organization id, tenant id and source Key of the sample tenants.
        static readonly string[] Alpha = { "10000000-0000-0000-0000-00000000000A", "20000000-0000-0000-0000-00000000000A", "AAAAAAAA-0000-0000-0000-00000000000A" };
        static readonly string[] Beta = { "10000000-0000-0000-0000-00000000000B", "20000000-0000-0000-0000-00000000000B", "BBBBBBBB-0000-0000-0000-00000000000B" };
        static readonly string[] Gamma = { "10000000-0000-0000-0000-00000000000C", "20000000-0000-0000-0000-00000000000C", "CCCCCCCC-0000-0000-0000-00000000000C" };
        /// <summary>
        /// Each half of a state is eight counts in State's order. For AlphaKept, the old ids hold 1
        /// organization, 1 service instance, 1 file, 1 tenant, 2 tenant service instances, 1
        /// location organization, 1 location tenant and 2 audit events, and nothing is at the Key
        /// yet. AlphaMoved has the two halves swapped.
        /// </summary>
        const string AlphaKept = "11112112 00000000", AlphaMoved = "00000000 11112112", BetaMoved = "00000000 11111111";

        readonly string _folder = Directory.CreateTempSubdirectory().FullName;
        readonly Server _server;

        public MigrateTests()
        {
            // Port 0 lets the listener take any free port, which Connection reads back through
            // Server.Port.
            _server = new Server(0, _folder);
            Environment.CurrentDirectory = _folder;
        }

        public void Dispose()
        {
            // Pooled SqlClient connections to this test's server are closed before the server
            // stops and its folder is deleted.
            SqlConnection.ClearAllPools();
            _server.Dispose();
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// The tests pass port 1 where a connection must fail. Connect Timeout=2 keeps that failure
        /// short.
        /// </summary>
        string Connection(string database, int port = 0) =>
            $"Server=127.0.0.1,{(port == 0 ? _server.Port : port)};Database={database};User Id=sa;Password=any;Encrypt=False;Connect Timeout=2";

        /// <summary>Runs Program.Main and returns the error that the run ends with, if any.</summary>
        static Exception Run(params string[] args)
        {
            try
            {
                typeof(Migrator).Assembly.EntryPoint.Invoke(null, new object[] { args });
                return null;
            }
            catch (TargetInvocationException e)
            {
                // Invoke wraps what Main throws in TargetInvocationException. When that error has
                // an inner exception of its own, the inner one is returned, so the tests see the
                // cause one level further down.
                return e.InnerException.InnerException ?? e.InnerException;
            }
        }

        Exception Migrate(string tenants, string source = null, string platform = null) =>
            Run("migrate", "-s", source ?? Connection("Source"), "-p", platform ?? Connection("Platform"), "-t", tenants, "-q");

        /// <summary>Runs SQL on the stand-in's SQLite files, with values as @p0, @p1, ...</summary>
        object Sql(string sql, params object[] values)
        {
            using var connection = new SqliteConnection($"Data Source={Path.Combine(_folder, "Platform.db")};Pooling=False");
            connection.Open();
            using var command = connection.CreateCommand();
            // The connection opens only Platform.db, so each call attaches the three schema files
            // and Source.db under the names the tests' SQL uses. With pooling off, no file stays
            // open after the call.
            command.CommandText = "ATTACH @oms AS oms; ATTACH @location AS location; ATTACH @adt AS adt; ATTACH @source AS source; " + sql;
            foreach (var schema in new[] { "oms", "location", "adt" })
            {
                command.Parameters.AddWithValue("@" + schema, Path.Combine(_folder, $"Platform.{schema}.db"));
            }
            command.Parameters.AddWithValue("@source", Path.Combine(_folder, "Source.db"));
            for (var i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, values[i]);
            }
            return command.ExecuteScalar();
        }

        /// <summary>
        /// Row counts at the tenant's old ids, then at its Key: oms Organization, OrganizationServiceInstance,
        /// OrganizationFile, Tenant, TenantServiceInstance; location Organization, Tenant; adt AuditEvent.
        /// </summary>
        string State(string[] tenant)
        {
            // The counts are joined with ||, so each count of 0 to 9 takes one digit. At the Key,
            // the organization and the tenant are both looked up by the same id.
            string Ids(string organization, string id) => (string)Sql(
                "SELECT (SELECT COUNT(*) FROM oms.Organization WHERE Id = @p0) || (SELECT COUNT(*) FROM oms.OrganizationServiceInstance WHERE OrganizationId = @p0)" +
                " || (SELECT COUNT(*) FROM oms.OrganizationFile WHERE OrganizationId = @p0)" +
                " || (SELECT COUNT(*) FROM oms.Tenant WHERE Id = @p1 AND OrganizationId = @p0) || (SELECT COUNT(*) FROM oms.TenantServiceInstance WHERE TenantId = @p1)" +
                " || (SELECT COUNT(*) FROM location.Organization WHERE Id = @p0) || (SELECT COUNT(*) FROM location.Tenant WHERE Id = @p1 AND OrganizationId = @p0)" +
                " || (SELECT COUNT(*) FROM adt.AuditEvent WHERE OrganizationId = @p0)", organization, id);
            return Ids(tenant[0], tenant[1]) + " " + Ids(tenant[2], tenant[2]);
        }

        /// <summary>Runs the program with the console written to a string.</summary>
        static (Exception, string) Captured(Func<Exception> run)
        {
            var console = new StringWriter();
            var standardOutput = Console.Out;
            Console.SetOut(console);
            try
            {
                // The tuple is built left to right, so run() has finished writing before the
                // captured text is read.
                return (run(), console.ToString());
            }
            finally
            {
                Console.SetOut(standardOutput);
            }
        }

        string Log() => File.ReadAllText(Path.Combine(_folder, "migration_log.txt"));

        [Fact]
        public void NamedTenantsMoveToTheirSourceKeys()
        {
            Assert.Null(Migrate("Alpha, Beta"));

            Assert.Equal(AlphaMoved, State(Alpha));
            Assert.Equal(BetaMoved, State(Beta));
            // Alpha's 2 tenant service instances and Beta's 1 give 3 rows that now carry a Key as
            // their OrganizationId.
            Assert.Equal(3L, Sql("SELECT COUNT(*) FROM oms.TenantServiceInstance WHERE OrganizationId IN (@p0, @p1)", Alpha[2], Beta[2]));
            Assert.Equal("11111111 00000000", State(Gamma));
            Assert.Contains("Migration complete", Log());

            // A second run over tenants that have already moved ends without an error and leaves
            // Alpha as it was.
            Assert.Null(Migrate("Alpha, Beta"));
            Assert.Equal(AlphaMoved, State(Alpha));
        }

        [Fact]
        public void MissingRequiredOptionTouchesNoDatabase()
        {
            // The -p option is left out. The run still returns without an exception, but writes no
            // log and changes nothing.
            Assert.Null(Run("migrate", "-s", Connection("Source"), "-t", "Alpha", "-q"));

            Assert.False(File.Exists(Path.Combine(_folder, "migration_log.txt")));
            Assert.Equal(AlphaKept, State(Alpha));
        }

        [Theory]
        [InlineData("source", "Cannot establish connection to source database")]
        [InlineData("destination", "Cannot establish connection to destination database")]
        [InlineData("history", "Incompatible schema on destination database")]
        public void ValidationStopsTheRunBeforeAnyChange(string broken, string message)
        {
            if (broken == "history")
            {
                // An entry in the location migration history that the program does not know is the
                // case for the schema check.
                Sql("INSERT INTO location.__MigrationHistory VALUES (@p0)", "20990101000000_Unknown");
            }

            var error = Migrate("Alpha", broken == "source" ? Connection("Source", 1) : null, broken == "destination" ? Connection("Platform", 1) : null);

            Assert.Equal(message, error.Message);
            Assert.Equal(AlphaKept, State(Alpha));
        }

        [Theory]
        [InlineData("ALPHA,beta", "", AlphaMoved)]
        [InlineData("Alpha,Beta", "UPDATE source.Tenants SET IsDeleted = 1 WHERE [Key] = @p2", AlphaKept)]
        [InlineData("Alpha,Beta", "UPDATE source.Tenants SET [Key] = 'not-a-guid' WHERE [Key] = @p2", AlphaKept)]
        [InlineData("Alpha,Beta", "UPDATE oms.Organization SET Status = 1 WHERE Id = @p0", AlphaKept)]
        [InlineData("Alpha,Beta", "UPDATE oms.Tenant SET Status = 4 WHERE Id = @p1", AlphaKept)]
        [InlineData("Alpha,Beta", "UPDATE oms.TenantServiceInstance SET ServiceType = 'insights' WHERE TenantId = @p1", AlphaKept)]
        public void TenantLookupsSkipWhatDoesNotMatchAndGoOn(string tenants, string change, string alpha)
        {
            // Alpha's three values become @p0 (organization id), @p1 (tenant id) and @p2 (Key). An
            // empty change runs only the ATTACH statements.
            Sql(change, Alpha);

            Assert.Null(Migrate(tenants));

            Assert.Equal(alpha, State(Alpha));
            Assert.Equal(BetaMoved, State(Beta));
        }

        [Theory]
        [InlineData("location.Fail BEFORE UPDATE ON Tenant")]
        [InlineData("adt.Fail BEFORE UPDATE ON AuditEvent")]
        public void LocationOrAuditFailureIsRolledBack(string trigger)
        {
            // The trigger makes every update on that table abort. Alpha's counts staying at
            // AlphaKept show that its oms changes were undone as well, while the run itself still
            // ends without an error.
            Sql($"CREATE TRIGGER {trigger} BEGIN SELECT RAISE(ABORT, 'unavailable'); END");

            Assert.Null(Migrate("Alpha"));

            Assert.Equal(AlphaKept, State(Alpha));
            Assert.Contains("Alpha failed migration.", Log());
        }

        [Fact]
        public void TenantMigratesWithoutTheTenantServiceInstanceOrganizationId()
        {
            // Removes the OrganizationId column by copying the table into one without it, with the
            // same foreign key constraint name, and deletes the history row of the migration that
            // added the column.
            Sql("DELETE FROM oms.__MigrationHistory WHERE MigrationId LIKE '%AddOrganizationIdToTenantServiceInstance';" +
                "CREATE TABLE oms.Instance(Id uniqueidentifier PRIMARY KEY, TenantId uniqueidentifier, ServiceType nvarchar(64)," +
                " CONSTRAINT FK_TenantServiceInstance_Tenant_TenantId FOREIGN KEY(TenantId) REFERENCES Tenant(Id));" +
                "INSERT INTO oms.Instance SELECT Id, TenantId, ServiceType FROM oms.TenantServiceInstance;" +
                "DROP TABLE oms.TenantServiceInstance; ALTER TABLE oms.Instance RENAME TO TenantServiceInstance");

            Assert.Null(Migrate("Alpha"));

            Assert.Equal(AlphaMoved, State(Alpha));
        }

        [Fact]
        public void ForeignKeysAreOnAgainAfterTheRun()
        {
            Assert.Null(Migrate("Alpha"));

            using var connection = new SqlConnection(Connection("Platform"));
            connection.Open();
            using var command = new SqlCommand("UPDATE [oms].[Tenant] SET [OrganizationId] = @organization WHERE [Id] = @tenant", connection);
            command.Parameters.AddWithValue("@organization", Guid.NewGuid());
            // After the run, Alpha's tenant row has its Key as its Id.
            command.Parameters.AddWithValue("@tenant", Guid.Parse(Alpha[2]));
            Assert.Throws<SqlException>(() => command.ExecuteNonQuery());
        }

        [Fact]
        public void BlankTenantListChangesNothing()
        {
            // The list holds only a comma and blanks, so it names no tenant.
            Assert.Null(Migrate(" , "));

            Assert.Contains("No tenant names input.", Log());
            Assert.Equal(AlphaKept, State(Alpha));
        }

        [Fact]
        public void DebugGoesToTheLogFileAndInfoToTheConsole()
        {
            var (error, console) = Captured(() => Migrate("Alpha"));

            Assert.Null(error);
            Assert.Contains("|DEBUG|MsiToK8sTenantMigrator.Program|Start oms migration", Log());
            Assert.Contains("|INFO|MsiToK8sTenantMigrator.Program|Tenant:Alpha migration succeed", console);
            // The debug line goes only to the log file, while the info line reaches the console.
            Assert.DoesNotContain("Start oms migration", console);
        }

        [Fact]
        public void AQuietOrFailedRunEndsWithoutAskingForAKey()
        {
            var (quiet, quietConsole) = Captured(() => Migrate("Alpha"));
            // This run leaves out -q and fails on the source connection. With the quiet run above,
            // it covers both ways a run can end without a key prompt.
            var (failed, failedConsole) = Captured(() => Run("migrate", "-s", Connection("Source", 1), "-p", Connection("Platform"), "-t", "Alpha"));

            Assert.Null(quiet);
            Assert.Equal("Cannot establish connection to source database", failed.Message);
            Assert.DoesNotContain("Press any key to continue.", quietConsole + failedConsole);
        }
    }
}
