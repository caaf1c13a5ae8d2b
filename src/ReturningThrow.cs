/*
 * Lets a caster throw the right-hand weapon. It first checks that a suitable weapon is held. For a
 * player, it works out flight speed, damage, reach and hit radius from the caster's stats, then
 * spawns a ReturningThrowProjectile at the hand and passes those values to it. Non-player casters
 * skip the flight and simply strike the nearest hostile within SeekRadius. While a player's weapon
 * is away, StowedWeapons keeps it and the activeWeapon backing field is cleared through
 * reflection. KeepStowed clears it again if needed, and RestoreWeapon puts it back. Most helpers
 * catch their own exceptions and return null, zero or false instead.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Tableflip;
using UnityEngine;
using Attribute = Tableflip.Attribute;

namespace GarreRel.FateMeleeSpells;

internal static class ReturningThrow
{
    /// <summary>
    /// Upper bound for the tornado width in Cast; the real hit radius is derived from weapon reach
    /// instead.
    /// </summary>
    internal const float HitRadius = 1.7f;
    /// <summary>
    /// Search radius around a non-player caster when it picks a target without a flight.
    /// </summary>
    internal const float SeekRadius = 16f;
    internal const float FlightSpeedBase = 16f;
    /// <summary>
    /// Speed is 16 plus 0.2 per skill point, capped at 36 m/s. The cap is reached at weapon skill
    /// 100.
    /// </summary>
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

    /// <summary>
    /// Checks run in order: the caster is alive, a right-hand weapon is held, and that weapon is
    /// eligible. Each refusal logs and shows a popup before returning.
    /// </summary>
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
            float directDamage = DamageOf(caster, weapon);
            Character directTarget = NearestEnemy(caster, caster.transform.position, SeekRadius);
            // Mana is drained only when Hit reports damage above zero, so a miss or an empty
            // search costs nothing.
            if (directTarget != null && MeleeSpellDamage.Hit(caster, directTarget, directDamage) > 0)
            {
                MeleeSpellRuntime.DrainMana(caster, MeleeSpellPlugin.ReturningThrowManaPerHit);
            }
            return;
        }

        int weaponSkill = Stat(caster, WhirlingMaelstrom.WeaponSkill(caster));
        int dexterity = Stat(caster, Attribute.Dexterity);
        // Example: weapon skill 50 gives 16 + 50 × 0.2 = 26 m/s; skill 120 would give 40, clamped
        // to 36.
        float speed = Mathf.Min(FlightSpeedMax, FlightSpeedBase + weaponSkill * FlightSpeedPerSkill);
        float damage = DamageOf(caster, weapon);
        float reach = WeaponReach(caster);
        // With the default reach of 1.2, the hit radius is 1.32 and the tornado width is 0.72. The
        // tornado width never exceeds HitRadius (1.7).
        float hitRadius = Mathf.Clamp(reach * 1.1f, 1.3f, 3f);
        float tornadoWidth = Mathf.Clamp(reach * 0.6f, 0.5f, HitRadius);
        EquipmentHandle handle = MainHandHandle(player);
        // Launches from just above the weapon model when one is found; otherwise from 1.2 m above
        // the caster's feet.
        Vector3 origin = handle != null
            ? handle.transform.position + Vector3.up * 0.2f
            : caster.transform.position + Vector3.up * 1.2f;
        Vector3 flat = DualBladeSlash.AimDirection(caster);
        flat.y = 0f;
        // The aim is flattened to the ground plane. If almost nothing is left, as when aiming
        // straight up or down, the caster's facing is used instead, so normalizing never works on
        // a zero vector.
        if (flat.sqrMagnitude < 0.001f)
        {
            flat = caster.transform.forward;
            flat.y = 0f;
        }
        flat = flat.normalized;

        // The caster is rooted for CastRootSeconds before the projectile exists. The same movement
        // object is passed to Init so the projectile can work with it later.
        ReturningThrowMovement movement = ReturningThrowMovement.Begin(player, CastRootSeconds);
        GameObject projectile = new GameObject("FATE.ReturningThrowProjectile")
        {
            transform = { position = origin, rotation = Quaternion.LookRotation(flat) }
        };
        projectile.AddComponent<ReturningThrowProjectile>().Init(
            caster, player, handle, weapon, damage, flat, speed, movement, hitRadius, tornadoWidth);
        // Hides the hand-held model so the weapon appears only as the flying projectile.
        if (handle != null)
        {
            handle.SetEquipmentActive(false);
        }
        MeleeSpellSfx.PlayThrow(caster);
        // Stowing after launch clears activeWeapon, so the caster fights unarmed until
        // RestoreWeapon runs.
        StowWeapon(caster);
        MeleeSpellDebug.Pop("Returning Throw");
        MeleeSpellPlugin.Log?.LogInfo($"Returning Throw: {weapon.itemName} launched at {speed:0.0} m/s (Dex {dexterity}, weapon skill {weaponSkill}, reach {reach:0.00}, hit radius {hitRadius:0.00}, hit cooldown {HitCooldownSeconds:0.00}s).");
    }

    private static float DamageOf(Character caster, Item weapon)
    {
        // Uses the average of the weapon's damage range; if reading it throws, the weapon
        // contributes 0. Example: damage 10–20, skill 40, Dex 30 gives 4 + 15 + 20 + 6 = 45.
        float weaponDamage = 0f;
        try { weaponDamage = (weapon.minimumDamage + weapon.maximumDamage) * 0.5f; }
        catch { }
        int weaponSkill = Stat(caster, WhirlingMaelstrom.WeaponSkill(caster));
        int dexterity = Stat(caster, Attribute.Dexterity);
        return 4f + weaponDamage + weaponSkill * 0.5f + dexterity * 0.2f;
    }

    /// <summary>
    /// Prefers the player's right weapon handle. Otherwise it falls back to the right socket of a
    /// CharacterCustomizationDefaults found among the children, inactive ones included. Any
    /// exception yields null.
    /// </summary>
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

    /// <summary>
    /// Returns the right-hand item unless it is a shield. In that case, when the hand is empty, or
    /// when the read throws, it returns activeWeapon instead.
    /// </summary>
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

    /// <summary>
    /// Axes, hammers and grimoires always qualify. Daggers and polearms qualify only by name:
    /// "dagger" for daggers, and "scythe", "poleaxe" or "bardiche" for polearms. Every other type,
    /// or an exception, yields false.
    /// </summary>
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
            if (type == ItemType.Axe || type == ItemType.Hammer || type == ItemType.Grimoire)
            {
                return true;
            }
            // Name matching works on one lowercase string, so a match in any of the three names
            // counts.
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

    /// <summary>
    /// Chooses between the missing-weapon and the wrong-weapon message, using the same
    /// MainHandWeapon check as Cast.
    /// </summary>
    internal static string RefusalText(Character caster)
    {
        if (MainHandWeapon(caster) == null)
        {
            return "Melee Spells: Returning Throw needs a weapon in the right hand";
        }
        return "Melee Spells: Returning Throw needs a dagger, axe, hammer or scythe";
    }

    /// <summary>
    /// Joins base name, refId and item name with spaces, treating each null as empty. A failure
    /// gives an empty string, which matches no weapon keyword.
    /// </summary>
    private static string WeaponIdentity(Item weapon)
    {
        try
        {
            return ((weapon.itemBaseName ?? string.Empty) + " "
                + (weapon.refId ?? string.Empty) + " "
                + (weapon.itemName ?? string.Empty)).ToLowerInvariant();
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// True from StowWeapon until RestoreWeapon, because an entry in StowedWeapons marks a weapon
    /// that is out.
    /// </summary>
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
            // Does nothing if a weapon is already stowed, so a second call cannot overwrite the
            // stored item. It also does nothing when the backing field was not found, since the
            // weapon could not be put back.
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
            ActiveWeaponField.SetValue(caster, null);
            MeleeSpellPlugin.Log?.LogInfo($"Returning Throw: {caster.name} fights unarmed while the weapon is out.");
        }
        catch (Exception e)
        {
            MeleeSpellPlugin.Log?.LogWarning($"Returning Throw could not stow the weapon: {e.Message}");
        }
    }

    /// <summary>
    /// Clears activeWeapon again only if it equals the stowed item. A different weapon equipped
    /// meanwhile is left alone.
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

    /// <summary>
    /// Removes the entry even when nothing is restored. The weapon is written back only if
    /// activeWeapon is still empty, so a weapon equipped during the flight is not replaced.
    /// </summary>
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

    /// <summary>
    /// Uses 0.3 × attackRadius, else 0.3 × strikeRadius, else 1.2. Example: attackRadius 5 gives
    /// 1.5, which Cast turns into a hit radius of 1.65 and a tornado width of 0.9.
    /// </summary>
    internal static float WeaponReach(Character caster)
    {
        try
        {
            Item weapon = MainHandWeapon(caster);
            if (weapon != null)
            {
                if (weapon.attackRadius > 0.01f)
                {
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

    /// <summary>
    /// Missing attributes or an exception count as 0, which leaves only the fixed parts of the
    /// speed and damage formulas.
    /// </summary>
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

    /// <summary>
    /// The best distance starts at radius squared, so a target must lie strictly within the radius.
    /// The caster, dead characters, players and non-hostiles are skipped. Returns null if none
    /// remain or the search throws.
    /// </summary>
    internal static Character NearestEnemy(Character caster, Vector3 from, float radius)
    {
        Character best = null;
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

    /// <summary>
    /// A player's summons, Deviant characters and anyone sharing the guard's alignment are not
    /// hostile. Any exception also yields false.
    /// </summary>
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
            return alignment != Alignment.Deviant && alignment != guardAlignment;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Applies a one-hit knock-back effect to the target; KnockbackForce of 1 rounds to a value of
    /// 1.
    /// </summary>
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
    /// <summary>
    /// Looked up once by name. When it is null, StowWeapon, KeepStowed and RestoreWeapon leave the
    /// weapon untouched.
    /// </summary>
    private static readonly FieldInfo ActiveWeaponField = typeof(Character).GetField(
        "<activeWeapon>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance);
}
