using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Linq;

namespace Jaldeno.Core.Models;

/// <summary>
/// Draft (pawn selection) state per player
/// </summary>
public class PlayerDraftState
{
    public string PlayerId { get; set; } = string.Empty;
    public List<string> Picks { get; set; } = new();
    // Parallèle à Picks : skin choisie pour chaque pawn pické.
    // Vide pour les joueurs ne supportant pas le champ (ancien client).
    public List<string> PickSkins { get; set; } = new();
    // Slot du plateau (index de grille) de chaque pawn pické — indépendant de
    // l'ordre de pick. Vide pour les joueurs ne supportant pas le champ
    // (ancien client) : on retombe sur l'index.
    public List<int> PickSlots { get; set; } = new();
    public List<string> Bans { get; set; } = new();
    public bool Locked { get; set; }
    
    // Current selection during the turn (not yet locked)
    public string? Selection { get; set; }
    // Soft selection = what the player intends in a team draft, visible to
    // their teammate.
    public string? SoftSelection { get; set; }
    public bool ForfeitOnTimeout { get; set; } = false;
    
    // Team 2v2: this player confirmed the team-ban step (Ready), if any.
    public bool Ready { get; set; }

    // Slot du plateau de la sélection courante (-1 si aucune / non supporté).
    public int SelectionSlot { get; set; } = -1;
    public int SoftSelectionSlot { get; set; } = -1;

    /// <summary>
    /// The lists are copied, so edits to the clone never reach the original. Null PickSkins or
    /// PickSlots become empty lists.
    /// </summary>
    public PlayerDraftState Clone()
    {
        return new PlayerDraftState
        {
            PlayerId = this.PlayerId,
            Picks = new List<string>(this.Picks),
            PickSkins = new List<string>(this.PickSkins ?? new()),
            PickSlots = new List<int>(this.PickSlots ?? new()),
            Bans = new List<string>(this.Bans),
            Locked = this.Locked,
            Selection = this.Selection,
            SoftSelection = this.SoftSelection,
            SelectionSlot = this.SelectionSlot,
            SoftSelectionSlot = this.SoftSelectionSlot,
            ForfeitOnTimeout = this.ForfeitOnTimeout,
            Ready = this.Ready
        };
    }

    /// <summary>
    /// Slot du pick numéro <paramref name="pickIndex"/> (0-based). Sans slots
    /// valides, le slot est l'index du pick.
    /// </summary>
    public int SlotOfPick(int pickIndex)
    {
        // Expects pickIndex inside Picks. With slots [2, 0], pick 1 gets slot 0. Without valid
        // slots, pick 1 gets slot 1.
        if (!HasValidSlots()) return pickIndex;
        return PickSlots[pickIndex];
    }

    /// <summary>
    /// Slots explicites valides : PickSlots couvre tous les picks, sans slot
    /// négatif ni doublon. Sinon on retombe sur l'index par pick.
    /// </summary>
    public bool HasValidSlots()
    {
        // Only the first Picks.Count entries are checked, and extra ones are ignored. Nothing here
        // checks slots against the grid size.
        if (PickSlots == null || Picks == null || PickSlots.Count < Picks.Count) return false;
        var seen = new HashSet<int>();
        for (int i = 0; i < Picks.Count; i++)
        {
            int s = PickSlots[i];
            if (s < 0 || !seen.Add(s)) return false;
        }
        return true;
    }

    /// <summary>
    /// Pick ayant le slot donné (null si libre).
    /// </summary>
    public string? PickAtSlot(int slot)
    {
        if (Picks == null) return null;
        for (int i = 0; i < Picks.Count; i++)
        {
            // Empty pick ids are skipped, so a slot held by an empty entry counts as free.
            if (!string.IsNullOrEmpty(Picks[i]) && SlotOfPick(i) == slot) return Picks[i];
        }
        return null;
    }

    public bool IsSlotFree(int slot) => PickAtSlot(slot) == null;

    /// <summary>
    /// Premier slot libre de la grille (0..slotCount-1), -1 si plein.
    /// </summary>
    public int FirstFreeSlot(int slotCount)
    {
        // Returns -1 at once when slotCount is 0 or less.
        for (int i = 0; i < slotCount; i++)
            if (IsSlotFree(i)) return i;
        return -1;
    }

