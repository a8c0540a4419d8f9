using System.Collections.Generic;

namespace Jaldeno.Core.Logic;

/// <summary>
/// Desbloqueio escalonado da campanha de puzzles. A partir da "fronteira" (o maior índice zerado
/// da trilha), estão abertos todos os puzzles até o seguinte à fronteira.
/// Função pura: o app passa o estado de vitórias e a lista de ids da trilha, anterior ao posterior.
/// </summary>
public static class CampaignUnlock
{
    /// <summary>Maior índice da trilha com o puzzle zerado (fronteira do desbloqueio); -1 se nenhum.</summary>
    public static int Frontier(IReadOnlyList<string> puzzleIds, System.Func<string, bool> isCleared)
    {
        // Null inputs mean no progress, the same as nothing cleared.
        if (puzzleIds == null || isCleared == null) return -1;
        // Scans from the end, so the first cleared id found is the highest index and gaps below it
        // do not matter. Null or empty ids are skipped.
        for (int i = puzzleIds.Count - 1; i >= 0; i--)
            if (!string.IsNullOrEmpty(puzzleIds[i]) && isCleared(puzzleIds[i])) return i;
        // -1 still leaves index 0 open, because IsUnlocked allows index <= frontier + 1.
        return -1;
    }

    /// <summary>Puzzle na posição <paramref name="index"/> da trilha está aberto dada a fronteira.</summary>
    public static bool IsUnlocked(int index, int frontier) => index >= 0 && index <= frontier + 1;
}
