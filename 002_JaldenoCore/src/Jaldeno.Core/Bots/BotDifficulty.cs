namespace Jaldeno.Core.Bots
{
    public enum BotDifficulty
    {
        Easy,
        Normal,
        Hard
    }
}
