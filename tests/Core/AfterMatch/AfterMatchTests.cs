using Jaldeno.Core.Achievements;
using Jaldeno.Core.Logic;
using Jaldeno.Core.Models;
using Xunit;
using static Jaldeno.Tests.Core.TestGames;

namespace Jaldeno.Tests.Core;

/// <summary>Report, momentum, summary, quests and achievements over turns that TurnResolver resolved.</summary>
public class AfterMatchTests
{
    private static GameAction Evolve(string pawnId) => new() { Type = ActionType.Evolve, PawnId = pawnId };

    /// <summary>Seven turns: p1 evolves Narkuss, Narkuss wins a duel against Sakor, Wakz's arrow kills
    /// Shark, p2's king revives Sakor, Narkuss kills p2's king in a duel; p1's king farms an energy tile.</summary>
    private static (GameState Initial, List<(GameState Pre, TurnResult Result)> Turns) PlayedMatch() =>
        Play(Duel(new[] { "wakz", "narkuss" }, new[] { "shark", "sakor" }),
            (Actions("p1", Move("p1_king", 7, 4), Move("p1_wakz", 6, 3), Move("p1_narkuss", 8, 4), Evolve("p1_narkuss")),
             Actions("p2", Move("p2_shark", 6, 12), Move("p2_sakor", 8, 8))),
            (Actions("p1", Move("p1_wakz", 6, 5), Move("p1_narkuss", 8, 6)),
             Actions("p2", Move("p2_shark", 6, 11), Move("p2_sakor", 8, 6))),
            (Actions("p1", Cast("p1_wakz", "arrow", 6, 10)), Actions("p2", Move("p2_shark", 6, 10))),
            (Actions("p1"), Actions("p2", new GameAction { Type = ActionType.Resurrect, PawnId = "p2_king", TargetPawnId = "p2_sakor" })),
            (Actions("p1", Move("p1_narkuss", 8, 9)), Actions("p2")),
            (Actions("p1", Move("p1_narkuss", 7, 11)), Actions("p2")),
            (Actions("p1", Move("p1_narkuss", 7, 13)), Actions("p2")));

    /// <summary>Two turns: Kyria evolves and Shark swaps with Jiraya; Jiraya hooks Sakor next to
    /// Kyria's dog, whose aura kills it.</summary>
    private static (GameState Initial, List<(GameState Pre, TurnResult Result)> Turns) SummonMatch() =>
        Play(Duel(new[] { "kyria", "shark", "jiraya" }, new[] { "sakor", "wakz" }),
            (Actions("p1", Evolve("p1_kyria"), Cast("p1_shark", "swap", 5, 1)), Actions("p2", Move("p2_sakor", 7, 9))),
            (Actions("p1", Cast("p1_jiraya", "hook", 8, 2), Cast("p1_kyria", "kyria_toutou", 7, 3)),
             Actions("p2", Move("p2_sakor", 8, 5))));

    private static (GameState, List<(GameState, TurnResult)>) Play(GameState state, params (PlayerActions, PlayerActions)[] turns)
    {
        var resolver = new TurnResolver();
        var played = new List<(GameState, TurnResult)>();
        var initial = state;
        foreach (var (a, b) in turns)
        {
            var result = resolver.Resolve(state, a, b);
            played.Add((state, result));
            state = result.NewState;
        }
        return (initial, played);
    }

    private static MatchReport Report((GameState Initial, List<(GameState Pre, TurnResult Result)> Turns) match)
    {
        var builder = new MatchReportBuilder();
        builder.Start(match.Initial);
        foreach (var (_, result) in match.Turns) builder.Record(result);
        return builder.Report;
    }

