namespace Dalsavik.Windows.App;

/// <summary>A sign-in step the form refuses before or after asking the server; Key is the text to show.</summary>
public sealed class AuthenticationFailure(string key) : Exception(key)
{
    public string Key { get; } = key;
}

/// <summary>The body of auth/verify and auth/verify/resend: {"preauth_id": …}.</summary>
public sealed record AuthVerifyBody([property: System.Text.Json.Serialization.JsonPropertyName("preauth_id")] string PreauthId);
