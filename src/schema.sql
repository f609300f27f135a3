-- Update settings of the configuration database: one row, id 1
CREATE TABLE IF NOT EXISTS update_settings (
    id integer PRIMARY KEY,
    new_updates_notifications boolean NOT NULL,
    updates_installed_notifications boolean NOT NULL,
    notify_administrators boolean NOT NULL,
    notification_recipients text[] NOT NULL
);
INSERT INTO update_settings VALUES (1, false, false, true, '{}') ON CONFLICT (id) DO NOTHING;