    [Fact]
    public void Report_OfAPlayedMatch_HoldsStatsSnapshotsAndMoments()
    {
        var match = PlayedMatch();
        var report = Report(match);

        Assert.Equal("p1", report.WinnerId);
        Assert.Equal(7, report.TurnCount);
        Assert.Equal(Enumerable.Range(0, 8), report.Snapshots.Select(s => s.Turn));
        Assert.Equal(new[]
        {
            "1 Evolve narkuss> ", "2 Kill narkuss>sakor duel", "4 Kill wakz>shark arrow", "4 Revive king>sakor ", "7 Kill narkuss>king duel",
        }, report.Moments.Select(m => $"{m.Turn} {m.Kind} {m.ActorTemplate}>{m.TargetTemplate} {m.Detail}"));

        var narkuss = report.FindChampion("p1_narkuss")!;
        Assert.Equal((2, 2, 1, 2, true), (narkuss.Kills, narkuss.DuelsWon, narkuss.Evolves, narkuss.Level, narkuss.Alive));
        var sakor = report.FindChampion("p2_sakor")!;
        Assert.Equal((1, 1, 1, true), (sakor.Deaths, sakor.DuelsLost, sakor.Revived, sakor.Alive));
        Assert.Equal(1, report.FindChampion("p1_wakz")!.Spells);
        Assert.False(report.FindChampion("p2_king")!.Alive);
        int tileIncome = match.Turns.SelectMany(t => t.Result.Events).OfType<EnergyIncomeEvent>().Where(e => e.PawnId == "p1_king").Sum(e => e.Amount);
        Assert.True(tileIncome > 0);
        Assert.Equal(tileIncome, report.FindChampion("p1_king")!.Energy);
        Assert.Null(report.FindChampion("p3_king"));
        Assert.Equal("p2", report.OtherPlayer("p1"));
        Assert.Equal("p1", report.OtherPlayer("p2"));
    }

    [Fact]
    public void Report_RecordsSummonSwapHookAndASummonsKill()
    {
        var report = Report(SummonMatch());

        Assert.Equal(new[] { "Evolve kyria", "Swap shark>jiraya", "Summon kyria>kyria_dog", "Hook jiraya>sakor", "Kill kyria_dog>sakor" },
            report.Moments.Select(m => m.Kind + " " + m.ActorTemplate + (m.TargetTemplate == null ? "" : ">" + m.TargetTemplate)));
        Assert.Equal(new Position(8, 2), report.Moments.Single(m => m.Kind == MatchMomentKind.Hook).At);
        Assert.True(report.FindChampion("p1_kyria_dog")!.IsSummon);
        Assert.Equal(1, report.FindChampion("p1_kyria_dog")!.Kills);
    }

    [Fact]
    public void Momentum_OverTheReport_GivesEachTurnsBalance()
    {
        var report = Report(PlayedMatch());
        var turns = MomentumCalculator.Compute(report, "p1", "p2");

        Assert.Equal(report.Snapshots.Select(s => s.Turn), turns.Select(t => t.Turn));
        Assert.All(turns, t => Assert.Equal(Math.Clamp(t.ScoreA - t.ScoreB, -10f, 10f), t.Delta, 4));
        Assert.True(turns[2].Delta > turns[1].Delta);   // Sakor fell in turn 2
        var mirrored = MomentumCalculator.Compute(report, "p2", "p1");
        Assert.Equal(-turns[3].Delta, mirrored[3].Delta, 4);
    }

    [Fact]
    public void Momentum_AfterTheEnemyKingDies_KeepsOnlyMaterialAndEnergy()
    {
        var report = Report(PlayedMatch());
        var w = MomentumWeights.Default;
        var last = MomentumCalculator.Compute(report, "p1", "p2")[^1];

        Assert.All(last.ContributionsA, c => Assert.Equal(-1, c.DistanceToKing));
        Assert.All(last.ContributionsA, c => Assert.Equal(w.Material, c.Value, 4));
        Assert.Equal(2 * w.Material + w.Energy * report.Snapshots[^1].Energy["p1"], last.ScoreA, 4);
    }

    [Fact]
    public void Momentum_Power_CountsUnlockedSpellsAndDuelScore()
    {
        var report = Report(PlayedMatch());
        var w = MomentumWeights.Default;
        var bronze = report.Snapshots[0].Pawns.Single(p => p.Id == "p1_narkuss");
        var silver = report.Snapshots[1].Pawns.Single(p => p.Id == "p1_narkuss");

        // banana: damage 1 + area 0.15*2 + range 0.05*5; duel score 2 -> 0.3
        Assert.Equal(1.85f, MomentumCalculator.Power(bronze, w), 4);
        // jetpack unlocked (a jump: displacement 0.4), duel score 3
        Assert.Equal(1.55f + 0.4f + 0.45f, MomentumCalculator.Power(silver, w), 4);
    }

