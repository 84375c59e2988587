namespace Mivarel.Agent.Core;

/// <summary>Bounded reads: loopback network input is untrusted, so nothing may buffer unbounded.</summary>
public static class StreamLimits
{
    /// <summary>Copy at most maxBytes; more throws InvalidDataException instead of buffering it all.</summary>
    public static async Task<long> CopyAsync(Stream src, Stream dst, long maxBytes, CancellationToken ct)
    {
        var buf = new byte[80 * 1024];
        long total = 0;
        int read;
        while ((read = await src.ReadAsync(buf, ct)) > 0)
        {
            total += read;
            // Checked before writing, so at most maxBytes reach dst; a body of exactly maxBytes is
            // allowed.
            if (total > maxBytes)
                throw new InvalidDataException($"Body larger than {maxBytes} bytes");
            await dst.WriteAsync(buf.AsMemory(0, read), ct);
        }
        return total;
    }

    public static async Task<string> ReadStringAsync(Stream src, long maxBytes, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        await CopyAsync(src, ms, maxBytes, ct);
        // GetBuffer avoids a copy but is longer than the data, so the length must bound the
        // decode.
        return System.Text.Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
    }
}
