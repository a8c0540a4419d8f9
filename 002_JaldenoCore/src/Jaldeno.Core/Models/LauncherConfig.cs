using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Jaldeno.Core.Models;

/// <summary>
/// Configuration du launcher téléchargée depuis le serveur.
/// Permet mises à jour forcées / messages taggués / promos sans
/// recompiler le launcher.
/// </summary>
public class LauncherConfig
{
    /// <summary>Version actuelle du jeu côté serveur.</summary>
    public string GameVersion { get; set; } = "0.1.0";

    /// <summary>URL de téléchargement du .exe du jeu quand une MAJ est dispo.</summary>
    public string GameDownloadUrl { get; set; } = string.Empty;

    /// <summary>SHA256 hex du .exe du jeu pointé par GameDownloadUrl.</summary>
    public string GameChecksumSha256 { get; set; } = string.Empty;

    /// <summary>Version minimale du launcher compatible avec ce client/serveur (semver).</summary>
    public string MinLauncherVersion { get; set; } = "1.0.0";

    /// <summary>URL de téléchargement du .exe du launcher en cas de MAJ forcée.</summary>
    public string LauncherDownloadUrl { get; set; } = string.Empty;

    /// <summary>Code langue par défaut (ISO 639-1).</summary>
    public string DefaultLanguage { get; set; } = "fr";

    /// <summary>Langues proposées par le launcher.</summary>
    public List<string> AvailableLanguages { get; set; } = new() { "fr" };

    /// <summary>
    /// Messages tagués par langue.
    /// </summary>
    public Dictionary<string, string> CustomMessage { get; set; } = new();

    /// <summary>
    /// Message de mise à jour du launcher, taggué par langue.
    /// </summary>
    public Dictionary<string, string> LauncherUpdateMessage { get; set; } = new();

    /// <summary>Anciens patch notes affichés dans le panel (peut être vide).</summary>
    public List<PatchNote> PatchNotes { get; set; } = new();

    /// <summary>
    /// Slides de la home du launcher (news, events, promo...).
    /// </summary>
    public List<LauncherSlide> Slides { get; set; } = new();
}

/// <summary>
/// One entry of LauncherConfig.PatchNotes. Bullets maps a language code to the bullet list for that
/// language.
/// </summary>
public class PatchNote
{
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// Version is free text, and nothing here compares it.
    /// </summary>
    public string Version { get; set; } = string.Empty;
    /// <summary>
    /// Date is free text, and nothing here parses it.
    /// </summary>
    public string Date { get; set; } = string.Empty;
    /// <summary>
    /// Bullets taggés par langue.
    /// </summary>
    public Dictionary<string, List<string>> Bullets { get; set; } = new();
}
