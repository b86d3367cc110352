// Runs each job of HardwareShared from the command line: dotnet run --project example -- <command> ...
using System.Net.Sockets;
using System.Text;
using DBModel;
using DBModel.DTO;
using DBModel.Enums;
using HardwareShared;
using HardwareShared.Drivers;
using HardwareShared.Stubs;
using HardwareShared.Updates;

// Dispatches the first command-line argument to one library call and prints its outcome. The exit
// code is 0 after a known command and 1 for a missing or unknown command or for any exception,
// whose message is printed. One TcpTransport serves both the ticket and drawer commands. It
// reaches only network printer paths, which it parses back with AndroidPrinterPath, and it opens a
// new TCP connection for each send.
var transport = new TcpTransport();
try
{
    // With no arguments ElementAtOrDefault gives null, which falls to the usage text. A missing
    // later argument makes args[n] throw instead, which the catch below reports as an error.
    switch (args.ElementAtOrDefault(0))
    {
        case "printers":
            foreach (var printer in await HardwareDiscovery.GetInstalledDevicesAsync())
                Console.WriteLine($"{printer.Name} | {printer.Path}");
            break;

        case "path":
            var kind = AndroidPrinterPath.GetKind(args[1]);
            // Unknown paths have no parsed detail, so detail stays null and prints as "(no
            // details)".
            object? detail = kind switch
            {
                PrinterTransportKind.Bluetooth => AndroidPrinterPath.GetBluetoothMac(args[1]),
                PrinterTransportKind.Usb => AndroidPrinterPath.GetUsbIds(args[1]),
                PrinterTransportKind.Network => AndroidPrinterPath.GetNetworkEndpoint(args[1]),
                _ => null
            };
            Console.WriteLine($"{kind} {detail?.ToString() ?? "(no details)"}");
            break;

        case "ticket":
            // The ticket command builds a NET path from the ip and port only so that TcpTransport
            // can parse the endpoint back out of it.
            var ticketPath = AndroidPrinterPath.FormatNetwork(args[1], int.Parse(args[2]), "Example");
            var sent = await transport.SendAsync(ticketPath, EscPosCommands.BuildTextTicket(args[3]));
            Console.WriteLine($"{ticketPath}: sent {sent}");
            break;

        case "drawer":
            var resolver = new HardwareDriverResolver([new CashDrawerDriver(transport)]);
            // Enum.Parse throws on a name outside Test, Status and Open, and the catch reports it;
            // a numeric string such as "99" parses to an undefined action instead.
            var command = new HardwareCommandDTO { CorrelationId = Guid.NewGuid().ToString("N"), Action = Enum.Parse<HardwareActionType>(args[2]) };
            // The null-forgiving operator relies on the one CashDrawerDriver answering to
            // CashDrawer; a resolver without a matching driver returns null.
            var response = await resolver.Resolve(HardwareDeviceType.CashDrawer)!
                .ExecuteAsync(new HardwareDeviceDTO { ConnectionPath = args[1] }, command);
            Console.WriteLine($"CorrelationId {response.CorrelationId}, Success {response.Success}, Error {response.Error}");
            break;

        case "query":
            // The optional fifth argument sets the read timeout in milliseconds, which is 2000
            // when it is absent.
            var timeoutMs = args.Length > 4 ? int.Parse(args[4]) : 2000;
            // CR LF is appended so the device receives a terminated line. A failed connection
            // gives a null reply, and silence gives an empty string.
            var reply = await NetworkReader.QueryAsync(args[1], int.Parse(args[2]), Encoding.ASCII.GetBytes(args[3] + "\r\n"), timeoutMs);
            // CR and LF are shown as escapes so the reply stays on one line; for example, "12.50
            // kg\r\n" prints as 12.50 kg\r\n.
            Console.WriteLine(reply is null ? "no connection" : $"reply: \"{reply.Replace("\r", "\\r").Replace("\n", "\\n")}\"");
            break;

        case "pdf":
            var pdfPath = await PdfDownloader.DownloadAsync(args[1]);
            Console.WriteLine(pdfPath ?? "nothing downloaded");
            if (pdfPath is null) break;
            var escPos = await new EscPosRenderer().RenderPdfToEscPosAsync(pdfPath, 3.15m); // 80 mm paper
            Console.WriteLine(escPos is null ? "ESC/POS: null (no rendering on this platform)" : $"ESC/POS: {escPos.Length} bytes");
            break;

        case "update":
            // This must run before the update service because downloads go under
            // FileSystem.CacheDirectory, which has no implementation on plain .NET until one is
            // registered.
            PlatformFileSystem.Install();
            // AppUpdateOptions takes the app name, the local version code and the directory url,
            // so the arguments are reordered from the command-line order.
            using (var updates = new AppUpdateService(new AppUpdateOptions(args[2], int.Parse(args[3]), args[1])))
            {
                updates.Changed += () => Console.WriteLine($"State {updates.State}, progress {updates.DownloadProgress:P0}, error {updates.LastError}");
                updates.EnsureStarted();
                await updates.CheckNowAsync();
                // Only Available leads to a download; Idle means the server offered no strictly
                // newer code.
                if (updates.State == AppUpdateState.Available)
                    await updates.DownloadAndInstallAsync();
                Console.WriteLine($"Final state {updates.State}");
                // Installing: the updater is running and AppShutdown ends this process after its grace period.
                if (updates.State == AppUpdateState.Installing)
                    await Task.Delay(Timeout.Infinite);
            }
            break;

        default:
            Console.WriteLine("commands: printers | path <printerPath> | ticket <ip> <port> <text> | drawer <printerPath> <Test|Status|Open>");
            Console.WriteLine("          query <ip> <port> <text> [timeoutMs] | pdf <url> | update <directoryUrl> <appName> <localVersionCode>");
            return 1;
    }
    return 0;
}
catch (Exception ex)
{
    Console.WriteLine($"error: {ex.Message}");
    return 1;
}

/// <summary>The caller's transport: raw bytes to a NET| printer path over TCP; other paths are not reachable here.</summary>
sealed class TcpTransport : IRawHardwareTransport
{
    /// <summary>
    /// Returns false without connecting for any path that does not parse as a network endpoint,
    /// such as Bluetooth, USB or unknown paths. Connect and write failures throw to the caller.
    /// </summary>
    public async Task<bool> SendAsync(string connectionPath, byte[] data)
    {
        if (AndroidPrinterPath.GetNetworkEndpoint(connectionPath) is not var (ip, port)) return false;
        // Each send opens its own connection, and disposing it after the write closes it.
        using var client = new TcpClient();
        await client.ConnectAsync(ip, port);
        await client.GetStream().WriteAsync(data);
        return true;
    }
}
