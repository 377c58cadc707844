using System.IO;

namespace Dalsavik.Windows.App;

/// <summary>
/// When to offer sending the connection log after a failed connect: not again within a day of the
/// last log sent. The time of the last send is kept in a small file.
/// </summary>
public sealed class ConnectionLogOfferPolicy(string? path)
{
    public static readonly TimeSpan Quiet = TimeSpan.FromDays(1);

    public void Sent()
    {
        if (path == null) return;
        try { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, DateTimeOffset.UtcNow.ToString("O")); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public bool Due(DateTimeOffset now)
    {
        try { return path == null || !File.Exists(path) || !DateTimeOffset.TryParse(File.ReadAllText(path), out var last) || now - last >= Quiet; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return true; }
    }
}
