-- Sample platform database for the SQL Server stand-in (which can't run here): oms, location and adt schemas.
-- Alpha and Beta migrate; the Provisioning Alpha organization and Gamma stay as they are.
CREATE TABLE oms.__MigrationHistory(MigrationId nvarchar(150) PRIMARY KEY);
CREATE TABLE oms.Organization(Id uniqueidentifier PRIMARY KEY, Name nvarchar(64), LogicalName nvarchar(64), Status int);
CREATE TABLE oms.Tenant(Id uniqueidentifier PRIMARY KEY, OrganizationId uniqueidentifier, Name nvarchar(64), Status int,
 CONSTRAINT FK_Tenant_Organization_OrganizationId FOREIGN KEY(OrganizationId) REFERENCES Organization(Id));
CREATE TABLE oms.TenantServiceInstance(Id uniqueidentifier PRIMARY KEY, TenantId uniqueidentifier, OrganizationId uniqueidentifier, ServiceType nvarchar(64),
 CONSTRAINT FK_TenantServiceInstance_Tenant_TenantId FOREIGN KEY(TenantId) REFERENCES Tenant(Id),
 CONSTRAINT FK_TenantServiceInstance_Organization_OrganizationId FOREIGN KEY(OrganizationId) REFERENCES Organization(Id));
CREATE TABLE oms.OrganizationFile(Id uniqueidentifier PRIMARY KEY, OrganizationId uniqueidentifier, Name nvarchar(64),
 CONSTRAINT FK_OrganizationFile_Organization_OrganizationId FOREIGN KEY(OrganizationId) REFERENCES Organization(Id));
CREATE TABLE oms.OrganizationServiceInstance(Id uniqueidentifier PRIMARY KEY, OrganizationId uniqueidentifier, ServiceType nvarchar(64),
 CONSTRAINT FK_OrganizationServiceInstance_Organization_OrganizationId FOREIGN KEY(OrganizationId) REFERENCES Organization(Id));
CREATE TABLE location.__MigrationHistory(MigrationId nvarchar(150) PRIMARY KEY);
CREATE TABLE location.Organization(Id uniqueidentifier PRIMARY KEY, Name nvarchar(64));
CREATE TABLE location.Tenant(Id uniqueidentifier PRIMARY KEY, OrganizationId uniqueidentifier, Name nvarchar(64),
 CONSTRAINT FK_Tenant_Organization_OrganizationId FOREIGN KEY(OrganizationId) REFERENCES Organization(Id));
CREATE TABLE adt.__MigrationHistory(MigrationId nvarchar(150) PRIMARY KEY);
CREATE TABLE adt.AuditEvent(Id int PRIMARY KEY, OrganizationId uniqueidentifier, Action nvarchar(64));

INSERT INTO oms.__MigrationHistory VALUES ('20200305200612_IntialMigration'), ('20211123030051_AddOrganizationIdToTenantServiceInstance'), ('20220302184818_UpdateCommandTable');
INSERT INTO location.__MigrationHistory VALUES ('20210325214435_AddLocationOnPrem'), ('20220127095104_AddProvisioningSectionInServiceMetadata');
INSERT INTO adt.__MigrationHistory VALUES ('20200630220518_InitialCreate'), ('20220127055625_AddMaintenanceMode');
INSERT INTO oms.Organization VALUES
 ('10000000-0000-0000-0000-00000000000D', 'Alpha', 'Alpha', 1),
 ('10000000-0000-0000-0000-00000000000A', 'Alpha', 'Alpha', 2),
 ('10000000-0000-0000-0000-00000000000B', 'Beta', 'Beta', 2),
 ('10000000-0000-0000-0000-00000000000C', 'Gamma', 'Gamma', 2);
INSERT INTO oms.Tenant VALUES
 ('20000000-0000-0000-0000-00000000000D', '10000000-0000-0000-0000-00000000000D', 'Alpha', 2),
 ('20000000-0000-0000-0000-00000000000A', '10000000-0000-0000-0000-00000000000A', 'Alpha', 2),
 ('20000000-0000-0000-0000-00000000000B', '10000000-0000-0000-0000-00000000000B', 'Beta', 2),
 ('20000000-0000-0000-0000-00000000000C', '10000000-0000-0000-0000-00000000000C', 'Gamma', 2);
INSERT INTO oms.TenantServiceInstance VALUES
 ('30000000-0000-0000-0000-00000000000D', '20000000-0000-0000-0000-00000000000D', '10000000-0000-0000-0000-00000000000D', 'orchestrator'),
 ('30000000-0000-0000-0000-00000000000A', '20000000-0000-0000-0000-00000000000A', '10000000-0000-0000-0000-00000000000A', 'Orchestrator'),
 ('31000000-0000-0000-0000-00000000000A', '20000000-0000-0000-0000-00000000000A', '10000000-0000-0000-0000-00000000000A', 'insights'),
 ('30000000-0000-0000-0000-00000000000B', '20000000-0000-0000-0000-00000000000B', '10000000-0000-0000-0000-00000000000B', 'orchestrator'),
 ('30000000-0000-0000-0000-00000000000C', '20000000-0000-0000-0000-00000000000C', '10000000-0000-0000-0000-00000000000C', 'orchestrator');
INSERT INTO oms.OrganizationServiceInstance VALUES
 ('40000000-0000-0000-0000-00000000000A', '10000000-0000-0000-0000-00000000000A', 'identity'),
 ('40000000-0000-0000-0000-00000000000B', '10000000-0000-0000-0000-00000000000B', 'identity'),
 ('40000000-0000-0000-0000-00000000000C', '10000000-0000-0000-0000-00000000000C', 'identity');
INSERT INTO oms.OrganizationFile VALUES
 ('50000000-0000-0000-0000-00000000000A', '10000000-0000-0000-0000-00000000000A', 'logo.png'),
 ('50000000-0000-0000-0000-00000000000B', '10000000-0000-0000-0000-00000000000B', 'logo.png'),
 ('50000000-0000-0000-0000-00000000000C', '10000000-0000-0000-0000-00000000000C', 'logo.png');
INSERT INTO location.Organization VALUES
 ('10000000-0000-0000-0000-00000000000A', 'Alpha'), ('10000000-0000-0000-0000-00000000000B', 'Beta'), ('10000000-0000-0000-0000-00000000000C', 'Gamma');
INSERT INTO location.Tenant VALUES
 ('20000000-0000-0000-0000-00000000000A', '10000000-0000-0000-0000-00000000000A', 'Alpha'),
 ('20000000-0000-0000-0000-00000000000B', '10000000-0000-0000-0000-00000000000B', 'Beta'),
 ('20000000-0000-0000-0000-00000000000C', '10000000-0000-0000-0000-00000000000C', 'Gamma');
INSERT INTO adt.AuditEvent VALUES
 (1, '10000000-0000-0000-0000-00000000000A', 'Created'), (2, '10000000-0000-0000-0000-00000000000A', 'Updated'),
 (3, '10000000-0000-0000-0000-00000000000B', 'Created'), (4, '10000000-0000-0000-0000-00000000000C', 'Created');
