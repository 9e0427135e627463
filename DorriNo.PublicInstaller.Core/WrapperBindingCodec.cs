/*
 * Converts a wrapper binding to and from one exact UTF-8 JSON byte sequence, so the bytes a
 * signature covers have a single accepted spelling. EncodeCanonical validates the values and
 * writes ten fields in a fixed order with no whitespace. ParseCanonical checks size, JSON syntax,
 * root shape, field order and each field's type and bounds. It then runs the same semantic
 * validation, re-encodes the result and requires byte equality with the input. Rule violations are
 * reported as WrapperFormatException with a short failure code.
 */
using System.Buffers;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DorriNo.PublicInstaller.Core;

/// <summary>Strict canonical codec for the wrapper binding.</summary>
public static partial class WrapperBindingCodec
{
    /// <summary>
    /// Uses the same ceiling as the footer's binding-section length check, so a section that passes
    /// that check is not rejected here for size alone.
    /// </summary>
    private const int MaximumCanonicalBindingBytes = WrapperOverlayLimits.MaximumBindingBytes;

    /// <summary>
    /// Exact field sequence of a canonical binding; ParseCanonical matches properties against it by
    /// index and EncodeCanonical writes the same names in the same order, so the two must change
    /// together.
    /// </summary>
    private static readonly string[] RequiredPropertyOrder =
    [
        "product",
        "sourceCommit",
        "version",
        "channel",
        "releaseSequence",
        "archiveSize",
        "archiveSha256",
        "packageManifestSha256",
        "releaseManifestSha256",
        "trustedReleaseKeySha256",
    ];

    /// <summary>Parses and then requires the exact LF-free UTF-8 bytes produced by <see cref="EncodeCanonical"/>.</summary>
    public static WrapperBinding ParseCanonical(ReadOnlySpan<byte> utf8Json)
    {
        // Length is counted in bytes; empty input or input above the ceiling is rejected before
        // any parsing.
        if (utf8Json.IsEmpty || utf8Json.Length > MaximumCanonicalBindingBytes)
        {
            throw Failure("binding-size", "The binding JSON size is outside the permitted range.");
        }

        JsonDocument document;
        try
        {
            // The span is copied to an array because JsonDocument.Parse takes memory, not a span;
            // comments and trailing commas fail here, and nesting is capped at 4 levels although a
            // valid binding is one flat object.
            document = JsonDocument.Parse(utf8Json.ToArray(), new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 4,
            });
        }
        catch (JsonException exception)
        {
            // Parser errors are rewrapped so callers see only WrapperFormatException with the
            // binding-json code, with the parser's message appended.
            throw new WrapperFormatException("binding-json", $"The binding is not valid JSON: {exception.Message}");
        }

