/*
 * Rewrites the ids of the named tenants in the oms, location and audit databases to match the
 * source Orchestrator database. MigrateAsync first checks that every database is reachable and has
 * a known schema. It then reads once whether the oms TenantServiceInstance table carries an
 * organization id, and disables the affected foreign keys a single time for the whole batch. Next
 * it runs MigrateTenant for each name and re-enables the keys afterwards. Each tenant is updated
 * in three separate transactions, in the order oms, location, audit. Because each transaction
 * commits on its own, a later failure undoes the databases that already committed through
 * ManualRollback, which writes the original ids back.
 */
namespace MsiToK8sTenantMigrator
{
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Storage;
    using MsiToK8sTenantMigrator.Models;
    using NLog;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Threading.Tasks;

    /// <summary>
    /// ValidateDestinationSchemas requires the newest applied migration of each destination
    /// database to appear in that database's set. A destination that has been migrated past these
    /// ids is rejected until its set is extended.
    /// </summary>
    public static class MigrationHistorys
    {
        // Last migration of each database.
        public static readonly HashSet<string> OMS = new HashSet<string>()
        {
            "20200305200612_IntialMigration",
            "20200309032818_FirstPartyServices",
            "20200331003109_AddLanguageToOrganization",
            "20200407234802_RemoveUnused",
            "20200923000926_AddBackgroundTasks",
            "20201111001529_RepurposeDeletedTenantServiceInstance",
            "20210126225111_AddColorProperty",
            "20210203204309_AddRegionProperty",
            "20210209005554_AddFileTable",
            "20210302230514_DropUnusedFieldsOMS",
            "20211028192650_AddExtraBackgroundTaskColumns",
            "20211123030051_AddOrganizationIdToTenantServiceInstance",
            "20211207000237_LedgerInitial",
            "20220112064255_AddPartitionMoveStatusTable",
            "20220112064401_AddMaintenanceMode",
            "20220126224813_BackfillOrganizationIdInTenantServiceInstanceAndCreateIndex",
            "20220210011400_AddCommandTable",
            "20220302184818_UpdateCommandTable"
        };

        public static readonly HashSet<string> Location = new HashSet<string>()
        {
            "20210325214435_AddLocationOnPrem",
            "20210720182740_AddApiKeyTable",
            "20211027175359_AddNewFieldsForServiceMetadata",
            "20211123124654_ServiceStatusInOrganization",
            "20220127095104_AddProvisioningSectionInServiceMetadata"
        };

        public static readonly HashSet<string> Audit = new HashSet<string>()
        {
            "20200630220518_InitialCreate",
            "20210929210043_AddIndexAllFields",
            "20220127030220_AddPartitionMoveStatusTable",
            "20220127055625_AddMaintenanceMode"
        };
    }

    /// <summary>
    /// Moves each named tenant by rewriting its organization, tenant and service-instance ids
    /// in the oms, location and audit databases to the source tenant's Key.
    /// </summary>
    public class Migrator
    {
        /// <summary>
        /// The source context is used only to read the Tenants table and to inspect its model
        /// mapping.
        /// </summary>
        private readonly OrchestratorDbContext _orchestratorDbContext;
        /// <summary>
        /// Each destination context opens its own transaction per tenant, so the changes to the
        /// three databases do not commit or fail as one unit.
        /// </summary>
        private readonly OmsDbContext _omsDbContext;
        private readonly LocationDbContext _locationDbContext;
        private readonly AuditDbContext _auditDbContext;
        /// <summary>
        /// This holds the raw comma-separated list of names, not a single tenant; it is split in
        /// MigrateAsync.
        /// </summary>
        private readonly string _tenantName;
        private readonly Logger _logger;

