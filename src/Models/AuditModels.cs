/*
 * Maps the tables the tenant migrator reads through EF Core into four contexts. Program builds the
 * audit, location and OMS contexts on one platform connection string and the orchestrator context
 * on a separate one. The audit, location and OMS contexts each expose a MigrationHistory set, and
 * the OMS context also exposes tenants, organizations and tenant service instances. Each entity
 * class carries only the columns declared here, so EF reads no other columns from those tables.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace MsiToK8sTenantMigrator.Models
{
    public class AuditDbContext : DbContext
    {
        public AuditDbContext()
        { }

        public AuditDbContext(DbContextOptions<AuditDbContext> options) : base(options)
        { }

        public virtual DbSet<AuditMigrationHistory> MigrationHistory { get; set; }
    }

    #region MSI Table definition
    /// <summary>
    /// The three history classes map same-named tables in separate schemas within one database and
    /// differ only by schema.
    /// </summary>
    [Table("__MigrationHistory", Schema = "adt")]
    public class AuditMigrationHistory
    {
        /// <summary>
        /// [Key] is required because EF's key convention looks for Id or the type name plus Id, and
        /// MigrationId matches neither.
        /// </summary>
        [Key]
        public string MigrationId { get; set; }
    }

    #endregion

    public class LocationDbContext : DbContext
    {
        public LocationDbContext()
        { }

        public LocationDbContext(DbContextOptions<LocationDbContext> options) : base(options)
        { }

        public virtual DbSet<LocationMigrationHistory> MigrationHistory { get; set; }
    }

    #region MSI Table definition
    [Table("__MigrationHistory", Schema = "location")]
    public class LocationMigrationHistory
    {
        [Key]
        public string MigrationId { get; set; }

    }

    #endregion

    public class OmsDbContext : DbContext
    {
        public OmsDbContext()
        { }

        public OmsDbContext(DbContextOptions<OmsDbContext> options) : base(options)
        { }

        public virtual DbSet<Tenant> Tenant { get; set; }

        public virtual DbSet<Organization> Organization { get; set; }

        public virtual DbSet<TenantServiceInstance> TenantServiceInstance { get; set; }

        public virtual DbSet<OmsMigrationHistory> MigrationHistory { get; set; }
    }

    #region MSI Table definition
    /// <summary>
    /// Id becomes the key by convention, and OrganizationId is a plain Guid column with no
    /// navigation property, so any join to Organization has to be written in the query.
    /// </summary>
    [Table("Tenant", Schema = "oms")]
    public class Tenant
    {
        public System.Guid Id { get; set; }

        public System.Guid OrganizationId { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// EF stores the enum as its integer by default, so the gapped values must match the table.
        /// For example, a stored 4 reads as Disabled, and an unlisted value such as 3 still loads
        /// as an unnamed enum value.
        /// </summary>
        public TenantStatus Status { get; set; }
    }

    public enum TenantStatus
    {
        Enabled = 2,
        Disabled = 4,
        Deleted = 6
    }

    [Table("Organization", Schema = "oms")]
    public class Organization
    {
        public System.Guid Id { get; set; }

        public string Name { get; set; }

        public string LogicalName { get; set; }

        public OrganizationStatus Status { get; set; }
    }

    /// <summary>
    /// The numbering differs from TenantStatus: here 3 means Deleted, while 3 has no name for
    /// tenants.
    /// </summary>
    public enum OrganizationStatus
    {
        Provisioning = 1,
        Active = 2,
        Deleted = 3
    }

    [Table("TenantServiceInstance", Schema = "oms")]
    public class TenantServiceInstance
    {
        public System.Guid Id { get; set; }

        public System.Guid TenantId { get; set; }

        public string ServiceType { get; set; }
    }

    [Table("__MigrationHistory", Schema = "oms")]
    public class OmsMigrationHistory
    {
        [Key]
        public string MigrationId { get; set; }
    }

    #endregion

    public class OrchestratorDbContext : DbContext
    {
        public OrchestratorDbContext()
        { }

        public OrchestratorDbContext(DbContextOptions<OrchestratorDbContext> options) : base(options)
        { }

        public virtual DbSet<Tenants> Tenants { get; set; }
    }

    #region MSI Table definition
    /// <summary>
    /// Without a Table attribute, EF names this table after the DbSet property, Tenants, in the
    /// default schema.
    /// </summary>
    public class Tenants
    {
        public int Id { get; set; }

        /// <summary>
        /// MaxLength only sets the column size in EF's model, because EF Core does not check value
        /// lengths on save.
        /// </summary>
        [MaxLength(64)]
        public string TenancyName { get; set; }

        [MaxLength(128)]
        public string Key { get; set; }

        public bool IsDeleted { get; set; }
    }
    #endregion
}
