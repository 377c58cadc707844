namespace Dalsavik.Windows.Core;

/// <summary>One kill-switch rule.</summary>
public sealed record KillSwitchRule(bool V6, bool Inbound, bool Permit, string Kind, string? Value = null);