        public Migrator(
            OrchestratorDbContext orchestratorDbContext,
            OmsDbContext omsDbContext,
            LocationDbContext locationDbContext,
            AuditDbContext auditDbContext,
            string tenantName,
            Logger logger)
        {
            _orchestratorDbContext = orchestratorDbContext;
            _omsDbContext = omsDbContext;
            _locationDbContext = locationDbContext;
            _auditDbContext = auditDbContext;
            _tenantName = tenantName;
            _logger = logger;
        }
        /// <summary>
        /// Validation runs before any write, so a connection or schema failure throws out of here
        /// without touching data. Per-tenant failures are logged and swallowed, so the remaining
        /// tenants still run and the constraints are still re-enabled at the end.
        /// </summary>
        public async Task MigrateAsync()
        {
            await ValidateSourceSchemas();

            await ValidateDestinationSchemas();

            // The flag is read once and passed along, so that disabling, updating, rolling back
            // and restoring all agree on whether TenantServiceInstance has OrganizationId and its
            // foreign key.
            var isTenantServiceInstanceAddOrgIdConstraint = await IsTenantServiceInstanceAddOrgIdConstraintAsync();

            // Example: " a, ,b " becomes ["a", "b"]. Entries that are blank after trimming are
            // dropped, and duplicate names are kept.
            var tenantsToMigrate = _tenantName.Split(',').Select((s) => s.Trim()).Where(w => !string.IsNullOrWhiteSpace(w)).ToList();

            // This returns before any constraint is disabled, so nothing needs restoring.
            if(tenantsToMigrate.Count == 0)
            {
                _logger.Info($"No tenant names input.");
                return;
            }

            _logger.Info($"Received {tenantsToMigrate.Count} tenant names. [{string.Join(',', tenantsToMigrate)}]");

            _logger.Info("Migration starts");

            // This is done once for the whole batch, so that a parent id can be changed before the
            // rows that reference it are updated.
            TemporaryDisableDatabasesForeignKeyConstraint(isTenantServiceInstanceAddOrgIdConstraint);

            foreach (var tenantName in tenantsToMigrate)
            {
                try
                {
                    _logger.Info("Start migrating " + tenantName);

                    await MigrateTenant(tenantName, isTenantServiceInstanceAddOrgIdConstraint);

                    _logger.Info("Tenant:" + tenantName + " migration succeed");
                }
                catch (Exception e)
                {
                    _logger.Error(tenantName + " failed migration.", e);
                }
            }

            RestoreDatabasesFoerignKeyConstraint(isTenantServiceInstanceAddOrgIdConstraint);

            _logger.Info("Migration complete");
        }

        /// <summary>
        /// Returns true when an applied oms migration id contains
        /// AddOrganizationIdToTenantServiceInstance, ignoring case. The whole history is loaded and
        /// then filtered in memory, and SingleOrDefault throws if more than one id matches.
        /// </summary>
        private async Task<bool> IsTenantServiceInstanceAddOrgIdConstraintAsync()
        {
            var omsOrgIdMigrateMigrationHistory = (await _omsDbContext.MigrationHistory.ToListAsync()).SingleOrDefault((s) => s.MigrationId.Contains("AddOrganizationIdToTenantServiceInstance", StringComparison.OrdinalIgnoreCase));

            return omsOrgIdMigrateMigrationHistory != null;
        }

        #region Validation
        /// <summary>
        /// Pings each destination database with SELECT 1, then checks its newest migration against
        /// MigrationHistorys. EF migration ids begin with a 14-digit timestamp, so ordering by the
        /// id string is chronological; for example, 20220302184818_UpdateCommandTable sorts after
        /// 20220210011400_AddCommandTable. An empty history also fails the check.
        /// </summary>
        private async Task ValidateDestinationSchemas()
        {
            Console.WriteLine("Establishing connection to destination database...");
            _logger.Debug("Validating the .k8s database connection");
            try
            {
                await _omsDbContext.Database.ExecuteSqlRawAsync("SELECT 1");
                await _locationDbContext.Database.ExecuteSqlRawAsync("SELECT 1");
                await _auditDbContext.Database.ExecuteSqlRawAsync("SELECT 1");
                Console.WriteLine("Success!");
            }
            catch(Exception e)
            {
                _logger.Error("Failed to connect .k8s database");
                // Any connection error is rethrown with the original exception kept as the inner
                // exception.
                throw new HttpRequestException("Cannot establish connection to destination database", e);
            }

            var omsLastMigration = await _omsDbContext.MigrationHistory.OrderBy(o => o.MigrationId).LastOrDefaultAsync();
            var locationLastMigration = await _locationDbContext.MigrationHistory.OrderBy(o => o.MigrationId).LastOrDefaultAsync();
            var auditLastMigration = await _auditDbContext.MigrationHistory.OrderBy(o => o.MigrationId).LastOrDefaultAsync();

            if (omsLastMigration == null || !MigrationHistorys.OMS.Contains(omsLastMigration.MigrationId) ||
                locationLastMigration == null || !MigrationHistorys.Location.Contains(locationLastMigration.MigrationId) ||
                auditLastMigration == null || !MigrationHistorys.Audit.Contains(auditLastMigration.MigrationId))
            {
                _logger.Error("Incompatible schema on destination database");
                throw new ArgumentException("Incompatible schema on destination database");
            }
        }

