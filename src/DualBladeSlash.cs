/*
 * Casts a dual-wield melee spell and supplies its aim direction. Cast checks the caster and turns
 * her to the direction from AimDirection. It then derives damage, dash length and a speed buff
 * from four attributes, starts the attack animation, sound, effects and spin, cuts enemies in a
 * capsule along the aim, adds the speed effect and dashes. When a controller is active,
 * AimDirection uses MeleeSpellControl, whose static stick direction is only current if its Tick
 * runs every frame. Most steps catch their own exceptions and log them or fall back to zero, so
 * one failing step does not abort the cast.
 */
using System;
using System.Collections.Generic;
using Tableflip;
using Cleverous.Prodigy;
using Cleverous.Prodigy.Input;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using Attribute = Tableflip.Attribute;

namespace GarreRel.FateMeleeSpells
{
    /// <summary>
    /// The dual-wield spell: the caster turns to the aim, spins, cuts every enemy in a capsule along the aim, dashes
    /// forward and gets a short burst of speed. Damage, dash length and the speed burst scale with her stats.
    /// </summary>
    internal static class DualBladeSlash
    {
        /// <summary>Radius of the cut, in yards.</summary>
        internal const float SlashRadius = 3.2f;

        /// <summary>Shortest length of the cut, in yards.</summary>
        internal const float SlashLengthFallback = 4f;

        /// <summary>How long the spin takes, in seconds.</summary>
        internal const float SpinSeconds = 0.3f;

        /// <summary>
        /// ignoreEquipment only skips the dual-wield check; a null or dead caster is still refused.
        /// </summary>
        internal static void Cast(Character caster, MeleeSpellDef def, bool ignoreEquipment = false)
        {
            if (caster == null || !caster.Alive()) return;

            if (!ignoreEquipment && !caster.IsDualWielding)
            {
                MeleeSpellPlugin.Log?.LogInfo("Dual Blade Slash refused: the caster is not dual wielding.");
                return;
            }

            Vector3 aim = AimDirection(caster);
            // The aim is always flat and normalized, because every path in AimDirection and
            // MoveDirection zeroes y and falls back to a unit vector, so the caster only turns
            // about the vertical axis.
            caster.transform.rotation = Quaternion.LookRotation(aim);

            int dexterity = Stat(caster, Attribute.dexterity);
            int dualWield = Stat(caster, Attribute.dualWield);
            int melee = Stat(caster, Attribute.melee);
            int strength = Stat(caster, Attribute.strength);

            // Worked example: Dex 20, dual wield 10, melee 20, strength 10 gives 8 + 18 + 16 + 7 +
            // 4 = 53 damage.
            int damage = Mathf.RoundToInt(8f + 0.9f * dexterity + 1.6f * dualWield + 0.35f * melee + 0.4f * strength);
            // Dex 20 gives 0.45 + 0.4 = 0.85 seconds; the 1.2 cap is reached at Dex 37.5.
            float speedSeconds = Mathf.Clamp(0.45f + 0.02f * dexterity, 0.45f, 1.2f);
            // Dex 20 gives +50%; the cap of 90 is reached at Dex 60.
            int speedPercent = Mathf.Clamp(30 + dexterity, 30, 90);

            // Swing only acts for a Player whose cast and attack timers are both zero, so other
            // casters cut without an animation.
            Swing(caster);

            // player is null for any caster that is not a Player, and the sound, effect and spin
            // calls receive that null as it is.
            Player player = caster as Player;
            MeleeSpellSfx.Play(player);
            MeleeSpellVfx.BeginSelected(player);
            MeleeSpellSpin.Run(player, 360f, SpinSeconds);

            // The dash length is worked out before Strike because it also sets the reach of the
            // cut, which is never shorter than 4 yards. Dex 20 gives a 4.5 yard dash and a 4.5
            // yard capsule.
            float dash = DashDistanceFor(dexterity);
            int hits = Strike(caster, aim, damage, dash);
            // The strike sound plays only when at least one enemy took more than zero damage.
            if (hits > 0) PlayStrikeSound(caster);

            ApplySpeed(caster, speedPercent, speedSeconds);
            Dash(caster, aim, dash);

            MeleeSpellDebug.Pop("Slash " + hits + " hit(s) " + damage + " dmg, aim " +
                                aim.x.ToString("0.0") + "," + aim.z.ToString("0.0"));
            MeleeSpellPlugin.Log?.LogInfo(
                "Dual Blade Slash: " + hits + " hit(s) for " + damage + " damage, aim (" + aim.x.ToString("0.00") +
                ", " + aim.z.ToString("0.00") + "), dash " + dash.ToString("0.0") + "m, +" + speedPercent +
                "% speed for " + speedSeconds.ToString("0.0") + "s (Dex " + dexterity + ", dual wield " + dualWield +
                ").");
        }

