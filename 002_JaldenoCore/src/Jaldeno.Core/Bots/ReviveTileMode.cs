namespace Jaldeno.Core.Bots
{
    /// <summary>
    /// Which revive tiles the bot considers: none (the resolver chooses), the resolver's choice
    /// plus enemy-held tiles, or every tile.
    /// </summary>
    public enum ReviveTileMode
    {
        Off,
        ResolverOrEnemyTile,
        EveryTile
    }
}
