using Jaldeno.Core.Bots;
using Jaldeno.Core.Models;
using Xunit;

namespace Jaldeno.Tests.Core;

public class BotDraftTests
{
    private static readonly string[] Champions =
        { "wakz", "narkuss", "sakor", "joel", "lyegaia", "jeel", "huz", "jiraya", "shark", "gobgg", "tioo", "kyria" };

    /// <summary>Random whose every draw is the given fraction (Next(n) = n * fraction).</summary>
    private sealed class FixedRandom(double fraction) : Random
    {
        protected override double Sample() => fraction;
    }

    [Fact]
    public void RosterBot_BansThenPicksIntoFreeSlots_AsTheDraftLocksEachPhase()
    {
        var bot = BotRoster.All[3];
        var me = new PlayerDraftState { PlayerId = bot.UserId };
        var draft = new DraftState { AvailablePawns = Champions.ToList(), PlayerStates = { me, new PlayerDraftState { PlayerId = "human" } } };
        var playable = Champions.Where(c => c != "jeel").ToList();

        BotGameDriver.FillDraftSelection("g1", draft, me, playable);
        Assert.Contains(me.Selection, Champions);
        Assert.Equal(-1, me.SelectionSlot);
        draft.BannedPawns.Add(me.Selection!);
        draft.BannedPawns.Add("narkuss");

        for (draft.CurrentPhase = 1; draft.IsPickPhase; draft.CurrentPhase++)
        {
            me.Selection = null;
            BotGameDriver.FillDraftSelection("g1", draft, me, playable);
            var pick = me.Selection!;
            Assert.DoesNotContain(pick, draft.BannedPawns);
            Assert.DoesNotContain(pick, me.Picks);
            Assert.Contains(pick, playable);
            Assert.True(me.IsSlotFree(me.SelectionSlot));
            me.Picks.Add(pick);
            Assert.Equal(me.SelectionSlot, me.AssignSlot(me.Picks.Count - 1, me.SelectionSlot, draft.TotalPickPhases));
        }

        Assert.Equal(-1, me.FirstFreeSlot(draft.TotalPickPhases));
        Assert.Equal(5, me.BoardOrderedPicks().Distinct().Count());
        Assert.Equal(me.PickAtSlot(0), me.BoardOrderedPicks()[0]);

        // A selection already made is kept; a human seat is left alone.
        me.Selection = "wakz";
        BotGameDriver.FillDraftSelection("g1", draft, me, playable);
        Assert.Equal("wakz", me.Selection);
        BotGameDriver.FillDraftSelection("g1", draft, draft.PlayerStates[1], playable);
        Assert.Null(draft.PlayerStates[1].Selection);
    }

    [Theory]
    [InlineData(new[] { 2, 0, 1 }, new[] { 2, 0, 1 })]
    [InlineData(new[] { 1, 1, 0 }, new[] { 0, 1, 2 })]   // duplicate: back to the pick index
    [InlineData(new[] { 0, -1, 2 }, new[] { 0, 1, 2 })]  // negative
    [InlineData(new[] { 2 }, new[] { 0, 1, 2 })]         // not covering every pick
    public void SlotOfPick_UsesExplicitSlotsOnlyWhenValid(int[] slots, int[] expected)
    {
        var ps = new PlayerDraftState { Picks = { "wakz", "jeel", "huz" }, PickSlots = slots.ToList() };
        Assert.Equal(expected, Enumerable.Range(0, 3).Select(ps.SlotOfPick));
    }

    [Theory]
    [InlineData(new[] { 3, 0 }, 1, 1)]
    [InlineData(new[] { 3, 0 }, 3, 1)]     // wanted slot taken: first free
    [InlineData(new[] { 3, 0 }, 9, 1)]     // off the grid: first free
    [InlineData(new[] { 3, 3 }, 1, 2)]     // invalid earlier slots: picks 0 and 1 hold slots 0 and 1
    public void AssignSlot_HonoursAFreeWantedSlotElseTheFirstFree(int[] earlier, int wanted, int assigned)
    {
        var ps = new PlayerDraftState { Picks = { "wakz", "jeel", "huz" }, PickSlots = earlier.ToList() };
        Assert.Equal(assigned, ps.AssignSlot(2, wanted, 5));
        Assert.Equal(assigned, ps.SlotOfPick(2));
    }

