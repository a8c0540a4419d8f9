using System;
using System.Collections.Generic;
using System.Linq;
using Jaldeno.Core.Models;

namespace Jaldeno.Core.Logic
{
    /// <summary>
    /// Pawns and GameState are changed in place, and every change is also recorded as an event in
    /// the returned result. TurnStartPositions is the only state kept between calls.
    /// </summary>
    public class SpellExecutor
    {
        /// <summary>
        /// Position de début de tour de chaque pion.
        /// Permet aux sorts avec HitsEnemyStartPositions de viser la position réelle de l'ennemi.
        /// </summary>
        public Dictionary<string, Position> TurnStartPositions { get; set; }

        /// <summary>
        /// Compute the AoE tiles for a spell without applying effects.
        /// </summary>
        private List<Position> ComputeAffectedTiles(GameState state, Pawn caster, Spell spell, Position targetPosition)
        {
            // Shape and target are ignored. A null TurnStartPositions falls back to current
            // positions.
            if (spell.HitsEnemyStartPositions)
                return GetEnemyStartTiles(state, caster, TurnStartPositions);
            return GetAffectedTiles(spell, caster.Position, targetPosition)
                .Where(state.IsValidPosition)
                .ToList();
        }

        /// <summary>
        /// Retourne les tuiles contenant chaque ennemi au début de son tour.
        /// Une zone 3×3 est centrée sur chaque position de départ — elle peut déborder
        /// de la carte ; les coordonnées hors-map sont ignorées.
        /// </summary>
        public static List<Position> GetEnemyStartTiles(GameState state, Pawn caster,
            Dictionary<string, Position> startPositions = null)
        {
            var tiles = new List<Position>();
            var centers = GetEnemyStartCenters(state, caster, startPositions);
            // Each centre contributes a 3×3 block, and overlaps are merged. Two enemies one step
            // apart give 12 tiles rather than 18 when all of them are valid.
            foreach (var center in centers)
                for (int y = -1; y <= 1; y++)
                    for (int x = -1; x <= 1; x++)
                    {
                        var tile = new Position(center.X + x, center.Y + y);
                        if (state.IsValidPosition(tile) && !tiles.Contains(tile))
                            tiles.Add(tile);
                    }
            return tiles;
        }

        /// <summary>
        /// Positions de début de tour des ennemies — sert à cibler Horizon et Méduse
        /// hors des tuiles actuelles des ennemies.
        /// </summary>
        public static List<Position> GetEnemyStartCenters(GameState state, Pawn caster,
            Dictionary<string, Position> startPositions = null)
        {
            var centers = new List<Position>();
            foreach (var enemy in state.Pawns)
            {
                // Pawns of the caster's own player are skipped as well as allied players.
                if (enemy.PlayerId == caster.PlayerId || state.AreAllies(enemy.PlayerId, caster.PlayerId)) continue;
                // With a snapshot, the position comes from it and the enemy is kept even if now
                // dead; enemies missing from it are skipped. Without a snapshot, only living
                // enemies count. Two enemies on one tile give one centre.
                if (startPositions != null)
                {
                    if (!startPositions.TryGetValue(enemy.Id, out var startPos)) continue;
                    if (state.IsValidPosition(startPos) && !centers.Contains(startPos))
                        centers.Add(startPos);
                }
                else
                {
                    // Fallback : position courante (tests ou appels sans snapshot)
                    if (!enemy.IsAlive) continue;
                    if (state.IsValidPosition(enemy.Position) && !centers.Contains(enemy.Position))
                        centers.Add(enemy.Position);
                }
            }
            return centers;
        }

        /// <summary>
        /// Summon, Displacement, Swap and bomb reactivation return early and never dash or leave a
        /// mark. Every other spell runs AoE, dash, main effect, status effects, then mark, in that
        /// order.
        /// </summary>
        public SpellExecutionResult Execute(GameState state, Pawn caster, Spell spell, Position targetPosition)
        {
            var result = new SpellExecutionResult();

            if (spell.Type == SpellType.Summon)
            {
                ExecuteSummonSpell(state, caster, spell, targetPosition, result);
                return result;
            }

            if (spell.Type == SpellType.Displacement)
            {
                ExecuteDisplacementSpell(state, caster, spell, targetPosition, result);
                return result;
            }

            if (spell.Type == SpellType.Swap)
            {
                ExecuteSwapSpell(state, caster, spell, targetPosition, result);
                // With EffectOnSelf, the caster's effects come from here. Effects on the swap
                // target are added inside ExecuteSwapSpell.
                ApplyAllSpellStatusEffects(state, caster, spell, result);
                return result;
            }

            if (spell.ReactivatesBombMarks)
            {
                ExecuteBombReactivation(state, caster, spell, result);
                return result;
            }

            // The AoE is computed before the dash. Line and Cone tiles depend on the caster's
            // position, so they come from where the caster stood.
            result.AffectedTiles = ComputeAffectedTiles(state, caster, spell, targetPosition);

            // A dash onto a living ally is cancelled, but the spell still resolves on the same
            // tiles.
            if (spell.CasterMovesToTarget && !IsDashDestinationBlockedByAlly(state, caster, targetPosition))
            {
                caster.Position = targetPosition;
            }

            switch (spell.Type)
            {
                case SpellType.Damage:
                    ExecuteDamageSpell(state, caster, spell, targetPosition, result);
                    break;
                case SpellType.Control:
                    ExecuteControlSpell(state, caster, spell, result);
                    break;
                case SpellType.Support:
                    ExecuteSupportSpell(state, caster, spell, result);
                    break;
            }

            // Status effects come after damage so ApplyEffectOnKill can see this cast's
            // DamageEvents, and so they use the tiles HitsFirstEnemyOnly may have trimmed.
            ApplyAllSpellStatusEffects(state, caster, spell, result);
            PlaceBombMark(state, caster, spell, targetPosition, result);

            return result;
        }

        // ── Mines ──────────────────────────────────────────────────────────

        /// <summary>Pose une mine sur la case ciblée. Une mine par lanceur et par case.</summary>
        private static void PlaceBombMark(GameState state, Pawn caster, Spell spell, Position targetPosition, SpellExecutionResult result)
        {
            // A caster that died earlier in this cast places no mark.
            if (!spell.LeavesBombMark || !caster.IsAlive) return;
            if (!state.IsValidPosition(targetPosition)) return;

            // Duplicates are checked per owner only, so different owners can each hold a mark on
            // the same tile.
            bool already = state.BombMarks.Any(
                m => m.OwnerPawnId == caster.Id && m.Position == targetPosition);
            if (already) return;

            state.BombMarks.Add(new BombMark { OwnerPawnId = caster.Id, Position = targetPosition });
            result.Effects.Add(new BombMarkPlacedEvent
            {
                OwnerPawnId = caster.Id,
                SpellId = spell.Id,
                Position = targetPosition
            });
        }

