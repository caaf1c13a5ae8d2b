/*
 * Supplies the bodies Harmony runs around the game's cast pipeline for spells whose spellName
 * starts with MeleeSpell_. BeforeCast screens TryCastCurrentSpell against the catalog entry's
 * requirements and a per-spell ready time. When it refuses, it logs, optionally shows a popup, and
 * resumes the player's walk. AfterCastAccepted blocks the same spell for its cast time.
 * BeforeComplete replaces CompleteSpell: it checks again, stamps the full cooldown, charges mana
 * and stamina through reflection, and hands off to Begin. Begin dispatches by name to each spell's
 * own class. ReadyAt, keyed by spellName, is the state these steps share.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Tableflip;
using UnityEngine;

namespace GarreRel.FateMeleeSpells
{
    // The game database holds only an empty metadata shell for each spell;
    // the casts run the packaged implementation.
    internal static class MeleeSpellRuntime
    {
        /// <summary>
        /// One timestamp for every caller, so all entry messages share a single throttle.
        /// </summary>
        private static float lastEntryLog;

        /// <summary>
        /// Drops any message within 0.5 s of the last one logged, whatever its text. If one is
        /// logged at 10.0, a call at 10.3 is dropped and one at 10.6 is logged.
        /// </summary>
        internal static void EntryLog(string text)
        {
            if (Time.unscaledTime - lastEntryLog < 0.5f)
            {
                return;
            }

            lastEntryLog = Time.unscaledTime;
            MeleeSpellPlugin.Log?.LogInfo(text);
        }

        private static string Name(SpellData spell)
        {
            // Falls back to the Unity object name when spellName is null, and to "none" for no
            // spell.
            return spell != null ? spell.spellName ?? spell.name : "none";
        }

        // Resolve back to the catalogue entry by the spell's spellName.
        internal static MeleeSpellDef DefOf(SpellData spell)
        {
            if (spell == null || spell.spellName == null)
            {
                return null;
            }

            foreach (MeleeSpellDef def in SpellCatalog.Spells)
            {
                if (def.Id == spell.spellName)
                {
                    return def;
                }
            }

            return null;
        }

        internal static bool IsOurs(SpellData spell)
        {
            // Ordinal and case-sensitive. A spell can pass this without a catalog entry; DefOf
            // then returns null.
            return spell != null
                && spell.spellName != null
                && spell.spellName.StartsWith("MeleeSpell_", StringComparison.Ordinal);
        }

        // Runs before the game's TryCastCurrentSpell. Returning false stops the original
        // from queuing, so our behaviour cannot be fought by the base spell's.
        internal static bool BeforeCast(Character __instance, ref bool __result)
        {
            EntryLog(
                "gate entered: active=" +
                Name(__instance?.GetActiveSpell));
            if (!MeleeSpellPlugin.ModEnabled || __instance == null)
            {
                // Returning true lets the game's original method run unchanged.
                return true;
            }

            SpellData spell = __instance.GetActiveSpell;
            if (!IsOurs(spell))
            {
                return true;
            }

            // Refuse the cast up front, before the game queues it.
            MeleeSpellDef eligibilityDef = DefOf(spell);
            if (eligibilityDef != null && !eligibilityDef.Implemented)
            {
                return Refuse(__instance, spell.spellName + " refused: no behaviour yet.",
                    "Melee Spells: " + eligibilityDef.DisplayName + " cannot be cast yet", ref __result);
            }
            if (eligibilityDef != null && eligibilityDef.RequiresDualWield
                && !__instance.IsDualWielding)
            {
                return Refuse(__instance, spell.spellName + " refused: not dual wielding.",
                    "Melee Spells: " + eligibilityDef.DisplayName + " needs a weapon in each hand", ref __result);
            }
            if (eligibilityDef != null && eligibilityDef.RequiresShield
                && !AegisStance.HasShield(__instance))
            {
                return Refuse(__instance, spell.spellName + " refused: no shield equipped.",
                    "Melee Spells: " + eligibilityDef.DisplayName + " needs a shield in the off-hand", ref __result);
            }
            if (eligibilityDef != null && eligibilityDef.RequiresSpearOrPolearm
                && !PiercingStep.HasSpearOrPolearm(__instance))
            {
                return Refuse(__instance, spell.spellName + " refused: no spear or polearm equipped.",
                    PiercingStep.RefusalText(__instance), ref __result);
            }
            if (eligibilityDef != null && eligibilityDef.RequiresWhirlingWeapon
                && !WhirlingMaelstrom.HasEligibleWeapon(__instance))
            {
                return Refuse(__instance, spell.spellName + " refused: no eligible melee weapon.",
                    WhirlingMaelstrom.RefusalText(__instance), ref __result);
            }
            if (eligibilityDef != null && eligibilityDef.RequiresReturningWeapon
                && !ReturningThrow.HasEligibleWeapon(__instance))
            {
                return Refuse(__instance, spell.spellName + " refused: unsuitable right-hand weapon.",
                    ReturningThrow.RefusalText(__instance), ref __result);
            }
            if (eligibilityDef != null && eligibilityDef.RequiresReturningWeapon
                && ReturningThrow.InFlight(__instance))
            {
                // Refused without a popup; only the log records it.
                return Refuse(__instance, spell.spellName + " refused: the weapon is still in flight.",
                    null, ref __result);
            }
            if (eligibilityDef != null && eligibilityDef.Id == "MeleeSpell_Shadowstep"
                && !Shadowstep.HasGroundTarget(__instance))
            {
                return Refuse(__instance, spell.spellName + " refused: no ground under the cursor.",
                    "Melee Spells: Shadowstep needs ground under the cursor", ref __result);
            }

            float notBefore;
            // ReadyAt holds either the cast-time stamp from AfterCastAccepted or the full cooldown
            // from BeforeComplete, whichever was written last.
            if (ReadyAt.TryGetValue(spell.spellName, out notBefore) && Time.time < notBefore)
            {
                return Refuse(__instance, spell.spellName + " refused: on cooldown for " +
                    (notBefore - Time.time).ToString("0.00") + "s.", null, ref __result);
            }

            return true;
        }

        /// <summary>
        /// Sets __result to false, so the caller sees a failed cast, and returns false so the
        /// original is skipped.
        /// </summary>
        private static bool Refuse(Character caster, string log, string pop, ref bool result)
        {
            MeleeSpellPlugin.Log?.LogInfo(log);
            if (pop != null)
            {
                MeleeSpellDebug.Pop(pop);
            }

            ResumeWalking(caster);
            result = false;
            return false;
        }

        // A refused activation must not strand the player: while the input is in
        // locomotion, send the walk on to the agent's current destination again.
        internal static void ResumeWalking(Character caster)
        {
            try
            {
                // Acts only for the player, only in locomotion input mode, and only with an
                // enabled NavMeshAgent standing on the navmesh.
                if (caster == null || !caster.IsPlayer())
                {
                    return;
                }

                Cleverous.Prodigy.Input.InputBroker broker =
                    SingletonBehaviour<Cleverous.Prodigy.Input.InputBroker>.Instance;
                if (broker == null
                    || broker.LocalInputBehavior
                        != Cleverous.Prodigy.Input.InputBroker.InputBehavior.locomotion)
                {
                    return;
                }

                UnityEngine.AI.NavMeshAgent agent = caster.GetComponent<UnityEngine.AI.NavMeshAgent>();
                if (agent == null || !agent.enabled || !agent.isOnNavMesh)
                {
                    return;
                }

                Vector3 destination = agent.destination;
                // Only a real clicked destination: no act of the player is discarded.
                if ((destination - caster.transform.position).sqrMagnitude < 0.25f)
                {
                    return;
                }

                // Sent through the input broker rather than straight to the NavMeshAgent.
                broker.SetMoveDestination(destination);
            }
            catch (Exception exception)
            {
                MeleeSpellPlugin.Log?.LogWarning(
                    "Could not resume the walk after a refused cast: " + exception.Message);
            }
        }

        /// <summary>
        /// Runs after the original and acts only when it reported success.
        /// </summary>
        internal static void AfterCastAccepted(Character __instance, bool __result)
        {
            if (!__result || __instance == null || !MeleeSpellPlugin.ModEnabled)
            {
                return;
            }

            SpellData spell = __instance.GetActiveSpell;
            if (!IsOurs(spell))
            {
                return;
            }

            MeleeSpellDef def = DefOf(spell);
            MeleeSpellPlugin.Log?.LogInfo("Cast accepted: " + spell.spellName
                + " (castTime " + spell.castTime.ToString("0.00") + ")");
            if (def != null)
            {
                // The spell is held for its cast time, and the completion stamps the full cooldown.
                // For example, CastTime 1.2 holds it 1.2 s, so a completion at 1.2 s still runs.
                ReadyAt[spell.spellName] = Time.time + def.CastTime;
            }
        }

        // Mana and stamina are charged when the spell actually runs,
        // not at cast(choosing a spell must not cost anything).

        private static readonly Dictionary<string, float> ReadyAt = new Dictionary<string, float>();

        /// <summary>
        /// Private Character methods looked up once. If one is missing, Charge skips that cost and
        /// DrainMana returns without draining.
        /// </summary>
        private static readonly MethodInfo ModifyMana =
            typeof(Character).GetMethod("ModifyMana", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo ModifyStamina =
            typeof(Character).GetMethod("ModifyStamina", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Charges only positive costs, passing them as negative floats. An exception is logged and
        /// does not stop the cast.
        /// </summary>
        private static void Charge(Character caster, MeleeSpellDef def)
        {
            try
            {
                if (def.Mana > 0)
                {
                    ModifyMana?.Invoke(caster, new object[] { -(float)def.Mana });
                }

                if (def.Stamina > 0)
                {
                    ModifyStamina?.Invoke(caster, new object[] { -(float)def.Stamina });
                }
            }
            catch (Exception exception)
            {
                MeleeSpellPlugin.Log?.LogWarning("Could not charge " + def.DisplayName + ": " + exception.Message);
            }
        }

        // Drains a fixed amount of mana from the caster on a hit.
        internal static void DrainMana(Character caster, int amount)
        {
            // Ignores a null caster and any amount of zero or less.
            if (caster == null || amount <= 0 || ModifyMana == null)
            {
                return;
            }

            try
            {
                ModifyMana.Invoke(caster, new object[] { -(float)amount });
            }
            catch (Exception ex)
            {
                MeleeSpellPlugin.Log?.LogWarning("Could not drain hit mana: " + ex.Message);
            }
        }

        // Runs before the game's CompleteSpell. For our spells the requirements are
        // checked again, the cooldown starts, the cost is charged and the packaged
        // behaviour runs; the original never does.
        internal static bool BeforeComplete(Character __instance, SpellData overrideSpell)
        {
            EntryLog(
                "CompleteSpell prefix entered: active=" + Name(__instance?.GetActiveSpell) +
                ", override=" + Name(overrideSpell) +
                ", caster type=" + (__instance != null ? __instance.GetType().FullName : "none"));
            if (!MeleeSpellPlugin.ModEnabled || __instance == null)
            {
                return true;
            }

            // An override spell takes precedence over the active one.
            SpellData spell = overrideSpell != null ? overrideSpell : __instance.GetActiveSpell;
            if (!IsOurs(spell))
            {
                return true;
            }

            MeleeSpellDef def = DefOf(spell);
            if (def == null || !def.Implemented)
            {
                // Every failure below also returns false, so for a MeleeSpell_ spell the original
                // CompleteSpell never runs, even when nothing is cast.
                return false;
            }

            if (def.RequiresDualWield && !__instance.IsDualWielding)
            {
                return false;
            }

            if (def.RequiresShield && !AegisStance.HasShield(__instance))
            {
                return false;
            }

            if (def.RequiresSpearOrPolearm && !PiercingStep.HasSpearOrPolearm(__instance))
            {
                return false;
            }

            if (def.RequiresWhirlingWeapon && !WhirlingMaelstrom.HasEligibleWeapon(__instance))
            {
                return false;
            }

            if (def.RequiresReturningWeapon
                && (!ReturningThrow.HasEligibleWeapon(__instance) || ReturningThrow.InFlight(__instance)))
            {
                return false;
            }

            if (def.RequiresWhirlingWeapon)
            {
                // Recorded once the requirements pass, before the cooldown check, so it is set
                // even if the cooldown then stops the cast.
                WhirlingMaelstrom.lastCompleteCall = Time.time;
            }

            float notBefore;
            // AfterCastAccepted stamped Time.time + CastTime. A completion at exactly that moment
            // fails Time.time < notBefore and goes ahead.
            if (ReadyAt.TryGetValue(spell.spellName, out notBefore) && Time.time < notBefore)
            {
                return false;
            }

            // Cooldown 3 with CastTime 1.2 gives a ready time 3 s away; Cooldown 0.5 with CastTime
            // 1.2 gives 1.2 s, so the lock never ends before the cast time.
            ReadyAt[spell.spellName] = Time.time + Mathf.Max(def.Cooldown, def.CastTime);
            MeleeSpellDebug.Pop(def.DisplayName + " cast");
            // Runs after the cooldown is stamped, so it only runs for a cast that has cleared the
            // cooldown check.
            Charge(__instance, def);
            MeleeSpellPlugin.Log?.LogInfo("Casting " + def.DisplayName + " for "
                + (__instance.IsPlayer() ? "the player" : __instance.name)
                + ": paid " + def.Mana + " mana / " + def.Stamina + " stamina, cooldown "
                + (ReadyAt[spell.spellName] - Time.time).ToString("0.00") + "s.");
            Begin(spell, __instance);
            return false;
        }

        /// <summary>
        /// Still dispatches when no catalog entry exists; a null def is passed on to the spell
        /// class.
        /// </summary>
        internal static void Begin(SpellData spell, Character caster)
        {
            if (caster == null || spell == null)
            {
                return;
            }

            MeleeSpellDef def = DefOf(spell);
            MeleeSpellPlugin.Log?.LogInfo("CompleteSpell reached for " + spell.spellName
                + " (caster " + (caster.IsPlayer() ? "player" : caster.name) + ").");
            if (def != null && !def.Implemented)
            {
                return;
            }

            // Dispatches on literal names, so each catalog Id with a behaviour needs a matching
            // case here; any other name is only logged.
            switch (spell.spellName)
            {
                case "MeleeSpell_DualBladeSlash":
                    DualBladeSlash.Cast(caster, def, false);
                    return;
                case "MeleeSpell_AegisStance":
                    AegisStance.Begin(caster);
                    return;
                case "MeleeSpell_PiercingStep":
                    PiercingStep.Cast(caster, def, false);
                    return;
                case "MeleeSpell_Shadowstep":
                    Shadowstep.Cast(caster, def);
                    return;
                case "MeleeSpell_WhirlingMaelstrom":
                    WhirlingMaelstrom.Start(caster);
                    return;
                case "MeleeSpell_ReturningEdge":
                    ReturningThrow.Cast(caster, def);
                    return;
                default:
                    MeleeSpellPlugin.Log?.LogInfo(spell.spellName + ": no behaviour implemented yet.");
                    return;
            }
        }
    }
}
