namespace Jaldeno.Core.Bots
{
    /// <summary>
    /// The game plan a bot follows for a few turns (chosen from its picks and personality).
    /// </summary>
    public enum BotPlan
    {
        GroupPush,
        ProtectKing,
        DaggerHunt,
        FarmEnergy,
        EvolveCarry,
        RushKing
    }
}
