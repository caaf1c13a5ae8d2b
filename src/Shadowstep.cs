/*
 * Teleports the caster to a ground point, then briefly raises its damage and the damage it takes.
 * On mouse and keyboard the point is under the cursor; on a controller it lies 10 m along the
 * movement direction. Cast finds the point with GroundPoint and snaps it to the navmesh within
 * LandingSearchRadius. It moves the caster with Move, plays effects and calls ApplyBuffs.
 * ApplyBuffs adds both effects and passes their removal to a ShadowstepBuffs component on the
 * caster. That component keeps one end time per effect and checks them every frame in a single
 * coroutine. A recast extends those times rather than starting a second coroutine.
 */
using System.Collections;
using Cleverous.Prodigy;
using Tableflip;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace GarreRel.FateMeleeSpells
{
    internal static class Shadowstep
    {
        internal const float DamageBonusSeconds = 1f;
        internal const float DefencePenaltySeconds = 2f;
        internal const int DamageBonusPercent = 200;
        internal const int DefencePenaltyPercent = 50;
        /// <summary>
        /// How far NavMesh.SamplePosition may look from the chosen point for a walkable landing
        /// spot.
        /// </summary>
        internal const float LandingSearchRadius = 4f;
        /// <summary>
        /// Controller casts land this far along the movement direction, before navmesh snapping.
        /// </summary>
        internal const float ControllerTeleportDistance = 10f;
        internal const string DamageEffectName = "MELEESPELLSHADOWSTEPDAMAGE";
        internal const string DefenceEffectName = "MELEESPELLSHADOWSTEPDEFENCE";

        /// <summary>
        /// Runs the same point search as Cast and discards the point, so it can test whether a cast
        /// would find a target.
        /// </summary>
        internal static bool HasGroundTarget(Character caster)
        {
            return GroundPoint(caster, out _);
        }

        internal static void Cast(Character caster, MeleeSpellDef def)
        {
            if (caster == null || !caster.Alive()) return;

            if (!GroundPoint(caster, out Vector3 target))
            {
                MeleeSpellDebug.Pop(MeleeSpellControl.ControllerActive
                    ? "Melee Spells: Shadowstep needs a movement direction"
                    : "Melee Spells: Shadowstep needs ground under the cursor");
                return;
            }

            // The landing spot is the nearest navmesh point within 4 m of the target. If none
            // exists there, the cast stops before anything moves.
            if (!NavMesh.SamplePosition(target, out NavMeshHit hit,
                                        LandingSearchRadius, NavMesh.AllAreas))
            {
                MeleeSpellDebug.Pop("Melee Spells: Shadowstep cannot reach there");
                MeleeSpellPlugin.Log?.LogInfo(
                    "Shadowstep refused: no navmesh within " + LandingSearchRadius
                    + " m of " + target + ".");
                return;
            }

            // Recorded before moving, for the departure effect and the distance in the log.
            Vector3 from = caster.transform.position;
            if (!Move(caster, hit.position))
            {
                MeleeSpellDebug.Pop("Melee Spells: Shadowstep cannot reach there");
                return;
            }

            MeleeSpellVfx.Poof(from, "shadowstep departure");
            MeleeSpellVfx.Poof(hit.position, "shadowstep landing");
            ApplyBuffs(caster);
            MeleeSpellSfx.PlayTeleport(caster);
            MeleeSpellSfx.PlayPoof(caster);
            MeleeSpellDebug.Pop("Shadowstep");
            MeleeSpellPlugin.Log?.LogInfo(
                "Shadowstep: " + from.ToString("0.0") + " -> " + hit.position.ToString("0.0")
                + " (" + Vector3.Distance(from, hit.position).ToString("0.0") + " m), damage x3 for "
                + DamageBonusSeconds + "s, +" + DefencePenaltyPercent
                + "% damage taken for " + DefencePenaltySeconds + "s.");
        }

        /// <summary>Controller casters aim along their movement direction; otherwise the cursor is cast onto
        /// the ground, falling back to a flat plane at the caster's height.</summary>
        internal static bool GroundPoint(Character caster, out Vector3 point)
        {
            // Stays at zero whenever the method returns false.
            point = Vector3.zero;

            if (MeleeSpellControl.ControllerActive)
            {
                if (caster == null) return false;
                Vector3 direction = MeleeSpellControl.MoveDirection(caster);
                point = caster.transform.position + direction * ControllerTeleportDistance;
                // The point is kept at the caster's own height; the navmesh sampling in Cast then
                // finds the floor.
                point.y = caster.transform.position.y;
                return true;
            }

            try
            {
                // Prefers the game's own camera and falls back to Camera.main.
                Camera camera = ProdigyCamera.GameCamera != null ? ProdigyCamera.GameCamera : Camera.main;
                if (camera == null || caster == null) return false;

                Vector2 pixel = Vector2.zero;
                bool haveMouse = false;
                // Reads the pointer through the new Input System first, then the legacy Input
                // class. If neither works, there is no point.
                try
                {
                    if (Mouse.current != null)
                    {
                        pixel = Mouse.current.position.ReadValue();
                        haveMouse = true;
                    }
                }
                catch { }
                if (!haveMouse)
                {
                    try { pixel = UnityEngine.Input.mousePosition; haveMouse = true; }
                    catch { }
                }
                if (!haveMouse) return false;

                var ray = camera.ScreenPointToRay(pixel);

                // Hits the first non-trigger collider on any layer within 500 m.
                if (Physics.Raycast(ray, out RaycastHit hit, 500f, ~0, QueryTriggerInteraction.Ignore))
                {
                    point = hit.point;
                    return true;
                }

                // When the ray hits nothing, it is intersected with a horizontal plane at the
                // caster's height.
                var ground = new Plane(Vector3.up, new Vector3(0f, caster.transform.position.y, 0f));
                if (ground.Raycast(ray, out float enter))
                {
                    point = ray.GetPoint(enter);
                    return true;
                }
            }
            catch (System.Exception e)
            {
                MeleeSpellPlugin.Log?.LogWarning("Shadowstep could not read the cursor: " + e.Message);
            }
            return false;
        }

        private static bool Move(Character caster, Vector3 landing)
        {
            try
            {
                // An active agent on the navmesh is moved with Warp after its path is cleared, so
                // it does not walk back along the old route. Otherwise the transform is set
                // directly.
                var nav = caster.GetComponent<NavMeshAgent>();
                if (nav != null && nav.enabled && nav.isOnNavMesh)
                {
                    nav.ResetPath();
                    if (nav.Warp(landing))
                    {
                        nav.isStopped = false;
                        return true;
                    }
                    // A refused warp fails the cast, so no effects or buffs are applied.
                    MeleeSpellPlugin.Log?.LogWarning("Shadowstep: the agent refused to warp to " + landing + ".");
                    return false;
                }

                caster.transform.position = landing;
                return true;
            }
            catch (System.Exception e)
            {
                MeleeSpellPlugin.Log?.LogWarning("Shadowstep could not move the caster: " + e.Message);
                return false;
            }
        }

        private static void ApplyBuffs(Character caster)
        {
            // Both effects are added at the caster's level, then the timers start. An exception
            // skips every step after it.
            try
            {
                caster.AddEffect(Buff(DamageEffectName,
                                      EffectType.AttributeDamageMultiplier,
                                      DamageBonusPercent),
                                 caster.Level, caster, -1, true);
                caster.AddEffect(Buff(DefenceEffectName,
                                      EffectType.DamageInflictedMultiplier,
                                      DefencePenaltyPercent),
                                 caster.Level, caster, -1, true);
                ShadowstepBuffs.Run(caster,
                                    DamageBonusSeconds,
                                    DefencePenaltySeconds);
            }
            catch (System.Exception e)
            {
                MeleeSpellPlugin.Log?.LogWarning("Shadowstep could not apply its buffs: " + e.Message);
            }
        }

        /// <summary>
        /// Builds an exclusive stat-type effect on the caster. Its removal is handled by
        /// ShadowstepBuffs rather than by this data.
        /// </summary>
        private static EffectData Buff(string name, EffectType type, int value)
        {
            return new EffectData
            {
                name = name,
                exclusive = true,
                activationType = ActivationType.Stat,
                buffType = type,
                target = ItemTarget.Self,
                duration = -1000,
                value = value,
            };
        }
    }

    /// <summary>Removes the Shadowstep effects once their timers run out.</summary>
    internal sealed class ShadowstepBuffs : MonoBehaviour
    {
        /// <summary>
        /// A single component serves each caster. An end time of 0 means that effect is already
        /// cleared.
        /// </summary>
        private Character caster;
        private float damageEndsAt;
        private float defenceEndsAt;
        private bool running;

        internal static void Run(Character caster, float damageSeconds, float defenceSeconds)
        {
            if (caster == null) return;
            try
            {
                // An existing component is reused, so repeated casts share one set of timers.
                var runner = caster.GetComponent<ShadowstepBuffs>();
                if (runner == null) runner = caster.gameObject.AddComponent<ShadowstepBuffs>();
                runner.Begin(caster, damageSeconds, defenceSeconds);
            }
            catch (System.Exception e)
            {
                MeleeSpellPlugin.Log?.LogWarning("Shadowstep could not start its timers: " + e.Message);
            }
        }

        private void Begin(Character target, float damageSeconds, float defenceSeconds)
        {
            caster = target;
            float now = Time.time;
            // Max keeps the later end time, and each duration is at least 0.1 s. Example: damage
            // ends at 10.5 and a recast at 10.0 with 1 s moves it to 11.0.
            damageEndsAt = Mathf.Max(damageEndsAt, now + Mathf.Max(0.1f, damageSeconds));
            defenceEndsAt = Mathf.Max(defenceEndsAt, now + Mathf.Max(0.1f, defenceSeconds));
            // The running flag prevents a second coroutine while one is still polling.
            if (!running) StartCoroutine(Tick());
        }

        private IEnumerator Tick()
        {
            running = true;
            // Runs until both effects are cleared or the caster is gone.
            while (caster != null && (damageEndsAt > 0f || defenceEndsAt > 0f))
            {
                // Each effect is removed once, when its own time passes, and its end time is then
                // reset to 0.
                if (damageEndsAt > 0f && Time.time >= damageEndsAt)
                {
                    Remove(Shadowstep.DamageEffectName);
                    damageEndsAt = 0f;
                }
                if (defenceEndsAt > 0f && Time.time >= defenceEndsAt)
                {
                    Remove(Shadowstep.DefenceEffectName);
                    defenceEndsAt = 0f;
                }
                yield return null;
            }
            running = false;
        }

        /// <summary>
        /// Deactivating the caster stops the coroutine without ending it, so the next cast starts a
        /// new one.
        /// </summary>
        private void OnDisable()
        {
            // Without this reset, running would stay true after the component is disabled, and
            // Begin would never start Tick again.
            running = false;
        }

        /// <summary>
        /// Removes the named effect while the caster still exists, and logs any failure.
        /// </summary>
        private void Remove(string name)
        {
            try { if (caster != null) caster.RemoveEffect(name); }
            catch (System.Exception e)
            {
                MeleeSpellPlugin.Log?.LogWarning("Shadowstep could not clear " + name + ": " + e.Message);
            }
        }
    }
}