        /// <summary>
        /// Déclenche toutes les mines du lanceur. Chaque explosion de mine applique les dégâts
        /// du sort-mine du lanceur (celui avec <see cref="Spell.LeavesBombMark"/>, disponible de
        /// préférence) sur la zone de la mine. Les mines restent en place et sont déclenchées
        /// dans l'ordre de pose (FIFO).
        /// </summary>
        private void ExecuteBombReactivation(GameState state, Pawn caster, Spell spell, SpellExecutionResult result)
        {
            // An available bomb spell is preferred; otherwise any bomb spell of the caster is
            // used. With none, nothing happens and result keeps its defaults.
            var bombMarkSpell = caster.FindAvailableSpell(s => s.LeavesBombMark)
                ?? caster.Spells.FirstOrDefault(s => s.LeavesBombMark);
            if (bombMarkSpell == null) return;

            // The clone keeps the bomb spell's shape and damage flags but takes the reactivating
            // spell's Id and Name, so events credit the reactivation.
            var detonationSpell = bombMarkSpell.Clone();
            detonationSpell.Id = spell.Id;
            detonationSpell.Name = spell.Name;

            var affected = new List<Position>();

            // Marks are left in place, and reactivation applies no status effects and places no
            // new mark.
            var marks = state.BombMarks.Where(m => m.OwnerPawnId == caster.Id).ToList(); // ordre FIFO
            foreach (var mark in marks)
            {
                // The mark is both caster and target position, so Line and Cone get a zero offset
                // and point toward +Y.
                var markTiles = GetAffectedTiles(detonationSpell, mark.Position, mark.Position)
                    .Where(state.IsValidPosition)
                    .ToList();

                // A separate result per mark keeps HitsFirstEnemyOnly trimming local to that mark.
                // The event below holds the markTiles list itself, so it shows the untrimmed zone.
                var tileResult = new SpellExecutionResult { AffectedTiles = markTiles };
                ExecuteDamageSpell(state, caster, detonationSpell, mark.Position, tileResult);

                result.Effects.Add(new BombDetonatedEvent
                {
                    OwnerPawnId = caster.Id,
                    SpellId = spell.Id,
                    Position = mark.Position,
                    AffectedTiles = markTiles
                });
                result.Effects.AddRange(tileResult.Effects);

                foreach (var tile in markTiles)
                    if (!affected.Contains(tile)) affected.Add(tile);
            }

            result.AffectedTiles = affected;
        }
        /// <summary>
        /// Movement half of Execute. Displacement and Swap resolve completely here, a dash moves
        /// the caster, and AffectedTiles is computed before the dash as in Execute. Summons do
        /// nothing in this phase.
        /// </summary>
        public SpellExecutionResult ExecuteMovementOnly(GameState state, Pawn caster, Spell spell, Position targetPosition)
        {
            var result = new SpellExecutionResult();

            if (spell.Type == SpellType.Summon)
            {
                // Pas de mouvement pour invoquer — géré à la résolution des effets
                return result;
            }

            if (spell.Type == SpellType.Displacement)
            {
                ExecuteDisplacementSpell(state, caster, spell, targetPosition, result);
                return result;
            }

            if (spell.Type == SpellType.Swap)
            {
                ExecuteSwapSpell(state, caster, spell, targetPosition, result);
                return result;
            }

            result.AffectedTiles = ComputeAffectedTiles(state, caster, spell, targetPosition);

            if (spell.CasterMovesToTarget && !IsDashDestinationBlockedByAlly(state, caster, targetPosition))
            {
                caster.Position = targetPosition;
            }

            return result;
        }

        /// <summary>
        /// Un dash vers une case occupée par un allié vivant ne doit pas déplacer le lanceur
        /// (un dash est un mouvement, il ne peut pas terminer sur une case occupée).
        /// </summary>
        private static bool IsDashDestinationBlockedByAlly(GameState state, Pawn caster, Position dest)
        {
            // Only living allies block. Enemies and dead pawns do not, so a dash may end on an
            // enemy's tile.
            return state.Pawns.Any(p =>
                p.IsAlive &&
                p.Id != caster.Id &&
                p.Position == dest &&
                state.AreAllies(p.PlayerId, caster.PlayerId));
        }

        /// <summary>
        /// Effect half of Execute. Displacement does nothing here, Swap only applies status
        /// effects, and no dash happens.
        /// </summary>
        public SpellExecutionResult ExecuteEffectsOnly(
            GameState state, Pawn caster, Spell spell,
            Position targetPosition, List<Position> precomputedAoE)
        {
            var result = new SpellExecutionResult();

            if (spell.Type == SpellType.Summon)
            {
                ExecuteSummonSpell(state, caster, spell, targetPosition, result);
                return result;
            }

            if (spell.Type == SpellType.Displacement)
            {
                return result;
            }

            if (spell.Type == SpellType.Swap)
            {
                ApplyAllSpellStatusEffects(state, caster, spell, result);
                return result;
            }

            if (spell.ReactivatesBombMarks)
            {
                ExecuteBombReactivation(state, caster, spell, result);
                return result;
            }

            // Used as given, with no IsValidPosition filtering at this point.
            result.AffectedTiles = precomputedAoE;

            switch (spell.Type)
            {
                case SpellType.Damage:
                    ExecuteDamageSpell(state, caster, spell, targetPosition, result);
                    break;
                case SpellType.Control:
                    ExecuteControlSpell(state, caster, spell, result);
                    break;
                case SpellType.Support:
                    ExecuteSupportSpell(state, caster, spell, result);
                    break;
            }

            ApplyAllSpellStatusEffects(state, caster, spell, result);
            PlaceBombMark(state, caster, spell, targetPosition, result);

            return result;
        }

        // ── Dégâts ────────────────────────────────────────────────────────

        private void ExecuteDamageSpell(GameState state, Pawn caster, Spell spell, Position targetPosition, SpellExecutionResult result)
        {
            if (spell.NoDamage) return; // no direct damage

            // HitsFirstEnemyOnly : dégâts sur le premier ennemi rencontré en parcourant les tuiles
            // dans leur ordre naturel de distance croissante.
            // Cas standard (Cross/Plus) : l'ordre est déjà [dist1, dist2, dist3] dans chaque direction.
            if (spell.HitsFirstEnemyOnly)
            {
                // The scan stops at the first tile holding a non-allied pawn and hits only the
                // first such pawn there. HitsAllies and DamageTargetOnly are ignored in this mode.
                for (int i = 0; i < result.AffectedTiles.Count; i++)
                {
                    var tile = result.AffectedTiles[i];
                    Pawn firstEnemy = null;
                    foreach (var pawn in state.GetPawnsAt(tile))
                    {
                        if (!state.AreAllies(pawn.PlayerId, caster.PlayerId))
                        {
                            firstEnemy = pawn;
                            break;
                        }
                    }
                    if (firstEnemy != null)
                    {
                        // Tiles after the hit are dropped, so the status effects applied
                        // afterwards reach only tiles up to the hit. If nothing is hit, the full
                        // list stays. Take builds a new list, so a precomputed AoE passed in by
                        // the caller is left unchanged.
                        result.AffectedTiles = result.AffectedTiles.Take(i + 1).ToList();
                        HitPawn(state, caster, spell, firstEnemy, tile, result);
                        break;
                    }
                }
                return;
            }

            // DamageTargetOnly narrows damage but not AffectedTiles, so status effects still use
            // the whole zone.
            foreach (var tile in result.AffectedTiles)
            {
                // Boom : seul l'ennemi visé par la souris encaisse les dégâts principaux.
                if (spell.DamageTargetOnly && tile != targetPosition)
                    continue;

                foreach (var pawn in state.GetPawnsAt(tile))
                {
                    // With HitsAllies, every pawn on the tile is hit whatever its side.
                    bool shouldHit = spell.HitsAllies
                        ? true
                        : !state.AreAllies(pawn.PlayerId, caster.PlayerId);

                    if (shouldHit) HitPawn(state, caster, spell, pawn, tile, result);
                }
            }
        }

        private static void HitPawn(
            GameState state,
            Pawn caster,
            Spell spell,
            Pawn target,
            Position tile,
            SpellExecutionResult result)
        {
            // Invulnerability consumes no shield, yet a DamageEvent with ShieldAbsorbed is still
            // emitted so the hit shows as blocked.
            if (target.HasEffect(StatusEffectType.Invulnerability))
            {
                result.Effects.Add(new DamageEvent
                {
                    TargetPawnId = target.Id,
                    SourceSpellId = spell.Id,
                    SourcePawnId = caster.Id,
                    ShieldAbsorbed = true,
                    Killed = false
                });
                return;
            }

            bool killed = false;
            bool shieldAbsorbed = false;

            // A hit is worth one point: it removes one shield if there is one, otherwise it kills.
            // A pawn with Shield 2 survives two hits and dies on the third.
            if (target.Shield > 0)
            {
                target.Shield--;
                shieldAbsorbed = true;
            }
            else
            {
                target.IsAlive = false;
                killed = true;
            }

            result.Effects.Add(new DamageEvent
            {
                TargetPawnId = target.Id,
                SourceSpellId = spell.Id,
                SourcePawnId = caster.Id,
                ShieldAbsorbed = shieldAbsorbed,
                Killed = killed
            });

            // Only a lethal hit reveals. A shielded invisible pawn stays hidden.
            if (killed && target.HasEffect(StatusEffectType.Invisibility))
            {
                target.StatusEffects.RemoveAll(e => e.Type == StatusEffectType.Invisibility);
                result.Effects.Add(new RevealEvent
                {
                    PawnId = target.Id,
                    Position = tile,
                    Reason = "lethal_damage"
                });
            }
        }

        // ── Contrôle (trap) ────────────────────────────────────────────────

