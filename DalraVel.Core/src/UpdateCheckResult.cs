/*
 * Holds an update check's status, latest and installed versions, error text, and a download
 * location with a preset default.
 */
namespace DalraVel.Core;

public sealed class UpdateCheckResult
{
    public UpdateCheckStatus Status { get; init; }
    public Version? LatestVersion { get; init; }
    public Version? InstalledVersion { get; init; }
    public string? Error { get; init; }
    public string DownloadUrl { get; init; } = "https://downloads.example/gallery/#download";
}
