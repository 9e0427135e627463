using System.Security.Cryptography;
using System.Text;

namespace DorriNo.PublicInstaller.Core.Tests;

public class WrapperBindingCodecTests
{
    private static readonly WrapperBinding Binding = TestWrapper.Binding([1, 2, 3], ECDsa.Create(ECCurve.NamedCurves.nistP256));

    [Fact]
    public void ParsesTheCanonicalEncodingBack()
    {
        Assert.Equal(Binding, WrapperBindingCodec.ParseCanonical(WrapperBindingCodec.EncodeCanonical(Binding)));
    }

    [Theory]
    [InlineData("added-space", "binding-noncanonical")]
    [InlineData("swapped-fields", "binding-field-order")]
    [InlineData("repeated-field", "binding-duplicate-field")]
    [InlineData("uppercase-digest", "binding-digest")]
    [InlineData("last-field-left-out", "binding-missing-field")]
    public void RefusesAnyOtherSpelling(string change, string failureCode)
    {
        var json = Encoding.UTF8.GetString(WrapperBindingCodec.EncodeCanonical(Binding));
        // No binding value holds a comma, so the object splits into its ten fields.
        var fields = json[1..^1].Split(',');
        json = change switch
        {
            "added-space" => json.Replace(",", ", "),
            "swapped-fields" => Join([fields[1], fields[0], .. fields[2..]]),
            "repeated-field" => Join([fields[0], .. fields]),
            "uppercase-digest" => json.Replace(Binding.ArchiveSha256, Binding.ArchiveSha256.ToUpperInvariant()),
            _ => Join(fields[..^1]),
        };

        var exception = Assert.Throws<WrapperFormatException>(() => WrapperBindingCodec.ParseCanonical(Encoding.UTF8.GetBytes(json)));
        Assert.Equal(failureCode, exception.FailureCode);

        static string Join(string[] fields) => "{" + string.Join(',', fields) + "}";
    }
}