    [Fact]
    public void Summary_RecordTurn_TalliesKillsLevelsMomentumAndMoments()
    {
        var match = PlayedMatch();
        var tally = new MatchSummaryTally();
        foreach (var (pre, result) in match.Turns) MatchSummaryTally.RecordTurn(tally, pre, result);

        Assert.Equal("p1", tally.PlayerA);
        var momentum = MomentumCalculator.Compute(Report(match), "p1", "p2");
        Assert.Equal(momentum.Select(m => (float)Math.Round(m.Delta, 2)), tally.Momentum);
        Assert.DoesNotContain("p1_king", tally.Pawns.Keys);
        Assert.Equal((2, 0, 1), (tally.Pawns["p1_narkuss"].Kills, tally.Pawns["p1_narkuss"].Deaths, tally.Pawns["p1_narkuss"].Lv2Order));
        Assert.Equal(1, tally.Lv2Count["p1"]);
        Assert.Equal(new[] { "1 Evolve narkuss", "2 Kill narkuss>sakor", "4 Kill wakz>shark", "4 Revive king>sakor", "7 Kill narkuss>king" },
            tally.Moments.Select(m => $"{m.Turn} {m.Kind} {m.Actor}{(m.Target == "" ? "" : ">" + m.Target)}"));
    }

    [Fact]
    public void Summary_CreditsASummonsKillToKyriaAndSkipsSummonMoments()
    {
        var tally = new MatchSummaryTally();
        foreach (var (pre, result) in SummonMatch().Turns) MatchSummaryTally.RecordTurn(tally, pre, result);

        Assert.Equal(1, tally.Pawns["p1_kyria"].Kills);
        Assert.DoesNotContain("p1_kyria_dog", tally.Pawns.Keys);
        Assert.DoesNotContain(tally.Moments, m => m.Kind == "Summon");
    }

    [Fact]
    public void Quests_OfAPlayersTurnsAndMatchEnd_AddUpAndRoundTrip()
    {
        var match = PlayedMatch();
        var total = new QuestTallyTotal();
        foreach (var (_, result) in match.Turns)
        {
            total.Add(QuestTally.TurnDuelsAndEvolutions(result.Events, "p1"));
            total.Add(QuestTally.TurnPawnActions(result.Events, "p1"));
        }
        var final = match.Turns[^1].Result.NewState;
        total.Add(QuestTally.MatchEnd(final, "p1", final.WinnerId == "p1", ranked: false));

        string Op(string type, QuestOpKind kind) => QuestTallyTotal.Encode(total.Ops.Where(o => o.Type == type && o.Kind == kind));
        Assert.Equal("WIN_DUELS|N|2|", Op("WIN_DUELS", QuestOpKind.Single));
        Assert.Equal("EVOLVE_PAWNS|P|0|narkuss=1", Op("EVOLVE_PAWNS", QuestOpKind.PerParam));
        Assert.Equal("SPEND_ENERGY|N|4|", Op("SPEND_ENERGY", QuestOpKind.Single));
        Assert.Equal("KILL_PAWNS|Q|0|narkuss=2,wakz=1", Op("KILL_PAWNS", QuestOpKind.PerParam));
        Assert.Equal("KILL_PAWNS|N|1|", Op("KILL_PAWNS", QuestOpKind.Single));   // Shark stays dead, Sakor came back
        Assert.Equal("KILL_WITH_SPELL|P|0|arrow=1", Op("KILL_WITH_SPELL", QuestOpKind.PerParam));
        Assert.Equal("MOVE_DISTANCE|P|0|king=3,wakz=4,narkuss=13", Op("MOVE_DISTANCE", QuestOpKind.PerParam));
        Assert.Equal("WIN_MATCHES|S|1|wakz,narkuss", Op("WIN_MATCHES", QuestOpKind.ForParams));
        Assert.Equal("USE_PAWN|N|1|wakz;USE_PAWN|N|1|narkuss", Op("USE_PAWN", QuestOpKind.Single));
        Assert.DoesNotContain(total.Ops, o => o.Type == "PLAY_RANKED");

        string encoded = total.Encode();
        Assert.Equal(encoded, QuestTallyTotal.Encode(QuestTallyTotal.Decode(encoded)));
        var twice = new QuestTallyTotal();
        twice.Add(QuestTallyTotal.Decode(encoded));
        twice.Add(QuestTallyTotal.Decode(encoded));
        Assert.Equal(total.Ops.Count, twice.Ops.Count);
        Assert.Contains("WIN_DUELS|N|4|", twice.Encode());
        Assert.Contains("KILL_PAWNS|Q|0|narkuss=4,wakz=2", twice.Encode());
    }

