/*
 * Lays out test installer bytes as a minimal PE32+ image, the archive, the canonical binding, an
 * ECDSA signature over the binding and an encoded footer, optionally followed by a certificate
 * table. Binding ties the record to the archive's size and SHA-256 digest and to the digest of the
 * key's public key. Build places each section at the previous section's End, starting at
 * BaseLength.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace DorriNo.PublicInstaller.Core.Tests;

/// <summary>Builds an installer file the way a release does: PE image, archive, binding, signature, footer.</summary>
internal static class TestWrapper
{
    public const int BaseLength = 512;
    /// <summary>
    /// The PE signature sits at 64, followed by the 4-byte signature and the 20-byte COFF header.
    /// </summary>
    private const int OptionalHeaderOffset = 64 + 24;
    /// <summary>
    /// PE32+ data directories start 112 bytes into the optional header, and the certificate table
    /// is directory 4 at 8 bytes per entry.
    /// </summary>
    private const int CertificateEntryOffset = OptionalHeaderOffset + 112 + 4 * 8;

    public static WrapperBinding Binding(byte[] archive, ECDsa key) => new(
        "DorriNo Desk",
        "0123456789abcdef0123456789abcdef01234567",
        "1.2.3",
        "stable",
        7,
        archive.Length,
        Convert.ToHexString(SHA256.HashData(archive)).ToLowerInvariant(),
        new string('a', 64),
        new string('b', 64),
        Convert.ToHexString(SHA256.HashData(key.ExportSubjectPublicKeyInfo())).ToLowerInvariant());

    /// <summary>An archive whose wrapper ends eight-byte aligned, so a certificate table can follow it.</summary>
    public static byte[] Archive(ECDsa key)
    {
        var bindingLength = WrapperBindingCodec.EncodeCanonical(Binding(new byte[1000], key)).Length;
        // The padding is 0 to 7 bytes, so a total with remainder 3 gains 5 bytes. The outer % 8
        // turns an already aligned total into 0 rather than 8.
        var length = 1000 + (8 - (BaseLength + 1000 + bindingLength + 64 + WrapperOverlayFooter.EncodedSize) % 8) % 8;
        return Enumerable.Range(0, length).Select(index => (byte)index).ToArray();
    }

    /// <summary>Builds the wrapper; with a certificate, a WIN_CERTIFICATE table follows the footer up to EOF.</summary>
    public static byte[] Build(byte[] archive, ECDsa key, WrapperBinding binding, bool certificate = false)
    {
        var bindingBytes = WrapperBindingCodec.EncodeCanonical(binding);
        // The fixed-field format gives r and s concatenated at a fixed length instead of DER.
        var signature = key.SignData(bindingBytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        var archiveSection = new WrapperSection(BaseLength, archive.Length, SHA256.HashData(archive));
        var bindingSection = new WrapperSection(archiveSection.End, bindingBytes.Length, SHA256.HashData(bindingBytes));
        var signatureSection = new WrapperSection(bindingSection.End, signature.Length, SHA256.HashData(signature));
        var footer = new WrapperOverlayFooter(BaseLength, archiveSection, bindingSection, signatureSection).Encode();

        var file = new MemoryStream();
        file.Write(BaseImage());
        file.Write(archive);
        file.Write(bindingBytes);
        file.Write(signature);
        file.Write(footer);
        if (certificate)
        {
            // The table starts at the logical end, which must be eight-byte aligned.
            Assert.Equal(0, file.Length % 8);
            var entry = new byte[16];
            BinaryPrimitives.WriteUInt32LittleEndian(entry, (uint)entry.Length);
            // Revision 0x0200 and type 0x0002 are the WIN_CERTIFICATE values for revision 2.0 and
            // PKCS signed data.
            BinaryPrimitives.WriteUInt16LittleEndian(entry.AsSpan(4), 0x0200);
            BinaryPrimitives.WriteUInt16LittleEndian(entry.AsSpan(6), 0x0002);
            var bytes = file.ToArray();
            // The directory's offset points at the current end of the file, which is the logical
            // content end the reader stops at.
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(CertificateEntryOffset), (uint)bytes.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(CertificateEntryOffset + 4), (uint)entry.Length);
            return [.. bytes, .. entry];
        }

        return file.ToArray();
    }

    /// <summary>MZ header, PE signature, COFF header and a PE32+ optional header with 16 data directories.</summary>
    private static byte[] BaseImage()
    {
        var image = new byte[BaseLength];
        image[0] = (byte)'M';
        image[1] = (byte)'Z';
        // e_lfanew points to the PE signature at offset 64.
        BinaryPrimitives.WriteUInt32LittleEndian(image.AsSpan(60), 64);
        "PE\0\0"u8.CopyTo(image.AsSpan(64));
        // SizeOfOptionalHeader covers 112 fixed bytes plus 16 directories of 8 bytes each.
        BinaryPrimitives.WriteUInt16LittleEndian(image.AsSpan(64 + 4 + 16), 112 + 16 * 8);
        // 0x020B marks a PE32+ optional header.
        BinaryPrimitives.WriteUInt16LittleEndian(image.AsSpan(OptionalHeaderOffset), 0x020B);
        BinaryPrimitives.WriteUInt32LittleEndian(image.AsSpan(OptionalHeaderOffset + 108), 16);
        return image;
    }
}
