namespace Jaldeno.Core.Models;

/// <summary>
/// Status effects that can be applied to a pawn
/// </summary>
public enum StatusEffectType
{
    Shield,
    BrokenShield,
    Invisibility,
    Invulnerability,
    Freeze,
    Stun,
    Immobile,
    Paralysis,
    Silence,
    Cancelled,
    Taunt,
    DuelBonus,
    DuelMalus,
    WinAllDuels,
    DoubleHarvest,
    Cristallisation,
    Ghost,
    Zombified,
    PredatorMark,
    KamikazeCountdown,
    PendingExplosion,
    Kills,
}
