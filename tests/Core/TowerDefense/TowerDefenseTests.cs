using Jaldeno.Core.Logic;
using Jaldeno.Core.Models;
using Xunit;

namespace Jaldeno.Tests.Core;

public class TowerDefenseTests
{
    private static int Steps(GameState board, Position from) =>
        PathFinder.GetBfsDistances(board, board.GetKing("player1")!.Position)[from];

    [Fact]
    public void EnemyAI_AdvancesEveryAttackerTowardTheKing_WithActionsTheValidatorAccepts()
    {
        var board = TdGames.Board(10, ["narkuss"], "wakz", "sakor", "huz");
        var enemies = new TowerDefenseAI().GenerateActions(board, "player2");

        Assert.True(new ActionValidator().ValidateActions(board, enemies).IsValid);
        var after = new TurnResolver().Resolve(board, TestGames.Actions("player1"), enemies).NewState;
        foreach (var enemy in board.Pawns.Where(p => p.PlayerId == "player2"))
            Assert.True(Steps(board, after.Pawn(enemy.Id).Position) < Steps(board, enemy.Position), enemy.Id);
    }

    [Fact]
    public void EnemyAI_CastsAtADefenderInRange_AndTakesTheKingWhenNextToIt()
    {
        var board = TdGames.Board(10, ["narkuss"], "huz", "sakor");
        board.Pawn("player2_huz").Position = new Position(3, 3);   // bomb range 2 from Narkuss at (3,1)
        board.Pawn("player2_sakor").Position = new Position(4, 2); // next to the king at (4,1)
        var enemies = new TowerDefenseAI().GenerateActions(board, "player2");

        Assert.Contains(enemies.Actions, a => a.Type == ActionType.CastSpell && a.PawnId == "player2_huz" && a.SpellId == "huz_bomb");
        Assert.True(new ActionValidator().ValidateActions(board, enemies).IsValid);
        var after = new TurnResolver().Resolve(board, TestGames.Actions("player1"), enemies).NewState;
        Assert.False(after.GetKing("player1")!.IsAlive);
    }

    [Fact]
    public void MultiplayerTurn_PaysIncome_ChargesSends_AndDispatchesToEveryOtherBoard()
    {
        var match = TdGames.Match(10, "a", "b", "c");
        var result = TdGames.Resolver().Resolve(match, new()
        {
            ["a"] = TestGames.Actions("a", TdGames.Send("a", "wakz"), TestGames.Move("a_narkuss", 3, 3)),
        });

        var state = result.NewState;
        Assert.Equal(10 + 2 - 3, state.Boards["a"].GetPlayer("player1")!.Energy);
        Assert.Equal(12, state.Boards["b"].GetPlayer("player1")!.Energy);
        Assert.Equal(3, state.GetPlayerState("a")!.IncomePerTurn);
        Assert.Equal(new Position(3, 3), state.Boards["a"].Pawn("player1_narkuss").Position);
        Assert.DoesNotContain(state.Boards["a"].Pawns, p => p.PlayerId == "player2");
        foreach (var id in new[] { "b", "c" })
            Assert.Single(state.Boards[id].Pawns, p => p.PlayerId == "player2" && p.Name == "Wakz" && p.Position.Y == 13);
        Assert.Equal(2, result.GlobalEvents.OfType<EnemyReceivedEvent>().Count());
        Assert.Equal(10, match.Boards["a"].GetPlayer("player1")!.Energy); // the state handed in is untouched
        Assert.Null(result.WinnerId);
        Assert.Equal(GamePhase.Preparation, state.Phase);
    }

    [Theory]
    [InlineData(new[] { "wakz", "wakz", "wakz", "wakz" }, 3, 12 - 9)] // MaxSendsPerTurn
    [InlineData(new[] { "sakor", "sakor", "sakor" }, 2, 0)]           // no more energy for the third
    [InlineData(new[] { "sakor", "sakor", "wakz" }, 2, 0)]
    [InlineData(new[] { "ghost", "wakz" }, 1, 12 - 3)]                 // not in the catalog
    public void Sends_AreCappedPerTurn_AndPaidFromEnergy(string[] enemyIds, int sent, int energyLeft)
    {
        var match = TdGames.Match(10, "a", "b");
        var result = TdGames.Resolver().Resolve(match, new()
        {
            ["a"] = TestGames.Actions("a", enemyIds.Select(e => TdGames.Send("a", e)).ToArray()),
        });

        Assert.Equal(sent, result.GlobalEvents.OfType<EnemySentEvent>().Count());
        Assert.Equal(sent, result.NewState.Boards["b"].Pawns.Count(p => p.PlayerId == "player2"));
        Assert.Equal(energyLeft, result.NewState.Boards["a"].GetPlayer("player1")!.Energy);
    }