        private void ExecuteControlSpell(GameState state, Pawn caster, Spell spell, SpellExecutionResult result)
        {
            foreach (var tile in result.AffectedTiles)
            {
                // A tile effect is laid on every affected tile, occupied or not. A Duration of 0
                // or less becomes 1 turn.
                var tileEffect = new TileEffect
                {
                    Position        = tile,
                    SourcePawnId    = caster.Id,
                    EffectType      = SpellType.Control,
                    RemainingTurns  = spell.Duration > 0 ? spell.Duration : 1,
                    IsHidden        = spell.IsTrap
                };
                state.TileEffects.Add(tileEffect);

                // Events go only to pawns that are enemies at cast time; the tile effect exists
                // regardless.
                foreach (var pawn in state.GetPawnsAt(tile))
                {
                    if (state.AreEnemies(pawn.PlayerId, caster.PlayerId))
                    {
                        result.Effects.Add(new ControlEffectEvent
                        {
                            TargetPawnId = pawn.Id,
                            EffectName = spell.Name,
                            Duration = tileEffect.RemainingTurns
                        });
                    }
                }
            }
        }

        // ── Support ────────────────────────────────────────────────────────

        private void ExecuteSupportSpell(GameState state, Pawn caster, Spell spell, SpellExecutionResult result)
        {
            foreach (var tile in result.AffectedTiles)
            {
                foreach (var pawn in state.GetPawnsAt(tile))
                {
                    // Requires a non-enemy that is also IsAllyTargetable.
                    if (!state.AreEnemies(pawn.PlayerId, caster.PlayerId) && pawn.IsAllyTargetable)
                    {
                        // The shield point is given only when the spell has no AppliedEffect. The
                        // event's Value is the new total: Shield 1 becomes Value 2. Duration -1 is
                        // used for this shield.
                        if (!spell.AppliedEffect.HasValue)
                        {
                            pawn.Shield++;
                            result.Effects.Add(new HealEvent
                            {
                                TargetPawnId = pawn.Id,
                                Amount = 1
                            });
                            result.Effects.Add(new StatusEffectAppliedEvent
                            {
                                TargetPawnId = pawn.Id,
                                EffectType = StatusEffectType.Shield,
                                Value = pawn.Shield,
                                Duration = -1,
                                SourceSpellId = spell.Id,
                                SourcePawnId = caster.Id
                            });
                        }
                    }
                }
            }
        }

        // ── Status effect helpers ───────────────────────────────────────────

        /// <summary>
        /// Applique les effets secondaires du sort. Si EffectOnSelf est vrai, les effets vont sur
        /// le lanceur sans passer par les cases affectées. Sinon, les effets vont sur les pions
        /// ennemis dans result.AffectedTiles.
        /// </summary>
        private void ApplyAllSpellStatusEffects(GameState state, Pawn caster, Spell spell, SpellExecutionResult result)
        {
            if (spell.AppliedEffect.HasValue)
            {
                ApplySpellStatusEffectN(state, caster, spell, result,
                    spell.AppliedEffect.Value, spell.AppliedEffectValue, spell.AppliedEffectDuration);
            }

            if (spell.AppliedEffect2.HasValue)
            {
                ApplySpellStatusEffectN(state, caster, spell, result,
                    spell.AppliedEffect2.Value, spell.AppliedEffect2Value, spell.AppliedEffect2Duration);
            }

            if (spell.AppliedEffect3.HasValue)
            {
                ApplySpellStatusEffectN(state, caster, spell, result,
                    spell.AppliedEffect3.Value, spell.AppliedEffect3Value, spell.AppliedEffect3Duration);
            }
        }

        private void ApplySpellStatusEffectN(GameState state, Pawn caster, Spell spell, SpellExecutionResult result,
            StatusEffectType effectType, int value, int duration)
        {
            if (spell.EffectOnSelf)
            {
                // Self effects with a Delay are skipped here and wait for a later turn.
                if (spell.Delay > 0) return; // delayed effects wait for a later turn
                if (spell.ApplyEffectOnKill)
                {
                    // Any kill by this cast counts, whoever the victim was.
                    bool anyKill = result.Effects.Any(e => e is DamageEvent d && d.Killed);
                    if (!anyKill) return;
                }
                AddStatusEffect(caster, effectType, value, duration, spell.Id, caster.Id, result);
                return;
            }

            // Non-self effects go to every non-allied pawn on each affected tile, whether or not
            // damage landed there.
            foreach (var tile in result.AffectedTiles)
            {
                foreach (var pawn in state.GetPawnsAt(tile))
                {
                    if (!state.AreAllies(pawn.PlayerId, caster.PlayerId))
                    {
                        AddStatusEffect(pawn, effectType, value, duration, spell.Id, caster.Id, result);
                    }
                }
            }
        }

        /// <summary>
        /// Applies a single status effect, appending a StatusEffectAppliedEvent to the turn
        /// result. Used for delayed effects that fire outside the normal Execute() flow.
        /// </summary>
        public void ApplySingleStatusEffect(
            Pawn pawn,
            StatusEffectType type,
            int value,
            int duration,
            string sourceSpellId,
            string sourcePawnId,
            GameState state,
            TurnResult turnResult,
            ref int eventOrder)
        {
            // Must keep the same rules as AddStatusEffect. The only difference is that the event
            // goes to turnResult with the next Order, and eventOrder advances by one.
            bool stackable = type == StatusEffectType.DuelBonus || type == StatusEffectType.DuelMalus;
            // Same stacking rules as AddStatusEffect: Cristallisation accumulates, and a PredatorMark
            // only replaces an active mark from the same source.
            if (type == StatusEffectType.Cristallisation)
                value += pawn.StatusEffects.Find(e => e.Type == type)?.Value ?? 0;
            if (type == StatusEffectType.PredatorMark)
                pawn.StatusEffects.RemoveAll(e => e.Type == type && e.RemainingTurns > 0 && e.SourcePawnId == sourcePawnId);
            else if (!stackable)
                pawn.StatusEffects.RemoveAll(e => e.Type == type);

            pawn.StatusEffects.Add(new StatusEffect
            {
                Type = type,
                Value = value,
                RemainingTurns = duration,
                SourceSpellId = sourceSpellId,
                SourcePawnId = sourcePawnId
            });
            turnResult.Events.Add(new StatusEffectAppliedEvent
            {
                Order = eventOrder++,
                TargetPawnId = pawn.Id,
                EffectType = type,
                Value = value,
                Duration = duration,
                SourceSpellId = sourceSpellId,
                SourcePawnId = sourcePawnId
            });
        }

        private static void AddStatusEffect(
            Pawn pawn,
            StatusEffectType type,
            int value,
            int duration,
            string sourceSpellId,
            string sourcePawnId,
            SpellExecutionResult result)
        {
            // DuelBonus and DuelMalus add a new entry each time and remove nothing.
            bool stackable = type == StatusEffectType.DuelBonus || type == StatusEffectType.DuelMalus;

            // Cristallisation accumulates: new value adds to the existing stack
            if (type == StatusEffectType.Cristallisation)
            {
                // Example: an existing 2 plus a new 1 gives one entry of 3. The old entry is
                // removed just below, because Cristallisation is not stackable.
                var existing = pawn.StatusEffects.Find(e => e.Type == type);
                if (existing != null)
                    value = existing.Value + value;
            }

            // PredatorMark only replaces an ACTIVE mark from the same source.
            // Permanent predation marks (duration -1) must survive new temporary applications
            // from the same or different caster — otherwise a single marked hit erases every
            // other caster's permanent PredatorMark registration.
            if (type == StatusEffectType.PredatorMark)
            {
                pawn.StatusEffects.RemoveAll(e =>
                    e.Type == type &&
                    e.RemainingTurns > 0 &&
                    e.SourcePawnId == sourcePawnId);
            }
            else if (!stackable)
            {
                pawn.StatusEffects.RemoveAll(e => e.Type == type);
            }

            pawn.StatusEffects.Add(new StatusEffect
            {
                Type = type,
                Value = value,
                RemainingTurns = duration,
                SourceSpellId = sourceSpellId,
                SourcePawnId = sourcePawnId
            });

            result.Effects.Add(new StatusEffectAppliedEvent
            {
                TargetPawnId = pawn.Id,
                EffectType = type,
                Value = value,
                Duration = duration,
                SourceSpellId = sourceSpellId,
                SourcePawnId = sourcePawnId
            });
        }

        // ── Summon ────────────────────────────────────────────────────────

