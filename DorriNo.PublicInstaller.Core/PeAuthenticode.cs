/*
 * Checks that a PE file is laid out as Authenticode hashing expects and reports where its hashed
 * content ends. It reads the DOS header, then the PE signature and COFF size field, then the
 * optional-header magic to choose PE32 or PE32+ offsets, then the certificate data-directory
 * entry. A signed file must have its certificate table end exactly at EOF, made of revision 2.0
 * PKCS signed-data entries with zero padding to 8-byte alignment. Each read moves the stream
 * position, which is not restored. Every format failure throws WrapperFormatException with a short
 * code.
 */
using System.Buffers.Binary;

namespace DorriNo.PublicInstaller.Core;

/// <summary>The verified PE logical end and PE32 certificate-table location.</summary>
public sealed record PeAuthenticodeLayout(
    long LogicalContentEnd, long CertificateTableOffset, int CertificateTableSize)
{
    /// <summary>Indicates whether a nonempty terminal WIN_CERTIFICATE table is present.</summary>
    public bool IsSigned => CertificateTableSize > 0;
}

/// <summary>Validates the part of a PE image covered by Authenticode hashing.</summary>
public static class PeAuthenticodeLayoutReader
{
    /// <summary>
    /// The 32-bit file offset of the PE header sits at byte 60 of the 64-byte DOS header.
    /// </summary>
    private const int DosPeOffsetLocation = 60;
    private const int CoffHeaderSize = 20;
    /// <summary>
    /// The optional header follows the 4-byte "PE\0\0" signature and the 20-byte COFF header, 24
    /// bytes after the PE offset.
    /// </summary>
    private const int OptionalHeaderOffsetFromPe = 4 + CoffHeaderSize;
    /// <summary>
    /// SizeOfOptionalHeader lies at COFF offset 16, which is 20 bytes after the PE offset.
    /// </summary>
    private const int OptionalHeaderSizeLocationFromPe = 4 + 16;
    private const ushort Pe32Magic = 0x010B;
    private const ushort Pe32PlusMagic = 0x020B;
    /// <summary>
    /// Data directory index 4 is the certificate table, whose first field is a file offset rather
    /// than an RVA.
    /// </summary>
    private const int CertificateDirectoryIndex = 4;
    private const ushort WinCertificateRevision20 = 0x0200;
    private const ushort WinCertificateTypePkcsSignedData = 0x0002;

