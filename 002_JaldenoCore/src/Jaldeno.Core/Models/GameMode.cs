namespace Jaldeno.Core.Models;

/// <summary>
/// Game modes
/// </summary>
public enum GameMode
{
    /// <summary>
    /// 1v1 - Two players
    /// </summary>
    Mode1v1,
    
    /// <summary>
    /// 2v2 - Two teams of two players
    /// </summary>
    Teams2v2,

    /// <summary>
    /// Team-Death-Match - chacun pour soi.
    /// </summary>
    TeamsDeathMatch,
}
