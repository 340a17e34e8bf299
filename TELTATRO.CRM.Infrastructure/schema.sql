-- The CRM's own tables (TELTATRO.CRM.Infrastructure.DataAccess). Safe to run again.
CREATE TABLE IF NOT EXISTS defined_list_items (
    id                       serial      PRIMARY KEY,
    defined_list_type        text        NOT NULL,
    defined_list_value       text        NOT NULL,
    defined_list_description text,
    external_system_id       text,
    defined_list_default     boolean     NOT NULL DEFAULT false,
    defined_list_sort        integer     NOT NULL DEFAULT 0,
    date_updated             timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS scheduling_preferences (
    user_name  text PRIMARY KEY,
    time_zone  text
);
