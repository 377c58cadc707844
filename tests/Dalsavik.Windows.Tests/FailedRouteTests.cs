/*
 * Writes one failed route into a temp JSON file, then reads it back through a second
 * RecentFailedRoutes to check that it both persists and expires.
 */
using Dalsavik.Windows.Core;
using Xunit;

namespace Dalsavik.Windows.Tests;

public class FailedRouteTests
{
    [Fact]
    public void FailedRouteIsSkippedUntilItsWindowPassesAndSurvivesRestart()
    {
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        var now = DateTimeOffset.UtcNow;
        var key = RecentFailedRoutes.Key(42, "VLESS_REALITY", "e1", "Node.Example");
        Assert.Equal("42|vless_reality|e1|node.example", key);
        new RecentFailedRoutes(file).Failed(key, now);
        var reloaded = new RecentFailedRoutes(file);
        Assert.Contains(key, reloaded.Recent(now.AddMinutes(1)));
        // At exactly Window after the failure the route no longer counts as recent.
        Assert.DoesNotContain(key, reloaded.Recent(now + RecentFailedRoutes.Window));
        File.Delete(file);
    }
}
