using System.IO.Compression;
using System.Text.Encodings.Web;
using System.Text.Json;
using ArchiveWitness.Core.Archives;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;
namespace ArchiveWitness.Infrastructure.Persistence;
public sealed partial class SqlitePeerComparisonStore : IPeerComparisonStore, IArchiveSyncComparisonStore, IManifestComparisonStore
{
 /// <summary>
 /// Looks up the newest peer.link_saved audit event for this link whose timestamp equals
 /// link.UpdatedAtUtc exactly, keyed on the left archive, and overlays its saved sync settings onto
 /// the link. If no such event exists the link is returned unchanged. Missing syncMode, syncMaster
 /// or removalMode read as 0, and a missing syncArchiveStatus reads as true; a numeric value
 /// outside its enum throws InvalidDataException instead of being stored.
 /// </summary>
 static async Task<PeerArchiveLink> EnabledAsync(SqliteConnection connection, SqliteTransaction transaction, PeerArchiveLink link, CancellationToken cancellationToken){await using var c=connection.CreateCommand();c.Transaction=transaction;c.CommandText="SELECT payload_json FROM audit_events\r\nWHERE archive_id = $archive AND occurred_at_utc = $time AND event_type = 'peer.link_saved'\r\n  AND json_extract(payload_json, '$.linkId') = $link\r\nORDER BY id DESC LIMIT 1;";c.Parameters.AddWithValue("$archive",link.LeftArchiveId.ToString("D"));c.Parameters.AddWithValue("$time",Format(link.UpdatedAtUtc));c.Parameters.AddWithValue("$link",link.Id.ToString("D"));if(await c.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is not string payload)return link;using var d=JsonDocument.Parse(payload);var mode=(ArchiveSyncMode)(d.RootElement.TryGetProperty("syncMode",out var m) ? m.GetInt32() : 0);var master=(PeerComparisonSideKind)(d.RootElement.TryGetProperty("syncMaster",out var x) ? x.GetInt32() : 0);if(!Enum.IsDefined(mode)||!Enum.IsDefined(master))throw new InvalidDataException(LegacyOperationText.Template(OperationReason.PeerMappingData, false));var synchronized=!d.RootElement.TryGetProperty("syncArchiveStatus",out var s) || s.GetBoolean();var delete=(ArchiveDeleteMode)(d.RootElement.TryGetProperty("removalMode",out var dm) ? dm.GetInt32() : 0);if(!Enum.IsDefined(delete))throw new InvalidDataException(LegacyOperationText.Template(OperationReason.PeerRemovalMode, false));return link with{SyncMode=mode,SyncMaster=master,SyncArchiveStatus=synchronized,RemovalMode=delete};}
 /// <summary>
 /// Mappings are sorted by local path with ordinal comparison so the inserts run in a fixed order
 /// whatever order the caller passes. The audit lookup, the delete and every insert share one
 /// transaction, so the old mappings are restored unless all inserts commit. An empty list leaves
 /// the link with no mappings. Inserts take each mapping's own LinkId, while the delete uses
 /// link.Id.
 /// </summary>
 public async Task<PeerArchiveLink> ReplaceSubtreeMappingsAsync(PeerArchiveLink link, IReadOnlyList<PeerSubtreeMapping> mappings, CancellationToken cancellationToken){var ordered=mappings.OrderBy(static m=>m.LocalSubtreePath,StringComparer.Ordinal).ToArray();await using SqliteConnection connection=await Database.ConnectReadWriteAsync(repositoryPath,cancellationToken).ConfigureAwait(false);await using SqliteTransaction transaction=connection.BeginTransaction();var effective=await EnabledAsync(connection,transaction,link,cancellationToken).ConfigureAwait(false);await using(var command=connection.CreateCommand()){command.Transaction=transaction;command.CommandText="DELETE FROM archive_peer_subtree_mappings WHERE link_id=$link";command.Parameters.AddWithValue("$link",link.Id.ToString("D"));await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);foreach(var m in ordered){command.CommandText="INSERT INTO archive_peer_subtree_mappings(link_id,local_subtree_path,peer_subtree_path) VALUES($link,$local,$remote)";command.Parameters.Clear();command.Parameters.AddWithValue("$link",m.LinkId.ToString("D"));command.Parameters.AddWithValue("$local",m.LocalSubtreePath);command.Parameters.AddWithValue("$remote",m.PeerSubtreePath);await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);} await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);return effective;}}
}
