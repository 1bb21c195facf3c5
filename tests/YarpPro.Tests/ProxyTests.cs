/*
 * Forwards a request through a catch-all route to an in-process backend and checks that the
 * backend's answer, which echoes the path, comes back.
 */
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace YarpPro.Tests;

public class ProxyTests
{
    [Fact]
    public async Task ARequestThatMatchesARouteComesBackFromItsClusterDestination()
    {
        await using var backend = await YarpProProcess.StartBackend();
        using var proxy = new YarpProProcess(YarpProProcess.Route("all", "{**catch-all}", backend.Urls.Single()));

        Assert.Equal("backend /some/page", await proxy.Client.GetStringAsync("/some/page"));
    }
}
