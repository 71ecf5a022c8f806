// Stand-in for the publisher's HTTPS patch/authority server and its realm-status endpoint. It
// serves an assembled publication tree as static files and reports the login and game states it
// was started with; no game server is rebuilt.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;

namespace PELDAREX.Stubs;

public static class StubAuthorityServer
{
    public static async Task RunAsync(
        string publicationRoot, string authorityPath, string address, int port, string certificatePemPath,
        string login, string game, CancellationToken cancellationToken = default)
    {
        using var certificate = CreateCertificate();
        File.WriteAllText(certificatePemPath, certificate.ExportCertificatePem() + "\n");
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.Listen(IPAddress.Parse(address), port, listen => listen.UseHttps(certificate)));
        var app = builder.Build();
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.GetFullPath(publicationRoot)),
            RequestPath = "/" + authorityPath.Trim('/'),
            ServeUnknownFileTypes = true,
        });
        app.MapGet("/status/server-status.json", () => Results.Json(new
        {
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            login,
            game,
        }));
        Console.WriteLine($"Serving {publicationRoot} at https://{address}:{port}/{authorityPath.Trim('/')}/ (certificate: {certificatePemPath})");
        await app.StartAsync(cancellationToken);
        await app.WaitForShutdownAsync(cancellationToken);
    }

    /// <summary>A self-signed certificate for patch.example and localhost.</summary>
    private static X509Certificate2 CreateCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=patch.example", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("patch.example");
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }
}
