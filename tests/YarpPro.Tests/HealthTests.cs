/*
 * Starts the proxy with different HealthChecks settings and checks on which path and host its
 * health endpoint answers "Healthy" and where it answers 404 instead.
 */
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace YarpPro.Tests;

public class HealthTests
{
    [Fact]
    public async Task AnswersHealthyOnItsDefaultPathOnlyWhenEnabled()
    {
        // Each process is disposed before the next starts, so the two runs do not overlap.
        using (var proxy = new YarpProProcess("HealthChecks:Enable=true"))
        {
            // GetStringAsync throws on a non-success status, so this also asserts a success
            // answer.
            Assert.Equal("Healthy", await proxy.Client.GetStringAsync("/yarp/health"));
        }

        using (var proxy = new YarpProProcess("HealthChecks:Enable=false"))
        {
            Assert.Equal(HttpStatusCode.NotFound, (await proxy.Get("/yarp/health")).StatusCode);
        }
    }

    [Fact]
    public async Task CheckPathMovesItAndRequireHostAnswersOnlyThatHost()
    {
        using var proxy = new YarpProProcess("HealthChecks:Enable=true", "HealthChecks:CheckPath=/status",
            "HealthChecks:RequireHost=health.example");

        var answer = await proxy.Get("/status", headers => headers.Host = "health.example");
        Assert.Equal("Healthy", await answer.Content.ReadAsStringAsync());
        // The same path asked for under another Host falls through to 404.
        Assert.Equal(HttpStatusCode.NotFound, (await proxy.Get("/status", headers => headers.Host = "other.example")).StatusCode);
        // Once CheckPath moves the endpoint, the default path is not served even to the required
        // host.
        Assert.Equal(HttpStatusCode.NotFound, (await proxy.Get("/yarp/health", headers => headers.Host = "health.example")).StatusCode);
    }
}
