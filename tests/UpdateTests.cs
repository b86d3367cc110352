using System.Text;
using System.Threading.Tasks;
using HardwareShared.Updates;
using Xunit;

namespace HardwareShared.Tests;

public class UpdateTests
{
    static byte[] Manifest(int code, string url, string sha256, long size) => Encoding.UTF8.GetBytes(
        $"{{\"result\":true,\"data\":{{\"code\":{code},\"url\":\"{url}\",\"sha256\":\"{sha256}\",\"size\":{size}}}}}");

    [Fact]
    public async Task CheckOffersOnlyANewerCode()
    {
        using var server = new LocalHttpServer();
        server.Files["/api/Updates/CheckAsync"] = Manifest(8, "/hub-windows-8.zip", "ab", 10);

        using var newer = new AppUpdateService(new AppUpdateOptions("hub", 7, server.BaseUrl));
        await newer.CheckNowAsync();
        Assert.Equal(AppUpdateState.Available, newer.State);
        Assert.Equal(8, newer.Available!.Code);
        Assert.Equal("/hub-windows-8.zip", newer.Available.Url);

        using var same = new AppUpdateService(new AppUpdateOptions("hub", 8, server.BaseUrl));
        await same.CheckNowAsync();
        Assert.Equal(AppUpdateState.Idle, same.State);
        Assert.Null(same.Available);
    }
}
