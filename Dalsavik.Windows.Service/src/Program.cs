using System.Security.Principal;
using Dalsavik.Windows.Service;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

var builder = Host.CreateApplicationBuilder(args);
// The name the app gives sc.exe; TunnelWorker keeps its state in a folder of the same name.
builder.Services.AddWindowsService(options => options.ServiceName = "DalsavikWindowsTunnel");
// Interactive desktop users may drive the tunnel through the pipe. Other systems have no SIDs.
builder.Services.AddHostedService(_ => new TunnelWorker(OperatingSystem.IsWindows() ? new SecurityIdentifier(WellKnownSidType.InteractiveSid, null) : null));
builder.Build().Run();
