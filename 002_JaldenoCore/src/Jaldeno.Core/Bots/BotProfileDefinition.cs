namespace Jaldeno.Core.Bots;

public class BotProfileDefinition
{
    public string Slug { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Archetype { get; set; } = string.Empty;
    public int SeedElo { get; set; } = 1000;
    public BotPersonality Personality { get; set; } = new();

    /// <summary>
    /// Deterministic GUID derived from the slug, so the same slug always maps
    /// to the same id.
    /// </summary>
    public static string DeriveUserId(string slug)
    {
        // The prefix and slug together form the hash input, so changing either one changes every
        // derived bot id.
        var hash = BotHashing.Md5(System.Text.Encoding.UTF8.GetBytes("jaldeno.bot." + slug));
        // The masks overwrite fixed bits of bytes 6 and 8 in RFC 4122 version/variant style, and
        // the result stays identical for the same slug.
        hash[6] = (byte)((hash[6] & 0x0F) | 0x40);
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
        return new Guid(hash).ToString();
    }
}
