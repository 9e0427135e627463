using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace DorriNo.PublicInstaller.Core.Tests;

/// <summary>The installer's own package validation, reached the way <c>Install</c> reaches it.</summary>
public class PublicInstallerTests
{
    private const string Manifest = "pkg/package-manifest.json";
    private const string ReleaseManifest = "pkg/release/release-manifest.json";
    private const string TrustPolicy = "pkg/release/trust-policy.json";
    private const string InstallScript = "pkg/installer/install.ps1";

    [Fact]
    public void AcceptsAPackageBuiltTheWayAReleaseIs()
    {
        Assert.Equal("pkg", Validate(""));
    }

    [Theory]
    [InlineData("key-revoked", typeof(CryptographicException))]
    [InlineData("key-expired", typeof(CryptographicException))]
    [InlineData("sequence-below-key-minimum", typeof(CryptographicException))]
    [InlineData("channel-not-allowed", typeof(CryptographicException))]
    [InlineData("development-signing", typeof(InvalidDataException))]
    [InlineData("other-version", typeof(InvalidDataException))]
    [InlineData("second-top-level-folder", typeof(InvalidDataException))]
    [InlineData("dot-dot-segment", typeof(InvalidDataException))]
    [InlineData("case-colliding-paths", typeof(InvalidDataException))]
    [InlineData("symlink-entry", typeof(InvalidDataException))]
    [InlineData("other-signing-key", typeof(WrapperFormatException))]
    public void RefusesAPackageThatBreaksARule(string change, Type exceptionType)
    {
        var exception = Assert.Throws(exceptionType, () => Validate(change));
        if (exception is WrapperFormatException formatException)
        {
            Assert.Equal("binding-signature", formatException.FailureCode);
        }
    }

    [Fact]
    public void RefusesToRunWithoutACompiledFingerprint()
    {
        // The test build is made without the TrustedReleaseKeySha256 property.
        Assert.Throws<CryptographicException>(() => global::PublicInstaller.ReadCompiledTrustFingerprint());
    }

    /// <summary>Builds a signed installer around a release package, with one change, and validates its archive.</summary>
    private static string Validate(string change)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var binding = TestWrapper.Binding([], key);
        var files = new Dictionary<string, string>
        {
            [Manifest] = $$"""{"schemaVersion":2,"product":"DorriNo Desk","runtimeIdentifier":"win-x64","signingPolicy":"production","sourceCommit":"{{binding.SourceCommit}}","version":"{{binding.Version}}","channel":"{{binding.Channel}}","releaseSequence":{{binding.ReleaseSequence}},"trustedReleaseKeySha256":"{{binding.TrustedReleaseKeySha256}}","releaseManifest":"release/release-manifest.json","trustPolicy":"release/trust-policy.json"}""",
            [ReleaseManifest] = """{"keyId":"release-2026"}""",
            [TrustPolicy] = $$"""{"schemaVersion":1,"product":"DorriNo.Desk","keys":[{"keyId":"release-2026","channels":["stable"],"revoked":false,"notBefore":"2020-01-01T00:00:00Z","notAfter":"2100-01-01T00:00:00Z","minimumReleaseSequence":{{binding.ReleaseSequence}},"subjectPublicKeyInfo":"{{Convert.ToBase64String(key.ExportSubjectPublicKeyInfo())}}"}]}""",
            [InstallScript] = "exit 0",
        };
        switch (change)
        {
            case "key-revoked": files[TrustPolicy] = files[TrustPolicy].Replace("\"revoked\":false", "\"revoked\":true"); break;
            case "key-expired": files[TrustPolicy] = files[TrustPolicy].Replace("2100-", "2021-"); break;
            case "sequence-below-key-minimum": files[TrustPolicy] = files[TrustPolicy].Replace("Sequence\":7", "Sequence\":8"); break;
            case "channel-not-allowed": files[TrustPolicy] = files[TrustPolicy].Replace("\"stable\"", "\"beta\""); break;
            case "development-signing": files[Manifest] = files[Manifest].Replace("production", "development"); break;
            case "other-version": files[Manifest] = files[Manifest].Replace("1.2.3", "1.2.4"); break;
            case "second-top-level-folder": files["other/readme.txt"] = "x"; break;
            case "dot-dot-segment": files["pkg/installer/../readme.txt"] = "x"; break;
            case "case-colliding-paths": files["pkg/Installer/install.ps1"] = "x"; break;
        }

        using var archiveStream = new MemoryStream();
        using (var zip = new ZipArchive(archiveStream, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (path, text) in files)
            {
                var entry = zip.CreateEntry(path);
                if (change == "symlink-entry" && path == InstallScript)
                {
                    // Unix mode 0120777 in the upper 16 bits: a symbolic link.
                    entry.ExternalAttributes = unchecked((int)0xA1FF0000);
                }

                using var content = entry.Open();
                content.Write(Encoding.UTF8.GetBytes(text));
            }
        }

        var archive = archiveStream.ToArray();
        binding = TestWrapper.Binding(archive, key) with { PackageManifestSha256 = Hex(files[Manifest]), ReleaseManifestSha256 = Hex(files[ReleaseManifest]) };
        using var installer = new MemoryStream(TestWrapper.Build(archive, change == "other-signing-key" ? otherKey : key, binding));
        var overlay = WrapperOverlayReader.ReadAndValidate(installer);
        using var archiveView = new ReadOnlySliceStream(installer, overlay.Footer.Archive.Offset, overlay.Footer.Archive.Length, leaveOpen: true);
        return global::PublicInstaller.ValidateArchiveAndBinding(archiveView, overlay);

        static string Hex(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }
}