    /// <summary>
    /// Picks placés (non vides) dans l'ordre du plateau (slot croissant).
    /// </summary>
    public List<string> BoardOrderedPicks()
    {
        var result = new List<string>();
        if (Picks == null) return result;
        var order = new List<int>();
        for (int i = 0; i < Picks.Count; i++)
            if (!string.IsNullOrEmpty(Picks[i])) order.Add(i);
        // List.Sort is not stable. Keys never tie, though: valid slots have no duplicates, and
        // without them the key is the index.
        order.Sort((a, b) => SlotOfPick(a).CompareTo(SlotOfPick(b)));
        foreach (var i in order) result.Add(Picks[i]);
        return result;
    }

    /// <summary>
    /// Skin du pick <paramref name="pawnId"/> ("" si inconnue / non supportée).
    /// </summary>
    public string SkinOfPick(string pawnId)
    {
        // IndexOf takes the first match, so a duplicated pawn id gets the first pick's skin.
        int idx = Picks != null ? Picks.IndexOf(pawnId) : -1;
        if (idx < 0 || PickSkins == null || idx >= PickSkins.Count) return "";
        return PickSkins[idx] ?? "";
    }

    /// <summary>
    /// Assigne un slot au prochain pick. Les slots existants ne sont repris
    /// que s'ils couvrent les picks précédents sans doublon ni hors-grille —
    /// sinon on retombe sur l'index. Le wanted est honoré s'il est libre,
    /// sinon premier libre. Renvoie le slot effectivement attribué.
    /// </summary>
    public int AssignSlot(int pickIndex, int wantedSlot, int slotCount)
    {
        var occupied = new List<int>();
        // Earlier slots are reused only if PickSlots holds at least pickIndex entries. One
        // negative, out-of-grid or duplicate slot discards them all.
        bool existingValid = PickSlots != null && PickSlots.Count >= pickIndex;
        if (existingValid)
        {
            var seen = new HashSet<int>();
            for (int i = 0; i < pickIndex; i++)
            {
                if (PickSlots[i] < 0 || PickSlots[i] >= slotCount || !seen.Add(PickSlots[i]))
                {
                    existingValid = false;
                    break;
                }
            }
        }
        // Fallback layout: pick i occupies slot i.
        for (int i = 0; i < pickIndex; i++)
            occupied.Add(existingValid ? PickSlots[i] : i);
        int assigned = (wantedSlot >= 0 && wantedSlot < slotCount && !occupied.Contains(wantedSlot))
            ? wantedSlot : -1;
        // Takes the lowest free slot instead. The value stays -1 when the grid is full or
        // slotCount is 0 or less.
        if (assigned < 0)
            for (int s = 0; s < slotCount; s++)
                if (!occupied.Contains(s)) { assigned = s; break; }
        // Replaces PickSlots and drops entries from pickIndex on. For example, [3,1,4] with
        // pickIndex 2 becomes [3,1,assigned]. A stored -1 makes HasValidSlots false, so every pick
        // then falls back to its index.
        PickSlots = occupied;
        PickSlots.Add(assigned);
        return assigned;
    }
}

/// <summary>
/// Complete state of the draft, synchronized by the server
/// </summary>
public class DraftState
{
    /// <summary>
    /// With the defaults, phase 0 is the ban, phases 1 to 5 are picks, and phase 6 and later are
    /// neither.
    /// </summary>
    public int CurrentPhase { get; set; } // 0 = first ban, then 5 picks, etc.
    // Échéance de phase partagée (epoch ms).
    public long PhaseDeadlineUtc { get; set; }
    public int TotalBanPhases { get; set; } = 1;
    public int TotalPickPhases { get; set; } = 5;
    public int PhaseDurationSeconds { get; set; } = 20;

    // Per player
    public List<PlayerDraftState> PlayerStates { get; set; } = new();

    // Pools
    public List<string> AvailablePawns { get; set; } = new(); // PawnDefinition IDs
    public List<string> BannedPawns { get; set; } = new();

