/*
 * Reads and writes typed, length-prefixed frames over one pipe stream. Writers share a
 * SemaphoreSlim so each header and payload go out together, and writers never throw.
 * ReadFrameAsync takes no lock, so only one reader may consume a stream at a time.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace NetWorks.Services;

/// <summary>
/// Frame format (both directions):
///   byte    Type    (see constants below)
///   int32   Length  (little-endian)
///   byte[]  Payload (Length bytes)
/// </summary>
internal static class TerminalProtocol
{
    /// <summary>
    /// On this side Launch, Resize and Kill are only sent, Exited is only received, and Data flows
    /// both ways.
    /// </summary>
    public const byte Launch = 1;
    public const byte Data = 2;
    public const byte Resize = 3;
    public const byte Exited = 4;
    public const byte Kill = 5;

    /// <summary>
    /// Cancellation, a disposed lock or any write error returns silently, possibly after a partial
    /// frame. Example: a Data frame with bytes 6C 73 0D goes out as 02 03 00 00 00 6C 73 0D.
    /// </summary>
    public static async Task WriteFrameAsync(System.IO.Stream stream, byte type, byte[] payload, System.Threading.SemaphoreSlim writeLock, System.Threading.CancellationToken ct = default)
    {
        try
        {
            await writeLock.WaitAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            // Cancellation
            return;
        }

        try
        {
            var header = new byte[5];
            header[0] = type;
            BitConverter.GetBytes(payload.Length).CopyTo(header, 1);

            await stream.WriteAsync(header, 0, 5, ct).ConfigureAwait(false);
            if (payload.Length > 0)
            {
                await stream.WriteAsync(payload, 0, payload.Length, ct).ConfigureAwait(false);
            }
            await stream.FlushAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            // Drop it if the pipe is broken.
        }
        finally
        {
            // Guarded because Dispose may dispose the lock while a write holds it.
            try { writeLock.Release(); }
            catch { }
        }
    }

    /// <summary>
    /// Returns null only when the stream ends before the first header byte; the type byte is passed
    /// through unchecked.
    /// </summary>
    public static async Task<(byte Type, byte[] Payload)?> ReadFrameAsync(System.IO.Stream stream, System.Threading.CancellationToken ct = default)
    {
        var header = new byte[5];
        int headerRead = await ReadExactAsync(stream, header, 0, 5, ct).ConfigureAwait(false);

        if (headerRead == 0) return null; // Gracefully closed

        byte type = header[0];
        int length = BitConverter.ToInt32(header, 1);
        byte[] payload = length == 0 ? Array.Empty<byte>() : new byte[length];

        if (length > 0)
        {
            if (await ReadExactAsync(stream, payload, 0, length, ct).ConfigureAwait(false) == 0) throw new IOException("Pipe closed mid-message.");
        }

        return (type, payload);
    }

    /// <summary>
    /// Pipe reads may return fewer bytes than asked, hence the loop. It returns 0 if the stream
    /// ends before any byte, and throws IOException if it ends part way.
    /// </summary>
    private static async Task<int> ReadExactAsync(System.IO.Stream stream, byte[] buffer, int offset, int count, System.Threading.CancellationToken ct)
    {
        int total = 0;
        while (total < count)
        {
            int read = await stream.ReadAsync(buffer, offset + total, count - total, ct).ConfigureAwait(false);
            if (read == 0)
            {
                if (total == 0) return 0; // Clean close
                throw new IOException("Pipe closed mid-message.");
            }
            total += read;
        }
        return total;
    }
}
