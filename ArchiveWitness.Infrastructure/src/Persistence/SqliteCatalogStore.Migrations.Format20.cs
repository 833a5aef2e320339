/*
 * Creates the format-20 SQLite catalog schema on first start, and refuses to touch any database
 * that already records a different format or holds unidentified objects. InitializeAsync acquires
 * the writer from _database, turns on write-ahead logging, opens a connection and reads the
 * recorded schema version. It then does one of three things: returns, throws, or creates every
 * table and index in a single transaction. The tables cover archives and their files, digest
 * observations and approved references, media validation results, jobs with their items and
 * resource claims, audit events, duplicate authorizations, scope rules and peer archive links. The
 * closing insert into schema_migrations is how later starts recognise format 20.
 */
using Microsoft.Data.Sqlite;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqliteCatalogStore : ICatalogStore, IPagedFileSearchStore, IFileFilterFacetStore, IArchiveStatisticsSnapshotStore, IMediaEvidenceStore, IBulkCatalogDecisionStore
{
    /// <summary>
    /// Repeated calls are harmless once the schema exists: the second call reads version 20 and
    /// returns. Only a database with no recorded version and no user objects is ever written to
    /// here. Any other state ends in NotSupportedException, and the existing data is left
    /// unchanged.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        // The writer is disposed only when the method returns, because of await using. The version
        // check, the object check and the schema creation all run while it is held, so nothing
        // else holding the same writer can write between the check and the create.
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        // Write-ahead logging is switched on before the version is read. This runs on every call,
        // including the early return for an existing format-20 database.
        await _database.EnableWriteAheadLoggingAsync(cancellationToken).ConfigureAwait(false);
        // A separate connection is opened for the reads and the schema script. It is disposed
        // after the transaction, since await using variables are disposed in reverse order.
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // A null result means no schema version is recorded, which the HasValue test below treats
        // as "not yet initialised". A number is the format that the data already claims.
        var existingVersion = await GetExistingSchemaVersionAsync(connection, cancellationToken).ConfigureAwait(false);

        // Fast path for the normal case: the catalog is already format 20, so nothing is created
        // or changed.
        if (existingVersion == 20)
        {
            // Returning here skips the whole schema script. Any later change to that script is
            // therefore never applied to a database that already records 20.
            return;
        }
        // Any recorded format other than 20 is rejected rather than upgraded or downgraded. For
        // example, a stored 19 or 21 reaches this branch, and the message reports that number.
        if (existingVersion is { } version && version != 20)
        {
            // string.Create with the invariant culture fixes how the version number is formatted
            // in the message, whatever the current culture is.
            throw new NotSupportedException(string.Create(
                global::System.Globalization.CultureInfo.InvariantCulture,
                $"This pre-release build supports data format 20, but the selected data uses format {version}. Archive Witness will not modify it. Remove the incompatible development data and start again."));
        }
        // No recorded version but existing user objects means the file holds something this code
        // did not create. Creating tables over it could collide with those objects or mix two
        // unrelated schemas, so it is rejected instead.
        if (!existingVersion.HasValue && await HasUserSchemaObjectsAsync(connection, cancellationToken).ConfigureAwait(false))
        {
            // Reached only when existingVersion is null and HasUserSchemaObjectsAsync reports
            // objects. An empty database skips this and goes on to creation.
            throw new NotSupportedException("The selected pre-release data does not identify a supported Archive Witness format. Archive Witness will not modify it. Remove the incompatible development data and start again.");
        }

        // All tables, indexes and the version row are created in one transaction. Disposing a
        // Microsoft.Data.Sqlite transaction without committing rolls it back. If the script fails
        // or is cancelled, nothing is left behind, and the next start again sees no version and no
        // objects.
        await using var transaction = connection.BeginTransaction();
        // Several rules live in the schema itself. In one archive, two paths that differ only by
        // case cannot coexist, because of the NOCASE unique index. Partial unique indexes allow at
        // most one primary algorithm per archive, one current observation per file and algorithm,
        // and one unsuperseded reference per file and algorithm. The peer-pair index orders the
        // two ids, so linking X to Y and then Y to X collides, and the CHECK forbids linking an
        // archive to itself. Declared cascades remove dependent rows with an archive or file,
        // while audit events keep their rows with the ids set to NULL.
        await ExecuteNonQueryAsync(connection, transaction, """
CREATE TABLE schema_migrations (
    version INTEGER PRIMARY KEY,
    applied_at_utc TEXT NOT NULL
);

CREATE TABLE archives (
    id TEXT PRIMARY KEY,
    name TEXT NOT NULL,
    root_path TEXT NOT NULL,
    volume_identity TEXT NULL,
    is_online INTEGER NOT NULL,
    created_at_utc TEXT NOT NULL,
    last_seen_at_utc TEXT NULL,
    root_state INTEGER NOT NULL DEFAULT 0,
    suggested_root_path TEXT NULL,
    secondary_digest_mode INTEGER NOT NULL DEFAULT 0,
    digest_preference_mode INTEGER NOT NULL DEFAULT 1,
    default_file_scope_treatment INTEGER NOT NULL DEFAULT 0,
    read_gently INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE files (
    id TEXT PRIMARY KEY,
    archive_id TEXT NOT NULL,
    relative_path TEXT NOT NULL,
    size INTEGER NOT NULL DEFAULT 0,
    last_write_time_utc TEXT NOT NULL,
    approved_at_utc TEXT NULL,
    last_verified_at_utc TEXT NULL,
    checksum_state INTEGER NOT NULL,
    media_state INTEGER NOT NULL,
    duplicate_state INTEGER NOT NULL,
    peer_state INTEGER NOT NULL,
    last_error TEXT NULL,
    presence_state INTEGER NOT NULL DEFAULT 0,
    verification_requirement INTEGER NOT NULL DEFAULT 0,
    previous_relative_path TEXT NULL,
    relocation_review_state INTEGER NOT NULL DEFAULT 0,
    accepted_missing_at_utc TEXT NULL,
    accepted_missing_note TEXT NULL,
    location_role INTEGER NOT NULL DEFAULT 0,
    related_expected_file_id TEXT NULL,
    approved_digest_algorithm INTEGER NULL,
    approved_digest TEXT NULL,
    current_digest_algorithm INTEGER NULL,
    current_digest TEXT NULL,
    scope_treatment INTEGER NOT NULL DEFAULT 0,
    file_role INTEGER NOT NULL DEFAULT 0,
    FOREIGN KEY (archive_id) REFERENCES archives(id) ON DELETE CASCADE,
    UNIQUE (archive_id, relative_path)
);

CREATE INDEX ix_files_presence ON files(presence_state, relocation_review_state);
CREATE INDEX ix_files_location_role ON files(archive_id, location_role, presence_state);
CREATE INDEX ix_files_related_expected ON files(related_expected_file_id, relocation_review_state);
CREATE INDEX ix_files_current_digest ON files(current_digest_algorithm, current_digest);
CREATE INDEX ix_files_approved_digest ON files(approved_digest_algorithm, approved_digest);
CREATE INDEX ix_files_scope ON files(archive_id, scope_treatment, file_role, location_role, presence_state);
CREATE UNIQUE INDEX ux_files_archive_relative_path_nocase
    ON files(archive_id, relative_path COLLATE NOCASE);
CREATE INDEX ix_files_relative_path_nocase
    ON files(relative_path COLLATE NOCASE, archive_id, id);
CREATE INDEX ix_files_checksum_archive ON files(checksum_state, archive_id);
CREATE INDEX ix_files_media_archive ON files(media_state, archive_id);
CREATE INDEX ix_files_duplicate_archive ON files(duplicate_state, archive_id);

CREATE TABLE archive_deletion_tombstones (
    id TEXT PRIMARY KEY,
    archive_id TEXT NOT NULL,
    name TEXT NOT NULL,
    root_path TEXT NOT NULL,
    volume_identity TEXT NULL,
    archive_created_at_utc TEXT NOT NULL,
    last_seen_at_utc TEXT NULL,
    deleted_at_utc TEXT NOT NULL,
    file_count INTEGER NOT NULL,
    total_bytes INTEGER NOT NULL
);

CREATE INDEX ix_archive_deletion_tombstones_deleted
    ON archive_deletion_tombstones(deleted_at_utc DESC);
CREATE INDEX ix_archive_deletion_tombstones_root
    ON archive_deletion_tombstones(root_path);

CREATE TABLE jobs (
    id TEXT PRIMARY KEY,
    kind TEXT NOT NULL,
    definition_version INTEGER NOT NULL,
    name TEXT NOT NULL,
    state INTEGER NOT NULL,
    definition_json TEXT NOT NULL,
    archive_ids_json TEXT NOT NULL,
    resource_keys_json TEXT NOT NULL,
    changes_mask INTEGER NOT NULL,
    depends_on_mask INTEGER NOT NULL,
    start_message TEXT NOT NULL,
    current_message TEXT NOT NULL,
    progress_text TEXT NOT NULL,
    throughput_text TEXT NOT NULL,
    eta_text TEXT NOT NULL,
    progress_percent REAL NOT NULL,
    is_indeterminate INTEGER NOT NULL,
    total_items INTEGER NOT NULL,
    completed_items INTEGER NOT NULL,
    failed_items INTEGER NOT NULL,
    total_bytes INTEGER NOT NULL,
    completed_bytes INTEGER NOT NULL,
    current_item_key TEXT NULL,
    current_path TEXT NULL,
    show_failure_dialog INTEGER NOT NULL,
    created_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL,
    started_at_utc TEXT NULL,
    completed_at_utc TEXT NULL,
    application_version TEXT NOT NULL,
    log_file_path TEXT NULL,
    resume_prompt_suppressed INTEGER NOT NULL DEFAULT 0
);

CREATE INDEX ix_jobs_state_updated ON jobs(state, updated_at_utc DESC);
CREATE INDEX ix_jobs_created ON jobs(created_at_utc DESC);

CREATE TABLE job_items (
    job_id TEXT NOT NULL,
    item_key TEXT NOT NULL,
    archive_id TEXT NULL,
    file_id TEXT NULL,
    relative_path TEXT NULL,
    state INTEGER NOT NULL,
    attempts INTEGER NOT NULL,
    expected_size INTEGER NOT NULL,
    expected_last_write_time_utc TEXT NULL,
    completed_bytes INTEGER NOT NULL,
    result_json TEXT NULL,
    error_kind TEXT NULL,
    error_message TEXT NULL,
    created_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL,
    started_at_utc TEXT NULL,
    completed_at_utc TEXT NULL,
    PRIMARY KEY (job_id, item_key),
    FOREIGN KEY (job_id) REFERENCES jobs(id) ON DELETE CASCADE
);

CREATE INDEX ix_job_items_state ON job_items(job_id, state, item_key);
CREATE INDEX ix_job_items_file ON job_items(file_id);

CREATE TABLE job_resource_claims (
    job_id TEXT NOT NULL,
    resource_kind TEXT NOT NULL,
    resource_key TEXT NOT NULL,
    effect_mask INTEGER NOT NULL,
    display_name TEXT NULL,
    created_at_utc TEXT NOT NULL,
    PRIMARY KEY (job_id, resource_kind, resource_key),
    FOREIGN KEY (job_id) REFERENCES jobs(id) ON DELETE CASCADE
);

CREATE INDEX ix_job_resource_claims_lookup
    ON job_resource_claims(resource_kind, resource_key);

CREATE TABLE archive_hash_algorithms (
    archive_id TEXT NOT NULL,
    algorithm INTEGER NOT NULL,
    changed_at_utc TEXT NOT NULL,
    is_primary INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (archive_id, algorithm),
    FOREIGN KEY (archive_id) REFERENCES archives(id) ON DELETE CASCADE
);

CREATE UNIQUE INDEX ux_archive_hash_algorithms_primary
    ON archive_hash_algorithms(archive_id) WHERE is_primary = 1;

CREATE TABLE file_digest_observations (
    id TEXT PRIMARY KEY,
    file_id TEXT NOT NULL,
    algorithm INTEGER NOT NULL,
    digest TEXT NOT NULL,
    provenance INTEGER NOT NULL,
    source TEXT NOT NULL,
    observed_at_utc TEXT NOT NULL,
    file_size INTEGER NOT NULL,
    last_write_time_utc TEXT NOT NULL,
    is_current INTEGER NOT NULL,
    FOREIGN KEY (file_id) REFERENCES files(id) ON DELETE CASCADE
);

CREATE INDEX ix_file_digest_observations_current
    ON file_digest_observations(file_id, algorithm, is_current, observed_at_utc DESC);
CREATE INDEX ix_file_digest_observations_value
    ON file_digest_observations(algorithm, digest);
CREATE UNIQUE INDEX ux_file_digest_observations_current
    ON file_digest_observations(file_id, algorithm) WHERE is_current = 1;

CREATE TABLE file_digest_references (
    id TEXT PRIMARY KEY,
    file_id TEXT NOT NULL,
    algorithm INTEGER NOT NULL,
    digest TEXT NOT NULL,
    provenance INTEGER NOT NULL,
    source TEXT NOT NULL,
    approved_at_utc TEXT NOT NULL,
    superseded_at_utc TEXT NULL,
    FOREIGN KEY (file_id) REFERENCES files(id) ON DELETE CASCADE
);

CREATE UNIQUE INDEX ux_file_digest_references_active
    ON file_digest_references(file_id, algorithm) WHERE superseded_at_utc IS NULL;
CREATE INDEX ix_file_digest_references_value
    ON file_digest_references(algorithm, digest);
CREATE INDEX ix_file_digest_references_file_history
    ON file_digest_references(file_id, approved_at_utc DESC, algorithm);

CREATE TABLE media_validations (
    id TEXT PRIMARY KEY,
    file_id TEXT NOT NULL,
    validator TEXT NOT NULL,
    level INTEGER NOT NULL,
    state INTEGER NOT NULL,
    started_at_utc TEXT NOT NULL,
    duration_ms INTEGER NOT NULL,
    format TEXT NULL,
    diagnostic TEXT NULL,
    validator_version TEXT NULL,
    policy_id TEXT NOT NULL DEFAULT 'legacy',
    policy_version INTEGER NOT NULL DEFAULT 1,
    read_arrangement INTEGER NOT NULL DEFAULT 0,
    source_digest_observation_id TEXT NULL,
    source_digest_algorithm INTEGER NULL,
    source_digest TEXT NULL,
    source_size INTEGER NULL,
    source_last_write_time_utc TEXT NULL,
    requested_stream_count INTEGER NOT NULL DEFAULT 0,
    completed_stream_count INTEGER NOT NULL DEFAULT 0,
    FOREIGN KEY (file_id) REFERENCES files(id) ON DELETE CASCADE,
    FOREIGN KEY (source_digest_observation_id) REFERENCES file_digest_observations(id) ON DELETE SET NULL
);

CREATE INDEX ix_media_validations_file_started
    ON media_validations(file_id, started_at_utc DESC);
CREATE INDEX ix_media_validations_source_observation
    ON media_validations(source_digest_observation_id);

CREATE TABLE media_validation_streams (
    validation_id TEXT NOT NULL,
    stream_index INTEGER NOT NULL,
    stream_kind INTEGER NOT NULL,
    codec TEXT NULL,
    requested INTEGER NOT NULL,
    reached_end_of_stream INTEGER NOT NULL,
    sample_rate INTEGER NULL,
    channels INTEGER NULL,
    channel_layout TEXT NULL,
    sample_format TEXT NULL,
    width INTEGER NULL,
    height INTEGER NULL,
    PRIMARY KEY (validation_id, stream_index),
    FOREIGN KEY (validation_id) REFERENCES media_validations(id) ON DELETE CASCADE
);

CREATE TABLE duplicate_authorizations (
    id TEXT PRIMARY KEY,
    digest TEXT NOT NULL,
    file_id TEXT NOT NULL,
    authorized_at_utc TEXT NOT NULL,
    note TEXT NULL,
    digest_algorithm INTEGER NOT NULL,
    FOREIGN KEY (file_id) REFERENCES files(id) ON DELETE CASCADE,
    UNIQUE (digest_algorithm, digest, file_id)
);

CREATE INDEX ix_duplicate_authorizations_file
    ON duplicate_authorizations(file_id);

CREATE TABLE audit_events (
    id TEXT PRIMARY KEY,
    occurred_at_utc TEXT NOT NULL,
    event_type TEXT NOT NULL,
    archive_id TEXT NULL,
    file_id TEXT NULL,
    payload_json TEXT NOT NULL,
    FOREIGN KEY (archive_id) REFERENCES archives(id) ON DELETE SET NULL,
    FOREIGN KEY (file_id) REFERENCES files(id) ON DELETE SET NULL
);

CREATE INDEX ix_audit_events_file_history
    ON audit_events(file_id, occurred_at_utc DESC);
CREATE INDEX ix_audit_events_archive_history
    ON audit_events(archive_id, occurred_at_utc DESC);

CREATE TABLE archive_file_scope_rules (
    archive_id TEXT NOT NULL,
    ordinal INTEGER NOT NULL,
    pattern TEXT NOT NULL,
    treatment INTEGER NOT NULL,
    PRIMARY KEY (archive_id, ordinal),
    FOREIGN KEY (archive_id) REFERENCES archives(id) ON DELETE CASCADE
);

CREATE TABLE peer_archive_links (
    id TEXT PRIMARY KEY,
    left_archive_id TEXT NOT NULL,
    right_archive_id TEXT NOT NULL,
    name TEXT NOT NULL,
    created_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL,
    CHECK (left_archive_id <> right_archive_id),
    FOREIGN KEY (left_archive_id) REFERENCES archives(id) ON DELETE CASCADE,
    FOREIGN KEY (right_archive_id) REFERENCES archives(id) ON DELETE CASCADE
);

CREATE UNIQUE INDEX ux_peer_archive_links_pair
    ON peer_archive_links(
        CASE WHEN left_archive_id < right_archive_id THEN left_archive_id ELSE right_archive_id END,
        CASE WHEN left_archive_id < right_archive_id THEN right_archive_id ELSE left_archive_id END);
CREATE INDEX ix_peer_archive_links_left ON peer_archive_links(left_archive_id);
CREATE INDEX ix_peer_archive_links_right ON peer_archive_links(right_archive_id);

CREATE TABLE peer_subtree_mappings (
    id TEXT PRIMARY KEY,
    link_id TEXT NOT NULL,
    ordinal INTEGER NOT NULL,
    left_prefix TEXT NOT NULL COLLATE NOCASE,
    right_prefix TEXT NOT NULL COLLATE NOCASE,
    FOREIGN KEY (link_id) REFERENCES peer_archive_links(id) ON DELETE CASCADE,
    UNIQUE (link_id, ordinal),
    UNIQUE (link_id, left_prefix),
    UNIQUE (link_id, right_prefix)
);

CREATE TABLE peer_comparison_views (
    id TEXT PRIMARY KEY,
    link_id TEXT NOT NULL,
    name TEXT NOT NULL COLLATE NOCASE,
    definition_json TEXT NOT NULL,
    created_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL,
    FOREIGN KEY (link_id) REFERENCES peer_archive_links(id) ON DELETE CASCADE,
    UNIQUE (link_id, name)
);

INSERT INTO schema_migrations(version, applied_at_utc)
VALUES (20, strftime('%Y-%m-%dT%H:%M:%fZ', 'now'));
""", cancellationToken).ConfigureAwait(false);
        // The version row is written inside the script with strftime, as a UTC ISO-8601 time with
        // milliseconds and a trailing Z. It becomes visible only with this commit, together with
        // the schema it describes.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
