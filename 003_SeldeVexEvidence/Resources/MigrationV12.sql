CREATE TABLE sp_rejected_movements(record_id TEXT PRIMARY KEY NOT NULL REFERENCES evidence_records(record_id),reason TEXT NOT NULL,decided_at_ms INTEGER NOT NULL);
