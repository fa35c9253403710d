CREATE TABLE task_results_v10(result_id TEXT PRIMARY KEY NOT NULL,plan_id TEXT NOT NULL,device TEXT NOT NULL,manifest_sha256 TEXT NOT NULL,sha256 TEXT NOT NULL,manifest TEXT NOT NULL,payload TEXT NOT NULL,received_at_ms INTEGER NOT NULL,validation TEXT NOT NULL,validation_reason TEXT,evaluated_at_ms INTEGER,evaluation_note TEXT,CHECK(evaluated_at_ms IS NULL OR validation='VALID'));
INSERT INTO task_results_v10 SELECT * FROM task_results;
DROP TABLE task_results;
ALTER TABLE task_results_v10 RENAME TO task_results;
CREATE INDEX task_results_plan_idx ON task_results(plan_id);
