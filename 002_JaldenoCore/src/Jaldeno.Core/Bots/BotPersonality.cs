namespace Jaldeno.Core.Bots;

/// <summary>
/// Tunable traits driving both drafting and play. Most values are weights in
/// [0,1] (champion affinity is a signed bias, positive = likes the pick).
/// </summary>
public class BotPersonality
{
    /// <summary>Preference for pressuring the enemy king.</summary>
    public float Aggression { get; set; } = 0.5f;

    /// <summary>Preference for keeping our king safe and anchored.</summary>
    public float Protection { get; set; } = 0.5f;

    /// <summary>Preference for farming energy.</summary>
    public float Greed { get; set; } = 0.5f;

    /// <summary>Willingness to spend energy on evolutions.</summary>
    public float EvolveEagerness { get; set; } = 0.5f;

    /// <summary>Willingness to take risky moves.</summary>
    public float RiskTolerance { get; set; } = 0.5f;

    /// <summary>Willingness to revive fallen pawns.</summary>
    public float ReviveEagerness { get; set; } = 0.5f;

    /// <summary>Small noise injected into picks so games do not replay identically.</summary>
    public float Randomness { get; set; } = 0.25f;

    /// <summary>Turns between two re-evaluations of the game plan.</summary>
    public int PlanStickiness { get; set; } = 4;

    /// <summary>Per-champion affinity bias added when the draft considers a pick.</summary>
    public Dictionary<string, float> ChampionBias { get; set; } = new();

    /// <summary>Plans the bot picks from at random.</summary>
    public List<BotPlan> PreferredPlans { get; set; } = new() { BotPlan.GroupPush };

    /// <summary>
    /// Clone copies the bias dictionary and the plan list into new collections, so adding, removing
    /// or reweighting entries on the copy never changes the source personality, and the reverse.
    /// Scalar traits are value types and copy directly. The plan list itself is new, but the plan
    /// elements are carried over as they stand.
    /// </summary>
    public BotPersonality Clone() => new()
    {
        Aggression = Aggression,
        Protection = Protection,
        Greed = Greed,
        EvolveEagerness = EvolveEagerness,
        RiskTolerance = RiskTolerance,
        ReviveEagerness = ReviveEagerness,
        Randomness = Randomness,
        PlanStickiness = PlanStickiness,
        ChampionBias = new Dictionary<string, float>(ChampionBias),
        PreferredPlans = new List<BotPlan>(PreferredPlans),
    };
}
