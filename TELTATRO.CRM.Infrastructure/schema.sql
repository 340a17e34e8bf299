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

CREATE TABLE IF NOT EXISTS voice_profiles (
    id               serial      PRIMARY KEY,
    owner_name       text        NOT NULL,
    content          text        NOT NULL,
    version          integer     NOT NULL DEFAULT 1,
    updated_at       timestamptz NOT NULL DEFAULT now(),
    last_analyzed_at timestamptz,
    core_patterns    text,
    anti_patterns    text,
    style_rules      text
);

CREATE TABLE IF NOT EXISTS voice_refinements (
    id              serial      PRIMARY KEY,
    profile_id      integer     NOT NULL REFERENCES voice_profiles (id),
    status          text        NOT NULL DEFAULT 'Pending',
    source          text        NOT NULL,
    proposed_change text        NOT NULL,
    confidence      double precision NOT NULL,
    evidence        text,
    created_at      timestamptz NOT NULL DEFAULT now(),
    resolved_at     timestamptz
);

-- Updates applied to a profile (Submit Update), listed in the change log beside the refinements.
CREATE TABLE IF NOT EXISTS voice_profile_updates (
    id          serial      PRIMARY KEY,
    profile_id  integer     NOT NULL REFERENCES voice_profiles (id),
    source      text        NOT NULL,
    status      text        NOT NULL,
    summary     text,
    detail      text,
    created_at  timestamptz NOT NULL DEFAULT now()
);