        /// <summary>
        /// Checks that the source is reachable, then inspects the Tenants mapping in the context's
        /// model rather than the live table. Key must map to nvarchar(128) and TenancyName to
        /// nvarchar(64), because MigrateTenant reads both columns.
        /// </summary>
        private async Task ValidateSourceSchemas()
        {
            Console.WriteLine("Establishing connection to source database...");
            _logger.Debug("Validating the .msi database connection");
            try
            {
                await _orchestratorDbContext.Database.ExecuteSqlRawAsync("SELECT 1");
                Console.WriteLine("Success!");
            }
            catch (Exception e)
            {
                _logger.Error("Failed to connect .msi database");
                throw new HttpRequestException("Cannot establish connection to source database", e);
            }

            // This builds a map from column name to column type, taken from the entity's
            // configured properties.
            var Tenants_Fields = _orchestratorDbContext.Model.FindEntityType(typeof(Tenants)).GetProperties().Select((s) => new KeyValuePair<string, string>(s.GetColumnName(), s.GetColumnType())).ToDictionary(pair => pair.Key, pair => pair.Value);
            if (!Tenants_Fields.TryGetValue("Key", out var keyColumnType) || !keyColumnType.Equals("nvarchar(128)") ||
                !Tenants_Fields.TryGetValue("TenancyName", out var tenancyNameColumnType) || !tenancyNameColumnType.Equals("nvarchar(64)"))
            {
                _logger.Error("Orchestrator database missing required column");
                throw new ArgumentException("Imcompatible schema on source database");
            }
        }
        #endregion

        #region Schema Update
        /// <summary>
        /// Re-enables the same constraints that TemporaryDisableDatabasesForeignKeyConstraint
        /// turned off. CHECK CONSTRAINT without WITH CHECK enforces the key on later writes, but
        /// SQL Server does not re-validate the rows already in the table.
        /// </summary>
        private void RestoreDatabasesFoerignKeyConstraint(bool isTenantServiceInstanceAddOrgIdConstraint)
        {
            _logger.Debug("Restore foreign key constraint in K8S database");
            _omsDbContext.Database.ExecuteSqlRaw("ALTER TABLE [oms].[Tenant] CHECK CONSTRAINT FK_Tenant_Organization_OrganizationId;");
            _omsDbContext.Database.ExecuteSqlRaw("ALTER TABLE [oms].[TenantServiceInstance] CHECK CONSTRAINT FK_TenantServiceInstance_Tenant_TenantId;");
            // This constraint exists only after the AddOrganizationIdToTenantServiceInstance
            // migration, so it is touched only when the flag is set.
            if (isTenantServiceInstanceAddOrgIdConstraint)
            {
                _omsDbContext.Database.ExecuteSqlRaw("ALTER TABLE [oms].[TenantServiceInstance] CHECK CONSTRAINT FK_TenantServiceInstance_Organization_OrganizationId;");
            }
            _omsDbContext.Database.ExecuteSqlRaw("ALTER TABLE [oms].[OrganizationFile] CHECK CONSTRAINT FK_OrganizationFile_Organization_OrganizationId;");
            _omsDbContext.Database.ExecuteSqlRaw("ALTER TABLE [oms].[OrganizationServiceInstance] CHECK CONSTRAINT FK_OrganizationServiceInstance_Organization_OrganizationId;");
            _locationDbContext.Database.ExecuteSqlRaw("ALTER TABLE [location].[Tenant] CHECK CONSTRAINT FK_Tenant_Organization_OrganizationId;");
        }

