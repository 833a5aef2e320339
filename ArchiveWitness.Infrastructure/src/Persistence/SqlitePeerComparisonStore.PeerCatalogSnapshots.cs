/*
 * Reads the local catalog from SQLite into per-file snapshots used for peer comparison.
 * GetCatalogForPeerComparisonAsync lists the ids of files in the 'complete' state.
 * LoadPeerCatalogFileAsync then loads each file on its own read-only connection and transaction:
 * the file row, its tags, its logical blocks with their locators and block-level verification
 * events, and its segments with per-segment locators and verifications. PeerFileBuilder collects
 * these rows, and Build turns the lists into arrays. A missing row, an unparsable enum or
 * timestamp, or a committed segment without locators throws and aborts the whole catalog.
 */
using ArchiveWitness.Core;
using ArchiveWitness.Core.Remote;
using ArchiveWitness.Core.Services;
using ArchiveWitness.Core.Storage;
using ArchiveWitness.Infrastructure.Integration;
using Microsoft.Data.Sqlite;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqlitePeerComparisonStore : IPeerComparisonStore, IArchiveSyncComparisonStore, IManifestComparisonStore
{
    /// <summary>
    /// Returns one snapshot per complete file, in file_id order. An archive with no complete files
    /// yields an empty list. Any exception from a single file propagates, so the caller gets either
    /// the full catalog or nothing.
    /// </summary>
    public async Task<IReadOnlyList<PeerCatalogFileSnapshot>> GetCatalogForPeerComparisonAsync(CancellationToken cancellationToken = default)
    {
        // The id list is read on this connection, and each file is then loaded on a separate
        // connection. Both are opened read-only against the database path from the layout.
        await using var connection = await ArchiveWitnessSqliteConnection.OpenAsync(layout.DatabasePath, readOnly: true, cancellationToken: cancellationToken).ConfigureAwait(false);

        await using var fileCommand = connection.CreateCommand();

        // Only rows whose stored state text is exactly 'complete' are listed, and the ORDER BY
        // sets the order of the returned list.
        fileCommand.CommandText = """
            SELECT file_id
            FROM files
            WHERE file_state = 'complete'
            ORDER BY file_id;
            """;

        // Every id is gathered before any per-file load starts, so the loop below works from a
        // fixed list.
        var fileIds = new List<Guid>();
        await using var fileReader = await fileCommand.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await fileReader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            fileIds.Add(fileReader.GetGuid(0));
        }

        // The capacity matches the id count, because each id adds exactly one snapshot.
        var files = new List<PeerCatalogFileSnapshot>(fileIds.Count);
        // Files load one at a time, in order. Each awaited call opens and closes its own
        // connection.
        foreach (var fileId in fileIds)
        {
            files.Add(await LoadPeerCatalogFileAsync(fileId, cancellationToken).ConfigureAwait(false));
        }

        return files;
    }

    /// <summary>
    /// Builds the complete snapshot for one file by running the queries in a fixed order inside one
    /// transaction. The file row must come first, because the segment check below reads
    /// builder.FileState.
    /// </summary>
    private async Task<PeerCatalogFileSnapshot> LoadPeerCatalogFileAsync(Guid fileId, CancellationToken cancellationToken)
    {
        // Each file gets its own read-only connection, so one file's reads never share a
        // transaction with another's.
        await using var connection = await ArchiveWitnessSqliteConnection.OpenAsync(layout.DatabasePath, readOnly: true, cancellationToken: cancellationToken).ConfigureAwait(false);
        // Every command below is attached to this transaction. It is committed only after Build
        // succeeds, and disposing it uncommitted on an exception rolls it back.
        await using var transaction = connection.BeginTransaction();
        var builder = new PeerFileBuilder();

        await using (var fileCommand = connection.CreateCommand())
        {
            fileCommand.Transaction = transaction;
            fileCommand.CommandText = """
                SELECT file_id, file_name, file_kind, file_stem, source_of_truth_kind, goal_size_bytes, plaintext_byte_length, content_hash_algorithm, content_hash_hex, file_state, metadata_version, metadata_hash_hex, inserted_at, updated_at
                FROM files
                WHERE file_id = $file_id;
                """;
            // Ids are bound as text in the "D" format, matching how the queries compare file_id.
            // The same form is reused for every file-scoped query below.
            fileCommand.Parameters.AddWithValue("$file_id", fileId.ToString("D"));

            await using var fileReader = await fileCommand.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // A file listed by the first query but gone by the time it is loaded lands here,
            // because the listing and the load run on different connections.
            if (!await fileReader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                throw new InvalidOperationException("The requested file was not found.");
            }

            // The Guid is normalised back to the lowercase, hyphenated "D" text form, and every id
            // in the snapshot is stored the same way.
            builder.FileId = fileReader.GetGuid(0).ToString("D");
            builder.FileName = fileReader.GetString(1);
            // The enum text is parsed case-insensitively, so stored 'complete' maps to
            // FileState.Complete. Text that matches no member throws and stops the load.
            builder.FileKind = Enum.Parse<FileKind>(fileReader.GetString(2), ignoreCase: true);
            builder.FileStem = fileReader.GetString(3);
            builder.SourceOfTruthKind = Enum.Parse<SourceOfTruthKind>(fileReader.GetString(4), ignoreCase: true);
            builder.GoalSizeBytes = fileReader.GetInt64(5);
            builder.PlaintextByteLength = fileReader.GetInt64(6);
            builder.ContentHashAlgorithm = fileReader.GetString(7);
            builder.ContentHashHex = fileReader.GetString(8);
            builder.FileState = Enum.Parse<FileState>(fileReader.GetString(9), ignoreCase: true);
            builder.MetadataVersion = fileReader.GetString(10);
            // An empty or whitespace-only metadata hash becomes null instead of an empty string.
            builder.MetadataHashHex = string.IsNullOrWhiteSpace(fileReader.GetString(11)) ? null : fileReader.GetString(11);
            // Timestamps are stored as text and parsed back with their offsets. Unparsable text
            // throws.
            builder.InsertedAtUtc = DateTimeOffset.Parse(fileReader.GetString(12));
            builder.UpdatedAtUtc = DateTimeOffset.Parse(fileReader.GetString(13));
        }

        // Tags are read in tag_order, and the builder keeps that order in its Tags list.
        await using (var tagCommand = connection.CreateCommand())
        {
            tagCommand.Transaction = transaction;
            // Each tag row becomes a PeerTagSnapshot of the tag id text, the name and the tagged
            // time.
            tagCommand.CommandText = """
                SELECT t.tag_uuid_text, t.tag_name, t.tagged_at
                FROM file_tags t
                WHERE t.file_id = $file_id
                ORDER BY t.tag_order;
                """;
            tagCommand.Parameters.AddWithValue("$file_id", fileId.ToString("D"));
            await using var tagReader = await tagCommand.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await tagReader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                builder.Tags.Add(new PeerTagSnapshot(
                    tagReader.GetString(0),
                    tagReader.GetString(1),
                    DateTimeOffset.Parse(tagReader.GetString(2))));
            }
        }

        // Logical blocks are read first, and their locators and verifications are then fetched in
        // bulk and attached through the dictionary below.
        await using (var logicalBlockCommand = connection.CreateCommand())
        {
            logicalBlockCommand.Transaction = transaction;
            logicalBlockCommand.CommandText = """
                SELECT lb.logical_block_id, lb.block_index, lb.logical_block_length, lb.logical_block_hash_algorithm, lb.logical_block_hash_hex, lb.block_state, lb.representation_kind
                FROM logical_blocks lb
                WHERE lb.file_id = $file_id
                ORDER BY lb.block_index;
                """;
            logicalBlockCommand.Parameters.AddWithValue("$file_id", fileId.ToString("D"));

            // This maps each block's Guid to the snapshot object that was also added to
            // builder.LogicalBlocks. The later loops attach locators and verifications through
            // this lookup, and the additions show up in the builder's list.
            var logicalBlocks = new Dictionary<Guid, PeerLogicalBlockSnapshot>();
            await using var logicalBlockReader = await logicalBlockCommand.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await logicalBlockReader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var logicalBlockId = logicalBlockReader.GetGuid(0);
                var snapshot = new PeerLogicalBlockSnapshot
                {
                    LogicalBlockId = logicalBlockId.ToString("D"),
                    BlockIndex = logicalBlockReader.GetInt64(1),
                    LogicalBlockLength = logicalBlockReader.GetInt64(2),
                    LogicalBlockHashAlgorithm = logicalBlockReader.GetString(3),
                    LogicalBlockHashHex = logicalBlockReader.GetString(4),
                    BlockState = Enum.Parse<BlockState>(logicalBlockReader.GetString(5), ignoreCase: true),
                    RepresentationKind = Enum.Parse<SegmentKind>(logicalBlockReader.GetString(6), ignoreCase: true),
                };

                // Dictionary.Add throws if the same logical_block_id appears twice for the file.
                logicalBlocks.Add(logicalBlockId, snapshot);
                builder.LogicalBlocks.Add(snapshot);
            }

            // Unlike the per-segment queries below, this one fetches the locators for every block
            // of the file at once.
            await using var locatorCommand = connection.CreateCommand();
            locatorCommand.Transaction = transaction;
            // The sort by block and then preferred_order leaves each block's Locators list in
            // preferred order. The subquery limits the rows to this file's blocks.
            locatorCommand.CommandText = """
                SELECT l.logical_block_locator_id, l.logical_block_id, l.locator_type, l.target_id, l.target_path, l.require_locator_confirmed_by_verification, l.preferred_order
                FROM logical_block_locators l
                WHERE l.logical_block_id IN (SELECT logical_block_id FROM logical_blocks WHERE file_id = $file_id)
                ORDER BY l.logical_block_id, l.preferred_order;
                """;
            locatorCommand.Parameters.AddWithValue("$file_id", fileId.ToString("D"));
            await using var locatorReader = await locatorCommand.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await locatorReader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // The stored flag counts as true only when it equals 1, so 0 and any other integer
                // read as false. Null target columns stay null.
                var locator = new PeerLogicalBlockLocatorSnapshot
                {
                    LocatorId = locatorReader.GetGuid(0).ToString("D"),
                    LogicalBlockId = locatorReader.GetGuid(1).ToString("D"),
                    LocatorType = Enum.Parse<LogicalBlockLocatorType>(locatorReader.GetString(2), ignoreCase: true),
                    TargetId = locatorReader.IsDBNull(3) ? null : locatorReader.GetGuid(3).ToString("D"),
                    TargetPath = locatorReader.IsDBNull(4) ? null : locatorReader.GetString(4),
                    RequireLocatorConfirmedByVerification = locatorReader.GetInt64(5) == 1,
                    PreferredOrder = locatorReader.GetInt64(6),
                };

                // Rows whose block id is not among the loaded blocks are skipped rather than
                // raising an error.
                if (logicalBlocks.TryGetValue(Guid.Parse(locator.LogicalBlockId), out var logicalBlock))
                {
                    logicalBlock.Locators.Add(locator);
                }
            }

            // Only verification events attached to a logical block alone are read here. The
            // filters exclude rows that also carry a file_id or segment_id.
            await using var logicalBlockVerificationCommand = connection.CreateCommand();
            logicalBlockVerificationCommand.Transaction = transaction;
            logicalBlockVerificationCommand.CommandText = """
                SELECT v.verification_event_id, v.logical_block_id, v.verification_target_type, v.verification_method, v.verification_result, v.verified_hash_algorithm, v.verified_hash_hex, v.verified_by_device_id, v.verification_tool_name, v.verification_tool_version, v.verification_timestamp, v.signature_hex
                FROM verification_events v
                WHERE v.logical_block_id IN (SELECT logical_block_id FROM logical_blocks WHERE file_id = $file_id)
                  AND v.file_id IS NULL
                  AND v.segment_id IS NULL
                ORDER BY v.logical_block_id, v.verification_timestamp;
                """;
            logicalBlockVerificationCommand.Parameters.AddWithValue("$file_id", fileId.ToString("D"));
            await using var logicalBlockVerificationReader = await logicalBlockVerificationCommand.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await logicalBlockVerificationReader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Each row becomes a MediaValidationEvidence, with the third and thirteenth
                // arguments passed as null. Timestamp text is parsed, and a null signature stays
                // null.
                var verification = new MediaValidationEvidence(
                    logicalBlockVerificationReader.GetGuid(0),
                    logicalBlockVerificationReader.GetGuid(1),
                    null,
                    Enum.Parse<VerificationTargetType>(logicalBlockVerificationReader.GetString(2), ignoreCase: true),
                    Enum.Parse<VerificationMethod>(logicalBlockVerificationReader.GetString(3), ignoreCase: true),
                    Enum.Parse<VerificationResult>(logicalBlockVerificationReader.GetString(4), ignoreCase: true),
                    logicalBlockVerificationReader.GetString(5),
                    logicalBlockVerificationReader.GetString(6),
                    logicalBlockVerificationReader.GetGuid(7),
                    logicalBlockVerificationReader.GetString(8),
                    logicalBlockVerificationReader.GetString(9),
                    DateTimeOffset.Parse(logicalBlockVerificationReader.GetString(10)),
                    null,
                    logicalBlockVerificationReader.IsDBNull(11) ? null : logicalBlockVerificationReader.GetString(11));

                // The logical block id is always set from column 1 above, so the null-forgiving
                // access holds here. Events for blocks that were not loaded are dropped.
                if (logicalBlocks.TryGetValue(verification.LogicalBlockId!.Value, out var logicalBlock))
                {
                    // The event is stored through MapVerification, which clears FileId and
                    // SegmentId on the copy that gets stored.
                    logicalBlock.Verifications.Add(MapVerification(verification));
                }
            }
        }

        // Segments are read in segment_index order, and each segment runs two more queries
        // (locators, then verifications) before the next segment row is handled.
        await using (var segmentCommand = connection.CreateCommand())
        {
            segmentCommand.Transaction = transaction;
            segmentCommand.CommandText = """
                SELECT s.segment_id, s.segment_index, s.segment_kind, s.logical_archive_length, s.segment_length, s.segment_hash_algorithm, s.segment_hash_hex, s.segment_state
                FROM segments s
                WHERE s.file_id = $file_id
                ORDER BY s.segment_index;
                """;
            segmentCommand.Parameters.AddWithValue("$file_id", fileId.ToString("D"));

            await using var segmentReader = await segmentCommand.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await segmentReader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // A null logical_archive_length stays null, while every other column is required.
                var segment = new PeerSegmentSnapshot
                {
                    SegmentId = segmentReader.GetGuid(0).ToString("D"),
                    SegmentIndex = segmentReader.GetInt64(1),
                    SegmentKind = Enum.Parse<SegmentKind>(segmentReader.GetString(2), ignoreCase: true),
                    LogicalArchiveLength = segmentReader.IsDBNull(3) ? null : segmentReader.GetInt64(3),
                    SegmentLength = segmentReader.GetInt64(4),
                    SegmentHashAlgorithm = segmentReader.GetString(5),
                    SegmentHashHex = segmentReader.GetString(6),
                    SegmentState = Enum.Parse<SegmentState>(segmentReader.GetString(7), ignoreCase: true),
                };

                // A new command is created and disposed on every iteration. It is scoped to one
                // segment through $segment_id.
                await using var locatorCommand = connection.CreateCommand();
                locatorCommand.Transaction = transaction;
                locatorCommand.CommandText = """
                    SELECT l.locator_id, l.segment_id, l.locator_type, l.target_id, l.target_path, l.preferred_order
                    FROM locators l
                    WHERE l.segment_id = $segment_id
                    ORDER BY l.preferred_order;
                    """;
                // The segment id is bound in its "D" text form, the same form used for $file_id.
                locatorCommand.Parameters.AddWithValue("$segment_id", segment.SegmentId);

                await using var locatorReader = await locatorCommand.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await locatorReader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    // Locators are added in preferred_order. A null target id or path stays null.
                    segment.Locators.Add(new PeerLocatorSnapshot
                    {
                        LocatorId = locatorReader.GetGuid(0).ToString("D"),
                        SegmentId = locatorReader.GetGuid(1).ToString("D"),
                        LocatorType = Enum.Parse<LocatorType>(locatorReader.GetString(2), ignoreCase: true),
                        TargetId = locatorReader.IsDBNull(3) ? null : locatorReader.GetGuid(3).ToString("D"),
                        TargetPath = locatorReader.IsDBNull(4) ? null : locatorReader.GetString(4),
                        PreferredOrder = locatorReader.GetInt64(5),
                    });
                }

                // Segment verifications are fetched per segment, in timestamp order.
                await using var verificationCommand = connection.CreateCommand();
                verificationCommand.Transaction = transaction;
                // This query filters only on segment_id, so an event tied to the segment is
                // included whatever else it references.
                verificationCommand.CommandText = """
                    SELECT v.verification_event_id, v.segment_id, v.verification_target_type, v.verification_method, v.verification_result, v.verified_hash_algorithm, v.verified_hash_hex, v.verified_by_device_id, v.verification_tool_name, v.verification_tool_version, v.verification_timestamp, v.signature_hex
                    FROM verification_events v
                    WHERE v.segment_id = $segment_id
                    ORDER BY v.verification_timestamp;
                    """;
                verificationCommand.Parameters.AddWithValue("$segment_id", segment.SegmentId);

                await using var verificationReader = await verificationCommand.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await verificationReader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    // Each event becomes a PeerVerificationEventSnapshot, with ids as "D" strings
                    // and a null signature kept as null.
                    segment.Verifications.Add(new PeerVerificationEventSnapshot
                    {
                        VerificationEventId = verificationReader.GetGuid(0).ToString("D"),
                        SegmentId = verificationReader.GetGuid(1).ToString("D"),
                        VerificationTargetType = Enum.Parse<VerificationTargetType>(verificationReader.GetString(2), ignoreCase: true),
                        VerificationMethod = Enum.Parse<VerificationMethod>(verificationReader.GetString(3), ignoreCase: true),
                        VerificationResult = Enum.Parse<VerificationResult>(verificationReader.GetString(4), ignoreCase: true),
                        VerifiedHashAlgorithm = verificationReader.GetString(5),
                        VerifiedHashHex = verificationReader.GetString(6),
                        VerifiedByDeviceId = verificationReader.GetGuid(7).ToString("D"),
                        VerificationToolName = verificationReader.GetString(8),
                        VerificationToolVersion = verificationReader.GetString(9),
                        VerificationTimestamp = DateTimeOffset.Parse(verificationReader.GetString(10)),
                        SignatureHex = verificationReader.IsDBNull(11) ? null : verificationReader.GetString(11),
                    });
                }

                // This enforces the invariant that a complete file has a locator for every
                // committed segment. For example, a segment in state Committed with zero locator
                // rows in a complete file throws here, and because nothing catches it, the whole
                // catalog request fails.
                if (builder.FileState == FileState.Complete && segment.SegmentState == SegmentState.Committed && segment.Locators.Count == 0)
                {
                    throw new InvalidOperationException("Complete files must not contain committed segments without locators.");
                }

                // A segment is added only after its locators and verifications are loaded and it
                // has passed the check above.
                builder.Segments.Add(segment);
            }
        }

        // Build runs before the commit, so a failure while assembling leaves the transaction
        // uncommitted.
        var result = builder.Build();
        // Committing ends the read transaction before the connection is disposed.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Mutable accumulator for one file's rows. The scalar properties are set from the file row,
    /// and the three lists grow as the later queries run.
    /// </summary>
    private sealed class PeerFileBuilder
    {
        public string? FileId { get; set; }
        public string? FileName { get; set; }
        public FileKind FileKind { get; set; }
        public string? FileStem { get; set; }
        public SourceOfTruthKind SourceOfTruthKind { get; set; }
        public long GoalSizeBytes { get; set; }
        public long PlaintextByteLength { get; set; }
        public string? ContentHashAlgorithm { get; set; }
        public string? ContentHashHex { get; set; }
        public FileState FileState { get; set; }
        public string? MetadataVersion { get; set; }
        public string? MetadataHashHex { get; set; }
        public DateTimeOffset InsertedAtUtc { get; set; }
        public DateTimeOffset UpdatedAtUtc { get; set; }
        /// <summary>
        /// These lists are never replaced, only appended to, and Build copies them into arrays.
        /// </summary>
        public List<PeerTagSnapshot> Tags { get; } = [];
        public List<PeerLogicalBlockSnapshot> LogicalBlocks { get; } = [];
        public List<PeerSegmentSnapshot> Segments { get; } = [];

        /// <summary>
        /// The null-forgiving operators rely on the file row having set every required string
        /// before Build is called. ToArray gives the snapshot its own arrays, so later changes to
        /// the builder's lists do not reach it.
        /// </summary>
        public PeerCatalogFileSnapshot Build()
        {
            return new PeerCatalogFileSnapshot
            {
                FileId = FileId!,
                FileName = FileName!,
                FileKind = FileKind,
                FileStem = FileStem!,
                SourceOfTruthKind = SourceOfTruthKind,
                GoalSizeBytes = GoalSizeBytes,
                PlaintextByteLength = PlaintextByteLength,
                ContentHashAlgorithm = ContentHashAlgorithm!,
                ContentHashHex = ContentHashHex!,
                FileState = FileState,
                MetadataVersion = MetadataVersion!,
                MetadataHashHex = MetadataHashHex,
                InsertedAtUtc = InsertedAtUtc,
                UpdatedAtUtc = UpdatedAtUtc,
                Tags = Tags.ToArray(),
                LogicalBlocks = LogicalBlocks.ToArray(),
                Segments = Segments.ToArray(),
            };
        }
    }

    /// <summary>
    /// Returns a copy of the event made with a record `with` expression, with FileId and SegmentId
    /// set to null, so block-level evidence carries only its logical block reference.
    /// </summary>
    private static MediaValidationEvidence MapVerification(MediaValidationEvidence verification) => verification with
    {
        FileId = null,
        SegmentId = null,
    };
}