    /// <summary>Reads PE metadata without modifying the stream.</summary>
    public static PeAuthenticodeLayout ReadAndValidate(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (!stream.CanRead || !stream.CanSeek)
        {
            throw new ArgumentException("The PE stream must be readable and seekable.", nameof(stream));
        }

        // At least 64 bytes are needed so the DOS header read below cannot fail.
        if (stream.Length is < 64 or > WrapperOverlayLimits.MaximumSignedWrapperBytes)
        {
            throw Failure("pe-size", "The PE file size is outside the permitted range.");
        }

        var dos = ReadExact(stream, 0, 64);
        if (dos[0] != (byte)'M' || dos[1] != (byte)'Z')
        {
            throw Failure("pe-dos-signature", "The DOS MZ signature is missing.");
        }
        var peOffsetValue = BinaryPrimitives.ReadUInt32LittleEndian(dos.AsSpan(DosPeOffsetLocation, sizeof(uint)));
        // This leaves room for the 24-byte signature and COFF read plus the 2-byte magic. For
        // example, a 1000-byte file accepts offsets from 64 to 974.
        if (peOffsetValue < 64 || peOffsetValue > stream.Length - OptionalHeaderOffsetFromPe - sizeof(ushort))
        {
            throw Failure("pe-header-bounds", "The PE header offset is outside the file.");
        }
        var peOffset = (long)peOffsetValue;
        var header = ReadExact(stream, peOffset, OptionalHeaderOffsetFromPe);
        if (header[0] != (byte)'P' || header[1] != (byte)'E' || header[2] != 0 || header[3] != 0)
        {
            throw Failure("pe-signature", "The PE signature is missing.");
        }
        var optionalHeaderSize = BinaryPrimitives.ReadUInt16LittleEndian(
            header.AsSpan(OptionalHeaderSizeLocationFromPe, sizeof(ushort)));
        var optionalHeaderOffset = peOffset + OptionalHeaderOffsetFromPe;
        // The optional header must hold at least the magic and must fit in the file.
        if (optionalHeaderSize < sizeof(ushort) ||
            optionalHeaderOffset + optionalHeaderSize > stream.Length)
        {
            throw Failure("pe-optional-header", "The PE optional header is truncated.");
        }
        var magic = BinaryPrimitives.ReadUInt16LittleEndian(
            ReadExact(stream, optionalHeaderOffset, sizeof(ushort)));
        int directoryCountOffset;
        int dataDirectoryOffset;
        if (magic == Pe32Magic)
        {
            // The PE32+ offsets are 16 bytes larger because ImageBase and the four stack and heap
            // size fields are 64-bit there.
            directoryCountOffset = 92;
            dataDirectoryOffset = 96;
        }
        else if (magic == Pe32PlusMagic)
        {
            directoryCountOffset = 108;
            dataDirectoryOffset = 112;
        }
        else
        {
            throw Failure("pe-optional-magic", "The PE optional header magic is unsupported.");
        }
        if (optionalHeaderSize < directoryCountOffset + sizeof(uint))
        {
            throw Failure("pe-directory-bounds", "The PE data-directory count is outside the optional header.");
        }
        var directoryCount = BinaryPrimitives.ReadUInt32LittleEndian(
            ReadExact(stream, optionalHeaderOffset + directoryCountOffset, sizeof(uint)));
        // A directory count that does not reach index 4 declares no certificate table.
        if (directoryCount <= CertificateDirectoryIndex)
        {
            return new PeAuthenticodeLayout(stream.Length, 0, 0);
        }

        // Each directory entry is 8 bytes (offset, size). For PE32 the descriptor is at 96 + 32 =
        // 128, so the optional header needs at least 136 bytes.
        var certificateDescriptorOffset = checked(
            dataDirectoryOffset + CertificateDirectoryIndex * 8);
        if (optionalHeaderSize < certificateDescriptorOffset + 8)
        {
            throw Failure("pe-directory-bounds", "The certificate directory is outside the optional header.");
        }
        var descriptor = ReadExact(
            stream, optionalHeaderOffset + certificateDescriptorOffset, 8);
        var certificateOffset = BinaryPrimitives.ReadUInt32LittleEndian(descriptor.AsSpan(0, sizeof(uint)));
        var certificateSize = BinaryPrimitives.ReadUInt32LittleEndian(descriptor.AsSpan(sizeof(uint), sizeof(uint)));
        // A zero offset with a zero size means the directory slot exists but the file is unsigned.
        if (certificateOffset == 0 && certificateSize == 0)
        {
            return new PeAuthenticodeLayout(stream.Length, 0, 0);
        }
        // The table must be nonempty, within the configured limit, and start on an 8-byte
        // boundary.
        if (certificateOffset == 0 || certificateSize == 0 ||
            certificateSize > WrapperOverlayLimits.MaximumCertificateTableBytes || (certificateOffset & 7) != 0)
        {
            throw Failure("pe-certificate-bounds", "The PE certificate table offset or size is invalid.");
        }

        var certificateEnd = checked((long)certificateOffset + certificateSize);
        // Nothing may follow the table, because bytes after it would be neither hashed nor part of
        // the signature.
        if (certificateEnd != stream.Length)
        {
            throw Failure(
                "pe-certificate-trailing-data", "The certificate table must end exactly at the physical EOF.");
        }

        ValidateWinCertificateEntries(stream, certificateOffset, certificateSize);
        // The logical content end is the table start, so the bytes before it are what the caller
        // treats as signed content.
        return new PeAuthenticodeLayout(
            certificateOffset, certificateOffset, checked((int)certificateSize));
    }

