/*
 * Defines the package policy values and the size caps used when a wrapper overlay is read.
 */
namespace DorriNo.PublicInstaller.Core;

public enum InstallerPackagePolicy
{
    Production = 0,
    InternalTrial = 1,
}

public static class WrapperOverlayLimits
{
    public const long MaximumBaseExecutableBytes = 256L * 1024 * 1024;
    public const long MaximumArchiveBytes = 8L * 1024 * 1024 * 1024;
    public const int MaximumBindingBytes = 16 * 1024;
    public const int MaximumSignatureBytes = 4096;
    /// <summary>
    /// Adds the caps of every overlay section plus 256 bytes; the signed cap below also allows for
    /// the certificate table.
    /// </summary>
    public const long MaximumWrapperBytes = 256L + MaximumBaseExecutableBytes + MaximumArchiveBytes + MaximumBindingBytes + MaximumSignatureBytes;
    public const long MaximumSignedWrapperBytes = MaximumWrapperBytes + MaximumCertificateTableBytes;
    public const int MaximumCertificateTableBytes = 16 * 1024 * 1024;
    public const int MaximumMagicOccurrences = 1024;
}