    [Fact]
    public void BoardOrderAndSkinsFollowThePicks_AndClonesAreIndependent()
    {
        var ps = new PlayerDraftState { PlayerId = "p1", Picks = { "wakz", "jeel", "huz" }, PickSkins = { "gold", "" }, PickSlots = { 4, 0, 2 }, Selection = "tioo", SelectionSlot = 1 };
        Assert.Equal(new[] { "jeel", "huz", "wakz" }, ps.BoardOrderedPicks());
        Assert.Equal(1, ps.FirstFreeSlot(5));
        Assert.Equal("gold", ps.SkinOfPick("wakz"));
        Assert.Equal("", ps.SkinOfPick("huz"));

        var draft = new DraftState { PlayerStates = { ps }, BannedPawns = { "kyria" } };
        var clone = draft.Clone();
        clone.PlayerStates[0].Picks.Add("tioo");
        clone.PlayerStates[0].PickSlots[0] = 3;
        clone.BannedPawns.Clear();
        Assert.Equal(3, ps.Picks.Count);
        Assert.Equal(4, ps.SlotOfPick(0));
        Assert.Single(draft.BannedPawns);

        var broadcast = draft.CloneForBroadcast().PlayerStates[0];
        Assert.Null(broadcast.Selection);
        Assert.Equal(-1, broadcast.SelectionSlot);
        Assert.Equal("tioo", ps.Selection);
    }

    [Fact]
    public void CarryAndPlan_FollowEvolveAppetiteAndPersonality()
    {
        var neutral = new BotPersonality { PreferredPlans = { BotPlan.RushKing } };
        Assert.Equal("narkuss", BotDraftBrain.ChooseCarry(new[] { "wakz", "narkuss", "jeel" }, neutral));
        var fan = new BotPersonality { ChampionBias = { ["wakz"] = 4f } };
        Assert.Equal("wakz", BotDraftBrain.ChooseCarry(new[] { "wakz", "narkuss" }, fan));

        Assert.Equal(BotPlan.GroupPush, BotDraftBrain.ChoosePlan(new[] { "wakz" }, neutral, new FixedRandom(0)));
        var greedy = new BotPersonality { Greed = 0.9f, PreferredPlans = { BotPlan.RushKing } };
        Assert.Equal(BotPlan.FarmEnergy, BotDraftBrain.ChoosePlan(new[] { "gobgg" }, greedy, new FixedRandom(0)));
        Assert.Equal(BotPlan.RushKing, BotDraftBrain.ChoosePlan(new[] { "gobgg" }, greedy, new FixedRandom(0.9)));
    }

    [Theory]
    [InlineData("threat", BotPlan.GroupPush, BotPlan.ProtectKing)]
    [InlineData("rich", BotPlan.FarmEnergy, BotPlan.EvolveCarry)]
    [InlineData("ahead", BotPlan.GroupPush, BotPlan.RushKing)]
    [InlineData("noTioo", BotPlan.DaggerHunt, BotPlan.FarmEnergy)]
    [InlineData("calm", BotPlan.EvolveCarry, BotPlan.EvolveCarry)]
    public void ReconsiderPlan_ReadsTheBoard(string board, BotPlan current, BotPlan expected)
    {
        var state = TestGames.Duel(new[] { "wakz", "jeel", "huz" }, new[] { "sakor", "joel", "shark" });
        var king = state.Pawn("p1_king").Position;
        if (board == "threat")
        {
            state.Pawn("p2_sakor").Position = new Position(king.X, king.Y + 1);
            state.Pawn("p2_joel").Position = new Position(king.X + 1, king.Y + 1);
        }
        if (board == "rich") state.GetPlayer("p1")!.Energy = 15;
        if (board == "ahead") { state.Pawn("p2_sakor").IsAlive = false; state.Pawn("p2_joel").IsAlive = false; }
        var personality = new BotPersonality { Aggression = 0.8f, Protection = 0.8f, PreferredPlans = { BotPlan.FarmEnergy } };
        Assert.Equal(expected, BotDraftBrain.ReconsiderPlan(state, "p1", current, personality, new FixedRandom(0.9)));
    }
}
