using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using Cleverous.Prodigy;
using HarmonyLib;
using Tableflip;
using UnityEngine;
using UnityEngine.AI;
using Attribute = Tableflip.Attribute;

namespace GarreRel.FateMeleeSpells;

/// <summary>
/// Adds the spell scrolls to the merchants' private random pools, once per session.
/// </summary>
internal static class MerchantStock
{
    internal static bool Stocked { get; private set; }

    private static readonly System.Reflection.MethodInfo Refresh = typeof(MerchantData).GetMethod("RefreshRandomGenerators",
        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

    private static readonly System.Reflection.FieldInfo ManifestField = typeof(MerchantData).GetField("itemDataManifest",
        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

    private static readonly System.Reflection.FieldInfo ScrollPoolField = typeof(MerchantData).GetField("scrollRandomizer",
        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

    private static readonly System.Reflection.FieldInfo MagicPoolField = typeof(MerchantData).GetField("magicMerchantItemGenerator",
        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

    private static readonly System.Reflection.MethodInfo AddChoice = typeof(Randomizer).GetMethod("AddChoice");

    private static void AddToPools(MerchantData merchants, BepInEx.Logging.ManualLogSource log)
    {
        try
        {
            var manifest = ManifestField?.GetValue(merchants) as List<ItemData>;
            var scrollPool = ScrollPoolField?.GetValue(merchants);
            var magicPool = MagicPoolField?.GetValue(merchants);
            // Any unreachable private member only logs a warning, so the mod keeps loading with
            // the scrolls out of the shops.
            if (manifest == null || scrollPool == null || magicPool == null || AddChoice == null)
            {
                log?.LogWarning("Merchant pools are not reachable; the scrolls may not be offered for sale.");
                return;
            }
            int added = 0;
            foreach (var entry in SpellCatalog.ScrollEntries)
            {
                // The manifest position is what the pools take. A scroll missing from the manifest
                // is skipped and not counted in the log.
                int index = manifest.IndexOf(entry.Scroll);
                if (index < 0) continue;
                AddChoice.Invoke(scrollPool, new object[] { index, 60 });
                AddChoice.Invoke(magicPool, new object[] { index, 100 });
                added++;
            }
            log?.LogInfo($"Merchant pools now include {added} melee scroll(s) (scroll pool and magic merchants).");
        }
        catch (Exception e)
        {
            // Reflection Invoke wraps a thrown exception, so the inner one holds the real message.
            log?.LogWarning($"Could not add the scrolls to the merchant pools: {(e.InnerException ?? e).Message}");
        }
    }

    /// <summary>
    /// Safe to call repeatedly. It returns false while there is no MerchantData instance or the
    /// private refresh method was not found, so the caller can try again later.
    /// </summary>
    internal static bool Stock(BepInEx.Logging.ManualLogSource log)
    {
        if (Stocked)
        {
            return true;
        }
        try
        {
            var merchants = SingletonBehaviour<MerchantData>.Instance;
            if (merchants == null || Refresh == null)
            {
                return false;
            }
            // Refresh runs first and the pools are read only afterwards, so the scroll choices go
            // into whatever generators Refresh leaves in those fields.
            Refresh.Invoke(merchants, null);
            AddToPools(merchants, log);
            // Stocked becomes true even when AddToPools only logged a warning, so a later call
            // returns at once and the pools are not filled again.
            Stocked = true;
            log?.LogInfo("Merchant tables rebuilt; the spell scrolls are now in the shop pools (magic, potions and general goods merchants, once the character is deep enough).");
            return true;
        }
        catch (Exception e)
        {
            log?.LogWarning($"Could not rebuild the merchant tables: {(e.InnerException ?? e).Message}");
            return false;
        }
    }
}

internal static class PiercingStep
{
    internal const float DashSecondsBase = 0.40f;
    internal const float DashSecondsPerSkill = 0.01f;
    internal const float DashSecondsMax = 1.2f;
    internal const float TurnDegreesPerSecond = 540f;
    internal const float TickSeconds = 0.1f;
    internal const float HitRadius = 1.6f;
    internal const float HitLength = 2.2f;
    internal const float KnockbackForce = 8f;

    /// <summary>
    /// Any exception while reading the weapon counts as no spear.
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

        // ignoreEquipment skips the spear check. The cast then still runs with whatever the hand
        // holds.
        if (!ignoreEquipment && !HasSpearOrPolearm(caster))
        {
            MeleeSpellPlugin.Log?.LogInfo("Piercing Step refused: no spear or polearm in the active hand.");
            return;
        }

        Vector3 aim = DualBladeSlash.AimDirection(caster);
        caster.transform.rotation = Quaternion.LookRotation(aim);
        int dexterity = Stat(caster, Attribute.Dexterity);
        ItemType weaponType = caster.activeWeapon != null ? caster.activeWeapon.itemType : ItemType.None;
        // Any weapon that is not a polearm, including none when equipment is ignored, scales with
        // spear skill.
        Attribute keyAttribute = weaponType == ItemType.Polearm ? Attribute.SkillPolearm : Attribute.SkillSpear;
        int weaponSkill = Stat(caster, keyAttribute);
        int strength = Stat(caster, Attribute.Strength);
        float dashSeconds = DashSecondsFor(weaponSkill);
        // With Dex 20, skill 10 and Str 20: 1 + 3 + 2 + 1 = 7 damage per strike.
        int tickDamage = Mathf.RoundToInt(1f + 0.15f * dexterity + 0.2f * weaponSkill + 0.05f * strength);
        // TickSeconds also serves as metres per point of Dex. Dex 30 gives 5.5m, and Dex 75 or
        // more reaches the 10m cap.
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

        PiercingStepDrill.Run(attacker, aim, travelRange, dashSeconds, TurnDegreesPerSecond, tickDamage);
        MeleeSpellDebug.Pop("Piercing Step");

        string form = weaponType == ItemType.Polearm ? "polearm" : "spear";
        MeleeSpellPlugin.Log?.LogInfo($"Piercing Step: {form} drill for {dashSeconds:0.00}s (skill-scaled), {tickDamage} damage every {TickSeconds:0.00}s, aim ({aim.x:0.00}, {aim.z:0.00}), {travelRange:0.0}m (Dex {dexterity}, {form} skill {weaponSkill}).");
    }

    internal static int Strike(Character caster, Vector3 aim, int damage, bool knockback)
    {
        Vector3 origin = caster.transform.position;
        // DashSecondsBase is reused here as a length. The capsule runs from 0.4m behind the body
        // to 2.2m ahead, with radius 1.6m.
        Vector3 tip = origin - aim * DashSecondsBase;
        Vector3 end = origin + aim * HitLength;

        Collider[] touched;
        try
        {
            touched = Physics.OverlapCapsule(tip, end, HitRadius);
        }
        catch
        {
            return 0;
        }

        // A character with several colliders is hit once per strike. Dead characters, players and
        // the caster are never hit.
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
                MeleeSpellPlugin.Log?.LogWarning($"Piercing Step could not damage {other.name}: {e.Message}");
                continue;
            }
            hits++;
            // Knock-back is applied only to targets that survive the damage.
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

    /// <summary>
    /// 0.40s plus 0.01s per skill point, capped at 1.2s from skill 80. For example, skill 30 gives
    /// 0.70s.
    /// </summary>
    private static float DashSecondsFor(int skill)
    {
        return Mathf.Min(DashSecondsMax, DashSecondsBase + skill * DashSecondsPerSkill);
    }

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
/// One drill component per player is added once and reused by later casts.
/// </summary>
internal sealed class PiercingStepDrill : MonoBehaviour
{
    private bool running;
    private ProdigyAgent denialAgent;
    private int denialId = -1;

    internal static void Run(Player player, Vector3 direction, float distance, float seconds,
        float turnDegreesPerSecond, int damage)
    {
        if (player == null || distance <= 0f)
        {
            return;
        }
        try
        {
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
        // A second cast mid-charge stops the running slide and removes its denial here, before the
        // new Slide takes a fresh one. Skipping the release would leave the first denial
        // registered on the agent with no stored id to remove it by.
        if (running)
        {
            // A second cast mid-charge takes over from where the body is.
            StopAllCoroutines();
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
        // The 0.05s floor guards against zero seconds. For example, 5.5m over 0.70s gives about
        // 7.9 m/s.
        float speed = distance / Mathf.Max(0.05f, seconds);
        int hits = 0;
        bool strikePlayed = false;
        const int trailCount = 5;
        float trailSpacing = distance / trailCount;
        int trailsDropped = 0;
        MeleeSpellPlugin.Log?.LogInfo($"Piercing Step starting: {distance:0.0}m over {seconds:0.00}s at turn {turnDegreesPerSecond:0} deg/s, start {player.transform.position}");
        try
        {
            // The opening strike lands before any movement and has no knock-back, like the ticks.
            // Only the last strike shoves.
            hits += PiercingStep.Strike(player, heading, damage, knockback: false);
            if (hits > 0)
            {
                strikePlayed = true;
                DualBladeSlash.PlayStrikeSound(player);
            }
            while (player != null && travelled < distance)
            {
                float frame = Time.deltaTime;
                if (turnDegreesPerSecond > 0f)
                {
                    Vector3 target = DualBladeSlash.AimDirection(player);
                    if (target.sqrMagnitude > 0.001f)
                    {
                        // The heading turns toward the current aim by at most 540 deg/s, about 8.6
                        // degrees in a 16ms frame. It is flattened and normalised only when
                        // non-zero, so LookRotation never gets a zero vector.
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

                // The step is capped at the remaining distance, so travelled never overshoots. If
                // deltaTime is 0, step is 0 and the drill ends early.
                float step = Mathf.Min(speed * frame, distance - travelled);
                if (step <= 0f)
                {
                    break;
                }
                // The NavMeshAgent moves the body while it is on the mesh. Otherwise the transform
                // is moved directly.
                if (agent != null && agent.enabled && agent.isOnNavMesh)
                {
                    agent.Move(heading * step);
                }
                else
                {
                    player.transform.position += heading * step;
                }
                travelled += step;

                // This loops so that one long frame crossing several marks drops every trail it
                // passed. For example, 5.5m gives a trail every 1.1m, five in all.
                while (trailsDropped < trailCount && travelled >= trailSpacing * (trailsDropped + 1))
                {
                    MeleeSpellVfx.DropTrail(player.transform.position, player.transform.rotation);
                    trailsDropped++;
                }

                MeleeSpellMovement.Free(denialAgent);
                tickTimer += frame;
                // Subtracting keeps the remainder, so strikes stay on the 0.1s cadence. A frame
                // longer than one tick still strikes only once.
                if (tickTimer >= PiercingStep.TickSeconds)
                {
                    tickTimer -= PiercingStep.TickSeconds;
                    int tickHits = PiercingStep.Strike(player, heading, damage, knockback: false);
                    hits += tickHits;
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
            // This cleanup runs when the loop ends normally or throws. It frees movement, clears
            // the attack state, releases the denial and starts the 0.75s free walk, and only then
            // lets the next cast see running as false.
            PiercingStepDrill self = this;
            MeleeSpellMovement.Free(self.denialAgent);
            ReleaseAttack(player);
            self.ReleaseDenial();
            MeleeSpellFreeWalk.Run(player, 0.75f);
            self.running = false;
            MeleeSpellPlugin.Log?.LogInfo($"Piercing Step finished: {hits} hit(s), travelled {travelled:0.0}m, {damage} damage each, at {(player != null ? player.transform.position.ToString() : "no player")}");
            MeleeSpellDebug.Pop($"Piercing Step {hits} hit(s)");
        }
    }

    private void AcquireDenial(Player player)
    {
        try
        {
            denialAgent = player != null ? player.GetComponent<ProdigyAgent>() : null;
            if (denialAgent == null)
            {
                MeleeSpellPlugin.Log?.LogWarning("Piercing Step: no ProdigyAgent; steering may be overridden.");
                return;
            }
            // The returned id is kept for removal. -1 means nothing is held.
            denialId = denialAgent.AddDenial(new RuntimeDenial(false, true, false, false, false));
        }
        catch (Exception e)
        {
            MeleeSpellPlugin.Log?.LogWarning($"Piercing Step could not take rotation: {e.Message}");
        }
    }

    /// <summary>
    /// The fields are cleared before the removal call, so a later call (the finally block, then
    /// OnDisable) finds id -1 and returns without removing anything a second time.
    /// </summary>
    private void ReleaseDenial()
    {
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

    /// <summary>
    /// Releases the denial if the component is disabled mid-drill.
    /// </summary>
    private void OnDisable()
    {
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
            // Clears the attack timer, the attacking flag and any animator speed change, so normal
            // attacks resume after the slide.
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

internal static class ReturningThrow
{
    internal const float HitRadius = 1.7f;
    internal const float SeekRadius = 16f;
    internal const float FlightSpeedBase = 16f;
    internal const float FlightSpeedPerSkill = 0.2f;
    internal const float FlightSpeedMax = 36f;
    internal const float ReturnDelaySeconds = 0.7f;
    internal const float HitCooldownSeconds = 0.75f;
    internal const float CastRootSeconds = 0.5f;
    internal const float ReturnRootSeconds = 0.5f;
    internal const float SafetyTimeoutSeconds = 8f;
    internal const float ReturnReach = 1.4f;
    internal const float KnockbackForce = 1f;
    internal const float SpinDegreesPerSecond = 720f;
    internal const float ModelScale = 0.5f;
    internal const float PivotOffset = 0.45f;

    internal static void Cast(Character caster, MeleeSpellDef def)
    {
        if (caster == null || !caster.Alive())
        {
            return;
        }
        MeleeSpellPlugin.Log?.LogInfo($"Returning Throw cast requested by {caster.name}.");
        Item weapon = MainHandWeapon(caster);
        if (weapon == null)
        {
            MeleeSpellPlugin.Log?.LogInfo("Returning Throw refused: no weapon in the right hand.");
            MeleeSpellDebug.Pop("Returning Throw needs a right-hand weapon");
            return;
        }
        if (!HasEligibleWeapon(caster))
        {
            MeleeSpellPlugin.Log?.LogInfo($"Returning Throw refused: unsuitable right-hand weapon {weapon.itemName}.");
            MeleeSpellDebug.Pop(RefusalText(caster));
            return;
        }

        Player player = caster as Player;
        if (player == null)
        {
            // Non-player casters hit the nearest enemy directly, without a flight.
            float templarDamage = DamageOf(caster, weapon);
            Character templarTarget = NearestEnemy(caster, caster.transform.position, SeekRadius);
            if (templarTarget != null && MeleeSpellDamage.Hit(caster, templarTarget, templarDamage) > 0)
            {
                // Mana is drained only when the direct hit actually dealt damage.
                MeleeSpellRuntime.DrainMana(caster, MeleeSpellPlugin.ReturningThrowManaPerHit);
            }
            return;
        }

        int weaponSkill = Stat(caster, WhirlingMaelstrom.WeaponSkill(caster));
        int dexterity = Stat(caster, Attribute.Dexterity);
        // 16 m/s plus 0.2 per skill point, capped at 36 from skill 100. For example, skill 50
        // gives 26 m/s.
        float speed = Mathf.Min(FlightSpeedMax, FlightSpeedBase + weaponSkill * FlightSpeedPerSkill);
        float damage = DamageOf(caster, weapon);
        float reach = WeaponReach(caster);
        // With the default reach of 1.2, the hit radius is 1.32 and the pong radius is 0.72. The
        // pong radius never exceeds HitRadius (1.7).
        float hitRadius = Mathf.Clamp(reach * 1.1f, 1.3f, 3f);
        float pongRadius = Mathf.Clamp(reach * 0.6f, 0.5f, HitRadius);
        EquipmentHandle handle = MainHandHandle(player);
        // The flight starts 0.2m above the hand handle, or 1.2m above the feet when no handle is
        // found.
        Vector3 origin = handle != null
            ? handle.transform.position + Vector3.up * 0.2f
            : caster.transform.position + Vector3.up * 1.2f;
        Vector3 flat = DualBladeSlash.AimDirection(caster);
        flat.y = 0f;
        // When the aim has no horizontal part, the throw falls back to the body's facing.
        if (flat.sqrMagnitude < 0.001f)
        {
            flat = caster.transform.forward;
            flat.y = 0f;
        }
        flat = flat.normalized;

        // The projectile gets the handle before the handle is hidden. The weapon is stowed only
        // after launch, so it reads the right-hand item while it is still held.
        ReturningThrowMovement movement = ReturningThrowMovement.Begin(player, CastRootSeconds);
        GameObject projectile = new GameObject("FATE.ReturningThrowProjectile")
        {
            transform = { position = origin, rotation = Quaternion.LookRotation(flat) }
        };
        projectile.AddComponent<ReturningThrowProjectile>().Init(
            caster, player, handle, weapon, damage, flat, speed, movement, hitRadius, pongRadius);
        if (handle != null)
        {
            handle.SetEquipmentActive(false);
        }
        MeleeSpellSfx.PlayThrow(caster);
        StowWeapon(caster);
        MeleeSpellDebug.Pop("Returning Throw");
        MeleeSpellPlugin.Log?.LogInfo($"Returning Throw: {weapon.itemName} launched at {speed:0.0} m/s (Dex {dexterity}, weapon skill {weaponSkill}, reach {reach:0.00}, hit radius {hitRadius:0.00}, hit cooldown {HitCooldownSeconds:0.00}s).");
    }

    private static float DamageOf(Character caster, Item weapon)
    {
        float weaponDamage = 0f;
        try { weaponDamage = (weapon.minimumDamage + weapon.maximumDamage) * 0.5f; }
        catch { }
        int weaponSkill = Stat(caster, WhirlingMaelstrom.WeaponSkill(caster));
        int dexterity = Stat(caster, Attribute.Dexterity);
        // A 10–20 weapon with skill 20 and Dex 30 gives 4 + 15 + 10 + 6 = 35. If the weapon's
        // damage cannot be read, that part counts as 0.
        return 4f + weaponDamage + weaponSkill * 0.5f + dexterity * 0.2f;
    }

    private static EquipmentHandle MainHandHandle(Player player)
    {
        try
        {
            if (player.rightWeaponHandle != null)
            {
                return player.rightWeaponHandle;
            }
            var socket = player.GetComponentInChildren<CharacterCustomizationDefaults>(true);
            return socket != null ? socket.rightSocket : null;
        }
        catch
        {
            return null;
        }
    }

    internal static Item MainHandWeapon(Character caster)
    {
        if (caster == null)
        {
            return null;
        }
        // A shield in the right hand does not count as the weapon.
        try
        {
            Item handItem = caster.GetEquippedWeapon(WeaponHand.Right);
            if (handItem != null && handItem.itemType != ItemType.Shield)
            {
                return handItem;
            }
        }
        catch { }
        // The fallback returns activeWeapon, which is null while a weapon is stowed.
        try
        {
            return caster.activeWeapon;
        }
        catch
        {
            return null;
        }
    }

    internal static bool HasMainHandWeapon(Character caster)
    {
        return MainHandWeapon(caster) != null;
    }

    internal static bool HasEligibleWeapon(Character caster)
    {
        Item weapon = MainHandWeapon(caster);
        if (weapon == null)
        {
            return false;
        }
        try
        {
            ItemType type = weapon.itemType;
            // Axes, hammers and grimoires always qualify. Daggers and polearms qualify only by
            // name, and every other type is refused.
            if (type == ItemType.Axe || type == ItemType.Hammer || type == ItemType.Grimoire)
            {
                return true;
            }
            string identity = WeaponIdentity(weapon);
            if (type == ItemType.Dagger)
            {
                return identity.Contains("dagger");
            }
            if (type == ItemType.Polearm)
            {
                return identity.Contains("scythe") || identity.Contains("poleaxe") || identity.Contains("bardiche");
            }
        }
        catch { }
        return false;
    }

    internal static string RefusalText(Character caster)
    {
        if (MainHandWeapon(caster) == null)
        {
            return "Melee Spells: Returning Throw needs a weapon in the right hand";
        }
        return "Melee Spells: Returning Throw needs a dagger, axe, hammer or scythe";
    }

    private static string WeaponIdentity(Item weapon)
    {
        try
        {
            // Base name, refId and display name are joined and lower-cased for substring checks.
            // Null parts become empty.
            return ((weapon.itemBaseName ?? string.Empty) + " "
                + (weapon.refId ?? string.Empty) + " "
                + (weapon.itemName ?? string.Empty)).ToLowerInvariant();
        }
        catch
        {
            return string.Empty;
        }
    }

    internal static bool InFlight(Character caster)
    {
        try { return caster != null && StowedWeapons.ContainsKey(caster); }
        catch { return false; }
    }

    internal static void StowWeapon(Character caster)
    {
        if (caster == null)
        {
            return;
        }
        try
        {
            // Only the first stow per caster is kept, so a weapon already stored is never
            // overwritten while a throw is out.
            if (StowedWeapons.ContainsKey(caster) || ActiveWeaponField == null)
            {
                return;
            }
            Item held = caster.activeWeapon;
            if (held == null)
            {
                return;
            }
            StowedWeapons[caster] = held;
            // activeWeapon is written through its auto-property backing field. If that field is
            // not found, no weapon is stowed at all.
            ActiveWeaponField.SetValue(caster, null);
            MeleeSpellPlugin.Log?.LogInfo($"Returning Throw: {caster.name} fights unarmed while the weapon is out.");
        }
        catch (Exception e)
        {
            MeleeSpellPlugin.Log?.LogWarning($"Returning Throw could not stow the weapon: {e.Message}");
        }
    }

    /// <summary>
    /// If the game puts the same stowed weapon back into activeWeapon, it is cleared again. A
    /// different weapon equipped meanwhile is left alone.
    /// </summary>
    internal static void KeepStowed(Character caster)
    {
        if (caster == null)
        {
            return;
        }
        try
        {
            Item weapon;
            if (!StowedWeapons.TryGetValue(caster, out weapon) || weapon == null)
            {
                return;
            }
            if (caster.activeWeapon != null && caster.activeWeapon == weapon && ActiveWeaponField != null)
            {
                ActiveWeaponField.SetValue(caster, null);
            }
        }
        catch
        {
        }
    }

    internal static void RestoreWeapon(Character caster)
    {
        if (caster == null)
        {
            return;
        }
        try
        {
            Item weapon;
            if (!StowedWeapons.TryGetValue(caster, out weapon))
            {
                return;
            }
            // The entry is removed first. The weapon is put back only into an empty slot, so a
            // weapon equipped during the flight is not replaced.
            StowedWeapons.Remove(caster);
            if (weapon != null && caster.activeWeapon == null && ActiveWeaponField != null)
            {
                ActiveWeaponField.SetValue(caster, weapon);
                MeleeSpellPlugin.Log?.LogInfo($"Returning Throw: {caster.name} has their weapon back.");
            }
        }
        catch (Exception e)
        {
            MeleeSpellPlugin.Log?.LogWarning($"Returning Throw could not restore the weapon: {e.Message}");
        }
    }

    internal static float WeaponReach(Character caster)
    {
        try
        {
            Item weapon = MainHandWeapon(caster);
            if (weapon != null)
            {
                if (weapon.attackRadius > 0.01f)
                {
                    // 30% of the weapon's attack radius, else its strike radius, else 1.2. For
                    // example, an attack radius of 5 gives 1.5.
                    return weapon.attackRadius * 0.3f;
                }
                if (weapon.strikeRadius > 0.01f)
                {
                    return weapon.strikeRadius * 0.3f;
                }
            }
        }
        catch { }
        return 1.2f;
    }

    internal static int Stat(Character caster, Attribute attribute)
    {
        try
        {
            return caster != null && caster.attributes != null
                ? caster.attributes.GetAttribute(attribute, true, true)
                : 0;
        }
        catch
        {
            return 0;
        }
    }

    internal static Character NearestEnemy(Character caster, Vector3 from, float radius)
    {
        Character best = null;
        // The search starts at radius squared, so only characters strictly inside the radius win.
        // Distance is measured to the character's position, not to the collider the sphere
        // touched.
        float bestSqr = radius * radius;
        try
        {
            foreach (Collider c in Physics.OverlapSphere(from, radius))
            {
                Character other;
                try { other = c.GetComponentInParent<Character>(); }
                catch { continue; }
                if (other == null || other == caster || !other.Alive() || other.IsPlayer())
                {
                    continue;
                }
                if (!Hostile(other, caster))
                {
                    continue;
                }
                float sqr = (other.transform.position - from).sqrMagnitude;
                if (sqr < bestSqr)
                {
                    bestSqr = sqr;
                    best = other;
                }
            }
        }
        catch
        {
        }
        return best;
    }

    internal static bool Hostile(Character candidate, Character guard)
    {
        try
        {
            // Summons of a player are never treated as enemies.
            if (candidate.HasMaster())
            {
                Character master = candidate.Master();
                if (master != null && master.IsPlayer())
                {
                    return false;
                }
            }
            Alignment guardAlignment = guard.GetAlignment();
            Alignment alignment = candidate.GetAlignment();
            // Deviant characters and those sharing the guard's alignment are never hostile. Any
            // exception also counts as not hostile.
            return alignment != Alignment.Deviant && alignment != guardAlignment;
        }
        catch
        {
            return false;
        }
    }

    internal static void Shove(Character caster, Character target)
    {
        try
        {
            target.AddEffect(new EffectData
            {
                name = "MeleeSpellReturningThrowKnockback",
                buffType = EffectType.KnockBack,
                value = Mathf.RoundToInt(KnockbackForce),
                chance = 100,
                activationType = ActivationType.OnHit,
                target = ItemTarget.Self
            }, 0, caster, -1, true);
        }
        catch (Exception e)
        {
            MeleeSpellPlugin.Log?.LogWarning($"Returning Throw could not knock back {target.name}: {e.Message}");
        }
    }

    // Weapons set aside by this spell, restored when the throw ends.
    private static readonly Dictionary<Character, Item> StowedWeapons = new Dictionary<Character, Item>();
    private static readonly FieldInfo ActiveWeaponField = typeof(Character).GetField(
        "<activeWeapon>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance);
}
