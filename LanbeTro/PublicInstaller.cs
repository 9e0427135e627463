/*
 * Installs the package appended to this executable. It reads and validates the overlay on its own
 * file, then checks that the compiled release-key fingerprint, the package manifest, the release
 * manifest and the key policy all agree with the signed binding. It also verifies the binding's
 * ECDSA P-256 signature. Only then does it extract the archive, re-validating every entry, into a
 * fresh directory under the common application-data folder whose ACL admits just Administrators
 * and SYSTEM. Finally it runs the package's install.ps1 with the System32 Windows PowerShell. Run
 * serializes installers through a global mutex, and Install deletes the staging directory in its
 * finally block whether installation succeeds or fails.
 */
using DorriNo.PublicInstaller.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;

internal static class PublicInstaller
{
    private const InstallerPackagePolicy PackagePolicy = InstallerPackagePolicy.Production;
    /// <summary>
    /// Archive limits enforced by ValidateEntries and ReadEntry: at most 20000 entries, 8 GiB
    /// expanded in total, 2 GiB per file entry and 4 MiB for each metadata file read into memory.
    /// Entries above 1 MiB may expand to at most 500 times their compressed size.
    /// </summary>
    private const int MaximumEntries = 20000;
    private const long MaximumExpandedBytes = 8L * 1024L * 1024L * 1024L;
    private const long MaximumEntryBytes = 2L * 1024L * 1024L * 1024L;
    private const long MaximumMetadataBytes = 4L * 1024L * 1024L;
    private const int MaximumCompressionRatio = 500;

    /// <summary>
    /// Shows the setup window with its texts and the assembly version, or a dash when the assembly
    /// has none, and hands it a callback that performs the installation and returns Install's
    /// completion text.
    /// </summary>
    public static int Run()
    {
        return Jalrivik.Installation.SetupWindow.Run(
            new Jalrivik.Installation.SetupPresentation(
                "Jalrivik Doc",
                "pack://application:,,,/LanbeTro;component/jalrivik.ico",
                "Doc과 문서 서비스를 설치합니다. 실행 중인 Doc을 먼저 닫아 주세요. 기존 문서·색인과 이전 버전 복구 자료를 보존합니다. 서비스 전환 중에는 취소할 수 없습니다.",
                "설치를 취소했습니다. 기존 앱과 자료는 변경하지 않았습니다."),
            typeof(PublicInstaller).Assembly.GetName().Version?.ToString() ?? "—",
            (progress, cancellation) =>
            {
                // A mutex in the Global namespace is shared across sessions. WaitOne(0) does not
                // wait, so a second installer started while one runs fails at once with an
                // IOException instead of queuing.
                using var installerMutex = new Mutex(false, "Global\\JalrivikDocPublicInstaller");
                if (!installerMutex.WaitOne(0))
                    throw new IOException("다른 Doc 설치가 진행 중입니다.");
                // The try begins only after the mutex is owned, so the ReleaseMutex in the finally
                // is never reached by a caller that failed to acquire it.
                try
                {
                    return Install(progress, cancellation);
                }
                finally
                {
                    installerMutex.ReleaseMutex();
                }
            });
    }

