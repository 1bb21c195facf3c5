using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace YarpPro.Tests;

// Each policy kind has its own copy of the client-group code in Program.cs, so every case runs through both.
public class RateLimitTests
{
    // kind: Fixed or Sliding, the one policy the proxy has, PermitLimit 2, named by the route /limited/.
    // A client address starting with "@" is not sent in the header but connected from.
    private static async Task<int[]> Statuses(string kind, string path, params string[] clientAddresses)
    {
        await using var backend = await YarpProProcess.StartBackend();
        // Index 0 of the FixedPolicies or SlidingPolicies array.
        var policy = $"RateLimitPolicy:{kind}Policies:0:";
        // QueueLimit 0 rejects the third request at once instead of queueing it. A 600-second
        // window does not reset during the test.
        var settings = new[]
            {
                "RealIpHeader=X-Real-IP", policy + "Enable=true", policy + "PolicyName=" + kind,
                policy + "PermitLimit=2", policy + "QueueLimit=0", policy + "WindowSeconds=600",
            }
            .Concat(YarpProProcess.Route("limited", "/limited/{**rest}", backend.Urls.Single(), kind))
            .Concat(YarpProProcess.Route("free", "/free/{**rest}", backend.Urls.Single()))
            .ToArray();
        using var proxy = new YarpProProcess(settings);

        var statuses = new List<int>();
        foreach (var address in clientAddresses)
        {
            // An "@" address is the host the request connects to, on the proxy's HTTP port,
            // instead of loopback.
            var from = address?.StartsWith('@') == true ? address.Substring(1) : null;
            var answer = await proxy.Get(from == null ? path : $"http://{from}:{proxy.Http.Port}{path}", headers =>
            {
                // A null address sends no header, so the request is grouped by its loopback
                // connection.
                if (address != null && from == null) headers.TryAddWithoutValidation("X-Real-IP", address);
            });
            statuses.Add((int)answer.StatusCode);
        }

        return statuses.ToArray();
    }

    [Theory]
    [InlineData("Fixed")]
    [InlineData("Sliding")]
    public async Task TheThirdRequestOfAClientGroupIsRejectedWhileAnotherGroupPasses(string kind)
    {
        // 8.8.x.x is one public group, 9.9.x.x another
        Assert.Equal(new[] { 200, 200, 429, 200 },
            await Statuses(kind, "/limited/page", "8.8.4.4", "8.8.9.9", "8.8.1.1", "9.9.4.4"));
    }

    [Fact]
    public async Task ARouteThatNamesNoPolicyIsNotLimited()
    {
        // The Fixed policy exists, but the free route does not name it.
        Assert.Equal(new[] { 200, 200, 200 }, await Statuses("Fixed", "/free/page", "8.8.4.4", "8.8.4.4", "8.8.4.4"));
    }

    [Theory]
    [InlineData("Fixed")]
    [InlineData("Sliding")]
    public async Task ClientsAreGroupedByTheirAddress(string kind)
    {
        // Every case below goes through one proxy in one run, and counts persist for the window.
        // No two cases may share a group.
        var addresses = new List<string>();
        var expected = new List<int>();
        // the requests pass, but the last, which is the third of its group
        void LastIsRejected(params string[] sent)
        {
            addresses.AddRange(sent);
            // For example, five addresses give 200, 200, 200, 200, 429.
            expected.AddRange(sent.Select((_, i) => i < sent.Length - 1 ? 200 : 429));
        }

        // a LAN address shares its group only with its first three parts
        foreach (var lan in new[] { "10.1", "172.16", "172.31", "192.168" })
        {
            // Only x.1.1, x.1.2 and x.1.3 share the group x.1, so the fifth request is its third.
            LastIsRejected($"{lan}.1.1", $"{lan}.2.1", $"{lan}.3.1", $"{lan}.1.2", $"{lan}.1.3");
        }

        // just outside the LAN ranges, the first two parts make the group
        foreach (var wan in new[] { "172.15", "172.32", "192.169" })
        {
            LastIsRejected($"{wan}.1.1", $"{wan}.2.1", $"{wan}.3.1");
        }

        // an IPv4 address mapped to IPv6 is grouped as IPv4
        LastIsRejected("::ffff:8.8.1.1", "8.8.2.2", "8.8.3.3");
        // IPv6 is grouped by its first four groups
        LastIsRejected("2001:db8:1:2::1", "2001:db8:1:3::1", "2001:db8:1:2::2", "2001:db8:1:2::3");
        // also when zeros among them are written compressed
        LastIsRejected("2001:db8::1", "2001:db8:0:0:9::1", "2001:db9::1", "2001:db8::2");
        // a header that is no address falls back to the remote address: loopback is one shared group
        LastIsRejected("not-an-address", null, null);

        // One call, so one proxy, for all the cases above.
        Assert.Equal(expected, await Statuses(kind, "/limited/page", addresses.ToArray()));

        // an IPv4 client comes in mapped to IPv6, as the proxy listens on all addresses, and is grouped as IPv4:
        // from this machine's own address, if it has one beside loopback, next to a neighbour sent in the header
        var own = NetworkInterface.GetAllNetworkInterfaces()
            .SelectMany(i => i.GetIPProperties().UnicastAddresses.Select(a => a.Address))
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
        // Without a non-loopback IPv4 address this part is skipped and the test passes.
        if (own == null) return;
        var neighbour = own.GetAddressBytes();
        neighbour[3] ^= 1;
        var next = new IPAddress(neighbour).ToString();
        // Two header requests, then the connection from the own address. That one is rejected only
        // if its IPv6-mapped address is grouped as IPv4.
        Assert.Equal(new[] { 200, 200, 429 }, await Statuses(kind, "/limited/page", next, next, "@" + own));
    }
}
