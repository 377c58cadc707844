using System.Net.NetworkInformation;
using Dalsavik.Windows.Core;

namespace Dalsavik.Windows.App;

/// <summary>Whether the network itself is online: an interface is up and a control-plane endpoint answers a TCP dial.</summary>
public static class NetworkReadiness
{
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);

    public static async Task<bool> Online(Uri[] endpoints, CancellationToken ct)
    {
        if (!NetworkInterface.GetIsNetworkAvailable()) return false;
        string[] keys = endpoints.Select(e => e.Host + ":" + e.Port).Distinct().ToArray();
        using CandidatePreflight dial = new(keys, Timeout);
        await dial.Wait(keys, Timeout + TimeSpan.FromMilliseconds(500), ct);
        return keys.Any(k => dial.State(k) == CandidateReachability.Ok);
    }
}
