using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Braverio.PosHost.Host;

// A receipt printer on the network, named by its IP address and an optional port
// ("192.0.2.10" or "192.0.2.10:9100"). It takes raw ESC/POS bytes over TCP, with no Windows
// driver in between.
public static partial class NetworkPrinter
{
    /// <summary>The raw printing port of network receipt printers.</summary>
    const int DefaultPort = 9100;

    /// <summary>
    /// Long enough for a printer waking up, short enough that the till does not hang on one that
    /// is switched off.
    /// </summary>
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    /// <summary>A Windows queue name is never an address, so it stays a queue.</summary>
    public static bool IsNetwork(string printer) => EndPoint(printer) is not null;

    // A printer that cannot be reached or does not take every byte throws, so a job it never
    // accepted does not look printed.
    public static void Send(string printer, byte[] data)
    {
        var endPoint = EndPoint(printer) ?? throw new ArgumentException($"\"{printer}\" is not a network printer");
        using var socket = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
        {
            SendTimeout = (int)Timeout.TotalMilliseconds,
        };
        try
        {
            using var cancel = new CancellationTokenSource(Timeout);
            socket.ConnectAsync(endPoint, cancel.Token).AsTask().GetAwaiter().GetResult();
        }
        catch (Exception e) when (e is SocketException or OperationCanceledException)
        {
            throw new InvalidOperationException($"Printer \"{printer}\" could not be opened ({e.Message})");
        }
        try
        {
            // NetworkStream.Write goes on until every byte is taken, or throws.
            using var stream = new NetworkStream(socket);
            stream.Write(data);
        }
        catch (IOException e)
        {
            throw new InvalidOperationException($"Printer \"{printer}\" refused the job ({e.Message})");
        }
    }

    static IPEndPoint? EndPoint(string printer)
    {
        var match = Address().Match(printer);
        if (!match.Success || !IPAddress.TryParse(match.Groups[1].Value, out var address))
            return null;
        if (!match.Groups[2].Success)
            return new IPEndPoint(address, DefaultPort);
        return ushort.TryParse(match.Groups[2].Value, out var port) && port > 0 ? new IPEndPoint(address, port) : null;
    }

    [GeneratedRegex(@"^(\d{1,3}(?:\.\d{1,3}){3})(?::(\d{1,5}))?$")]
    private static partial Regex Address();
}
