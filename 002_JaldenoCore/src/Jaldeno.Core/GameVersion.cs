namespace Jaldeno.Core;

/// <summary>
/// Version du jeu.
/// </summary>
public static class GameVersion
{
    /// <summary>
    /// Kept as a plain "X.Y.Z" string so IsCompatible can compare it part by part.
    /// </summary>
    public const string Current = "0.10.4";

    /// <summary>
    /// Comparaison semver simple de deux versions X.Y.Z. Renvoie true si
    /// <paramref name="clientVersion"/> est ≥ <paramref name="minVersion"/>.
    /// Si l'une des versions est vide, renvoie false. Une partie non
    /// numérique compte pour 0.
    /// </summary>
    public static bool IsCompatible(string clientVersion, string minVersion)
    {
        if (string.IsNullOrEmpty(clientVersion) || string.IsNullOrEmpty(minVersion))
            return false;
        string[] c = clientVersion.Split('.');
        string[] m = minVersion.Split('.');
        for (int i = 0; i < 3; i++)
        {
            // A missing or non-numeric part counts as 0, so "1.2" equals "1.2.0" and "1.x" equals
            // "1.0". Parts after the third are ignored.
            int cv = i < c.Length && int.TryParse(c[i], out var cn) ? cn : 0;
            int mv = i < m.Length && int.TryParse(m[i], out var mn) ? mn : 0;
            if (cv > mv) return true;
            if (cv < mv) return false;
        }
        // All three parts are equal, so equal versions count as compatible.
        return true;
    }
}