    /// <summary>
    /// Runs the pipeline in order: verify the executable's overlay and binding, extract into a new
    /// staging root, check the script's ACL, then launch PowerShell and wait. Every failure
    /// surfaces as an exception, and the staging root, once created, is deleted in the finally in
    /// all cases.
    /// </summary>
    private static string Install(Action<Jalrivik.Installation.SetupProgress> progress, CancellationToken cancellation)
    {
        // Stays null until the staging root exists, so the finally skips cleanup when verification
        // fails.
        string? stagingRoot = null;
        try
        {
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException("Jalrivik Doc public installation is supported only on Windows.");
            // The overlay is read from this process's own executable file, so its path must be
            // known.
            string executable = Environment.ProcessPath ?? throw new InvalidOperationException("The installer executable path is unavailable.");
            cancellation.ThrowIfCancellationRequested();
            progress(new Jalrivik.Installation.SetupProgress("설치 패키지 무결성과 신뢰 정보 확인", 0, 0, true));
            using FileStream installerStream = File.Open(executable, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The file stays open with FileShare.Read for the whole installation, so no writer can
            // open it while the validated bytes are later sliced again for extraction.
            ValidatedWrapperOverlay overlay = WrapperOverlayReader.ReadAndValidate(installerStream, cancellation);

            // The binding's key fingerprint must equal the one compiled into this assembly's
            // metadata. This ties the signature check in VerifyBindingSignature to a key fixed at
            // build time rather than to whatever the overlay names.
            RequireEqual(ReadCompiledTrustFingerprint(), overlay.Binding.TrustedReleaseKeySha256, "independently compiled release-key fingerprint");
            // A view limited to the archive range named by the footer. leaveOpen keeps
            // installerStream usable for the second view below.
            using var archiveView = new ReadOnlySliceStream(installerStream, overlay.Footer.Archive.Offset, overlay.Footer.Archive.Length, leaveOpen: true);
            // Returns the single top-level directory name, for example "pkg" for entries under
            // "pkg/".
            string packageDirectoryName = ValidateArchiveAndBinding(archiveView, overlay);
            cancellation.ThrowIfCancellationRequested();

            // Staging is created only after the archive and binding pass, so a rejected package
            // writes nothing to disk.
            stagingRoot = CreateSecureTemporaryRoot();
            progress(new Jalrivik.Installation.SetupProgress("검증된 설치 파일 준비", 0, 0, true));
            // A fresh view over the same range gives the extraction pass its own stream from the
            // start of the archive. ExtractValidatedArchive runs ValidateEntries again on it.
            using (var extractionView = new ReadOnlySliceStream(installerStream, overlay.Footer.Archive.Offset, overlay.Footer.Archive.Length, leaveOpen: true))
                ExtractValidatedArchive(extractionView, stagingRoot, progress, cancellation);

            string packageRoot = Path.Combine(stagingRoot, packageDirectoryName);
            string installScript = Path.Combine(packageRoot, "installer", "install.ps1");
            if (!File.Exists(installScript))
                throw new InvalidDataException("The verified package does not contain installer/install.ps1.");
            // The script is checked again before it is executed: it fails if it is a reparse point
            // or its ACL no longer matches the Administrators-and-SYSTEM rule.
            VerifySecureFile(installScript);
            // The path is built from Environment.SystemDirectory rather than from a PATH lookup.
            string powershell = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
            if (!Path.IsPathFullyQualified(powershell) || !File.Exists(powershell))
                throw new FileNotFoundException("The trusted Windows PowerShell executable is unavailable.", powershell);

            cancellation.ThrowIfCancellationRequested();
            // From here on, the last SetupProgress argument is false, and after the next check the
            // token is not consulted again. Once PowerShell starts, the installer waits for it to
            // finish.
            progress(new Jalrivik.Installation.SetupProgress("기존 자료 보호 · 서비스 전환 및 상태 확인 중. 완료될 때까지 기다려 주세요.", 0, 0, false));
            cancellation.ThrowIfCancellationRequested();
            var start = new ProcessStartInfo
            {
                FileName = powershell,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // ConfigureModuleSearch receives the start info and returns a module directory path.
            // The process is not started unless that directory exists.
            if (!Directory.Exists(WindowsPowerShellChildProcess.ConfigureModuleSearch(start)))
                throw new DirectoryNotFoundException("The trusted Windows PowerShell module directory is unavailable.");
            // ArgumentList passes each value as its own argument, so paths with spaces need no
            // manual quoting. -NoProfile keeps profile scripts out of the run, and
            // -ExecutionPolicy Bypass lets install.ps1 run regardless of the machine's execution
            // policy.
            start.ArgumentList.Add("-NoLogo");
            start.ArgumentList.Add("-NoProfile");
            start.ArgumentList.Add("-NonInteractive");
            start.ArgumentList.Add("-ExecutionPolicy");
            start.ArgumentList.Add("Bypass");
            start.ArgumentList.Add("-File");
            start.ArgumentList.Add(installScript);
            // The script receives the package root and the same fingerprint the signature check
            // accepted, plus switches that install.ps1 interprets.
            start.ArgumentList.Add("-PackageRoot");
            start.ArgumentList.Add(packageRoot);
            start.ArgumentList.Add("-UpgradeDiagnosticProfile");
            start.ArgumentList.Add("-UseExistingInstallation");
            start.ArgumentList.Add("-PreserveVersionSlots");
            start.ArgumentList.Add("-UpgradeUpdaterBootstrap");
            start.ArgumentList.Add("-RequireProductionSignature");
            start.ArgumentList.Add("-TrustedReleaseKeySha256");
            start.ArgumentList.Add(overlay.Binding.TrustedReleaseKeySha256);

            using Process process = Process.Start(start) ?? throw new InvalidOperationException("PowerShell installer process could not be started.");
            // There is no timeout, so the installer blocks until the script ends. Any nonzero exit
            // code becomes an exception that carries the code in its message.
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"Jalrivik Doc installation failed safely (exit code {process.ExitCode}).");
            progress(new Jalrivik.Installation.SetupProgress("설치 및 서비스 확인 완료", 1, 1, false));
            return "Jalrivik Doc 설치가 완료되었습니다. 기존 자료와 복구 파일은 보존했습니다. 시작 메뉴에서 Doc을 실행해 주세요.";
        }
        finally
        {
            if (stagingRoot is not null) DeleteTemporaryRoot(stagingRoot);
        }
    }

    /// <summary>
    /// Validates the archive's structure and metadata against the overlay binding without
    /// extracting anything. The manifest must be a schema-2 production win-x64 package whose
    /// product, commit, version, channel, release sequence and key fingerprint equal the binding's.
    /// The manifest and release-manifest digests must match too. Returns the top-level directory
    /// name.
    /// </summary>
    internal static string ValidateArchiveAndBinding(Stream archiveStream, ValidatedWrapperOverlay overlay)
    {
        using var archive = new ZipArchive(archiveStream, ZipArchiveMode.Read, leaveOpen: true);
        var entries = ValidateEntries(archive);
        // Appending '/' makes lookups such as rootPrefix + "package-manifest.json" name exact
        // paths inside that one directory.
        string rootPrefix = RequireSingleTopLevelDirectory(entries.Keys) + "/";
        byte[] manifestBytes = ReadEntry(entries, rootPrefix + "package-manifest.json", MaximumMetadataBytes);

        using JsonDocument manifestDocument = JsonDocument.Parse(manifestBytes, StrictJsonOptions());
        JsonElement root = manifestDocument.RootElement;
        // GetProperty throws KeyNotFoundException for a missing field, so an absent key also
        // aborts installation, only with a different exception type.
        if (ReadInt32(root, "schemaVersion") != 2 ||
            !string.Equals(ReadString(root, "product"), "DorriNo Desk", StringComparison.Ordinal) ||
            !string.Equals(ReadString(root, "runtimeIdentifier"), "win-x64", StringComparison.Ordinal) ||
            !string.Equals(ReadString(root, "signingPolicy"), "production", StringComparison.Ordinal))
            throw new InvalidDataException("The embedded package is not a production DorriNo Desk win-x64 package.");

        WrapperBinding binding = overlay.Binding;
        RequireEqual(ReadString(root, "product"), binding.Product, "product");
        // sourceCommit and the fingerprint are lowercased before the ordinal comparison. The
        // manifest may therefore use either hex case, while the binding's values must already be
        // lowercase.
        RequireEqual(ReadString(root, "sourceCommit").ToLowerInvariant(), binding.SourceCommit, "sourceCommit");
        RequireEqual(ReadString(root, "version"), binding.Version, "version");
        RequireEqual(ReadString(root, "channel"), binding.Channel, "channel");
        // GetInt64 throws for a fractional or out-of-range number, so the sequence is compared as
        // a whole 64-bit value.
        if (root.GetProperty("releaseSequence").GetInt64() != binding.ReleaseSequence)
            throw new InvalidDataException("The embedded release sequence does not match its wrapper binding.");
        RequireEqual(ReadString(root, "trustedReleaseKeySha256").ToLowerInvariant(), binding.TrustedReleaseKeySha256, "trusted release-key fingerprint");

        // The digest covers the exact bytes parsed above, so even reformatting the manifest
        // without changing any value breaks the match.
        RequireEqual(HashBytes(manifestBytes), binding.PackageManifestSha256, "package manifest digest");
        // Paths read from the manifest go through the same segment rules as archive entries and
        // cannot name a directory, so they stay inside the package folder.
        string releaseManifestPath = rootPrefix + NormalizePackageRelativePath(ReadString(root, "releaseManifest"));
        string trustPolicyPath = rootPrefix + NormalizePackageRelativePath(ReadString(root, "trustPolicy"));
        byte[] releaseBytes = ReadEntry(entries, releaseManifestPath, MaximumMetadataBytes);
        byte[] trustBytes = ReadEntry(entries, trustPolicyPath, MaximumMetadataBytes);
        RequireEqual(HashBytes(releaseBytes), binding.ReleaseManifestSha256, "release manifest digest");
        // The trust-policy bytes are not hashed against the binding. They are pinned indirectly,
        // because the key taken from them must hash to the binding's fingerprint, which Install
        // has already matched against the compiled fingerprint.
        VerifyBindingSignature(releaseBytes, trustBytes, overlay);

        // rootPrefix ends in exactly one '/', so TrimEnd yields the bare directory name.
        return rootPrefix.TrimEnd('/');
    }

    /// <summary>
    /// Looks up the release manifest's keyId in the key policy, applies that key's rules, then
    /// verifies the detached signature over the canonical binding bytes. Example: an unrevoked key
    /// whose notBefore and notAfter bracket the current UTC time, with minimumReleaseSequence 10
    /// and channels ["stable"], accepts sequence 12 on stable but rejects sequence 9 or channel
    /// beta.
    /// </summary>
    private static void VerifyBindingSignature(byte[] releaseBytes, byte[] trustBytes, ValidatedWrapperOverlay overlay)
    {
        string keyId;
        using (JsonDocument releaseDocument = JsonDocument.Parse(releaseBytes, StrictJsonOptions()))
            keyId = ReadString(releaseDocument.RootElement, "keyId");

        using JsonDocument trustDocument = JsonDocument.Parse(trustBytes, StrictJsonOptions());
        JsonElement trust = trustDocument.RootElement;
        if (ReadInt32(trust, "schemaVersion") != 1 || !string.Equals(ReadString(trust, "product"), "DorriNo.Desk", StringComparison.Ordinal))
            throw new InvalidDataException("The embedded trusted release-key policy is incompatible.");
        // Exactly one policy entry must carry the keyId. Zero matches and duplicate entries both
        // fail, so the chosen key is never ambiguous.
        JsonElement[] matches = trust.GetProperty("keys").EnumerateArray()
            .Where(key => string.Equals(ReadString(key, "keyId"), keyId, StringComparison.Ordinal)).ToArray();
        if (matches.Length != 1)
            throw new InvalidDataException("The embedded release signing key is not uniquely trusted.");
        JsonElement key = matches[0];
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Channel names are compared ordinally, so their case must agree exactly.
        string[] channels = key.GetProperty("channels").EnumerateArray().Select(item => item.GetString()!).ToArray();
        if (key.GetProperty("revoked").GetBoolean() ||
            now < key.GetProperty("notBefore").GetDateTimeOffset() ||
            now > key.GetProperty("notAfter").GetDateTimeOffset() ||
            overlay.Binding.ReleaseSequence < key.GetProperty("minimumReleaseSequence").GetInt64() ||
            !channels.Contains(overlay.Binding.Channel, StringComparer.Ordinal))
            throw new CryptographicException("The embedded release signing key policy rejected the wrapper binding.");

        // The decoded DER bytes are hashed as-is, the same form whose SHA-256 the binding carries.
        byte[] spki = Convert.FromBase64String(ReadString(key, "subjectPublicKeyInfo"));
        RequireEqual(HashBytes(spki), overlay.Binding.TrustedReleaseKeySha256, "trusted release-key fingerprint");
        using ECDsa publicKey = ECDsa.Create();
        // Requiring consumed to equal the buffer length rejects bytes after the SPKI structure, so
        // the hashed bytes are exactly the imported key. KeySize 256 limits the key to a 256-bit
        // curve.
        publicKey.ImportSubjectPublicKeyInfo(spki, out int consumed);
        if (consumed != spki.Length || publicKey.KeySize != 256)
            throw new CryptographicException("The trusted binding key is not canonical ECDSA P-256 SPKI.");
        WrapperBindingSignatureVerifier.VerifyEcdsaP256(overlay.CanonicalBindingBytes, overlay.DetachedSignature, publicKey);
    }

    /// <summary>
    /// Builds a path-to-entry map and enforces the archive limits. Paths must be unique ignoring
    /// case, so two entries cannot land on one Windows file. It also checks per-file size, a
    /// running total, a compression-ratio bound, and rejects symlink or reparse-point entries.
    /// Called before and during extraction, on separate archive instances.
    /// </summary>
    private static Dictionary<string, ZipArchiveEntry> ValidateEntries(ZipArchive archive)
    {
        if (archive.Entries.Count is < 1 or > MaximumEntries)
            throw new InvalidDataException("The embedded archive entry count is outside the permitted range.");
        var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        long expanded = 0;
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            string path = NormalizeArchivePath(entry.FullName);
            if (!entries.TryAdd(path, entry)) throw new InvalidDataException("The embedded archive contains a duplicate or case-colliding path.");
            if (!path.EndsWith('/'))
            {
                if (entry.Length is < 0 or > MaximumEntryBytes || entry.CompressedLength < 0)
                    throw new InvalidDataException("An embedded archive entry is outside its size bound.");
                // checked makes an overflowing total throw OverflowException instead of wrapping
                // below the limit.
                expanded = checked(expanded + entry.Length);
                // The ratio check applies only above 1 MiB and uses integer division. Example:
                // 2,097,152 bytes from 1,000 compressed gives 2097 > 500 and is rejected. A
                // 1,048,576-byte entry is never ratio-checked, and a zero compressed length above
                // 1 MiB is rejected outright.
                if (expanded > MaximumExpandedBytes || (entry.Length > 1048576L && (entry.CompressedLength == 0 || entry.Length / Math.Max(1, entry.CompressedLength) > MaximumCompressionRatio)))
                    throw new InvalidDataException("The embedded archive exceeds its expansion or compression-ratio bound.");
            }
            // The high 16 bits of ExternalAttributes hold Unix mode bits, where file type 0xA000
            // is a symbolic link. Bit 0x400 in the low word is the Windows reparse-point
            // attribute.
            int mode = (entry.ExternalAttributes >> 16) & 0xF000;
            if (mode == 0xA000 || (entry.ExternalAttributes & 0x400) != 0)
                throw new InvalidDataException("The embedded archive contains a symlink or reparse-point entry.");
        }
        return entries;
    }

