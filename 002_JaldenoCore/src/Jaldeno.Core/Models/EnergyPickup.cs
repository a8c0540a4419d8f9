using Jaldeno.Core.Models;

namespace Jaldeno.Core.Models;

/// <summary>
/// Energy pickup on the map
/// </summary>
public class EnergyPickup
{
    public Position Position { get; set; }
    /// <summary>
    /// Defaults to 1, also when a pickup is deserialized without an Amount.
    /// </summary>
    public int Amount { get; set; } = 1;
    public bool IsFromDeath { get; set; } // True if dropped by a pawn's death
    public bool IncludesTileEnergy { get; set; } // True if this pickup comes from an energy effect tile

    public EnergyPickup Clone() => new()
    {
        Position = this.Position, // struct copy
        Amount = this.Amount,
        IsFromDeath = this.IsFromDeath,
        IncludesTileEnergy = this.IncludesTileEnergy
    };
}
