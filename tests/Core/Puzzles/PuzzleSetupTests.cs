using Jaldeno.Core.Data;
using Jaldeno.Core.Logic;
using Jaldeno.Core.Models;
using Xunit;
using static Jaldeno.Tests.Core.PuzzleBoards;

namespace Jaldeno.Tests.Core;

public class PuzzleSetupTests
{
    private static PuzzleBombMarkData Mark(string owner, int x, int y, string team = PuzzleBombMarkData.TeamPlayer) =>
        new() { OwnerPawnId = owner, Position = new Position(x, y), Team = team };

    private static Dictionary<string, Pawn> Roster() =>
        PawnDataLoader.GetAllTemplates(PawnDataLoader.Load()).ToDictionary(t => t.Id, t => t.CreatePawn("player1", new Position(0, 0)));

    [Fact]
    public void CheckSetup_reports_each_authoring_problem()
    {
        var p = Board(5, 5, (2, 2, TileType.Pillar));
        p.PlayerPawns.AddRange(new[] { At("king", 0, 0), At("narkuss", 1, 0), At("narkuss", 2, 0), At("kyria_cat", 3, 0) });
        p.EnemyPawns.AddRange(new[] { At("king", 4, 4), At("kyria", 3, 4), At("kyria_cat", 2, 4), At("kyria_cat", 1, 4), At("huz", 0, 4) });
        p.BombMarks.Add(Mark("huz", 2, 2, PuzzleBombMarkData.TeamEnemy));
        p.BombMarks.Add(Mark("huz", 2, 2, PuzzleBombMarkData.TeamEnemy));
        p.BombMarks.Add(Mark("huz", 4, 0));

        var issues = PuzzleSimulator.CheckSetup(p).Select(i => (i.Code, i.PlayerTeam, i.PawnId)).ToList();

        Assert.Equal(new[]
        {
            (PuzzleSetupIssueCode.DuplicateChampion, true, "narkuss"),
            (PuzzleSetupIssueCode.SummonWithoutOwner, true, "kyria_cat"),
            (PuzzleSetupIssueCode.TooManySummons, false, "kyria_cat"),
            (PuzzleSetupIssueCode.BombMarkOffBoard, false, "huz"),
            (PuzzleSetupIssueCode.BombMarkOffBoard, false, "huz"),
            (PuzzleSetupIssueCode.BombMarkDuplicate, false, "huz"),
            (PuzzleSetupIssueCode.BombMarkWithoutOwner, true, "huz"),
        }, issues);
    }

    [Theory]
    // The dog opens at Silver, so a Bronze kyria cannot own it.
    [InlineData("kyria_dog", EvolutionLevel.Bronze, 1, false, PuzzleSetupIssueCode.SummonWithoutOwner)]
    [InlineData("kyria_dog", EvolutionLevel.Silver, 1, false, null)]
    // A dead owner owns nothing.
    [InlineData("kyria_cat", EvolutionLevel.Gold, 1, true, PuzzleSetupIssueCode.SummonWithoutOwner)]
    // Gold kyria (kyria_attaque) may hold two of each summon, never three.
    [InlineData("kyria_cat", EvolutionLevel.Gold, 2, false, null)]
    [InlineData("kyria_cat", EvolutionLevel.Gold, 3, false, PuzzleSetupIssueCode.TooManySummons)]
    [InlineData("kyria_cat", EvolutionLevel.Silver, 2, false, PuzzleSetupIssueCode.TooManySummons)]
    public void Summons_need_a_living_owner_of_the_level_that_grants_them(string summon, EvolutionLevel ownerLevel, int count, bool ownerDead, PuzzleSetupIssueCode? expected)
    {
        var p = Board(5, 5);
        var owner = At("kyria", 0, 0, ownerLevel);
        owner.StartsDead = ownerDead;
        p.PlayerPawns.Add(owner);
        for (int i = 0; i < count; i++) p.PlayerPawns.Add(At(summon, i + 1, 1));

        var issues = PuzzleSetupRules.Check(p, Roster());

        Assert.Equal(expected, issues.Select(i => (PuzzleSetupIssueCode?)i.Code).SingleOrDefault());
    }

    [Theory]
    // huz_bomb leaves marks from Bronze; narkuss has no such spell.
    [InlineData("huz", EvolutionLevel.Bronze, false, "huz", false)]
    [InlineData("narkuss", EvolutionLevel.Gold, false, "narkuss", true)]
    [InlineData("huz", EvolutionLevel.Gold, true, "huz", true)]
    // The mark names another pawn than the team's bomber.
    [InlineData("huz", EvolutionLevel.Bronze, false, "jeel", true)]
    public void A_bomb_mark_needs_a_living_bomber_of_its_team(string pawn, EvolutionLevel level, bool dead, string markOwner, bool flagged)
    {
        var p = Board(5, 5);
        var bomber = At(pawn, 0, 0, level);
        bomber.StartsDead = dead;
        p.PlayerPawns.AddRange(new[] { bomber, At("jeel", 1, 0) });
        p.BombMarks.Add(Mark(markOwner, 3, 3));

        var issues = PuzzleSetupRules.Check(p, Roster());

        Assert.Equal(flagged, issues.Any(i => i.Code == PuzzleSetupIssueCode.BombMarkWithoutOwner));
    }

    [Theory]
    [InlineData(-1, 0)]
    [InlineData(5, 2)]
    [InlineData(2, 5)]
    public void A_bomb_mark_outside_the_grid_is_off_the_board(int x, int y)
    {
        var p = Board(5, 5);
        p.PlayerPawns.Add(At("huz", 0, 0));
        p.BombMarks.Add(Mark("huz", x, y));

        Assert.Equal(PuzzleSetupIssueCode.BombMarkOffBoard, Assert.Single(PuzzleSetupRules.Check(p, Roster())).Code);
    }

    [Fact]
    public void Bomb_marks_are_built_per_owner_slot_and_team()
    {
        var marks = new List<PuzzleBombMarkData>
        {
            Mark("huz", 1, 1), Mark("huz", 1, 1), Mark("huz", 2, 2, PuzzleBombMarkData.TeamEnemy), Mark("ghost", 3, 3), Mark("", 4, 4),
        };

        var built = PuzzleSetupRules.BuildBombMarks(marks, new[] { "king", "huz" }, new[] { "king", "jeel", "huz" });

        Assert.Equal(new[] { ("player1_huz_1", new Position(1, 1)), ("player2_huz_2", new Position(2, 2)) },
            built.Select(b => (b.OwnerPawnId, b.Position)));
    }
}
