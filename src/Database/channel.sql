-- The channels that object references (__CALLATIA-REF:n§OBJ|CHANNEL§ID|<id>§output-…__) read their output path and name from.
CREATE SCHEMA IF NOT EXISTS callatia;

CREATE TABLE IF NOT EXISTS callatia."channel" (
    "id" text PRIMARY KEY,
    "outputPath" text NOT NULL DEFAULT '',
    "outputName" text NOT NULL DEFAULT ''
);