        // Ajoute un pion invoqué/relancé au GameState (réutilisé pendant la simulation du combat).
        private void ExecuteSummonSpell(GameState state, Pawn caster, Spell spell, Position targetPosition, SpellExecutionResult result)
        {
            // Without a SummonPawnId nothing is summoned and no event is emitted.
            if (string.IsNullOrEmpty(spell.SummonPawnId)) return;

            // Le joueur a déjà atteint son maximum d'invocations de ce type (2 avec la relance ×2) :
            // un pion existant est déplacé sur la case ciblée.
            var summonToRelocate = FindSummonToRelocate(state, caster, spell, targetPosition);
            // A relocated summon keeps its id, shield and effects. When BFS finds no path, a
            // straight path is reported instead.
            if (summonToRelocate != null)
            {
                var fromPos = summonToRelocate.Position;
                var relocatePath = PathFinder.FindBfsPath(state, fromPos, targetPosition) ?? PathFinder.BuildStraightPath(fromPos, targetPosition);
                summonToRelocate.Position = targetPosition;
                result.Effects.Add(new SummonMoveEvent
                {
                    SummonPawnId = summonToRelocate.Id,
                    CasterId = caster.Id,
                    SpellId = spell.Id,
                    From = fromPos,
                    To = targetPosition,
                    Path = relocatePath
                });
                return;
            }

            // Nouveau pion. On réutilise la fiche d'un pion déjà invoqué mort si elle existe,
            // pour conserver sa place dans la liste des pions.
            var newId = NextSummonId(state, caster, spell);
            // A dead record with the same id is revived in place. Only IsAlive, Position, Shield,
            // aura and effects are reset; every other field keeps its old value.
            var reusable = state.Pawns.FirstOrDefault(p => p.Id == newId && !p.IsAlive);
            if (reusable != null)
            {
                reusable.IsAlive = true;
                reusable.Position = targetPosition;
                reusable.Shield = 0;
                reusable.SummonAuraType = spell.SummonAuraType;
                reusable.StatusEffects.Clear();
            }
            else
            {
                var summoned = new Pawn
                {
                    Id = newId,
                    Name = spell.SummonPawnName ?? spell.SummonPawnId,
                    PlayerId = caster.PlayerId,
                    TeamId = caster.TeamId,
                    Class = PawnClass.Invocateur,
                    Position = targetPosition,
                    IsAlive = true,
                    Mobility = 0,
                    DuelScore = spell.SummonDuelScore,
                    EnergyDropOverride = spell.SummonEnergyDrop,
                    IsSummon = true,
                    SummonOwnerPawnId = caster.Id,
                    IsAllyTargetable = true,
                    SummonAuraType = spell.SummonAuraType,
                    StatusEffects = new List<StatusEffect>()
                };
                // New summons are appended at the end of state.Pawns.
                state.Pawns.Add(summoned);
            }

            result.Effects.Add(new SummonEvent
            {
                SummonPawnId = newId,
                CasterId = caster.Id,
                SpellId = spell.Id,
                SpawnPosition = targetPosition
            });
        }

        /// <summary>
        /// Nombre maximal d'invocations d'un même type par joueur.
        /// <para/>
        /// Règle de base : un pion invoqué par type. Exception : un lanceur disposant d'un sort
        /// disponible avec GrantsExtraSummon peut avoir deux invocations simultanées.
        /// </summary>
        public static int MaxSummonsOfType(Pawn caster)
        {
            // A null caster gets 1.
            return caster != null && caster.HasAvailableSpell(s => s.GrantsExtraSummon) ? 2 : 1;
        }

        /// <summary>
        /// Si le joueur a déjà son maximum d'invocations de ce type, retourne celle qui est
        /// la plus éloignée de la case ciblée (elle sera relocalisée plutôt que créer un doublon) ;
        /// sinon null.
        /// </summary>
        public static Pawn FindSummonToRelocate(GameState state, Pawn caster, Spell spell, Position target,
            Func<Pawn, Position> positionOf = null)
        {
            if (state == null || caster == null || spell == null || string.IsNullOrEmpty(spell.SummonPawnId)) return null;
            var baseId = caster.PlayerId + "_" + spell.SummonPawnId;
            var aliveOfType = state.Pawns.Where(p => p.IsAlive && IsSameSummonType(p.Id, baseId)).ToList();
            // Below the cap, null is returned and a new summon is created.
            if (aliveOfType.Count < MaxSummonsOfType(caster)) return null;
            // The farthest summon is moved. OrderByDescending is stable, so on ties the earliest
            // in state.Pawns wins. positionOf only changes the positions used to measure distance.
            return aliveOfType
                .OrderByDescending(p =>
                {
                    var pos = positionOf?.Invoke(p) ?? p.Position;
                    return pos.DistanceTo(target);
                })
                .First();
        }

        /// <summary>
        /// Prochain id libre pour une invocation de ce sort : base d'abord, puis _2, _3...
        /// jusqu'à MaxSummonsOfType + 1. Quand tous les emplacements sont occupés, retourne la
        /// base.
        /// </summary>
        public static string NextSummonId(GameState state, Pawn caster, Spell spell)
        {
            var baseId = caster.PlayerId + "_" + spell.SummonPawnId;
            if (!state.Pawns.Any(p => p.Id == baseId && p.IsAlive)) return baseId;
            var max = MaxSummonsOfType(caster);
            // With a cap of 2, the ids tried are base, _2, _3. A dead pawn holding an id leaves
            // that slot free.
            for (var suffix = 2; suffix <= max + 1; suffix++)
            {
                var candidateId = $"{baseId}_{suffix}";
                if (!state.Pawns.Any(p => p.Id == candidateId && p.IsAlive)) return candidateId;
            }
            return baseId;
        }

        /// <summary>
        /// Vrai si le pion a un id d'invocation de ce type : base ("p1_goelett") ou
        /// suffixe de relance ("p1_goelett_2"...).
        /// </summary>
        public static bool IsSameSummonType(string pawnId, string baseId)
        {
            if (pawnId == baseId) return true;
            // "p1_goelett_2" matches, while "p1_goelett_x" and "p1_goelettx" do not.
            return pawnId.StartsWith(baseId + "_")
                   && int.TryParse(pawnId.Substring(baseId.Length + 1), out _);
        }

        /// <summary>
        /// Each summon belongs to its owner: any pawn holding a spell whose SummonPawnId matches
        /// the id of a non-summon pawn of the same player becomes that pawn's owner, and the
        /// pawn is marked as a summon.
        /// </summary>
        public static void LinkPlacedSummonsToOwners(List<Pawn> pawns)
        {
            if (pawns == null) return;
            foreach (var owner in pawns)
            {
                if (owner.Spells == null) continue;
                foreach (var spell in owner.Spells)
                {
                    if (spell == null || string.IsNullOrEmpty(spell.SummonPawnId)) continue;
                    var baseId = owner.PlayerId + "_" + spell.SummonPawnId;
                    foreach (var summon in pawns)
                    {
                        // Pawns already flagged as summons are skipped, so the first owner found
                        // in list order keeps the link. Owner and summon must share PlayerId.
                        if (ReferenceEquals(summon, owner) || summon.IsSummon || summon.PlayerId != owner.PlayerId)
                            continue;
                        if (!IsSameSummonType(summon.Id, baseId)) continue;
                        summon.IsSummon = true;
                        summon.SummonOwnerPawnId = owner.Id;
                        summon.SummonAuraType = spell.SummonAuraType;
                    }
                }
            }
        }

        // ── Displacement ────────────────────────────────────────────────

        // Mode selon DisplacementMode :
        // - Attraction (par défaut) : hook qui attire la cible vers le lanceur
        // - SendToSpawn : envoi aux spawns
        private void ExecuteDisplacementSpell(GameState state, Pawn caster, Spell spell, Position targetPosition, SpellExecutionResult result)
        {
            switch (spell.DisplacementMode)
            {
                case DisplacementMode.SendToSpawn:
                    ExecuteSendToSpawnDisplacement(state, caster, spell, targetPosition, result);
                    break;
                case DisplacementMode.Attraction:
                default:
                    ExecutePullDisplacement(state, caster, spell, targetPosition, result);
                    break;
            }
        }