    // State
    public bool IsComplete { get; set; }

    // Convenience: panels of both players.
    public List<string> Player1Picks { get => PlayerStates.Count > 0 ? PlayerStates[0].Picks : new(); set { EnsurePlayerState(0); PlayerStates[0].Picks = value; } }
    /// <summary>
    /// If the player state is missing, these getters return a new empty list, so adding to it
    /// changes nothing. The setters create missing states first.
    /// </summary>
    public List<string> Player2Picks { get => PlayerStates.Count > 1 ? PlayerStates[1].Picks : new(); set { EnsurePlayerState(1); PlayerStates[1].Picks = value; } }
    public bool Player1Locked { get => PlayerStates.Count > 0 && PlayerStates[0].Locked; set { EnsurePlayerState(0); PlayerStates[0].Locked = value; } }
    public bool Player2Locked { get => PlayerStates.Count > 1 && PlayerStates[1].Locked; set { EnsurePlayerState(1); PlayerStates[1].Locked = value; } }
    [JsonIgnore] public string? Player1Selection { get => PlayerStates.Count > 0 ? PlayerStates[0].Selection : null; set { EnsurePlayerState(0); PlayerStates[0].Selection = value; } }
    [JsonIgnore] public string? Player2Selection { get => PlayerStates.Count > 1 ? PlayerStates[1].Selection : null; set { EnsurePlayerState(1); PlayerStates[1].Selection = value; } }

    /// <summary>
    /// Pads the list with blank states that have an empty PlayerId. Setting Player2Locked on an
    /// empty list adds two states.
    /// </summary>
    private void EnsurePlayerState(int index)
    {
        while (PlayerStates.Count <= index) PlayerStates.Add(new PlayerDraftState());
    }

    // Computed helpers
    [JsonIgnore] public bool IsBanPhase => CurrentPhase < TotalBanPhases;
    [JsonIgnore] public bool IsPickPhase => !IsBanPhase && CurrentPhase < TotalBanPhases + TotalPickPhases;
    /// <summary>
    /// Meaningful only while IsPickPhase holds. With one ban phase, CurrentPhase 1 gives pick 1 and
    /// CurrentPhase 5 gives pick 5.
    /// </summary>
    [JsonIgnore] public int PickPhaseNumber => CurrentPhase - TotalBanPhases + 1; // 1 to TotalPickPhases

    // Numéro de ban affiché (1-based).
    [JsonIgnore] public int BanPhaseNumber => CurrentPhase + 1;
    /// <summary>
    /// False when there are no players, so an empty draft never counts as all locked.
    /// </summary>
    [JsonIgnore] public bool AllLocked => PlayerStates.Count > 0 && PlayerStates.All(ps => ps.Locked);

    /// <summary>
    /// Returns the first match, or null for an unknown player.
    /// </summary>
    public PlayerDraftState? GetPlayerState(string playerId) => PlayerStates.FirstOrDefault(ps => ps.PlayerId == playerId);

    public DraftState Clone()
    {
        return new DraftState
        {
            CurrentPhase = this.CurrentPhase,
            TotalBanPhases = this.TotalBanPhases,
            TotalPickPhases = this.TotalPickPhases,
            PhaseDurationSeconds = this.PhaseDurationSeconds,
            PhaseDeadlineUtc = this.PhaseDeadlineUtc,
            AvailablePawns = new List<string>(this.AvailablePawns),
            BannedPawns = new List<string>(this.BannedPawns),
            PlayerStates = this.PlayerStates.Select(ps => ps.Clone()).ToList(),
            IsComplete = this.IsComplete
        };
    }

    /// <summary>
    /// Clone pour diffusion : masque les sélections (courantes et soft) de
    /// TOUS les joueurs.
    /// </summary>
    public DraftState CloneForBroadcast()
    {
        // Works on a clone so the live state keeps every selection. Picks, Bans and Locked stay
        // visible.
        var s = Clone();
        foreach (var ps in s.PlayerStates)
        {
            ps.Selection = null;
            ps.SoftSelection = null;
            ps.SelectionSlot = -1;
            ps.SoftSelectionSlot = -1;
        }
        return s;
    }
}
