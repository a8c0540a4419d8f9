using System.Diagnostics;
using Jaldeno.Core.Bots;
using Jaldeno.Core.Logic;
using Jaldeno.Core.Models;
using Xunit;

namespace Jaldeno.Tests.Core;

public class BotPlayTests
{
    private static GameState Game() =>
        TestGames.Duel(new[] { "narkuss", "jeel", "sakor", "wakz", "shark" }, new[] { "tioo", "gobgg", "huz", "joel", "kyria" });

    [Theory]
    [InlineData(BotDifficulty.Easy)]
    [InlineData(BotDifficulty.Normal)]
    [InlineData(BotDifficulty.Hard)]
    public void RosterBot_PlaysATurnTheValidatorAcceptsAndTheResolverResolves(BotDifficulty difficulty)
    {
        var state = Game();
        var human = TestGames.Actions("p2", TestGames.Move("p2_huz", 6, 11), TestGames.Move("p2_joel", 8, 11));
        var known = BotGameDriver.RevealForHardBot(state, human, new Random(1));

        var decision = BotGameDriver.GenerateTurnActions(state, "p1", "p2", 20000, null, 300, difficulty, known, BotRoster.All[0], () => false);

        var actions = decision.Actions;
        Assert.Equal("p1", actions.PlayerId);
        Assert.NotEmpty(actions.Actions);
        Assert.All(actions.Actions, a => Assert.StartsWith("p1_", a.PawnId));
        Assert.True(new ActionValidator().ValidateActions(state, actions).IsValid);
        var result = new TurnResolver().Resolve(state, actions, human);
        Assert.Equal(1, result.NewState.TurnNumber);
        Assert.True(decision.Signals.EvaluationCount > 0);
    }

    [Fact]
    public void NoProfile_NoActions()
    {
        var decision = BotGameDriver.GenerateTurnActions(Game(), "p1", "p2", 300);
        Assert.Empty(decision.Actions.Actions);
    }

    [Fact]
    public void DuelBotAI_StopsAtItsTimeAndEvaluationLimits()
    {
        var state = Game();
        var timed = new DuelBotAI(new BotPersonality(), BotPlan.GroupPush, "narkuss", new Random(3),
            new DuelBotAIConfig { TimeLimitMs = 150, MaxEvaluations = 1_000_000 });
        var sw = Stopwatch.StartNew();
        timed.GenerateActions(state, "p1", "p2");
        Assert.InRange(sw.ElapsedMilliseconds, 0, 4000);

        var counted = new DuelBotAI(new BotPersonality(), BotPlan.RushKing, null, new Random(3),
            new DuelBotAIConfig { TimeLimitMs = 20_000, MaxEvaluations = 40 });
        var actions = counted.GenerateActions(state, "p1", "p2");
        Assert.InRange(counted.LastEvaluationCount, 1, 40);
        Assert.True(new ActionValidator().ValidateActions(state, actions).IsValid);
    }

    [Fact]
    public void RevealForHardBot_ShowsOneToThreeWholeChampionOrders_NeverTheKing()
    {
        var state = Game();
        var human = TestGames.Actions("p2",
            TestGames.Move("p2_king", 7, 12), TestGames.Move("p2_huz", 6, 11), TestGames.Cast("p2_huz", "huz_bomb", 6, 9),
            TestGames.Move("p2_joel", 8, 11), TestGames.Move("p2_tioo", 5, 11),
            new GameAction { Type = ActionType.Evolve, PawnId = "p2_king", TargetPawnId = "p2_kyria" });
        for (int seed = 0; seed < 20; seed++)
        {
            var shown = BotGameDriver.RevealForHardBot(state, human, new Random(seed))!;
            var pawns = shown.Actions.Select(a => a.Type == ActionType.Evolve ? a.TargetPawnId : a.PawnId).Distinct().ToList();
            Assert.InRange(pawns.Count, 1, 3);
            Assert.DoesNotContain("p2_king", pawns);
            foreach (var id in pawns)
                Assert.Equal(human.Actions.Count(a => (a.Type == ActionType.Evolve ? a.TargetPawnId : a.PawnId) == id),
                             shown.Actions.Count(a => (a.Type == ActionType.Evolve ? a.TargetPawnId : a.PawnId) == id));
        }
        Assert.Null(BotGameDriver.RevealForHardBot(state, TestGames.Actions("p2", TestGames.Move("p2_king", 7, 12)), new Random(1)));
        Assert.Null(BotGameDriver.RevealForHardBot(state, null, new Random(1)));
    }

