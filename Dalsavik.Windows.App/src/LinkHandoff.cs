using System.IO;
using System.IO.Pipes;
using System.Text;

namespace Dalsavik.Windows.App;

/// <summary>
/// One app per user: a second start hands its dalsavik:// links to the running one over a local
/// pipe named for the user, and leaves.
/// </summary>
public static class LinkHandoff
{
    private static readonly string Name = "Dalsavik.Windows.Links." + Environment.UserName;

    public static bool IsLink(string argument) => argument.StartsWith("dalsavik://", StringComparison.OrdinalIgnoreCase);

    /// <summary>False when no app is listening, so this start carries on as the running one.</summary>
    public static bool Send(IEnumerable<string> links)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            pipe.Connect(500);
            using var writer = new StreamWriter(pipe, new UTF8Encoding(false));
            foreach (var link in links) writer.WriteLine(link);
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Hands each link a later start sends to opened, one connection after another.</summary>
    public static async Task Listen(Action<string> opened)
    {
        while (true)
        {
            NamedPipeServerStream pipe;
            try { pipe = new(Name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { LabLog.Write("link handoff not listening: " + ex.Message); return; }
            await using (pipe)
            {
                try
                {
                    await pipe.WaitForConnectionAsync();
                    using var reader = new StreamReader(pipe, new UTF8Encoding(false));
                    while (await reader.ReadLineAsync() is { } link)
                        if (IsLink(link)) opened(link);
                }
                catch (IOException) { }
            }
        }
    }
}