        /// <summary>
        /// Turns off the foreign keys that reference the oms Organization and Tenant ids and the
        /// location Organization id, so MigrateTenant and ManualRollback can rewrite a parent id
        /// independently of the rows that point at it. These statements run outside any transaction
        /// and stay in effect until they are restored.
        /// </summary>
        private void TemporaryDisableDatabasesForeignKeyConstraint(bool isTenantServiceInstanceAddOrgIdConstraint)
        {
            _logger.Debug("Disable foreign key constraint temporarily in K8S database");
            _omsDbContext.Database.ExecuteSqlRaw("ALTER TABLE [oms].[Tenant] NOCHECK CONSTRAINT FK_Tenant_Organization_OrganizationId;");
            _omsDbContext.Database.ExecuteSqlRaw("ALTER TABLE [oms].[TenantServiceInstance] NOCHECK CONSTRAINT FK_TenantServiceInstance_Tenant_TenantId;");
            if (isTenantServiceInstanceAddOrgIdConstraint)
            { 
                _omsDbContext.Database.ExecuteSqlRaw("ALTER TABLE [oms].[TenantServiceInstance] NOCHECK CONSTRAINT FK_TenantServiceInstance_Organization_OrganizationId;");
            }
            _omsDbContext.Database.ExecuteSqlRaw("ALTER TABLE [oms].[OrganizationFile] NOCHECK CONSTRAINT FK_OrganizationFile_Organization_OrganizationId;");
            _omsDbContext.Database.ExecuteSqlRaw("ALTER TABLE [oms].[OrganizationServiceInstance] NOCHECK CONSTRAINT FK_OrganizationServiceInstance_Organization_OrganizationId;");
            _locationDbContext.Database.ExecuteSqlRaw("ALTER TABLE [location].[Tenant] NOCHECK CONSTRAINT FK_Tenant_Organization_OrganizationId;");
        }

