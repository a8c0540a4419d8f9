using Jaldeno.Core.Models;

namespace Jaldeno.Core.Logic;

/// <summary>
/// Limites da partida CONTRA A IA, aplicados após cada TurnResolver.Resolve:
///  - duelo 1v1 (sem torneio, sem Tower Defense): corta no turno DuelMaxTurns;
///  - partida de torneio: corta no tempo máximo de jogo (MaxPlaySeconds, desde o início do jogo).
/// O corte encerra a partida como empate. Outros modos (co-op, TD) ignoram os cortes.
/// O motivo vai no resultado do turno (EndReason).
/// </summary>
public static class MatchLimits
{
    /// <summary>Turno em que o duelo contra a IA é encerrado (40).</summary>
    public const int DuelMaxTurns = 40;

    public const string TurnLimit = "turnLimit";
    public const string TimeLimit = "timeLimit";

    /// <summary>Aplica o corte se couber; devolve o motivo ("turnLimit"/"timeLimit") ou null.</summary>
    public static string? Apply(TurnResult result, long nowUtcMs)
    {
        var state = result?.NewState;
        // A match already finished this turn is left alone, so a real win is not overwritten by
        // the cut.
        if (state == null || state.Phase == GamePhase.Finished) return null;
        if (state.Mode != GameMode.Versus || state.IsTowerDefense ||
            state.Players == null || state.Players.Count != 2) return null;

        string? reason = null;
        // Tournament matches are cut only by time and never by turn count.
        if (!string.IsNullOrEmpty(state.TournamentId))
        {
            // Times are in milliseconds and the product is taken in long to avoid int overflow. A
            // value of 0 for either field disables the cut. With 600 s, the cut comes 600000 ms
            // after start.
            if (state.MaxPlaySeconds > 0 && state.PlayStartedUtc > 0 &&
                nowUtcMs - state.PlayStartedUtc >= state.MaxPlaySeconds * 1000L)
                reason = TimeLimit;
        }
        else if (state.TurnNumber >= DuelMaxTurns)
        {
            reason = TurnLimit;
        }

        if (reason == null) return null;

        // Corte vira empate e encerra a partida.
        state.WinnerId = null;
        result!.WinnerId = null;
        state.IsDraw = true;
        state.Phase = GamePhase.Finished;
        result!.EndReason = reason;
        return reason;
    }
}
