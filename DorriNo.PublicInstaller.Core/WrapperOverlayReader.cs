/*
 * Validates the overlay appended to a wrapper executable. It bounds the stream size and gets the
 * logical content end from PeAuthenticodeLayoutReader. It then decodes the fixed-size footer that
 * ends there and makes one sequential pass that hashes the archive, binding and signature sections
 * and rejects any second decodable footer. Once the digests match, the binding is parsed and
 * checked against the archive section. Helpers seek freely, so ReadAndValidate restores the
 * caller's stream position on every exit path.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;

namespace DorriNo.PublicInstaller.Core;

public static class WrapperOverlayReader
{
    private const int ScanBufferSize = 128 * 1024;

    public static ValidatedWrapperOverlay ReadAndValidate(Stream stream, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (!stream.CanRead || !stream.CanSeek)
        {
            throw new ArgumentException("The wrapper stream must be readable and seekable.", nameof(stream));
        }

        var originalPosition = stream.Position;
        try
        {
            // The physical length may include the certificate table, so it is held to the signed
            // cap here, while the logical end below must fit the unsigned cap.
            if (stream.Length <= WrapperOverlayFooter.EncodedSize ||
                stream.Length > WrapperOverlayLimits.MaximumSignedWrapperBytes)
            {
                throw Failure("wrapper-size", "The wrapper size is outside the permitted range.");
            }

            var peLayout = PeAuthenticodeLayoutReader.ReadAndValidate(stream);
            if (peLayout.LogicalContentEnd <= WrapperOverlayFooter.EncodedSize ||
                peLayout.LogicalContentEnd > WrapperOverlayLimits.MaximumWrapperBytes)
            {
                throw Failure("wrapper-size", "The logical wrapper size is outside the permitted range.");
            }

            // The footer occupies the last EncodedSize bytes before LogicalContentEnd.
            var footerOffset = peLayout.LogicalContentEnd - WrapperOverlayFooter.EncodedSize;
            var footerBytes = ReadExact(stream, footerOffset, WrapperOverlayFooter.EncodedSize);
            var footer = WrapperOverlayFooter.Decode(footerBytes, footerOffset);
            // This runs before the binding is parsed, so binding bytes that fail their digest
            // never reach the parser.
            ScanForDuplicateFooterAndVerifySections(
                stream,
                footer,
                footerOffset,
                peLayout.LogicalContentEnd,
                cancellationToken);

            // The checked cast throws OverflowException instead of truncating a length beyond int
            // range.
            var bindingBytes = ReadExact(stream, footer.Binding.Offset, checked((int)footer.Binding.Length));
            var binding = WrapperBindingCodec.ParseCanonical(bindingBytes);
            // The binding holds the archive digest as lowercase hex, so the raw SHA-256 bytes are
            // hex-encoded and lowercased before the ordinal comparison.
            if (binding.ArchiveSize != footer.Archive.Length ||
                !string.Equals(
                    binding.ArchiveSha256,
                    Convert.ToHexString(footer.Archive.Sha256).ToLowerInvariant(),
                    StringComparison.Ordinal))
            {
                throw Failure("binding-archive-mismatch", "The binding archive size or digest does not match the overlay archive section.");
            }

            var signatureBytes = ReadExact(stream, footer.Signature.Offset, checked((int)footer.Signature.Length));
            return new ValidatedWrapperOverlay(footer, binding, bindingBytes, signatureBytes);
        }
        finally
        {
            stream.Position = originalPosition;
        }
    }

    private static void ScanForDuplicateFooterAndVerifySections(
        Stream stream,
        WrapperOverlayFooter footer,
        long expectedFooterOffset,
        long logicalContentEnd,
        CancellationToken cancellationToken)
    {
        using var archiveHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var bindingHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var signatureHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var magic = WrapperOverlayFooter.Magic;
        // Leaves room for one full chunk after the carried tail, so a match that straddles two
        // chunks is still found.
        var buffer = new byte[ScanBufferSize + magic.Length - 1];
        var carried = 0;
        long fileOffset = 0;
        var magicOccurrences = 0;
        stream.Position = 0;

        while (fileOffset < logicalContentEnd)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Capping each read at the remaining logical bytes keeps anything past
            // LogicalContentEnd out of both the hashes and the magic search.
            var requested = (int)Math.Min(ScanBufferSize, logicalContentEnd - fileOffset);
            var read = stream.Read(buffer, carried, requested);
            // On an early end of stream the loop stops, and the digest checks below run on
            // whatever was hashed.
            if (read <= 0)
            {
                break;
            }

            var available = carried + read;
            var bytes = buffer.AsSpan(carried, read);
            // Only newly read bytes are hashed, never the carried tail, so no byte enters a digest
            // twice.
            AppendSectionOverlap(archiveHash, bytes, fileOffset, footer.Archive);
            AppendSectionOverlap(bindingHash, bytes, fileOffset, footer.Binding);
            AppendSectionOverlap(signatureHash, bytes, fileOffset, footer.Signature);

            var window = buffer.AsSpan(0, available);
            var searchOffset = 0;
            while (searchOffset <= window.Length - magic.Length)
            {
                var index = window.Slice(searchOffset).IndexOf(magic);
                if (index < 0)
                {
                    break;
                }

                var absoluteIndex = searchOffset + index;
                // The window starts carried bytes before fileOffset; at fileOffset 131072 with 15
                // carried bytes, a match at window index 10 lies at file offset 131067.
                var magicOffset = fileOffset - carried + absoluteIndex;
                // The count includes the expected footer's own magic and any stray magic bytes,
                // which bounds the number of decode attempts.
                magicOccurrences++;
                if (magicOccurrences > WrapperOverlayLimits.MaximumMagicOccurrences)
                {
                    throw Failure("footer-ambiguity", "The wrapper contains too many footer magic occurrences.");
                }

                // A match fails the scan only if it is not the expected footer, lies wholly inside
                // the logical content and decodes as a footer; magic that merely appears inside
                // section data is tolerated.
                if (magicOffset != expectedFooterOffset &&
                    magicOffset >= 0 &&
                    magicOffset + WrapperOverlayFooter.EncodedSize <= logicalContentEnd &&
                    IsStructurallyValidFooterAt(stream, magicOffset))
                {
                    throw Failure("footer-duplicate", "The wrapper contains more than one structurally valid footer.");
                }

                searchOffset = absoluteIndex + 1;
            }

            // Keeps up to magic.Length - 1 trailing bytes; with the 16-byte magic, 15 bytes carry
            // over. A full match cannot fit in them, so no occurrence is counted twice.
            carried = Math.Min(magic.Length - 1, available);
            window[(available - carried)..].CopyTo(buffer);
            fileOffset += read;
            stream.Position = fileOffset;
        }

        VerifyDigest(archiveHash, footer.Archive, "archive-hash");
        VerifyDigest(bindingHash, footer.Binding, "binding-hash");
        VerifyDigest(signatureHash, footer.Signature, "signature-hash");
    }

    private static void AppendSectionOverlap(
        IncrementalHash hash,
        ReadOnlySpan<byte> bytes,
        long bytesOffset,
        WrapperSection section)
    {
        // Hashes where the chunk [bytesOffset, bytesOffset+length) meets the section [Offset,
        // End); a 131072-byte chunk at 131072 and a section spanning 200000 to 250000 give a slice
        // offset of 68928 and a count of 50000.
        var start = Math.Max(bytesOffset, section.Offset);
        var end = Math.Min(checked(bytesOffset + bytes.Length), section.End);
        if (start >= end)
        {
            return;
        }

        var sourceOffset = checked((int)(start - bytesOffset));
        var count = checked((int)(end - start));
        hash.AppendData(bytes.Slice(sourceOffset, count));
    }

    private static void VerifyDigest(IncrementalHash hash, WrapperSection section, string failureCode)
    {
        // GetHashAndReset finalizes the digest, and FixedTimeEquals also returns false when the
        // lengths differ.
        if (!CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), section.Sha256))
        {
            throw Failure(failureCode, "An overlay section digest does not match its bytes.");
        }
    }

    private static bool IsStructurallyValidFooterAt(Stream stream, long offset)
    {
        var originalPosition = stream.Position;
        try
        {
            // A truncated read also raises WrapperFormatException and so counts as no footer;
            // other exception types propagate.
            WrapperOverlayFooter.Decode(ReadExact(stream, offset, WrapperOverlayFooter.EncodedSize), offset);
            return true;
        }
        catch (WrapperFormatException)
        {
            return false;
        }
        finally
        {
            stream.Position = originalPosition;
        }
    }

    private static byte[] ReadExact(Stream stream, long offset, int length)
    {
        var result = new byte[length];
        stream.Position = offset;
        var total = 0;
        // Read may return fewer bytes than asked, so this loops until the buffer is full, and a
        // zero read means end of stream.
        while (total < result.Length)
        {
            var read = stream.Read(result, total, result.Length - total);
            if (read <= 0)
            {
                throw Failure("section-truncated", "The wrapper ended before the requested section was read.");
            }

            total += read;
        }

        return result;
    }

    /// <summary>
    /// Returns the exception instead of throwing it, so call sites write throw Failure(...) and the
    /// compiler sees that control ends there.
    /// </summary>
    private static WrapperFormatException Failure(string code, string message)
        => new(code, message);
}