        /// <summary>
        /// Returns 0 when the attributes are missing or the lookup throws. With all stats at 0,
        /// Cast uses its floor values: 8 damage, 0.45 s, +30% speed and a 2.5 yard dash.
        /// </summary>
        private static int Stat(Character caster, Attribute attribute)
        {
            try
            {
                return caster.attributes != null
                    ? caster.attributes.GetAttribute(attribute, true, true)
                    : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Where the slash goes: along the stick on a controller; otherwise towards the point under the mouse, or
        /// along the mouse ray where it hits nothing; the way the caster faces as a last resort.
        /// </summary>
        internal static Vector3 AimDirection(Character caster)
        {
            // A controller always wins over the mouse, even when a mouse is plugged in.
            if (MeleeSpellControl.ControllerActive) return MeleeSpellControl.MoveDirection(caster);

            try
            {
                Camera camera = ProdigyCamera.GameCamera != null ? ProdigyCamera.GameCamera : Camera.main;
                Vector2 pointer = Vector2.zero;
                bool havePointer = false;

                try
                {
                    // The Input System mouse is tried first, then the legacy Input.mousePosition.
                    if (Mouse.current != null)
                    {
                        pointer = Mouse.current.position.ReadValue();
                        havePointer = true;
                    }
                }
                catch
                {
                    // No Input System mouse; the legacy input is tried next.
                }

                if (!havePointer)
                {
                    try
                    {
                        pointer = UnityEngine.Input.mousePosition;
                        havePointer = true;
                    }
                    catch
                    {
                        // No legacy input either.
                    }
                }

                if (camera != null && havePointer)
                {
                    Ray ray = camera.ScreenPointToRay(pointer);
                    // The raycast reaches 500 units on all layers and ignores triggers. A hit
                    // within about 0.22 yards of the caster on the ground plane (squared 0.05)
                    // gives no usable direction and falls through to the ray itself.
                    if (Physics.Raycast(ray, out RaycastHit hit, 500f, -1, QueryTriggerInteraction.Ignore))
                    {
                        Vector3 toHit = hit.point - caster.transform.position;
                        toHit.y = 0f;
                        if (toHit.sqrMagnitude > 0.05f) return toHit.normalized;
                    }

                    // When nothing is hit, the point 40 units along the mouse ray is used,
                    // flattened onto the caster's height plane.
                    Vector3 alongRay = ray.origin + ray.direction * 40f - caster.transform.position;
                    alongRay.y = 0f;
                    if (alongRay.sqrMagnitude > 0.05f) return alongRay.normalized;
                }
            }
            catch
            {
                // Fall through to the facing.
            }

            // As a last resort the caster's facing is used, or world forward if she faces straight
            // up or down.
            Vector3 facing = caster.transform.forward;
            facing.y = 0f;
            return facing.sqrMagnitude > 0.001f ? facing.normalized : Vector3.forward;
        }

        private static int Strike(Character caster, Vector3 aim, int damage, float length)
        {
            Vector3 origin = caster.transform.position;
            int hits = 0;

            // The capsule runs from half a yard behind the caster to max(length, 4) yards ahead
            // with radius 3.2, so enemies just behind her or beside her are caught as well.
            Vector3 start = origin - aim * 0.5f;
            Vector3 end = origin + aim * Mathf.Max(length, SlashLengthFallback);

            Collider[] nearby;
            try
            {
                nearby = Physics.OverlapCapsule(start, end, SlashRadius);
            }
            catch
            {
                return 0;
            }

            // A character with several colliders is struck only once, because Add returns false
            // for a repeat.
            var struck = new HashSet<Character>();
            foreach (Collider collider in nearby)
            {
                Character enemy;
                try { enemy = collider.GetComponentInParent<Character>(); }
                catch { continue; }

                // The caster, dead characters and players are skipped.
                if (enemy == null || enemy == caster) continue;
                if (!enemy.Alive() || enemy.IsPlayer() || !struck.Add(enemy)) continue;

                try
                {
                    // Only hits that report more than zero damage are counted.
                    if (MeleeSpellDamage.Hit(caster, enemy, damage) > 0) hits++;
                }
                catch (Exception ex)
                {
                    MeleeSpellPlugin.Log?.LogWarning(
                        "Dual Blade Slash could not damage " + enemy.name + ": " + ex.Message);
                }
            }

            return hits;
        }

        internal static void PlayStrikeSound(Character caster)
        {
            try
            {
                Item weapon = caster.activeWeapon;
                if (weapon != null)
                {
                    weapon.PlayStrikeSound();
                    return;
                }

                MeleeSpellPlugin.Log?.LogInfo("Dual Blade Slash: no active weapon to take the strike sound from.");
            }
            catch (Exception ex)
            {
                MeleeSpellPlugin.Log?.LogWarning("Dual Blade Slash strike sound failed: " + ex.Message);
            }
        }

        private static void ApplySpeed(Character caster, int percent, float seconds)
        {
            try
            {
                // The effect targets the caster herself, with the caster as its source.
                caster.AddEffect(new EffectData
                {
                    name = "DualBladeSlashSpeed",
                    buffType = EffectType.MovementSpeed,
                    value = percent,
                    duration = Mathf.Max(1, Mathf.RoundToInt(seconds)),
                    chance = 100,
                    activationType = ActivationType.Always,
                    target = ItemTarget.Target
                }, 0, caster, -1, true);
            }
            catch (Exception ex)
            {
                MeleeSpellPlugin.Log?.LogWarning("Dual Blade Slash speed buff failed: " + ex.Message);
            }
        }

        private static float DashDistanceFor(int dexterity)
        {
            // Dex 0 gives 2.5 yards and Dex 20 gives 4.5; the 10 yard cap is reached at Dex 75.
            return Mathf.Clamp(2.5f + 0.1f * dexterity, 2.5f, 10f);
        }

        private static float Dash(Character caster, Vector3 aim, float distance)
        {
            try
            {
                Player player = caster as Player;
                // Players get a scripted dash over 0.2 seconds. Other characters are sent a nav
                // destination the same distance along the aim. The distance is returned in both
                // cases, and Cast does not use it.
                if (player != null)
                {
                    MeleeSpellDash.Run(player, aim, distance, 0.2f);
                    return distance;
                }

                Vector3 destination = caster.transform.position + aim * distance;
                caster.SetDestination(destination.x, destination.z);
            }
            catch (Exception ex)
            {
                MeleeSpellPlugin.Log?.LogWarning("Dual Blade Slash dash failed: " + ex.Message);
            }

            return distance;
        }

        internal static void Swing(Character caster)
        {
            Player player = caster as Player;
            if (player == null) return;

            try
            {
                // Does nothing while a cast or attack is still timing out, so it does not cut into
                // it.
                if (caster.castTimer > 0f || caster.attackTimer > 0f) return;

                // The current attack is closed, a new one is picked and then started, in that
                // order.
                player.AttackDone();
                caster.SelectAttack();
                player.StartAttack();

                Item weapon = caster.activeWeapon;
                if (weapon != null) weapon.PlayAttackSound();
            }
            catch (Exception ex)
            {
                MeleeSpellPlugin.Log?.LogWarning("Dual Blade Slash animation failed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Aiming for the melee spells when the player is using a controller instead of the mouse: the spells fire along
    /// the last direction of the movement stick.
    /// </summary>
    internal static class MeleeSpellControl
    {
        /// <summary>
        /// Zero while no controller is active; otherwise it is the last stick direction that passed
        /// the dead zone.
        /// </summary>
        private static Vector3 lastMove;
        private static float lastMoveAt;

        /// <summary>True when the game's input broker has handed control to a game controller.</summary>
        internal static bool ControllerActive
        {
            get
            {
                try
                {
                    // Scenes without an InputBroker count as having no controller.
                    if (!SingletonBehaviour<InputBroker>.InstanceExists()) return false;
                    return SingletonBehaviour<InputBroker>.Instance.LocalInputBehavior ==
                           InputBroker.InputBehavior.KeyboardController;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>Keeps the last stick direction; needs to be called every frame.</summary>
        internal static void Tick()
        {
            try
            {
                if (!ControllerActive)
                {
                    // Clearing the direction on leaving controller mode means an old stick
                    // direction is not reused when the controller comes back.
                    lastMove = Vector3.zero;
                    return;
                }

                Vector3 move = SingletonBehaviour<InputBroker>.Instance.Move;
                move.y = 0f;
                // The dead zone is a stick magnitude of 0.05 (squared 0.0025). Below it lastMove
                // is left as it was, so letting go of the stick keeps the last direction.
                if (move.sqrMagnitude > 0.0025f)
                {
                    lastMove = move.normalized;
                    lastMoveAt = Time.unscaledTime;
                }
            }
            catch
            {
                // The broker is not there in every scene.
            }
        }

        /// <summary>
        /// The last stick direction while a controller is active; otherwise the way the caster faces, flat on the
        /// ground.
        /// </summary>
        internal static Vector3 MoveDirection(Character caster)
        {
            // Before the stick has moved at all, this falls back to the caster's flattened facing.
            if (ControllerActive && lastMove.sqrMagnitude > 0.001f) return lastMove;
            Vector3 facing = caster != null ? caster.transform.forward : Vector3.forward;
            facing.y = 0f;
            return facing.sqrMagnitude > 0.001f ? facing.normalized : Vector3.forward;
        }
    }
}
