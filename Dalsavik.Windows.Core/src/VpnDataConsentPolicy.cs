/*
 * Any stored disclosure version below 2, including 0 or negative, requires showing the disclosure
 * again.
 */
namespace Dalsavik.Windows.Core;

// Version 2 supersedes earlier acceptances.
public static class VpnDataConsentPolicy
{
    public const int CurrentDisclosureVersion = 2;

    public static bool RequiresDisclosure(int storedVersion)
        => storedVersion < CurrentDisclosureVersion;
}
