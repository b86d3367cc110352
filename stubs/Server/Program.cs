// Stand-in for the hub's update directory server and for a network printer / cash drawer.
//   dotnet run --project stubs/Server -- <folder> [httpPort] [rawPort]    (defaults 5080 and 9100)
// HTTP on 127.0.0.1:httpPort: GET /api/Updates/CheckAsync?app=A&platform=P offers the file
// A-P-<code>.<ext> of <folder> with the highest code; any other GET serves that file of <folder>.
// Raw TCP on 127.0.0.1:rawPort: prints each chunk received as hex and echoes it back.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

var folder = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
var httpPort = args.Length > 1 ? int.Parse(args[1]) : 5080;
var rawPort = args.Length > 2 ? int.Parse(args[2]) : 9100;

var raw = new TcpListener(IPAddress.Loopback, rawPort);
raw.Start();
_ = Task.Run(async () =>
{
    while (true)
    {
        var client = await raw.AcceptTcpClientAsync();
        _ = Task.Run(async () =>
        {
            using (client)
            {
                var stream = client.GetStream();
                var buffer = new byte[4096];
                int n;
                while ((n = await stream.ReadAsync(buffer)) > 0)
                {
                    Console.WriteLine($"raw {client.Client.RemoteEndPoint}: {Convert.ToHexString(buffer, 0, n)}");
                    await stream.WriteAsync(buffer.AsMemory(0, n));
                }
            }
        });
    }
});

var http = new HttpListener();
http.Prefixes.Add($"http://127.0.0.1:{httpPort}/");
http.Start();
Console.WriteLine($"Serving {folder} on http://127.0.0.1:{httpPort}/, raw port {rawPort}");

while (true)
{
    var context = await http.GetContextAsync();
    var request = context.Request;
    var response = context.Response;
    Console.WriteLine($"{request.HttpMethod} {request.RawUrl}");
    try
    {
        if (request.Url!.AbsolutePath == "/api/Updates/CheckAsync")
        {
            var prefix = $"{request.QueryString["app"]}-{request.QueryString["platform"]}-";
            var best = Directory.GetFiles(folder)
                .Select(path => Path.GetFileName(path))
                .Where(name => name.StartsWith(prefix, StringComparison.Ordinal))
                .Select(name => (Name: name, Ok: int.TryParse(name[prefix.Length..].Split('.')[0], out var code), Code: code))
                .Where(f => f.Ok)
                .OrderByDescending(f => f.Code)
                .FirstOrDefault();
            object answer = new { result = false };
            if (best.Name is not null)
            {
                // One read gives both the hash and the size of the file as it is now.
                var bytes = await File.ReadAllBytesAsync(Path.Combine(folder, best.Name));
                answer = new
                {
                    result = true,
                    data = new
                    {
                        code = best.Code,
                        url = "/" + best.Name,
                        sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
                        size = bytes.LongLength
                    }
                };
            }
            response.ContentType = "application/json";
            await response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(answer));
        }
        else
        {
            var file = Path.Combine(folder, Path.GetFileName(Uri.UnescapeDataString(request.Url.AbsolutePath)));
            if (File.Exists(file))
                await response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(file));
            else
                response.StatusCode = 404;
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine(ex.Message);
        response.StatusCode = 500;
    }
    response.Close();
}
