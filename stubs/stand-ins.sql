-- Stand-in for the maker's entity store: every entity of every tenant and type as one JSON row.
CREATE TABLE IF NOT EXISTS stand_in_entities (
    tenant      text  NOT NULL,
    entity_type text  NOT NULL,
    id          uuid  NOT NULL,
    data        jsonb NOT NULL,
    PRIMARY KEY (tenant, entity_type, id)
);
