namespace Dalsavik.Windows.Core;

/// <summary>Attachments for one support message.</summary>
public static class Images
{
    /// <summary>
    /// A message carries one image: the first that is a supported picture within the size limit.
    /// Null when there is none, so the message goes out as text.
    /// </summary>
    public static byte[]? Envelope(IEnumerable<byte[]> images)
        => images.FirstOrDefault(x => x.Length is > 0 and <= (int)SupportChat.MaxImageBytes && SupportChat.ImageMime(x) != null);
}
