/*
 * Sends JSON API calls to a set of base endpoints held by an EndpointBook, whose Ordered() list
 * decides which endpoint is tried first. Every JSON call goes through Send, which picks the bearer
 * token and then either races endpoints with staggered hedges (for retry-safe requests) or tries
 * them one at a time. SendOnce makes a single request with a bounded read, parses the body as
 * JSON, and turns a non-2xx status or an "ok": false body into ApiFailure. Only after that does it
 * report the endpoint to the book as succeeded. GetImage is a separate path that fetches only
 * HTTPS URLs whose host and port match a known endpoint.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalsavik.Windows.Core;

public sealed class ControlPlane : IDisposable
{
    private readonly HttpClient http;
    public EndpointBook Endpoints { get; }
    /// <summary>
    /// Recomputed on every access, so the order can change between calls; Send reads it once per
    /// request.
    /// </summary>
    private Uri[] OrderedEndpoints => Endpoints.Ordered();
    /// <summary>
    /// Default bearer token, used when a call passes no token of its own; GetImage also attaches
    /// it.
    /// </summary>
    public string? Token { get; set; }

    public ControlPlane(HttpClient? client = null, Uri[]? baseUrls = null, EndpointBook? book = null)
    {
        // With redirects off, a 3xx reply comes back as a non-2xx response and SendOnce turns it
        // into ApiFailure. The 20-second Timeout surfaces as TaskCanceledException, which
        // Retryable treats as retryable unless the caller cancelled.
        http = client ?? new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(5),
            ConnectTimeout = TimeSpan.FromSeconds(8)
        })
        { Timeout = TimeSpan.FromSeconds(20) };
        // baseUrls is only used when no book is given.
        Endpoints = book ?? new EndpointBook(baseUrls, null);
    }

    public Task<JsonNode?> Get(string path, CancellationToken ct = default) => Send(HttpMethod.Get, path, null, ct);

    /// <summary>
    /// The token here replaces Token for this call only.
    /// </summary>
    public Task<JsonNode?> GetAuthenticated(string path, string token, CancellationToken ct) => Send(HttpMethod.Get, path, null, ct, token);

    public Task<JsonNode?> PostAuthenticated(string path, object body, string token, CancellationToken ct) => Send(HttpMethod.Post, path, body, ct, token);

    public Task<JsonNode?> Post(string path, object body, CancellationToken ct = default) => Send(HttpMethod.Post, path, body, ct);

    // Pre-identification: never attach the installation identity.
    public Task<JsonNode?> PostAnonymous(string path, object body, CancellationToken ct)
        => Send(HttpMethod.Post, path, body, ct, anonymous: true);

    // Checkout status is authorised by the checkout session header rather than a bearer token.
    public Task<JsonNode?> CheckoutStatus(string sessionToken, CancellationToken ct)
        => Send(HttpMethod.Get, "billing/checkout/session/status", null, ct,
            header: new("X-Checkout-Session", sessionToken));

    public Task<JsonNode?> Delete(string path, CancellationToken ct) => Send(HttpMethod.Delete, path, null, ct);

    // DELETE /auth/account takes {"confirm": true}.
    public Task<JsonNode?> DeleteAccount(CancellationToken ct)
        => Send(HttpMethod.Delete, "auth/account", new { confirm = true }, ct);
    public Task<JsonNode?> DeleteAccountAuthenticated(string token, CancellationToken ct)
        => Send(HttpMethod.Delete, "auth/account", new { confirm = true }, ct, token);

    /// <summary>
    /// Although this is a POST, "desktop/config" is in Send's retry-safe list, so it is raced
    /// across endpoints like a GET; the same holds for DesktopQuota.
    /// </summary>
    public Task<JsonNode?> DesktopConfig(DeviceIdentity identity, string country, CancellationToken ct)
        => Post("desktop/config", identity.Request(country), ct);
    public Task<JsonNode?> DesktopQuota(DeviceIdentity identity, CancellationToken ct)
        => Post("desktop/quota", identity.Request(null), ct);

    /// <summary>
    /// Passed as HttpContent, so SendOnce sends the form as-is instead of serialising it to JSON.
    /// </summary>
    public Task<JsonNode?> PostMultipart(string path, MultipartFormDataContent form, CancellationToken ct = default)
        => Send(HttpMethod.Post, path, form, ct);

    // Fetches bytes from a server-provided image URL (host attachment preview). Only
    // HTTPS URLs to one of the API endpoints we already trust are fetched, the response
    // must be an image, and the size is bounded.
    public async Task<byte[]?> GetImage(Uri url, CancellationToken ct, long maxBytes = 10 * 1024 * 1024)
    {
        // The check runs before any request, so the Token attached below only goes to a host and
        // port the endpoint list already contains.
        if (!TrustedUrl(url)) throw new ApiFailure(HttpStatusCode.Forbidden, "untrusted_attachment_url", null);

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.UserAgent.ParseAdd("DalsavikWindows/1.0.0");
        if (Token is not null) request.Headers.Authorization = new("Bearer", Token);

        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // Reading headers first lets status and content type be checked before the body is read; a
        // missing Content-Type also fails here.
        if (!response.IsSuccessStatusCode || response.Content.Headers.ContentType?.MediaType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) != true)
            throw new ApiFailure(response.StatusCode, "attachment_unavailable", null);

        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];
        int read;
        while ((read = await stream.ReadAsync(chunk.AsMemory(), ct)) > 0)
        {
            // The check runs before each write, on bytes actually read. With the 10 MiB default
            // and 10 MiB minus 1 KiB already buffered, a 16 KiB chunk throws.
            if (buffer.Length + read > maxBytes) throw new ApiFailure(response.StatusCode, "response_too_large", null);
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    public bool TrustedUrl(Uri url)
        => url.IsAbsoluteUri && url.Scheme == Uri.UriSchemeHttps && string.IsNullOrEmpty(url.UserInfo)
           && OrderedEndpoints.Any(e => string.Equals(e.Host, url.Host, StringComparison.OrdinalIgnoreCase) && e.Port == url.Port);

    private async Task<JsonNode?> Send(HttpMethod method, string path, object? body, CancellationToken ct,
        string? requestToken = null, KeyValuePair<string, string>? header = null, bool anonymous = false)
    {
        // Only these requests fail over to another endpoint; any other request stops at the first
        // failure.
        var retrySafe = method == HttpMethod.Get || path is "desktop/quota" or "desktop/config" or "desktop/inbox";
        // A custom auth header or the explicit anonymous path must not attach a bearer token.
        var bearer = header is null && !anonymous ? requestToken ?? Token : null;
        var ordered = OrderedEndpoints;
        // With a single endpoint, Sequential makes exactly one attempt.
        return retrySafe && ordered.Length > 1
            ? await Race(ordered, method, path, body, bearer, ct, header)
            : await Sequential(ordered, method, path, body, bearer, retrySafe, ct, header);
    }

    /// <summary>
    /// Tries endpoints in order and returns the first success. When retrySafe is false, the filter
    /// rejects every exception, so the first error propagates and later endpoints are never tried.
    /// An empty list throws the plain control_plane_unavailable error.
    /// </summary>
    private async Task<JsonNode?> Sequential(Uri[] endpoints, HttpMethod method, string path, object? body, string? bearer, bool retrySafe, CancellationToken ct,
        KeyValuePair<string, string>? header = null)
    {
        Exception? failure = null;
        foreach (var endpoint in endpoints)
        {
            try { return await SendOnce(endpoint, method, path, body, bearer, ct, header); }
            catch (Exception ex) when (retrySafe && Retryable(ex, ct)) { failure = ex; }
        }
        throw Unavailable(failure);
    }

    // Pace the parallel attempts: the primary (first healthy) endpoint is normally the
    // only request that lands, and a hedge only starts when it has not answered within
    // the stagger. A primary failure still starts the next endpoint immediately.
    public static TimeSpan RaceStagger { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Example with three endpoints and a 2 s stagger: endpoint 1 starts at 0 s, 2 at 2 s if
    /// nothing has completed, 3 at 4 s. If endpoint 1 fails retryably at 0.5 s, endpoint 2 starts
    /// at once, and each loop pass creates a fresh delay. The first success wins, and a
    /// non-retryable error ends the race.
    /// </summary>
    private async Task<JsonNode?> Race(Uri[] endpoints, HttpMethod method, string path, object? body, string? bearer, CancellationToken ct,
        KeyValuePair<string, string>? header = null)
    {
        // Cancelled in finally to stop losing requests and pending delays without cancelling the
        // caller's token.
        using var race = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var running = new List<Task<JsonNode?>>();
        var next = 0;
        Exception? failure = null;
        // The first call is valid because Race only runs with more than one endpoint; later calls
        // are guarded by next < endpoints.Length.
        Task<JsonNode?> Launch() => SendOnce(endpoints[next++], method, path, body, bearer, race.Token, header);
        running.Add(Launch());
        try
        {
            while (running.Count > 0)
            {
                var hedge = next < endpoints.Length ? Task.Delay(RaceStagger, race.Token) : null;
                var completed = hedge is null
                    ? await Task.WhenAny(running)
                    : await Task.WhenAny(running.Cast<Task>().Append(hedge));
                if (ReferenceEquals(completed, hedge))
                {
                    running.Add(Launch()); // primary is slow or failing: hedge with the next endpoint
                    continue;
                }

                var done = (Task<JsonNode?>)completed;
                running.Remove(done);
                try { return await done; }
                catch (Exception ex) when (Retryable(ex, ct))
                {
                    failure = ex;
                    // With no endpoints left, the loop keeps waiting on the attempts still running
                    // until one succeeds or all fail.
                    if (next < endpoints.Length) running.Add(Launch());
                }
            }
        }
        finally { race.Cancel(); }
        throw Unavailable(failure);
    }

    /// <summary>
    /// Network errors, timeouts the caller did not ask for, and 5xx ApiFailures are retryable. A
    /// 4xx or any other exception ends the attempt chain.
    /// </summary>
    private static bool Retryable(Exception ex, CancellationToken ct) => ex switch
    {
        HttpRequestException => true,
        TaskCanceledException => !ct.IsCancellationRequested,
        ApiFailure f => (int)f.Status >= 500,
        _ => false
    };

    /// <summary>
    /// A timeout is rethrown as HttpRequestException so callers do not mistake it for their own
    /// cancellation.
    /// </summary>
    private static Exception Unavailable(Exception? failure) => failure is TaskCanceledException
        ? new HttpRequestException("control_plane_unavailable", failure)
        : failure ?? new HttpRequestException("control_plane_unavailable");

    private async Task<JsonNode?> SendOnce(Uri endpoint, HttpMethod method, string path, object? body, string? bearer, CancellationToken ct,
        KeyValuePair<string, string>? header = null)
    {
        using var request = new HttpRequestMessage(method, new Uri(endpoint, path));
        request.Headers.UserAgent.ParseAdd("DalsavikWindows/1.0.0");
        request.Headers.Accept.ParseAdd("application/json");
        if (bearer is not null) request.Headers.Authorization = new("Bearer", bearer);
        if (header is { } extra) request.Headers.TryAddWithoutValidation(extra.Key, extra.Value);
        if (body is not null)
            request.Content = body as HttpContent ?? JsonContent.Create(body);

        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];                 // bounded read: a proxy body
        int read;                                         // must never buffer unbounded
        while ((read = await stream.ReadAsync(chunk.AsMemory(), ct)) > 0)
        {
            // The 4 MiB cap applies whatever the status code.
            if (buffer.Length + read > 4 * 1024 * 1024)
                throw new ApiFailure(response.StatusCode, "response_too_large", null);
            buffer.Write(chunk, 0, read);
        }
        var bytes = buffer.ToArray();

        JsonNode? json;
        // An empty or non-JSON body throws JsonException. A 204 becomes "invalid_response" and a
        // 502 with an HTML page becomes "http_502".
        try { json = JsonNode.Parse(bytes); }
        catch (JsonException) { throw new ApiFailure(response.StatusCode, response.IsSuccessStatusCode ? "invalid_response" : "http_" + (int)response.StatusCode, path); }

        // A body with no "ok" field counts as success; the failure code comes from "code", then
        // "error", then a fallback.
        if (!response.IsSuccessStatusCode || json?["ok"]?.GetValue<bool>() == false)
            throw new ApiFailure(response.StatusCode, JsonFields.String(json, "code") ?? JsonFields.String(json, "error") ?? "request_failed", path);

        Endpoints.Succeeded(endpoint);
        // A literal JSON null body reaches this point and is rejected.
        return json ?? throw new ApiFailure(response.StatusCode, "invalid_response", null);
    }

    /// <summary>
    /// Also disposes a client passed in by the caller.
    /// </summary>
    public void Dispose() => http.Dispose();
}
