using System.Collections.Generic;

namespace Jaldeno.Core.Models
{
    /// <summary>
    /// Cast d'un sort (peut déclencher d'autres événements)
    /// </summary>
    public class SpellCastEvent : TurnEvent
    {
        /// <summary>
        /// AffectedTiles starts as an empty list, so it is never null unless a caller assigns null.
        /// The nullable fields below stay null unless set.
        /// </summary>
        public string CasterId { get; set; } = string.Empty;
        public string SpellId { get; set; } = string.Empty;
        public Position TargetPosition { get; set; }
        public Position CasterPosition { get; set; }
        public List<Position> AffectedTiles { get; set; } = new();
        public bool IsDelayed { get; set; }
        public bool IsTargetHidden { get; set; }
        public Position? DashFromPosition { get; set; }
        public int SpellAreaHeight { get; set; }
        public string? SimultaneousGroupId { get; set; }
        public bool IsSimultaneousMovementPhase { get; set; }
    }

    /// <summary>
    /// Impact d'un sort sur le terrain (boucle, brûlé, etc.)
    /// </summary>
    public class SpellImpactEvent : TurnEvent
    {
        /// <summary>
        /// This repeats the caster, spell, position and area-height fields of SpellCastEvent.
        /// AffectedTiles also defaults to an empty list here.
        /// </summary>
        public string CasterId { get; set; } = string.Empty;
        public string SpellId { get; set; } = string.Empty;
        public Position TargetPosition { get; set; }
        public Position CasterPosition { get; set; }
        public int SpellAreaHeight { get; set; }
        public List<Position> AffectedTiles { get; set; } = new();
    }

    /// <summary>
    /// Dégâts infligés à un pion
    /// </summary>
    public class DamageEvent : TurnEvent
    {
        /// <summary>
        /// ShieldAbsorbed and Killed are independent flags. This event carries no damage amount.
        /// </summary>
        public string TargetPawnId { get; set; } = string.Empty;
        public string SourceSpellId { get; set; } = string.Empty;
        public string SourcePawnId { get; set; } = string.Empty;
        public bool ShieldAbsorbed { get; set; }
        public bool Killed { get; set; }
    }

    /// <summary>
    /// Soin appliqué à un pion
    /// </summary>
    public class HealEvent : TurnEvent
    {
        public string TargetPawnId { get; set; } = string.Empty;
        public int Amount { get; set; }
    }

    /// <summary>
    /// Énergie collectée par un joueur (recourbes, etc.)
    /// </summary>
    public class EnergyCollectedEvent : TurnEvent
    {
        public string PlayerId { get; set; } = string.Empty;
        public string PawnId { get; set; } = string.Empty;
        public Position Position { get; set; }
        public int Amount { get; set; }
        public bool IsFromDeath { get; set; }
    }

    /// <summary>
    /// Résurrection d'une pièce royale (Marc)
    /// </summary>
    public class ResurrectEvent : TurnEvent
    {
        public string KingId { get; set; } = string.Empty;
        public string RevivedPawnId { get; set; } = string.Empty;
        public Position SpawnPosition { get; set; }
        public int EnergyCost { get; set; }
    }

    /// <summary>
    /// Évolution d'un pion (Albert)
    /// </summary>
    public class EvolveEvent : TurnEvent
    {
        public string PawnId { get; set; } = string.Empty;
        public EvolutionLevel NewLevel { get; set; }
        public int EnergyCost { get; set; }
        /// <summary>
        /// This list is nullable, so treat null and empty alike as no new passives.
        /// </summary>
        public List<StatusEffectType>? GainedPassiveEffects { get; set; }
    }

    /// <summary>
    /// Effet de contrôle appliqué à un pion
    /// </summary>
    public class ControlEffectEvent : TurnEvent
    {
        public string TargetPawnId { get; set; } = string.Empty;
        public string EffectName { get; set; } = string.Empty;
        public int Duration { get; set; }
    }

