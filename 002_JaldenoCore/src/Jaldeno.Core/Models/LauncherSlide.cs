using System.Collections.Generic;

namespace Jaldeno.Core.Models;

/// <summary>
/// Slide du carrousel du launcher. Les champs texte sont taggués par langue.
/// </summary>
public class LauncherSlide
{
    /// <summary>
    /// Default value of ImageUrl, naming the built-in background.
    /// </summary>
    public const string BuiltInBackground = "builtin:background";

    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// A slide is enabled unless the config turns it off.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public string ImageUrl { get; set; } = BuiltInBackground;
    public string LinkUrl { get; set; } = string.Empty;
    /// <summary>
    /// StartsAt and EndsAt are stored as strings, and this class never parses them.
    /// </summary>
    public string StartsAt { get; set; } = string.Empty;
    public string EndsAt { get; set; } = string.Empty;

    /// <summary>Tag taggué par langue (event/news/promo).</summary>
    public Dictionary<string, string> Tag { get; set; } = new();
    /// <summary>Couleur de l'accent du tag.</summary>
    public string TagColor { get; set; } = "#FFD166";
    /// <summary>Titre taggué par langue.</summary>
    public Dictionary<string, string> Title { get; set; } = new();
    /// <summary>Texte body taggué par langue.</summary>
    public Dictionary<string, string> Text { get; set; } = new();
    /// <summary>Label du bouton taggué par langue.</summary>
    public Dictionary<string, string> Button { get; set; } = new();
    /// <summary>Pour countdown : ISO 8601 UTC de la cible.</summary>
    public string CountdownTo { get; set; } = string.Empty;
    /// <summary>Texte affiché à la fin du compte à rebours, par langue.</summary>
    public Dictionary<string, string> CountdownEndText { get; set; } = new();
}