    private static void ValidateWinCertificateEntries(
        Stream stream, long tableOffset, uint tableSize)
    {
        // Walks the entries in order, each starting at the previous entry's end rounded up to 8.
        var tableEnd = checked(tableOffset + tableSize);
        var offset = tableOffset;
        while (offset < tableEnd)
        {
            // Each entry header is 8 bytes: a 32-bit length, a 16-bit revision and a 16-bit type.
            if (tableEnd - offset < sizeof(uint) + sizeof(uint))
            {
                throw Failure("pe-certificate-entry", "A WIN_CERTIFICATE header is truncated.");
            }
            var header = ReadExact(stream, offset, sizeof(uint) + sizeof(uint));
            var length = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(0, sizeof(uint)));
            var revision = BinaryPrimitives.ReadUInt16LittleEndian(
                header.AsSpan(sizeof(uint), sizeof(ushort)));
            var type = BinaryPrimitives.ReadUInt16LittleEndian(
                header.AsSpan(sizeof(uint) + sizeof(ushort), sizeof(ushort)));
            // The length includes the header itself, so anything under 8 cannot be valid.
            if (length < sizeof(uint) + sizeof(ushort) + sizeof(ushort) ||
                revision != WinCertificateRevision20 ||
                type != WinCertificateTypePkcsSignedData)
            {
                throw Failure(
                    "pe-certificate-entry",
                    "A WIN_CERTIFICATE entry has an invalid length, revision, or type.");
            }

            var entryEnd = checked(offset + length);
            if (entryEnd > tableEnd)
            {
                throw Failure("pe-certificate-entry", "A WIN_CERTIFICATE entry exceeds the certificate table.");
            }
            // For example, an entry at 1024 with length 1030 ends at 2054 and aligns to 2056. The
            // 2 bytes between must both be zero and must stay inside the table.
            var alignedEnd = Align8(entryEnd);
            if (alignedEnd > tableEnd)
            {
                throw Failure("pe-certificate-entry", "WIN_CERTIFICATE alignment exceeds the certificate table.");
            }
            if (alignedEnd > entryEnd)
            {
                var padding = ReadExact(stream, entryEnd, checked((int)(alignedEnd - entryEnd)));
                if (padding.AsSpan().IndexOfAnyExcept((byte)0) >= 0)
                {
                    throw Failure("pe-certificate-padding", "WIN_CERTIFICATE alignment padding must be zero.");
                }
            }
            offset = alignedEnd;
        }

        if (offset != tableEnd)
        {
            throw Failure("pe-certificate-entry", "The certificate table contains trailing bytes.");
        }
    }

    private static long Align8(long value)
    {
        try
        {
            // Adds 7 and clears the low three bits: 13 becomes 16, and 16 stays 16.
            return checked(value + 7) & ~7L;
        }
        catch (OverflowException exception)
        {
            throw new WrapperFormatException(
                "pe-certificate-overflow", "Certificate alignment overflowed: " + exception.Message);
        }
    }

    /// <summary>
    /// Seeks to an absolute offset and loops, because Read may return fewer bytes than requested. A
    /// zero or negative return before the buffer is full counts as truncation.
    /// </summary>
    private static byte[] ReadExact(Stream stream, long offset, int length)
    {
        var buffer = new byte[length];
        stream.Position = offset;
        var total = 0;
        while (total < buffer.Length)
        {
            var read = stream.Read(buffer, total, buffer.Length - total);
            if (read <= 0)
            {
                throw Failure("pe-truncated", "The PE file ended before the requested structure was read.");
            }
            total += read;
        }
        return buffer;
    }

    /// <summary>
    /// The code string names the failed check, so callers can tell failures apart without parsing
    /// the message.
    /// </summary>
    private static WrapperFormatException Failure(string code, string message) => new(code, message);
}
