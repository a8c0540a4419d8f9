namespace Jaldeno.Core.Models;

/// <summary>
/// Game modes
/// </summary>
public enum GameMode
{
    /// <summary>
    /// 1v1 - Two players
    /// </summary>
    Duel,
    
    /// <summary>
    /// 2v2 - Two teams of two players
    /// </summary>
    Teams2v2,

    /// <summary>
    /// Team-Death-Match - chacun pour soi.
    /// </summary>
    TeamsDeathMatch,

    /// <summary>
    /// 1v1 contre l'IA (limites de MatchLimits)
    /// </summary>
    Versus,

    /// <summary>
    /// Chacun pour soi a 3 ou 4 joueurs
    /// </summary>
    FFA3,
    /// <summary>
    /// Four-player counterpart of FFA3. Enum values take their position as their number, so
    /// inserting a mode shifts every later value.
    /// </summary>
    FFA4,

    /// <summary>
    /// Modes de la carte 4 joueurs (default_4p)
    /// </summary>
    Singleplayer,
    Assimilate,
    Manual,

    /// <summary>
    /// Tower defense multijoueur (carte Map_TD)
    /// </summary>
    TDMultiplayer,
}
