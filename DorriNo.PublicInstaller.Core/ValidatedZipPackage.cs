namespace DorriNo.PublicInstaller.Core;

/// <summary>The complete package session produced by source-level package validation.</summary>
public sealed record ValidatedZipPackage(
    string TopLevelPrefix,
    int EntryCount,
    long TotalUncompressedBytes,
    string ReleaseKeyId,
    string TrustedReleaseKeySha256,
    byte[] PackageManifestBytes,
    byte[] ReleaseManifestBytes);