        // Hook : tir en ligne ou en croix, attire les pions ennemis.
        private void ExecutePullDisplacement(GameState state, Pawn caster, Spell spell, Position targetPosition, SpellExecutionResult result)
        {
            var tiles = GetAffectedTiles(spell, caster.Position, targetPosition);
            // These tiles only fill AffectedTiles. Actual targets come from ScanHook along a
            // cardinal direction, not from this zone.
            result.AffectedTiles = tiles.Where(state.IsValidPosition).ToList();

            // SelfTarget + Cross: cast 4 independent hooks in N/S/E/W
            if (spell.SelfTarget && spell.Shape == SpellShape.Cross)
            {
                // The four hooks resolve one after another, so each sees the pulls made by the
                // previous ones.
                foreach (var dir in new[] {
                    new Position(0, 1), new Position(0, -1),
                    new Position(1, 0), new Position(-1, 0)
                })
                    ExecuteHookInDirection(state, caster, spell, dir, result);
                return;
            }

            var direction = GetCardinalDirection(caster.Position, targetPosition);
            ExecuteHookInDirection(state, caster, spell, direction, result);
        }

        // Portée du hook selon la forme du sort : une Line hook porte sur AreaHeight
        // (ex. Requin Papicha = portée 1, hauteur 3), une Cross porte sur AreaWidth.
        private static int GetHookScanLength(Spell spell)
        {
            // Example: a Line with AreaHeight 3 scans 3 tiles whatever its Range. A shape without
            // a positive matching dimension falls back to Range.
            if (spell.Shape == SpellShape.Line && spell.AreaHeight > 0) return spell.AreaHeight;
            if (spell.Shape == SpellShape.Cross && spell.AreaWidth > 0) return spell.AreaWidth;
            return spell.Range;
        }

        // Envoi aux spawns : chaque ennemi dans la zone est renvoyé vers un point de départ
        // de son équipe, dans l'ordre de distance croissante au lanceur.
        private void ExecuteSendToSpawnDisplacement(GameState state, Pawn caster, Spell spell, Position targetPosition, SpellExecutionResult result)
        {
            TurnResolver.Log?.Invoke($"[SendToSpawn] {caster.Id} casting {spell.Id} at ({targetPosition.X},{targetPosition.Y}), Map={state.Map != null}, MapSpawnPoints={state.Map?.SpawnPoints?.Count ?? 0}");
            var tiles = GetAffectedTiles(spell, caster.Position, targetPosition).Where(state.IsValidPosition).ToList();
            result.AffectedTiles = tiles;
            TurnResolver.Log?.Invoke($"[SendToSpawn] AoE: {tiles.Count} valid tiles");

            var sends = new List<(Pawn caster, Spell spell, Pawn enemy, SpellExecutionResult result)>();
            foreach (var tile in tiles)
            {
                foreach (var pawn in state.GetPawnsAt(tile))
                {
                    if (!state.AreEnemies(pawn.PlayerId, caster.PlayerId)) continue;
                    sends.Add((caster, spell, pawn, result));
                }
            }
            TurnResolver.Log?.Invoke($"[SendToSpawn] Found {sends.Count} enemies in AoE");

            // List.Sort is not stable, so enemies at equal distance may be processed in any order.
            sends.Sort((a, b) => a.enemy.Position.DistanceTo(caster.Position)
                .CompareTo(b.enemy.Position.DistanceTo(caster.Position)));

            SendPawnsToSpawn(state, sends);
        }

        /// <summary>
        /// Met toutes les cibles aux points de départ de leur équipe.
        /// Passe 1 : toute cible dont la position de départ est un point de départ libre de
        /// son équipe y retourne (répété tant qu'un déplacement a eu lieu).
        /// Passe 2 : les autres se rendent au spawn libre le plus proche de leur équipe.
        /// </summary>
        private void SendPawnsToSpawn(GameState state, List<(Pawn caster, Spell spell, Pawn enemy, SpellExecutionResult result)> sends)
        {
            // Dedup and skip pawns already standing on their start position when it is a team spawn
            var seen = new HashSet<string>();
            var unique = new List<(Pawn caster, Spell spell, Pawn enemy, SpellExecutionResult result)>();
            foreach (var s in sends)
            {
                // Dead pawns are dropped, and only the first entry per pawn is kept, which is the
                // nearest to its caster in a sorted list.
                if (!s.enemy.IsAlive || !seen.Add(s.enemy.Id)) continue;
                bool onSpawn = s.enemy.StartPosition.HasValue
                    && s.enemy.StartPosition.Value == s.enemy.Position
                    && IsTeamSpawnTile(state, s.enemy, s.enemy.Position);
                if (!onSpawn) unique.Add(s);
            }

            // Passe 1 — retour à la position de départ
            bool changed = true;
            // Pass 1 repeats because a pawn going home can vacate another target's start tile. If
            // A stands on B's start and B is checked first, B is blocked; A goes home, and the
            // next round sends B home.
            while (changed)
            {
                changed = false;
                for (int i = 0; i < unique.Count; i++)
                {
                    var u = unique[i];
                    var own = GetFreeOwnStartTile(state, u.enemy);
                    if (own == null) continue;
                    MoveToSpawn(state, u.caster, u.spell, u.enemy, own.Value, u.result);
                    // i-- compensates for the removal, so the next entry is not skipped.
                    unique.RemoveAt(i--);
                    changed = true;
                }
            }

            // Passe 2 — spawn libre le plus proche
            foreach (var u in unique)
            {
                // A target already standing on any team spawn stays there, even if it is not its
                // own start.
                if (IsOnTeamSpawn(state, u.enemy))
                {
                    TurnResolver.Log?.Invoke($"[SendToSpawn] {u.enemy.Id} already on team spawn, skipping");
                    continue;
                }
                // Targets earlier in the list choose first, so the closest to the caster get the
                // nearest free spawns.
                var spawn = FindClosestFreeSpawn(state, u.enemy);
                if (spawn == null) { TurnResolver.Log?.Invoke($"[SendToSpawn] {u.enemy.Id} no free spawn found!"); continue; }
                MoveToSpawn(state, u.caster, u.spell, u.enemy, spawn.Value, u.result);
            }
        }

        // Position de départ de la cible si c'est un spawn de son équipe non occupé par un allié, sinon null
        private Position? GetFreeOwnStartTile(GameState state, Pawn pawn)
        {
            if (!pawn.StartPosition.HasValue) return null;
            var start = pawn.StartPosition.Value;
            // A pawn already on its start gets null here and is handled by pass 2.
            if (start == pawn.Position || !state.IsValidPosition(start)) return null;
            if (!IsTeamSpawnTile(state, pawn, start)) return null;
            if (state.GetPawnsAt(start).Any(o => o.Id != pawn.Id && state.AreAllies(o.PlayerId, pawn.PlayerId))) return null;
            return start;
        }

        private void MoveToSpawn(GameState state, Pawn caster, Spell spell, Pawn enemy, Position to, SpellExecutionResult result)
        {
            // The reveal carries the position before the move.
            if (enemy.HasEffect(StatusEffectType.Invisibility))
            {
                enemy.StatusEffects.RemoveAll(e => e.Type == StatusEffectType.Invisibility);
                result.Effects.Add(new RevealEvent
                {
                    PawnId = enemy.Id,
                    Position = enemy.Position,
                    Reason = "displacement"
                });
            }
            var from = enemy.Position;
            enemy.Position = to;
            result.Effects.Add(new DisplacementEvent
            {
                TargetPawnId = enemy.Id,
                CasterId = caster.Id,
                SpellId = spell.Id,
                From = from,
                To = to
            });
        }

        // Spawn le plus proche non occupé par un allié de l'équipe (null si tous pris)
        private Position? FindClosestFreeSpawn(GameState state, Pawn displacedPawn)
        {
            if (state.Map == null) { TurnResolver.Log?.Invoke($"[FindClosestFreeSpawn] {displacedPawn.Id}: state.Map is null!"); return null; }
            int teamIndex = -1;
            // The team index is the player's SlotIndex, not its position in state.Players.
            for (int i = 0; i < state.Players.Count; i++)
                if (state.Players[i].Id == displacedPawn.PlayerId) { teamIndex = state.Players[i].SlotIndex; break; }
            if (teamIndex < 0) { TurnResolver.Log?.Invoke($"[FindClosestFreeSpawn] {displacedPawn.Id}: player not found in state.Players!"); return null; }
            var teamSpawns = state.Map.GetTeamSpawnPoints(teamIndex);
            TurnResolver.Log?.Invoke($"[FindClosestFreeSpawn] {displacedPawn.Id}: teamIndex={teamIndex}, teamSpawns={teamSpawns.Count}, totalSpawnPoints={state.Map.SpawnPoints.Count}");
            if (teamSpawns.Count == 0) return null;
            Position? closest = null;
            int closestDist = int.MaxValue;
            foreach (var spawn in teamSpawns)
            {
                var occupants = state.GetPawnsAt(spawn.Position);
                // Only allies of the displaced pawn block a spawn; an enemy on it does not.
                bool occupied = occupants.Any(o => state.AreAllies(o.PlayerId, displacedPawn.PlayerId));
                if (occupied) continue;
                int dist = displacedPawn.Position.DistanceTo(spawn.Position);
                // Strict < keeps the first spawn in list order when distances are equal.
                if (dist < closestDist) { closestDist = dist; closest = spawn.Position; }
            }
            return closest;
        }

