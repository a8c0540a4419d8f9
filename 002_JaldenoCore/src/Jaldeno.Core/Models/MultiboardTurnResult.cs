using System.Collections.Generic;

namespace Jaldeno.Core.Models;

/// <summary>
/// Outcome of one Tower Defense multiplayer turn: the new state, each board's own turn result
/// and the events that concern the whole match (income, sends, arrivals, eliminations).
/// </summary>
public class MultiboardTurnResult
{
    public MultiboardGameState NewState { get; set; } = new();
    public Dictionary<string, TurnResult> BoardResults { get; set; } = new();
    public List<TurnEvent> GlobalEvents { get; set; } = new();
    public string? WinnerId { get; set; }
}