    /// <summary>
    /// Revenu d'énergie
    /// </summary>
    public class EnergyIncomeEvent : TurnEvent
    {
        public string PlayerId { get; set; } = string.Empty;
        public string PawnId { get; set; } = string.Empty; // Pion qui génère le revenu
        public int Amount { get; set; }
        public string Source { get; set; } = string.Empty; // "Roi", "Albert (Maître)", etc.
    }

    /// <summary>
    /// Mort d'un pion (hors combat)
    /// </summary>
    public class DeathEvent : TurnEvent
    {
        public string PawnId { get; set; } = string.Empty;
        public Position DeathPosition { get; set; }
        public int EnergyDropAmount { get; set; }
        public bool IsPredatorMarkKill { get; set; }
        /// <summary>
        /// This id is nullable and stays null unless set, unlike the empty-string ids above.
        /// </summary>
        public string? EndOfTurnSpellId { get; set; }
    }

    /// <summary>
    /// Evenement de mort prevenue par un Marqueur de Predateur.
    /// </summary>
    public class PredatorMarkBlockedEvent : TurnEvent
    {
        public string PawnId { get; set; } = string.Empty;
        public Position Position { get; set; }
        public EvolutionLevel Level { get; set; }
    }

    /// <summary>
    /// Déplacement forcé (tirette Charlie)
    /// </summary>
    public class DisplacementEvent : TurnEvent
    {
        public string CasterId { get; set; } = string.Empty;
        public string TargetPawnId { get; set; } = string.Empty;
        public string SpellId { get; set; } = string.Empty;
        public Position From { get; set; }
        public Position To { get; set; }
    }

    /// <summary>
    /// Deux marqueurs de Harpon (hook) ou de Depart (dash) en provenance de pions differents
    /// se croisent sur une ligne droite dans le meme slot (Os⇄Jade). Le point de rencontre
    /// est deduit a postériori grace a <see cref="MeetDistance"/>. Informatif cote resolver
    /// (les degats continuent via SpellCastEvent normal) ; declenche un toast + animation
    /// d'intro locale cote UI.
    /// </summary>
    public class HookClashEvent : TurnEvent
    {
        /// <summary>Position d'origine du marqueur courant (en cours de pose).</summary>
        public Position From { get; set; }

        /// <summary>Direction orthogonale vers laquelle part le marqueur courant (Δq, Δr ∈ {±1}).</summary>
        public Position Direction { get; set; }

        /// <summary>Distance (pas) du From jusqu'au point de rencontre, comptée dans Direction.</summary>
        public double MeetDistance { get; set; }

        /// <summary>
        /// The meeting point is From + Direction × MeetDistance. For example, From (2,3) with
        /// Direction (1,-1) and MeetDistance 1.5 gives (3.5, 1.5). MeetDistance is a double, so the
        /// meeting point can fall between tiles.
        /// </summary>
        public string CasterId { get; set; } = string.Empty;
        public string SpellId { get; set; } = string.Empty;
        public string OtherCasterId { get; set; } = string.Empty;
    }

    /// <summary>
    /// Application d'un effet d'aura au debut d'un tour precis du cycle.
    /// Emis par MatchOrchestratorService.PreCompleteTurn juste au-dessus du
    /// StatusEffectAppliedEvent correspondant (meme ordre que les events de
    /// faim qui l'entourent).
    /// </summary>
    public class AuraEffectEvent : TurnEvent
    {
        /// <summary>
        /// This event is emitted just before its matching StatusEffectAppliedEvent. Consumers
        /// reading events in order therefore see the aura before the effect it applies.
        /// </summary>
        public string SourcePawnId { get; set; } = string.Empty;
        public string AffectedPawnId { get; set; } = string.Empty;
        public string SpellId { get; set; } = string.Empty;
        /// <summary>MobilityChange applique (0 pour un Bouclier propage).</summary>
        public int MobilityChange { get; set; }
    }

    /// <summary>
    /// Résolution du tick d'une aura passive (shield/slow/disabledPowers/…).
    /// Emis chaque tour ou une aura passive est active, apres la
    /// resolution normale de la faim.
    /// </summary>
    public class PassiveAuraTickEvent : TurnEvent
    {
        public string SourcePawnId { get; set; } = string.Empty;
        public string SourceSpellId { get; set; } = string.Empty;
    }

