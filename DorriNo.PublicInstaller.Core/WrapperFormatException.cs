namespace DorriNo.PublicInstaller.Core;

/// <summary>Raised when a wrapper overlay, binding, or signature is malformed; carries a stable failure code.</summary>
public sealed class WrapperFormatException : IOException
{
    public WrapperFormatException(string failureCode, string message)
        : base(message)
    {
        // Every failure must carry a non-blank code, because callers distinguish failures by code
        // rather than by message.
        ArgumentException.ThrowIfNullOrWhiteSpace(failureCode);
        FailureCode = failureCode;
    }

    public string FailureCode { get; }
}