    [Fact]
    public void KillOnOwnBoard_PaysTheKillBonus()
    {
        var match = TdGames.Match(10, "a", "b");
        match.KillBonusEnergy = 2;
        match.Boards["a"].Pawns.Add(TdGames.Enemy("kyria_cat", new Position(3, 5))); // does not move
        var result = TdGames.Resolver().Resolve(match, new()
        {
            ["a"] = TestGames.Actions("a", TestGames.Cast("a_narkuss", "banana", 3, 5)),
        });

        Assert.False(result.NewState.Boards["a"].Pawn("player2_kyria_cat").IsAlive);
        Assert.Equal(10 + 2 + 2, result.NewState.Boards["a"].GetPlayer("player1")!.Energy);
        Assert.Equal(12, result.NewState.Boards["b"].GetPlayer("player1")!.Energy);
    }

    [Fact]
    public void FallenKings_EliminateInTurn_RankByOrderOut_AndLastStandingWins()
    {
        var match = TdGames.Match(10, "a", "b", "c");
        match.Boards["a"].Pawns.Add(TdGames.Enemy("sakor", new Position(4, 2)));
        var resolver = TdGames.Resolver();
        var first = resolver.Resolve(match, new() { ["b"] = TestGames.Actions("b", TdGames.Send("b", "wakz")) });

        var a = first.NewState.GetPlayerState("a")!;
        Assert.True(a.IsEliminated);
        Assert.Equal(3, a.Placement);
        Assert.Single(first.GlobalEvents.OfType<EliminationEvent>(), e => e.PlayerId == "a");
        Assert.Null(first.WinnerId);

        first.NewState.Boards["c"].Pawns.Add(TdGames.Enemy("sakor", new Position(4, 2)));
        var second = resolver.Resolve(first.NewState, new() { ["b"] = TestGames.Actions("b", TdGames.Send("b", "wakz")) });

        Assert.False(second.BoardResults.ContainsKey("a"));
        Assert.Equal(first.NewState.Boards["a"].Pawns.Count, second.NewState.Boards["a"].Pawns.Count); // an eliminated board gets no sends

        Assert.Equal(3, second.NewState.GetPlayerState("a")!.Placement);
        Assert.Equal(2, second.NewState.GetPlayerState("c")!.Placement);
        Assert.Equal("b", second.WinnerId);
        Assert.Equal("b", second.NewState.WinnerId);
        Assert.Equal(GamePhase.Finished, second.NewState.Phase);
    }

    [Fact]
    public void SendEnemy_IsReservedAtItsCatalogCost_AndPassesTheBoardValidator()
    {
        var board = TdGames.Board(10, ["narkuss"]);
        var turn = TestGames.Actions("player1", TdGames.Send("a", "sakor"), TdGames.Send("a", "wakz"), TdGames.Send("a", "ghost"),
            TestGames.Move("player1_narkuss", 3, 3));

        Assert.Equal(9, ActionValidator.ComputeReservedEnergy(board, turn.Actions, TdGames.Catalog));
        Assert.Equal(0, ActionValidator.ComputeReservedEnergy(board, turn.Actions));
        Assert.True(new ActionValidator().ValidateActions(board, turn).IsValid);
    }

    [Theory]
    [InlineData(10)]
    [InlineData(31)]
    public void SendAI_SpendsUpToHalfItsEnergy_OnCatalogEnemies(int energy)
    {
        var match = TdGames.Match(energy, "a", "b");
        var sends = new TDSendAI().GenerateSendActions(match, "a");

        var costs = sends.Actions.Select(s => TdGames.Catalog.Single(e => e.EnemyId == s.SpellId).SendCost).ToList();
        Assert.All(sends.Actions, s => Assert.Equal(ActionType.SendEnemy, s.Type));
        Assert.InRange(costs.Sum(), energy / 2 - 2, energy / 2); // stops only when the cheapest no longer fits
        var result = TdGames.Resolver().Resolve(match, new() { ["a"] = sends });
        Assert.Equal(Math.Min(costs.Count, match.MaxSendsPerTurn), result.GlobalEvents.OfType<EnemySentEvent>().Count());
    }

    [Fact]
    public void SendAI_SendsNothingForAnEliminatedPlayer()
    {
        var match = TdGames.Match(20, "a", "b");
        match.GetPlayerState("a")!.IsEliminated = true;
        Assert.Empty(new TDSendAI().GenerateSendActions(match, "a").Actions);
    }
}
