using System.Text.Json.Nodes;
using System.Linq;

namespace Dalsavik.Windows.Core;

/// <summary>The referral block of <c>connection/status</c>: <c>enabled</c> switches it off
/// globally, everything else is its content. Unknown keys are ignored, absent ones keep their
/// defaults, so the payload can grow freely.</summary>
public sealed record InviteInfo(
  bool Enabled, bool SignedIn, string? Code, string? Link,
  bool RewardActive, int RewardDays, int MonthlyCap,
  bool BannerShow, int BannerIntervalHours, bool CanEnterCode,
  int Waiting, int Counted, int DaysEarned) {

  /// <summary>The relative path under the connection endpoint.</summary>
  public const string Path = "invite?platform=windows";

  /// <summary>Null when the block holds no usable link: the whole feature stays off then,
  /// independently of the master switch.</summary>
  public static InviteInfo? Parse(JsonNode? answer) {
    string? link = JsonFields.String(answer, "link");
    // Only an absolute https link counts. Anything else makes the whole record null.
    if (link is not { Length: > 0 } || !Uri.TryCreate(link, UriKind.Absolute, out Uri? uri)
        || uri.Scheme != Uri.UriSchemeHttps)
      return null;
    JsonNode? reward = answer?["reward"], banner = answer?["banner"], stats = answer?["stats"];
    return new InviteInfo(
      Enabled: JsonFields.Bool(answer, "enabled"),
      SignedIn: JsonFields.Bool(answer, "signed_in"),
      Code: JsonFields.String(answer, "code"),
      Link: link,
      RewardActive: JsonFields.Bool(reward, "active"),
      RewardDays: Number(reward, "days"),
      MonthlyCap: Number(reward, "monthly_cap"),
      BannerShow: JsonFields.Bool(banner, "show"),
      BannerIntervalHours: Math.Max(1, Number(banner, "interval_hours")),
      CanEnterCode: JsonFields.Bool(answer, "can_enter_code"),
      Waiting: Number(stats, "waiting"),
      Counted: Number(stats, "counted"),
      DaysEarned: Number(stats, "days"));
  }

  /// <summary>
  /// Missing values, or values not readable as an int, give 0. Negative values are clamped to 0.
  /// </summary>
  private static int Number(JsonNode? node, string key)
    => node?[key] is JsonValue value && value.TryGetValue(out int number) ? Math.Max(0, number) : 0;

  /// <summary>A code as typed: lower case, a pasted link reduced to its last path part. Null when
  /// it cannot be a valid code — six to sixteen lower-case letters and digits.</summary>
  public static string? CleanCode(string? typed) {
    string code = (typed ?? "").Trim().ToLowerInvariant();
    int slash = code.LastIndexOf('/');
    if (slash >= 0) code = code[(slash + 1)..];
    // The explicit ASCII range matters because ToLowerInvariant can leave non-ASCII letters in
    // place.
    return code.Length is >= 6 and <= 16 && code.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9'))
      ? code : null;
  }
}