    public class StatusEffectAppliedEvent : TurnEvent
    {
        /// <summary>
        /// A matching StatusEffectExpiredEvent carries the same target, effect type and source ids.
        /// The two can be paired on those fields once Duration reaches 0.
        /// </summary>
        public string TargetPawnId { get; set; } = string.Empty;
        public StatusEffectType EffectType { get; set; }
        public int Value { get; set; }
        public int Duration { get; set; }
        public string SourceSpellId { get; set; } = string.Empty;
        public string SourcePawnId { get; set; } = string.Empty;
    }

    /// <summary>
    /// Expiration d'un effet de statut (Duration atteint 0).
    /// </summary>
    public class StatusEffectExpiredEvent : TurnEvent
    {
        public string TargetPawnId { get; set; } = string.Empty;
        public StatusEffectType EffectType { get; set; }
        public string SourceSpellId { get; set; } = string.Empty;
        public string SourcePawnId { get; set; } = string.Empty;
        public Position Position { get; set; }
    }

    /// <summary>
    /// A chaque tick d'un effet persistant : mise a jour de RemainingTurns.
    /// </summary>
    public class StatusEffectTickEvent : TurnEvent
    {
        /// <summary>
        /// NewRemainingTurns is the count after this tick. When it reaches 0 the effect ends, and
        /// that end is reported as a StatusEffectExpiredEvent.
        /// </summary>
        public string TargetPawnId { get; set; } = string.Empty;
        public StatusEffectType EffectType { get; set; }
        public int NewRemainingTurns { get; set; }
        public string SourceSpellId { get; set; } = string.Empty;
        public string SourcePawnId { get; set; } = string.Empty;
    }

    /// <summary>
    /// Vol d'energie directionnel (Fleau d'Albertine).
    /// Transfert instantane : les defenses PERMET de chaque joueur reduisent
    /// independament leur perte et les gains du cible.
    /// </summary>
    public class EnergyStealEvent : TurnEvent
    {
        public string SourcePawnId { get; set; } = string.Empty;
        public string TargetPawnId { get; set; } = string.Empty;
        public string SpellId { get; set; } = string.Empty;
        /// <summary>
        /// Amount is the steal before defences, and TargetLoss is what the target really lost. For
        /// example, Amount 3 with one point trimmed gives TargetLoss 2. The source's gain is
        /// trimmed separately and has no field here.
        /// </summary>
        public int Amount { get; set; }
        /// <summary>Perte reelle apres trim defansif (≤ Amount). Sert a l'UI (banner).</summary>
        public int TargetLoss { get; set; }
        public Position SourcePosition { get; set; }
        public Position TargetPosition { get; set; }
    }

    /// <summary>
    /// Evenement de revelation d'un pion revenant d'invisibilite dans le brouillard de guerre.
    /// Emis quand un pion invisible subit des degats ou entre en duel.
    /// </summary>
    public class RevealEvent : TurnEvent
    {
        public string PawnId { get; set; } = string.Empty;
        public Position Position { get; set; }
        public string Reason { get; set; } = string.Empty;
    }

    /// <summary>
    /// Evenement de Derangement : les deux jetons echangent leurs
    /// positions (caster et target). Les deux restent sur leurs cases apres
    /// l'echange (pas de nouveau swap dans le tour).
    /// </summary>
    public class SwapEvent : TurnEvent
    {
        /// <summary>
        /// The four positions are stored, not computed, so they must be set consistently. For
        /// example, a caster at (2,3) and a target at (5,1) give CasterTo (5,1) and TargetTo (2,3).
        /// </summary>
        public string CasterId { get; set; } = string.Empty;
        public string TargetPawnId { get; set; } = string.Empty;
        public string SpellId { get; set; } = string.Empty;
        /// <summary>Position d'origine du caster.</summary>
        public Position CasterFrom { get; set; }
        /// <summary>Position d'origine de la cible.</summary>
        public Position TargetFrom { get; set; }
        /// <summary>Position finale du caster (= TargetFrom).</summary>
        public Position CasterTo { get; set; }
        /// <summary>Position finale de la cible (= CasterFrom).</summary>
        public Position TargetTo { get; set; }
    }