        /// <summary>
        /// Resolves the tenant in both the source and the destination before any write. Every name
        /// match ignores case; the source tenant must not be deleted, the organization must be
        /// Active, and the tenant must be Enabled under that organization. The source Key becomes
        /// the new id for both the organization and the tenant.
        /// </summary>
        private async Task MigrateTenant(string tenantName, bool isTenantServiceInstanceAddOrgIdConstraint)
        {
            _logger.Debug("Connecting source database...");
            var msiTenant = await _orchestratorDbContext.Tenants.FirstOrDefaultAsync((f) => f.TenancyName.ToLower().Equals(tenantName.ToLower()) && !f.IsDeleted);
            if(msiTenant == null)
            {
                _logger.Error("Cannot find tenant from source database");
                throw new ArgumentException("Cannot find tenant from source database");
            }
            _logger.Debug("Tenant retrived successfully from source database");
            // Parsed before any update, so a Key that is not a GUID throws FormatException and
            // leaves every database untouched.
            var newGuid = Guid.Parse(msiTenant.Key);

            _logger.Debug("Connecting destination database...");
            // The organization is matched by the same name as the tenant, so a tenant is found
            // only when its organization's LogicalName equals the tenant name.
            var omsOrg = await _omsDbContext.Organization.FirstOrDefaultAsync((f) => f.LogicalName.ToLower().Equals(tenantName.ToLower()) && f.Status.Equals(OrganizationStatus.Active));
            if (omsOrg == null)
            {
                _logger.Error("Cannot find Organization with name " + tenantName + " in destination database");
                throw new ArgumentException("Cannot find Organization with name " + tenantName + " in destination database");
            }
            _logger.Debug("Organization object retrived successfully from destination database");

            var omsTenant = await _omsDbContext.Tenant.FirstOrDefaultAsync((f) => f.OrganizationId.Equals(omsOrg.Id) && f.Name.ToLower().Equals(tenantName.ToLower()) && f.Status.Equals(TenantStatus.Enabled));
            if (omsTenant == null)
            {
                _logger.Error("Cannot find tenant with Name " + tenantName + " under Organization " + tenantName + " in destination database");
                throw new ArgumentException("Cannot find tenant with Name " + tenantName + " under Organization " + tenantName + " in destination database");
            }
            _logger.Debug("Tenant object retrived successfully from destination database");

            // The tenant must have an orchestrator instance; every service instance of the tenant
            // is rewritten.
            var omsOrchestrator = await _omsDbContext.TenantServiceInstance.FirstOrDefaultAsync((f) => f.TenantId.Equals(omsTenant.Id) && f.ServiceType.ToLower().Equals("orchestrator"));
            if (omsOrchestrator == null)
            {
                _logger.Error("Cannot find Orchestrator under Tenant " + tenantName + " in Organization " + tenantName + " in destination database");
                throw new ArgumentException("Cannot find Orchestrator under Tenant " + tenantName + " in Organization " + tenantName + " in destination database");
            }
            _logger.Debug("Orchestrator service instance object retrived successfully from destination database");

            _logger.Debug("Start oms migration");
            // Worked example with organization id A, tenant id T and Key K. Organization A becomes
            // K, and organization service instances and files move from A to K. Tenant T becomes K
            // with OrganizationId K, and every service instance of T moves to K. Afterwards the
            // organization and the tenant share the id K.
            using (IDbContextTransaction trans = _omsDbContext.Database.BeginTransaction())
            {
                try
                {
                    
                    // Migrate Tenant
                    _omsDbContext.Database.ExecuteSqlRaw("UPDATE [oms].[Organization] SET [Id] = {0} WHERE [Id] = {1};", newGuid, omsOrg.Id);
                    _omsDbContext.Database.ExecuteSqlRaw("UPDATE [oms].[OrganizationServiceInstance] SET [OrganizationId] = {0} WHERE [OrganizationId] = {1}", newGuid, omsOrg.Id);
                    _omsDbContext.Database.ExecuteSqlRaw("UPDATE [oms].[OrganizationFile] SET [OrganizationId] = {0} WHERE [OrganizationId] = {1}", newGuid, omsOrg.Id);
                    _omsDbContext.Database.ExecuteSqlRaw("UPDATE [oms].[Tenant] SET [Id] = {0}, [OrganizationId] = {1} WHERE [Id] = {2};", newGuid, newGuid, omsTenant.Id);
                    if (isTenantServiceInstanceAddOrgIdConstraint)
                    {
                        // With the flag set, the service instances' OrganizationId also moves to
                        // K, in step with their tenant.
                        _omsDbContext.Database.ExecuteSqlRaw("UPDATE [oms].[TenantServiceInstance] SET [TenantId] = {0}, [OrganizationId] = {1} WHERE [TenantId] = {2}", newGuid, newGuid, omsTenant.Id);
                    }
                    else
                    {
                        _omsDbContext.Database.ExecuteSqlRaw("UPDATE [oms].[TenantServiceInstance] SET [TenantId] = {0} WHERE [TenantId] = {1}", newGuid, omsTenant.Id);
                    }

                    // Oms commits before the location update starts, so a later failure must undo
                    // it with ManualRollback rather than with this transaction.
                    trans.Commit();
                }
                catch (Exception e)
                {
                    _logger.Error("Migration failed. All data has been restored to original state", e);
                    // Only oms has been written at this point, so rolling back this transaction
                    // alone is enough.
                    trans.Rollback();
                    throw new DbUpdateException("Migration failed. All data has been restored to original state", e);
                }
            }
            _logger.Debug("Oms migration succeeded. Start Location migration");

            using (IDbContextTransaction trans = _locationDbContext.Database.BeginTransaction())
            {
                try
                { 
                    // The location database gets the same id change as oms, for its Organization
                    // and Tenant rows only.
                    _locationDbContext.Database.ExecuteSqlRaw("UPDATE [location].[Organization] SET [Id] = {0} WHERE [Id] = {1}", newGuid, omsOrg.Id);
                    _locationDbContext.Database.ExecuteSqlRaw("UPDATE [location].[Tenant] SET [Id] = {0}, [OrganizationId] = {1} WHERE [Id] = {2}", newGuid, newGuid, omsTenant.Id);

                    trans.Commit();
                }
                catch (Exception e)
                {
                    _logger.Error("Migration failed. All data has been restored to original state", e);
                    // Oms has already committed, so its ids are written back first; the location
                    // transaction is then rolled back.
                    ManualRollback(newGuid, omsOrg, omsTenant, isTenantServiceInstanceAddOrgIdConstraint);
                    trans.Rollback();
                    throw new DbUpdateException("Migration failed. All data has been restored to original state", e);
                }
            }
            _logger.Debug("Location migration succeeded. Start Audit migration");

            using (IDbContextTransaction trans = _auditDbContext.Database.BeginTransaction())
            {
                try
                {
                    // Only the organization id of audit events moves; no tenant id is rewritten in
                    // the audit database.
                    _auditDbContext.Database.ExecuteSqlRaw("UPDATE [adt].[AuditEvent] SET [OrganizationId] = {0} WHERE [OrganizationId] = {1}", newGuid, omsOrg.Id);
                    
                    trans.Commit();
                }
                catch (Exception e)
                {
                    _logger.Error("Migration failed. All data has been restored to original state", e);
                    // Both oms and location have committed by now, so both are reverted.
                    ManualRollback(newGuid, omsOrg, omsTenant, isTenantServiceInstanceAddOrgIdConstraint, true);
                    trans.Rollback();
                    throw new DbUpdateException("Migration failed. All data has been restored to original state", e);
                }
            }
            _logger.Debug("All migrations succeeded");
        }

