// Stand-in for the Dalsavik backend control plane (not the real service): an in-memory ASP.NET Core
// app serving, over HTTPS on 127.0.0.1, only the calls the Windows client makes. See README.md.
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Dalsavik.ControlPlaneStub;

var port = int.TryParse(Environment.GetEnvironmentVariable("DALSAVIK_STUB_PORT"), out var p) ? p : 5443;
var cert = X509Certificate2.CreateFromPemFile(Stub.Env("DALSAVIK_STUB_CERT", "cert/cert.pem"), Stub.Env("DALSAVIK_STUB_KEY", "cert/key.pem"));
var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(cert)));
var app = builder.Build();
app.Use(async (c, next) =>
{
    try { await next(); }
    catch (Exception ex) when (!c.Response.HasStarted)
    {
        Console.Error.WriteLine($"[stub] {c.Request.Path}: {ex}");
        await Stub.Fail(500, "server_error").ExecuteAsync(c);
    }
});
var stub = new Stub(app, new Uri(Stub.Env("DALSAVIK_STUB_PUBLIC_URL", $"https://127.0.0.1:{port}/")));
stub.MapAccounts();
stub.MapNetwork();
stub.MapDesk();
app.MapFallback(() => Stub.Fail(404, "not_found"));
Console.WriteLine($"[stub] control-plane stand-in on {stub.Base} (mailbox {Path.GetFullPath(stub.Mailbox)}, test hooks {(Stub.Hooks ? "on" : "off")})");
app.Run();
