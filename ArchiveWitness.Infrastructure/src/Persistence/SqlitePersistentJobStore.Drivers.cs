/*
 * Private plan types that the store returns through the Core plan interfaces; each exposes its
 * primary-constructor values as read-only properties. RemovalPlan receives the open connection and
 * counts produced by PrepareRemovalAsync.
 */
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

public partial class SqlitePersistentJobStore
{
    /// <summary>
    /// CandidateCount, CandidateBytes and DirectoriesToRemove are the file count, byte total and
    /// directory count read from the staged removal_plan table, and TrackMaterializedPaths is
    /// constantly true.
    /// </summary>
    private sealed class RemovalPlan(PersistenceDatabase database, SqliteConnection connection, ArchiveWitness.Core.Domain.ArchiveReference archive, string folder, bool entireFolder, long candidateCount, long candidateBytes, long directoriesToRemove) : ArchiveWitness.Core.Services.IArchiveRemovalPlan
    {
        public uint InterruptAffinityThreadId { get; private set; }
        public ArchiveWitness.Core.Domain.ArchiveReference Archive => archive;
        public string Folder => folder;
        public bool EntireFolder => entireFolder;
        public long CandidateCount => candidateCount;
        public long CandidateBytes => candidateBytes;
        public long DirectoriesToRemove => directoriesToRemove;
        public bool TrackMaterializedPaths => true;
    }
    /// <summary>
    /// Copy plan holding a source and destination archive with the candidate count, byte total and
    /// number of date-size sidecars given at construction.
    /// </summary>
    private sealed class SyncCopyPlan(PersistenceDatabase database, SqliteConnection connection, ArchiveWitness.Core.Domain.ArchiveReference source, ArchiveWitness.Core.Domain.ArchiveReference destination, long candidateCount, long candidateBytes, long dateSizeSidecars) : ArchiveWitness.Core.Services.IArchiveSyncCopyPlan
    {
        public uint InterruptAffinityThreadId { get; private set; }
        public ArchiveWitness.Core.Domain.ArchiveReference Source => source;
        public ArchiveWitness.Core.Domain.ArchiveReference Destination => destination;
        public long CandidateCount => candidateCount;
        public long CandidateBytes => candidateBytes;
        public long DateSizeSidecars => dateSizeSidecars;
    }
    /// <summary>
    /// Import plan holding the target archive, manifest path, a temporary procedure identity, the
    /// imported hash limit, the synchronize flag and the previous manifest candidate count.
    /// </summary>
    private sealed class ManifestImportPlan(PersistenceDatabase database, SqliteConnection connection, ArchiveWitness.Core.Domain.ArchiveReference archive, string path, string identity, ArchiveWitness.Core.Domain.LimitationIdentity limitation, bool synchronize, long previousCandidates) : ArchiveWitness.Core.Services.IManifestImportPlan
    {
        public uint InterruptAffinityThreadId { get; private set; }
        public ArchiveWitness.Core.Domain.ArchiveReference TargetArchive => archive;
        public string ManifestPath => path;
        public string TemporaryProcedureIdentity => identity;
        public ArchiveWitness.Core.Domain.LimitationIdentity ImportedHashLimit => limitation;
        public bool Synchronize => synchronize;
        public long PreviousManifestCandidateCount => previousCandidates;
    }
}
