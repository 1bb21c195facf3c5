/*
 * Checks that the proxy, given a self-signed certificate and the EnforcingSSL settings, answers
 * plain HTTP with a temporary redirect to HTTPS and adds a Strict-Transport-Security header to its
 * HTTPS answers.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Xunit;

namespace YarpPro.Tests;

public class EnforcingSslTests
{
    [Fact]
    public async Task HttpIsRedirectedToPort443AndHttpsAnswersCarryHsts()
    {
        var certificatePath = Path.Combine(Directory.CreateTempSubdirectory("yarppro-cert").FullName, "proxy.pfx");
        using (var key = RSA.Create(2048))
        {
            var request = new CertificateRequest("CN=proxy.example", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // The validity window reaches one day before and one day after the current time.
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            File.WriteAllBytes(certificatePath, certificate.Export(X509ContentType.Pfx, "secret"));
        }

        using var proxy = new YarpProProcess(new[]
        {
            "EnforcingSSL:HttpsRedirection=true", "EnforcingSSL:UseHsts=true",
            $"Kestrel:Certificates:Default:Path={certificatePath}", "Kestrel:Certificates:Default:Password=secret",
        }, Array.Empty<string>(), https: true);

        var redirect = await proxy.Get("/some/page");
        Assert.Equal(HttpStatusCode.TemporaryRedirect, redirect.StatusCode);
        // The request went to the random HTTP port, yet the Location carries no port at all, so it
        // points at the default HTTPS port 443.
        Assert.Equal(new Uri("https://127.0.0.1/some/page"), redirect.Headers.Location);

        // The absolute URL overrides the client's HTTP base address, and the Host header names the
        // certificate's subject rather than the loopback address in the URL.
        var secure = await proxy.Get(new Uri(proxy.Https, "/some/page").ToString(), headers => headers.Host = "proxy.example");
        // 5184000 seconds is 60 days, at 86400 seconds a day.
        Assert.Equal("max-age=5184000", Assert.Single(secure.Headers.GetValues("Strict-Transport-Security")));
    }
}
