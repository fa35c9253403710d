CREATE TABLE asset_archive_audit(sequence INTEGER PRIMARY KEY,gtin TEXT NOT NULL,serial_number TEXT NOT NULL,archived INTEGER NOT NULL CHECK(archived IN (0,1)),at_ms INTEGER NOT NULL);
