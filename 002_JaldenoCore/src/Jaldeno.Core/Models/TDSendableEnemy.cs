namespace Jaldeno.Core.Models;

/// <summary>
/// An enemy a Tower Defense player can buy and send onto the other players' boards.
/// </summary>
public class TDSendableEnemy
{
    /// <summary>Pawn template id of the enemy (carried in GameAction.SpellId of a SendEnemy action).</summary>
    public string EnemyId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>Energy the sender pays.</summary>
    public int SendCost { get; set; }

    /// <summary>Income per turn the sender gains for each send.</summary>
    public int IncomeBonus { get; set; }

    /// <summary>Weight of the enemy in the pressure each receiver has taken.</summary>
    public int DispatchValue { get; set; }
}
