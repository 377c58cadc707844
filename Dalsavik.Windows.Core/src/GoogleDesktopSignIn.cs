/*
 * Runs a loopback OAuth sign-in. SignIn opens a listener on a free loopback port, builds an
 * attempt from that port, starts Receive, then hands the authorization address to the caller's
 * browser callback. Receive answers every local HTTP request and returns the first code the
 * attempt accepts. SignIn posts that code, with the attempt's verifier, to the token endpoint and
 * returns the id token once the attempt has checked it. One linked four-minute token bounds the
 * whole flow.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
namespace Dalsavik.Windows.Core;
/// <summary>
/// The Windows sign-in browser flow: Google redirects to a one-shot server on 127.0.0.1;
/// the captured code comes back with its PKCE verifier,
/// which holds against interception by other local processes.
/// </summary>
public sealed class GoogleDesktopSignIn(GoogleDesktopClient config, HttpClient http) {
  private GoogleDesktopClient config = config; private HttpClient http = http;
  /// <summary>A raw Google ID token via the loopback redirect. <paramref name="openBrowser"/>
  /// receives the authorization address for the platform shell to open.</summary>
  public async Task<string> SignIn(Func<Uri, Task> openBrowser, CancellationToken ct) {
    using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
    // Four minutes covers both waiting for the user and the token exchange, and the caller's token
    // can still cancel sooner.
    timeout.CancelAfter(TimeSpan.FromMinutes(4));
    // Port 0: the OS picks a free port; the redirect uri names the chosen one.
    TcpListener listener = new(IPAddress.Loopback, port: 0);
    listener.Start(8);
    try {
      GoogleOAuthAttempt attempt = new(config.ClientId, ((IPEndPoint) listener.LocalEndpoint).Port);
      // Receive starts before the browser opens, so an accept loop is already waiting when the
      // redirect arrives. Its task is awaited only after openBrowser returns.
      Task<string> receive = Receive(listener, attempt, timeout.Token);
      try {
        await openBrowser(attempt.AuthorizationUri);
        string code = await receive;
        Dictionary<string, string> form = new() {
          ["client_id"] = config.ClientId, ["code"] = code,
          ["code_verifier"] = attempt.Verifier, ["redirect_uri"] = attempt.RedirectUri.AbsoluteUri,
          ["grant_type"] = "authorization_code"
        };
        // The secret is added only when one is configured, so a null or empty secret is left out
        // of the form.
        if (!string.IsNullOrEmpty(config.ClientSecret))
          form["client_secret"] = config.ClientSecret;
        using HttpResponseMessage reply = await http.PostAsync(
          "https://oauth2.googleapis.com/token", new FormUrlEncodedContent(form), timeout.Token);
        if (!reply.IsSuccessStatusCode)
          throw new InvalidDataException("login.google.token_exchange_failed");
        await using Stream content = await reply.Content.ReadAsStreamAsync(timeout.Token);
        await using MemoryStream bytes = new();
        byte[] buffer = new byte[4096];
        for (int read; (read = await content.ReadAsync(buffer, timeout.Token)) > 0;) {
          // The reply body is capped at 1 << 16 = 65536 bytes, and a larger body counts as a
          // failed exchange.
          if (bytes.Length + read > 1 << 16)
            throw new InvalidDataException("login.google.token_exchange_failed");
          bytes.Write(buffer, 0, read);
        }
        JsonNode answer = JsonNode.Parse(bytes.ToArray())!;
        string idToken = JsonFields.String(answer, "id_token")
          ?? throw new InvalidDataException("login.google.id_token_missing");
        attempt.ValidateTokenBinding(idToken);
        return idToken;
      } finally {
        // Cancelling stops Receive when the exchange ended early or failed. Awaiting it
        // afterwards, with cancellation and socket errors swallowed, keeps the task from outliving
        // the listener that is stopped below.
        timeout.Cancel();
        try { await receive; } catch (OperationCanceledException) { } catch (SocketException) { }
      }
    } finally {
      listener.Stop();
    }
  }
  // One connection carrying only the redirect; anything else (scanners, a browser prefetch) is
  // answered and ignored.
  internal static async Task<string> Receive(TcpListener listener, GoogleOAuthAttempt attempt, CancellationToken ct) {
    for (;;) {
      string? code;
      using TcpClient client = await listener.AcceptTcpClientAsync(ct);
      using CancellationTokenSource requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
      // Each connection gets three seconds to send its header and take the answer, so a silent
      // client cannot hold up the single accept loop.
      requestTimeout.CancelAfter(TimeSpan.FromSeconds(3));
      NetworkStream stream = client.GetStream();
      code = null;
      bool cancelled = false;
      try {
        await using MemoryStream bytes = new();
        byte[] one = new byte[1];
        // Bytes are read one at a time so nothing past the blank line that ends the header is
        // consumed. A header that reaches 8192 bytes is rejected.
        while (bytes.Length < 8192) {
          if (await stream.ReadAsync(one, requestTimeout.Token) == 0) throw new InvalidDataException();
          bytes.WriteByte(one[0]);
          if (bytes.Length >= 4 && Encoding.ASCII.GetString(bytes.GetBuffer(), (int) bytes.Length - 4, 4) == "\r\n\r\n") break;
        }
        if (bytes.Length >= 8192) throw new InvalidDataException();
        string[] lines = Encoding.ASCII.GetString(bytes.ToArray()).Split("\r\n");
        string[] start = lines[0].Split(' ');
        if (start.Length != 3 || start[0] != "GET" || start[2] != "HTTP/1.1" || !start[1].StartsWith('/'))
          throw new InvalidDataException();
        string[] hosts = [.. lines.Where(x => x.StartsWith("Host:", StringComparison.OrdinalIgnoreCase)).Select(x => x[5..].Trim())];
        if (hosts.Length != 1 || hosts[0] != attempt.RedirectUri.Authority) throw new InvalidDataException();
        // The request path and query are rebuilt onto the redirect's scheme and authority, and
        // AcceptCallback decides whether the result yields a code.
        code = attempt.AcceptCallback(new Uri(attempt.RedirectUri.GetLeftPart(UriPartial.Authority) + start[1]));
      } catch (OperationCanceledException) when (!ct.IsCancellationRequested) {
        // When the three-second timer lapses, only this connection is dropped. An
        // OperationCanceledException raised while neither token is cancelled sets cancelled, so
        // the page is still answered and the loop then ends. A cancelled ct propagates.
        cancelled = !requestTimeout.IsCancellationRequested;
      } catch (InvalidDataException) {
      } catch (IOException) {
      }
      // Every connection, accepted or not, gets a plain 200 or 400 answer before the loop returns,
      // throws or accepts the next one.
      byte[] body = Encoding.UTF8.GetBytes(code is null
        ? "This sign-in response could not be accepted. Return to Dalsavik."
        : "Sign-in received. Return to Dalsavik.");
      try {
        byte[] status = Encoding.ASCII.GetBytes(
          $"HTTP/1.1 {(code is null ? "400 Bad Request" : "200 OK")}\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: {body.Length}\r\nCache-Control: no-store\r\nContent-Security-Policy: default-src 'none'\r\nReferrer-Policy: no-referrer\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(status, requestTimeout.Token);
        await stream.WriteAsync(body, requestTimeout.Token);
      } catch (IOException) {
      } catch (OperationCanceledException) when (!ct.IsCancellationRequested) {
      }
      if (cancelled) throw new OperationCanceledException("login.google.cancelled");
      if (code is not null) return code;
    }
  }
}
