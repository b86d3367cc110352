/*
 * Exercises the cash drawer driver, the network query reader, the PDF downloader and the app
 * lifecycle flags against a fake transport and loopback sockets. The recording Transport logs
 * every send and returns whatever its delegate decides, so a test can make a send succeed, be
 * refused or throw. RunDrawer routes each command through HardwareDriverResolver with a fixed
 * network path and correlation id "c-1", so responses can be checked against both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using DBModel;
using DBModel.DTO;
using DBModel.Enums;
using HardwareShared.Drivers;
using Xunit;

namespace HardwareShared.Tests;

public class DeviceTests
{
    /// <summary>
    /// SendAsync is not async, so a throwing delegate throws straight out of the call rather than
    /// returning a faulted task.
    /// </summary>
    sealed class Transport(Func<string, byte[], bool> send) : IRawHardwareTransport
    {
        public List<(string Path, byte[] Data)> Sent { get; } = new();

        public Task<bool> SendAsync(string connectionPath, byte[] data)
        {
            // The send is recorded before the delegate runs, so even a send that throws shows up
            // in Sent.
            Sent.Add((connectionPath, data));
            return Task.FromResult(send(connectionPath, data));
        }
    }

    static Task<HardwareResponseDTO> RunDrawer(IRawHardwareTransport transport, HardwareActionType action)
    {
        var resolver = new HardwareDriverResolver([new CashDrawerDriver(transport)]);
        var device = new HardwareDeviceDTO { ConnectionPath = "NET|127.0.0.1:9100|Drawer" };
        return resolver.Resolve(HardwareDeviceType.CashDrawer)!
            .ExecuteAsync(device, new HardwareCommandDTO { CorrelationId = "c-1", Action = action });
    }

    [Fact]
    public async Task DrawerOpenSendsThePulseToTheDevicePath()
    {
        var transport = new Transport((_, _) => true);

        var resp = await RunDrawer(transport, HardwareActionType.Open);

        Assert.True(resp.Success);
        Assert.Equal("c-1", resp.CorrelationId);
        var sent = Assert.Single(transport.Sent);
        Assert.Equal("NET|127.0.0.1:9100|Drawer", sent.Path);
        // Open must produce exactly one send, which carries the EscPosCommands.DrawerOpen bytes to
        // the device's own path.
        Assert.Equal(EscPosCommands.DrawerOpen, sent.Data);
    }

    [Fact]
    public async Task DrawerFailuresGiveAnErrorAndTestSendsNothing()
    {
        var refused = await RunDrawer(new Transport((_, _) => false), HardwareActionType.Open);
        Assert.False(refused.Success);
        Assert.NotNull(refused.Error);

        // The exception message becomes Error, and the correlation id is still echoed in the
        // failed response.
        var thrown = await RunDrawer(new Transport((_, _) => throw new IOException("port gone")), HardwareActionType.Open);
        Assert.False(thrown.Success);
        Assert.Equal("port gone", thrown.Error);
        Assert.Equal("c-1", thrown.CorrelationId);

        // An action value outside the enum is answered with a failure instead of an exception.
        var unknown = await RunDrawer(new Transport((_, _) => true), (HardwareActionType)99);
        Assert.False(unknown.Success);
        Assert.NotNull(unknown.Error);

        var idle = new Transport((_, _) => true);
        // Test reports success without touching the transport, so Sent stays empty.
        Assert.True((await RunDrawer(idle, HardwareActionType.Test)).Success);
        Assert.Empty(idle.Sent);

        // A resolver built with no drivers returns null for any device type.
        Assert.Null(new HardwareDriverResolver([]).Resolve(HardwareDeviceType.CashDrawer));
    }

    [Fact]
    public async Task NetworkQueryReadsTheReplyLine()
    {
        // Port 0 lets the operating system choose a free port, which is read back on the next
        // lines.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var peer = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var buffer = new byte[64];
            var n = await stream.ReadAsync(buffer);
            Assert.Equal("READ\r\n", Encoding.ASCII.GetString(buffer, 0, n));
            await stream.WriteAsync(Encoding.ASCII.GetBytes("12.50 kg\r\n"));
            // The peer keeps the connection open after answering, so the reader gets the reply
            // while the socket is still open.
            await Task.Delay(500);
        });

        var reply = await NetworkReader.QueryAsync("127.0.0.1", port, Encoding.ASCII.GetBytes("READ\r\n"), 3000);

        Assert.Equal("12.50 kg\r\n", reply);
        await peer;
        listener.Stop();
    }

    [Fact]
    public async Task NetworkQueryGivesNullWhenClosedAndEmptyWhenSilent()
    {
        // The first query connects through the listener's backlog even though nothing accepts it,
        // hears nothing within 300 ms and gets an empty string. Once the listener is stopped, the
        // connect is refused and the reader returns null. Both calls pass no request bytes.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;

        // Accepted but never answered.
        Assert.Equal("", await NetworkReader.QueryAsync("127.0.0.1", port, null!, 300));

        listener.Stop();
        Assert.Null(await NetworkReader.QueryAsync("127.0.0.1", port, null!, 300));
    }

    [Fact]
    public async Task PdfDownloadStoresTheServedBytes()
    {
        using var server = new LocalHttpServer();
        var pdf = Encoding.ASCII.GetBytes("%PDF-1.4 test");
        server.Files["/ticket.pdf"] = pdf;

        var path = await PdfDownloader.DownloadAsync(server.BaseUrl + "/ticket.pdf");

        // The download lands in a folder named TempPrint_HardwareHub, and the test deletes the
        // file afterwards.
        Assert.Equal("TempPrint_HardwareHub", Path.GetFileName(Path.GetDirectoryName(path)));
        Assert.Equal(pdf, await File.ReadAllBytesAsync(path));
        File.Delete(path);
        // An empty url yields null instead of throwing.
        Assert.Null(await PdfDownloader.DownloadAsync(""));
    }

    [Fact]
    public void ResumedFiresOnceOnReturnToForeground()
    {
        var count = 0;
        Action handler = () => count++;
        AppLifecycle.Resumed += handler;
        try
        {
            // Only the background-to-foreground change fires Resumed; the second MarkForeground,
            // made while already in the foreground, adds nothing, so the count is 1.
            AppLifecycle.MarkBackground();
            AppLifecycle.MarkForeground();
            AppLifecycle.MarkForeground();
        }
        finally { AppLifecycle.Resumed -= handler; }

        Assert.Equal(1, count);
        Assert.True(AppLifecycle.IsForeground);
    }
}
