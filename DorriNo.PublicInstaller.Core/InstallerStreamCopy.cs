/*
 * Copies a whole source stream into a destination through one pooled 128 KiB buffer. Cancellation
 * is checked before every read and again before every write, and the running byte total is
 * reported after each write. The buffer goes back to the shared pool even when a read, write,
 * progress callback or cancellation throws.
 */
using System.Buffers;

namespace DorriNo.PublicInstaller.Core;

/// <summary>
/// Copies a hash-verified installation stream.
/// </summary>
public static class InstallerStreamCopy
{
    /// <summary>
    /// Copies the complete source stream without owning or disposing either endpoint.
    /// </summary>
    public static long Copy(
        Stream source, Stream destination, Action<long> progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(progress);
        var buffer = ArrayPool<byte>.Shared.Rent(128 * 1024);
        try
        {
            long total = 0;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The count is fixed at 128 KiB even if the pool returns a larger array; a
                // zero-byte read is treated as end of stream.
                int read = source.Read(buffer, 0, 128 * 1024);
                if (read == 0)
                {
                    break;
                }

                cancellationToken.ThrowIfCancellationRequested();
                destination.Write(buffer, 0, read);
                total += read;
                progress(total);
            }

            return total;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }
}
