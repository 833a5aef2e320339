/*
 * Brings a SQLite catalog database up to data format 19, or creates it at that format, within one
 * transaction. InitializeAsync reads the stored format first, refuses anything above 19, and makes
 * a backup when an existing catalog at formats 1 to 18 is about to change. It then creates the
 * base tables if they are absent and applies each numbered step whose number exceeds the format
 * already recorded, recording every step in schema_migrations as it goes. The steps run in
 * ascending order, and each one relies on the tables and columns added by the earlier steps. The
 * run is either committed as a whole or left uncommitted, and a failure after a backup reports
 * where that backup is.
 */
using System.Linq;
using System.Data.Common;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ArchiveWitness.Core.Digests;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Jobs;
using ArchiveWitness.Core.Media;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqliteCatalogStore : ICatalogStore, IMediaEvidenceStore, IBulkCatalogDecisionStore
{
    /// <summary>
    /// Must finish before the catalog is read or written elsewhere through this store, because
    /// every query outside this method assumes the format-19 columns and tables exist.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        // Because the transaction is declared later, it is disposed before this connection when
        // the method exits.
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);

        // Read outside any transaction so the format can be checked, and a backup taken, before
        // anything is written.
        var schemaVersion = await GetExistingSchemaVersionAsync(connection, cancellationToken).ConfigureAwait(false);
        // A newer format is rejected before any backup or transaction begins, so the catalog is
        // left exactly as found; for example, a stored format of 20 throws here.
        if (schemaVersion > 19)
        {
            throw new NotSupportedException("This Archive Witness data was created by a newer version (data format " + schemaVersion + "). This version supports through format " + 19 + " and will not change it. Open it with the same or a newer Archive Witness version.");
        }

        // A value of 0 is treated as a catalog with nothing to migrate, and 19 as already current,
        // so only formats 1 to 18 get a backup; a null path also turns off the wrapping catch
        // below.
        var migrationBackupPath = schemaVersion > 0 && schemaVersion < 19
            ? await CreateMigrationBackupAsync(connection, schemaVersion, cancellationToken).ConfigureAwait(false)
            : null;

        // Every statement below shares this single transaction, so a failure at any step also
        // discards the base tables and all earlier steps. Disposing it without a commit rolls it
        // back.
        await using var transaction = connection.BeginTransaction();
        try
        {
            // These CREATE statements give the format-1 shape, and later steps add columns with
            // ALTER TABLE. Putting a later column here would make that ALTER fail with a duplicate
            // column on a fresh database. On existing catalogs, IF NOT EXISTS turns these
            // statements into no-ops.
            await ExecuteNonQueryAsync(connection, transaction, """
                CREATE TABLE IF NOT EXISTS schema_migrations (
                    version INTEGER PRIMARY KEY,
                    applied_at_utc TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS archives (
                    id TEXT PRIMARY KEY,
                    name TEXT NOT NULL,
                    root_path TEXT NOT NULL,
                    volume_identity TEXT NULL,
                    is_online INTEGER NOT NULL,
                    created_at_utc TEXT NOT NULL,
                    last_seen_at_utc TEXT NULL
                );

                CREATE TABLE IF NOT EXISTS files (
                    id TEXT PRIMARY KEY,
                    archive_id TEXT NOT NULL,
                    relative_path TEXT NOT NULL,
                    size INTEGER NOT NULL DEFAULT 0,
                    last_write_time_utc TEXT NOT NULL,
                    approved_sha256 TEXT NULL,
                    current_sha256 TEXT NULL,
                    approved_at_utc TEXT NULL,
                    last_verified_at_utc TEXT NULL,
                    checksum_state INTEGER NOT NULL,
                    media_state INTEGER NOT NULL,
                    duplicate_state INTEGER NOT NULL,
                    peer_state INTEGER NOT NULL,
                    last_error TEXT NULL,
                    FOREIGN KEY (archive_id) REFERENCES archives(id) ON DELETE CASCADE,
                    UNIQUE (archive_id, relative_path)
                );

                CREATE INDEX IF NOT EXISTS ix_files_current_sha256 ON files(current_sha256);
                CREATE INDEX IF NOT EXISTS ix_files_approved_sha256 ON files(approved_sha256);
                CREATE INDEX IF NOT EXISTS ix_files_states ON files(checksum_state, media_state, duplicate_state);
                CREATE INDEX IF NOT EXISTS ix_files_relative_path ON files(relative_path);

                CREATE TABLE IF NOT EXISTS file_versions (
                    id TEXT PRIMARY KEY,
                    file_id TEXT NOT NULL,
                    sha256 TEXT NOT NULL,
                    approved_at_utc TEXT NOT NULL,
                    reason TEXT NOT NULL,
                    FOREIGN KEY (file_id) REFERENCES files(id) ON DELETE CASCADE
                );

                CREATE TABLE IF NOT EXISTS media_validations (
                    id TEXT PRIMARY KEY,
                    file_id TEXT NOT NULL,
                    validator TEXT NOT NULL,
                    level INTEGER NOT NULL,
                    state INTEGER NOT NULL,
                    started_at_utc TEXT NOT NULL,
                    duration_ms INTEGER NOT NULL,
                    format TEXT NULL,
                    diagnostic TEXT NULL,
                    FOREIGN KEY (file_id) REFERENCES files(id) ON DELETE CASCADE
                );

                CREATE TABLE IF NOT EXISTS duplicate_authorizations (
                    id TEXT PRIMARY KEY,
                    sha256 TEXT NOT NULL,
                    file_id TEXT NOT NULL,
                    authorized_at_utc TEXT NOT NULL,
                    note TEXT NULL,
                    FOREIGN KEY (file_id) REFERENCES files(id) ON DELETE CASCADE,
                    UNIQUE (sha256, file_id)
                );

                CREATE TABLE IF NOT EXISTS audit_events (
                    id TEXT PRIMARY KEY,
                    occurred_at_utc TEXT NOT NULL,
                    event_type TEXT NOT NULL,
                    archive_id TEXT NULL,
                    file_id TEXT NULL,
                    payload_json TEXT NOT NULL,
                    FOREIGN KEY (archive_id) REFERENCES archives(id) ON DELETE SET NULL,
                    FOREIGN KEY (file_id) REFERENCES files(id) ON DELETE SET NULL
                );
                """, cancellationToken).ConfigureAwait(false);

            // Read inside the transaction and compared against each step's number. It is not
            // raised after each step, so a catalog at format k runs every block numbered above k,
            // in order.
            var currentVersion = await GetSchemaVersionAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            // A fresh catalog has no recorded step. It is marked as format 1 here, so every block
            // from 2 to 19 then runs on top of the base tables.
            if (currentVersion < 1)
            {
                // Step 1 adds nothing beyond the base tables, so recording it is all that is
                // needed.
                await InsertMigrationAsync(connection, transaction, 1, cancellationToken).ConfigureAwait(false);
                currentVersion = 1;
            }

            // Adds presence and relocation columns, then moves rows out of checksum_state values 7
            // and 8 into the new columns.
            if (currentVersion < 2)
            {
                // Rows in state 7 become presence_state 1, and rows in state 8 become
                // relocation_review_state 1. Both recompute checksum_state from their hashes, e.g.
                // approved 'ab' with current 'ab' gives 2, approved NULL with current set gives 1,
                // and both NULL gives 0. For state 8, a last_error of 'Probable move from
                // Photos/a.jpg' yields previous_relative_path 'Photos/a.jpg', since SUBSTR starts
                // one past the 19-character prefix.
                await ExecuteNonQueryAsync(connection, transaction, """
                    ALTER TABLE files ADD COLUMN presence_state INTEGER NOT NULL DEFAULT 0;
                    ALTER TABLE files ADD COLUMN verification_requirement INTEGER NOT NULL DEFAULT 0;
                    ALTER TABLE files ADD COLUMN previous_relative_path TEXT NULL;
                    ALTER TABLE files ADD COLUMN relocation_review_state INTEGER NOT NULL DEFAULT 0;
                    ALTER TABLE files ADD COLUMN accepted_missing_at_utc TEXT NULL;
                    ALTER TABLE files ADD COLUMN accepted_missing_note TEXT NULL;

                    UPDATE files
                    SET presence_state = 1,
                        verification_requirement = 1,
                        checksum_state = CASE
                            WHEN approved_sha256 IS NULL AND current_sha256 IS NULL THEN 0
                            WHEN approved_sha256 IS NULL THEN 1
                            WHEN approved_sha256 = current_sha256 THEN 2
                            ELSE 3
                        END
                    WHERE checksum_state = 7;

                    UPDATE files
                    SET relocation_review_state = 1,
                        previous_relative_path = CASE
                            WHEN last_error LIKE 'Probable move from %'
                                THEN SUBSTR(last_error, LENGTH('Probable move from ') + 1)
                            ELSE NULL
                        END,
                        checksum_state = CASE
                            WHEN approved_sha256 IS NULL AND current_sha256 IS NULL THEN 0
                            WHEN approved_sha256 IS NULL THEN 1
                            WHEN approved_sha256 = current_sha256 THEN 2
                            ELSE 3
                        END
                    WHERE checksum_state = 8;

                    CREATE INDEX IF NOT EXISTS ix_files_presence ON files(presence_state, relocation_review_state);
                    """, cancellationToken).ConfigureAwait(false);
                // Each step is recorded inside the same transaction as its changes, so the record
                // and the schema change commit or roll back together.
                await InsertMigrationAsync(connection, transaction, 2, cancellationToken).ConfigureAwait(false);
            }

            // Splits each pending move into two rows: the expected file at its old path and a
            // separate observed-only candidate at the new path.
            if (currentVersion < 3)
            {
                // Order matters here. The temp table must capture the candidate path before the
                // UPDATE overwrites relative_path, and the UPDATE must move the expected row back
                // to its old path before the INSERT reuses the candidate path; otherwise
                // UNIQUE(archive_id, relative_path) would reject the new row. Each candidate gets
                // a fresh 32-hex-character id from 16 random bytes, has no approved hash, and
                // points back to its expected row. Its checksum_state is 0 with verification
                // required when it has no current hash, and 1 with none required when it does.
                // SQLite's LIKE ignores ASCII case, so the rejected-move pattern also matches
                // capitalized text. Its subquery takes the first matching missing row, or NULL
                // when none exists.
                await ExecuteNonQueryAsync(connection, transaction, """
                    ALTER TABLE files ADD COLUMN location_role INTEGER NOT NULL DEFAULT 0;
                    ALTER TABLE files ADD COLUMN related_expected_file_id TEXT NULL;

                    -- Version 2 represented a pending move by changing the expected record's relative_path to
                    -- the candidate path. Preserve both identities while migrating to the explicit model.
                    CREATE TEMP TABLE pending_move_migration AS
                    SELECT
                        id AS expected_id,
                        archive_id,
                        relative_path AS candidate_path,
                        previous_relative_path AS expected_path,
                        size,
                        last_write_time_utc,
                        current_sha256,
                        last_verified_at_utc,
                        checksum_state,
                        media_state,
                        peer_state,
                        last_error
                    FROM files
                    WHERE relocation_review_state IN (1, 2)
                      AND previous_relative_path IS NOT NULL;

                    UPDATE files
                    SET relative_path = previous_relative_path,
                        presence_state = 1,
                        verification_requirement = 1,
                        previous_relative_path = NULL,
                        relocation_review_state = 0,
                        duplicate_state = 0,
                        last_error = 'Expected file remains missing while a migrated location candidate awaits review.'
                    WHERE id IN (SELECT expected_id FROM pending_move_migration);

                    INSERT INTO files(
                        id, archive_id, relative_path, size, last_write_time_utc,
                        approved_sha256, current_sha256, approved_at_utc, last_verified_at_utc,
                        checksum_state, media_state, duplicate_state, peer_state, last_error,
                        presence_state, verification_requirement, previous_relative_path,
                        relocation_review_state, accepted_missing_at_utc, accepted_missing_note,
                        location_role, related_expected_file_id)
                    SELECT
                        lower(hex(randomblob(16))), archive_id, candidate_path, size, last_write_time_utc,
                        NULL, current_sha256, NULL, last_verified_at_utc,
                        CASE WHEN current_sha256 IS NULL THEN 0 ELSE 1 END,
                        media_state, 0, peer_state,
                        'Migrated observed-only location candidate.',
                        0, CASE WHEN current_sha256 IS NULL THEN 1 ELSE 0 END, expected_path,
                        1, NULL, NULL,
                        1, expected_id
                    FROM pending_move_migration;

                    DROP TABLE pending_move_migration;

                    -- Best-effort migration for separate destination records created by the earlier rejected
                    -- move workflow. They remain observed-only and retain the source relationship as a
                    -- suppression key where an unambiguous missing reference exists.
                    UPDATE files AS candidate
                    SET location_role = 1,
                        relocation_review_state = 4,
                        related_expected_file_id = (
                            SELECT source.id FROM files AS source
                            WHERE source.archive_id = candidate.archive_id
                              AND source.id <> candidate.id
                              AND source.presence_state = 1
                              AND source.approved_sha256 = candidate.current_sha256
                            LIMIT 1
                        )
                    WHERE candidate.approved_sha256 IS NULL
                      AND candidate.current_sha256 IS NOT NULL
                      AND candidate.last_error LIKE '%probable move%rejected%';

                    -- Unapproved duplicate candidates from the immediately preceding build were observations,
                    -- not accepted archive locations.
                    UPDATE files
                    SET location_role = 1
                    WHERE approved_sha256 IS NULL
                      AND current_sha256 IS NOT NULL
                      AND duplicate_state = 1;

                    CREATE INDEX IF NOT EXISTS ix_files_location_role ON files(archive_id, location_role, presence_state);
                    CREATE INDEX IF NOT EXISTS ix_files_related_expected ON files(related_expected_file_id, relocation_review_state);
                    """, cancellationToken).ConfigureAwait(false);
                // Recorded only after the temp table is dropped and both new indexes exist.
                await InsertMigrationAsync(connection, transaction, 3, cancellationToken).ConfigureAwait(false);
            }

            // Tombstones declare no foreign key to archives, so a row here remains after its
            // archive row is deleted.
            if (currentVersion < 4)
            {
                // The root_path index serves lookups by root path, and the descending
                // deleted_at_utc index serves reading the newest deletions first.
                await ExecuteNonQueryAsync(connection, transaction, """
                    CREATE TABLE IF NOT EXISTS archive_deletion_tombstones (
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

                    CREATE INDEX IF NOT EXISTS ix_archive_deletion_tombstones_deleted
                        ON archive_deletion_tombstones(deleted_at_utc DESC);
                    CREATE INDEX IF NOT EXISTS ix_archive_deletion_tombstones_root
                        ON archive_deletion_tombstones(root_path);
                    """, cancellationToken).ConfigureAwait(false);
                await InsertMigrationAsync(connection, transaction, 4, cancellationToken).ConfigureAwait(false);
            }

            // Existing archives get root_state 0 when is_online is 1 and 1 otherwise, so an
            // offline archive starts in state 1 with no suggested path.
            if (currentVersion < 5)
            {
                // The UPDATE has no WHERE clause, so it overwrites the column default for every
                // existing archive.
                await ExecuteNonQueryAsync(connection, transaction, """
                    ALTER TABLE archives ADD COLUMN root_state INTEGER NOT NULL DEFAULT 0;
                    ALTER TABLE archives ADD COLUMN suggested_root_path TEXT NULL;

                    UPDATE archives
                    SET root_state = CASE WHEN is_online = 1 THEN 0 ELSE 1 END;
                    """, cancellationToken).ConfigureAwait(false);
                await InsertMigrationAsync(connection, transaction, 5, cancellationToken).ConfigureAwait(false);
            }

            // Adds persisted jobs and their per-item progress. The items are keyed by (job_id,
            // item_key) and are deleted with their job.
            if (currentVersion < 6)
            {
                // ix_job_items_state covers scanning one job's items by state in item_key order,
                // and ix_job_items_file covers finding the job items that refer to a file.
                await ExecuteNonQueryAsync(connection, transaction, """
                    CREATE TABLE IF NOT EXISTS jobs (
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
                        log_file_path TEXT NULL
                    );

                    CREATE INDEX IF NOT EXISTS ix_jobs_state_updated
                        ON jobs(state, updated_at_utc DESC);
                    CREATE INDEX IF NOT EXISTS ix_jobs_created
                        ON jobs(created_at_utc DESC);

                    CREATE TABLE IF NOT EXISTS job_items (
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

                    CREATE INDEX IF NOT EXISTS ix_job_items_state
                        ON job_items(job_id, state, item_key);
                    CREATE INDEX IF NOT EXISTS ix_job_items_file
                        ON job_items(file_id);
                    """, cancellationToken).ConfigureAwait(false);
                await InsertMigrationAsync(connection, transaction, 6, cancellationToken).ConfigureAwait(false);
            }

            // Existing jobs start with resume_prompt_suppressed 0.
            if (currentVersion < 7)
            {
                // The NOT NULL column needs its DEFAULT so that SQLite can add it to a table that
                // already has rows.
                await ExecuteNonQueryAsync(connection, transaction, """
                    ALTER TABLE jobs ADD COLUMN resume_prompt_suppressed INTEGER NOT NULL DEFAULT 0;
                    """, cancellationToken).ConfigureAwait(false);
                await InsertMigrationAsync(connection, transaction, 7, cancellationToken).ConfigureAwait(false);
            }

            // The primary key lets a job claim each (resource_kind, resource_key) pair only once,
            // while several jobs may claim the same resource.
            if (currentVersion < 8)
            {
                // The lookup index is keyed by resource first, so the claims of every job on one
                // resource can be found without scanning by job.
                await ExecuteNonQueryAsync(connection, transaction, """
                    CREATE TABLE IF NOT EXISTS job_resource_claims (
                        job_id TEXT NOT NULL,
                        resource_kind TEXT NOT NULL,
                        resource_key TEXT NOT NULL,
                        effect_mask INTEGER NOT NULL,
                        display_name TEXT NULL,
                        created_at_utc TEXT NOT NULL,
                        PRIMARY KEY (job_id, resource_kind, resource_key),
                        FOREIGN KEY (job_id) REFERENCES jobs(id) ON DELETE CASCADE
                    );

                    CREATE INDEX IF NOT EXISTS ix_job_resource_claims_lookup
                        ON job_resource_claims(resource_kind, resource_key);
                    """, cancellationToken).ConfigureAwait(false);
                await InsertMigrationAsync(connection, transaction, 8, cancellationToken).ConfigureAwait(false);
            }

            // Moves hashing from fixed SHA-256 columns to per-algorithm observations and
            // references, backfilled from the existing hash columns as algorithm 0.
            if (currentVersion < 9)
            {
                // The partial unique index allows one active reference per file and algorithm,
                // while superseded rows are unlimited. The backfill gives each file at most one
                // algorithm-0 reference, so it cannot conflict. An observation is marked current
                // only when verification_requirement is 0, and it is dated by
                // last_verified_at_utc, or by last_write_time_utc when that is NULL.
                await ExecuteNonQueryAsync(connection, transaction, """
                    CREATE TABLE IF NOT EXISTS archive_hash_algorithms (
                        archive_id TEXT NOT NULL,
                        algorithm INTEGER NOT NULL,
                        changed_at_utc TEXT NOT NULL,
                        PRIMARY KEY (archive_id, algorithm),
                        FOREIGN KEY (archive_id) REFERENCES archives(id) ON DELETE CASCADE
                    );

                    CREATE TABLE IF NOT EXISTS file_digest_observations (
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

                    CREATE INDEX IF NOT EXISTS ix_file_digest_observations_current
                        ON file_digest_observations(file_id, algorithm, is_current, observed_at_utc DESC);
                    CREATE INDEX IF NOT EXISTS ix_file_digest_observations_value
                        ON file_digest_observations(algorithm, digest);

                    CREATE TABLE IF NOT EXISTS file_digest_references (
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

                    CREATE UNIQUE INDEX IF NOT EXISTS ux_file_digest_references_active
                        ON file_digest_references(file_id, algorithm)
                        WHERE superseded_at_utc IS NULL;
                    CREATE INDEX IF NOT EXISTS ix_file_digest_references_value
                        ON file_digest_references(algorithm, digest);

                    INSERT INTO file_digest_observations(
                        id, file_id, algorithm, digest, provenance, source, observed_at_utc,
                        file_size, last_write_time_utc, is_current)
                    SELECT lower(hex(randomblob(16))), id, 0, current_sha256, 0,
                           'Migrated Archive Witness SHA-256 calculation',
                           COALESCE(last_verified_at_utc, last_write_time_utc), size, last_write_time_utc,
                           CASE WHEN verification_requirement = 0 THEN 1 ELSE 0 END
                    FROM files
                    WHERE current_sha256 IS NOT NULL;

                    INSERT INTO file_digest_references(
                        id, file_id, algorithm, digest, provenance, source, approved_at_utc, superseded_at_utc)
                    SELECT lower(hex(randomblob(16))), id, 0, approved_sha256, 0,
                           'Migrated authoritative SHA-256 reference',
                           COALESCE(approved_at_utc, last_write_time_utc), NULL
                    FROM files
                    WHERE approved_sha256 IS NOT NULL;
                    """, cancellationToken).ConfigureAwait(false);
                // After this step the old SHA-256 columns remain in place alongside the new
                // tables.
                await InsertMigrationAsync(connection, transaction, 9, cancellationToken).ConfigureAwait(false);
            }

            // Adds algorithm-tagged digest columns to files and marks one primary algorithm per
            // archive.
            if (currentVersion < 10)
            {
                // The UPDATE runs before INSERT OR IGNORE so that existing algorithm-0 rows become
                // primary, and the INSERT then adds a primary algorithm-0 row only for archives
                // that lack one, since the (archive_id, algorithm) key ignores the rest. Every
                // archive therefore ends with exactly one primary row, which the unique primary
                // index needs in order to be created. These CREATE INDEX statements have no IF NOT
                // EXISTS and run only because this block runs once.
                await ExecuteNonQueryAsync(connection, transaction, """
                    ALTER TABLE files ADD COLUMN approved_digest_algorithm INTEGER NULL;
                    ALTER TABLE files ADD COLUMN approved_digest TEXT NULL;
                    ALTER TABLE files ADD COLUMN current_digest_algorithm INTEGER NULL;
                    ALTER TABLE files ADD COLUMN current_digest TEXT NULL;

                    UPDATE files
                    SET approved_digest_algorithm = 0, approved_digest = approved_sha256
                    WHERE approved_sha256 IS NOT NULL;
                    UPDATE files
                    SET current_digest_algorithm = 0, current_digest = current_sha256
                    WHERE current_sha256 IS NOT NULL;

                    CREATE INDEX ix_files_current_digest ON files(current_digest_algorithm, current_digest);
                    CREATE INDEX ix_files_approved_digest ON files(approved_digest_algorithm, approved_digest);

                    ALTER TABLE archive_hash_algorithms ADD COLUMN is_primary INTEGER NOT NULL DEFAULT 0;
                    UPDATE archive_hash_algorithms SET is_primary = 1 WHERE algorithm = 0;
                    INSERT OR IGNORE INTO archive_hash_algorithms(archive_id, algorithm, changed_at_utc, is_primary)
                    SELECT id, 0, COALESCE(last_seen_at_utc, created_at_utc), 1 FROM archives;
                    CREATE UNIQUE INDEX ux_archive_hash_algorithms_primary
                        ON archive_hash_algorithms(archive_id) WHERE is_primary = 1;

                    ALTER TABLE duplicate_authorizations ADD COLUMN digest_algorithm INTEGER NOT NULL DEFAULT 0;
                    """, cancellationToken).ConfigureAwait(false);
                await InsertMigrationAsync(connection, transaction, 10, cancellationToken).ConfigureAwait(false);
            }

            // Duplicate authorization semantics include the approved digest namespace. Recreate the
            // table rather than relying on ALTER TABLE to discover a composite uniqueness constraint.
            if (currentVersion < 11)
            {
                // Existing rows all carry digest_algorithm 0 from step 10 and were already unique
                // on (sha256, file_id), so the copy into the wider three-column constraint cannot
                // conflict. Ids are copied unchanged.
                await ExecuteNonQueryAsync(connection, transaction, """
                    ALTER TABLE duplicate_authorizations RENAME TO duplicate_authorizations_pre_algorithm_identity;

                    CREATE TABLE duplicate_authorizations (
                        id TEXT PRIMARY KEY,
                        sha256 TEXT NOT NULL,
                        file_id TEXT NOT NULL,
                        authorized_at_utc TEXT NOT NULL,
                        note TEXT NULL,
                        digest_algorithm INTEGER NOT NULL,
                        FOREIGN KEY (file_id) REFERENCES files(id) ON DELETE CASCADE,
                        UNIQUE (digest_algorithm, sha256, file_id)
                    );

                    INSERT INTO duplicate_authorizations(
                        id, sha256, file_id, authorized_at_utc, note, digest_algorithm)
                    SELECT id, sha256, file_id, authorized_at_utc, note, digest_algorithm
                    FROM duplicate_authorizations_pre_algorithm_identity;

                    DROP TABLE duplicate_authorizations_pre_algorithm_identity;
                    """, cancellationToken).ConfigureAwait(false);
                await InsertMigrationAsync(connection, transaction, 11, cancellationToken).ConfigureAwait(false);
            }

            // Existing archives get secondary_digest_mode 0.
            if (currentVersion < 12)
            {
                // The DEFAULT also applies to any later insert that omits this column.
                await ExecuteNonQueryAsync(connection, transaction, """
                    ALTER TABLE archives ADD COLUMN secondary_digest_mode INTEGER NOT NULL DEFAULT 0;
                    """, cancellationToken).ConfigureAwait(false);
                await InsertMigrationAsync(connection, transaction, 12, cancellationToken).ConfigureAwait(false);
            }

            // Unlike most added columns, this default is 1, so every existing archive and any
            // insert that omits the column gets mode 1.
            if (currentVersion < 13)
            {
                await ExecuteNonQueryAsync(connection, transaction, """
                    -- Preserve existing explicit primary choices when introducing Automatic/manual preference.
                    ALTER TABLE archives ADD COLUMN digest_preference_mode INTEGER NOT NULL DEFAULT 1;
                    """, cancellationToken).ConfigureAwait(false);
                await InsertMigrationAsync(connection, transaction, 13, cancellationToken).ConfigureAwait(false);
            }

            // Adds per-archive ordered scope rules plus scope and role columns on files, all
            // starting at 0.
            if (currentVersion < 14)
            {
                // The (archive_id, ordinal) primary key gives each rule a distinct position within
                // its archive; ix_files_scope orders its columns with archive first, matching
                // per-archive filtering.
                await ExecuteNonQueryAsync(connection, transaction, """
                    ALTER TABLE archives ADD COLUMN default_file_scope_treatment INTEGER NOT NULL DEFAULT 0;
                    ALTER TABLE files ADD COLUMN scope_treatment INTEGER NOT NULL DEFAULT 0;
                    ALTER TABLE files ADD COLUMN file_role INTEGER NOT NULL DEFAULT 0;

                    CREATE TABLE archive_file_scope_rules (
                        archive_id TEXT NOT NULL,
                        ordinal INTEGER NOT NULL,
                        pattern TEXT NOT NULL,
                        treatment INTEGER NOT NULL,
                        PRIMARY KEY (archive_id, ordinal),
                        FOREIGN KEY (archive_id) REFERENCES archives(id) ON DELETE CASCADE
                    );

                    CREATE INDEX ix_archive_file_scope_rules_archive
                        ON archive_file_scope_rules(archive_id, ordinal);
                    CREATE INDEX ix_files_scope
                        ON files(archive_id, scope_treatment, file_role, location_role, presence_state);
                    """, cancellationToken).ConfigureAwait(false);
                await InsertMigrationAsync(connection, transaction, 14, cancellationToken).ConfigureAwait(false);
            }

            // Records what produced each media validation and adds per-stream results. Older rows
            // get policy 'legacy' at policy version 1 and zero stream counts.
            if (currentVersion < 15)
            {
                // SQLite adds a column with REFERENCES only when its default is NULL, which holds
                // here. Deleting the referenced observation sets the link to NULL and keeps the
                // validation, while deleting a validation removes its stream rows.
                await ExecuteNonQueryAsync(connection, transaction, """
                    ALTER TABLE media_validations ADD COLUMN validator_version TEXT NULL;
                    ALTER TABLE media_validations ADD COLUMN policy_id TEXT NOT NULL DEFAULT 'legacy';
                    ALTER TABLE media_validations ADD COLUMN policy_version INTEGER NOT NULL DEFAULT 1;
                    ALTER TABLE media_validations ADD COLUMN read_arrangement INTEGER NOT NULL DEFAULT 0;
                    ALTER TABLE media_validations ADD COLUMN source_digest_observation_id TEXT NULL
                        REFERENCES file_digest_observations(id) ON DELETE SET NULL;
                    ALTER TABLE media_validations ADD COLUMN source_digest_algorithm INTEGER NULL;
                    ALTER TABLE media_validations ADD COLUMN source_digest TEXT NULL;
                    ALTER TABLE media_validations ADD COLUMN source_size INTEGER NULL;
                    ALTER TABLE media_validations ADD COLUMN source_last_write_time_utc TEXT NULL;
                    ALTER TABLE media_validations ADD COLUMN requested_stream_count INTEGER NOT NULL DEFAULT 0;
                    ALTER TABLE media_validations ADD COLUMN completed_stream_count INTEGER NOT NULL DEFAULT 0;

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

                    CREATE INDEX ix_media_validations_file_started
                        ON media_validations(file_id, started_at_utc DESC);
                    CREATE INDEX ix_media_validations_source_observation
                        ON media_validations(source_digest_observation_id);
                    """, cancellationToken).ConfigureAwait(false);
                await InsertMigrationAsync(connection, transaction, 15, cancellationToken).ConfigureAwait(false);
            }

            // Existing archives get read_gently 0.
            if (currentVersion < 16)
            {
                // Added as NOT NULL with a default so that existing archive rows need no update.
                await ExecuteNonQueryAsync(connection, transaction, """
                    ALTER TABLE archives ADD COLUMN read_gently INTEGER NOT NULL DEFAULT 0;
                    """, cancellationToken).ConfigureAwait(false);
                await InsertMigrationAsync(connection, transaction, 16, cancellationToken).ConfigureAwait(false);
            }

            // Adds linked archive pairs with their subtree mappings and saved comparison views,
            // all removed when the link or either archive is deleted.
            if (currentVersion < 17)
            {
                // The CHECK forbids linking an archive to itself. The unique expression index
                // sorts each pair, so left 'b' with right 'a' and left 'a' with right 'b' both
                // index as ('a','b') and cannot coexist. With NOCASE, the prefixes 'Photos' and
                // 'photos' collide under the per-link uniqueness, as do view names differing only
                // in case.
                await ExecuteNonQueryAsync(connection, transaction, """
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

                    CREATE INDEX ix_peer_subtree_mappings_link
                        ON peer_subtree_mappings(link_id, ordinal);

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

                    CREATE INDEX ix_peer_comparison_views_link
                        ON peer_comparison_views(link_id, name COLLATE NOCASE);
                    """, cancellationToken).ConfigureAwait(false);
                await InsertMigrationAsync(connection, transaction, 17, cancellationToken).ConfigureAwait(false);
            }

            // Adds one rule to every archive, placed after its existing rules.
            if (currentVersion < 18)
            {
                // The appended ordinal is one past the archive's highest, e.g. rules at 0 and 1
                // give 2. An archive with no rules has MAX return NULL, so COALESCE gives 0. A
                // fresh catalog has no archives yet, so nothing is inserted.
                await ExecuteNonQueryAsync(connection, transaction, """
                    -- desktop.ini was previously excluded by implicit policy after every user rule. Materialize
                    -- that default as the last ordered rule so the UI can show, reorder, or remove it without
                    -- changing the behavior of upgraded catalogs.
                    INSERT INTO archive_file_scope_rules(archive_id, ordinal, pattern, treatment)
                    SELECT archives.id,
                           COALESCE((
                               SELECT MAX(existing.ordinal) + 1
                               FROM archive_file_scope_rules AS existing
                               WHERE existing.archive_id = archives.id
                           ), 0),
                           'desktop.ini',
                           2
                    FROM archives;
                    """, cancellationToken).ConfigureAwait(false);
                await InsertMigrationAsync(connection, transaction, 18, cancellationToken).ConfigureAwait(false);
            }

            // A catalog upgraded from below 18 in one run has step 18's rows inserted and then
            // removed here within the same transaction.
            if (currentVersion < 19)
            {
                // Matches across every archive and ignores ordinal. The remaining ordinals are not
                // renumbered, so removing a rule that is not the last leaves a gap in its
                // archive's sequence.
                await ExecuteNonQueryAsync(connection, transaction, """
                    -- desktop.ini is once again a hidden, overrideable default. Remove only the redundant
                    -- materialized Excluded rule; explicit Protected and Inventory-only overrides remain.
                    DELETE FROM archive_file_scope_rules
                    WHERE pattern = 'desktop.ini' COLLATE NOCASE
                      AND treatment = 2;
                    """, cancellationToken).ConfigureAwait(false);
                await InsertMigrationAsync(connection, transaction, 19, cancellationToken).ConfigureAwait(false);
            }

            // The single commit point. If anything throws before this line, none of the steps
            // above are kept.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (migrationBackupPath is not null)
        {
            // Only runs when a backup was made, so fresh and already-current catalogs surface the
            // original exception. The filter catches every exception type, including cancellation,
            // and keeps the original as the inner exception.
            throw new InvalidOperationException(
                $"Archive Witness could not update its app data. No changes were saved. A backup made before the attempt remains at '{migrationBackupPath}'.",
                exception);
        }
    }
}
