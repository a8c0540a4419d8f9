/*
 * Holds one player's in-game record (identity, energy, team, board slot, elimination flag and orbs
 * collected), and Clone copies each field into a new object so GameState.Clone snapshots do not
 * share players.
 */
using Jaldeno.Core.Models;

namespace Jaldeno.Core.Models;

public class Player
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int Energy { get; set; }
    /// <summary>
    /// A negative TeamId means GameState.AreAllies treats the player as allied only with itself.
    /// </summary>
    public int TeamId { get; set; } = -1; // -1 = no team
    public int SlotIndex { get; set; }
    public bool IsEliminated { get; set; }
    /// <summary>
    /// Orbes d'énergie récoltées sur la map par ce joueur.
    /// </summary>
    public int TotalOrbsCollected { get; set; }

    public Player Clone() => new()
    {
        Id = this.Id,
        Name = this.Name,
        Energy = this.Energy,
        TeamId = this.TeamId,
        SlotIndex = this.SlotIndex,
        IsEliminated = this.IsEliminated,
        TotalOrbsCollected = this.TotalOrbsCollected,
    };
}
