/*
 * Turns each resolved game turn into achievement progress held in a caller-owned dictionary of
 * per-player AchievementTally objects. RecordTurn creates a TurnAnalysis that replays the pre-turn
 * state and the TurnResult through MatchReportBuilder to get kill and death moments, then reads
 * those moments, the raw turn events and both game states to increment counters and set flags.
 * Counters whose keys begin with "g." build up across turns, and RecordGameEnd reads two of them,
 * so every RecordTurn call for a game must use the same dictionary and come before RecordGameEnd.
 * BaseTemplate and CreditedChampion map pawn templates to the champion that gets the credit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jaldeno.Core.Logic;
using Jaldeno.Core.Models;

namespace Jaldeno.Core.Achievements
{
    /// <summary>
    /// Measures the resolved turn of a match and records what each player earned towards achievements.
    /// 
    /// This re-uses the slide generator: <see cref="MatchReportBuilder.Record"/> reconstructs the
    /// beats from the resolved events, so the turn's kills, deaths and effects are measured rather
    /// than guessed. The rules below are therefore intentionally short: almost everything a rule needs
    /// is already in the event stream.
    /// </summary>
    public static class AchievementTurnAnalyzer
    {
        /// <summary>
        /// Entry point for a single turn. The pre-turn state supplies pawn data as it was when the
        /// turn started, and the result supplies both the event list and the post-turn state.
        /// </summary>
        public static void RecordTurn(GameState pre, TurnResult result, IDictionary<string, AchievementTally> tallies)
        {
            // Bad input returns without touching any tally. The analysis needs NewState for its
            // post-turn lookups, so a result without it is skipped.
            if (pre == null || result?.NewState == null || tallies == null) return;
            // A new TurnAnalysis is built for every turn and discarded afterwards, so nothing
            // carries over between turns except what is written into the tallies dictionary.
            new TurnAnalysis(pre, result, tallies).Run();
        }

        /// <summary>Once per game, at its end: last king standing, flawless wins and drawn self-detonations.</summary>
        public static void RecordGameEnd(GameState final, IDictionary<string, AchievementTally> tallies)
        {
            // With no final state or no dictionary there is nothing to read or write, so the call
            // does nothing.
            if (final == null || tallies == null) return;

            // TallyFor inserts a tally for any player who has none yet, so after this loop every
            // player in the final state has an entry.
            foreach (var player in final.Players)
            {
                var t = TallyFor(tallies, player.Id);

                // A drawn game has no winner.
                if (!final.IsDraw && final.WinnerId == player.Id)
                {
                    // Shadow copies are left out of the check. All() on an empty sequence is true,
                    // so a winner with no living non-shadow pawns also passes. Example: a winner
                    // whose living pawns are a king and one champion fails the check and gets no
                    // flag.
                    bool onlyKing = final.Pawns
                        .Where(p => p.PlayerId == player.Id && p.IsAlive && !p.IsShadow)
                        .All(p => p.IsKing);
                    if (onlyKing) t.Flag("SECRET_LAST_KING");
                    // g.allied_deaths is incremented by RecordTurn for each non-shadow pawn of
                    // this player that dies, so a zero count means no such death was recorded
                    // during the game.
                    if (t.Get("g.allied_deaths") == 0) t.Flag("SECRET_FLAWLESS");
                }

                // A draw in which the player's own shockwave took their own king.
                if (final.IsDraw && t.Get("g.own_king_by_own_boom") > 0) t.Flag("SECRET_GOB_DRAW");
            }
        }

        /// <summary>
        /// Get-or-create on the caller's dictionary. Later calls with the same id return the same
        /// object, which is how counters build up across turns and across the helpers below.
        /// </summary>
        public static AchievementTally TallyFor(IDictionary<string, AchievementTally> tallies, string playerId)
        {
            // TryGetValue followed by an indexer write stores the new tally, so the next lookup
            // finds it.
            if (!tallies.TryGetValue(playerId, out var tally))
            {
                tally = new AchievementTally();
                tallies[playerId] = tally;
            }
            return tally;
        }

        // ---------------------------------------------------------------- pawn → champion

        /// <summary>Maps a pawn template to its base: the two summons, a champion, or a king.</summary>
        public static string BaseTemplate(string template)
        {
            // Null or empty input yields an empty string. It matches no champion, so callers treat
            // such pawns as uncredited.
            if (string.IsNullOrEmpty(template)) return string.Empty;
            // The two summon prefixes are tested before the champion loop. Otherwise, if "kyria"
            // is a listed champion, the prefix test below would map a template such as
            // "kyria_dog_1" to "kyria".
            if (template.StartsWith("kyria_dog", StringComparison.Ordinal)) return "kyria_dog";
            if (template.StartsWith("kyria_cat", StringComparison.Ordinal)) return "kyria_cat";
            // A match needs the exact name or the name followed by "_". For example "sakor_gold"
            // maps to "sakor", but "sakorx" does not. The catalogue order decides the result when
            // more than one champion matches.
            foreach (string champion in AchievementCatalog.Game.Champions)
                if (template == champion || template.StartsWith(champion + "_", StringComparison.Ordinal))
                    return champion;
            // Kings are tested only after every champion, so any remaining template that starts
            // with "king" collapses to "king".
            if (template.StartsWith("king", StringComparison.Ordinal))
                return "king";
            // Unrecognised templates pass through unchanged. They fail every champion check later
            // and receive no per-champion credit.
            return template;
        }

        /// <summary>Both summons are credited to the champion that calls them.</summary>
        public static string CreditedChampion(string baseTemplate) =>
            baseTemplate == "kyria_dog" || baseTemplate == "kyria_cat" ? "kyria" : baseTemplate;

        /// <summary>
        /// One-shot analyser for a single turn. Run fills _moments and then calls the Record*
        /// helpers in turn. All lookups search the pre-turn pawns first and the post-turn pawns
        /// second, so a pawn that died keeps its start-of-turn effects, and a pawn created during
        /// the turn is still found.
        /// </summary>
        private sealed class TurnAnalysis
        {
            /// <summary>
            /// _pre is the state before the turn and _post is result.NewState. Several rules
            /// compare the two to detect deaths or spawns.
            /// </summary>
            private readonly GameState _pre, _post;
            private readonly TurnResult _result;
            private readonly IDictionary<string, AchievementTally> _tallies;
            /// <summary>
            /// Player ids come from the pre-turn state. They drive the id-prefix ownership fallback
            /// and the loops that credit "every other player".
            /// </summary>
            private readonly List<string> _playerIds;
            /// <summary>
            /// Assigned at the start of Run and read by RecordDuels and RecordChampionChallenges,
            /// so those helpers must run after Run has built the report.
            /// </summary>
            private List<MatchMoment> _moments;

            public TurnAnalysis(GameState pre, TurnResult result, IDictionary<string, AchievementTally> tallies)
            {
                _pre = pre;
                _result = result;
                _post = result.NewState;
                _tallies = tallies;
                // The list keeps the pre-state player order, and that order decides which player
                // wins when more than one id prefix matches a pawn id.
                _playerIds = pre.Players.Select(p => p.Id).ToList();
            }

            /// <summary>
            /// Shorthand that goes through the shared get-or-create, so every helper writes into
            /// the same per-player tallies.
            /// </summary>
            private AchievementTally TallyOf(string playerId) => AchievementTurnAnalyzer.TallyFor(_tallies, playerId);

            // ------------------------------------------------------------- lookups

            private Pawn Find(string pawnId)
            {
                // Null or empty ids resolve to no pawn, and the callers' null checks then skip the
                // rule.
                if (string.IsNullOrEmpty(pawnId)) return null;
                // The pre-turn copy is preferred when a pawn exists in both states, so effects and
                // flags are read as they stood when the turn began.
                return _pre.Pawns.FirstOrDefault(p => p.Id == pawnId)
                    ?? _post.Pawns.FirstOrDefault(p => p.Id == pawnId);
            }

            /// <summary>
            /// Finds the owning player id. The pawn's own PlayerId is used when the pawn is in
            /// either state. Otherwise the owner is guessed from the id. Null means unknown, and
            /// most rules then skip the event.
            /// </summary>
            private string Owner(string pawnId)
            {
                var pawn = Find(pawnId);
                if (pawn != null) return pawn.PlayerId;
                if (string.IsNullOrEmpty(pawnId)) return null;
                // Fallback from the id text: the first player whose id followed by "_" starts the
                // pawn id. Example: with players "p1" and "p2", pawn id "p2_sakor_3" resolves to
                // "p2". No match gives null.
                return _playerIds.FirstOrDefault(id => pawnId.StartsWith(id + "_", StringComparison.Ordinal));
            }

            /// <summary>
            /// Base template of a pawn, read from its id rather than from the Pawn object. Empty
            /// ids give an empty string, which matches no rule.
            /// </summary>
            private string Base(string pawnId)
            {
                if (string.IsNullOrEmpty(pawnId)) return string.Empty;
                var owner = Owner(pawnId);
                // The owner is passed to TemplateFromId and may be null when it could not be
                // resolved.
                return AchievementTurnAnalyzer.BaseTemplate(MatchReportBuilder.TemplateFromId(pawnId, owner));
            }

            /// <summary>
            /// Flags from a found pawn take priority. The template or the "_shadow_" substring of
            /// the id is used only when the pawn is in neither state.
            /// </summary>
            private bool IsKing(string pawnId) => Find(pawnId)?.IsKing ?? Base(pawnId) == "king";
            private bool IsShadow(string pawnId) => Find(pawnId)?.IsShadow ?? pawnId.Contains("_shadow_");

            /// <summary>
            /// True only when both owners are known and different. Same-owner pairs and unresolved
            /// pawns both give false, so every rule gated on Enemies ignores friendly fire and
            /// unknown pawns.
            /// </summary>
            private bool Enemies(string a, string b)
            {
                var oa = Owner(a);
                var ob = Owner(b);
                // Example: owners "p1" and "p2" give true, "p1" and "p1" give false, and "p1" with
                // null gives false.
                return oa != null && ob != null && oa != ob;
            }

            /// <summary>
            /// Plain ordinal string equality, used to compare spell ids against the literal spell
            /// names below.
            /// </summary>
            private static bool Is(string spellId, string id) => spellId == id;

            /// <summary>The champion a pawn is credited to; a summon counts for the champion that calls it.</summary>
            private string Champ(string pawnId)
            {
                // Summons are first mapped to the champion that calls them. Kings and unknown
                // templates give null, so they never get per-champion credit.
                var champion = AchievementTurnAnalyzer.CreditedChampion(Base(pawnId));
                return AchievementCatalog.Game.Champions.Contains(champion) ? champion : null;
            }

            /// <summary>Adds to the per-champion cell of a stat, on the tally of the pawn's owner.</summary>
            private void AddChampionStat(string pawnId, string stat, long by = 1)
            {
                // A zero amount is dropped before any lookup, so callers can pass counts that may
                // be zero, such as detonations, without touching a tally.
                if (by == 0) return;
                var owner = Owner(pawnId);
                var champion = Champ(pawnId);
                // The owner and the credited champion must both resolve. Otherwise nothing is
                // recorded.
                if (owner == null || champion == null) return;
                // The cell goes on the owner's tally under the composite key built by
                // ChampionChallenges.Key.
                TallyOf(owner).Inc(ChampionChallenges.Key(champion, stat), by);
            }

            /// <summary>The player's <i>living</i> king, falling back to their (dead) king.</summary>
            private Pawn KingOf(GameState state, string playerId) =>
                state.Pawns.FirstOrDefault(p => p.PlayerId == playerId && p.IsKing && p.IsAlive)
                ?? state.Pawns.FirstOrDefault(p => p.PlayerId == playerId && p.IsKing);

            /// <summary>
            /// The four types that stop a pawn from acting or moving. They are used for the
            /// jetpack_multi stat. RecordDuels builds its own jetpack check from three of them and
            /// leaves out Freeze.
            /// </summary>
            private static bool Immobilizing(StatusEffectType t)
            {
                switch (t)
                {
                    case StatusEffectType.Paralysis:
                    case StatusEffectType.Stun:
                    case StatusEffectType.Immobile:
                    case StatusEffectType.Freeze:
                        return true;
                    default:
                        return false;
                }
            }

            // ------------------------------------------------------------- turn

            public void Run()
            {
                // Start must receive the pre-turn state before Record replays the result, so the
                // builder can rebuild the turn's beats from the events.
                var builder = new MatchReportBuilder();
                builder.Start(_pre);
                builder.Record(_result);
                // Every kill and death rule below reads these moments instead of reading the raw
                // death events.
                _moments = builder.Report.Moments;

                // The same event list is passed to every helper called below.
                var events = _result.Events;

                // Both Kill and Death moments are kept. Death moments count towards the victim's
                // losses and the king and shockwave rules, but only Kill moments that name an
                // actor earn kill credit.
                var kills = _moments
                    .Where(m => m.Kind == MatchMomentKind.Kill || m.Kind == MatchMomentKind.Death)
                    .ToList();

                foreach (var m in kills)
                {
                    // The moment's own player id is preferred, and Owner is the fallback when the
                    // moment does not carry one.
                    var victim = m.TargetPlayerId ?? Owner(m.TargetId);
                    // A shadow death adds zero, so losing a shadow does not spoil the flawless
                    // check in RecordGameEnd.
                    if (victim != null)
                        TallyOf(victim).Inc("g.allied_deaths", IsShadow(m.TargetId) ? 0 : 1);

                    // Everything after this point needs a Kill moment with a named actor.
                    if (m.Kind != MatchMomentKind.Kill || string.IsNullOrEmpty(m.ActorId)) continue;

                    var killer = m.ActorPlayerId ?? Owner(m.ActorId);
                    // Kills where killer and victim share an owner, or where the killer cannot be
                    // resolved, earn no kill credit.
                    if (killer == null || killer == victim) continue;

                    var t = TallyOf(killer);
                    // A summon's kill is credited to its calling champion. For example, a kill by
                    // "kyria_dog" increments "kills.kyria" when "kyria" is a listed champion.
                    var baseActor = AchievementTurnAnalyzer.CreditedChampion(Base(m.ActorId));

                    if (AchievementCatalog.Game.Champions.Contains(baseActor))
                        t.Inc("kills." + baseActor);

                    // Counts only when the killer is a king and the moment's detail marks it as a
                    // duel, forced or not.
                    if ((m.Detail == "duel" || m.Detail == "duel_forced") && IsKing(m.ActorId))
                        t.Inc("king_duel_kills");

                    // A kill by a pawn that was zombified at the start of the turn.
                    var actor = Find(m.ActorId);
                    // The zombified test reads the pre-turn pawn, so an effect held when the turn
                    // began counts even if it wore off during the turn.
                    if (actor != null &&
                        _pre.Pawns.FirstOrDefault(p => p.Id == m.ActorId)?.HasEffect(StatusEffectType.Zombified) == true)
                        t.Inc("lye_zombie_kills");
                }

                // ---- multi-kills, grouped by the killer ----
                var killsByActor = kills
                    .Where(m => m.Kind == MatchMomentKind.Kill && !string.IsNullOrEmpty(m.ActorId))
                    .GroupBy(m => m.ActorId)
                    .ToDictionary(g => g.Key, g => g.ToList());

                // Kills are grouped by killing pawn, not by player, so two pawns of one player
                // must each reach a threshold on their own. Base is used here rather than
                // CreditedChampion, so the dog keeps its own name for the kyria_dog rule.
                foreach (var actorKills in killsByActor)
                {
                    var owner = Owner(actorKills.Key);
                    if (owner == null) continue;
                    var t = TallyOf(owner);
                    var baseActor = Base(actorKills.Key);

                    // Friendly and unresolved kills are dropped before any threshold. Example: a
                    // narkuss that kills two enemies and one ally has two enemy kills and earns
                    // NARKUSS_DOUBLE.
                    var enemyKills = actorKills.Value.Where(m => Enemies(m.ActorId, m.TargetId)).ToList();

                    if (baseActor == "narkuss" && enemyKills.Count >= 2)
                        t.Flag("NARKUSS_DOUBLE");
                    if (baseActor == "wakz" && enemyKills.Count(m => m.Detail == "laser") >= 2)
                        t.Flag("WAKZ_LASER_2");
                    if (baseActor == "sakor" && enemyKills.Count(m => m.Detail == "slash") >= 2)
                        t.Flag("SAKOR_SLASH_2");
                    if (baseActor == "sakor" && enemyKills.Count(m => m.Detail == "duel" || m.Detail == "duel_forced") >= 2)
                        t.Flag("SAKOR_DUELS_2");
                    if (baseActor == "joel" && enemyKills.Count(m => m.Detail == "mark") >= 3)
                        t.Flag("JOEL_MARK_3");

                    // Kills from arming the bomb and from detonating it are counted separately.
                    if (baseActor == "huz")
                    {
                        // Example: three "huz_bomb" kills by one pawn flag HUZ_BOMB_3 and add one
                        // to bomb_multi. The stat rises once per turn, not once per kill.
                        int armings = enemyKills.Count(m => m.Detail == "huz_bomb");
                        int detonations = enemyKills.Count(m => m.Detail == "huz_detonate");
                        if (armings >= 3) t.Flag("HUZ_BOMB_3");
                        if (armings >= 2) AddChampionStat(actorKills.Key, "bomb_multi");
                        if (detonations >= 3) t.Flag("HUZ_CHAIN_3");
                        // Adds the detonation kill count itself. A count of zero is ignored by
                        // AddChampionStat.
                        AddChampionStat(actorKills.Key, "detonate_kills", detonations);
                    }

                    if (baseActor == "kyria_dog")
                    {
                        // Dog aura kills build up in "g.kyria_dog_kills" across turns. Example:
                        // two kills on one turn and one on a later turn reach 3 and flag
                        // KYRIA_DOG_3 on the later turn.
                        long got = enemyKills.Count(m => m.Detail == "summon_aura");
                        if (got > 0) { t.Inc("g.kyria_dog_kills", got); if (t.Get("g.kyria_dog_kills") >= 3) t.Flag("KYRIA_DOG_3"); }
                    }
                }

                // ---- king loss events ----
                foreach (var m in kills.Where(m => IsKing(m.TargetId)))
                {
                    // Runs for every king death, Death moments included. Each player other than
                    // the king's owner is checked in turn, and a flag goes only to the player who
                    // owns the killing pawn. If the king's owner is null, every player is checked.
                    var kingOwner = m.TargetPlayerId ?? Owner(m.TargetId);
                    foreach (var other in _playerIds.Where(id => id != kingOwner))
                    {
                        var t = TallyOf(other);
                        if (m.Detail == "arrow" && Owner(m.ActorId) == other) t.Flag("WAKZ_ARROW_KING");
                        if (m.Detail == "mark" && Owner(m.ActorId) == other) t.Flag("JOEL_MARK_KING");
                        // Bomb kings need both a bomb detail and an actor whose base is "huz"
                        // owned by this player.
                        if (m.Detail == "huz_bomb" || m.Detail == "huz_detonate")
                            if (Base(m.ActorId) == "huz" && Owner(m.ActorId) == other)
                                t.Inc("huz_bomb_kings");
                        // A shockwave kill with no recorded actor credits every player other than
                        // the king's owner.
                        if (m.Detail == "boom" && (m.ActorId == null || Owner(m.ActorId) == other))
                            t.Flag("GOB_BOOM_KING");
                        // Both summon kinds count towards KYRIA_CHARGE_KING when their owner is
                        // this player.
                        var actorBase = Base(m.ActorId);
                        if ((actorBase == "kyria_dog" || actorBase == "kyria_cat") && Owner(m.ActorId) == other)
                            t.Flag("KYRIA_CHARGE_KING");
                    }
                }

                // ---- shockwaves: their victims and the catalogue's per-champion "boom" cell ----
                {
                    // Shockwave casters are the casters of "boom" impacts plus immediate
                    // (non-delayed) "boom" casts. Delayed casts enter only through their impact
                    // events. Distinct keeps a caster that appears in both lists to a single pass.
                    var detonated = _result.Events.OfType<SpellImpactEvent>()
                        .Where(e => Is(e.SpellId, "boom"))
                        .Select(e => e.CasterId)
                        .Concat(_result.Events.OfType<SpellCastEvent>()
                            .Where(e => Is(e.SpellId, "boom") && !e.IsDelayed)
                            .Select(e => e.CasterId))
                        .Where(id => !string.IsNullOrEmpty(id))
                        .Distinct()
                        .ToList();

                    // One pass per detonating pawn, with kills and stats recorded on its owner's
                    // tally.
                    foreach (var gob in detonated)
                    {
                        var owner = Owner(gob);
                        if (owner == null) continue;
                        var t = TallyOf(owner);

                        // Shockwave kills with no recorded actor are matched to every detonating
                        // pawn, so with two detonations in a turn those kills count for both.
                        var shockwaveKills = kills.Where(m => m.Detail == "boom"
                            && (m.ActorId == null || m.ActorId == gob)).ToList();

                        // The caster counts as dead if a moment targets it, or if it was alive
                        // before the turn and is dead after it. A caster missing from the pre-turn
                        // state is not counted by the second test.
                        var pawnDied = kills.Any(m => m.TargetId == gob) ||
                                       (_post.Pawns.FirstOrDefault(p => p.Id == gob)?.IsAlive == false &&
                                        (_pre.Pawns.FirstOrDefault(p => p.Id == gob)?.IsAlive ?? false));

                        // Victims whose owner cannot be resolved give null, which differs from the
                        // caster's owner, so they count as foes.
                        int foes = shockwaveKills.Count(m =>
                            (m.TargetPlayerId ?? Owner(m.TargetId)) != owner);
                        // Counts every shockwave victim, allies included, and adds the caster when
                        // it died without a matching moment. Example: four boom moments plus a
                        // caster death with no moment give 5, which flags GOB_BOOM_5.
                        int total = shockwaveKills.Count + (pawnDied && !shockwaveKills.Any(m => m.TargetId == gob) ? 1 : 0);

                        // Written straight to the gobgg key on the owner's tally instead of
                        // through AddChampionStat, so the detonating pawn does not need to resolve
                        // as a champion.
                        t.Inc(ChampionChallenges.Key("gobgg", "boom_kills"), foes);
                        if (foes >= 2) t.Inc(ChampionChallenges.Key("gobgg", "boom_multi"));

                        if (foes >= 3) t.Flag("GOB_BOOM_3");
                        if (total >= 5) t.Flag("GOB_BOOM_5");

                        // Self-destructions build up in "g.gob_self_booms" across turns, and
                        // GOB_SELF_3 is flagged from the third one onwards.
                        if (pawnDied)
                        {
                            t.Inc("g.gob_self_booms");
                            if (t.Get("g.gob_self_booms") >= 3) t.Flag("GOB_SELF_3");
                        }

                        // Read by RecordGameEnd: when the game ends in a draw, a positive count
                        // flags SECRET_GOB_DRAW.
                        if (shockwaveKills.Any(m => IsKing(m.TargetId) &&
                                (m.TargetPlayerId ?? Owner(m.TargetId)) == owner))
                            t.Inc("g.own_king_by_own_boom");
                    }
                }

                // ---- a Narkuss that wins all duels, brought down ----
                foreach (var m in kills)
                {
                    // Only narkuss pawns that held WinAllDuels at the start of the turn count,
                    // Death moments included.
                    if (Base(m.TargetId) != "narkuss") continue;
                    var dead = _pre.Pawns.FirstOrDefault(p => p.Id == m.TargetId);
                    if (dead?.HasEffect(StatusEffectType.WinAllDuels) != true) continue;

                    // The flag goes to every other player who owns the killer. When no actor is
                    // recorded, it goes to every player except the victim's owner.
                    var victimOwner = m.TargetPlayerId ?? Owner(m.TargetId);
                    foreach (var other in _playerIds.Where(id => id != victimOwner))
                        if (m.ActorId == null || Owner(m.ActorId) == other)
                            TallyOf(other).Flag("NARKUSS_GODSLAYER");
                }

                // Each helper reads the events, the moments and the two states. Every tally key a
                // helper reads back with Get is written only inside that same helper, so these
                // calls do not feed each other.
                RecordHuz(events);
                RecordDuels(events);
                RecordStatusEffects(events);
                RecordSpells(events);
                RecordEconomy(events);
                RecordShields(events);

                // Per-champion challenges (see <see cref="ChampionChallenges"/>).
                RecordChampionChallenges(events, kills);

                // Any hook clash flags the caster's owner, with no enemy check.
                foreach (var clash in events.OfType<HookClashEvent>())
                {
                    var owner = Owner(clash.CasterId);
                    if (owner != null) TallyOf(owner).Flag("SECRET_HOOK_CLASH");
                }

                // ---------------- per-champion passive milestones ----------------
                foreach (var pawn in _post.Pawns.Where(p => p.IsAlive))
                {
                    // Milestones are read from the post-turn state of living pawns and checked
                    // again every turn, so Flag is called once per turn for as long as the
                    // condition holds.
                    var baseTemplate = Base(pawn.Id);
                    if (baseTemplate == "tioo")
                    {
                        // Dagger stacks are the sum of every DuelBonus value. Example: values 2
                        // and 3 sum to 5 and flag TIOO_DAGGER_5.
                        int daggers = pawn.StatusEffects.Where(s => s.Type == StatusEffectType.DuelBonus).Sum(s => s.Value);
                        if (daggers >= 5) TallyOf(pawn.PlayerId).Flag("TIOO_DAGGER_5");
                    }
                    if (baseTemplate == "jeel")
                    {
                        // The highest Cristallisation value is used, with 0 when there is none, so
                        // several stacks are not added together.
                        int crystal = pawn.StatusEffects.Where(s => s.Type == StatusEffectType.Cristallisation)
                            .Select(s => s.Value).DefaultIfEmpty(0).Max();
                        if (crystal >= 10) TallyOf(pawn.PlayerId).Flag("JEEL_CRYSTAL_10");
                    }
                }
            }

            // ---- Huz ----
            private void RecordHuz(List<TurnEvent> events)
            {
                // Handles only moves flagged as bomb-mark teleports. Non-huz pawns and unresolved
                // owners are skipped.
                foreach (var e in events.OfType<MoveEvent>().Where(e => e.IsBombMarkTeleport))
                {
                    var owner = Owner(e.PawnId);
                    if (owner == null || Base(e.PawnId) != "huz") continue;
                    // Manhattan distance. Example: from (1,1) to (7,5) gives 6+4=10, which adds
                    // burrow_jumps and flags HUZ_BURROW_10. A distance of 9 only adds the stat,
                    // and 8 adds nothing.
                    int distance = Math.Abs(e.From.X - e.To.X) + Math.Abs(e.From.Y - e.To.Y);
                    var t = TallyOf(owner);
                    if (distance > 8) AddChampionStat(e.PawnId, "burrow_jumps");
                    if (distance >= 10) t.Flag("HUZ_BURROW_10");
                    // Jumps build up across turns in "g.huz_jumps", and HUZ_BURROW_3 is flagged
                    // from the third jump onwards.
                    t.Inc("g.huz_jumps");
                    if (t.Get("g.huz_jumps") >= 3) t.Flag("HUZ_BURROW_3");
                }

                // Reads the marks on the board after the turn. The total of five is tested first,
                // then marks are grouped by the owner of the pawn that placed them. Marks with an
                // unresolved owner form a null group, which is skipped.
                if (_post.BombMarks != null && _post.BombMarks.Count >= 5)
                    foreach (var group in _post.BombMarks.GroupBy(m => Owner(m.OwnerPawnId)))
                        if (group.Key != null && group.Count() >= 5)
                            TallyOf(group.Key).Flag("HUZ_MARKS_5");
            }

            // ---- duels ----
            private void RecordDuels(List<TurnEvent> events)
            {
                // Jiraya's hook duels.
                var hooked = new HashSet<string>(events.OfType<DisplacementEvent>()
                    .Where(e => (Is(e.SpellId, "hook") || Is(e.SpellId, "hook_gold")) && Enemies(e.CasterId, e.TargetPawnId))
                    .Select(e => e.TargetPawnId));

                // Maps each hooked enemy to the first hook caster in event order. Later hooks on
                // the same pawn are ignored.
                var hookedBy = events
                    .OfType<DisplacementEvent>()
                    .Where(e => (Is(e.SpellId, "hook") || Is(e.SpellId, "hook_gold")) && Enemies(e.CasterId, e.TargetPawnId))
                    .GroupBy(e => e.TargetPawnId)
                    .ToDictionary(g => g.Key, g => g.First().CasterId);

                // Allies a Shark swapped with this turn.
                var sharkSwapped = new HashSet<string>(events.OfType<SwapEvent>()
                    .Where(e => Base(e.CasterId) == "shark" && !Enemies(e.CasterId, e.TargetPawnId))
                    .Select(e => e.TargetPawnId));
                // Pawn ids that cast jetpack this turn, whatever the result.
                var jetpacked = new HashSet<string>(events.OfType<SpellCastEvent>()
                    .Where(e => Is(e.SpellId, "jetpack"))
                    .Select(e => e.CasterId));
                // Jetpack sources that paralysed, immobilised or stunned an enemy. NARKUSS_JETPACK
                // needs the winning pawn in both this set and jetpacked.
                var jetImmobilized = new HashSet<string>(events.OfType<StatusEffectAppliedEvent>()
                    .Where(e => Is(e.SourceSpellId, "jetpack") && Enemies(e.SourcePawnId, e.TargetPawnId) &&
                                (e.EffectType == StatusEffectType.Paralysis || e.EffectType == StatusEffectType.Immobile ||
                                 e.EffectType == StatusEffectType.Stun))
                    .Select(e => e.SourcePawnId));
                // Bond casts whose dash covered a Manhattan distance of at least 8. Example: a
                // dash from (0,0) to (5,3) covers 8 and qualifies.
                var bondRan = new HashSet<string>(events.OfType<SpellCastEvent>()
                    .Where(e => Is(e.SpellId, "joel_bond") &&
                                e.DashFromPosition.HasValue &&
                                (Math.Abs(e.DashFromPosition.Value.X - e.TargetPosition.X) +
                                 Math.Abs(e.DashFromPosition.Value.Y - e.TargetPosition.Y)) >= 8)
                    .Select(e => e.CasterId));

                // Counts duel wins per pawn across every duel of the turn. NARKUSS_CARNAGE is
                // judged from this below.
                var duelWins = new Dictionary<string, int>();
                foreach (var duel in events.OfType<DuelEvent>())
                foreach (var part in Participants(duel))
                {
                    if (!part.IsWinner || string.IsNullOrEmpty(part.PawnId)) continue;
                    var owner = Owner(part.PawnId);
                    if (owner == null) continue;
                    var t = TallyOf(owner);
                    t.Inc("duels_won");
                    // A pawn with no entry yet reads 0, so its first win stores 1.
                    duelWins.TryGetValue(part.PawnId, out int run);
                    duelWins[part.PawnId] = run + 1;

                    var baseT = Base(part.PawnId);
                    // The score is the winner's own duel score as reported by the participant
                    // entry.
                    if (baseT == "sakor" && part.Score >= 10) t.Flag("SAKOR_DUEL_10");
                    // Any pawn counted as a shadow triggers this flag when it wins a duel,
                    // whatever its template.
                    if (IsShadow(part.PawnId)) t.Flag("TIOO_SHADOW_DUEL");
                    if (sharkSwapped.Contains(part.PawnId)) t.Flag("SHARK_SWAP_DUEL");
                    if (baseT == "narkuss" && jetpacked.Contains(part.PawnId) && jetImmobilized.Contains(part.PawnId))
                        t.Flag("NARKUSS_JETPACK");
                    if (baseT == "joel" && bondRan.Contains(part.PawnId)) t.Flag("JOEL_BOND_DUEL");
                }

                // A narkuss pawn that wins three or more duels in one turn flags NARKUSS_CARNAGE.
                foreach (var kv in duelWins)
                {
                    if (Base(kv.Key) != "narkuss" || kv.Value < 3) continue;
                    var owner = Owner(kv.Key);
                    if (owner != null) TallyOf(owner).Flag("NARKUSS_CARNAGE");
                }

                foreach (var m in _moments.Where(m => m.Kind == MatchMomentKind.Kill &&
                                                      (m.Detail == "duel" || m.Detail == "duel_forced")))
                    if (hooked.Contains(m.TargetId) && hookedBy.TryGetValue(m.TargetId, out var caster))
                    {
                        // Each duel kill of an enemy that was hooked this turn adds one
                        // "jiraya_hook_duel" to the owner of the first hook caster.
                        var owner = Owner(caster);
                        if (owner != null) TallyOf(owner).Inc("jiraya_hook_duel");
                    }
            }

            /// <summary>
            /// Returns the explicit participant list when it has entries. Otherwise it builds one
            /// from the two-pawn fields of the duel.
            /// </summary>
            private static IEnumerable<DuelParticipant> Participants(DuelEvent duel)
            {
                if (duel.Participants != null && duel.Participants.Count > 0) return duel.Participants;

                var synthesized = new List<DuelParticipant>();
                foreach (var id in new[] { duel.Pawn1Id, duel.Pawn2Id })
                {
                    if (string.IsNullOrEmpty(id)) continue;
                    // A pawn wins only when its id equals WinnerId, so a duel with no WinnerId
                    // yields no winners.
                    var isWinner = id == duel.WinnerId;
                    // The loser is marked dead, and the winner too when BothDied is set. Example:
                    // Pawn1 "a" beats Pawn2 "b" gives a as winner, alive, with Pawn1Score, and b
                    // as loser, dead, with Pawn2Score.
                    synthesized.Add(new DuelParticipant
                    {
                        PawnId = id,
                        IsWinner = isWinner,
                        Died = duel.BothDied || !isWinner,
                        Score = id == duel.Pawn1Id ? duel.Pawn1Score : duel.Pawn2Score
                    });
                }
                return synthesized;
            }

            // ---- status applications ----
            private void RecordStatusEffects(List<TurnEvent> events)
            {
                // Materialised once, because several groupings below scan it.
                var applied = events.OfType<StatusEffectAppliedEvent>().ToList();

                // Banana effects that stop an enemy are grouped by the pawn applying them.
                // Repeated effects on one target count once. Three distinct targets flag
                // NARKUSS_BANANA_3.
                foreach (var g in applied
                    .Where(e => Is(e.SourceSpellId, "banana") && Enemies(e.SourcePawnId, e.TargetPawnId) &&
                                (e.EffectType == StatusEffectType.Paralysis ||
                                 e.EffectType == StatusEffectType.Stun ||
                                 e.EffectType == StatusEffectType.Immobile))
                    .GroupBy(e => e.SourcePawnId))
                {
                    if (g.Select(e => e.TargetPawnId).Distinct().Count() >= 3)
                    {
                        var owner = Owner(g.Key);
                        if (owner != null) TallyOf(owner).Flag("NARKUSS_BANANA_3");
                    }
                }

                // Slime on at least two distinct enemies from one source pawn flags SAKOR_SLIME_2.
                // Any effect type counts.
                foreach (var g in applied
                    .Where(e => Is(e.SourceSpellId, "slime") && Enemies(e.SourcePawnId, e.TargetPawnId))
                    .GroupBy(e => e.SourcePawnId))
                {
                    if (g.Select(e => e.TargetPawnId).Distinct().Count() >= 2)
                    {
                        var owner = Owner(g.Key);
                        if (owner != null) TallyOf(owner).Flag("SAKOR_SLIME_2");
                    }
                }

                // Any freeze from a jeel pawn counts, whatever the spell. Three distinct enemy
                // targets flag JEEL_FREEZE_3, and freezing any enemy king flags JEEL_FREEZE_KING.
                foreach (var g in applied
                    .Where(e => e.EffectType == StatusEffectType.Freeze && Base(e.SourcePawnId) == "jeel" &&
                                Enemies(e.SourcePawnId, e.TargetPawnId))
                    .GroupBy(e => e.SourcePawnId))
                {
                    var owner = Owner(g.Key);
                    if (owner == null) continue;
                    if (g.Select(e => e.TargetPawnId).Distinct().Count() >= 3)
                        TallyOf(owner).Flag("JEEL_FREEZE_3");
                    if (g.Any(e => IsKing(e.TargetPawnId)))
                        TallyOf(owner).Flag("JEEL_FREEZE_KING");
                }

                // Only "Paralyze" auras with a list are counted. Affected ids are made distinct
                // but not filtered by side, unlike the cat_paralyzed stat further down.
                foreach (var e in events.OfType<SummonAuraEvent>())
                {
                    if (e.AuraType != "Paralyze" || e.AffectedPawnIds == null) continue;
                    if (e.AffectedPawnIds.Distinct().Count() >= 3)
                    {
                        var owner = Owner(e.SummonPawnId);
                        if (owner != null) TallyOf(owner).Flag("KYRIA_CAT_3");
                    }
                }

                // Cleanses are expired effects whose source is a lyegaia pawn and whose spell id
                // contains "cleanse". Grouping by player merges several lyegaia pawns of one
                // owner.
                foreach (var g in events.OfType<StatusEffectExpiredEvent>()
                    .Where(e => Base(e.SourcePawnId) == "lyegaia" &&
                                !string.IsNullOrEmpty(e.SourceSpellId) && e.SourceSpellId.Contains("cleanse"))
                    .GroupBy(e => Owner(e.SourcePawnId))
                    .Where(g => g.Key != null))
                {
                    // Distinct targets, so two effects removed from one pawn count once. Example:
                    // three different pawns cleansed add 3 and flag LYE_CLEANSE_3.
                    int cleansed = g.Select(e => e.TargetPawnId).Distinct().Count();
                    TallyOf(g.Key).Inc("lye_cleansed", cleansed);
                    if (cleansed >= 3) TallyOf(g.Key).Flag("LYE_CLEANSE_3");
                }
            }

            // ---- spells: sound, hooks, revives, evolutions, swaps ----
            private void RecordSpells(List<TurnEvent> events)
            {
                // Sound displacements of enemies, grouped by caster. Three distinct enemy targets
                // flag WAKZ_SOUND_3.
                foreach (var g in events.OfType<DisplacementEvent>()
                    .Where(e => Is(e.SpellId, "sound") && Enemies(e.CasterId, e.TargetPawnId))
                    .GroupBy(e => e.CasterId))
                {
                    if (g.Select(e => e.TargetPawnId).Distinct().Count() >= 3)
                    {
                        var owner = Owner(g.Key);
                        if (owner != null) TallyOf(owner).Flag("WAKZ_SOUND_3");
                    }
                }

                // Plain and gold hooks on enemies, grouped by caster. Hooking any king, or three
                // distinct enemies, sets the flags.
                foreach (var g in events.OfType<DisplacementEvent>()
                    .Where(e => (Is(e.SpellId, "hook") || Is(e.SpellId, "hook_gold")) && Enemies(e.CasterId, e.TargetPawnId))
                    .GroupBy(e => e.CasterId))
                {
                    var owner = Owner(g.Key);
                    if (owner == null) continue;

                    if (g.Any(e => IsKing(e.TargetPawnId))) TallyOf(owner).Flag("JIRAYA_HOOK_KING");
                    if (g.Select(e => e.TargetPawnId).Distinct().Count() >= 3) TallyOf(owner).Flag("JIRAYA_HOOK_3");
                }

                // The revive is credited to the king's owner, or to the revived pawn's owner when
                // the king cannot be resolved.
                foreach (var e in events.OfType<ResurrectEvent>())
                {
                    var caster = Owner(e.KingId) ?? Owner(e.RevivedPawnId);
                    if (caster == null) continue;
                    TallyOf(caster).Inc("revives");
                    if (Base(e.KingId) == "lyegaia") TallyOf(caster).Flag("LYE_RESURRECT");
                }

                // Every evolve counts, and evolves that reach Gold also count separately.
                foreach (var e in events.OfType<EvolveEvent>())
                {
                    var owner = Owner(e.PawnId);
                    if (owner == null) continue;
                    TallyOf(owner).Inc("evolves");
                    if (e.NewLevel == EvolutionLevel.Gold) TallyOf(owner).Inc("gold_evolves");
                }

                // A shark that swapped while alive at the start of the turn and is dead afterwards
                // adds shark_sacrifice. Each swap event by such a shark adds one.
                foreach (var e in events.OfType<SwapEvent>().Where(e => Base(e.CasterId) == "shark"))
                {
                    var before = _pre.Pawns.FirstOrDefault(p => p.Id == e.CasterId);
                    var after = _post.Pawns.FirstOrDefault(p => p.Id == e.CasterId);
                    if (before?.IsAlive == true && after != null && !after.IsAlive)
                    {
                        var owner = Owner(e.CasterId);
                        if (owner != null) TallyOf(owner).Inc("shark_sacrifice");
                    }
                }
            }

            // ---- economy ----
            private void RecordEconomy(List<TurnEvent> events)
            {
                // Energy gained per pawn this turn, summed from three event kinds.
                var byPawn = new Dictionary<string, long>();
                // Amounts of zero or less and empty pawn ids are dropped. TryGetValue reads 0 for
                // a pawn seen for the first time.
                void Add(string pawnId, long amount) { if (!string.IsNullOrEmpty(pawnId) && amount > 0) { byPawn.TryGetValue(pawnId, out var v); byPawn[pawnId] = v + amount; } }

                // Player orbs are clamped at zero before they are added. The same event also adds
                // to the collecting pawn's total.
                foreach (var e in events.OfType<EnergyCollectedEvent>()) { if (!string.IsNullOrEmpty(e.PlayerId)) TallyOf(e.PlayerId).Inc("orbs", Math.Max(0, e.Amount)); Add(e.PawnId, e.Amount); }
                foreach (var e in events.OfType<EnergyIncomeEvent>()) Add(e.PawnId, e.Amount);
                // Energy collected through a duel goes to the winning pawn.
                foreach (var d in events.OfType<DuelEvent>())
                    if (d.EnergyCollectedAmount > 0 && !string.IsNullOrEmpty(d.WinnerId)) Add(d.WinnerId, d.EnergyCollectedAmount);

                foreach (var kv in byPawn)
                {
                    var owner = Owner(kv.Key);
                    if (owner == null) continue;
                    var baseTemplate = Base(kv.Key);
                    var t = TallyOf(owner);

                    // The shark threshold is per pawn and per turn. Gobgg energy is added to
                    // "g.gob_energy" per player, so all of that player's gobgg pawns and every
                    // turn count towards 30.
                    if (baseTemplate == "shark" && kv.Value >= 20) t.Flag("SHARK_HARVEST_20");
                    if (baseTemplate == "gobgg")
                    {
                        t.Inc("g.gob_energy", kv.Value);
                        if (t.Get("g.gob_energy") >= 30) t.Flag("GOB_HARVEST_30");
                    }
                }

                // Steals are grouped by source pawn and spell, so each spell is tested on its own.
                // Example: one spell stealing 2 and another stealing 2 add 4 to tioo_stolen but
                // set no flag.
                foreach (var g in events.OfType<EnergyStealEvent>()
                    .Where(e => Base(e.SourcePawnId) == "tioo")
                    .GroupBy(e => e.SourcePawnId + "|" + e.SpellId))
                {
                    var owner = Owner(g.First().SourcePawnId);
                    if (owner == null) continue;
                    long stolen = g.Sum(e => (long)Math.Max(0, e.Amount));
                    TallyOf(owner).Inc("tioo_stolen", stolen);
                    if (stolen >= 3) TallyOf(owner).Flag("TIOO_STEAL_3");
                }
            }

            // ---- shield saves ----
            private void RecordShields(List<TurnEvent> events)
            {
                // For each pawn, the shields it holds in order: first those present at the start
                // of the turn, then those applied during it. The last entry is treated as the one
                // that absorbed a hit.
                var shields = new Dictionary<string, List<(string spell, string source)>>();
                foreach (var pawn in _pre.Pawns)
                    foreach (var s in pawn.StatusEffects.Where(s => s.Type == StatusEffectType.Shield))
                        Add(shields, pawn.Id, s.SourceSpellId, s.SourcePawnId);

                var gobUsed = new Dictionary<string, int>();

                // Events are processed in their Order, so a shield applied before a hit is already
                // listed when that hit is examined.
                foreach (var e in events.OrderBy(e => e.Order))
                {
                    if (e is StatusEffectAppliedEvent ap && ap.EffectType == StatusEffectType.Shield)
                        Add(shields, ap.TargetPawnId, ap.SourceSpellId, ap.SourcePawnId);

                    else if (e is DamageEvent dmg && dmg.ShieldAbsorbed && !dmg.Killed)
                    {
                        // Hits on a pawn that was invulnerable at the start of the turn are not
                        // counted as shield saves.
                        var target = _pre.Pawns.FirstOrDefault(p => p.Id == dmg.TargetPawnId);
                        if (target?.HasEffect(StatusEffectType.Invulnerability) == true) continue;

                        string spell, source;
                        // The most recently added shield entry gets the credit.
                        if (shields.TryGetValue(dmg.TargetPawnId, out var list) && list.Count > 0)
                            (spell, source) = list[list.Count - 1];
                        else if (target != null && target.Shield > 0)
                        {
                            // With no tracked shield status but positive Shield points, the save
                            // is credited to a living allied lyegaia of at least Silver level
                            // standing within distance 1. Without one, the hit is ignored.
                            var flower = _pre.Pawns.FirstOrDefault(p =>
                                p.IsAlive && p.PlayerId == target.PlayerId && p.Id != target.Id &&
                                Base(p.Id) == "lyegaia" && p.Level >= EvolutionLevel.Silver &&
                                p.Position.DistanceTo(target.Position) <= 1);
                            if (flower == null) continue;
                            source = flower.Id;
                            spell = "lyegaia_shield";
                        }
                        else continue;

                        // An entry stored with an empty source resolves to no owner, so the
                        // target's owner is used and the spell id alone decides the branch below.
                        var owner = Owner(source) ?? Owner(dmg.TargetPawnId);
                        // Only hits from an enemy pawn count as saves.
                        if (owner == null || !Enemies(dmg.SourcePawnId, dmg.TargetPawnId)) continue;

                        // The branches are tested in order: shark, then lyegaia, then gobgg. The
                        // source's base template or the shield's spell id selects the branch.
                        var keeper = Base(source);
                        if (keeper == "shark" || Is(spell, "shield"))
                        {
                            TallyOf(owner).Inc("shark_saves");
                            TallyOf(owner).Inc(ChampionChallenges.Key("shark", "shield_saves"));
                        }
                        else if (keeper == "lyegaia" || Is(spell, "lyegaia_shield"))
                        {
                            TallyOf(owner).Inc("lye_shields");
                            TallyOf(owner).Inc(ChampionChallenges.Key("lyegaia", "flower_saves"));
                        }
                        else if (keeper == "gobgg" || Is(spell, "rock"))
                        {
                            TallyOf(owner).Inc(ChampionChallenges.Key("gobgg", "rock_saves"));
                            // Rock saves are counted per source pawn within this turn. The first
                            // save stores 1, and the second by the same source flags
                            // GOB_ROCK_SAVE_2.
                            gobUsed.TryGetValue(source ?? string.Empty, out var used);
                            gobUsed[source ?? string.Empty] = used + 1;
                            if (used + 1 >= 2) TallyOf(owner).Flag("GOB_ROCK_SAVE_2");
                        }
                    }
                }
            }

            /// <summary>
            /// The per-champion challenges of <see cref="ChampionChallenges"/>: each stat below is added to the
            /// cell of the champion the pawn is credited to.
            /// </summary>
            /// <param name="events">The resolved turn.</param>
            /// <param name="kills">The turn's kills and deaths, read from <see cref="MatchMomentKind"/>.</param>
            private void RecordChampionChallenges(List<TurnEvent> events, List<MatchMoment> kills)
            {
                // ---------------------------------------------------------- kills
                foreach (var m in kills)
                {
                    // Only Kill moments with an actor count here, and the next check also drops
                    // kills on allies or on pawns with an unknown owner.
                    if (m.Kind != MatchMomentKind.Kill || string.IsNullOrEmpty(m.ActorId)) continue;
                    if (!Enemies(m.ActorId, m.TargetId)) continue;
                    var actor = Base(m.ActorId);
                    // The chain is exclusive, so each kill adds to at most one of these kill
                    // stats.
                    if (actor == "narkuss" && m.Detail == "banana") AddChampionStat(m.ActorId, "banana_kills");
                    else if (actor == "sakor" && m.Detail == "slash") AddChampionStat(m.ActorId, "slash_kills");
                    else if (actor == "wakz" && m.Detail == "arrow") AddChampionStat(m.ActorId, "arrow_kills");
                    else if (actor == "joel" && m.Detail == "mark") AddChampionStat(m.ActorId, "mark_kills");
                    else if (actor == "kyria_dog" && m.Detail == "summon_aura") AddChampionStat(m.ActorId, "dog_kills");
                    // A kill by a zombified pawn, as in "lye_zombie_kills" above.
                    var pre = _pre.Pawns.FirstOrDefault(p => p.Id == m.ActorId);
                    // The zombie cell belongs to lyegaia and is written directly on the killer's
                    // owner, so a zombified pawn of any template credits it.
                    if (pre?.HasEffect(StatusEffectType.Zombified) == true)
                    {
                        var owner = Owner(m.ActorId);
                        if (owner != null) TallyOf(owner).Inc(ChampionChallenges.Key("lyegaia", "zombie_kills"));
                    }
                }

                // ---------------------------------------------------------- casts, one per caster and spell
                foreach (var cast in events.OfType<SpellCastEvent>()
                    .Where(e => !string.IsNullOrEmpty(e.CasterId))
                    .GroupBy(e => e.CasterId + "|" + e.SpellId)
                    .Select(g => g.First()))
                {
                    // One per distinct caster and spell pair. Example: one pawn casting the same
                    // spell twice adds 1, and casting two different spells adds 2.
                    AddChampionStat(cast.CasterId, "casts");
                }
                // Each evolve event adds to the evolving pawn's champion cell.
                foreach (var e in events.OfType<EvolveEvent>()) AddChampionStat(e.PawnId, "evolves");

                // ---------------------------------------------------------- bond casters
                var bondCasters = new HashSet<string>(events.OfType<SpellCastEvent>()
                    .Where(e => Is(e.SpellId, "joel_bond"))
                    .Select(e => e.CasterId));

                // ---- duel wins: "duels", the bond and god rows ----
                foreach (var d in events.OfType<DuelEvent>())
                foreach (var part in Participants(d))
                {
                    // Every duel win adds "duels". The tioo, joel and narkuss rows below are extra
                    // cells on top of that.
                    if (!part.IsWinner || string.IsNullOrEmpty(part.PawnId)) continue;
                    AddChampionStat(part.PawnId, "duels");
                    var b = Base(part.PawnId);
                    if (b == "tioo") AddChampionStat(part.PawnId, "duels_won");
                    if (b == "joel" && bondCasters.Contains(part.PawnId)) AddChampionStat(part.PawnId, "bond_duels");
                    // WinAllDuels counts if the pawn held it either before or after the turn.
                    if (b == "narkuss" && (_post.Pawns.FirstOrDefault(p => p.Id == part.PawnId)?.HasEffect(StatusEffectType.WinAllDuels) == true ||
                                           _pre.Pawns.FirstOrDefault(p => p.Id == part.PawnId)?.HasEffect(StatusEffectType.WinAllDuels) == true))
                        AddChampionStat(part.PawnId, "god_duels");
                }

                // ---- Jiraya's hook duels ----
                var hookedBy = events
                    .OfType<DisplacementEvent>()
                    .Where(e => (Is(e.SpellId, "hook") || Is(e.SpellId, "hook_gold")) && Enemies(e.CasterId, e.TargetPawnId))
                    .GroupBy(e => e.TargetPawnId)
                    .ToDictionary(g => g.Key, g => g.First().CasterId);
                // Every duel kill of an enemy hooked this turn adds hook_duel to the first caster
                // that hooked it.
                foreach (var k in _moments.Where(m =>
                    m.Kind == MatchMomentKind.Kill && (m.Detail == "duel" || m.Detail == "duel_forced")))
                    if (hookedBy.TryGetValue(k.TargetId, out var casterId)) AddChampionStat(casterId, "hook_duel");

                // ---- Shark swaps: the swapped ally would have lost the duel the Shark fought ----
                var calculator = new DuelCalculator();
                // For each shark swap with an ally, the shark's first duel this turn is found, and
                // the post-swap ally is matched in a simulated duel against the shark's enemy.
                foreach (var sw in events.OfType<SwapEvent>()
                    .Where(e => Base(e.CasterId) == "shark" && !Enemies(e.CasterId, e.TargetPawnId)))
                {
                    var duel = events.OfType<DuelEvent>()
                        .FirstOrDefault(d => Participants(d).Any(p => p.PawnId == sw.CasterId));
                    // Swaps where the shark fought no duel are skipped.
                    if (duel == null) continue;

                    // The enemy is the first participant owned by a different player.
                    var enemyId = Participants(duel)
                        .Select(p => p.PawnId)
                        .FirstOrDefault(id => id != sw.CasterId && Enemies(id, sw.CasterId));

                    var ally = _post.Pawns.FirstOrDefault(p => p.Id == sw.TargetPawnId);
                    var enemy = _post.Pawns.FirstOrDefault(p => p.Id == enemyId)
                        ?? _pre.Pawns.FirstOrDefault(p => p.Id == enemyId);
                    // The ally must exist after the turn. The enemy is searched after the turn
                    // first, then before it.
                    if (ally == null || enemy == null) continue;

                    var estimate = calculator.ResolveDuel(ally, enemy);
                    // A simulated loss or a double death for the ally counts as a save.
                    if (estimate.BothDied || estimate.WinnerId != ally.Id)
                        AddChampionStat(sw.CasterId, "swap_saves");
                }

                // ---- states caused ------------------------------------------------------------
                var applied = events.OfType<StatusEffectAppliedEvent>().ToList();
                // True unless the target was already frozen at the start of the turn, so
                // refreezing an already frozen pawn earns nothing.
                bool NotYetFrozen(string id) =>
                    _pre.Pawns.FirstOrDefault(p => p.Id == id)?.HasEffect(StatusEffectType.Freeze) != true;

                // Two or more distinct enemies stopped by one jetpack source add one
                // jetpack_multi.
                foreach (var g in applied.Where(e =>
                    Is(e.SourceSpellId, "jetpack") && Immobilizing(e.EffectType) && Enemies(e.SourcePawnId, e.TargetPawnId)).GroupBy(e => e.SourcePawnId))
                    if (g.Select(e => e.TargetPawnId).Distinct().Count() >= 2) AddChampionStat(g.Key, "jetpack_multi");
                // Kingdom freezes count only on enemies that were not already frozen, and at least
                // two distinct targets are needed.
                foreach (var g in applied.Where(e =>
                    Is(e.SourceSpellId, "kingdom") && e.EffectType == StatusEffectType.Freeze && Enemies(e.SourcePawnId, e.TargetPawnId) && NotYetFrozen(e.TargetPawnId)).GroupBy(e => e.SourcePawnId))
                    if (g.Select(e => e.TargetPawnId).Distinct().Count() >= 2) AddChampionStat(g.Key, "kingdom_multi");
                // At most one king_frozen per jeel source and king pair this turn, whatever the
                // number of freeze events.
                foreach (var e in applied.Where(e =>
                    e.EffectType == StatusEffectType.Freeze && Base(e.SourcePawnId) == "jeel" && Enemies(e.SourcePawnId, e.TargetPawnId) && IsKing(e.TargetPawnId) && NotYetFrozen(e.TargetPawnId))
                    .GroupBy(e => e.SourcePawnId + "|" + e.TargetPawnId)
                    .Select(g => g.First()))
                    AddChampionStat(e.SourcePawnId, "king_frozen");
                // Adds the number of distinct enemies slimed by each source.
                foreach (var g in applied.Where(e =>
                    Is(e.SourceSpellId, "slime") && Enemies(e.SourcePawnId, e.TargetPawnId)).GroupBy(e => e.SourcePawnId))
                    AddChampionStat(g.Key, "slimed", g.Select(e => e.TargetPawnId).Distinct().Count());
                // Credited to the sakor pawn receiving the bonus. Values below 1 still count as 1.
                foreach (var e in applied.Where(e =>
                    e.EffectType == StatusEffectType.DuelBonus && Base(e.TargetPawnId) == "sakor"))
                    AddChampionStat(e.TargetPawnId, "swag_bonus", Math.Max(1, e.Value));
                // Only enemies in the aura of a kyria_cat count, each once.
                foreach (var e in events.OfType<SummonAuraEvent>())
                    if (e.AuraType == "Paralyze" && e.AffectedPawnIds != null && Base(e.SummonPawnId) == "kyria_cat")
                        AddChampionStat(e.SummonPawnId, "cat_paralyzed", e.AffectedPawnIds.Distinct().Count(id => Enemies(e.SummonPawnId, id)));
                // Adds one per expired-effect event, so cleansing two effects from one pawn adds 2
                // here, although lye_cleansed above counted that pawn once.
                foreach (var e in events.OfType<StatusEffectExpiredEvent>()
                    .Where(e => Base(e.SourcePawnId) == "lyegaia" && !string.IsNullOrEmpty(e.SourceSpellId) && e.SourceSpellId.Contains("cleanse")))
                    AddChampionStat(e.SourcePawnId, "states_cleansed");

                // ---- displacements, swaps and the summon's steps --------------------------------
                var displaced = events.OfType<DisplacementEvent>().ToList();
                // Counts when, after the turn, the caster's own king stands on the tile the enemy
                // was pushed away from.
                foreach (var e in displaced.Where(e => Is(e.SpellId, "sound") && Enemies(e.CasterId, e.TargetPawnId)))
                {
                    var owner = Owner(e.CasterId);
                    var king = owner == null ? null : KingOf(_post, owner);
                    if (king != null && king.Position.Equals(e.From)) AddChampionStat(e.CasterId, "sound_king");
                }
                // Distinct enemies hooked per caster.
                foreach (var g in displaced.Where(e => (Is(e.SpellId, "hook") || Is(e.SpellId, "hook_gold")) && Enemies(e.CasterId, e.TargetPawnId)).GroupBy(e => e.CasterId))
                    AddChampionStat(g.Key, "hooked", g.Select(e => e.TargetPawnId).Distinct().Count());
                // Gold hooks on two or more distinct pawns add one. This row has no enemy check.
                foreach (var g in displaced.Where(e => Is(e.SpellId, "hook_gold")).GroupBy(e => e.CasterId))
                    if (g.Select(e => e.TargetPawnId).Distinct().Count() >= 2) AddChampionStat(g.Key, "hook_gold_multi");
                // A kyria_attaque summon step ending within distance 1 of another player's king
                // adds to the kyria cell. Kings are placed by the pre-turn state, and the cell is
                // written directly on the owner's tally.
                foreach (var e in events.OfType<SummonMoveEvent>().Where(e => Is(e.SpellId, "kyria_attaque")))
                {
                    var owner = Owner(e.CasterId) ?? Owner(e.SummonPawnId);
                    if (owner != null && _playerIds.Where(id => id != owner).Select(id => KingOf(_pre, id)).Any(k => k != null && k.Position.DistanceTo(e.To) <= 1))
                        TallyOf(owner).Inc(ChampionChallenges.Key("kyria", "charge_king"));
                }
                // Laser damage on two or more distinct enemies from one source adds one
                // laser_multi.
                foreach (var g in events.OfType<DamageEvent>().Where(e => Is(e.SourceSpellId, "laser") && Enemies(e.SourcePawnId, e.TargetPawnId)).GroupBy(e => e.SourcePawnId))
                    if (g.Select(e => e.TargetPawnId).Distinct().Count() >= 2) AddChampionStat(g.Key, "laser_multi");

                // Every immediate cast and every impact of the turn, to test the bond dashes against.
                var castsAndImpacts = new List<(string Caster, Position From, List<Position> Targets, string Spell)>();
                // Immediate casts and every impact together, each with its centre tile and
                // affected tiles. Delayed casts enter only through their impacts.
                foreach (var cast in events.OfType<SpellCastEvent>().Where(e => !e.IsDelayed))
                    castsAndImpacts.Add((cast.CasterId, cast.TargetPosition, cast.AffectedTiles, cast.SpellId));
                foreach (var impact in events.OfType<SpellImpactEvent>())
                    castsAndImpacts.Add((impact.CasterId, impact.TargetPosition, impact.AffectedTiles, impact.SpellId));

                // A bond dash counts as a dodge if the caster started the turn unshielded and not
                // invulnerable, and an enemy swap spell that deals damage hit the tile the dash
                // left from.
                foreach (var bond in events.OfType<SpellCastEvent>()
                    .Where(e => Is(e.SpellId, "joel_bond") && e.DashFromPosition.HasValue))
                {
                    var caster = _pre.Pawns.FirstOrDefault(p => p.Id == bond.CasterId);
                    if (caster == null || caster.Shield > 0 || caster.HasEffect(StatusEffectType.Invulnerability)) continue;
                    var from = bond.DashFromPosition.Value;
                    // The spell's rules are read from the enemy caster's spell list.
                    // DamageTargetOnly spells must be centred on the dash origin, and others must
                    // list it among their affected tiles. Any single match counts, so each bond
                    // cast adds at most one.
                    if (castsAndImpacts.Any(t => Enemies(t.Caster, bond.CasterId) && Find(t.Caster)?.Spells?.FirstOrDefault(s => s.Id == t.Spell) is { } spell
                                         && spell.Type == SpellType.Swap && !spell.NoDamage
                                         && (spell.DamageTargetOnly ? t.From.Equals(from) : t.Targets?.Any(p => p.Equals(from)) == true)))
                        AddChampionStat(bond.CasterId, "bond_dodges");
                }

                // ---------------------------------------------------------- economy
                var byPawn = new Dictionary<string, long>();
                // Same per-pawn summing as the economy helper, applied to the champion cells.
                void Credit(string pawnId, long amount) { if (!string.IsNullOrEmpty(pawnId) && amount > 0) { byPawn.TryGetValue(pawnId, out var v); byPawn[pawnId] = v + amount; } }

                foreach (var e in events.OfType<EnergyCollectedEvent>()) Credit(e.PawnId, e.Amount);
                foreach (var e in events.OfType<EnergyIncomeEvent>()) Credit(e.PawnId, e.Amount);
                foreach (var d in events.OfType<DuelEvent>())
                    if (d.EnergyCollectedAmount > 0 && !string.IsNullOrEmpty(d.WinnerId)) Credit(d.WinnerId, d.EnergyCollectedAmount);
                foreach (var kv in byPawn)
                {
                    // All energy a pawn gained this turn goes to its champion's "energy" cell.
                    AddChampionStat(kv.Key, "energy", kv.Value);
                    // With DoubleHarvest held before or after the turn, half the shark's gain,
                    // rounded down, goes to harvest_extra. Example: 7 energy adds 3.
                    if (Base(kv.Key) == "shark" && (_post.Pawns.FirstOrDefault(p => p.Id == kv.Key)?.HasEffect(StatusEffectType.DoubleHarvest) == true
                        || _pre.Pawns.FirstOrDefault(p => p.Id == kv.Key)?.HasEffect(StatusEffectType.DoubleHarvest) == true))
                        AddChampionStat(kv.Key, "harvest_extra", kv.Value / 2);
                }
                // Each steal event adds its clamped amount, with no grouping by spell.
                foreach (var e in events.OfType<EnergyStealEvent>().Where(e => Base(e.SourcePawnId) == "tioo"))
                    AddChampionStat(e.SourcePawnId, "stolen", Math.Max(0, e.Amount));

                // ---------------------------------------------------------- shadows, crystal
                var preIds = new HashSet<string>(_pre.Pawns.Select(p => p.Id));
                // Shadows present after the turn but absent before it count as newly created.
                foreach (var pawn in _post.Pawns.Where(p => p.IsShadow && !preIds.Contains(p.Id)))
                    AddChampionStat(pawn.Id, "shadows");
                // A jeel pawn whose highest Cristallisation value reaches 8 adds crystal8. The
                // "g.jeel_crystal8" marker keeps that to once per player for as long as the tally
                // lives.
                foreach (var pawn in _post.Pawns.Where(p => p.IsAlive && Base(p.Id) == "jeel"))
                    if ((pawn.StatusEffects.Where(s => s.Type == StatusEffectType.Cristallisation).Select(s => s.Value).DefaultIfEmpty(0).Max()) >= 8)
                    {
                        var t = TallyOf(pawn.PlayerId);
                        var key = "g.jeel_crystal8";
                        if (t.Get(key) <= 0) { t.Inc(key); t.Inc(ChampionChallenges.Key("jeel", "crystal8")); }
                    }
            }

            /// <summary>
            /// Appends a shield entry for a pawn. Empty pawn ids are ignored, and null spell or
            /// source values are stored as empty strings.
            /// </summary>
            private static void Add(Dictionary<string, List<(string spell, string source)>> map, string pawnId, string spell, string source)
            {
                if (string.IsNullOrEmpty(pawnId)) return;
                if (!map.TryGetValue(pawnId, out var list)) { list = new List<(string, string)>(); map[pawnId] = list; }
                list.Add((spell ?? string.Empty, source ?? string.Empty));
            }
        }
    }
}
