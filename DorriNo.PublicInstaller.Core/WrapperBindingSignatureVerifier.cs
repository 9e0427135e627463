/*
 * Checks a detached signature over canonical binding bytes against a caller-supplied ECDSA key,
 * accepting only a 256-bit key on the P-256 named curve and a 64-byte signature in IEEE P1363
 * r-then-s form. It returns normally on success and otherwise throws WrapperFormatException with
 * the binding-signature code.
 */
using System.Security.Cryptography;

namespace DorriNo.PublicInstaller.Core;

/// <summary>Verifies the wrapper's detached ECDSA P-256 SHA-256 signature in isolated platform code.</summary>
public static class WrapperBindingSignatureVerifier
{
    /// <summary>
    /// Two 32-byte integers, r then s, as the fixed-field format gives for a 256-bit curve.
    /// </summary>
    public const int P256SignatureSize = 64;

    /// <summary>Verifies exact canonical binding bytes with an already-validated, explicitly trusted P-256 key.</summary>
    public static void VerifyEcdsaP256(
        ReadOnlySpan<byte> canonicalBindingBytes,
        ReadOnlySpan<byte> detachedSignature,
        ECDsa trustedPublicKey)
    {
        ArgumentNullException.ThrowIfNull(trustedPublicKey);
        // A signature of any other length, including a DER-encoded one, is rejected before the key
        // is used.
        if (canonicalBindingBytes.IsEmpty || detachedSignature.Length != P256SignatureSize)
        {
            throw new WrapperFormatException("binding-signature", "The binding or detached signature is empty.");
        }

        try
        {
            // Only public parameters are exported, to read the curve identifier; the OID string
            // compared below is the P-256 named-curve identifier.
            var parameters = trustedPublicKey.ExportParameters(false);
            if (trustedPublicKey.KeySize != 256 ||
                !string.Equals(parameters.Curve.Oid.Value, "1.2.840.10045.3.1.7", StringComparison.Ordinal) ||
                !trustedPublicKey.VerifyData(
                    canonicalBindingBytes,
                    detachedSignature,
                    HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            {
                throw SignatureFailure();
            }
        }
        catch (CryptographicException)
        {
            // Cryptographic errors map to the same failure as a wrong signature, so callers see
            // one code.
            throw SignatureFailure();
        }
    }

    private static WrapperFormatException SignatureFailure() => new(
        "binding-signature",
        "The detached binding signature is not valid for the trusted P-256 key.");
}
