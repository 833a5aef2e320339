/*
 * Brings the SQLite catalog up to data format 19 when the store starts, and refuses any catalog in
 * a newer format. InitializeAsync reads the stored format and backs up an existing older catalog.
 * Then, in one transaction, it creates the baseline tables if they are absent and runs each
 * numbered step above the current version, in ascending order, passing each step's number to
 * InsertMigrationAsync. A fresh database starts at the baseline and runs every step, so new and
 * upgraded catalogs end in the same shape. Nothing is committed until all steps succeed, and a
 * failure after a backup is rethrown with the backup path.
 */
using Microsoft.Data.Sqlite;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using System.Text.Json;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqliteCatalogStore : ICatalogStore, IMediaEvidenceStore, IBulkCatalogDecisionStore
{
    /// <summary>
    /// Safe to call on every start. A catalog already at format 19 runs only the IF NOT EXISTS
    /// baseline and commits an unchanged schema. A catalog at format 15, for example, runs steps
    /// 16, 17, 18 and 19 in that order.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        // The connection is disposed when the method returns. Because the transaction below is
        // declared after it, the transaction is disposed first, which rolls back anything not
        // committed.
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);

        // This first read happens outside any transaction and decides only two things: whether to
        // refuse a newer catalog and whether to take a backup. The version that drives the steps
        // is read again inside the transaction further down.
        var existingSchemaVersion = await GetExistingSchemaVersionAsync(connection, cancellationToken).ConfigureAwait(false);
        // The check runs before the backup and before the transaction begins, so a catalog in a
        // newer format is neither copied nor written to.
        if (existingSchemaVersion > 19)
        {
            // Any value of 20 or above stops initialization here, before any table is created or
            // altered.
            throw new NotSupportedException(
                $"This Archive Witness data was created by a newer version (data format {existingSchemaVersion}). This version supports through format 19 and will not change it. Open it with the same or a newer Archive Witness version.");
        }

        // Back up before touching an existing catalog. Version 0 creates the very first supported data format.
        var migrationBackupPath = existingSchemaVersion > 0 && existingSchemaVersion < 19
            ? await CreateMigrationBackupAsync(connection, existingSchemaVersion, cancellationToken).ConfigureAwait(false)
            : null;

        // SQLite DDL is transactional, so the ALTER TABLE, CREATE and DROP statements in every
        // step are rolled back together with the data updates if a later step fails.
        await using var transaction = connection.BeginTransaction();
        // Every step between here and the commit shares the one transaction, so a catalog is never
        // left between two formats.
        try
        {
            // The baseline is the format 1 shape. On an existing catalog, IF NOT EXISTS leaves
            // every table and index untouched. On an empty database it creates the tables that the
            // later ALTER TABLE steps expect. It also guarantees that schema_migrations exists
            // before the version is read again below.
            await ExecuteNonQueryAsync(
                connection,
                transaction,
                "CREATE TABLE IF NOT EXISTS schema_migrations (\r\n    version INTEGER PRIMARY KEY,\r\n    applied_at_utc TEXT NOT NULL\r\n);\r\n\r\nCREATE TABLE IF NOT EXISTS archives (\r\n    id TEXT PRIMARY KEY,\r\n    name TEXT NOT NULL,\r\n    root_path TEXT NOT NULL,\r\n    volume_identity TEXT NULL,\r\n    is_online INTEGER NOT NULL,\r\n    created_at_utc TEXT NOT NULL,\r\n    last_seen_at_utc TEXT NULL\r\n);\r\n\r\nCREATE TABLE IF NOT EXISTS files (\r\n    id TEXT PRIMARY KEY,\r\n    archive_id TEXT NOT NULL,\r\n    relative_path TEXT NOT NULL,\r\n    size INTEGER NOT NULL DEFAULT 0,\r\n    last_write_time_utc TEXT NOT NULL,\r\n    approved_sha256 TEXT NULL,\r\n    current_sha256 TEXT NULL,\r\n    approved_at_utc TEXT NULL,\r\n    last_verified_at_utc TEXT NULL,\r\n    checksum_state INTEGER NOT NULL,\r\n    media_state INTEGER NOT NULL,\r\n    duplicate_state INTEGER NOT NULL,\r\n    peer_state INTEGER NOT NULL,\r\n    last_error TEXT NULL,\r\n    FOREIGN KEY (archive_id) REFERENCES archives(id) ON DELETE CASCADE,\r\n    UNIQUE (archive_id, relative_path)\r\n);\r\n\r\nCREATE INDEX IF NOT EXISTS ix_files_current_sha256 ON files(current_sha256);\r\nCREATE INDEX IF NOT EXISTS ix_files_approved_sha256 ON files(approved_sha256);\r\nCREATE INDEX IF NOT EXISTS ix_files_states ON files(checksum_state, media_state, duplicate_state);\r\nCREATE INDEX IF NOT EXISTS ix_files_relative_path ON files(relative_path);\r\n\r\nCREATE TABLE IF NOT EXISTS file_versions (\r\n    id TEXT PRIMARY KEY,\r\n    file_id TEXT NOT NULL,\r\n    sha256 TEXT NOT NULL,\r\n    approved_at_utc TEXT NOT NULL,\r\n    reason TEXT NOT NULL,\r\n    FOREIGN KEY (file_id) REFERENCES files(id) ON DELETE CASCADE\r\n);\r\n\r\nCREATE TABLE IF NOT EXISTS media_validations (\r\n    id TEXT PRIMARY KEY,\r\n    file_id TEXT NOT NULL,\r\n    validator TEXT NOT NULL,\r\n    level INTEGER NOT NULL,\r\n    state INTEGER NOT NULL,\r\n    started_at_utc TEXT NOT NULL,\r\n    duration_ms INTEGER NOT NULL,\r\n    format TEXT NULL,\r\n    diagnostic TEXT NULL,\r\n    FOREIGN KEY (file_id) REFERENCES files(id) ON DELETE CASCADE\r\n);\r\n\r\nCREATE TABLE IF NOT EXISTS duplicate_authorizations (\r\n    id TEXT PRIMARY KEY,\r\n    sha256 TEXT NOT NULL,\r\n    file_id TEXT NOT NULL,\r\n    authorized_at_utc TEXT NOT NULL,\r\n    note TEXT NULL,\r\n    FOREIGN KEY (file_id) REFERENCES files(id) ON DELETE CASCADE,\r\n    UNIQUE (sha256, file_id)\r\n);\r\n\r\nCREATE TABLE IF NOT EXISTS audit_events (\r\n    id TEXT PRIMARY KEY,\r\n    occurred_at_utc TEXT NOT NULL,\r\n    event_type TEXT NOT NULL,\r\n    archive_id TEXT NULL,\r\n    file_id TEXT NULL,\r\n    payload_json TEXT NOT NULL,\r\n    FOREIGN KEY (archive_id) REFERENCES archives(id) ON DELETE SET NULL,\r\n    FOREIGN KEY (file_id) REFERENCES files(id) ON DELETE SET NULL\r\n);",
                cancellationToken).ConfigureAwait(false);

            // Read after the baseline so that a fresh database, which has just gained an empty
            // schema_migrations table, can be read too. The local variable is then advanced after
            // each step, so later guards do not have to query again.
            var schemaVersion = await GetSchemaVersionAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            // Format 1 has no SQL of its own. The baseline above already is that shape, so only
            // the version number is recorded.
            if (schemaVersion < 1)
            {
                // The number is recorded within the same transaction, so the version recorded for
                // the catalog moves only if the whole run commits.
                await InsertMigrationAsync(connection, transaction, 1, cancellationToken).ConfigureAwait(false);
                schemaVersion = 1;
            }

            // Step 2 adds presence, verification and relocation columns. Their NOT NULL DEFAULT
            // values fill every existing row, so no existing row violates the new constraints.
            if (schemaVersion < 2)
            {
                // Rows with checksum_state 7 or 8 have their checksum_state recalculated from the
                // two hashes: both null gives 0, only approved null gives 1, equal gives 2,
                // otherwise 3. For state 8, the previous path is cut out of last_error: with the
                // prefix 'Probable move from ', which is 19 characters, SUBSTR from 20 turns
                // 'Probable move from a/b.txt' into 'a/b.txt'. Rows whose message lacks the prefix
                // get NULL, and step 3 then skips them.
                await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    "ALTER TABLE files ADD COLUMN presence_state INTEGER NOT NULL DEFAULT 0;\r\nALTER TABLE files ADD COLUMN verification_requirement INTEGER NOT NULL DEFAULT 0;\r\nALTER TABLE files ADD COLUMN previous_relative_path TEXT NULL;\r\nALTER TABLE files ADD COLUMN relocation_review_state INTEGER NOT NULL DEFAULT 0;\r\nALTER TABLE files ADD COLUMN accepted_missing_at_utc TEXT NULL;\r\nALTER TABLE files ADD COLUMN accepted_missing_note TEXT NULL;\r\n\r\nUPDATE files\r\nSET presence_state = 1,\r\n    verification_requirement = 1,\r\n    checksum_state = CASE\r\n        WHEN approved_sha256 IS NULL AND current_sha256 IS NULL THEN 0\r\n        WHEN approved_sha256 IS NULL THEN 1\r\n        WHEN approved_sha256 = current_sha256 THEN 2\r\n        ELSE 3\r\n    END\r\nWHERE checksum_state = 7;\r\n\r\nUPDATE files\r\nSET relocation_review_state = 1,\r\n    previous_relative_path = CASE\r\n        WHEN last_error LIKE 'Probable move from %'\r\n            THEN SUBSTR(last_error, LENGTH('Probable move from ') + 1)\r\n        ELSE NULL\r\n    END,\r\n    checksum_state = CASE\r\n        WHEN approved_sha256 IS NULL AND current_sha256 IS NULL THEN 0\r\n        WHEN approved_sha256 IS NULL THEN 1\r\n        WHEN approved_sha256 = current_sha256 THEN 2\r\n        ELSE 3\r\n    END\r\nWHERE checksum_state = 8;\r\n\r\nCREATE INDEX IF NOT EXISTS ix_files_presence ON files(presence_state, relocation_review_state);",
                    cancellationToken).ConfigureAwait(false);
                await InsertMigrationAsync(connection, transaction, 2, cancellationToken).ConfigureAwait(false);
                schemaVersion = 2;
            }

            // Step 3 splits each pending move into two rows, the expected record and an observed
            // candidate. The two new columns link the candidate back to the record it may belong
            // to.
            if (schemaVersion < 3)
            {
                // Pending moves are copied into a temp table first because the next UPDATE clears
                // previous_relative_path and relocation_review_state, the very fields that
                // identify them. That UPDATE also moves the expected record back to its old path,
                // which frees the candidate path for the INSERT. Without that order, the INSERT
                // would break UNIQUE (archive_id, relative_path). New candidate ids are 32 hex
                // characters from randomblob(16). The later lookup with LIMIT 1 has no ORDER BY,
                // so where several sources match, any one of them may be linked, and NULL where
                // none does.
                await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    "ALTER TABLE files ADD COLUMN location_role INTEGER NOT NULL DEFAULT 0;\r\nALTER TABLE files ADD COLUMN related_expected_file_id TEXT NULL;\r\n\r\n-- Version 2 represented a pending move by changing the expected record's relative_path to\r\n-- the candidate path. Preserve both identities while migrating to the explicit model.\r\nCREATE TEMP TABLE pending_move_migration AS\r\nSELECT\r\n    id AS expected_id,\r\n    archive_id,\r\n    relative_path AS candidate_path,\r\n    previous_relative_path AS expected_path,\r\n    size,\r\n    last_write_time_utc,\r\n    current_sha256,\r\n    last_verified_at_utc,\r\n    checksum_state,\r\n    media_state,\r\n    peer_state,\r\n    last_error\r\nFROM files\r\nWHERE relocation_review_state IN (1, 2)\r\n  AND previous_relative_path IS NOT NULL;\r\n\r\nUPDATE files\r\nSET relative_path = previous_relative_path,\r\n    presence_state = 1,\r\n    verification_requirement = 1,\r\n    previous_relative_path = NULL,\r\n    relocation_review_state = 0,\r\n    duplicate_state = 0,\r\n    last_error = 'Expected file remains missing while a migrated location candidate awaits review.'\r\nWHERE id IN (SELECT expected_id FROM pending_move_migration);\r\n\r\nINSERT INTO files(\r\n    id, archive_id, relative_path, size, last_write_time_utc,\r\n    approved_sha256, current_sha256, approved_at_utc, last_verified_at_utc,\r\n    checksum_state, media_state, duplicate_state, peer_state, last_error,\r\n    presence_state, verification_requirement, previous_relative_path,\r\n    relocation_review_state, accepted_missing_at_utc, accepted_missing_note,\r\n    location_role, related_expected_file_id)\r\nSELECT\r\n    lower(hex(randomblob(16))), archive_id, candidate_path, size, last_write_time_utc,\r\n    NULL, current_sha256, NULL, last_verified_at_utc,\r\n    CASE WHEN current_sha256 IS NULL THEN 0 ELSE 1 END,\r\n    media_state, 0, peer_state,\r\n    'Migrated observed-only location candidate.',\r\n    0, CASE WHEN current_sha256 IS NULL THEN 1 ELSE 0 END, expected_path,\r\n    1, NULL, NULL,\r\n    1, expected_id\r\nFROM pending_move_migration;\r\n\r\nDROP TABLE pending_move_migration;\r\n\r\n-- Best-effort migration for separate destination records created by the earlier rejected\r\n-- move workflow. They remain observed-only and retain the source relationship as a\r\n-- suppression key where an unambiguous missing reference exists.\r\nUPDATE files AS candidate\r\nSET location_role = 1,\r\n    relocation_review_state = 4,\r\n    related_expected_file_id = (\r\n        SELECT source.id FROM files AS source\r\n        WHERE source.archive_id = candidate.archive_id\r\n          AND source.id <> candidate.id\r\n          AND source.presence_state = 1\r\n          AND source.approved_sha256 = candidate.current_sha256\r\n        LIMIT 1\r\n    )\r\nWHERE candidate.approved_sha256 IS NULL\r\n  AND candidate.current_sha256 IS NOT NULL\r\n  AND candidate.last_error LIKE '%probable move%rejected%';\r\n\r\n-- Unapproved duplicate candidates from the immediately preceding build were observations,\r\n-- not accepted archive locations.\r\nUPDATE files\r\nSET location_role = 1\r\nWHERE approved_sha256 IS NULL\r\n  AND current_sha256 IS NOT NULL\r\n  AND duplicate_state = 1;\r\n\r\nCREATE INDEX IF NOT EXISTS ix_files_location_role ON files(archive_id, location_role, presence_state);\r\nCREATE INDEX IF NOT EXISTS ix_files_related_expected ON files(related_expected_file_id, relocation_review_state);",
                    cancellationToken).ConfigureAwait(false);
                // Reached only after the temp table has been dropped inside the same SQL batch, so
                // no temporary state outlives the step.
                await InsertMigrationAsync(connection, transaction, 3, cancellationToken).ConfigureAwait(false);
                schemaVersion = 3;
            }

            // Step 4 only adds a new, empty tombstone table and its indexes, so existing rows are
            // not touched.
            if (schemaVersion < 4)
            {
                // The tombstone stores the archive's name, root path and counts as plain columns
                // with no foreign key to archives. That lets a row outlive the archive it
                // describes. The index on deleted_at_utc DESC serves newest-first lookups.
                await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    "CREATE TABLE IF NOT EXISTS archive_deletion_tombstones (\r\n    id TEXT PRIMARY KEY,\r\n    archive_id TEXT NOT NULL,\r\n    name TEXT NOT NULL,\r\n    root_path TEXT NOT NULL,\r\n    volume_identity TEXT NULL,\r\n    archive_created_at_utc TEXT NOT NULL,\r\n    last_seen_at_utc TEXT NULL,\r\n    deleted_at_utc TEXT NOT NULL,\r\n    file_count INTEGER NOT NULL,\r\n    total_bytes INTEGER NOT NULL\r\n);\r\n\r\nCREATE INDEX IF NOT EXISTS ix_archive_deletion_tombstones_deleted\r\n    ON archive_deletion_tombstones(deleted_at_utc DESC);\r\nCREATE INDEX IF NOT EXISTS ix_archive_deletion_tombstones_root\r\n    ON archive_deletion_tombstones(root_path);",
                    cancellationToken).ConfigureAwait(false);
                await InsertMigrationAsync(connection, transaction, 4, cancellationToken).ConfigureAwait(false);
                schemaVersion = 4;
            }

            // Step 5 derives the new root_state from is_online for every existing archive.
            if (schemaVersion < 5)
            {
                // An archive with is_online = 1 gets root_state 0, and any other value gets 1.
                // Rows added later without a root_state fall back to the column default of 0.
                await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    "ALTER TABLE archives ADD COLUMN root_state INTEGER NOT NULL DEFAULT 0;\r\nALTER TABLE archives ADD COLUMN suggested_root_path TEXT NULL;\r\n\r\nUPDATE archives\r\nSET root_state = CASE WHEN is_online = 1 THEN 0 ELSE 1 END;",
                    cancellationToken).ConfigureAwait(false);
                await InsertMigrationAsync(connection, transaction, 5, cancellationToken).ConfigureAwait(false);
                schemaVersion = 5;
            }

            // Step 6 creates the job tables. It uses IF NOT EXISTS, so a table that already exists
            // is kept as it is.
            if (schemaVersion < 6)
            {
                // job_items is keyed by (job_id, item_key), which allows one row per item per job.
                // Its rows are deleted in cascade with their job. The state index leads with
                // job_id so that one job's items can be scanned by state.
                await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    "CREATE TABLE IF NOT EXISTS jobs (\r\n    id TEXT PRIMARY KEY,\r\n    kind TEXT NOT NULL,\r\n    definition_version INTEGER NOT NULL,\r\n    name TEXT NOT NULL,\r\n    state INTEGER NOT NULL,\r\n    definition_json TEXT NOT NULL,\r\n    archive_ids_json TEXT NOT NULL,\r\n    resource_keys_json TEXT NOT NULL,\r\n    changes_mask INTEGER NOT NULL,\r\n    depends_on_mask INTEGER NOT NULL,\r\n    start_message TEXT NOT NULL,\r\n    current_message TEXT NOT NULL,\r\n    progress_text TEXT NOT NULL,\r\n    throughput_text TEXT NOT NULL,\r\n    eta_text TEXT NOT NULL,\r\n    progress_percent REAL NOT NULL,\r\n    is_indeterminate INTEGER NOT NULL,\r\n    total_items INTEGER NOT NULL,\r\n    completed_items INTEGER NOT NULL,\r\n    failed_items INTEGER NOT NULL,\r\n    total_bytes INTEGER NOT NULL,\r\n    completed_bytes INTEGER NOT NULL,\r\n    current_item_key TEXT NULL,\r\n    current_path TEXT NULL,\r\n    show_failure_dialog INTEGER NOT NULL,\r\n    created_at_utc TEXT NOT NULL,\r\n    updated_at_utc TEXT NOT NULL,\r\n    started_at_utc TEXT NULL,\r\n    completed_at_utc TEXT NULL,\r\n    application_version TEXT NOT NULL,\r\n    log_file_path TEXT NULL\r\n);\r\n\r\nCREATE INDEX IF NOT EXISTS ix_jobs_state_updated\r\n    ON jobs(state, updated_at_utc DESC);\r\nCREATE INDEX IF NOT EXISTS ix_jobs_created\r\n    ON jobs(created_at_utc DESC);\r\n\r\nCREATE TABLE IF NOT EXISTS job_items (\r\n    job_id TEXT NOT NULL,\r\n    item_key TEXT NOT NULL,\r\n    archive_id TEXT NULL,\r\n    file_id TEXT NULL,\r\n    relative_path TEXT NULL,\r\n    state INTEGER NOT NULL,\r\n    attempts INTEGER NOT NULL,\r\n    expected_size INTEGER NOT NULL,\r\n    expected_last_write_time_utc TEXT NULL,\r\n    completed_bytes INTEGER NOT NULL,\r\n    result_json TEXT NULL,\r\n    error_kind TEXT NULL,\r\n    error_message TEXT NULL,\r\n    created_at_utc TEXT NOT NULL,\r\n    updated_at_utc TEXT NOT NULL,\r\n    started_at_utc TEXT NULL,\r\n    completed_at_utc TEXT NULL,\r\n    PRIMARY KEY (job_id, item_key),\r\n    FOREIGN KEY (job_id) REFERENCES jobs(id) ON DELETE CASCADE\r\n);\r\n\r\nCREATE INDEX IF NOT EXISTS ix_job_items_state\r\n    ON job_items(job_id, state, item_key);\r\nCREATE INDEX IF NOT EXISTS ix_job_items_file\r\n    ON job_items(file_id);",
                    cancellationToken).ConfigureAwait(false);
                await InsertMigrationAsync(connection, transaction, 6, cancellationToken).ConfigureAwait(false);
                schemaVersion = 6;
            }

            // Step 7 adds one flag to jobs, defaulting to 0 for all existing jobs.
            if (schemaVersion < 7)
            {
                await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    "ALTER TABLE jobs ADD COLUMN resume_prompt_suppressed INTEGER NOT NULL DEFAULT 0;",
                    cancellationToken).ConfigureAwait(false);
                await InsertMigrationAsync(connection, transaction, 7, cancellationToken).ConfigureAwait(false);
                schemaVersion = 7;
            }

            // Step 8 records which resources each job claims.
            if (schemaVersion < 8)
            {
                // The primary key allows one claim per resource per job. The lookup index, which
                // leads with kind and key instead of job_id, finds every job holding a given
                // resource.
                await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    "CREATE TABLE IF NOT EXISTS job_resource_claims (\r\n    job_id TEXT NOT NULL,\r\n    resource_kind TEXT NOT NULL,\r\n    resource_key TEXT NOT NULL,\r\n    effect_mask INTEGER NOT NULL,\r\n    display_name TEXT NULL,\r\n    created_at_utc TEXT NOT NULL,\r\n    PRIMARY KEY (job_id, resource_kind, resource_key),\r\n    FOREIGN KEY (job_id) REFERENCES jobs(id) ON DELETE CASCADE\r\n);\r\n\r\nCREATE INDEX IF NOT EXISTS ix_job_resource_claims_lookup\r\n    ON job_resource_claims(resource_kind, resource_key);",
                    cancellationToken).ConfigureAwait(false);
                await InsertMigrationAsync(connection, transaction, 8, cancellationToken).ConfigureAwait(false);
                schemaVersion = 8;
            }

            // Step 9 moves digests into separate observation and reference tables and backfills
            // them from the SHA-256 columns, using algorithm 0 and provenance 0.
            if (schemaVersion < 9)
            {
                // An observation is marked current only when verification_requirement is 0. Its
                // time falls back to last_write_time_utc when the file was never verified. Each
                // file yields at most one reference row, with superseded_at_utc NULL. That is why
                // the partial unique index, which allows one active reference per file and
                // algorithm, cannot reject the backfill.
                await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    "CREATE TABLE IF NOT EXISTS archive_hash_algorithms (\r\n    archive_id TEXT NOT NULL,\r\n    algorithm INTEGER NOT NULL,\r\n    changed_at_utc TEXT NOT NULL,\r\n    PRIMARY KEY (archive_id, algorithm),\r\n    FOREIGN KEY (archive_id) REFERENCES archives(id) ON DELETE CASCADE\r\n);\r\n\r\nCREATE TABLE IF NOT EXISTS file_digest_observations (\r\n    id TEXT PRIMARY KEY,\r\n    file_id TEXT NOT NULL,\r\n    algorithm INTEGER NOT NULL,\r\n    digest TEXT NOT NULL,\r\n    provenance INTEGER NOT NULL,\r\n    source TEXT NOT NULL,\r\n    observed_at_utc TEXT NOT NULL,\r\n    file_size INTEGER NOT NULL,\r\n    last_write_time_utc TEXT NOT NULL,\r\n    is_current INTEGER NOT NULL,\r\n    FOREIGN KEY (file_id) REFERENCES files(id) ON DELETE CASCADE\r\n);\r\n\r\nCREATE INDEX IF NOT EXISTS ix_file_digest_observations_current\r\n    ON file_digest_observations(file_id, algorithm, is_current, observed_at_utc DESC);\r\nCREATE INDEX IF NOT EXISTS ix_file_digest_observations_value\r\n    ON file_digest_observations(algorithm, digest);\r\n\r\nCREATE TABLE IF NOT EXISTS file_digest_references (\r\n    id TEXT PRIMARY KEY,\r\n    file_id TEXT NOT NULL,\r\n    algorithm INTEGER NOT NULL,\r\n    digest TEXT NOT NULL,\r\n    provenance INTEGER NOT NULL,\r\n    source TEXT NOT NULL,\r\n    approved_at_utc TEXT NOT NULL,\r\n    superseded_at_utc TEXT NULL,\r\n    FOREIGN KEY (file_id) REFERENCES files(id) ON DELETE CASCADE\r\n);\r\n\r\nCREATE UNIQUE INDEX IF NOT EXISTS ux_file_digest_references_active\r\n    ON file_digest_references(file_id, algorithm)\r\n    WHERE superseded_at_utc IS NULL;\r\nCREATE INDEX IF NOT EXISTS ix_file_digest_references_value\r\n    ON file_digest_references(algorithm, digest);\r\n\r\nINSERT INTO file_digest_observations(\r\n    id, file_id, algorithm, digest, provenance, source, observed_at_utc,\r\n    file_size, last_write_time_utc, is_current)\r\nSELECT lower(hex(randomblob(16))), id, 0, current_sha256, 0,\r\n       'Migrated Archive Witness SHA-256 calculation',\r\n       COALESCE(last_verified_at_utc, last_write_time_utc), size, last_write_time_utc,\r\n       CASE WHEN verification_requirement = 0 THEN 1 ELSE 0 END\r\nFROM files\r\nWHERE current_sha256 IS NOT NULL;\r\n\r\nINSERT INTO file_digest_references(\r\n    id, file_id, algorithm, digest, provenance, source, approved_at_utc, superseded_at_utc)\r\nSELECT lower(hex(randomblob(16))), id, 0, approved_sha256, 0,\r\n       'Migrated authoritative SHA-256 reference',\r\n       COALESCE(approved_at_utc, last_write_time_utc), NULL\r\nFROM files\r\nWHERE approved_sha256 IS NOT NULL;",
                    cancellationToken).ConfigureAwait(false);
                await InsertMigrationAsync(connection, transaction, 9, cancellationToken).ConfigureAwait(false);
                schemaVersion = 9;
            }

            // Step 10 adds algorithm-neutral digest columns to files and marks a primary algorithm
            // for each archive.
            if (schemaVersion < 10)
            {
                // The plain CREATE INDEX statements here have no IF NOT EXISTS, so this SQL relies
                // on running only once, which the version guard ensures. Algorithm-0 rows become
                // primary, and INSERT OR IGNORE then adds a primary algorithm-0 row for every
                // archive that lacks one. The primary key (archive_id, algorithm) allows at most
                // one algorithm-0 row per archive, so the partial unique index on primaries is
                // created over data that already fits it.
                await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    "ALTER TABLE files ADD COLUMN approved_digest_algorithm INTEGER NULL;\r\nALTER TABLE files ADD COLUMN approved_digest TEXT NULL;\r\nALTER TABLE files ADD COLUMN current_digest_algorithm INTEGER NULL;\r\nALTER TABLE files ADD COLUMN current_digest TEXT NULL;\r\n\r\nUPDATE files\r\nSET approved_digest_algorithm = 0, approved_digest = approved_sha256\r\nWHERE approved_sha256 IS NOT NULL;\r\nUPDATE files\r\nSET current_digest_algorithm = 0, current_digest = current_sha256\r\nWHERE current_sha256 IS NOT NULL;\r\n\r\nCREATE INDEX ix_files_current_digest ON files(current_digest_algorithm, current_digest);\r\nCREATE INDEX ix_files_approved_digest ON files(approved_digest_algorithm, approved_digest);\r\n\r\nALTER TABLE archive_hash_algorithms ADD COLUMN is_primary INTEGER NOT NULL DEFAULT 0;\r\nUPDATE archive_hash_algorithms SET is_primary = 1 WHERE algorithm = 0;\r\nINSERT OR IGNORE INTO archive_hash_algorithms(archive_id, algorithm, changed_at_utc, is_primary)\r\nSELECT id, 0, COALESCE(last_seen_at_utc, created_at_utc), 1 FROM archives;\r\nCREATE UNIQUE INDEX ux_archive_hash_algorithms_primary\r\n    ON archive_hash_algorithms(archive_id) WHERE is_primary = 1;\r\n\r\nALTER TABLE duplicate_authorizations ADD COLUMN digest_algorithm INTEGER NOT NULL DEFAULT 0;",
                    cancellationToken).ConfigureAwait(false);

                await InsertMigrationAsync(connection, transaction, 10, cancellationToken).ConfigureAwait(false);
                schemaVersion = 10;
            }

            // Step 11 widens the uniqueness of duplicate authorizations so that it includes the
            // digest algorithm.
            if (schemaVersion < 11)
            {
                // SQLite cannot change a table's UNIQUE constraint in place, so the table is
                // renamed, recreated and copied back with the same ids, then the old copy is
                // dropped. Under the new constraint, the same digest text may be authorized for a
                // file once per algorithm. Existing rows were unique on (sha256, file_id), so the
                // copy cannot collide.
                await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    "ALTER TABLE duplicate_authorizations RENAME TO duplicate_authorizations_pre_algorithm_identity;\r\n\r\nCREATE TABLE duplicate_authorizations (\r\n    id TEXT PRIMARY KEY,\r\n    sha256 TEXT NOT NULL,\r\n    file_id TEXT NOT NULL,\r\n    authorized_at_utc TEXT NOT NULL,\r\n    note TEXT NULL,\r\n    digest_algorithm INTEGER NOT NULL,\r\n    FOREIGN KEY (file_id) REFERENCES files(id) ON DELETE CASCADE,\r\n    UNIQUE (digest_algorithm, sha256, file_id)\r\n);\r\n\r\nINSERT INTO duplicate_authorizations(\r\n    id, sha256, file_id, authorized_at_utc, note, digest_algorithm)\r\nSELECT id, sha256, file_id, authorized_at_utc, note, digest_algorithm\r\nFROM duplicate_authorizations_pre_algorithm_identity;\r\n\r\nDROP TABLE duplicate_authorizations_pre_algorithm_identity;",
                    cancellationToken).ConfigureAwait(false);

                await InsertMigrationAsync(connection, transaction, 11, cancellationToken).ConfigureAwait(false);
                schemaVersion = 11;
            }

            // Step 12 adds secondary_digest_mode, set to 0 on every existing archive.
            if (schemaVersion < 12)
            {
                await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    "ALTER TABLE archives ADD COLUMN secondary_digest_mode INTEGER NOT NULL DEFAULT 0;",
                    cancellationToken).ConfigureAwait(false);

                await InsertMigrationAsync(connection, transaction, 12, cancellationToken).ConfigureAwait(false);
                schemaVersion = 12;
            }

            // Step 13 adds digest_preference_mode to archives.
            if (schemaVersion < 13)
            {
                // The column default of 1 applies to existing rows and also to any later insert
                // that leaves the column out.
                await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    "-- Preserve existing explicit primary choices when introducing Automatic/manual preference.\r\nALTER TABLE archives ADD COLUMN digest_preference_mode INTEGER NOT NULL DEFAULT 1;",
                    cancellationToken).ConfigureAwait(false);

                await InsertMigrationAsync(connection, transaction, 13, cancellationToken).ConfigureAwait(false);
                schemaVersion = 13;
            }

            // Step 14 introduces file scope rules and per-file scope columns, all defaulting to 0.
            if (schemaVersion < 14)
            {
                // Rules are keyed by (archive_id, ordinal), so each position in an archive's
                // ordered list holds exactly one pattern. The rules are removed in cascade with
                // their archive. The files index puts scope, role, location role and presence
                // after archive_id for filtering within one archive.
                await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    "ALTER TABLE archives ADD COLUMN default_file_scope_treatment INTEGER NOT NULL DEFAULT 0;\r\nALTER TABLE files ADD COLUMN scope_treatment INTEGER NOT NULL DEFAULT 0;\r\nALTER TABLE files ADD COLUMN file_role INTEGER NOT NULL DEFAULT 0;\r\n\r\nCREATE TABLE archive_file_scope_rules (\r\n    archive_id TEXT NOT NULL,\r\n    ordinal INTEGER NOT NULL,\r\n    pattern TEXT NOT NULL,\r\n    treatment INTEGER NOT NULL,\r\n    PRIMARY KEY (archive_id, ordinal),\r\n    FOREIGN KEY (archive_id) REFERENCES archives(id) ON DELETE CASCADE\r\n);\r\n\r\nCREATE INDEX ix_archive_file_scope_rules_archive\r\n    ON archive_file_scope_rules(archive_id, ordinal);\r\nCREATE INDEX ix_files_scope\r\n    ON files(archive_id, scope_treatment, file_role, location_role, presence_state);",
                    cancellationToken).ConfigureAwait(false);

                await InsertMigrationAsync(connection, transaction, 14, cancellationToken).ConfigureAwait(false);
                schemaVersion = 14;
            }

            // Step 15 extends media validations with policy, source digest and stream counts, and
            // adds a per-stream table.
            if (schemaVersion < 15)
            {
                // Existing validations are marked with policy 'legacy', version 1 and zero stream
                // counts. The source observation column has no default, so existing rows hold
                // NULL. When an observation is deleted the column is set to NULL rather than the
                // validation being removed. Stream rows are keyed by (validation_id, stream_index)
                // and are deleted with their validation.
                await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    "ALTER TABLE media_validations ADD COLUMN validator_version TEXT NULL;\r\nALTER TABLE media_validations ADD COLUMN policy_id TEXT NOT NULL DEFAULT 'legacy';\r\nALTER TABLE media_validations ADD COLUMN policy_version INTEGER NOT NULL DEFAULT 1;\r\nALTER TABLE media_validations ADD COLUMN read_arrangement INTEGER NOT NULL DEFAULT 0;\r\nALTER TABLE media_validations ADD COLUMN source_digest_observation_id TEXT NULL\r\n    REFERENCES file_digest_observations(id) ON DELETE SET NULL;\r\nALTER TABLE media_validations ADD COLUMN source_digest_algorithm INTEGER NULL;\r\nALTER TABLE media_validations ADD COLUMN source_digest TEXT NULL;\r\nALTER TABLE media_validations ADD COLUMN source_size INTEGER NULL;\r\nALTER TABLE media_validations ADD COLUMN source_last_write_time_utc TEXT NULL;\r\nALTER TABLE media_validations ADD COLUMN requested_stream_count INTEGER NOT NULL DEFAULT 0;\r\nALTER TABLE media_validations ADD COLUMN completed_stream_count INTEGER NOT NULL DEFAULT 0;\r\n\r\nCREATE TABLE media_validation_streams (\r\n    validation_id TEXT NOT NULL,\r\n    stream_index INTEGER NOT NULL,\r\n    stream_kind INTEGER NOT NULL,\r\n    codec TEXT NULL,\r\n    requested INTEGER NOT NULL,\r\n    reached_end_of_stream INTEGER NOT NULL,\r\n    sample_rate INTEGER NULL,\r\n    channels INTEGER NULL,\r\n    channel_layout TEXT NULL,\r\n    sample_format TEXT NULL,\r\n    width INTEGER NULL,\r\n    height INTEGER NULL,\r\n    PRIMARY KEY (validation_id, stream_index),\r\n    FOREIGN KEY (validation_id) REFERENCES media_validations(id) ON DELETE CASCADE\r\n);\r\n\r\nCREATE INDEX ix_media_validations_file_started\r\n    ON media_validations(file_id, started_at_utc DESC);\r\nCREATE INDEX ix_media_validations_source_observation\r\n    ON media_validations(source_digest_observation_id);",
                    cancellationToken).ConfigureAwait(false);
                await InsertMigrationAsync(connection, transaction, 15, cancellationToken).ConfigureAwait(false);
                schemaVersion = 15;
            }

            // Step 16 adds read_gently, which is 0 for every existing archive.
            if (schemaVersion < 16)
            {
                await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    "ALTER TABLE archives ADD COLUMN read_gently INTEGER NOT NULL DEFAULT 0;",
                    cancellationToken).ConfigureAwait(false);

                await InsertMigrationAsync(connection, transaction, 16, cancellationToken).ConfigureAwait(false);
                schemaVersion = 16;
            }

            // Step 17 adds links between pairs of archives, with subtree mappings and saved
            // comparison views for each link.
            if (schemaVersion < 17)
            {
                // The unique index sorts each pair before comparing it, so a link from B to A
                // counts as a duplicate of one from A to B. For example, left 'b' with right 'a'
                // is indexed as ('a','b'). The CHECK forbids linking an archive to itself. NOCASE
                // makes prefix and view name uniqueness ignore case, and mappings and views are
                // deleted with their link.
                await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    "CREATE TABLE peer_archive_links (\r\n    id TEXT PRIMARY KEY,\r\n    left_archive_id TEXT NOT NULL,\r\n    right_archive_id TEXT NOT NULL,\r\n    name TEXT NOT NULL,\r\n    created_at_utc TEXT NOT NULL,\r\n    updated_at_utc TEXT NOT NULL,\r\n    CHECK (left_archive_id <> right_archive_id),\r\n    FOREIGN KEY (left_archive_id) REFERENCES archives(id) ON DELETE CASCADE,\r\n    FOREIGN KEY (right_archive_id) REFERENCES archives(id) ON DELETE CASCADE\r\n);\r\n\r\nCREATE UNIQUE INDEX ux_peer_archive_links_pair\r\n    ON peer_archive_links(\r\n        CASE WHEN left_archive_id < right_archive_id THEN left_archive_id ELSE right_archive_id END,\r\n        CASE WHEN left_archive_id < right_archive_id THEN right_archive_id ELSE left_archive_id END);\r\nCREATE INDEX ix_peer_archive_links_left ON peer_archive_links(left_archive_id);\r\nCREATE INDEX ix_peer_archive_links_right ON peer_archive_links(right_archive_id);\r\n\r\nCREATE TABLE peer_subtree_mappings (\r\n    id TEXT PRIMARY KEY,\r\n    link_id TEXT NOT NULL,\r\n    ordinal INTEGER NOT NULL,\r\n    left_prefix TEXT NOT NULL COLLATE NOCASE,\r\n    right_prefix TEXT NOT NULL COLLATE NOCASE,\r\n    FOREIGN KEY (link_id) REFERENCES peer_archive_links(id) ON DELETE CASCADE,\r\n    UNIQUE (link_id, ordinal),\r\n    UNIQUE (link_id, left_prefix),\r\n    UNIQUE (link_id, right_prefix)\r\n);\r\n\r\nCREATE INDEX ix_peer_subtree_mappings_link\r\n    ON peer_subtree_mappings(link_id, ordinal);\r\n\r\nCREATE TABLE peer_comparison_views (\r\n    id TEXT PRIMARY KEY,\r\n    link_id TEXT NOT NULL,\r\n    name TEXT NOT NULL COLLATE NOCASE,\r\n    definition_json TEXT NOT NULL,\r\n    created_at_utc TEXT NOT NULL,\r\n    updated_at_utc TEXT NOT NULL,\r\n    FOREIGN KEY (link_id) REFERENCES peer_archive_links(id) ON DELETE CASCADE,\r\n    UNIQUE (link_id, name)\r\n);\r\n\r\nCREATE INDEX ix_peer_comparison_views_link\r\n    ON peer_comparison_views(link_id, name COLLATE NOCASE);",
                    cancellationToken).ConfigureAwait(false);

                await InsertMigrationAsync(connection, transaction, 17, cancellationToken).ConfigureAwait(false);
                schemaVersion = 17;
            }

            // Step 18 appends one 'desktop.ini' rule with treatment 2 to every archive.
            if (schemaVersion < 18)
            {
                // The new ordinal is one past the archive's highest. For example, an archive with
                // ordinals 0, 1 and 2 gets 3. For an archive with no rules, MAX returns NULL, NULL
                // + 1 stays NULL, and COALESCE gives 0. One row is inserted per archive whatever
                // rules it already has.
                await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    "-- desktop.ini was previously excluded by implicit policy after every user rule. Materialize\r\n-- that default as the last ordered rule so the UI can show, reorder, or remove it without\r\n-- changing the behavior of upgraded catalogs.\r\nINSERT INTO archive_file_scope_rules(archive_id, ordinal, pattern, treatment)\r\nSELECT archives.id,\r\n       COALESCE((\r\n           SELECT MAX(existing.ordinal) + 1\r\n           FROM archive_file_scope_rules AS existing\r\n           WHERE existing.archive_id = archives.id\r\n       ), 0),\r\n       'desktop.ini',\r\n       2\r\nFROM archives;",
                    cancellationToken).ConfigureAwait(false);
                await InsertMigrationAsync(connection, transaction, 18, cancellationToken).ConfigureAwait(false);
                schemaVersion = 18;
            }

            // Step 19 undoes the rows that step 18 materialized. A catalog that passes through
            // both steps in one run ends with none of them.
            if (schemaVersion < 19)
            {
                // The match ignores case in the pattern but requires treatment 2 exactly. Any such
                // row goes, including one an archive had before step 18, while 'desktop.ini' rules
                // with any other treatment remain.
                await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    "-- desktop.ini is once again a hidden, overrideable default. Remove only the redundant\r\n-- materialized Excluded rule; explicit Protected and Inventory-only overrides remain.\r\nDELETE FROM archive_file_scope_rules\r\nWHERE pattern = 'desktop.ini' COLLATE NOCASE\r\n  AND treatment = 2;",
                    cancellationToken).ConfigureAwait(false);
                // This is the last step, so the local version is not advanced afterwards because
                // nothing reads it again.
                await InsertMigrationAsync(connection, transaction, 19, cancellationToken).ConfigureAwait(false);
            }

            // This is the only point where changes become durable. Any exception before it leaves
            // the transaction uncommitted, and disposal rolls it back.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (migrationBackupPath is not null)
        {
            // The filter means only catalogs that were backed up get this wrapped message. On a
            // fresh database, or one already at format 19, the original exception propagates
            // unchanged. Cancellation during the steps is wrapped here too once a backup exists.
            throw new InvalidOperationException(
                $"Archive Witness could not update its app data. No changes were saved. A backup made before the attempt remains at '{migrationBackupPath}'.",
                exception);
        }
    }
}
