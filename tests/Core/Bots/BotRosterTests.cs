using Jaldeno.Core.Bots;
using Xunit;

namespace Jaldeno.Tests.Core;

public class BotRosterTests
{
    [Fact]
    public void RosterBot_IsKnownByItsUserId_AndDrawnNearAPlayersRating()
    {
        var opponent = BotRoster.PickOpponent(1000, new Random(7));
        Assert.True(BotRoster.IsBot(opponent.UserId));
        Assert.Same(opponent, BotRoster.Get(opponent.UserId));
        var nearest = BotRoster.All.OrderBy(b => Math.Abs(b.SeedElo - 1000)).Take(8).ToList();
        Assert.Contains(opponent, nearest);
    }

    [Theory]
    [InlineData(490, 1)]
    [InlineData(1200, 3)]
    [InlineData(850, 8)]
    public void PickOpponent_StaysInTheNearestPool_AndSkipsExcludedBots(int rating, int poolSize)
    {
        var pool = BotRoster.All.OrderBy(b => Math.Abs(b.SeedElo - rating)).ThenBy(b => BotRoster.All.ToList().IndexOf(b)).ToList();
        var excluded = new[] { pool[0].UserId };
        var rng = new Random(rating);
        for (int i = 0; i < 30; i++)
        {
            var bot = BotRoster.PickOpponent(rating, rng, excluded, poolSize);
            Assert.NotEqual(pool[0].UserId, bot.UserId);
            Assert.Contains(bot, pool.Skip(1).Take(poolSize));
        }
        var everyoneExcluded = BotRoster.All.Select(b => b.UserId).ToList();
        Assert.NotNull(BotRoster.PickOpponent(rating, rng, everyoneExcluded));
    }

    [Fact]
    public void UnknownIdsAreNotBots_AndUserIdsDeriveFromTheSlug()
    {
        Assert.False(BotRoster.IsBot(""));
        Assert.False(BotRoster.IsBot("p1"));
        Assert.Null(BotRoster.Get(null!));
        Assert.Equal(50, BotRoster.All.Select(b => b.UserId).Distinct().Count());
        var krazoul = BotRoster.All.Single(b => b.Username == "Krazoul");
        Assert.Equal("krazoul", krazoul.Slug);
        Assert.Equal(krazoul.UserId, BotProfileDefinition.DeriveUserId("krazoul"));
        Assert.True(Guid.TryParse(krazoul.UserId, out _));
        Assert.NotEqual(krazoul.UserId, BotProfileDefinition.DeriveUserId("miskaa"));
    }
}
