using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Linq;

namespace Jaldeno.Core.Models;

/// <summary>
/// Action sent by a player from a Client.
/// Unified model for Movement, ActiveSpell and KingAction to simplify JSON serialization.
/// </summary>
public class GameAction
{
    public ActionType Type { get; set; }
    public string PawnId { get; set; } = string.Empty;
    
    // Movement or Cast target coordinates
    public Position TargetPosition { get; set; } = new Position(-1, -1);
    
    // Spell-specific data
    public string? SpellId { get; set; }
    public string? TargetPawnId { get; set; } // For targeted spells like MindControl

    /// <summary>
    /// (-1, -1) is the "no target" default. A target counts only when both coordinates are
    /// non-negative, so (-1, 3) also counts as none.
    /// </summary>
    [JsonIgnore]
    public bool HasTargetPosition => TargetPosition.X >= 0 && TargetPosition.Y >= 0;
}

public class PlayerActions
{
    public string PlayerId { get; set; } = string.Empty;
    public List<GameAction> Actions { get; set; } = new();

    [JsonIgnore]
    public IEnumerable<GameAction> Movements => Actions.Where(a => a.Type == ActionType.Move);
    
    [JsonIgnore]
    public IEnumerable<GameAction> Spells => Actions.Where(a => a.Type == ActionType.CastSpell);
    
    /// <summary>
    /// These views are lazy and re-read Actions on each enumeration. Actions of any other type
    /// appear in none of the three.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<GameAction> KingActions => Actions.Where(a => a.Type == ActionType.Resurrect || a.Type == ActionType.Evolve);
}
