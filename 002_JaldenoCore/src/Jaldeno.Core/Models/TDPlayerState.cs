namespace Jaldeno.Core.Models;

/// <summary>
/// What a Tower Defense player holds beside their board: income, elimination and pressure received.
/// </summary>
public class TDPlayerState
{
    public string PlayerId { get; set; } = string.Empty;
    public int IncomePerTurn { get; set; } = 2;
    public bool IsEliminated { get; set; }

    /// <summary>Order of elimination (1 = first out; 0 while alive).</summary>
    public int EliminationOrder { get; set; }

    /// <summary>Final rank of an eliminated player (0 while alive).</summary>
    public int Placement { get; set; }

    public int TotalEnemyValueReceived { get; set; }

    public TDPlayerState Clone() => new()
    {
        PlayerId = PlayerId,
        IncomePerTurn = IncomePerTurn,
        IsEliminated = IsEliminated,
        EliminationOrder = EliminationOrder,
        Placement = Placement,
        TotalEnemyValueReceived = TotalEnemyValueReceived
    };
}