    [Fact]
    public void VisionFilter_HidesWhatThePlayerCannotSee()
    {
        var state = Game();
        var invisible = new StatusEffect { Type = StatusEffectType.Invisibility, RemainingTurns = 2 };
        state.Pawn("p2_kyria").StatusEffects.Add(invisible);
        state.Pawn("p1_wakz").StatusEffects.Add(invisible.Clone());
        var cat = TestGames.Template("kyria_cat").CreatePawn("p2", new Position(3, 12));
        cat.IsSummon = true;
        cat.SummonOwnerPawnId = "p2_kyria";
        state.Pawns.Add(cat);
        state.PendingDelayedSpells.Add(new PendingDelayedSpell { CasterId = "p2_kyria", SpellId = "kyria_minou", TargetPosition = new Position(4, 4), CasterPosition = new Position(4, 13), TurnsRemaining = 1 });
        state.PendingDelayedSpells.Add(new PendingDelayedSpell { CasterId = "p2_gobgg", SpellId = "boom", TargetPosition = new Position(8, 13), CasterPosition = new Position(8, 13), TurnsRemaining = 1 });
        state.PendingDelayedSpells.Add(new PendingDelayedSpell { CasterId = "p2_huz", SpellId = "huz_bomb", TargetPosition = new Position(5, 11), CasterPosition = new Position(5, 13), TurnsRemaining = 1 });
        state.PendingDelayedSpells.Add(new PendingDelayedSpell { CasterId = "p1_wakz", SpellId = "arrow", TargetPosition = new Position(7, 13), CasterPosition = new Position(9, 1), TurnsRemaining = 1 });
        state.TileEffects.Add(new TileEffect { SourcePawnId = "p2_huz", Position = new Position(7, 7), IsHidden = true, RemainingTurns = 2 });
        state.TileEffects.Add(new TileEffect { SourcePawnId = "p1_sakor", Position = new Position(7, 3), IsHidden = true, RemainingTurns = 2 });
        state.TileEffects.Add(new TileEffect { SourcePawnId = "p2_joel", Position = new Position(7, 8), RemainingTurns = 2 });

        var view = BotVisionFilter.Filter(state, "p1");

        Assert.DoesNotContain(view.Pawns, p => p.Id is "p2_kyria" or "p2_kyria_cat");
        Assert.Equal(state.Pawn("p1_wakz").Position, view.Pawn("p1_wakz").Position);
        Assert.Equal(new[] { "p2_gobgg", "p2_huz", "p1_wakz" }, view.PendingDelayedSpells.Select(p => p.CasterId));
        Assert.Equal(new Position(8, 13), view.PendingDelayedSpells[0].TargetPosition);   // resolves on its caster
        Assert.Equal(new Position(-1, -1), view.PendingDelayedSpells[1].TargetPosition);
        Assert.Equal(new Position(7, 13), view.PendingDelayedSpells[2].TargetPosition);
        Assert.Equal(new[] { "p1_sakor", "p2_joel" }, view.TileEffects.Select(t => t.SourcePawnId));
        Assert.Equal(13, state.Pawns.Count);
        Assert.Equal(new Position(5, 11), state.PendingDelayedSpells[2].TargetPosition);
    }

    [Theory]
    [InlineData(5)]
    [InlineData(20)]
    [InlineData(45)]
    [InlineData(120)]
    public void Pacing_RevealsEachChampionOnceWithinTheTurn(int turnSeconds)
    {
        var actions = TestGames.Actions("p1", TestGames.Move("p1_wakz", 9, 2), TestGames.Cast("p1_wakz", "arrow", 9, 7),
            TestGames.Move("p1_jeel", 6, 2), new GameAction { Type = ActionType.Evolve, PawnId = "p1_king", TargetPawnId = "p1_narkuss" });
        var bound = turnSeconds <= 10 ? turnSeconds * 1000 : Math.Min(BotTurnPacing.MaxTotalMs, turnSeconds * 1000 - 8000);
        for (int seed = 0; seed < 10; seed++)
        {
            foreach (var signals in new[] { BotDecisionSignals.None, new BotDecisionSignals(true, 50, 9000f) })
            {
                var schedule = BotTurnPacing.Build(actions, new BotPersonality { RiskTolerance = 0f, Protection = 1f, Randomness = 1f }, signals, turnSeconds, new Random(seed));
                Assert.Equal(new[] { 1, 2, 3 }, schedule.Steps.Select(s => s.ChampionsRevealed));
                Assert.InRange(schedule.TotalMs, 1, bound);
                Assert.All(schedule.Steps, s => Assert.True(s.DelayMs > 0));
            }
        }
        var idle = BotTurnPacing.Build(TestGames.Actions("p1"), new BotPersonality(), BotDecisionSignals.None, turnSeconds, new Random(1));
        Assert.Equal(0, Assert.Single(idle.Steps).ChampionsRevealed);
    }
}
