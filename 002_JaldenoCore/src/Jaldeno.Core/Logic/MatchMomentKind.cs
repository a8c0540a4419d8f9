namespace Jaldeno.Core.Logic;

/// <summary>
/// What a <see cref="MatchMoment"/> records.
/// </summary>
public enum MatchMomentKind
{
    Kill,
    Death,
    Evolve,
    Revive,
    Hook,
    Swap,
    Summon,
    Resummon
}
