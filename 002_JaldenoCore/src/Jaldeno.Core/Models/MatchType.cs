namespace Jaldeno.Core.Models;

/// <summary>
/// Type of a match (ranked, friendly, tournament)
/// </summary>
public enum MatchType
{
    Ranked,
    Friendly,
    Tournament,
}
