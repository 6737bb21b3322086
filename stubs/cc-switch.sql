-- Stand-in for CC Switch's database (cc-switch.db): schema version 24 with only the tables and
-- columns this tool reads and writes. Not CC Switch's own schema.
-- Load: sqlite3 ~/.cc-switch/cc-switch.db < stubs/cc-switch.sql
PRAGMA user_version = 24;
CREATE TABLE providers (
    id TEXT NOT NULL,
    app_type TEXT NOT NULL,
    name TEXT NOT NULL,
    settings_config TEXT NOT NULL,
    category TEXT,
    created_at INTEGER,
    meta TEXT,
    is_current INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (id, app_type)
);
CREATE TABLE proxy_live_backup (
    app_type TEXT NOT NULL
);
CREATE TABLE proxy_config (
    app_type TEXT NOT NULL PRIMARY KEY,
    live_takeover_active INTEGER NOT NULL DEFAULT 0
);
