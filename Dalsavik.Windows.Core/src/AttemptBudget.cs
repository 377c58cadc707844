/*
 * Turns a policy's attempt budget into a TimeSpan, with MaxValue meaning unbounded, and judges
 * against it when to stop, which try is the last, and an overall limit.
 */
namespace Dalsavik.Windows.Core;

/// <summary>How long one connection attempt may run before it is given up.</summary>
public static class AttemptBudget
{
    /// <summary>
    /// Zero is not a positive budget, so Of reads it as unbounded.
    /// </summary>
    public const double DefaultSeconds = 0;
    public const string TimeoutCode = "attempt_timeout";

    public static readonly TimeSpan UnboundedSafetyLimit = TimeSpan.FromMinutes(10);

    /// <summary>No positive budget means unbounded.</summary>
    public static TimeSpan Of(ConnectionPolicy policy) =>
        policy.AttemptBudgetSeconds > 0
            ? TimeSpan.FromSeconds(policy.AttemptBudgetSeconds)
            : TimeSpan.MaxValue;

    /// <summary>
    /// Never spent before a first try, however much time has passed.
    /// </summary>
    public static bool Spent(TimeSpan elapsed, TimeSpan budget, int tried) =>
        tried > 0 && elapsed >= budget;

    /// <summary>
    /// MaxValue is tested first so the sum cannot overflow; with a 30s budget, 20s elapsed and a
    /// 10s request timeout, this try is final.
    /// </summary>
    public static bool IsFinal(TimeSpan elapsed, TimeSpan budget, ConnectionPolicy policy, bool lastResort) =>
        lastResort
        || budget != TimeSpan.MaxValue && elapsed + policy.Clamped().ConnectRequestTimeout >= budget;

    public static TimeSpan SafetyLimit(TimeSpan budget, ConnectionPolicy policy) =>
        budget == TimeSpan.MaxValue
            ? UnboundedSafetyLimit
            : budget + TunnelClient.ResponseTimeout(
                new TunnelRequest("connect", null, false, false, null, false, policy, false, true, null, false));

    public static string CancelledOutcome(bool byUser) => byUser ? "cancel" : "fail";
}
