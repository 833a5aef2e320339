/*
 * Finds files in one archive's catalog that may correspond to a source file, in one of three ways:
 * by checksum matches from the store, by filename similarity across the whole catalog, or by
 * resolving a browsed path. Each way first keeps only files of the requested archive that are
 * present and not excluded. Each survivor becomes a FileFinderCandidate with a discovery method,
 * an optional evidence strength and checksum, a name score and an explanatory notice. Both
 * searches normalize the request, rank with path and file id as final tiebreakers, and cut the
 * list to the request's limit.
 */
using ArchiveWitness.Core.Domain;

using System.CodeDom.Compiler;
using System.Net.Http;
using System.Threading;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ArchiveWitness.Core.Services;

/// <summary>
/// EvidenceStrength and MatchingChecksum are set only for checksum hits; name and browse results
/// leave them null.
/// </summary>
public sealed record FileFinderCandidate(FileFinderCatalogFile File,FileFinderDiscoveryMethod Method,FileFinderEvidenceStrength?EvidenceStrength,FileDigestValue? MatchingChecksum,double SimilarityScore,bool IsExactSize,OperationNotice Notice);

public sealed class FileFinderService
{
    private readonly IFileFinderStore _store;
    /// <summary>
    /// The store supplies all catalog and checksum data; the service keeps no other state, so one
    /// instance can serve any archive.
    /// </summary>
    public FileFinderService(IFileFinderStore store)=>_store=store ?? throw new ArgumentNullException(nameof(store));

    public async Task<IReadOnlyList<FileFinderCandidate>> FindByChecksumAsync(FileFinderRequest request,CancellationToken cancellationToken)
    {
        FileFinderRequest normalized=(request ?? throw new ArgumentNullException(nameof(request))).Normalize();
        // With no checksums there is nothing to match, so the store is not queried.
        if(normalized.Checksums.Count==0) return Array.Empty<FileFinderCandidate>();
        IReadOnlyList<FileFinderChecksumMatch> matches=await _store.FindChecksumMatchesAsync(normalized.ArchiveId,normalized.Checksums,cancellationToken).ConfigureAwait(false);
        // One file can match several checksums or algorithms, so matches are grouped by file id
        // and each file yields a single candidate.
        List<FileFinderCandidate> candidates=matches.Where(match=>IsSelectable(match.File,normalized.ArchiveId)).GroupBy(match=>match.File.FileId).Select(group=>
        {
            // The lowest strength value counts as strongest; ties go to the newest evidence, then
            // to the algorithm order.
            FileFinderChecksumMatch best=group.OrderBy(match=>match.Strength).ThenByDescending(match=>match.EvidenceAtUtc).ThenBy(match=>match.Checksum.Algorithm).First();
            bool exactSize=normalized.SourceSize is long size&&best.File.Size==size;
            double name=CalculateNameScore(normalized.SourceRelativePath,best.File.RelativePath,normalized.SourceSize,best.File.Size);
            return new FileFinderCandidate(best.File,FileFinderDiscoveryMethod.Checksum,best.Strength,best.Checksum,name,exactSize,BuildChecksumExplanation(best.Strength,exactSize));
        }).OrderBy(candidate=>candidate.EvidenceStrength).ThenByDescending(candidate=>candidate.IsExactSize).ThenByDescending(candidate=>candidate.SimilarityScore).ThenBy(candidate=>candidate.File.RelativePath,StringComparer.OrdinalIgnoreCase).ThenBy(candidate=>candidate.File.FileId).ToList();
        return candidates.Take(normalized.Limit).ToArray();
    }

    public async Task<IReadOnlyList<FileFinderCandidate>> FindSimilarNamesAsync(FileFinderRequest request,CancellationToken cancellationToken)
    {
        FileFinderRequest normalized=(request ?? throw new ArgumentNullException(nameof(request))).Normalize();
        IReadOnlyList<FileFinderCatalogFile> catalog=await _store.GetFileFinderCatalogAsync(normalized.ArchiveId,cancellationToken).ConfigureAwait(false);
        // Scores every selectable file in the catalog, which makes this search linear in catalog
        // size.
        List<FileFinderCandidate> candidates=catalog.Where(file=>IsSelectable(file,normalized.ArchiveId)).Select(file=>
        {
            bool exactSize=normalized.SourceSize is long size&&file.Size==size;
            double score=CalculateNameScore(normalized.SourceRelativePath,file.RelativePath,normalized.SourceSize,file.Size);
            return new FileFinderCandidate(file,FileFinderDiscoveryMethod.SimilarName,null,null,score,exactSize,BuildNameExplanation(normalized.SourceRelativePath,file.RelativePath,exactSize));
        }).Where(candidate=>candidate.SimilarityScore>0).OrderByDescending(candidate=>candidate.SimilarityScore).ThenBy(candidate=>candidate.File.RelativePath,StringComparer.OrdinalIgnoreCase).ThenBy(candidate=>candidate.File.FileId).ToList();
        return candidates.Take(normalized.Limit).ToArray();
    }