    [Fact]
    public void Quests_TheRevivingPlayerSpendsItsCost()
    {
        var match = PlayedMatch();
        var revive = match.Turns[3].Result.Events.OfType<ResurrectEvent>().Single();
        var ops = QuestTally.TurnDuelsAndEvolutions(match.Turns[3].Result.Events, "p2");
        Assert.Equal(revive.EnergyCost, ops.Single(o => o.Type == "SPEND_ENERGY").Amount);
        Assert.DoesNotContain(QuestTally.TurnDuelsAndEvolutions(match.Turns[3].Result.Events, "p1"), o => o.Type == "SPEND_ENERGY");
    }

    [Fact]
    public void Quests_AKillOfThePlayersOwnPawnIsNoKill()
    {
        var events = new List<TurnEvent> { new DamageEvent { SourcePawnId = "p1_gobgg", SourceSpellId = "boom", TargetPawnId = "p1_wakz", Killed = true } };
        Assert.DoesNotContain(QuestTally.TurnPawnActions(events, "p1"), o => o.Type == "KILL_PAWNS");
    }

    [Theory]
    [InlineData("p1_kyria_dog", "kyria_dog", "p1")]
    [InlineData("king", "king", "king")]
    [InlineData("", "", "")]
    public void Quests_TemplateAndOwnerOfAPawnId(string pawnId, string template, string owner)
    {
        Assert.Equal(template, QuestTally.TemplateOf(pawnId));
        Assert.Equal(owner, QuestTally.OwnerOf(pawnId));
    }

    [Theory]
    [InlineData("WIN_DUELS|N|-1|")]      // negative amount
    [InlineData("WIN_DUELS|X|1|")]       // unknown kind
    [InlineData("WIN_DUELS|N|1")]        // missing field
    [InlineData("CAST_SPELL|P|0|arrow=0,=2")] // no positive entry
    [InlineData("|N|1|")]
    public void Quests_DecodeDropsMalformedOps(string text) => Assert.Empty(QuestTallyTotal.Decode(text));

    private static Dictionary<string, AchievementTally> Achievements((GameState Initial, List<(GameState Pre, TurnResult Result)> Turns) match)
    {
        var tallies = new Dictionary<string, AchievementTally>();
        foreach (var (pre, result) in match.Turns) AchievementTurnAnalyzer.RecordTurn(pre, result, tallies);
        AchievementTurnAnalyzer.RecordGameEnd(match.Turns[^1].Result.NewState, tallies);
        return tallies;
    }

    [Fact]
    public void Achievements_OfAPlayedMatch_FillEachPlayersTally()
    {
        var tallies = Achievements(PlayedMatch());
        var p1 = tallies["p1"];
        var p2 = tallies["p2"];

        Assert.Equal((2L, 1L, 2L, 1L), (p1.Get("kills.narkuss"), p1.Get("kills.wakz"), p1.Get("duels_won"), p1.Get("evolves")));
        Assert.Equal(1, p1.Get(ChampionChallenges.Key("wakz", "arrow_kills")));
        Assert.Equal(1, p1.Max["ev.SECRET_FLAWLESS"]);   // p1 lost no one and won
        Assert.False(p1.Max.ContainsKey("ev.SECRET_LAST_KING"));
        Assert.Equal((1L, 3L), (p2.Get("revives"), p2.Get("g.allied_deaths")));
        Assert.Empty(p2.Max);

        var flawless = AchievementCatalog.Game.All.Single(d => d.Stat == "ev.SECRET_FLAWLESS");
        Assert.Equal(1, flawless.LevelFor(p1.Max["ev.SECRET_FLAWLESS"]));
        Assert.True(flawless.Hidden);
    }

    [Fact]
    public void Achievements_EveryStatTheAnalyzerWritesIsInTheCatalogs()
    {
        var stats = AchievementCatalog.Game.All.Select(d => d.Stat).ToHashSet();
        var cells = ChampionChallenges.All.Select(d => d.Key).ToHashSet();
        var generic = new[] { ChampionChallenges.Casts, ChampionChallenges.Evolves, ChampionChallenges.Energy, ChampionChallenges.Duels };
        foreach (var match in new[] { PlayedMatch(), SummonMatch() })
            foreach (var tally in Achievements(match).Values)
                foreach (var stat in tally.Add.Keys.Concat(tally.Max.Keys).Where(s => !s.StartsWith(AchievementTally.GamePrefix)))
                    Assert.True(stats.Contains(stat) || cells.Contains(stat) || generic.Any(g => stat.StartsWith(ChampionChallenges.Prefix) && stat.EndsWith("." + g)), stat);
        Assert.Equal(1, Achievements(SummonMatch())["p1"].Get("kills.kyria"));   // the dog's kill counts for Kyria
    }

