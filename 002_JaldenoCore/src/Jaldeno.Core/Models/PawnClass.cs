namespace Jaldeno.Core.Models;

/// <summary>
/// Pawn class
/// </summary>
public enum PawnClass
{
    Invocateur,
}
