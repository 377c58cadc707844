namespace Dalsavik.Windows.Core;

/// <summary>A region that was asked for but not given; the connection went elsewhere.</summary>
public sealed record RegionFallback(string RequestedCountry, string? GivenCountry);

/// <summary>Holds the latest fallback until the user dismisses it or a connect gets the region asked for.</summary>
public sealed class RegionFallbackNotice
{
    public RegionFallback? Current { get; private set; }

    /// <summary>Records the outcome of a connect: a notice only when the country given differs.</summary>
    public void Report(string? requested, string? given)
        => Current = string.IsNullOrEmpty(requested) || string.Equals(requested, given, StringComparison.OrdinalIgnoreCase)
            ? null
            : new RegionFallback(requested.ToUpperInvariant(), given?.ToUpperInvariant());

    public void Dismiss() => Current = null;
}
