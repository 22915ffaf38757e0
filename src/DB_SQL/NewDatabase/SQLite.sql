-- What a new, empty SQLite database needs before DB_Init: the version table at 5.0, so that
-- DB_Init takes the upgrade path and creates every other table itself.
CREATE TABLE IF NOT EXISTS sVer (id INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL, Version INT NOT NULL DEFAULT 0, Revision INT NOT NULL DEFAULT 0);
INSERT INTO sVer (Version, Revision) SELECT 5, 0 WHERE NOT EXISTS (SELECT 1 FROM sVer);
