/*
 * Turns bot profiles and the draft brain into draft selections and per-turn actions.
 * FillDraftSelection and GenerateTurnActions look up the profile, build a Random through Rng from
 * the game id, bot id and a phase or turn label, so repeating a call repeats its random draws, and
 * then call BotDraftBrain or DuelBotAI. GenerateTurnActions searches on a vision-filtered view,
 * then drops trailing actions until the real state accepts them. RevealForHardBot builds the
 * partial opponent actions that only Hard difficulty passes to the search.
 */
namespace Jaldeno.Core.Bots;

using System.Diagnostics;
using System.Text;
using Jaldeno.Core.Logic;
using Jaldeno.Core.Models;

/// <summary>
/// Pairs the actions a bot submits for a turn with the search's decision signals.
/// </summary>
public readonly struct BotTurnDecision
{
    public PlayerActions Actions { get; }
    public BotDecisionSignals Signals { get; }

    public BotTurnDecision(PlayerActions actions, BotDecisionSignals signals)
    {
        Actions = actions;
        Signals = signals;
    }
}

public static class BotGameDriver
{
    /// <summary>
    /// Caps GenerateTurnActions applies at Easy difficulty.
    /// </summary>
    private const int EasyTimeLimitMs = 400;
    private const int EasyMaxEvaluations = 250;
    private const float EasyBlunderChance = 0.35f;
    private const float EasySkipPawnChance = 0.25f;

    /// <summary>
    /// Does nothing for an unknown bot id.
    /// </summary>
    public static void FillDraftSelection(string gameId, DraftState draft, PlayerDraftState botState, IReadOnlyCollection<string> playable)
    {
        var profile = BotRoster.Get(botState.PlayerId);
        if (profile == null) return;

        // An existing selection is kept, so a resumed game does not re-roll it.
        if (!string.IsNullOrEmpty(botState.Selection)) return;

        // The phase in the salt gives each phase its own draws, repeatable on a resume.
        var rng = Rng(gameId, botState.PlayerId, $"draft{draft.CurrentPhase}");
        botState.Selection = draft.IsBanPhase
            ? BotDraftBrain.ChooseBan(draft, profile.Personality, rng)
            : BotDraftBrain.ChoosePick(draft, botState, profile.Personality, playable, rng);
        // A slot is chosen only in pick phases. If ChoosePick returned null, ChooseSlot sees an
        // empty id and returns the lowest free slot or -1.
        botState.SelectionSlot = draft.IsPickPhase
            ? BotDraftBrain.ChooseSlot(draft, botState, botState.Selection!, profile.Personality, rng)
            : -1;
    }

    /// <summary>
    /// Returns an empty action set with no signals when the profile is unknown or anything throws;
    /// the exception is logged.
    /// </summary>
    public static BotTurnDecision GenerateTurnActions(
        GameState state,
        string botPlayerId,
        string opponentPlayerId,
        int timeBudgetMs,
        Action<string>? log = null,
        int? maxEvaluations = null,
        BotDifficulty difficulty = BotDifficulty.Normal,
        PlayerActions? knownOpponentActions = null,
        BotProfileDefinition? profile = null,
        Func<bool>? shouldStop = null)
    {
        var none = new BotTurnDecision(new PlayerActions { PlayerId = botPlayerId }, BotDecisionSignals.None);
        profile ??= BotRoster.Get(botPlayerId);
        if (profile == null) return none;

        try
        {
            // With no draft the picks are empty, which gives a null carry.
            var picks = state.Draft?.GetPlayerState(botPlayerId)?.Picks ?? new List<string>();
            var carryId = BotDraftBrain.ChooseCarry(picks, profile.Personality);
            var plan = ResolvePlan(state, botPlayerId, profile.Personality, picks);

            var searchRng = Rng(state.GameId, botPlayerId, $"turn{state.TurnNumber}");
            var view = BotVisionFilter.Filter(state, botPlayerId);
            var searchConfig = new DuelBotAIConfig { TimeLimitMs = timeBudgetMs, ShouldStop = shouldStop };
            if (maxEvaluations.HasValue)
                searchConfig.MaxEvaluations = maxEvaluations.Value;
            if (difficulty == BotDifficulty.Easy)
            {
                // Easy answers fast: a short budget, heavy blunder chance and
                // skipped pawns.
                if (shouldStop == null)
                    searchConfig.TimeLimitMs = Math.Min(timeBudgetMs, EasyTimeLimitMs);
                searchConfig.MaxEvaluations = EasyMaxEvaluations;
                searchConfig.BlunderChance = EasyBlunderChance;
                searchConfig.SkipPawnChance = EasySkipPawnChance;
            }
            var brain = new DuelBotAI(profile.Personality, plan, carryId, searchRng, searchConfig);

            var sw = Stopwatch.StartNew();
            // Known opponent actions reach the search only on Hard.
            var actions = brain.GenerateActions(view, botPlayerId, opponentPlayerId,
                                                difficulty == BotDifficulty.Hard ? knownOpponentActions : null);
            sw.Stop();

            // The brain worked on a filtered view. Trailing actions are dropped
            // until the set holds against the real board.
            var trimmed = TrimToValid(state, actions);

            log?.Invoke($"[Bot] {profile.Username} turn {state.TurnNumber} ({difficulty}"
                + $"{(knownOpponentActions != null ? $", {knownOpponentActions.Actions.Count} coups connus" : "")}): plan={plan} carry={carryId ?? "-"} "
                + $"actions={actions.Actions.Count}{(trimmed > 0 ? $" (-{trimmed} invalid)" : "")} "
                + $"evals={brain.LastEvaluationCount} score={brain.LastChosenScore:F0} "
                + $"lethal={brain.LastSignals.WasLethal} in {sw.ElapsedMilliseconds}ms");

            // These are the trimmed actions, because TrimToValid edits this same object.
            return new BotTurnDecision(actions, brain.LastSignals);
        }
        catch (Exception ex)
        {
            log?.Invoke($"[Bot] {profile.Username} failed to generate actions: {ex}");
            return none;
        }
    }

