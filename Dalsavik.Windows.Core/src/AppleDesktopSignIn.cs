using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
namespace Dalsavik.Windows.Core;
/// <summary>
/// Sign in with Apple the way Google's flow runs: the browser returns to a one-shot server on
/// 127.0.0.1, and the code goes to the control plane with its PKCE verifier, which answers with
/// the session token. The client registration is read from apple-signin.json beside the program:
/// {client_id, authorize_url}.
/// </summary>
public sealed class AppleDesktopSignIn(ControlPlane api) {
  public const string FileName = "apple-signin.json";
  /// <summary>A missing file is not configured; a file without client_id or an https authorize_url throws an IOException.</summary>
  public static bool IsConfigured(string baseDirectory) =>
    File.Exists(Path.Combine(baseDirectory, FileName)) && Read(baseDirectory).ClientId.Length > 0;
  private static (string ClientId, string Authorize) Read(string baseDirectory) {
    JsonNode? file = JsonNode.Parse(File.ReadAllText(Path.Combine(baseDirectory, FileName)));
    return (JsonFields.String(file!, "client_id") is { Length: > 0 } id ? id : throw new IOException("client_id"),
      Uri.TryCreate(JsonFields.String(file!, "authorize_url"), UriKind.Absolute, out Uri? authorize) && authorize.Scheme == Uri.UriSchemeHttps
        ? authorize.GetLeftPart(UriPartial.Path) : throw new IOException("authorize_url"));
  }
  /// <summary>The control plane's answer to auth/apple, carrying the session token.</summary>
  public async Task<JsonNode> SignIn(Func<Uri, Task> openBrowser, CancellationToken ct) {
    var (clientId, authorize) = Read(AppContext.BaseDirectory);
    using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
    // The same four-minute limit as Google's flow, for the browser and the exchange together.
    timeout.CancelAfter(TimeSpan.FromMinutes(4));
    TcpListener listener = new(IPAddress.Loopback, port: 0);
    listener.Start(8);
    try {
      GoogleOAuthAttempt attempt = new(clientId, ((IPEndPoint) listener.LocalEndpoint).Port, authorize);
      Task<string> receive = GoogleDesktopSignIn.Receive(listener, attempt, timeout.Token);
      try {
        await openBrowser(attempt.AuthorizationUri);
        string code = await receive;
        return (await api.Post("auth/apple", new { code, redirect_uri = attempt.RedirectUri.AbsoluteUri, code_verifier = attempt.Verifier }, timeout.Token))!;
      } finally {
        timeout.Cancel();
        try { await receive; } catch (OperationCanceledException) { } catch (SocketException) { }
      }
    } finally {
      listener.Stop();
    }
  }
}
