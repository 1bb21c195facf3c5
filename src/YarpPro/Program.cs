/*
 * Starts a YARP reverse proxy host whose optional features are switched on by configuration:
 * health checks, HTTPS redirection with HSTS, and per-client rate limiting. Main reads the
 * HealthChecks, EnforcingSSL and RateLimitPolicy sections into the small settings classes below
 * and registers the matching services. After Build it adds the matching endpoints and middleware
 * in a fixed order: health checks, HSTS, HTTPS redirection, the rate limiter, then the proxy
 * routes loaded from the ReverseProxy section. Rate limit policies partition requests by a key
 * derived from the client address, taken from a configured header when present, so clients in the
 * same network range share one budget.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace YarpPro;

/// <summary>
/// Settings bound from the EnforcingSSL section; UseHsts is only acted on when HttpsRedirection is
/// also true, because both checks in Main are nested under it.
/// </summary>
public class EnforcingSSL
{
    public bool HttpsRedirection { get; set; } = false;
    public bool UseHsts { get; set; } = false;
}

/// <summary>
/// Settings bound from the HealthChecks section; when Enable is false neither the health check
/// service nor its endpoint is registered.
/// </summary>
public class HealthChecksItem
{
    public bool Enable { get; set; } = false;
    /// <summary>
    /// Host name the health endpoint is restricted to; null or empty leaves it reachable on any
    /// host.
    /// </summary>
    public string RequireHost { get; set; }
    /// <summary>
    /// Endpoint path; null or empty falls back to /yarp/health in Main.
    /// </summary>
    public string CheckPath { get; set; }
}

/// <summary>
/// One entry of the RateLimitPolicy:FixedPolicies list; entries with Enable false are skipped and
/// never registered as policies.
/// </summary>
public class FixedPolicyItem
{
    public bool Enable { get; set; } = false;
    public string PolicyName { get; set; }
    /// <summary>
    /// With these defaults a client key gets 100000 requests per 30-second window, and up to 2 more
    /// wait in the queue before any are rejected.
    /// </summary>
    public int PermitLimit { get; set; } = 100000;
    public int WindowSeconds { get; set; } = 30;
    public int QueueLimit { get; set; } = 2;
}

/// <summary>
/// One entry of RateLimitPolicy:SlidingPolicies; the window is split into SegmentsPerWindow
/// segments, so the defaults give 30 one-second segments over a 30-second window.
/// </summary>
public class SlidingPolicyItem
{
    public bool Enable { get; set; } = false;
    public string PolicyName { get; set; }
    public int PermitLimit { get; set; } = 100000;
    public int WindowSeconds { get; set; } = 30;
    public int SegmentsPerWindow { get; set; } = 30;
    public int QueueLimit { get; set; } = 2;
}

public class Program
{
    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var configuration = builder.Configuration;
        var healthSection = configuration.GetSection("HealthChecks");
        // Bound once here and reused after Build to map the endpoint, so service registration and
        // endpoint mapping follow the same condition.
        var healthValue = healthSection.Get<HealthChecksItem>();
        if (healthValue != null && healthValue.Enable)
        {
            builder.Services.AddHealthChecks();
        }

        // Null when the EnforcingSSL section is absent, which disables both redirection and HSTS.
        var ssl = configuration.GetSection("EnforcingSSL").Get<EnforcingSSL>();
        if (ssl != null && ssl.HttpsRedirection)
        {
            if (ssl.UseHsts)
            {
                // Browsers are told to use HTTPS for this host for 60 days, without subdomains and
                // without preload.
                builder.Services.AddHsts(options =>
                {
                    options.Preload = false;
                    options.IncludeSubDomains = false;
                    options.MaxAge = TimeSpan.FromDays(60);
                });
            }

            // Redirects always target port 443, whatever port the server itself listens on.
            builder.Services.AddHttpsRedirection(options => { options.HttpsPort = 443; });
        }

        var isRateLimit = false;
        // Each list is null when its section is missing; an empty or all-disabled list leaves
        // isRateLimit false.
        var fixedPolicyItems = configuration.GetSection("RateLimitPolicy:FixedPolicies").Get<List<FixedPolicyItem>>();
        var slidingPolicyItems =
            configuration.GetSection("RateLimitPolicy:SlidingPolicies").Get<List<SlidingPolicyItem>>();
        isRateLimit = (fixedPolicyItems != null && fixedPolicyItems.Any(p => p.Enable)) ||
                      (slidingPolicyItems != null && slidingPolicyItems.Any(p => p.Enable));
        // The limiter service is registered whenever either list exists, even if every entry is
        // disabled, but UseRateLimiter below only runs when isRateLimit is true.
        if (fixedPolicyItems != null || slidingPolicyItems != null)
        {
            builder.Services.AddRateLimiter(options =>
            {
                if (fixedPolicyItems != null)
                {
                    // foreach gives each iteration its own policyItem, so every policy lambda
                    // below captures the limits of its own entry.
                    foreach (var policyItem in fixedPolicyItems)
                    {
                        if (policyItem.Enable)
                        {
                            // Runs per request to pick a partition key: the client IP from the
                            // RealIpHeader header, else the connection's remote address, reduced
                            // to a network prefix; requests with no usable address share the
                            // anonymous partition.
                            options.AddPolicy(policyItem.PolicyName, context =>
                            {
                                var key = "anonymous";
                                var ip = string.Empty;
                                // RealIpHeader is read on every request rather than once at
                                // startup; when it is unset the header step is skipped.
                                var realIpHeader = configuration["RealIpHeader"] != null
                                    ? configuration["RealIpHeader"]
                                    : string.Empty;
                                if (!string.IsNullOrEmpty(realIpHeader) &&
                                    context.Request.Headers.ContainsKey(realIpHeader))
                                {
                                    // Only the first value of the header is used; a value that
                                    // does not parse leaves ip empty so the remote address is
                                    // tried next.
                                    var realIp = context.Request.Headers[realIpHeader].FirstOrDefault();
                                    if (!string.IsNullOrEmpty(realIp) && IPAddress.TryParse(realIp, out var ipa))
                                    {
                                        ip = ipa.IsIPv4MappedToIPv6
                                            ? ipa.MapToIPv4().ToString()
                                            : ipa.ToString();
                                    }
                                }

                                // A loopback remote address is not used, so local requests without
                                // the header keep the anonymous key.
                                if (string.IsNullOrEmpty(ip) && context.Connection.RemoteIpAddress != null &&
                                    !IPAddress.IsLoopback(context.Connection.RemoteIpAddress))
                                {
                                    ip = context.Connection.RemoteIpAddress.IsIPv4MappedToIPv6
                                        ? context.Connection.RemoteIpAddress.MapToIPv4().ToString()
                                        : context.Connection.RemoteIpAddress.ToString();
                                }

                                // An empty ip matches neither branch, so the key stays anonymous.
                                if (ip.Contains("."))
                                {
                                    bool isLanAddr = false;
                                    if (IPAddress.TryParse(ip, out var realIp))
                                    {
                                        // Private ranges 10/8, 172.16/12 and 192.168/16 are keyed
                                        // by their first three octets, every other IPv4 address by
                                        // its first two.
                                        var ipRange = realIp.GetAddressBytes();
                                        //A类 10.0.0.0：10.255.255.255
                                        if (ipRange[0] == 10) isLanAddr = true;
                                        //B类 172.16.0.0：172.31.255.255
                                        if (ipRange[0] == 172 && ipRange[1] >= 16 && ipRange[1] <= 31)
                                            isLanAddr = true;
                                        //Ｃ类 192.168.0.0：192.168.255.255
                                        if (ipRange[0] == 192 && ipRange[1] == 168) isLanAddr = true;
                                    }

                                    if (isLanAddr)
                                    {
                                        key = ip.Substring(0, ip.LastIndexOf("."));
                                    }
                                    else
                                    {
                                        var strIp = ip.Split(".");
                                        if (strIp.Length > 2)
                                        {
                                            key = strIp[0] + "." + strIp[1];
                                        }
                                    }
                                }
                                else if (ip.Contains(":"))
                                {
                                    // The 16 address bytes are paired into eight hex groups, e.g.
                                    // 2001:db8:0:1::5 gives 2001, db8, 0, 1, 0, 0, 0, 5; the first
                                    // four joined by dots form the key 2001.db8.0.1, one budget
                                    // per /64 prefix.
                                    var strIp = IPAddress.Parse(ip).GetAddressBytes().Chunk(2)
                                        .Select(g => (g[0] << 8 | g[1]).ToString("x")).ToArray();
                                    if (strIp.Length > 4)
                                    {
                                        key = strIp[0] + "." + strIp[1] + "." + strIp[2] + "." + strIp[3];
                                    }
                                }

                                // The options factory runs when a key is first seen and builds
                                // that key's limiter; requests beyond PermitLimit in a window wait
                                // in a queue of QueueLimit, oldest first, and are rejected with
                                // 429 once it is full.
                                return RateLimitPartition.GetFixedWindowLimiter(key, _ =>
                                    new FixedWindowRateLimiterOptions
                                    {
                                        PermitLimit = policyItem.PermitLimit,
                                        QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
                                        QueueLimit = policyItem.QueueLimit,
                                        //窗口时间
                                        Window = TimeSpan.FromSeconds(policyItem.WindowSeconds),
                                    });
                            });
                            //被限流提示状态码
                            options.RejectionStatusCode = 429;
                        }
                    }
                }

                //滑动窗口
                if (slidingPolicyItems != null)
                {
                    // Uses the same address keying as the fixed policies above; only the limiter
                    // type differs.
                    foreach (var policyItem in slidingPolicyItems)
                    {
                        if (policyItem.Enable)
                        {
                            options.AddPolicy(policyItem.PolicyName, context =>
                            {
                                var key = "anonymous";
                                var ip = string.Empty;
                                var realIpHeader = configuration["RealIpHeader"] != null
                                    ? configuration["RealIpHeader"]
                                    : string.Empty;
                                if (!string.IsNullOrEmpty(realIpHeader) &&
                                    context.Request.Headers.ContainsKey(realIpHeader))
                                {
                                    var realIp = context.Request.Headers[realIpHeader].FirstOrDefault();
                                    if (!string.IsNullOrEmpty(realIp) && IPAddress.TryParse(realIp, out var ipa))
                                    {
                                        ip = ipa.IsIPv4MappedToIPv6
                                            ? ipa.MapToIPv4().ToString()
                                            : ipa.ToString();
                                    }
                                }

                                if (string.IsNullOrEmpty(ip) && context.Connection.RemoteIpAddress != null &&
                                    !IPAddress.IsLoopback(context.Connection.RemoteIpAddress))
                                {
                                    ip = context.Connection.RemoteIpAddress.IsIPv4MappedToIPv6
                                        ? context.Connection.RemoteIpAddress.MapToIPv4().ToString()
                                        : context.Connection.RemoteIpAddress.ToString();
                                }

                                if (ip.Contains("."))
                                {
                                    bool isLanAddr = false;
                                    if (IPAddress.TryParse(ip, out var realIp))
                                    {
                                        var ipRange = realIp.GetAddressBytes();
                                        //A类 10.0.0.0：10.255.255.255
                                        if (ipRange[0] == 10) isLanAddr = true;
                                        //B类 172.16.0.0：172.31.255.255
                                        if (ipRange[0] == 172 && ipRange[1] >= 16 && ipRange[1] <= 31)
                                            isLanAddr = true;
                                        //Ｃ类 192.168.0.0：192.168.255.255
                                        if (ipRange[0] == 192 && ipRange[1] == 168) isLanAddr = true;
                                    }

                                    if (isLanAddr)
                                    {
                                        key = ip.Substring(0, ip.LastIndexOf("."));
                                    }
                                    else
                                    {
                                        var strIp = ip.Split(".");
                                        if (strIp.Length > 2)
                                        {
                                            key = strIp[0] + "." + strIp[1];
                                        }
                                    }
                                }
                                else if (ip.Contains(":"))
                                {
                                    var strIp = IPAddress.Parse(ip).GetAddressBytes().Chunk(2)
                                        .Select(g => (g[0] << 8 | g[1]).ToString("x")).ToArray();
                                    if (strIp.Length > 4)
                                    {
                                        key = strIp[0] + "." + strIp[1] + "." + strIp[2] + "." + strIp[3];
                                    }
                                }

                                // Permits used in a segment come back when that segment slides out
                                // of the window, so with 30 segments over 30 seconds capacity
                                // frees up each second instead of all at once.
                                return RateLimitPartition.GetSlidingWindowLimiter(key, _ =>
                                    new SlidingWindowRateLimiterOptions
                                    {
                                        PermitLimit = policyItem.PermitLimit,
                                        //窗口时间
                                        Window = TimeSpan.FromSeconds(policyItem.WindowSeconds),
                                        //窗口将进一步划分为的段数
                                        SegmentsPerWindow = policyItem.SegmentsPerWindow,
                                        QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
                                        QueueLimit = policyItem.QueueLimit
                                    });
                            });
                            //被限流提示状态码
                            options.RejectionStatusCode = 429;
                        }
                    }
                }
            });
        }
        
        
        // Routes and clusters are loaded from the ReverseProxy section.
        builder.Services
            .AddReverseProxy()
            .LoadFromConfig(builder.Configuration.GetSection("ReverseProxy"));

        // Both hosting integrations are registered; each only takes effect when the process runs
        // as a Windows service or under systemd respectively.
        builder.Services.AddWindowsService();
        builder.Services.AddSystemd();

        var app = builder.Build();
        if (healthValue != null && healthValue.Enable)
        {
            // Falls back to /yarp/health when no path is configured.
            var checkPath = string.IsNullOrEmpty(healthValue.CheckPath) ? "/yarp/health" : healthValue.CheckPath;
            if (string.IsNullOrEmpty(healthValue.RequireHost))
            {
                app.MapHealthChecks(checkPath);
            }
            else
            {
                // Only requests whose Host matches RequireHost reach the health endpoint.
                app.MapHealthChecks(checkPath).RequireHost(healthValue.RequireHost);
            }
        }

        // Same condition as the registration above, so this middleware is only added when its
        // services were registered.
        if (ssl != null && ssl.HttpsRedirection)
        {
            if (ssl.UseHsts)
            {
                app.UseHsts();
            }

            app.UseHttpsRedirection();
        }

        // Added before MapReverseProxy so proxied requests pass through the limiter and its named
        // policies.
        if (isRateLimit)
        {
            app.UseRateLimiter();
        }

        app.MapReverseProxy();

        // Blocks until the host shuts down.
        app.Run();
    }
}
