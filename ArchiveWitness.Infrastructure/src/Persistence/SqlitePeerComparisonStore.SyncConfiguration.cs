/*
 * Fills in a peer archive link's sync mode, sync master, archive-status flag and removal mode from
 * the JSON payload of a matching 'peer.link_saved' audit event in SQLite. The query runs on the
 * caller's connection and transaction.
 */
using System.IO.Compression;
using System.Text.Encodings.Web;
using System.Text.Json;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;
namespace ArchiveWitness.Infrastructure.Persistence;
public sealed partial class SqlitePeerComparisonStore : IPeerComparisonStore, IArchiveSyncComparisonStore, IManifestComparisonStore
{
 /// <summary>
 /// The event must match the left archive, the link id and the exact formatted UpdatedAtUtc. If
 /// several match, the one with the highest id wins, and if none match, the link is returned
 /// unchanged. Absent syncMode, syncMaster or removalMode read as 0, and an absent
 /// syncArchiveStatus reads as true. An integer that names no member of its enum throws
 /// InvalidDataException.
 /// </summary>
 static async Task<PeerArchiveLink> EnabledAsync(SqliteConnection connection, SqliteTransaction transaction, PeerArchiveLink link, CancellationToken cancellationToken){await using var c=connection.CreateCommand();c.Transaction=transaction;c.CommandText="SELECT payload_json FROM audit_events\r\nWHERE archive_id = $archive AND occurred_at_utc = $time AND event_type = 'peer.link_saved'\r\n  AND json_extract(payload_json, '$.linkId') = $link\r\nORDER BY id DESC LIMIT 1;";c.Parameters.AddWithValue("$archive",link.LeftArchiveId.ToString("D"));c.Parameters.AddWithValue("$time",Format(link.UpdatedAtUtc));c.Parameters.AddWithValue("$link",link.Id.ToString("D"));if(await c.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is not string payload)return link;using var d=JsonDocument.Parse(payload);var mode=(ArchiveSyncMode)(d.RootElement.TryGetProperty("syncMode",out var m) ? m.GetInt32() : 0);var master=(PeerComparisonSideKind)(d.RootElement.TryGetProperty("syncMaster",out var x) ? x.GetInt32() : 0);if(!Enum.IsDefined(mode)||!Enum.IsDefined(master))throw new InvalidDataException(LegacyOperationText.Template(OperationReason.Comparison_SqlitePeerComparisonStore_ReadSyncConfigurationAsync_TheSavedSyncConfiguration_Text, false));var synchronized=!d.RootElement.TryGetProperty("syncArchiveStatus",out var s) || s.GetBoolean();var delete=(ArchiveDeleteMode)(d.RootElement.TryGetProperty("removalMode",out var dm) ? dm.GetInt32() : 0);if(!Enum.IsDefined(delete))throw new InvalidDataException(LegacyOperationText.Template(OperationReason.Comparison_SqlitePeerComparisonStore_ReadSyncConfigurationAsync_TheSavedRemovalMode_Text, false));return link with{SyncMode=mode,SyncMaster=master,SyncArchiveStatus=synchronized,RemovalMode=delete};}
}
