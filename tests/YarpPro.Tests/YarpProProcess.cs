/*
 * Starts the built proxy as a child process on freshly chosen ports, collects its console output,
 * and blocks until it accepts TCP connections before tests send requests through Client or Get.
 * Route and StartBackend build the settings and an in-process backend that the proxy forwards to.
 * Dispose kills the whole process tree, launcher included, and deletes the working directory; a
 * failed start disposes early and throws with the captured output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace YarpPro.Tests;

// The built YarpPro, run as its own process the way a user runs it: `dotnet YarpPro.dll --Section:Key=value ...`,
// in an empty working directory, so that no appsettings.json decides what it does.
public sealed class YarpProProcess : IDisposable
{
    private readonly Process process;
    /// <summary>
    /// Written from the stdout and stderr event threads, so every append goes through the lock in
    /// Log.
    /// </summary>
    private readonly StringBuilder output = new();
    /// <summary>
    /// Created per instance and deleted in Dispose.
    /// </summary>
    private readonly string workingDirectory = Directory.CreateTempSubdirectory("yarppro").FullName;

    public Uri Http { get; }
    /// <summary>
    /// Null unless the constructor was asked for HTTPS.
    /// </summary>
    public Uri Https { get; }
    public HttpClient Client { get; }

    /// <summary>
    /// Settings only: no launcher and no HTTPS port.
    /// </summary>
    public YarpProProcess(params string[] settings) : this(settings, Array.Empty<string>())
    {
    }

    // launcher: the command that starts dotnet, as a service manager does; https: also listen on an HTTPS port.
    public YarpProProcess(string[] settings, string[] launcher, bool https = false)
    {
        Http = new Uri($"http://127.0.0.1:{FreePort()}");
        Https = https ? new Uri($"https://127.0.0.1:{FreePort()}") : null;
        // it listens on all addresses, as a proxy does, and is asked on loopback
        var urls = (https ? $"{Http};{Https}" : Http.ToString()).Replace("127.0.0.1", "*");
        var command = launcher
            .Concat(new[] { "dotnet", Path.Combine(AppContext.BaseDirectory, "YarpPro.dll"), "--urls", urls })
            .Concat(settings.Select(setting => "--" + setting))
            .ToList();
        // The first word is the executable, the launcher's first word when there is one.
        var startInfo = new ProcessStartInfo(command[0])
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // ArgumentList passes each item as its own argument, so values need no quoting.
        command.Skip(1).ToList().ForEach(startInfo.ArgumentList.Add);
        process = new Process { StartInfo = startInfo };
        process.OutputDataReceived += (_, e) => Log(e.Data);
        process.ErrorDataReceived += (_, e) => Log(e.Data);
        process.Start();
        // Reading both pipes asynchronously keeps the child from blocking on a full pipe buffer.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        WaitUntilListening(Http);
        if (https) WaitUntilListening(Https);
        // Relative paths go to the HTTP port; redirects are not followed, so tests see the 307,
        // and the self-signed certificate is accepted.
        Client = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator,
        }) { BaseAddress = Http };
    }

    /// <summary>
    /// The headers callback runs before sending, for example to set Host or X-Real-IP.
    /// </summary>
    public Task<HttpResponseMessage> Get(string pathOrUrl, Action<HttpRequestHeaders> headers = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, pathOrUrl);
        headers?.Invoke(request.Headers);
        return Client.SendAsync(request);
    }

    // A route with a cluster of its own whose one destination is the given address.
    public static string[] Route(string name, string path, string destination, string policy = null)
    {
        // Route and cluster share the name; for example, Route("all", "{**catch-all}", url) gives
        // ReverseProxy:Routes:all:ClusterId=all and a single destination keyed "only".
        var settings = new List<string>
        {
            $"ReverseProxy:Routes:{name}:ClusterId={name}",
            $"ReverseProxy:Routes:{name}:Match:Path={path}",
            $"ReverseProxy:Clusters:{name}:Destinations:only:Address={destination}",
        };
        if (policy != null) settings.Add($"ReverseProxy:Routes:{name}:RateLimiterPolicy={policy}");
        return settings.ToArray();
    }

    // A backend on loopback that answers every request with "backend " and the request's path.
    public static async Task<WebApplication> StartBackend()
    {
        var backend = WebApplication.Create();
        // Port 0 lets the system pick a free port; the tests read the bound address from Urls
        // after start.
        backend.Urls.Add("http://127.0.0.1:0");
        backend.Run(context => context.Response.WriteAsync("backend " + context.Request.Path));
        await backend.StartAsync();
        return backend;
    }

    /// <summary>
    /// Binds port 0, reads the port the system assigned, then releases it so the proxy can bind it.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private void WaitUntilListening(Uri url)
    {
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            try
            {
                using var probe = new TcpClient();
                // Loopback reaches the port because the proxy listens on all addresses.
                probe.Connect(IPAddress.Loopback, url.Port);
                return;
            }
            catch (SocketException) when (!process.HasExited && DateTime.UtcNow < deadline)
            {
                // Retries every 100 ms while the process is alive and the 60-second deadline has
                // not passed.
                Thread.Sleep(100);
            }
            catch (SocketException)
            {
                // The constructor is throwing, so no caller's using ever gets this instance;
                // Dispose must run here to kill the process and delete the directory.
                Dispose();
                throw new InvalidOperationException($"YarpPro did not start listening on {url}:\n{output}");
            }
        }
    }

    private void Log(string line)
    {
        lock (output) output.AppendLine(line);
    }

    public void Dispose()
    {
        // Client is still null when Dispose runs from a failed start.
        Client?.Dispose();
        if (!process.HasExited)
        {
            // Killing the whole tree also stops dotnet when it runs under a launcher.
            process.Kill(entireProcessTree: true);
            // Waiting for exit comes before deleting the directory the process ran in.
            process.WaitForExit();
        }

        process.Dispose();
        Directory.Delete(workingDirectory, recursive: true);
    }
}
