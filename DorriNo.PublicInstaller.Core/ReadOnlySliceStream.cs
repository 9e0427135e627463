namespace DorriNo.PublicInstaller.Core;

/// <summary>
/// A read-only, seekable view of <c>length</c> bytes of a seekable stream starting at <c>offset</c>.
/// The view keeps its own position and seeks the inner stream before each read, so several views
/// can share one inner stream.
/// </summary>
public sealed class ReadOnlySliceStream : Stream
{
    private readonly Stream inner;
    private readonly long start;
    private readonly long length;
    private readonly bool leaveOpen;
    private long position;

    public ReadOnlySliceStream(Stream inner, long offset, long length, bool leaveOpen)
    {
        ArgumentNullException.ThrowIfNull(inner);
        this.inner = inner;
        start = offset;
        this.length = length;
        this.leaveOpen = leaveOpen;
    }

    public override bool CanRead => true;

    public override bool CanSeek => true;

    public override bool CanWrite => false;

    public override long Length => length;

    public override long Position
    {
        get => position;
        set
        {
            ArgumentOutOfRangeException.ThrowIfNegative(value);
            position = value;
        }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        ValidateBufferArguments(buffer, offset, count);
        return Read(buffer.AsSpan(offset, count));
    }

    public override int Read(Span<byte> buffer)
    {
        // Reads stop at the end of the slice, whatever follows it in the inner stream.
        var remaining = length - position;
        if (remaining <= 0 || buffer.IsEmpty)
        {
            return 0;
        }

        if (buffer.Length > remaining)
        {
            buffer = buffer[..(int)remaining];
        }

        inner.Position = start + position;
        var read = inner.Read(buffer);
        position += read;
        return read;
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        Position = origin switch
        {
            SeekOrigin.Begin => offset,
            SeekOrigin.Current => position + offset,
            SeekOrigin.End => length + offset,
            _ => throw new ArgumentOutOfRangeException(nameof(origin)),
        };
        return position;
    }

    public override void Flush()
    {
    }

    public override void SetLength(long value) => throw new NotSupportedException("The slice is read-only.");

    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException("The slice is read-only.");

    protected override void Dispose(bool disposing)
    {
        if (disposing && !leaveOpen)
        {
            inner.Dispose();
        }

        base.Dispose(disposing);
    }
}
