/*
 * Picks enemies for one player to send, drawing on a budget of half the energy held by that
 * player's "player1" side. The catalog is sorted by cost; each pick takes the cheapest affordable
 * enemy 70% of the time and otherwise a random affordable one, until the budget drops below the
 * cheapest cost. Only actions are produced: energy is charged later by the resolver, which also
 * keeps only the first MaxSendsPerTurn of them.
 */
using Jaldeno.Core.Models;

namespace Jaldeno.Core.Logic;

/// <summary>
/// Heuristic AI for the Tower Defense send phase.
/// Spends up to half of the available energy on sends, mostly picking the cheapest enemy.
/// </summary>
public class TDSendAI
{
    private readonly Random _rng = new();

    public PlayerActions GenerateSendActions(MultiboardGameState state, string playerId)
    {
        var actions = new PlayerActions { PlayerId = playerId };
        var tdPlayer = state.GetPlayerState(playerId);
        if (tdPlayer == null || tdPlayer.IsEliminated) return actions;

        var board = state.Boards.TryGetValue(playerId, out var b) ? b : null;
        if (board == null) return actions;

        var player = board.Players.FirstOrDefault(p => p.Id == "player1");
        if (player == null) return actions;

        // The budget shrinks by each chosen SendCost, while the board's energy is left untouched.
        var budget = player.Energy / 2;
        var catalog = state.EnemyCatalog;
        if (catalog == null || catalog.Count == 0) return actions;

        var sorted = catalog.OrderBy(e => e.SendCost).ToList();
        var cheapestCost = sorted[0].SendCost;

        while (budget >= cheapestCost)
        {
            var affordable = sorted.Where(e => e.SendCost <= budget).ToList();
            if (affordable.Count == 0) break;

            TDSendableEnemy chosen;
            if (_rng.NextDouble() < 0.7)
                chosen = affordable[0];
            else
                chosen = affordable[_rng.Next(affordable.Count)];

            budget -= chosen.SendCost;
            actions.Actions.Add(new GameAction
            {
                Type = ActionType.SendEnemy,
                PawnId = playerId,
                SpellId = chosen.EnemyId
            });
        }

        return actions;
    }
}