        // The document is disposed when this block ends; the strings and numbers read from it stay
        // usable after that.
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind is not JsonValueKind.Object)
            {
                throw Failure("binding-shape", "The binding root must be an object.");
            }

            // Duplicates are caught first so they get their own code; a repeated name would
            // otherwise still fail, but as binding-field-order, because each required name appears
            // once in the list.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var propertyIndex = 0;
            // Example: an object with product then version fails at index 1, since version is not
            // sourceCommit; an eleventh property fails the index bound.
            foreach (var property in root.EnumerateObject())
            {
                if (!seen.Add(property.Name))
                {
                    throw Failure("binding-duplicate-field", $"Duplicate binding field '{property.Name}'.");
                }

                if (propertyIndex >= RequiredPropertyOrder.Length ||
                    !string.Equals(property.Name, RequiredPropertyOrder[propertyIndex], StringComparison.Ordinal))
                {
                    throw Failure("binding-field-order", "The binding fields are missing, unknown, or not in canonical order.");
                }

                propertyIndex++;
            }

            // A prefix of the required fields passes the loop, so an object holding only product
            // and sourceCommit is caught here with propertyIndex 2.
            if (propertyIndex != RequiredPropertyOrder.Length)
            {
                throw Failure("binding-missing-field", "The binding does not contain every required field.");
            }

            // The readers check JSON types and inclusive length bounds counted in UTF-16 code
            // units, not bytes.
            var binding = new WrapperBinding(
                ReadString(root, "product", minimumLength: 1, maximumLength: 128),
                ReadString(root, "sourceCommit", minimumLength: 40, maximumLength: 64),
                ReadString(root, "version", minimumLength: 1, maximumLength: 64),
                ReadString(root, "channel", minimumLength: 1, maximumLength: 32),
                ReadPositiveInt64(root, "releaseSequence"),
                ReadPositiveInt64(root, "archiveSize"),
                ReadSha256(root, "archiveSha256"),
                ReadSha256(root, "packageManifestSha256"),
                ReadSha256(root, "releaseManifestSha256"),
                ReadSha256(root, "trustedReleaseKeySha256"));
            // Applies the pattern and range rules shared with EncodeCanonical, such as the archive
            // size ceiling, which the field readers do not check.
            ValidateSemanticValues(binding);

            var canonical = EncodeCanonical(binding);
            if (!utf8Json.SequenceEqual(canonical))
            {
                throw Failure("binding-noncanonical", "The binding bytes are not the canonical UTF-8 representation.");
            }

            return binding;
        }
    }

    /// <summary>Serialises with fixed order, no indentation/spacing differences, and no LF or trailing newline.</summary>
    public static byte[] EncodeCanonical(WrapperBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        // Validation runs before writing, so no bytes are produced for a binding whose values
        // ParseCanonical would reject.
        ValidateSemanticValues(binding);

        var buffer = new ArrayBufferWriter<byte>();
        // Indented false means no whitespace between tokens and no trailing newline;
        // SkipValidation false makes the writer throw instead of emitting structurally invalid
        // JSON.
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions
        {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Default,
            Indented = false,
            SkipValidation = false,
        }))
        {
            // Write order must match RequiredPropertyOrder, or every encoded binding would fail
            // ParseCanonical's order check.
            writer.WriteStartObject();
            writer.WriteString("product", binding.Product);
            writer.WriteString("sourceCommit", binding.SourceCommit);
            writer.WriteString("version", binding.Version);
            writer.WriteString("channel", binding.Channel);
            writer.WriteNumber("releaseSequence", binding.ReleaseSequence);
            writer.WriteNumber("archiveSize", binding.ArchiveSize);
            writer.WriteString("archiveSha256", binding.ArchiveSha256);
            writer.WriteString("packageManifestSha256", binding.PackageManifestSha256);
            writer.WriteString("releaseManifestSha256", binding.ReleaseManifestSha256);
            writer.WriteString("trustedReleaseKeySha256", binding.TrustedReleaseKeySha256);
            writer.WriteEndObject();
        }

        // WrittenSpan covers only the bytes written, and ToArray copies them out of the growable
        // buffer.
        return buffer.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Besides length, the text must already be in Normalization Form C and contain no control
    /// characters, so a tab or newline inside a value fails here.
    /// </summary>
    private static string ReadString(JsonElement root, string name, int minimumLength, int maximumLength)
    {
        var value = root.GetProperty(name);
        if (value.ValueKind is not JsonValueKind.String)
        {
            throw Failure("binding-field-type", $"Binding field '{name}' must be a string.");
        }

        // The null-forgiving operator holds because the kind was just checked to be String.
        var result = value.GetString()!;
        if (result.Length < minimumLength || result.Length > maximumLength ||
            !result.IsNormalized(NormalizationForm.FormC) || result.Any(static character => char.IsControl(character)))
        {
            throw Failure("binding-field-value", $"Binding field '{name}' has an invalid value.");
        }

        return result;
    }

    private static long ReadPositiveInt64(JsonElement root, string name)
    {
        var value = root.GetProperty(name);
        // Only JSON numbers that fit in Int64 and are at least 1 pass; zero, negatives, fractions
        // and out-of-range numbers all share the binding-field-value code.
        if (value.ValueKind is not JsonValueKind.Number || !value.TryGetInt64(out var result) || result <= 0)
        {
            throw Failure("binding-field-value", $"Binding field '{name}' must be a positive Int64.");
        }

        return result;
    }

    private static string ReadSha256(JsonElement root, string name)
    {
        // The string rules run first with an exact length of 64, so a wrong-length digest reports
        // binding-field-value and only a 64-character one with uppercase or non-hex characters
        // reports binding-digest.
        var value = ReadString(root, name, minimumLength: 64, maximumLength: 64);
        if (!LowercaseSha256Regex().IsMatch(value))
        {
            throw Failure("binding-digest", $"Binding field '{name}' must be a lowercase SHA-256 hex digest.");
        }

        return value;
    }

    /// <summary>
    /// Works on object values, so it also covers bindings built in code; version and channel must
    /// meet both the simple-string bounds and a tighter pattern.
    /// </summary>
    private static void ValidateSemanticValues(WrapperBinding binding)
    {
        ValidateSimpleString(binding.Product, nameof(binding.Product), 1, 128);
        ValidateSimpleString(binding.Version, nameof(binding.Version), 1, 64);
        ValidateSimpleString(binding.Channel, nameof(binding.Channel), 1, 32);
        // SourceCommit skips ValidateSimpleString; its pattern alone allows exactly 40 or 64
        // lowercase hex characters, so a 50-character value that passed ReadString's 40 to 64
        // bound fails here.
        if (!LowercaseCommitRegex().IsMatch(binding.SourceCommit))
        {
            throw Failure("binding-source-commit", "SourceCommit must be a 40- or 64-character lowercase hexadecimal identifier.");
        }
        // Allows 1 to 64 characters: a letter or digit first, then letters, digits, dots, plus
        // signs and hyphens, such as 1.2.3-rc+4.
        if (!VersionRegex().IsMatch(binding.Version))
        {
            throw Failure("binding-version", "Version contains unsupported characters.");
        }
        // Allows lowercase letters, digits and hyphens, starting with a letter or digit, up to 32
        // characters; Beta and -beta both fail.
        if (!ChannelRegex().IsMatch(binding.Channel))
        {
            throw Failure("binding-channel", "Channel contains unsupported characters.");
        }
        // Only ArchiveSize has an upper bound; ReleaseSequence may be any positive Int64.
        if (binding.ReleaseSequence <= 0 || binding.ArchiveSize <= 0 ||
            binding.ArchiveSize > WrapperOverlayLimits.MaximumArchiveBytes)
        {
            throw Failure("binding-range", "ReleaseSequence or ArchiveSize is outside the permitted range.");
        }

        ValidateDigest(binding.ArchiveSha256, nameof(binding.ArchiveSha256));
        ValidateDigest(binding.PackageManifestSha256, nameof(binding.PackageManifestSha256));
        ValidateDigest(binding.ReleaseManifestSha256, nameof(binding.ReleaseManifestSha256));
        ValidateDigest(binding.TrustedReleaseKeySha256, nameof(binding.TrustedReleaseKeySha256));
    }

    private static void ValidateSimpleString(string value, string name, int minimumLength, int maximumLength)
    {
        // IsNullOrEmpty catches null before the Length, normalization and character checks would
        // dereference it.
        if (string.IsNullOrEmpty(value) || value.Length < minimumLength || value.Length > maximumLength ||
            !value.IsNormalized(NormalizationForm.FormC) || value.Any(static character => char.IsControl(character)))
        {
            throw Failure("binding-field-value", $"{name} has an invalid value.");
        }
    }

    private static void ValidateDigest(string value, string name)
    {
        if (!LowercaseSha256Regex().IsMatch(value))
        {
            throw Failure("binding-digest", $"{name} must be a lowercase SHA-256 hex digest.");
        }
    }

    private static WrapperFormatException Failure(string code, string message) => new(code, message);

    /// <summary>
    /// \A and \z anchor to the absolute start and end, so unlike $ they do not accept a trailing
    /// newline after the value.
    /// </summary>
    [GeneratedRegex("\\A[0-9a-f]{64}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex LowercaseSha256Regex();

    [GeneratedRegex("\\A(?:[0-9a-f]{40}|[0-9a-f]{64})\\z", RegexOptions.CultureInvariant)]
    private static partial Regex LowercaseCommitRegex();

    [GeneratedRegex("\\A[0-9A-Za-z][0-9A-Za-z.+-]{0,63}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex VersionRegex();

    [GeneratedRegex("\\A[a-z0-9][a-z0-9-]{0,31}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex ChannelRegex();
}