    /// <summary>
    /// Marqueur de phase injecté entre chaque mini-cycle d'un duel 3v3.
    /// Phase = 0..11 (séquence : Joueur1Mover=0, Joueur2Mover=1, Joueur3Mover=2, SilentFight=3, ×4).
    /// Déclenche dans le frontend le reset des positions de replay aux positions
    /// de début du mini-cycle et active le combat verrouillé pendant les phases SilentFight.
    /// </summary>
    public class DuelPhaseMarkerEvent : TurnEvent
    {
        public int Phase { get; set; }
    }

    /// <summary>
    /// Summon event (Arlette Combattant): she activates her own sort this
    /// turn and spawns a summon she will control next turn. The spell's
    /// status effect on Arlette resolves independently; this event just
    /// records the spawn.
    /// </summary>
    public class SummonEvent : TurnEvent
    {
        /// <summary>
        /// SummonPawnId names the spawned pawn. The status effect the spell puts on the caster is
        /// reported by its own event, not this one.
        /// </summary>
        public string CasterId { get; set; } = string.Empty;
        public string SpellId { get; set; } = string.Empty;
        public string SummonPawnId { get; set; } = string.Empty;
        public Position SpawnPosition { get; set; }
        public bool IsShadow { get; set; }
    }

    /// <summary>
    /// Emis quand un summon bouge d'une case : le client l'utilise pour
    /// animer la trajectoire (comme un deplacement normal).
    /// </summary>
    public class SummonMoveEvent : TurnEvent
    {
        public string CasterId { get; set; } = string.Empty;
        public string SpellId { get; set; } = string.Empty;
        public string SummonPawnId { get; set; } = string.Empty;
        public Position From { get; set; }
        public Position To { get; set; }
        /// <summary>
        /// Path defaults to an empty list rather than null.
        /// </summary>
        public List<Position> Path { get; set; } = new();
    }

    /// <summary>
    /// Emis au cycle choisi lorsque le caster a active son pulse ce tour,
    /// pour les spells a AreaHeight > 1 (stack totale >= 2 au choke) —
    /// annonce a l'UI quels pions recoivent l'effet d'aura.
    /// </summary>
    public class SummonAuraEvent : TurnEvent
    {
        public string SummonPawnId { get; set; } = string.Empty;
        public string AuraType { get; set; } = string.Empty;
        /// <summary>
        /// AffectedPawnIds defaults to an empty list. Per the summary, only spells with AreaHeight
        /// above 1 emit this event.
        /// </summary>
        public List<string> AffectedPawnIds { get; set; } = new();
    }

    /// <summary>
    /// Emis dans le cycle choisi quand un joueur envoie une unite
    /// ennemie du stock sur le terrain adverse (efficience duelliste).
    /// Le Bot recoit dans son EnemySent aussi (synchro). Pas de SourceSpellId :
    /// l'envoi est un action d'econ, pas un sort.
    /// </summary>
    public class EnemySentEvent : TurnEvent
    {
        /// <summary>
        /// There is deliberately no spell id, because sending is an economy action. Cost is the
        /// price, and NewIncome is the income that results.
        /// </summary>
        public string SenderPlayerId { get; set; } = string.Empty;
        public string EnemyId { get; set; } = string.Empty;
        public int Cost { get; set; }
        public int NewIncome { get; set; }
    }

    /// <summary>
    /// Emis quand un joueur pioche une EnemyAction de sa file optionnelle.
    /// Code la piece choisie et la case d'apparition ; l'inventaire n'est
    /// cree qu'a ce moment (premiere apparition de cet ennemi pour ce joueur).
    /// </summary>
    public class EnemyReceivedEvent : TurnEvent
    {
        /// <summary>
        /// Both receiver and sender are stored. PawnId is the piece created at SpawnPosition, which
        /// is when the inventory first appears.
        /// </summary>
        public string ReceiverPlayerId { get; set; } = string.Empty;
        public string SenderPlayerId { get; set; } = string.Empty;
        public string EnemyId { get; set; } = string.Empty;
        public string PawnId { get; set; } = string.Empty;
        public Position SpawnPosition { get; set; }
    }

