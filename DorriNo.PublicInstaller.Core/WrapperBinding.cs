namespace DorriNo.PublicInstaller.Core;

/// <summary>
/// Installer identity after full package and release-envelope verification.
/// </summary>
public sealed record WrapperBinding(
    string Product,
    string SourceCommit,
    string Version,
    string Channel,
    long ReleaseSequence,
    long ArchiveSize,
    string ArchiveSha256,
    string PackageManifestSha256,
    string ReleaseManifestSha256,
    string TrustedReleaseKeySha256);
