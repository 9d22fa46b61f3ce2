/*
 * Immutable description of one downloadable firmware asset with its size and an optional checksum;
 * ToString shows only the tag.
 */
namespace FanGuardianUpdater.Core;

/// <summary>A downloadable firmware build from GitHub Releases.</summary>
/// <param name="Sha256">Lowercase SHA-256 hex from the release's checksums.txt, or null if it wasn't available.</param>
public sealed record FirmwareRelease(
    string Tag,
    string Name,
    bool Prerelease,
    DateTimeOffset? Published,
    string AssetName,
    Uri DownloadUrl,
    long Size,
    string? Sha256)
{
    public override string ToString() => Tag;
}