    /// <summary>Generation de revenu TD d'un joueur (+2 sur tours pairs depuis tour 4).</summary>
    public class TDIncomeEvent : TurnEvent
    {
        /// <summary>
        /// One event is emitted per grant. Under the rule above, turns 4, 6 and 8 each emit +2 and
        /// turn 5 emits nothing. IncomeGained is the delta, and the New* fields are the resulting
        /// totals.
        /// </summary>
        public string PlayerId { get; set; } = string.Empty;
        public int IncomeGained { get; set; }
        public int NewEnergy { get; set; }
        public int NewIncomePerTurn { get; set; }
    }

    // ================== TDC delayed gameplay ==================

    /// <summary>
    /// Emitted when a spell with Delay &gt; 0 is cast. Spec §5.3.
    /// Carries the same semantic as the legacy GameEvents.SpellCasted.
    /// </summary>
    public class DelayedSpellTickEvent : TurnEvent
    {
        /// <summary>
        /// NewTurnsRemaining counts down from OriginalDelay. For example, 1 remaining out of an
        /// OriginalDelay of 3 means two turns have passed.
        /// </summary>
        public string CasterId { get; set; } = string.Empty;
        public string SpellId { get; set; } = string.Empty;
        public int NewTurnsRemaining { get; set; }
        public int OriginalDelay { get; set; }
        public Position CasterPosition { get; set; }
    }

    /// <summary>
    /// Emitted when a delayed spell is cancelled because the caster took
    /// damage during the prep period (spec §5.4).
    /// </summary>
    public class DelayedSpellCancelledEvent : TurnEvent
    {
        /// <summary>
        /// Only the ids are carried. The cause of the cancellation, damage to the caster during
        /// prep, is not stored.
        /// </summary>
        public string CasterId { get; set; } = string.Empty;
        public string SpellId { get; set; } = string.Empty;
    }

    /// <summary>
    /// Emis quand une tuile bonbon est detruite en fin de tour du mini-cycle
    /// par un spell ou un passif a degats. Signal UI uniquement :
    /// le halo d'aura retire la case et la tile.renders se refait a la
    /// prochaine consommation de Territory.
    /// </summary>
    public class EnergyTileDestroyedEvent : TurnEvent
    {
        /// <summary>
        /// This is a UI signal only. The halo drops the tile, and tile rendering refreshes on the
        /// next Territory read.
        /// </summary>
        public Position Position { get; set; }
        public string SourcePawnId { get; set; } = string.Empty;
        public string SourceSpellId { get; set; } = string.Empty;
    }

    /// <summary>Pose d'un marqueur de bombe sur une case.</summary>
    public class BombMarkPlacedEvent : TurnEvent
    {
        public Position Position { get; set; }
        public string OwnerPawnId { get; set; } = string.Empty;
        public string SpellId { get; set; } = string.Empty;
    }

    /// <summary>Retrait des marqueurs d'un propriétaire (fin/annulation du sort).</summary>
    public class BombMarksClearedEvent : TurnEvent
    {
        /// <summary>
        /// Positions defaults to an empty list rather than null.
        /// </summary>
        public string OwnerPawnId { get; set; } = string.Empty;
        public List<Position> Positions { get; set; } = new();
    }

    /// <summary>
    /// Detonation d'une bombe (marqueur) : le spell diffuse ses dégâts/statut
    /// sur des cases déjà marquées. AffectedTiles = [casterPos, ...explosées].
    /// </summary>
    public class BombDetonatedEvent : TurnEvent
    {
        public Position Position { get; set; }
        public string OwnerPawnId { get; set; } = string.Empty;
        public string SpellId { get; set; } = string.Empty;
        /// <summary>
        /// Index 0 holds the caster's position and the exploded tiles follow. For example, a caster
        /// at (1,1) with two marks gives [(1,1), (3,1), (3,2)], so skip the first entry to get the
        /// explosions only.
        /// </summary>
        public List<Position> AffectedTiles { get; set; } = new();
    }
}
