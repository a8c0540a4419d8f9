namespace Jaldeno.Core.Models;

/// <summary>
/// Pawn evolution level (Bronze = level 1, Silver = level 2, Gold = level 3)
/// </summary>
public enum EvolutionLevel
{
    Bronze = 1,
    Silver = 2,
    Gold = 3,
}
