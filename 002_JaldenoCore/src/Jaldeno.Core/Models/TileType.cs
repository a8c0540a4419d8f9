namespace Jaldeno.Core.Models;

/// <summary>
/// Map tile types (stored as int in MapDefinition.Tiles; 0 = Hole, not walkable)
/// </summary>
public enum TileType
{
    Hole,
    Normal,
    Energy,
    KingStart,
    PawnStart,
    KingStartRed,
    PawnStartRed,
    Pillar,
    Pit,
}