        /// <summary>
        /// Reverses the oms and location updates: rows that now hold key get back the ids held by
        /// omsOrg and omsTenant. Those entities were loaded before the raw SQL ran, and
        /// ExecuteSqlRaw bypasses the change tracker, so they still carry the original ids. Each
        /// database is reverted in its own transaction, which is committed.
        /// </summary>
        private void ManualRollback(
            Guid key,
            Organization omsOrg,
            Tenant omsTenant, 
            bool isTenantServiceInstanceAddOrgIdConstraint,
            bool includeLsRollback = false)
        {
            _logger.Debug("Manual rollback to OMS starts");
            using (IDbContextTransaction trans = _omsDbContext.Database.BeginTransaction())
            {
                _omsDbContext.Database.ExecuteSqlRaw("UPDATE [oms].[Organization] SET [Id] = {0} WHERE [Id] = {1};", omsOrg.Id, key);
                _omsDbContext.Database.ExecuteSqlRaw("UPDATE [oms].[OrganizationServiceInstance] SET [OrganizationId] = {0} WHERE [OrganizationId] = {1}", omsOrg.Id, key);
                _omsDbContext.Database.ExecuteSqlRaw("UPDATE [oms].[OrganizationFile] SET [OrganizationId] = {0} WHERE [OrganizationId] = {1}", omsOrg.Id, key);
                // After migration both Tenant columns hold key; Id goes back to the tenant's id
                // and OrganizationId goes back to the organization's id.
                _omsDbContext.Database.ExecuteSqlRaw("UPDATE [oms].[Tenant] SET [Id] = {0}, [OrganizationId] = {1} WHERE [Id] = {2};", omsTenant.Id, omsOrg.Id, key);
                if (isTenantServiceInstanceAddOrgIdConstraint)
                {
                    // This mirrors the flag check in MigrateTenant, so OrganizationId is written
                    // only where the column was rewritten.
                    _omsDbContext.Database.ExecuteSqlRaw("UPDATE [oms].[TenantServiceInstance] SET [TenantId] = {0}, [OrganizationId] = {1} WHERE [TenantId] = {2}", omsTenant.Id, omsOrg.Id, key);
                }
                else
                {
                    _omsDbContext.Database.ExecuteSqlRaw("UPDATE [oms].[TenantServiceInstance] SET [TenantId] = {0} WHERE [TenantId] = {1}", omsTenant.Id, key);
                }
                
                trans.Commit();
            }
            _logger.Debug("Manual rollback to OMS succeeded");

            // This is set only when location has already committed, which happens on an audit
            // failure.
            if (includeLsRollback)
            {
                _logger.Debug("Manual rollback to LS starts");
                using (IDbContextTransaction trans = _locationDbContext.Database.BeginTransaction())
                {
                    _locationDbContext.Database.ExecuteSqlRaw("UPDATE [location].[Organization] SET [Id] = {0} WHERE [Id] = {1}", omsOrg.Id, key);
                    _locationDbContext.Database.ExecuteSqlRaw("UPDATE [location].[Tenant] SET [Id] = {0}, [OrganizationId] = {1} WHERE [Id] = {2}", omsTenant.Id, omsOrg.Id, key);

                    trans.Commit();
                }
                _logger.Debug("Manual rollback to LS succeeded");
            }
        }
        #endregion
    }
}
