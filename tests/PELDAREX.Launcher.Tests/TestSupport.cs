/*
 * Provides throwaway folders and an in-memory HTTP handler for the launcher tests. TempFolder
 * creates a uniquely named directory when constructed, writes files by slash-separated relative
 * paths, and removes the whole tree on dispose. StubHandler records each request and then hands it
 * to a callback. ServeFolder builds one that maps addresses under a prefix to files below a root,
 * answering 404 for anything else and optionally rewriting the bytes.
 */
using System.Net;
using System.Security.Cryptography;

namespace PELDAREX.Launcher.Tests;

/// <summary>A fresh folder under the temp directory, removed on dispose.</summary>
public sealed class TempFolder : IDisposable
{
    public TempFolder() => Directory.CreateDirectory(Root);

    /// <summary>
    /// The Guid in "N" format is 32 hex digits with no hyphens, so each instance gets its own
    /// directory; the initializer runs before the constructor body creates it.
    /// </summary>
    public string Root { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "peldarex-tests-" + Guid.NewGuid().ToString("N"));

    public string Path(params string[] parts) => System.IO.Path.Combine([Root, .. parts]);

    public string Write(string relative, string text)
    {
        // Tests always use '/' in relative paths; splitting lets Path.Combine apply the platform
        // separator.
        var path = Path(relative.Split('/'));
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public void Dispose()
    {
        // An IOException, such as from a file still open, is swallowed so disposal never fails a
        // test; the folder is then left behind.
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }

    /// <summary>
    /// Lowercase hex of SHA-256 over the UTF-8 bytes of the text.
    /// </summary>
    public static string Sha256(string text) => Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));
}

/// <summary>An in-memory HTTP server: the callback answers every request.</summary>
public sealed class StubHandler(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> answer) : HttpMessageHandler
{
    public List<HttpRequestMessage> Requests { get; } = [];

    /// <summary>Serves the files under a folder for every address below the given prefix.</summary>
    public static StubHandler ServeFolder(string prefix, Func<string> root, Func<string, byte[], byte[]>? alter = null) => new((request, _) =>
    {
        var address = request.RequestUri!.AbsoluteUri;
        var path = address.StartsWith(prefix, StringComparison.Ordinal)
            ? System.IO.Path.Combine(root(), Uri.UnescapeDataString(address[prefix.Length..]))
            : null;
        if (path is null || !File.Exists(path)) return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        var bytes = File.ReadAllBytes(path);
        // alter receives the still-escaped relative part; a null result keeps the original bytes.
        bytes = alter?.Invoke(address[prefix.Length..], bytes) ?? bytes;
        return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) });
    });

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The lock guards the list when requests arrive concurrently.
        lock (Requests) Requests.Add(request);
        return answer(request, cancellationToken);
    }
}