    [Fact]
    public void Achievements_GameEnd_LastKingStandingAndOwnBoomDraw()
    {
        var final = PlayedMatch().Turns[^1].Result.NewState;
        foreach (var p in final.Pawns.Where(p => p.PlayerId == "p1" && !p.IsKing)) p.IsAlive = false;
        var tallies = new Dictionary<string, AchievementTally>();
        AchievementTurnAnalyzer.RecordGameEnd(final, tallies);
        Assert.True(tallies["p1"].Max.ContainsKey("ev.SECRET_LAST_KING"));

        final.WinnerId = null;
        final.IsDraw = true;
        tallies = new Dictionary<string, AchievementTally> { ["p2"] = new() };
        tallies["p2"].Inc("g.own_king_by_own_boom");
        AchievementTurnAnalyzer.RecordGameEnd(final, tallies);
        Assert.Equal(new[] { "ev.SECRET_GOB_DRAW" }, tallies["p2"].Max.Keys);
        Assert.True(tallies["p1"].IsEmpty);   // a draw has no winner
    }

    /// <summary>A turn of a three-player game in which p1's Wakz kills <paramref name="victimId"/> with its arrow.</summary>
    private static Dictionary<string, AchievementTally> ArrowKillAmongThree(string victimId, params StatusEffectType[] victimEffects)
    {
        var pre = Create(GameMode.FFA3, "default_4p", 10, ["wakz"], ["narkuss"], ["joel"]);
        foreach (var effect in victimEffects) pre.Pawn(victimId).StatusEffects.Add(new StatusEffect { Type = effect, RemainingTurns = 1 });
        var post = pre.Clone();
        post.Pawn(victimId).IsAlive = false;
        var kill = new DamageEvent { SourcePawnId = "p1_wakz", SourceSpellId = "arrow", TargetPawnId = victimId, Killed = true };
        var tallies = new Dictionary<string, AchievementTally>();
        AchievementTurnAnalyzer.RecordTurn(pre, new TurnResult { NewState = post, Events = { kill } }, tallies);
        return tallies;
    }

    [Fact]
    public void Achievements_OfThreePlayers_OnlyTheArrowsOwnerGetsTheKingKill()
    {
        var tallies = ArrowKillAmongThree("p2_king");
        Assert.True(tallies["p1"].Max.ContainsKey("ev.WAKZ_ARROW_KING"));
        Assert.False(AchievementTurnAnalyzer.TallyFor(tallies, "p3").Max.ContainsKey("ev.WAKZ_ARROW_KING"));
    }

    [Fact]
    public void Achievements_OfThreePlayers_OnlyTheKillerOfAnInvincibleNarkussIsAGodslayer()
    {
        var tallies = ArrowKillAmongThree("p2_narkuss", StatusEffectType.WinAllDuels);
        Assert.True(tallies["p1"].Max.ContainsKey("ev.NARKUSS_GODSLAYER"));
        Assert.False(AchievementTurnAnalyzer.TallyFor(tallies, "p3").Max.ContainsKey("ev.NARKUSS_GODSLAYER"));
    }

    [Theory]
    [InlineData(9, 0)]
    [InlineData(10, 1)]
    [InlineData(199, 2)]
    [InlineData(200, 3)]
    public void Achievements_LevelForCountsTheThresholdsReached(long value, int level) =>
        Assert.Equal(level, AchievementCatalog.Game.All.Single(d => d.Id == "KILLS_NARKUSS").LevelFor(value));

    [Theory]
    [InlineData(0, 3, 0, 3, 0)]
    [InlineData(3, 3, 1, 9, 3)]
    [InlineData(17, 3, 2, 18, 9)]
    [InlineData(449, 3, 9, 450, 300)]
    [InlineData(450, 3, 10, -1, 450)]
    public void ChampionChallenges_TiersAndThresholds(long value, long baseValue, int tier, long next, long current)
    {
        Assert.Equal(tier, ChampionChallenges.TierOf(value, baseValue));
        Assert.Equal(next, ChampionChallenges.NextThreshold(value, baseValue));
        Assert.Equal(current, ChampionChallenges.CurrentThreshold(value, baseValue));
    }

    [Fact]
    public void ChampionChallenges_ForAChampion()
    {
        Assert.Equal(new[] { "banana_kills", "jetpack_multi", "god_duels" }, ChampionChallenges.For("narkuss").Select(d => d.Stat));
        Assert.Empty(ChampionChallenges.For("king"));
    }
}
