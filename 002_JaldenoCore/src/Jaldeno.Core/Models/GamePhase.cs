namespace Jaldeno.Core.Models;

/// <summary>
/// Phase of a match
/// </summary>
public enum GamePhase
{
    Preparation,
    Combat,
    Finished,
}