        private bool IsOnTeamSpawn(GameState state, Pawn pawn)
        {
            return IsTeamSpawnTile(state, pawn, pawn.Position);
        }

        private static bool IsTeamSpawnTile(GameState state, Pawn pawn, Position tile)
        {
            if (state.Map == null) return false;
            int teamIndex = -1;
            for (int i = 0; i < state.Players.Count; i++)
                if (state.Players[i].Id == pawn.PlayerId) { teamIndex = state.Players[i].SlotIndex; break; }
            if (teamIndex < 0) return false;
            var teamSpawns = state.Map.GetTeamSpawnPoints(teamIndex);
            foreach (var sp in teamSpawns)
            {
                if (sp.Position == tile) return true;
            }
            return false;
        }

        /// <summary>Scan a single hook direction: find the first alive enemy along it.</summary>
        private void ExecuteHookInDirection(GameState state, Pawn caster, Spell spell, Position direction, SpellExecutionResult result)
        {
            var scan = ScanHook(state, caster, spell, direction);
            if (scan.Hit == null)
                return;
            var landing = FindPullLandingPosition(state, caster, scan.Hit, direction);
            ApplyHookHit(state, caster, spell, scan.Hit, landing, result);
        }

        /// <summary>Première cible vivante et ennemie le long de la direction (null si le tir se perd).
        /// Portée = hauteur de la zone Line (Requin Papicha : 1×3) ou AreaWidth d'un hook en Cross.</summary>
        private struct HookScan { public Pawn Hit; public int HitDistance; public int Reach; }
        private static HookScan ScanHook(GameState state, Pawn caster, Spell spell, Position direction)
        {
            // AreaHeight drives the hook length for Lines (Requin Papicha: 1×3)
            int scan = GetHookScanLength(spell);
            var result = new HookScan();
            for (int dist = 1; dist <= scan; dist++)
            {
                var tile = new Position(
                    caster.Position.X + direction.X * dist,
                    caster.Position.Y + direction.Y * dist);

                // Only IsInBounds ends the scan, so tiles that fail IsValidPosition are still
                // crossed.
                if (!state.IsInBounds(tile))
                    break;
                // Reach is the last in-bounds distance scanned, or 0 when the first tile is
                // already off the map. The clash test relies on it for hooks that caught nothing.
                result.Reach = dist;

                var victims = state.GetPawnsAt(tile);
                foreach (var pawn in victims)
                {
                    // Dead pawns and the caster's allies do not stop the hook; it passes through
                    // them.
                    if (!pawn.IsAlive) continue;
                    if (state.AreAllies(pawn.PlayerId, caster.PlayerId)) continue;
                    result.Hit = pawn;
                    result.HitDistance = dist;
                    return result;
                }
            }
            return result;
        }

        /// <summary>Applique le pull de la cible touchée (révélation si invisible) et émet le déplacement.</summary>
        private static void ApplyHookHit(GameState state, Pawn caster, Spell spell, Pawn hitTarget, Position? landing, SpellExecutionResult result)
        {
            // Révèle un pion invisible avant de le déplacer
            if (hitTarget.HasEffect(StatusEffectType.Invisibility))
            {
                hitTarget.StatusEffects.RemoveAll(e => e.Type == StatusEffectType.Invisibility);
                result.Effects.Add(new RevealEvent
                {
                    PawnId = hitTarget.Id,
                    Position = hitTarget.Position,
                    Reason = "displacement"
                });
            }

            // Pull: move target to the landing position. When no landing exists
            // (e.g. sandwiched), the target stays put.
            var from = hitTarget.Position;
            // A DisplacementEvent is emitted even when From equals To.
            var to = landing ?? hitTarget.Position;
            hitTarget.Position = to;

            result.Effects.Add(new DisplacementEvent
            {
                TargetPawnId = hitTarget.Id,
                CasterId = caster.Id,
                SpellId = spell.Id,
                From = from,
                To = to
            });
        }

        /// <summary>
        /// Must match the direction choice in ExecutePullDisplacement so simultaneous resolution
        /// fires the same hooks.
        /// </summary>
        private static Position[] HookDirections(Pawn caster, Spell spell, Position targetPosition)
        {
            if (spell.SelfTarget && spell.Shape == SpellShape.Cross)
                return new[] { new Position(0, 1), new Position(0, -1), new Position(1, 0), new Position(-1, 0) };
            return new[] { GetCardinalDirection(caster.Position, targetPosition) };
        }

