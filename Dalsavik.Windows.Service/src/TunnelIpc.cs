using Dalsavik.Windows.Core;

namespace Dalsavik.Windows.Service;

public static class TunnelIpc
{
    public const string PipeName = TunnelClient.PipeName;
}

/// <summary>The values of TunnelRequest.Command. The app sends the first three as literals.</summary>
public static class TunnelCommand
{
    public const string Connect = "connect";
    public const string Disconnect = "disconnect";
    public const string Status = "status";
    public const string Applying = "applying";
    public const string AwaitClient = "await_client";
}

/// <summary>Traffic through the new tunnel did not pass the readiness probes.</summary>
public sealed class TunnelVerificationFailedException(string code, Exception inner) : IOException(code, inner);
