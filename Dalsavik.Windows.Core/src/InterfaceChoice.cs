namespace Dalsavik.Windows.Core;

public static class InterfaceChoice
{
    public static string? Pick(
        IEnumerable<Candidate> interfaces, string? current)
    {
        var all = interfaces.ToList();
        if (current is not null)
        {
            var held = all.FirstOrDefault(i => i.Name == current);
            // Keeping the current interface while it stays usable avoids switching whenever
            // another one ranks better.
            if (held?.Usable == true) return current;
        }
        // Lowest Rank wins; null when nothing is usable.
        return all.Where(i => i.Usable).OrderBy(i => i.Rank)
            .Select(i => i.Name).FirstOrDefault();
    }

    public sealed record Candidate(
        string Name, int Rank, bool Up, bool HasAddress,
        bool HasGateway)
    {
        public bool Usable => Up && HasAddress && HasGateway;
    }
}
