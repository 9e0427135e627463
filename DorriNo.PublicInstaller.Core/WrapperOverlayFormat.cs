/*
 * Defines the fixed 256-byte footer that ends a wrapper overlay appended to a base executable, in
 * the order archive, binding, signature, footer. Encode lays out the magic, version, size, three
 * sections (offset, length, 32-byte SHA-256) and two Int64 fields, then decodes its own output to
 * enforce the layout rules. Decode rejects a footer whose sections are not contiguous from the end
 * of the base executable up to the footer offset, or whose lengths fall outside the limits.
 */
using System.Buffers.Binary;

namespace DorriNo.PublicInstaller.Core;

/// <summary>A contiguous overlay section with its SHA-256 digest.</summary>
public readonly record struct WrapperSection(long Offset, long Length, byte[] Sha256)
{
    /// <summary>
    /// checked makes a sum above Int64.MaxValue throw OverflowException instead of wrapping to a
    /// negative value.
    /// </summary>
    public long End => checked(Offset + Length);
}

/// <summary>Deterministic footer appended after the trailing archive, binding, and binding signature.</summary>
public sealed record WrapperOverlayFooter(
    long BaseExecutableLength,
    WrapperSection Archive,
    WrapperSection Binding,
    WrapperSection Signature)
{
    public const string MagicText = "JALRIVIK-WRAP-V1";
    public const int FormatVersion = 1;
    public const int EncodedSize = 256;

    /// <summary>
    /// Bytes 184 to 255 follow the last field and must all be zero.
    /// </summary>
    private const int ReservedOffset = 184;

    public static ReadOnlySpan<byte> Magic => "JALRIVIK-WRAP-V1"u8;

    public byte[] Encode()
    {
        // Little-endian layout: magic at 0, version at 16, size at 20, 48-byte sections at 24, 72
        // and 120, footer offset at 168, base length at 176; a new array starts zero-filled, so
        // the reserved tail is zero.
        var bytes = new byte[EncodedSize];
        Magic.CopyTo(bytes);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(16), FormatVersion);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(20), EncodedSize);
        WriteSection(bytes, 24, Archive);
        WriteSection(bytes, 72, Binding);
        WriteSection(bytes, 120, Signature);
        // The footer starts where the signature ends; for example, base 1000, archive 5000,
        // binding 300 and signature 64 give offsets 1000, 6000 and 6300, and a footer offset of
        // 6364.
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(168), Signature.End);
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(176), BaseExecutableLength);

        // Validate our own output before callers write it.
        _ = Decode(bytes, Signature.End);
        return bytes;
    }

    /// <summary>
    /// footerOffset is where the caller found the footer, and it must equal both the stored value
    /// and the signature's end.
    /// </summary>
    internal static WrapperOverlayFooter Decode(ReadOnlySpan<byte> bytes, long footerOffset)
    {
        // Length is checked before the magic slice, so short input fails here instead of throwing
        // on the range.
        if (bytes.Length != EncodedSize || !bytes[..Magic.Length].SequenceEqual(Magic))
        {
            throw Failure("footer-magic", "The wrapper footer magic is missing or invalid.");
        }

        if (BinaryPrimitives.ReadInt32LittleEndian(bytes[16..]) != FormatVersion ||
            BinaryPrimitives.ReadInt32LittleEndian(bytes[20..]) != EncodedSize)
        {
            throw Failure("footer-version", "The wrapper footer version or size is unsupported.");
        }

        if (bytes[ReservedOffset..].IndexOfAnyExcept((byte)0) >= 0)
        {
            throw Failure("footer-reserved", "The wrapper footer reserved bytes must be zero.");
        }

        var archive = ReadSection(bytes, 24);
        var binding = ReadSection(bytes, 72);
        var signature = ReadSection(bytes, 120);
        var encodedFooterOffset = BinaryPrimitives.ReadInt64LittleEndian(bytes[168..]);
        var baseLength = BinaryPrimitives.ReadInt64LittleEndian(bytes[176..]);
        // Each section must start where the previous one ends, with the archive starting right
        // after the base executable, so no gaps or overlaps can pass.
        if (baseLength <= 0 || baseLength > WrapperOverlayLimits.MaximumBaseExecutableBytes ||
            encodedFooterOffset != footerOffset || archive.Offset != baseLength ||
            binding.Offset != archive.End || signature.Offset != binding.End ||
            signature.End != footerOffset)
        {
            throw Failure("footer-layout", "Overlay sections must be ordered, contiguous, non-overlapping, and end exactly at the footer.");
        }

        if (archive.Length <= 0 || archive.Length > WrapperOverlayLimits.MaximumArchiveBytes ||
            binding.Length <= 0 || binding.Length > WrapperOverlayLimits.MaximumBindingBytes ||
            signature.Length <= 0 || signature.Length > WrapperOverlayLimits.MaximumSignatureBytes)
        {
            throw Failure("footer-bounds", "An overlay section length is outside the permitted range.");
        }

        return new WrapperOverlayFooter(baseLength, archive, binding, signature);
    }

    private static void WriteSection(Span<byte> target, int offset, WrapperSection section)
    {
        // Enforced only when writing; Decode always reads 32 digest bytes, so it cannot see a
        // wrong length.
        if (section.Sha256 is not { Length: 32 })
        {
            throw new ArgumentException("A section digest must contain exactly 32 bytes.", nameof(section));
        }

        BinaryPrimitives.WriteInt64LittleEndian(target[offset..], section.Offset);
        BinaryPrimitives.WriteInt64LittleEndian(target[(offset + 8)..], section.Length);
        section.Sha256.CopyTo(target[(offset + 16)..(offset + 48)]);
    }

    private static WrapperSection ReadSection(ReadOnlySpan<byte> source, int offset)
    {
        var sectionOffset = BinaryPrimitives.ReadInt64LittleEndian(source[offset..]);
        var length = BinaryPrimitives.ReadInt64LittleEndian(source[(offset + 8)..]);
        // Once both values are non-negative, their sum can only overflow upward, which the checked
        // addition catches.
        if (sectionOffset < 0 || length < 0)
        {
            throw Failure("footer-bounds", "Overlay section offsets and lengths must be non-negative.");
        }

        try
        {
            _ = checked(sectionOffset + length);
        }
        catch (OverflowException exception)
        {
            throw new WrapperFormatException("footer-overflow", $"An overlay section overflows Int64: {exception.Message}");
        }

        // ToArray copies the digest, so the section does not refer to the caller's buffer.
        return new WrapperSection(sectionOffset, length, source.Slice(offset + 16, 32).ToArray());
    }

    private static WrapperFormatException Failure(string code, string message) => new(code, message);
}

/// <summary>A fully validated signed wrapper overlay. The helper must verify the signature before trusting it.</summary>
public sealed record ValidatedWrapperOverlay(
    WrapperOverlayFooter Footer,
    WrapperBinding Binding,
    byte[] CanonicalBindingBytes,
    byte[] DetachedSignature);
