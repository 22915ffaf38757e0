-- What a new, empty SQL Server database needs before DB_Init: the version table at 5.0, so that
-- DB_Init takes the upgrade path and creates every other table itself.
IF OBJECT_ID('sVer') IS NULL CREATE TABLE sVer (id INT IDENTITY(1,1) PRIMARY KEY NOT NULL, Version INT NOT NULL DEFAULT 0, Revision INT NOT NULL DEFAULT 0);
IF NOT EXISTS (SELECT 1 FROM sVer) INSERT INTO sVer (Version, Revision) VALUES (5, 0);