    /// <summary>
    /// Writes every validated entry under destinationRoot in ordinal path order, giving each
    /// directory and file the Administrators-and-SYSTEM ACL. Files are created with CreateNew, so
    /// an existing target fails rather than being overwritten. Each file is flushed to disk and
    /// checked against its declared length.
    /// </summary>
    private static void ExtractValidatedArchive(Stream archiveStream, string destinationRoot, Action<Jalrivik.Installation.SetupProgress> progress, CancellationToken cancellation)
    {
        using var archive = new ZipArchive(archiveStream, ZipArchiveMode.Read, leaveOpen: false);
        var entries = ValidateEntries(archive);
        // The trailing separator makes the prefix test exact, so a root such as C:\data\stage\
        // does not match a sibling path like C:\data\stage2\file.
        string fullDestination = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destinationRoot)) + Path.DirectorySeparatorChar;
        long total = entries.Values.Sum(entry => entry.Length);
        long completed = 0;
        long lastReported = 0;
        foreach (KeyValuePair<string, ZipArchiveEntry> pair in entries.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            cancellation.ThrowIfCancellationRequested();
            // Archive paths contain only '/', as NormalizeArchivePath enforces, so replacing it
            // yields a native relative path. A directory key also loses its trailing slash here.
            string relative = pair.Key.TrimEnd('/').Replace('/', Path.DirectorySeparatorChar);
            if (relative.Length == 0) continue;
            string target = Path.GetFullPath(Path.Combine(destinationRoot, relative));
            // A second check on top of the segment rules: the fully resolved path must stay under
            // the staging root.
            if (!target.StartsWith(fullDestination, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("An embedded archive entry escapes the temporary root.");
            if (pair.Key.EndsWith('/'))
            {
                CreateSecureDirectory(target);
                continue;
            }
            // Parents are created as needed, so a file entry does not depend on a directory entry
            // appearing before it.
            CreateSecureDirectory(Path.GetDirectoryName(target)!);
            using Stream source = pair.Value.Open();
            FileInfo fileInfo = new(target);
            using FileStream destination = fileInfo.Create(FileMode.CreateNew, FileSystemRights.Write, FileShare.None, 131072, FileOptions.SequentialScan, CreateSecureFileSecurity());
            // The copy callback reports bytes copied within this entry, so it is offset by the
            // bytes finished before it.
            long priorCompleted = completed;
            InstallerStreamCopy.Copy(source, destination, entryCompleted =>
            {
                completed = priorCompleted + entryCompleted;
                // Reports at most once per 8 MiB and always on completion. Example: with a 20 MiB
                // total, reports come after about 8, 16 and 20 MiB. lastReported is shared across
                // entries, so the interval spans file boundaries.
                if (completed == total || completed - lastReported >= 8L * 1024L * 1024L) { progress(new Jalrivik.Installation.SetupProgress("검증된 설치 파일 준비 · 바이트", completed, total, true)); lastReported = completed; }
            }, cancellation);
            // Forces the bytes to disk before the length check, ahead of PowerShell reading them.
            destination.Flush(flushToDisk: true);
            if (destination.Length != pair.Value.Length)
                throw new InvalidDataException("An embedded archive entry did not extract to its declared length.");
        }
    }

    /// <summary>
    /// Reads a metadata entry fully into memory. Absent paths, empty entries and entries above
    /// maximumBytes all fail with the same message, and lookup uses the map's case-insensitive
    /// comparer. The checked int cast cannot overflow for the 4 MiB bound passed here.
    /// </summary>
    private static byte[] ReadEntry(Dictionary<string, ZipArchiveEntry> entries, string path, long maximumBytes)
    {
        if (!entries.TryGetValue(path, out ZipArchiveEntry? entry) || entry.Length is < 1 || entry.Length > maximumBytes)
            throw new InvalidDataException("Required bounded archive entry is missing: " + path);
        using Stream stream = entry.Open();
        using var output = new MemoryStream(checked((int)entry.Length));
        stream.CopyTo(output);
        // Compares the bytes actually produced with the declared size, so an entry that
        // decompresses to less than its header claims is rejected.
        if (output.Length != entry.Length) throw new InvalidDataException("Archive entry is truncated: " + path);
        return output.ToArray();
    }

    /// <summary>
    /// Accepts a path only if it is already canonical and returns it unchanged. It must be NFC, at
    /// most 1024 characters and free of control characters, with no leading slash or backslash and
    /// no colon or backslash anywhere. No segment may be empty, '.' or '..', or end in a space or
    /// dot, since Windows drops those trailing characters.
    /// </summary>
    private static string NormalizeArchivePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length > 1024 || !path.IsNormalized(NormalizationForm.FormC) || path.Any(char.IsControl) || path.StartsWith('/') || path.StartsWith('\\') || path.Contains(':') || path.Contains('\\'))
            throw new InvalidDataException("The embedded archive contains an unsafe path.");
        string[] parts = path.Split('/');
        // A trailing '/' marks a directory and leaves one empty last part that is excluded.
        // Example: "pkg/dir/" splits into [pkg, dir, ""] and only pkg and dir are checked, while
        // "pkg//x" fails on its empty middle segment.
        int limit = path.EndsWith('/') ? parts.Length - 1 : parts.Length;
        if (limit == 0 || parts.Take(limit).Any(segment => segment.Length == 0 || segment is "." or ".." || segment.EndsWith(' ') || segment.EndsWith('.')))
            throw new InvalidDataException("The embedded archive contains an unsafe path segment.");
        return path;
    }

    /// <summary>
    /// Used for paths named inside the manifest. On top of the archive rules, it refuses a trailing
    /// '/', so the result names a file.
    /// </summary>
    private static string NormalizePackageRelativePath(string path)
    {
        string normalized = NormalizeArchivePath(path);
        if (normalized.EndsWith('/') || normalized.Contains(':'))
            throw new InvalidDataException("A package metadata file path is unsafe.");
        return normalized;
    }

    /// <summary>
    /// Takes the text before the first '/' of each path and requires exactly one distinct value,
    /// ignoring case. Example: pkg/ and pkg/a.txt give [pkg], but adding a root-level readme.txt
    /// gives two roots and fails.
    /// </summary>
    private static string RequireSingleTopLevelDirectory(IEnumerable<string> paths)
    {
        string[] roots = paths.Select(path => path.Split('/', 2)[0]).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (roots.Length != 1 || string.IsNullOrWhiteSpace(roots[0]))
            throw new InvalidDataException("The embedded archive must contain exactly one top-level package directory.");
        return roots[0];
    }

    /// <summary>
    /// Reads the release-key fingerprint embedded as assembly metadata at build time. Exactly one
    /// TrustedReleaseKeySha256 attribute must exist, holding 64 hex characters that are not all
    /// zeros. The value is lowercased to match HashBytes output.
    /// </summary>
    internal static string ReadCompiledTrustFingerprint()
    {
        string[] values = Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
            .Where(attribute => string.Equals(attribute.Key, "TrustedReleaseKeySha256", StringComparison.Ordinal))
            .Select(attribute => attribute.Value!)
            .ToArray();
        if (values.Length != 1 || values[0] is not { Length: 64 } fingerprint || fingerprint.All(character => character == '0') || fingerprint.Any(character => !Uri.IsHexDigit(character)))
            throw new CryptographicException("This installer was not built with one independently trusted release-key fingerprint.");
        return fingerprint.ToLowerInvariant();
    }

    /// <summary>
    /// Creates a uniquely named directory under the common application-data folder with the
    /// protected ACL applied at creation, then reads it back and verifies it. An existing file or
    /// directory at that name is an error rather than something to reuse.
    /// </summary>
    private static string CreateSecureTemporaryRoot()
    {
        string protectedRoot = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        if (string.IsNullOrWhiteSpace(protectedRoot) || !Path.IsPathFullyQualified(protectedRoot))
            throw new InvalidOperationException("The protected Windows application-data directory is unavailable.");
        string path = Path.Combine(protectedRoot, $"Jalrivik.PublicInstaller.{Guid.NewGuid():N}");
        if (Directory.Exists(path) || File.Exists(path)) throw new IOException("The secure installer staging path already exists.");
        DirectoryInfo info = new(path);
        info.Create(CreateSecureDirectorySecurity());
        VerifySecureDirectory(path);
        return path;
    }

    /// <summary>
    /// Creates the directory with the protected ACL if it is missing. An existing directory is kept
    /// but must pass the same reparse and ACL checks.
    /// </summary>
    private static void CreateSecureDirectory(string path)
    {
        DirectoryInfo info = new(path);
        if (!info.Exists) info.Create(CreateSecureDirectorySecurity());
        VerifySecureDirectory(path);
    }

    /// <summary>
    /// Container and object inheritance let the two rules reach child directories and files.
    /// </summary>
    private static DirectorySecurity CreateSecureDirectorySecurity()
    {
        DirectorySecurity security = new();
        ConfigureSecureAcl(security, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit);
        return security;
    }

    private static FileSecurity CreateSecureFileSecurity()
    {
        FileSecurity security = new();
        ConfigureSecureAcl(security, InheritanceFlags.None);
        return security;
    }

    /// <summary>
    /// Disables inheritance from the parent and drops inherited rules, sets Administrators as
    /// owner, and grants full control to Administrators and SYSTEM alone. VerifySecureAcl checks
    /// for exactly this shape.
    /// </summary>
    private static void ConfigureSecureAcl(FileSystemSecurity security, InheritanceFlags inheritanceFlags)
    {
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.SetOwner(administrators);
        security.AddAccessRule(new FileSystemAccessRule(administrators, FileSystemRights.FullControl, inheritanceFlags, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(system, FileSystemRights.FullControl, inheritanceFlags, PropagationFlags.None, AccessControlType.Allow));
    }

    /// <summary>
    /// Rejects a reparse point first, then checks the ACL as read back from disk.
    /// </summary>
    private static void VerifySecureDirectory(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("The secure installer staging path is a reparse point.");
        VerifySecureAcl(new DirectoryInfo(path).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner));
    }

    private static void VerifySecureFile(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("The verified installer script is a reparse point.");
        VerifySecureAcl(new FileInfo(path).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner));
    }

    /// <summary>
    /// Requires a protected ACL owned by Administrators in which every rule is an explicit Allow
    /// for Administrators or SYSTEM, and both must hold full control. Any inherited rule, Deny rule
    /// or other principal fails.
    /// </summary>
    private static void VerifySecureAcl(FileSystemSecurity security)
    {
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        if (!security.AreAccessRulesProtected || !administrators.Equals(security.GetOwner(typeof(SecurityIdentifier))))
            throw new UnauthorizedAccessException("The installer staging ACL is not protected or administrator-owned.");
        var allowedRights = new HashSet<SecurityIdentifier>();
        foreach (FileSystemAccessRule rule in security.GetAccessRules(includeExplicit: true, includeInherited: true, typeof(SecurityIdentifier)))
        {
            SecurityIdentifier identity = (SecurityIdentifier)rule.IdentityReference;
            if (rule.IsInherited || rule.AccessControlType != AccessControlType.Allow || (!identity.Equals(administrators) && !identity.Equals(system)))
                throw new UnauthorizedAccessException("The installer staging ACL grants an unexpected principal.");
            // Full control must come from a single rule, so a principal holding only several
            // partial rules never qualifies.
            if ((rule.FileSystemRights & FileSystemRights.FullControl) == FileSystemRights.FullControl) allowedRights.Add(identity);
        }
        if (!allowedRights.Contains(administrators) || !allowedRights.Contains(system))
            throw new UnauthorizedAccessException("The installer staging ACL is missing a required full-control principal.");
    }

    /// <summary>
    /// Comments and trailing commas are rejected, and nesting is limited to 32 levels.
    /// </summary>
    private static JsonDocumentOptions StrictJsonOptions() => new() { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 32 };

    /// <summary>
    /// A missing property throws from GetProperty, and a present one must be a non-whitespace
    /// string.
    /// </summary>
    private static string ReadString(JsonElement root, string name)
    {
        JsonElement value = root.GetProperty(name);
        if (value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))
            throw new InvalidDataException("Required metadata string '" + name + "' is invalid.");
        return value.GetString()!;
    }

    /// <summary>
    /// TryGetInt32 fails for fractions and for values outside int, for example 2.5 or 3000000000.
    /// </summary>
    private static int ReadInt32(JsonElement root, string name)
    {
        JsonElement value = root.GetProperty(name);
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out int number))
            throw new InvalidDataException("Required metadata integer '" + name + "' is invalid.");
        return number;
    }

    /// <summary>
    /// The comparison is ordinal, so case and Unicode form must match exactly. The error message
    /// names the field.
    /// </summary>
    private static void RequireEqual(string expected, string actual, string field)
    {
        if (!string.Equals(expected, actual, StringComparison.Ordinal))
            throw new InvalidDataException("The embedded " + field + " does not match the wrapper binding.");
    }

    /// <summary>
    /// Produces 64 lowercase hex characters, the form in which the binding values and the compiled
    /// fingerprint are compared.
    /// </summary>
    private static string HashBytes(ReadOnlySpan<byte> bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Deletes the staging tree only if it sits directly in the common application-data folder and
    /// carries the installer's name prefix; otherwise it returns without deleting. Errors are
    /// written to standard error and swallowed, so cleanup cannot replace the installation's own
    /// result or exception.
    /// </summary>
    private static void DeleteTemporaryRoot(string path)
    {
        try
        {
            string root = Path.GetFullPath(path);
            string parent = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)));
            if (!string.Equals(Path.GetDirectoryName(root), parent, StringComparison.OrdinalIgnoreCase) || !Path.GetFileName(root).StartsWith("Jalrivik.PublicInstaller.", StringComparison.Ordinal)) return;
            Directory.Delete(root, recursive: true);
        }
        catch (Exception cleanupException) { Console.Error.WriteLine("임시 설치 파일 정리에 실패했습니다: " + cleanupException.Message); }
    }
}
