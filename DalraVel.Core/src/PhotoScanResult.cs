/*
 * Immutable records carry scan progress, folder and file enumeration outcomes with the folders
 * that were skipped, and the final photo list with its Reused and Parsed counts.
 */
using System.IO;

namespace DalraVel.Core;

public sealed record PhotoScanProgress(int Processed, int Total, string Stage);

internal sealed record FolderEnumerationResult(
    IReadOnlyList<string> Folders,
    IReadOnlyList<string> SkippedFolders);

internal sealed record FileEnumerationResult(
    IReadOnlyList<FileInfo> Files,
    IReadOnlyList<string> SkippedFolders);

public sealed record PhotoScanResult(
    IReadOnlyList<PhotoRecord> Photos,
    int Reused,
    int Parsed,
    IReadOnlyList<string> SkippedFolders);