        /// <summary>
        /// Résout tous les effets de déplacement du tour de façon simultanée :
        /// deux hooks ennemis opposés qui se rencontrent s'annulent (clash), les ennemis hookés
        /// sont attirés, puis les cibles des envois aux spawns sont renvoyées en ordre de
        /// distance croissante au lanceur.
        /// </summary>
        public List<SpellExecutionResult> ExecuteDisplacementsSimultaneous(
            GameState state,
            List<(Pawn caster, Spell spell, Position targetPosition)> casts)
        {
            var results = new List<SpellExecutionResult>(casts.Count);
            foreach (var _ in casts) results.Add(new SpellExecutionResult());

            // ── 1. Collecter les hooks + les envois aux spawns ──
            var hooks = new List<(int cast, Position origin, Position dir, HookScan scan, bool blocked)>();
            var spawnHits = new List<(int cast, List<Pawn> victims)>();

            for (int i = 0; i < casts.Count; i++)
            {
                var (caster, spell, targetPosition) = casts[i];
                var tiles = GetAffectedTiles(spell, caster.Position, targetPosition);
                results[i].AffectedTiles = tiles.Where(state.IsValidPosition).ToList();

                if (spell.DisplacementMode == DisplacementMode.SendToSpawn)
                {
                    var victims = new List<Pawn>();
                    foreach (var tile in results[i].AffectedTiles)
                        foreach (var pawn in state.GetPawnsAt(tile))
                            if (state.AreEnemies(pawn.PlayerId, caster.PlayerId)) victims.Add(pawn);
                    // The order comes from pre-move positions. List.Sort is not stable, so victims
                    // at equal distance may come in any order.
                    victims.Sort((a, b) => a.Position.DistanceTo(caster.Position)
                        .CompareTo(b.Position.DistanceTo(caster.Position)));
                    spawnHits.Add((i, victims));
                }
                else
                {
                    foreach (var dir in HookDirections(caster, spell, targetPosition))
                        hooks.Add((i, caster.Position, dir, ScanHook(state, caster, spell, dir), false));
                }
            }

            // ── 2. Hooks qui se croisent : les deux tirs se rencontrent ──
            for (int a = 0; a < hooks.Count; a++)
            {
                for (int b = a + 1; b < hooks.Count; b++)
                {
                    // Hooks from the same cast, such as the four arms of a self-centred Cross,
                    // never clash with one another.
                    if (hooks[a].cast == hooks[b].cast) continue;
                    var (casterA, _, _) = casts[hooks[a].cast];
                    var (casterB, _, _) = casts[hooks[b].cast];
                    if (!state.AreEnemies(casterA.PlayerId, casterB.PlayerId)) continue;
                    // Directions opposées et alignées sur la même ligne
                    if (hooks[b].dir.X != -hooks[a].dir.X || hooks[b].dir.Y != -hooks[a].dir.Y) continue;
                    int dx = hooks[b].origin.X - hooks[a].origin.X;
                    int dy = hooks[b].origin.Y - hooks[a].origin.Y;
                    // This projects B's origin onto A's direction, so it is positive only when B
                    // lies ahead of A. With A at (0,0) firing (1,0) and B at (6,0), forward is 6.
                    int forward = dx * hooks[a].dir.X + dy * hooks[a].dir.Y; // distance de A à B
                    if (forward <= 0) continue;
                    // Rejects origins that are ahead but off the line. B at (6,1) gives forward 6,
                    // but dy is 1 rather than 0.
                    if (dx != hooks[a].dir.X * forward || dy != hooks[a].dir.Y * forward) continue; // pas sur la même ligne
                    // A hook that caught a pawn only travels as far as that pawn. One that missed
                    // travels its whole in-bounds Reach.
                    int reachA = hooks[a].scan.Hit != null ? hooks[a].scan.HitDistance : hooks[a].scan.Reach;
                    int reachB = hooks[b].scan.Hit != null ? hooks[b].scan.HitDistance : hooks[b].scan.Reach;
                    // Each shot has to cover at least half the gap for the two to meet in the
                    // middle. Example: casters 6 tiles apart on one row. If A stops on a pawn at
                    // distance 2 and B scans 3 tiles, 2*2 = 4 < 6, so there is no clash and A's
                    // pull goes ahead. If both reach 3, 6 ≥ 6 and they meet at 3.0.
                    if (reachA * 2 < forward || reachB * 2 < forward) continue; // les tirs ne se rencontrent pas

                    // Hooks are flagged, not removed, so later pairs still test against them. A
                    // hook caught in several clashes gets one HookClashEvent per pair.
                    hooks[a] = (hooks[a].cast, hooks[a].origin, hooks[a].dir, hooks[a].scan, true);
                    hooks[b] = (hooks[b].cast, hooks[b].origin, hooks[b].dir, hooks[b].scan, true);
                    double meet = forward / 2.0;
                    results[hooks[a].cast].Effects.Add(new HookClashEvent
                    {
                        CasterId = casterA.Id, SpellId = casts[hooks[a].cast].spell.Id,
                        OtherCasterId = casterB.Id,
                        From = hooks[a].origin, Direction = hooks[a].dir, MeetDistance = meet
                    });
                    results[hooks[b].cast].Effects.Add(new HookClashEvent
                    {
                        CasterId = casterB.Id, SpellId = casts[hooks[b].cast].spell.Id,
                        OtherCasterId = casterA.Id,
                        From = hooks[b].origin, Direction = hooks[b].dir, MeetDistance = meet
                    });
                }
            }

            // ── 3. Cibles des hooks : attractions pré-calculées simultanément ──
            // un hook bloqué par un clash n'attire aucune cible
            var targets = new List<(int cast, Pawn hit, Position? landing)>();
            // Every landing is computed here before any pawn moves, so all pulls start from the
            // same positions.
            foreach (var h in hooks)
            {
                if (h.blocked || h.scan.Hit == null) continue;
                var (caster, _, _) = casts[h.cast];
                targets.Add((h.cast, h.scan.Hit, FindPullLandingPosition(state, caster, h.scan.Hit, h.dir)));
            }

            var processedIds = new HashSet<string>();
            foreach (var (cast, hit, landing) in targets)
            {
                // When several hooks catch the same pawn, only the first target entry pulls it.
                // Entries follow cast order, so that is the lowest cast index.
                if (!processedIds.Add(hit.Id)) continue; // plusieurs hooks visent la même cible
                var (caster, spell, _) = casts[cast];

                Position? finalLanding = landing;
                // Earlier iterations of this loop have already moved pawns. A landing chosen from
                // the old positions is therefore dropped if a living ally of the hit pawn now
                // stands on it, and the pawn stays put.
                if (finalLanding != null
                    && state.GetPawnsAt(finalLanding.Value).Any(p => p.IsAlive && p.Id != hit.Id
                                                                     && state.AreAllies(p.PlayerId, hit.PlayerId)))
                    finalLanding = null;

                ApplyHookHit(state, caster, spell, hit, finalLanding, results[cast]);
            }

            // ── 4. Envois aux spawns ──
            var sends = new List<(Pawn caster, Spell spell, Pawn enemy, SpellExecutionResult result)>();
            foreach (var (cast, victims) in spawnHits)
            {
                var (caster, spell, _) = casts[cast];
                foreach (var enemy in victims)
                    sends.Add((caster, spell, enemy, results[cast]));
            }
            // Sends run after every pull, so they use the victims' positions after the pulls. The
            // victim lists and their order were fixed in step 1 from positions before any pull.
            SendPawnsToSpawn(state, sends);

            return results;
        }

        /// <summary>
        /// Computes where the hooked target lands: walk from the caster outward along the
        /// direction (dist 1 → dist 2 → ...) up to the target's distance and pick the FIRST valid
        /// tile that is not the target's own tile and holds no enemy of the caster (other than
        /// the target). Returns null when no such tile exists.
        /// </summary>
        public static Position? FindPullLandingPosition(GameState state, Pawn caster, Pawn target, Position direction)
        {
            // Candidates are the tiles 1..maxBack steps out from the caster along direction,
            // nearest first. For a target one step away the only candidate is its own tile, so
            // null is returned and it is not moved.
            int maxBack = target.Position.DistanceTo(caster.Position);
            for (int dist = 1; dist <= maxBack; dist++)
            {
                var candidate = new Position(
                    caster.Position.X + direction.X * dist,
                    caster.Position.Y + direction.Y * dist);

                // Invalid tiles are skipped rather than treated as a wall, so the target can land
                // beyond one.
                if (!state.IsValidPosition(candidate)) continue;
                if (candidate == target.Position) continue; // hasn't moved yet

                var occupants = state.GetPawnsAt(candidate);
                // Allies of the caster never block a landing. Only pawns not allied with the
                // caster do, and the target itself is not counted.
                bool enemyOccupied = occupants.Any(p => p.Id != target.Id && !state.AreAllies(p.PlayerId, caster.PlayerId));
                if (enemyOccupied) continue;
                return candidate;
            }

            return null;
        }

        /// <summary>Returns a unit cardinal vector from `from` toward `to` along the dominant axis.</summary>
        public static Position GetCardinalDirection(Position from, Position to)
        {
            int dx = to.X - from.X;
            int dy = to.Y - from.Y;
            // A zero offset defaults to +Y.
            if (dx == 0 && dy == 0) return new Position(0, 1);
            // Ties go to the vertical axis. (0,0)→(2,2) gives (0,1), while (0,0)→(3,1) gives
            // (1,0).
            if (Math.Abs(dy) >= Math.Abs(dx))
                return new Position(0, dy > 0 ? 1 : -1);
            return new Position(dx > 0 ? 1 : -1, 0);
        }

        // ── Swap ──────────────────────────────────────────────────────────

        // Swap : échange la position du lanceur avec un pion sur la case ciblée.
        // AllyTargetOnly : seul un allié peut être échangé ; sinon un allié est préféré,
        // à défaut n'importe quel pion.
        private void ExecuteSwapSpell(GameState state, Pawn caster, Spell spell, Position targetPosition, SpellExecutionResult result)
        {
            var potentialTargets = state.GetPawnsAt(targetPosition)
                .Where(p => p.IsAlive && p.Id != caster.Id)
                .ToList();

            Pawn target;
            // Without AllyTargetOnly, an ally on the tile is preferred over an enemy.
            if (!spell.AllyTargetOnly)
                target = potentialTargets.FirstOrDefault(p => state.AreAllies(p.PlayerId, caster.PlayerId))
                      ?? potentialTargets.FirstOrDefault();
            else
                target = potentialTargets.FirstOrDefault(p => state.AreAllies(p.PlayerId, caster.PlayerId));

            if (target == null) return;

            var casterPos = caster.Position;
            var targetPos = target.Position;

            // Refuse to swap when the destinations are blocked by another alive allied pawn.
            bool casterPosBlocked = state.Pawns.Any(p =>
                p.IsAlive
                && p.Id != caster.Id
                && p.Id != target.Id
                && p.Position == targetPos
                && state.AreAllies(p.PlayerId, caster.PlayerId));
            bool targetPosBlocked = state.Pawns.Any(p =>
                p.IsAlive
                && p.Id != caster.Id
                && p.Id != target.Id
                && p.Position == casterPos
                && state.AreAllies(p.PlayerId, target.PlayerId));
            if (casterPosBlocked || targetPosBlocked) return;

            caster.Position = targetPos;
            target.Position = casterPos;

            result.Effects.Add(new SwapEvent
            {
                CasterId = caster.Id,
                TargetPawnId = target.Id,
                SpellId = spell.Id,
                CasterFrom = casterPos,
                CasterTo = targetPos,
                TargetFrom = targetPos,
                TargetTo = casterPos
            });

            // These effects land on the swap target, whatever its side.
            if (!spell.EffectOnSelf)
            {
                if (spell.AppliedEffect.HasValue)
                    AddStatusEffect(target, spell.AppliedEffect.Value, spell.AppliedEffectValue, spell.AppliedEffectDuration, spell.Id, caster.Id, result);
                if (spell.AppliedEffect2.HasValue)
                    AddStatusEffect(target, spell.AppliedEffect2.Value, spell.AppliedEffect2Value, spell.AppliedEffect2Duration, spell.Id, caster.Id, result);
                if (spell.AppliedEffect3.HasValue)
                    AddStatusEffect(target, spell.AppliedEffect3.Value, spell.AppliedEffect3Value, spell.AppliedEffect3Duration, spell.Id, caster.Id, result);
            }
        }

