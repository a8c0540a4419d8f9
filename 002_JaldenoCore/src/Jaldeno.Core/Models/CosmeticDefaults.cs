using System.Collections.Generic;

namespace Jaldeno.Core.Models;

public static class CosmeticDefaults
{
    /// <summary>
    /// Same id as the single entry of Emotes, so the default arrival emote always passes
    /// IsDefaultEmote.
    /// </summary>
    public const string DefaultArrivalEmote = "0";

    // The king's default skins.
    public static readonly HashSet<string> KingSkins = new() { "roiApprenti", "princesseApprentie" };

    // Free fallbacks.
    public static readonly HashSet<string> Viewos = new() { "classic" };
    public static readonly HashSet<string> Boats = new() { "radeau" };
    // "0" is the only free emote.
    public static readonly HashSet<string> Emotes = new() { "0" };
    public static readonly string[] DefaultEmoteWheel = { "0" };

    // Free default skins of the champions.
    public static readonly HashSet<string> ChampionSkins = new()
    {
        "ClassicWakz", "ClassicNarkuss", "classicShark", "classicSakor", "classsicTioo",
        "classicJeel", "classicJiraya", "classicHuz", "classicGob",
        "lyeGaia_classic", "kyria_classic", "classic_joel",
        "classicWartekJaune", "classicWartekViolet",
    };

    /// <summary>
    /// Unlike skins, viewos and boats, a null or empty emote is not a default emote.
    /// </summary>
    public static bool IsDefaultEmote(string? emoteId) =>
        !string.IsNullOrEmpty(emoteId) && Emotes.Contains(emoteId);

    // Empty/null skin is not a skin (old client) — do not penalize the player.
    public static bool IsDefaultSkin(string? skinId) =>
        string.IsNullOrEmpty(skinId) ||
        KingSkins.Contains(skinId) || ChampionSkins.Contains(skinId);

    /// <summary>
    /// Null or empty counts as default, as for skins.
    /// </summary>
    public static bool IsDefaultViewo(string? viewoId) =>
        string.IsNullOrEmpty(viewoId) || Viewos.Contains(viewoId);

    public static bool IsDefaultBoat(string? boatId) =>
        string.IsNullOrEmpty(boatId) || Boats.Contains(boatId);
}
