namespace Dalsavik.Windows.Core;

public enum CandidateReachability
{
    Ok = 0,
    Fail = 1,
    Pending = 2,
    NotApplicable = 3,
}

public enum ConnectStage
{
    Preparing = 0,
    ResolvingRoutes = 1,
    TryingRoute = 2,
}

/// <summary>
/// System.Text.Json writes enums as numbers by default, so these values are the wire format shared
/// with the service. The service and the app name some states differently; each alias is the
/// same number, so both ends read one state: a stopped or failed tunnel is Disconnected, a start
/// is Connecting, and a tunnel whose traffic checks are failing is Recovering.
/// </summary>
public enum ConnectionState
{
    Disconnected = 0,
    Connecting = 1,
    Connected = 2,
    Disconnecting = 3,
    Recovering = 4,
    Idle = Disconnected,
    Stopped = Disconnected,
    Error = Disconnected,
    Starting = Connecting,
    Degraded = Recovering,
    Reconnecting = Recovering,
}

public enum NotificationTarget
{
    None = 0,
    Promo = 1,
    Plans = 2,
    Support = 3,
    Link = 4,
}

/// <summary>
/// Member names form the reported timeout codes, so renaming one changes the diagnostic token.
/// </summary>
public enum TunnelFailurePhase
{
    Endpoint = 0,
    Configuration = 1,
    RuntimeCheck = 2,
    ProxyStart = 3,
    TunStart = 4,
    TrafficProbe = 5,
    Runtime = 6,
}
