namespace Jaldeno.Core.Models;

/// <summary>
/// Spell category
/// </summary>
public enum SpellType
{
    Damage,
    Aoe,
    Control,
    Displacement,
    Swap,
    Slam,
    Support,
    Summon,
}

/// <summary>
/// Shape of the area a spell covers
/// </summary>
public enum SpellShape
{
    Single,
    Line,
    Cross,
    Diamond,
    Rectangle,
    Ring,
    Cone,
    Star,
}

/// <summary>
/// Duel phase in which a spell resolves (before or after the tile duels)
/// </summary>
public enum SpellDuelPhase
{
    PreDuel,
    PostDuel,
}

/// <summary>
/// How a displacement spell moves its target (Attraction by default)
/// </summary>
public enum DisplacementMode
{
    Attraction,
    Pull,
    SendToSpawn,
}

/// <summary>
/// Aura carried by a summoned pawn
/// </summary>
public enum SummonAuraType
{
    None,
    Paralyze,
    Kill,
}
