/*
 * Signals failed traffic verification and carries every probe outcome collected.
 */
using System.IO;

namespace Dalsavik.Windows.Core;

public sealed class TrafficNotReady(string code, IReadOnlyList<ProbeOutcome> results) : IOException(code)
{
    public IReadOnlyList<ProbeOutcome> Results { get; } = results;
}