    public async Task<FileFinderCandidate?> ResolveBrowsedPathAsync(Guid archiveId,string relativePath,CancellationToken cancellationToken)
    {
        // An empty archive id is rejected before the store is asked.
        if(archiveId==Guid.Empty) throw new ArgumentException(LegacyOperationText.Template(OperationReason.Comparison_FileFinderService_ResolveBrowsedPathAsync_ATargetArchiveIs_Text,false),nameof(archiveId));
        // The path is normalized so that it matches the form the store keys files by.
        string normalizedPath=OrderedPathMappingPolicy.NormalizeRelativePath(relativePath);
        FileFinderCatalogFile? file=await _store.GetFileFinderCatalogFileAsync(archiveId,normalizedPath,cancellationToken).ConfigureAwait(false);
        // A browsed file gets score 0 and exactSize false because there is no source file to
        // compare it with; a missing or unselectable file yields null.
        return file is not null&&IsSelectable(file,archiveId)?new FileFinderCandidate(file,FileFinderDiscoveryMethod.Browse,null,null,0,false,OperationReason.Comparison_FileFinderService_ResolveBrowsedPathAsync_FileSelectedFromThe_Text):null;
    }

    /// <summary>
    /// Only files of the requested archive that are present and not excluded by scope
    /// rules can be offered. The AcceptedMissing test never changes the result once Present
    /// is required.
    /// </summary>
    private static bool IsSelectable(FileFinderCatalogFile file,Guid archiveId)=>file.ArchiveId==archiveId&&file.PresenceState==PresenceState.Present&&file.PresenceState!=PresenceState.AcceptedMissing&&file.ScopeTreatment!=FileScopeTreatment.Excluded;
    /// <summary>
    /// Adds up: 1000 for the same name, else 500 for the same stem, else up to 400 by stem
    /// similarity; 120 for a shared extension; 50 per shared folder (at most 3); 100 for equal
    /// size. Example: "docs/a/report.pdf" against "docs/b/report1.pdf", both 500 bytes. The
    /// distance is 1 over 7 characters, so 400*(6/7)=342.857. Adding 120, 50 and 100 gives 612.857.
    /// The maximum is 1370.
    /// </summary>
    private static double CalculateNameScore(string sourcePath,string candidatePath,long? sourceSize,long candidateSize)
    {
        string sourceName=GetFileName(sourcePath),candidateName=GetFileName(candidatePath),sourceStem=GetStem(sourceName),candidateStem=GetStem(candidateName);
        string sourceExtension=GetExtension(sourceName),candidateExtension=GetExtension(candidateName);
        double score=0;
        if(sourceName.Equals(candidateName,StringComparison.OrdinalIgnoreCase)) score+=1000;
        else if(sourceStem.Equals(candidateStem,StringComparison.OrdinalIgnoreCase)) score+=500;
        else score+=Math.Round(400*NormalizedSimilarity(sourceStem,candidateStem),3);
        // A source without an extension earns no extension points, even against a candidate that
        // also has none.
        if(sourceExtension.Length>0&&sourceExtension.Equals(candidateExtension,StringComparison.OrdinalIgnoreCase)) score+=120;
        HashSet<string> sourceDirectories=GetDirectorySegments(sourcePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Counts candidate folders found anywhere among the source's folders, so position in the
        // path does not matter.
        int directoryMatches=GetDirectorySegments(candidatePath).Count(sourceDirectories.Contains);
        score+=Math.Min(directoryMatches,3)*50;
        if(sourceSize is long size&&size==candidateSize) score+=100;
        return score;
    }
    private static OperationNotice BuildChecksumExplanation(FileFinderEvidenceStrength strength,bool exactSize)
    {
        // Any strength not listed falls back to the generic saved-checksum text.
        OperationReason strengthText=strength switch
        {
            FileFinderEvidenceStrength.CurrentCalculated=>OperationReason.Comparison_FileFinderService_BuildChecksumExplanation_CurrentCalculatedChecksumMatch_Text,
            FileFinderEvidenceStrength.ActiveAcceptedReference=>OperationReason.Comparison_FileFinderService_BuildChecksumExplanation_SavedChecksumMatchThe_Text,
            FileFinderEvidenceStrength.HistoricalOrStale=>OperationReason.Comparison_FileFinderService_BuildChecksumExplanation_EarlierOrOutdatedChecksum_Text,
            _=>OperationReason.Comparison_FileFinderService_BuildChecksumExplanation_SavedChecksumMatch_Text
        };
        // With an exact size, the strength text is nested into the size-also-matches notice;
        // otherwise it stands alone, ending in a period.
        return exactSize?new OperationNotice(OperationReason.Comparison_FileFinderService_BuildChecksumExplanation_SizeAlsoMatches_Text,(OperationNotice)strengthText):OperationNotice.Sequence(strengthText,".");
    }
    private static OperationNotice BuildNameExplanation(string sourcePath,string candidatePath,bool exactSize)
    {
        List<OperationReason> parts=new();
        string sourceName=GetFileName(sourcePath),candidateName=GetFileName(candidatePath);
        if(sourceName.Equals(candidateName,StringComparison.OrdinalIgnoreCase)) parts.Add(OperationReason.Comparison_FileFinderService_BuildNameExplanation_SameFilename_Text);
        else if(GetStem(sourceName).Equals(GetStem(candidateName),StringComparison.OrdinalIgnoreCase)) parts.Add(OperationReason.Comparison_FileFinderService_BuildNameExplanation_SameFilenameStem_Text);
        else parts.Add(OperationReason.Comparison_FileFinderService_BuildNameExplanation_SimilarFilename_Text);
        if(GetExtension(sourceName).Length>0&&GetExtension(sourceName).Equals(GetExtension(candidateName),StringComparison.OrdinalIgnoreCase)) parts.Add(OperationReason.Comparison_FileFinderService_BuildNameExplanation_SameExtension_Text);
        if(exactSize) parts.Add(OperationReason.Comparison_FileFinderService_BuildNameExplanation_SameSize_Text);
        // Only one of same name, same stem or similar name is reported, matching the tier that
        // CalculateNameScore used.
        return new OperationNotice(OperationReason.Comparison_FileFinderService_BuildNameExplanation_RankedByNameRanking_Text,OperationNotice.Join(", ",parts));
    }
    private static double NormalizedSimilarity(string left,string right)
    {
        // Two empty stems count as identical.
        if(left.Length==0&&right.Length==0) return 1;
        int maxLength=Math.Max(left.Length,right.Length);
        // The edit distance never exceeds the longer length, so the result lies between 0 and 1.
        return maxLength==0?0:1-((double)LevenshteinDistance(left,right)/maxLength);
    }
    private static int LevenshteinDistance(string left,string right)
    {
        // Upper-casing both strings makes the distance case-insensitive, consistent with the
        // ordinal-ignore-case checks elsewhere.
        string a=left.ToUpperInvariant(),b=right.ToUpperInvariant();
        // Keeps only two rows of the edit table; the first row is 0..b.Length, the cost of
        // inserting b's prefix.
        int[] previous=Enumerable.Range(0,b.Length+1).ToArray(),current=new int[b.Length+1];
        for(int i=1;i<=a.Length;i++)
        {
            current[0]=i;
            for(int j=1;j<=b.Length;j++) current[j]=Math.Min(Math.Min(current[j-1]+1,previous[j]+1),previous[j-1]+(a[i-1]==b[j-1]?0:1));
            (previous,current)=(current,previous);
        }
        // After the last swap, previous holds the final row. When a is empty, the loop never runs
        // and the result is b.Length.
        return previous[b.Length];
    }
    /// <summary>
    /// A path with no '/' is its own file name; a trailing '/' gives an empty name.
    /// </summary>
    private static string GetFileName(string path)=>path.Split('/').Last();
    private static string GetStem(string name)
    {
        int index=name.LastIndexOf('.');
        // Requiring index>0 keeps names like ".gitignore" whole as the stem. For "archive.tar.gz",
        // the stem is "archive.tar".
        return index>0?name[..index]:name;
    }
    private static string GetExtension(string name)
    {
        int index=name.LastIndexOf('.');
        // The extension includes the dot, for example ".gz", and is empty for dot-leading or
        // dotless names.
        return index>0?name[index..]:string.Empty;
    }
    /// <summary>
    /// Drops the final segment (the file name) and the empty segments left by leading or doubled
    /// slashes.
    /// </summary>
    private static IEnumerable<string> GetDirectorySegments(string path)=>path.Split('/').SkipLast(1).Where(segment=>segment.Length>0);
}
