namespace Jaldeno.Core.Models;

/// <summary>
/// Position marquée par un pion poseur. Une entrée par poseur.
/// </summary>
public class BombMark
{
    public string OwnerPawnId { get; set; } = string.Empty;
    public Position Position { get; set; }

    /// <summary>
    /// Position is a struct and is copied, so the clone shares nothing with the original.
    /// </summary>
    public BombMark Clone() => new()
    {
        OwnerPawnId = OwnerPawnId,
        Position = Position
    };
}
