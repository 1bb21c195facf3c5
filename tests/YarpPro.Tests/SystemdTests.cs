/*
 * Checks that the proxy, started as the child of a process named systemd with NOTIFY_SOCKET set,
 * sends a datagram containing READY=1 to that Unix datagram socket.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace YarpPro.Tests;

public class SystemdTests
{
    [Fact]
    public async Task StartedBySystemdItSendsReadyToTheNotifySocket()
    {
        var directory = Directory.CreateTempSubdirectory("yarppro-systemd").FullName;
        // a copy of bash named systemd does the service manager's part: it is the program's parent process
        var systemd = Path.Combine(directory, "systemd");
        // This needs /bin/bash, so the test runs only where bash is installed there.
        File.Copy("/bin/bash", systemd);
        var notifySocket = Path.Combine(directory, "notify");
        using var socket = new Socket(AddressFamily.Unix, SocketType.Dgram, ProtocolType.Unspecified);
        socket.Bind(new UnixDomainSocketEndPoint(notifySocket));

        // In bash -c, "systemd" becomes $0 and the rest becomes "$@", so env sets NOTIFY_SOCKET
        // and runs dotnet; the trailing exit makes bash wait on the command rather than replace
        // itself, so it stays the parent.
        using var proxy = new YarpProProcess(Array.Empty<string>(),
            new[] { systemd, "-c", "\"$@\"; exit $?", "systemd", "env", "NOTIFY_SOCKET=" + notifySocket });

        var message = new byte[256];
        // Throws a TimeoutException if no datagram arrives within 30 seconds.
        var length = await socket.ReceiveAsync(message).WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Contains("READY=1", Encoding.ASCII.GetString(message, 0, length));
    }
}
