-- Sample source database for the SQL Server stand-in (which can't run here).
CREATE TABLE Tenants(Id int PRIMARY KEY, TenancyName nvarchar(64), [Key] nvarchar(128), IsDeleted bit);
INSERT INTO Tenants VALUES
 (1, 'Alpha', 'DDDDDDDD-0000-0000-0000-00000000000D', 1),
 (2, 'Alpha', 'AAAAAAAA-0000-0000-0000-00000000000A', 0),
 (3, 'Beta', 'BBBBBBBB-0000-0000-0000-00000000000B', 0),
 (4, 'Gamma', 'CCCCCCCC-0000-0000-0000-00000000000C', 0);
