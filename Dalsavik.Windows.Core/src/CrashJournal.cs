using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dalsavik.Windows.Core;

/// <summary>
/// Local-first store for crash reports. A crash is kept on disk and submitted on the
/// next launch — the report still says when it happened.
/// </summary>
public sealed class CrashJournal
{
    /// <summary>
    /// A null path turns the journal off: Read yields an empty list, while Write and Clear do
    /// nothing.
    /// </summary>
    private readonly string? path;

    /// <summary>The most recent reports to keep; older ones are dropped.</summary>
    public const int Keep = 5;

    public CrashJournal(string? path) => this.path = path;

    public void Capture(Exception exception, string appVersion, DateTimeOffset at)
    {
        try
        {
            var reports = Read();
            // The new report goes last, so the oldest sit at the front and are trimmed first. Five
            // stored plus one new drops the first, leaving five.
            reports.Add(Report(exception, appVersion, at));
            while (reports.Count > Keep) reports.RemoveAt(0);
            Write(reports);
        }
        catch (Exception) { /* a crash while recording a crash is beyond usefulness */ }
    }

    public List<JsonObject> Pending()
    {
        // Only an unreadable or malformed file gives an empty list here; any other exception type
        // reaches the caller.
        try { return Read(); }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
        { return new List<JsonObject>(); }
    }

    public void Clear()
    {
        try { if (path is not null && File.Exists(path)) File.Delete(path); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    public static JsonObject Report(Exception exception, string appVersion, DateTimeOffset at)
    {
        // Unwrap wrappers so the report names the real failure. An AggregateException with
        // exactly one inner is reported as if the inner had been thrown; other aggregates
        // are left alone.
        var unwrapped = exception;
        while (unwrapped is AggregateException { InnerExceptions.Count: 1 } aggregate) unwrapped = aggregate.InnerExceptions[0];

        // These two types only wrap the real failure, so walk inward to the first exception that
        // is neither.
        var head = unwrapped;
        while (head.InnerException is not null
               && head is System.Reflection.TargetInvocationException or TypeInitializationException)
            head = head.InnerException;

        // Frames start at the unwrapped exception, so wrapper frames are not in the report.
        var frames = Frames(head);
        // The first frame in the app's own namespace is preferred over framework frames. If there
        // is none, the first frame is used, and "unknown" when there are no frames at all.
        var topFrame = frames.FirstOrDefault(f => f.StartsWith("Dalsavik.", StringComparison.Ordinal)) ?? frames.FirstOrDefault() ?? "unknown";
        var type = head.GetType().FullName ?? head.GetType().Name;
        return new JsonObject
        {
            ["client_request_id"] = Guid.NewGuid().ToString(),
            ["platform"] = "windows",
            ["process"] = "app",
            ["kind"] = "crash",
            ["signature"] = Cut($"{type} at {topFrame}", 200),
            ["group_key"] = Cut($"{type}|{topFrame}", 200),
            ["reason"] = Cut(type, 200),
            ["app_version"] = Cut(appVersion, 32),
            ["os_version"] = Cut("Windows " + Environment.OSVersion.Version, 48),
            ["occurred_at"] = at.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            ["stack"] = new JsonArray(frames.Take(60).Select(f => (JsonNode?)f).ToArray()),
        };
    }

    /// <summary>Stack frames from the exception and every inner one, capped. Raw addresses
    /// are unreadable without CI-generated PDBs, which is why this ships method names.</summary>
    public static List<string> Frames(Exception exception)
    {
        var frames = new List<string>();
        // The cap is checked only between exceptions, so one long trace can push the count past
        // 120.
        for (Exception? current = exception; current is not null && frames.Count < 120; current = current.InnerException)
        {
            foreach (var frame in new System.Diagnostics.StackTrace(current, false).GetFrames())
            {
                var method = frame.GetMethod();
                // Frames without method metadata are skipped.
                if (method is null) continue;
                frames.Add(Cut($"{method.DeclaringType?.FullName ?? "?"}.{method.Name}", 180));
            }
            // This marker separates each inner exception's frames from the outer ones.
            if (current.InnerException is not null) frames.Add($"--- caused by {current.InnerException.GetType().FullName ?? "?"}");
        }
        return frames;
    }

    /// <summary>Prepares a pending report for upload: attributes it to this install's id and
    /// a coarse country, or refuses a stale one. Returns null when the report should not be
    /// sent at all.</summary>
    public static JsonObject? ForUpload(JsonObject report, string installationId, string? country, DateTimeOffset now)
    {
        // A report without a valid GUID id or a non-blank signature is never sent.
        if (!Guid.TryParse(JsonFields.String(report, "client_request_id"), out _) || string.IsNullOrWhiteSpace(JsonFields.String(report, "signature"))) return null;
        // A report from more than 30 days ago is a bug diagnosed too late to matter.
        if (DateTimeOffset.TryParse(JsonFields.String(report, "occurred_at"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var crashed)
            && now - crashed > TimeSpan.FromDays(30)) return null;

        // Work on a clone so the pending report itself stays unchanged.
        var prepared = (JsonObject)report.DeepClone();
        prepared["installation_id"] = Cut(installationId.ToLowerInvariant(), 64);
        // Only a two-character country is attached, uppercased. Any other value is omitted.
        if (country is { Length: 2 }) prepared["client_country"] = country.ToUpperInvariant();
        return prepared;
    }

    private List<JsonObject> Read()
    {
        if (path is null || !File.Exists(path)) return new List<JsonObject>();
        // Valid JSON that is not an array reads as empty. Malformed JSON throws.
        if (JsonNode.Parse(File.ReadAllText(path)) is not JsonArray array) array = new JsonArray();
        // Non-object elements are dropped. Cloning detaches each node from the parsed array,
        // because a JsonNode can have only one parent.
        return array.OfType<JsonObject>().Select(x => (JsonObject)x.DeepClone()).ToList();
    }

    private void Write(List<JsonObject> reports)
    {
        if (path is null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, new JsonArray(reports.Select(r => r.DeepClone()).ToArray()).ToJsonString());
    }

    /// <summary>
    /// Truncates to at most max UTF-16 units: Cut("abcdef", 4) gives "abcd".
    /// </summary>
    private static string Cut(string text, int max) => text.Length > max ? text[..max] : text;
}
