/*
 * Fetches the login and game realm states from a fixed HTTPS endpoint and returns them as a
 * RealmStatusSnapshot. GetAsync sends a GET that forbids caching and caps the body at
 * MaximumResponseBytes. It checks the declared Content-Length and also counts bytes while copying
 * the body. It then requires a positive Unix-seconds timestamp and string "login" and "game"
 * values. Staleness is measured against the injected TimeProvider, and malformed payloads surface
 * as PatchManifestException. The HttpClient is disposed only when this class created it.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using PELDAREX.Launcher.Core.Patching;

namespace PELDAREX.Launcher.Core.Launcher;

/// <summary>
/// IsStale records whether the report was older than the stale window when it was fetched.
/// </summary>
public sealed record RealmStatusSnapshot(RealmServiceState Login, RealmServiceState Game, DateTimeOffset ReportedUtc, bool IsStale);
public sealed class RealmStatusClient : IRealmStatusClient, IDisposable
{
    public const int MaximumResponseBytes = 16 * 1024;
    public static readonly TimeSpan DefaultStaleAfter = TimeSpan.FromMinutes(3);
    private readonly Uri _endpoint;
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;
    private readonly TimeSpan _staleAfter;
    private readonly TimeProvider _timeProvider;
    public RealmStatusClient(Uri endpoint, HttpClient? http = null, TimeSpan? staleAfter = null, TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        if (!endpoint.IsAbsoluteUri || !string.Equals(endpoint.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) || !string.IsNullOrEmpty(endpoint.UserInfo) || !string.IsNullOrEmpty(endpoint.Query) || !string.IsNullOrEmpty(endpoint.Fragment))
        {
            throw new ArgumentException("Realm status endpoint must be an absolute HTTPS URI without credentials, query or fragment.", nameof(endpoint));
        }
        _endpoint = endpoint;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        _ownsHttp = http is null;
        _staleAfter = staleAfter ?? DefaultStaleAfter;
        // Checked after the default is applied, so only an explicit zero or negative window
        // throws.
        if (_staleAfter <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(staleAfter));
        _timeProvider = timeProvider ?? TimeProvider.System;
    }
    public async Task<RealmStatusSnapshot> GetAsync(CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, _endpoint);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        // ResponseHeadersRead returns before the body is buffered, so the size checks below run
        // before anything large is read into memory.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // Content-Length may be absent or understated; a null length passes here and the counted
        // copy below still enforces the limit.
        if (response.Content.Headers.ContentLength is > MaximumResponseBytes) throw new PatchManifestException("Realm status response exceeds its byte limit.");
        await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var limited = new MemoryStream();
        var buffer = new byte[4096];
        for (; ; )
        {
            int read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0) break;
            // Checked before writing: with 16000 bytes held and 4096 more read, 20096 exceeds
            // 16384 and it throws, so the buffer never grows past the limit.
            if (limited.Length + read > MaximumResponseBytes) throw new PatchManifestException("Realm status response exceeds its byte limit.");
            await limited.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }
        try
        {
            using var document = JsonDocument.Parse(limited.ToArray());
            JsonElement root = document.RootElement;
            // The timestamp must be a positive whole number of seconds, and both state fields must
            // be present.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("timestamp", out JsonElement timestampElement) || !timestampElement.TryGetInt64(out long seconds) || seconds <= 0 || !root.TryGetProperty("login", out JsonElement loginElement) || !root.TryGetProperty("game", out JsonElement gameElement))
            {
                throw new PatchManifestException("Realm status response is invalid.");
            }
            // Values beyond the largest representable date throw ArgumentOutOfRangeException,
            // which is mapped to a timestamp error below.
            var timestamp = DateTimeOffset.FromUnixTimeSeconds(seconds);
            // With the default 3 minutes, a report 200 seconds old gives 200 > 180 and is stale. A
            // timestamp in the future gives a negative age and is never stale.
            TimeSpan age = _timeProvider.GetUtcNow() - timestamp;
            return new RealmStatusSnapshot(ParseState(loginElement, "login"), ParseState(gameElement, "game"), timestamp, age > _staleAfter);
        }
        catch (JsonException exception) { throw new PatchManifestException("Realm status response is not valid JSON.", exception); }
        catch (ArgumentOutOfRangeException exception) { throw new PatchManifestException("Realm status timestamp is invalid.", exception); }
    }
    /// <summary>
    /// The match is exact and case-sensitive, so "online" or a non-string value is rejected.
    /// </summary>
    private static RealmServiceState ParseState(JsonElement element, string name) => element.ValueKind == JsonValueKind.String ? element.GetString() switch
    {
        "ONLINE" => RealmServiceState.Online,
        "OFFLINE" => RealmServiceState.Offline,
        _ => throw new PatchManifestException("Realm " + name + " status is invalid."),
    } : throw new PatchManifestException("Realm " + name + " status is invalid.");
    public void Dispose() { if (_ownsHttp) _http.Dispose(); }
}
