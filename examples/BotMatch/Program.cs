using Jaldeno.Core.Bots;
using Jaldeno.Core.Data;
using Jaldeno.Core.Logic;
using Jaldeno.Core.Models;

// Two roster bots draft a team each, then play a 1v1 on the default map until a king falls
// or the match limits end it (a draw then goes to the tiebreak).

// The loaders read Shared/Data/*.json from the working directory; the build copies them beside the program.
Directory.SetCurrentDirectory(AppContext.BaseDirectory);
var templates = PawnDataLoader.GetAllTemplates(PawnDataLoader.Load());
var map = MapDataLoader.GetMap("default")!.Clone();
BotDraftBrain.DuelMapProvider = () => map;

var rng = new Random(2024);
var first = BotRoster.PickOpponent(1000, rng);
var second = BotRoster.PickOpponent(1000, rng, new[] { first.UserId });
var bots = new[] { first, second };
string Name(string playerId) => bots.First(b => b.UserId == playerId).Username;
string Champion(string pawnId) => pawnId[(pawnId.IndexOf('_') + 1)..];

// Draft: one ban each, then five picks; each phase locks both selections as the draft server does.
var draft = new DraftState
{
    AvailablePawns = { "wakz", "narkuss", "sakor", "joel", "lyegaia", "jeel", "huz", "jiraya", "shark", "gobgg", "tioo", "kyria" },
    PlayerStates = bots.Select(b => new PlayerDraftState { PlayerId = b.UserId }).ToList(),
};
for (; draft.IsBanPhase || draft.IsPickPhase; draft.CurrentPhase++)
{
    foreach (var ps in draft.PlayerStates)
        BotGameDriver.FillDraftSelection("example", draft, ps, draft.AvailablePawns);
    foreach (var ps in draft.PlayerStates)
    {
        if (draft.IsBanPhase) draft.BannedPawns.Add(ps.Selection!);
        else { ps.Picks.Add(ps.Selection!); ps.AssignSlot(ps.Picks.Count - 1, ps.SelectionSlot, draft.TotalPickPhases); }
        ps.Selection = null;
    }
}
draft.IsComplete = true;
Console.WriteLine($"Bans: {string.Join(", ", draft.BannedPawns)}");

// The game: kings on their spawns, picks on the spawn of their board slot.
var state = new GameState
{
    GameId = "example", Mode = GameMode.Versus, Map = map, MapId = map.MapId,
    BoardWidth = map.Width, BoardHeight = map.Height, Phase = GamePhase.Preparation, Draft = draft,
};
for (int team = 0; team < 2; team++)
{
    var ps = draft.PlayerStates[team];
    state.Players.Add(new Player { Id = ps.PlayerId, Name = bots[team].Username, Energy = 10, TeamId = team, SlotIndex = team });
    state.Pawns.Add(templates.Single(t => t.IsKing).CreatePawn(ps.PlayerId, map.GetKingSpawn(team)!.Value.Position));
    var spawns = map.GetPawnSpawns(team);
    for (int i = 0; i < ps.Picks.Count; i++)
        state.Pawns.Add(templates.Single(t => t.Id == ps.Picks[i]).CreatePawn(ps.PlayerId, spawns[ps.SlotOfPick(i)].Position));
    foreach (var pawn in state.Pawns.Where(p => p.PlayerId == ps.PlayerId)) pawn.TeamId = team;
    Console.WriteLine($"{bots[team].Username} ({bots[team].Archetype}, {bots[team].SeedElo}): {string.Join(", ", ps.BoardOrderedPicks())}");
}

var resolver = new TurnResolver();
TurnResult result;
do
{
    var turn = bots.Select((b, i) => BotGameDriver.GenerateTurnActions(
        state, b.UserId, bots[1 - i].UserId, timeBudgetMs: 2000, maxEvaluations: 300).Actions).ToList();
    result = resolver.Resolve(state, turn);
    MatchLimits.Apply(result, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    DrawTiebreak.Apply(result, first.UserId);

    Console.WriteLine($"--- Turn {result.NewState.TurnNumber}");
    foreach (var actions in turn)
        foreach (var a in actions.Actions)
            Console.WriteLine($"  {Name(actions.PlayerId)}: {a.Type} {Champion(a.PawnId)} {a.SpellId} {(a.HasTargetPosition ? a.TargetPosition.ToString() : "")}");
    Console.WriteLine($"  events: {string.Join(", ", result.Events.Select(e => e.GetType().Name.Replace("Event", "")))}");
    foreach (var fallen in state.Pawns.Where(p => p.IsAlive && result.NewState.Pawns.Any(n => n.Id == p.Id && !n.IsAlive)))
        Console.WriteLine($"  {Name(fallen.PlayerId)}'s {Champion(fallen.Id)} falls");
    state = result.NewState;
}
while (state.Phase != GamePhase.Finished);

var how = result.Tiebreak != null ? $"draw decided by {result.Tiebreak.Rule}" : result.EndReason ?? "king fallen";
Console.WriteLine($"Winner: {Name(state.WinnerId!)} ({how})");
