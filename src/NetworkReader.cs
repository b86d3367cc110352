using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace HardwareShared;

/// <summary>
/// One-shot TCP read for status-poll patterns: open socket → optional initial write (e.g.
/// "READ\r\n" or "ESC/POS select-status-byte" command) → accumulate ASCII response until
/// a line end arrives, timeout expires or the peer closes the stream.
/// </summary>
public static class NetworkReader
{
    /// <summary>
    /// Open TCP connection to ip:port, optionally write 'poll' bytes first, then read until
    /// a line end arrives, timeoutMs elapses or stream returns 0 bytes. Returns the ASCII-decoded response.
    /// Returns null if the connection failed within 5 seconds; empty string if no response.
    /// </summary>
    public static async Task<string> QueryAsync(string ip, int port, byte[] poll, int timeoutMs)
    {
        using var client = new TcpClient();
        var connectTask = client.ConnectAsync(ip, port);
        // The connect gets a fixed 5 s, separate from timeoutMs; a timeout or failed connect
        // returns null.
        var connectWinner = await Task.WhenAny(connectTask, Task.Delay(5000));
        if (connectWinner != connectTask || !client.Connected) return null;
        await connectTask;

        using var stream = client.GetStream();
        if (poll != null && poll.Length > 0)
        {
            await stream.WriteAsync(poll, 0, poll.Length);
            await stream.FlushAsync();
        }

        var sb = new StringBuilder();
        var buffer = new byte[256];
        // timeoutMs bounds the whole read loop, not each read: with 1000, three slow chunks still
        // share 1000 ms.
        using var cts = new CancellationTokenSource(timeoutMs);
        try
        {
            while (!cts.IsCancellationRequested)
            {
                var readTask = stream.ReadAsync(buffer, 0, buffer.Length, cts.Token);
                // The delay shares the token, so cancellation ends both tasks and the
                // OperationCanceledException is caught below.
                var winner = await Task.WhenAny(readTask, Task.Delay(timeoutMs, cts.Token));
                if (winner != readTask) break;
                var n = await readTask;
                // 0 bytes means the peer closed the stream.
                if (n <= 0) break;
                sb.Append(Encoding.ASCII.GetString(buffer, 0, n));
                // Stops at the first CR or LF; the line end stays in the result, along with any
                // bytes after it in the same chunk.
                if (sb.ToString().Contains('\n') || sb.ToString().Contains('\r')) break;
            }
        }
        catch (OperationCanceledException) { }
        // Data read before a timeout is still returned; an empty string if nothing arrived.
        return sb.ToString();
    }
}
