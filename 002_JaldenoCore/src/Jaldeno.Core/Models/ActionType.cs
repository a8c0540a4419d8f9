namespace Jaldeno.Core.Models;

/// <summary>
/// Kind of action a player orders for a pawn
/// </summary>
public enum ActionType
{
    Move,
    CastSpell,
    Evolve,
    Resurrect,
    SendEnemy,
}
