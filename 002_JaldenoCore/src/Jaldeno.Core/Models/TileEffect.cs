using Jaldeno.Core.Models;

namespace Jaldeno.Core.Models;

/// <summary>
/// Tile effect (fire, heal) - 1 turn duration by default
/// </summary>
public class TileEffect
{
    public Position Position { get; set; }
    // ID du pion ayant posé l'effet. Défaut "" pour les effets antérieurs.
    public string SourcePawnId { get; set; } = string.Empty;
    public SpellType EffectType { get; set; }
    public int RemainingTurns { get; set; }
    public bool IsHidden { get; set; } // camouflage du poseur (stash)
    
    /// <summary>
    /// A new field must be copied here, or GameState.Clone snapshots lose it.
    /// </summary>
    public TileEffect Clone() => new()
    {
        Position = this.Position, // struct copy → déjà indépendant
        SourcePawnId = this.SourcePawnId,
        EffectType = this.EffectType,
        RemainingTurns = this.RemainingTurns,
        IsHidden = this.IsHidden
    };
}
