using System.Text.Json;
using Jaldeno.Core.Logic;
using Jaldeno.Core.Models;
using Xunit;

namespace Jaldeno.Tests.Core;

public class CampaignSprintTests
{
    private static readonly string[] Track = { "p1", "p2", "p3", "p4", "p5" };

    [Fact]
    public void Campaign_opens_every_puzzle_up_to_the_one_after_the_frontier()
    {
        var cleared = new HashSet<string> { "p1", "p3" };

        int frontier = CampaignUnlock.Frontier(Track, cleared.Contains);

        Assert.Equal(2, frontier);
        Assert.Equal(new[] { true, true, true, true, false }, Enumerable.Range(0, Track.Length).Select(i => CampaignUnlock.IsUnlocked(i, frontier)));
    }

    [Fact]
    public void With_nothing_cleared_only_the_first_puzzle_is_open()
    {
        Assert.Equal(-1, CampaignUnlock.Frontier(Track, _ => false));
        Assert.Equal(-1, CampaignUnlock.Frontier(null, _ => true));
        Assert.Equal(-1, CampaignUnlock.Frontier(new[] { "" }, _ => true));
        Assert.True(CampaignUnlock.IsUnlocked(0, -1));
        Assert.False(CampaignUnlock.IsUnlocked(1, -1));
        Assert.False(CampaignUnlock.IsUnlocked(-1, 3));
    }

    [Fact]
    public void A_sprint_run_earns_xp_for_its_solved_attempts()
    {
        var json = """
            {"runId":"r1","userId":"u1","score":40,"attempts":[
              {"puzzleId":"a","success":true,"turns":2},{"puzzleId":"b","success":true,"attempts":3},
              {"puzzleId":"c","success":false},{"puzzleId":"d","success":true},
              {"puzzleId":"e","success":true},{"puzzleId":"f","success":true}]}
            """;

        var run = JsonSerializer.Deserialize<SprintRun>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

        Assert.Equal(6, run.Attempts.Count);
        Assert.Equal(new[] { 1, 3, 1, 1, 1, 1 }, run.Attempts.Select(a => a.Attempts));
        Assert.Equal(1, XpRewards.ComputeSprintXp(run.Attempts.Count(a => a.Success)));
    }

    [Theory]
    [InlineData(-3, 0)]
    [InlineData(0, 0)]
    [InlineData(4, 0)]
    [InlineData(5, 1)]
    [InlineData(9, 1)]
    [InlineData(10, 2)]
    public void Sprint_xp_is_one_per_five_puzzles_solved(int solved, int xp)
    {
        Assert.Equal(xp, XpRewards.ComputeSprintXp(solved));
    }
}
