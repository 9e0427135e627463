using System.Buffers.Binary;
using System.Security.Cryptography;

namespace DorriNo.PublicInstaller.Core.Tests;

public class WrapperOverlayReaderTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ReadsAndVerifiesTheSignedOverlay(bool certificate)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var archive = TestWrapper.Archive(key);
        var binding = TestWrapper.Binding(archive, key);
        using var stream = new MemoryStream(TestWrapper.Build(archive, key, binding, certificate));
        stream.Position = 3;

        var overlay = WrapperOverlayReader.ReadAndValidate(stream);

        Assert.Equal(binding, overlay.Binding);
        Assert.Equal(WrapperBindingCodec.EncodeCanonical(binding), overlay.CanonicalBindingBytes);
        Assert.Equal(64, overlay.DetachedSignature.Length);
        Assert.Equal(3, stream.Position);
        WrapperBindingSignatureVerifier.VerifyEcdsaP256(overlay.CanonicalBindingBytes, overlay.DetachedSignature, key);
    }

    [Theory]
    [InlineData("flipped-archive-byte", "archive-hash")]
    [InlineData("second-footer-in-archive", "footer-duplicate")]
    [InlineData("binding-names-other-archive", "binding-archive-mismatch")]
    [InlineData("certificate-before-eof", "pe-certificate-trailing-data")]
    [InlineData("sections-not-contiguous", "footer-layout")]
    public void RefusesATamperedWrapper(string tampering, string failureCode)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var archive = TestWrapper.Archive(key);
        var binding = TestWrapper.Binding(archive, key);
        byte[] wrapper;
        switch (tampering)
        {
            case "flipped-archive-byte":
                wrapper = TestWrapper.Build(archive, key, binding);
                wrapper[TestWrapper.BaseLength + 100] ^= 1;
                break;
            case "second-footer-in-archive":
                // A footer that decodes at its own offset: archive of 10 bytes, binding and
                // signature of one byte each, then the footer at 524.
                var inner = new WrapperOverlayFooter(
                    TestWrapper.BaseLength,
                    new WrapperSection(512, 10, new byte[32]),
                    new WrapperSection(522, 1, new byte[32]),
                    new WrapperSection(523, 1, new byte[32])).Encode();
                archive = [.. new byte[12], .. inner, .. archive];
                wrapper = TestWrapper.Build(archive, key, TestWrapper.Binding(archive, key));
                break;
            case "binding-names-other-archive":
                wrapper = TestWrapper.Build(archive, key, binding with { ArchiveSha256 = new string('c', 64) });
                break;
            case "certificate-before-eof":
                wrapper = [.. TestWrapper.Build(archive, key, binding, certificate: true), 0];
                break;
            default:
                wrapper = TestWrapper.Build(archive, key, binding);
                var bindingOffset = wrapper.AsSpan(wrapper.Length - WrapperOverlayFooter.EncodedSize + 72);
                BinaryPrimitives.WriteInt64LittleEndian(bindingOffset, BinaryPrimitives.ReadInt64LittleEndian(bindingOffset) + 1);
                break;
        }

        var exception = Assert.Throws<WrapperFormatException>(() => WrapperOverlayReader.ReadAndValidate(new MemoryStream(wrapper)));
        Assert.Equal(failureCode, exception.FailureCode);
    }

    [Theory]
    [InlineData("another-key")]
    [InlineData("70-bytes")]
    public void RefusesASignatureThatTheTrustedKeyDidNotMake(string signature)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var bindingBytes = WrapperBindingCodec.EncodeCanonical(TestWrapper.Binding([1, 2, 3], key));
        var signed = (signature == "another-key" ? otherKey : key)
            .SignData(bindingBytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        if (signature == "70-bytes")
        {
            signed = [.. signed, .. new byte[6]];
        }

        var exception = Assert.Throws<WrapperFormatException>(() => WrapperBindingSignatureVerifier.VerifyEcdsaP256(bindingBytes, signed, key));
        Assert.Equal("binding-signature", exception.FailureCode);
    }
}
