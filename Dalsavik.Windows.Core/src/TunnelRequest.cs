/*
 * Immutable request naming a tunnel command, with optional config, direct-routing choices, policy,
 * kill switch and failover flags that default to off or null.
 */
using System.Text.Json.Nodes;

namespace Dalsavik.Windows.Core;

public sealed record TunnelRequest(
    string Command, JsonNode? Config = null, bool LocalNetworksDirect = false, bool RussianSitesDirect = false, DateTimeOffset? OfflineValidUntil = null,
    bool ChinaServicesDirect = false, ConnectionPolicy? Policy = null, bool KillSwitch = false, bool FinalCandidate = false, string? PolicyCountry = null, bool FastFailover = false);