    /// <summary>
    /// Picks one to three of the human's non-king pawns at random and returns
    /// only the actions of those pawns.
    /// </summary>
    public static PlayerActions? RevealForHardBot(GameState state, PlayerActions? human, Random rng)
    {
        if (human == null || human.Actions.Count == 0) return null;

        // Sorting before the shuffle makes the draw depend only on rng, not on the order of the
        // human's actions.
        var pawnIds = human.Actions
            .Select(ActingPawnId)
            .Where(id => id != null && state.Pawns.Find(p => p.Id == id) is { IsKing: false })
            .Distinct(StringComparer.Ordinal)
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToList();
        if (pawnIds.Count == 0) return null;

        // rng.Next(1, 4) yields 1 to 3; with two eligible pawns, a roll of 3 still picks 2.
        var count = Math.Min(pawnIds.Count, rng.Next(1, 4));
        var picked = new HashSet<string>(pawnIds.OrderBy(_ => rng.Next()).Take(count), StringComparer.Ordinal);

        return new PlayerActions
        {
            PlayerId = human.PlayerId,
            Actions = human.Actions
                .Where(a => { var id = ActingPawnId(a); return id != null && picked.Contains(id); })
                .ToList(),
        };
    }

    /// <summary>
    /// Revalidates the whole set after each removal from the end until it passes or is empty, and
    /// returns the number removed.
    /// </summary>
    private static int TrimToValid(GameState realState, PlayerActions actions)
    {
        var validator = new ActionValidator();
        var removed = 0;
        while (actions.Actions.Count > 0 && !validator.ValidateActions(realState, actions).IsValid)
        {
            actions.Actions.RemoveAt(actions.Actions.Count - 1);
            removed++;
        }
        return removed;
    }

    /// <summary>
    /// The base plan is seeded only by game and bot, so it is the same every turn and nothing is
    /// kept between turns. On turns that are multiples of the stickiness (minimum 2; turns 4, 8, 12
    /// with the default), ReconsiderPlan may change it. On other turns, two nearby enemies force
    /// ProtectKing when Protection is above 0.3.
    /// </summary>
    private static BotPlan ResolvePlan(GameState state, string botPlayerId, BotPersonality personality, IReadOnlyList<string> picks)
    {
        var planRng = Rng(state.GameId, botPlayerId, "plan");
        var plan = BotDraftBrain.ChoosePlan(picks, personality, planRng);

        var stickiness = Math.Max(2, personality.PlanStickiness);
        if (state.TurnNumber > 0 && state.TurnNumber % stickiness == 0)
        {
            var rng = Rng(state.GameId, botPlayerId, $"replan{state.TurnNumber}");
            plan = BotDraftBrain.ReconsiderPlan(state, botPlayerId, plan, personality, rng);
        }
        else
        {
            var myKing = state.GetKing(botPlayerId);
            if (myKing != null && myKing.IsAlive && personality.Protection > 0.3f)
            {
                var threatened = state.Pawns.Count(p =>
                    p.IsAlive && !p.IsKing && state.AreEnemies(p.PlayerId, botPlayerId)
                    && p.Position.DistanceTo(myKing.Position) <= p.EffectiveMobility + 1);
                if (threatened >= 2)
                    plan = BotPlan.ProtectKing;
            }
        }

        return plan;
    }

    /// <summary>
    /// The seed is the first four MD5 bytes of gameId|botId|salt, read in machine byte order;
    /// int.MinValue maps to 0 because Math.Abs throws on it.
    /// </summary>
    public static Random Rng(string gameId, string botId, string salt)
    {
        var seed = BitConverter.ToInt32(BotHashing.Md5(Encoding.UTF8.GetBytes(gameId + "|" + botId + "|" + salt)), 0);
        return new Random(seed == int.MinValue ? 0 : Math.Abs(seed));
    }

    /// <summary>
    /// An Evolve action with a target is credited to the target pawn; otherwise PawnId is used, and
    /// an empty id gives null.
    /// </summary>
    internal static string? ActingPawnId(GameAction action)
    {
        if (action.Type == ActionType.Evolve && !string.IsNullOrEmpty(action.TargetPawnId))
            return action.TargetPawnId;
        return string.IsNullOrEmpty(action.PawnId) ? null : action.PawnId;
    }
}

/// <summary>
/// MD5 helper used by Rng and DeriveUserId.
/// </summary>
internal static class BotHashing
{
    public static byte[] Md5(byte[] data)
    {
        using var md5 = System.Security.Cryptography.MD5.Create();
        return md5.ComputeHash(data);
    }
}
