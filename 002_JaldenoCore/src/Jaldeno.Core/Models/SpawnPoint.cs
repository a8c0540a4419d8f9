/*
 * Describes one spawn cell on a map: its position, team index, whether the king spawns there, its
 * spawn order and its orientation. Being a struct, it is copied by value.
 */
namespace Jaldeno.Core.Models;

public struct SpawnPoint
{
    public Position Position { get; set; }
    public int TeamIndex { get; set; } // 0 = Team 1, 1 = Team 2
    public bool IsKingSpawn { get; set; }
    public int SpawnOrder { get; set; }
    /// <summary>Orientation du spawn. Défaut 0.</summary>
    public int RotationSteps { get; set; }

    public SpawnPoint(Position position, int teamIndex, bool isKingSpawn, int spawnOrder = 0, int rotationSteps = 0)
    {
        Position = position;
        TeamIndex = teamIndex;
        IsKingSpawn = isKingSpawn;
        SpawnOrder = spawnOrder;
        RotationSteps = rotationSteps;
    }
}
