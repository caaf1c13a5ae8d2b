/*
 * Implements a spear or polearm charge. Cast checks the weapon and derives damage, dash time and
 * range from the caster's attributes. It then either strikes once, for non-player casters, or
 * hands off to PiercingStepDrill. The drill is a component on the player that moves the body along
 * a steerable heading over the dash time. It calls Strike at the start, every TickSeconds, and
 * once more with knock-back at the end. Strike is a capsule overlap in front of the caster that
 * damages each living non-player character once per call, and Stat feeds every formula.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Cleverous.Prodigy;
using Tableflip;
using UnityEngine;
using UnityEngine.AI;
using Attribute = Tableflip.Attribute;

namespace GarreRel.FateMeleeSpells;

internal static class PiercingStep
{
    /// <summary>
    /// Dash duration starts at 0.40 s and grows by 0.01 s per weapon skill point up to 1.2 s, which
    /// is reached at skill 80; skill 10 gives 0.5 s.
    /// </summary>
    internal const float DashSecondsBase = 0.40f;
    internal const float DashSecondsPerSkill = 0.01f;
    internal const float DashSecondsMax = 1.2f;
    /// <summary>
    /// This is the fastest rate at which the drill's heading may turn toward the current aim.
    /// </summary>
    internal const float TurnDegreesPerSecond = 540f;
    internal const float TickSeconds = 0.1f;
    /// <summary>
    /// These are the radius and forward reach of the capsule that Strike tests against.
    /// </summary>
    internal const float HitRadius = 1.6f;
    internal const float HitLength = 2.2f;
    internal const float KnockbackForce = 8f;

    /// <summary>
    /// Any exception while reading the weapon counts as not holding one.
    /// </summary>
    internal static bool HasSpearOrPolearm(Character caster)
    {
        try
        {
            if (caster == null || caster.activeWeapon == null)
            {
                return false;
            }
            ItemType type = caster.activeWeapon.itemType;
            return type == ItemType.Spear || type == ItemType.Polearm;
        }
        catch
        {
            return false;
        }
    }

    internal static string RefusalText(Character caster)
    {
        // A staff gets its own message so the refusal names the wrong weapon type.
        if (caster != null && caster.activeWeapon != null
            && caster.activeWeapon.itemType == ItemType.Staff)
        {
            return "Melee Spells: Piercing Step cannot use a staff, only a spear or polearm";
        }
        return "Melee Spells: Piercing Step needs a spear or polearm";
    }

    internal static void Cast(Character caster, MeleeSpellDef def, bool ignoreEquipment = false)
    {
        if (caster == null || !caster.Alive())
        {
            return;
        }

        // ignoreEquipment skips the weapon check. In that case weaponType may be None, and the
        // spear skill is used.
        if (!ignoreEquipment && !HasSpearOrPolearm(caster))
        {
            MeleeSpellPlugin.Log?.LogInfo("Piercing Step refused: no spear or polearm in the active hand.");
            return;
        }

        Vector3 aim = DualBladeSlash.AimDirection(caster);
        // The caster is turned to face the aim before the swing animation starts.
        caster.transform.rotation = Quaternion.LookRotation(aim);
        int dexterity = Stat(caster, Attribute.Dexterity);
        ItemType weaponType = caster.activeWeapon != null ? caster.activeWeapon.itemType : ItemType.None;
        // A polearm scales with the polearm skill; anything else, including no weapon, uses the
        // spear skill.
        Attribute keyAttribute = weaponType == ItemType.Polearm ? Attribute.SkillPolearm : Attribute.SkillSpear;
        int weaponSkill = Stat(caster, keyAttribute);
        int strength = Stat(caster, Attribute.Strength);
        float dashSeconds = DashSecondsFor(weaponSkill);
        // This is the damage per strike. For example, Dex 20, skill 10 and Str 20 give 1 + 3 + 2 +
        // 1 = 7.
        int tickDamage = Mathf.RoundToInt(1f + 0.15f * dexterity + 0.2f * weaponSkill + 0.05f * strength);
        // Range is 2.5 m plus 0.1 m per Dex point, held between 2.5 and 10 m. Dex 30 gives 5.5 m,
        // and any Dex from 75 up reaches the cap.
        float travelRange = Mathf.Clamp(2.5f + TickSeconds * dexterity, 2.5f, 10f);

        DualBladeSlash.Swing(caster);

        Player attacker = caster as Player;
        MeleeSpellSfx.PlaySpear(attacker);

        // Without a player body there is no drill: a single strike with knock-back.
        if (attacker == null)
        {
            if (Strike(caster, aim, tickDamage, true) > 0)
            {
                DualBladeSlash.PlayStrikeSound(caster);
            }
            return;
        }

        // The drill runs over the following frames, so the log below is written when it starts,
        // not when it ends.
        PiercingStepDrill.Run(attacker, aim, travelRange, dashSeconds, TurnDegreesPerSecond, tickDamage);
        MeleeSpellDebug.Pop("Piercing Step");

        string form = weaponType == ItemType.Polearm ? "polearm" : "spear";
        MeleeSpellPlugin.Log?.LogInfo($"Piercing Step: {form} drill for {dashSeconds:0.00}s (skill-scaled), {tickDamage} damage every {TickSeconds:0.00}s, aim ({aim.x:0.00}, {aim.z:0.00}), {travelRange:0.0}m (Dex {dexterity}, {form} skill {weaponSkill}).");
    }

    /// <summary>
    /// Returns how many characters were damaged. A failed overlap query returns 0.
    /// </summary>
    internal static int Strike(Character caster, Vector3 aim, int damage, bool knockback)
    {
        Vector3 origin = caster.transform.position;
        // The capsule runs from 0.4 units behind the caster to HitLength ahead, so targets
        // slightly behind the body are included too.
        Vector3 start = origin - aim * DashSecondsBase;
        Vector3 end = origin + aim * HitLength;

        Collider[] touched;
        try
        {
            touched = Physics.OverlapCapsule(start, end, HitRadius);
        }
        catch
        {
            return 0;
        }

        // A character with several colliders shows up several times in the overlap, and the set
        // ensures it is hit only once per call.
        var struck = new HashSet<Character>();
        int hits = 0;
        foreach (Collider collider in touched)
        {
            Character other;
            try
            {
                other = collider.GetComponentInParent<Character>();
            }
            catch
            {
                continue;
            }
            // Players, the caster itself and dead characters are never struck.
            if (other == null || other == caster || !other.Alive() || other.IsPlayer() || !struck.Add(other))
            {
                continue;
            }
            try
            {
                MeleeSpellDamage.Hit(caster, other, damage);
            }
            catch (Exception e)
            {
                // A hit that throws is logged and not counted, and that target gets no knock-back.
                MeleeSpellPlugin.Log?.LogWarning($"Piercing Step could not damage {other.name}: {e.Message}");
                continue;
            }
            hits++;
            // Knock-back only goes to targets still alive after the damage.
            if (knockback && other.Alive())
            {
                Shove(caster, other);
            }
        }
        return hits;
    }

    private static void Shove(Character caster, Character target)
    {
        try
        {
            // The shove is a KnockBack effect carrying KnockbackForce rounded to an int, with the
            // caster as its source. A failure only logs.
            target.AddEffect(new EffectData
            {
                name = "MeleeSpellPiercingKnockback",
                buffType = EffectType.KnockBack,
                value = Mathf.RoundToInt(KnockbackForce),
                chance = 100,
                activationType = ActivationType.OnHit,
                target = ItemTarget.Self
            }, 0, caster, -1, true);
        }
        catch (Exception e)
        {
            MeleeSpellPlugin.Log?.LogWarning($"Piercing Step knockback failed: {e.Message}");
        }
    }

    private static float DashSecondsFor(int skill)
    {
        return Mathf.Min(DashSecondsMax, DashSecondsBase + skill * DashSecondsPerSkill);
    }

    /// <summary>
    /// Returns 0 when the caster has no attributes or the lookup throws, so every formula above
    /// falls back to its constant term.
    /// </summary>
    internal static int Stat(Character caster, Attribute attribute)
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
}

/// <summary>
/// One component per player, reused across casts. running marks an active Slide, and denialAgent
/// with denialId hold the movement denial to remove when the slide ends; denialId is -1 when none
/// is held.
/// </summary>
internal sealed class PiercingStepDrill : MonoBehaviour
{
    private bool running;
    private ProdigyAgent denialAgent;
    private int denialId = -1;

    internal static void Run(Player player, Vector3 direction, float distance, float seconds,
        float turnDegreesPerSecond, int damage)
    {
        // A zero or negative distance starts nothing.
        if (player == null || distance <= 0f)
        {
            return;
        }
        try
        {
            // A repeat cast finds the existing component, so Begin can take over a slide that is
            // still running.
            PiercingStepDrill drill = player.GetComponent<PiercingStepDrill>();
            if (drill == null)
            {
                drill = player.gameObject.AddComponent<PiercingStepDrill>();
            }
            drill.Begin(player, direction, distance, seconds, turnDegreesPerSecond, damage);
        }
        catch (Exception e)
        {
            MeleeSpellPlugin.Log?.LogWarning($"Piercing Step drill could not start: {e.Message}");
        }
    }

    internal void Begin(Player player, Vector3 direction, float distance, float seconds,
        float turnDegreesPerSecond, int damage)
    {
        if (running)
        {
            // A second cast mid-charge takes over from where the body is.
            StopAllCoroutines();
            // The old denial is released first because the new Slide's AcquireDenial overwrites
            // denialId, which would otherwise leave the earlier denial on the agent.
            ReleaseDenial();
        }
        StartCoroutine(Slide(player, direction, distance, seconds, turnDegreesPerSecond, damage));
    }

    private IEnumerator Slide(Player player, Vector3 direction, float distance, float seconds,
        float turnDegreesPerSecond, int damage)
    {
        running = true;
        AcquireDenial(player);
        MeleeSpellMovement.Free(denialAgent);
        NavMeshAgent agent = player.GetComponent<NavMeshAgent>();
        Vector3 heading = direction;
        float travelled = 0f;
        float tickTimer = 0f;
        // Speed spreads the distance over the dash time, with the time floored at 0.05 s; 5.5 m
        // over 0.5 s moves at 11 m/s.
        float speed = distance / Mathf.Max(0.05f, seconds);
        int hits = 0;
        bool strikePlayed = false;
        const int trailCount = 5;
        // Five trail marks are dropped at each fifth of the distance.
        float trailSpacing = distance / trailCount;
        int trailsDropped = 0;
        MeleeSpellPlugin.Log?.LogInfo($"Piercing Step starting: {distance:0.0}m over {seconds:0.00}s at turn {turnDegreesPerSecond:0} deg/s, start {player.transform.position}");
        try
        {
            // The opening strike lands before any movement.
            hits += PiercingStep.Strike(player, heading, damage, knockback: false);
            if (hits > 0)
            {
                strikePlayed = true;
                DualBladeSlash.PlayStrikeSound(player);
            }
            while (player != null && travelled < distance)
            {
                // The heading turns toward the live aim by at most turnDegreesPerSecond times the
                // frame time, and is kept flat. For example, 540 degrees per second over a 0.02 s
                // frame allows 10.8 degrees.
                float frame = Time.deltaTime;
                if (turnDegreesPerSecond > 0f)
                {
                    Vector3 target = DualBladeSlash.AimDirection(player);
                    if (target.sqrMagnitude > 0.001f)
                    {
                        heading = Vector3.RotateTowards(heading, target.normalized,
                            turnDegreesPerSecond * Mathf.Deg2Rad * frame, 0f);
                        heading.y = 0f;
                        if (heading.sqrMagnitude > 0.001f)
                        {
                            heading.Normalize();
                            player.transform.rotation = Quaternion.LookRotation(heading);
                        }
                    }
                }

                // The last step is trimmed to the remaining distance, so the total travelled never
                // exceeds distance.
                float step = Mathf.Min(speed * frame, distance - travelled);
                if (step <= 0f)
                {
                    break;
                }
                // Moving through a NavMeshAgent that is on the mesh goes through the agent;
                // otherwise the transform is moved directly.
                if (agent != null && agent.enabled && agent.isOnNavMesh)
                {
                    agent.Move(heading * step);
                }
                else
                {
                    player.transform.position += heading * step;
                }
                travelled += step;

                // This is a loop rather than an if, so a long frame that crosses several marks
                // drops all of them.
                while (trailsDropped < trailCount && travelled >= trailSpacing * (trailsDropped + 1))
                {
                    MeleeSpellVfx.DropTrail(player.transform.position, player.transform.rotation);
                    trailsDropped++;
                }

                MeleeSpellMovement.Free(denialAgent);
                tickTimer += frame;
                if (tickTimer >= PiercingStep.TickSeconds)
                {
                    // Subtracting instead of resetting keeps the leftover time, so ticks average
                    // TickSeconds apart. At most one tick fires per frame.
                    tickTimer -= PiercingStep.TickSeconds;
                    int tickHits = PiercingStep.Strike(player, heading, damage, knockback: false);
                    hits += tickHits;
                    // The strike sound plays only once per drill, on its first hit.
                    if (tickHits > 0 && !strikePlayed)
                    {
                        strikePlayed = true;
                        DualBladeSlash.PlayStrikeSound(player);
                    }
                }
                yield return null;
            }
            if (player != null)
            {
                // The final strike shoves whatever it hits.
                hits += PiercingStep.Strike(player, heading, damage, knockback: true);
            }
        }
        finally
        {
            // Cleanup sits in finally, so the denial, attack state and free walk are restored
            // however the loop ends, including when a strike throws.
            MeleeSpellMovement.Free(denialAgent);
            ReleaseAttack(player);
            ReleaseDenial();
            MeleeSpellFreeWalk.Run(player, MeleeSpellMovement.FreeAfterSpellSeconds);
            running = false;
            MeleeSpellPlugin.Log?.LogInfo($"Piercing Step finished: {hits} hit(s), travelled {travelled:0.0}m, {damage} damage each, at {(player != null ? player.transform.position.ToString() : "no player")}");
            MeleeSpellDebug.Pop($"Piercing Step {hits} hit(s)");
        }
    }

    private void AcquireDenial(Player player)
    {
        try
        {
            // Without a ProdigyAgent no denial is taken and denialId stays -1, so ReleaseDenial
            // then does nothing.
            denialAgent = player != null ? player.GetComponent<ProdigyAgent>() : null;
            if (denialAgent == null)
            {
                MeleeSpellPlugin.Log?.LogWarning("Piercing Step: no ProdigyAgent; steering may be overridden.");
                return;
            }
            // The returned id is kept so RemoveDenialById can drop exactly this denial.
            denialId = denialAgent.AddDenial(new RuntimeDenial(false, true, false, false, false));
        }
        catch (Exception e)
        {
            MeleeSpellPlugin.Log?.LogWarning($"Piercing Step could not take rotation: {e.Message}");
        }
    }

    private void ReleaseDenial()
    {
        // The fields are cleared before removal, so a second call, such as OnDisable after the
        // slide's cleanup, finds nothing to release.
        ProdigyAgent agent = denialAgent;
        int id = denialId;
        denialAgent = null;
        denialId = -1;
        if (agent == null || id < 0)
        {
            return;
        }
        try
        {
            agent.RemoveDenialById(id);
        }
        catch (Exception e)
        {
            MeleeSpellPlugin.Log?.LogWarning($"Piercing Step could not release rotation: {e.Message}");
        }
    }

    private void OnDisable()
    {
        // Disabling the player mid-slide still removes the denial.
        ReleaseDenial();
    }

    private static void ReleaseAttack(Player player)
    {
        if (player == null)
        {
            return;
        }
        try
        {
            player.attackTimer = 0f;
            player.AttackDone();
            Animator animator = player.GetComponentInChildren<Animator>();
            if (animator != null)
            {
                animator.SetBool("IsAttacking", false);
                animator.speed = 1f;
            }
        }
        catch (Exception e)
        {
            MeleeSpellPlugin.Log?.LogWarning($"Could not release the attack state: {e.Message}");
        }
    }

}