        // ── Calcul des tiles affectées ─────────────────────────────────────

        public static List<Position> GetAffectedTiles(Spell spell, Position casterPos, Position targetPos)
        {
            // Only Line and Cone read casterPos; the other shapes are centred on targetPos.
            // Results are not filtered against the map, so callers do that.
            switch (spell.Shape)
            {
                case SpellShape.Line:
                    return GetLineTiles(spell, casterPos, targetPos);
                case SpellShape.Cross:
                    return GetCrossTiles(spell, targetPos);
                case SpellShape.Ring:
                    return GetRingTiles(spell, targetPos);
                case SpellShape.Cone:
                    return GetConeTiles(spell, casterPos, targetPos);
                case SpellShape.Diamond:
                    return GetDiamondTiles(spell, targetPos);
                case SpellShape.Star:
                    return GetStarTiles(spell, targetPos);
                case SpellShape.Rectangle:
                default:
                    return GetRectangleTiles(spell, targetPos);
            }
        }

        private static List<Position> GetRectangleTiles(Spell spell, Position center)
        {
            var tiles = new List<Position>();
            // Even sizes reach one tile further on the positive side: AreaWidth 4 gives dx -1..2.
            // A size of 0 gives an empty loop, since (0-1)/2 is 0 in C# and the maximum becomes
            // -1.
            int halfW = (spell.AreaWidth - 1) / 2;
            int minDx = -halfW;
            int maxDx = minDx + spell.AreaWidth - 1;
            int halfH = (spell.AreaHeight - 1) / 2;
            int minDy = -halfH;
            int maxDy = minDy + spell.AreaHeight - 1;

            for (int dx = minDx; dx <= maxDx; dx++)
                for (int dy = minDy; dy <= maxDy; dy++)
                    tiles.Add(new Position(center.X + dx, center.Y + dy));

            return tiles;
        }

        private static List<Position> GetLineTiles(Spell spell, Position casterPos, Position targetPos)
        {
            var tiles = new List<Position>();

            int forward = spell.AreaHeight;   // length along travel axis
            // Integer halving: widths 2 and 3 both give a 3-wide band, and widths 0 and 1 give a
            // single column.
            int lateral = spell.AreaWidth / 2; // half-width perpendicular to travel

            int dx = targetPos.X - casterPos.X;
            int dy = targetPos.Y - casterPos.Y;

            int fdx, fdy;
            // Same tie rule as GetCardinalDirection. A caster standing on the target gets +Y.
            if (Math.Abs(dy) >= Math.Abs(dx))
            {
                fdx = 0;
                fdy = dy >= 0 ? 1 : -1;
            }
            else
            {
                fdx = dx >= 0 ? 1 : -1;
                fdy = 0;
            }

            int ldx = -fdy;
            int ldy = fdx;

            // The band starts on the target tile (step 0) and runs away from the caster; the
            // caster only sets the direction. Example: AreaHeight 3, AreaWidth 3, caster (0,0),
            // target (0,2) gives rows y = 2..4 with x = -1..1, 9 tiles.
            for (int step = 0; step < forward; step++)
            {
                int bx = targetPos.X + fdx * step;
                int by = targetPos.Y + fdy * step;
                for (int l = -lateral; l <= lateral; l++)
                    tiles.Add(new Position(bx + ldx * l, by + ldy * l));
            }

            return tiles;
        }

        private static List<Position> GetCrossTiles(Spell spell, Position center)
        {
            var tiles = new List<Position>();
            int size = spell.AreaWidth;

            if (!spell.ExcludeCenterFromAoE)
                tiles.Add(center);

            // Tiles come out in rings of increasing distance (+X, −X, +Y, −Y per ring), and
            // HitsFirstEnemyOnly depends on that order. Size 2 with the centre gives 9 tiles.
            for (int i = 1; i <= size; i++)
            {
                tiles.Add(new Position(center.X + i, center.Y));
                tiles.Add(new Position(center.X - i, center.Y));
                tiles.Add(new Position(center.X, center.Y + i));
                tiles.Add(new Position(center.X, center.Y - i));
            }

            return tiles;
        }

        private static List<Position> GetRingTiles(Spell spell, Position center)
        {
            var rect = GetRectangleTiles(spell, center);
            // Only the exact centre is removed. With even sizes the hole sits off the rectangle's
            // geometric middle.
            rect.RemoveAll(t => t.X == center.X && t.Y == center.Y);
            return rect;
        }

        private static List<Position> GetConeTiles(Spell spell, Position casterPos, Position targetPos)
        {
            var tiles = new List<Position>();
            // AreaHeight = forward depth (rows), AreaWidth = spread at first row.
            // At row k: half-spread = (AreaWidth + 2*(k-1)) / 2
            int depth = spell.AreaHeight;
            int spread = spell.AreaWidth;

            int dx = targetPos.X - casterPos.X;
            int dy = targetPos.Y - casterPos.Y;

            int fdx, fdy;
            if (Math.Abs(dy) >= Math.Abs(dx))
            {
                fdx = 0;
                fdy = dy >= 0 ? 1 : -1;
            }
            else
            {
                fdx = dx >= 0 ? 1 : -1;
                fdy = 0;
            }

            int ldx = -fdy;
            int ldy = fdx;

            for (int step = 1; step <= depth; step++)
            {
                // The cone starts one step from the caster, and the target only sets the
                // direction. With AreaWidth 1 and AreaHeight 3, half-spreads are 0, 1, 2, giving
                // rows of 1, 3 and 5 tiles. Even widths round up: AreaWidth 2 already gives 3
                // tiles on the first row.
                int halfSpread = (spread + 2 * (step - 1)) / 2;
                int bx = casterPos.X + fdx * step;
                int by = casterPos.Y + fdy * step;
                for (int l = -halfSpread; l <= halfSpread; l++)
                    tiles.Add(new Position(bx + ldx * l, by + ldy * l));
            }

            return tiles;
        }

        private static List<Position> GetDiamondTiles(Spell spell, Position center)
        {
            var tiles = new List<Position>();
            int size = spell.AreaWidth;

            for (int dx = -size; dx <= size; dx++)
            {
                // Manhattan radius of AreaWidth: size 1 gives 5 tiles, size 2 gives 13. The centre
                // is always included, and ExcludeCenterFromAoE is not consulted.
                int maxDy = size - Math.Abs(dx);
                for (int dy = -maxDy; dy <= maxDy; dy++)
                    tiles.Add(new Position(center.X + dx, center.Y + dy));
            }

            return tiles;
        }

        private static List<Position> GetStarTiles(Spell spell, Position center)
        {
            // The HashSet drops duplicates, but its enumeration order is not specified, so unlike
            // Cross this list is not sorted by distance.
            var tiles = new HashSet<Position>();
            int size = spell.AreaWidth;

            if (!spell.ExcludeCenterFromAoE)
                tiles.Add(center);

            for (int i = 1; i <= size; i++)
            {
                tiles.Add(new Position(center.X + i, center.Y));
                tiles.Add(new Position(center.X - i, center.Y));
                tiles.Add(new Position(center.X, center.Y + i));
                tiles.Add(new Position(center.X, center.Y - i));
                tiles.Add(new Position(center.X + i, center.Y + i));
                tiles.Add(new Position(center.X - i, center.Y + i));
                tiles.Add(new Position(center.X + i, center.Y - i));
                tiles.Add(new Position(center.X - i, center.Y - i));
            }

            return new List<Position>(tiles);
        }
    }
}
