/*
 * Computes and applies the damage of one melee spell hit. Hit checks both characters, gets a value
 * from Roll, plays a sound on a critical and passes a physical Damage record to the target's
 * vitals. Roll spreads the spell's base damage over the caster's weapon window, adds the caster's
 * attack effects and doubles the result on a critical from RollCritical. Each step that touches
 * game objects sits in its own try block, so a failing lookup falls back to defaults instead of
 * stopping the hit.
 */
using System;
using Tableflip;
using UnityEngine;
using Attribute = Tableflip.Attribute;

namespace GarreRel.FateMeleeSpells;

internal static class MeleeSpellDamage
{
    internal static bool RollCritical(Character caster)
    {
        try
        {
            if (caster == null) return false;
            const float scaleFactor = 0.03f;
            const float rawValueAt100Percent = 50f;
            int points = caster.SkillPoints(Attribute.Iniciative);
            // The chance in percent grows with initiative points and flattens toward 50. At 100
            // points the divisor is 100 * 0.03 + 1 = 4, so raw = 50 - 12.5 = 37.5, a 37.5% chance.
            // At 0 points raw is 0 and the check below fails.
            float raw = rawValueAt100Percent - (rawValueAt100Percent / ((points * scaleFactor) + 1f));

            if (raw > rawValueAt100Percent) raw = rawValueAt100Percent;
            return raw > 0f && UnityEngine.Random.Range(0f, 100f) < raw;
        }
        catch
        {
            return false;
        }
    }

    internal static int Roll(Character caster, float baseDamage, out bool critical)
    {
        // Melee weapon damage is a min/max range. Vary each cast across the
        // weapon's own window around the spell's base, so a heavier weapon
        // hits harder; without such a range the default window applies.
        float lowBonus = 0.8f;
        float highBonus = 1.2f;
        try
        {
            Item weapon = caster != null ? caster.activeWeapon : null;
            if (weapon != null && weapon.minimumDamage > 0f && weapon.maximumDamage > weapon.minimumDamage)
            {
                float mean = (weapon.minimumDamage + weapon.maximumDamage) * 0.5f;
                // Ratios to the mean set the window. A 10–30 weapon has a mean of 20, giving low
                // 0.5 and high 1.5, so a base of 40 rolls between 20 and 60.
                lowBonus = Mathf.Clamp(weapon.minimumDamage / mean, 0.1f, 1f);
                highBonus = Mathf.Clamp(weapon.maximumDamage / mean, 1f, 3f);
            }
        }
        catch
        {
        }

        int damage = Mathf.Max(1, Mathf.RoundToInt(UnityEngine.Random.Range(baseDamage * lowBonus, baseDamage * highBonus)));
        try
        {
            if (caster != null)
            {
                // The percentage bonus rounds up, so 40 damage with 25% adds 10, and any positive
                // fraction adds at least one. The flat stat bonus after it is truncated to an int.
                damage += Mathf.CeilToInt(damage * caster.EffectValue(EffectType.PercentageAttackDamage) / 100f);
                damage += (int)caster.EffectValue(EffectType.DamageOfStatAttack);
            }
        }
        catch
        {
        }

        critical = RollCritical(caster);
        // A critical doubles the total after all bonuses have been added.
        if (critical) damage += damage;
        return Mathf.Max(1, damage);
    }

    internal static int Hit(Character caster, Character target, float baseDamage)
    {
        if (caster == null || target == null) return 0;
        int damage = Roll(caster, baseDamage, out bool critical);

        try
        { if (critical) SingletonBehaviour<AudioManager>.Instance.PlayAudioClip(AudioData.AudioClipName.diceThrow, true); }
        catch
        {
        }

        try
        {
            target.MyVitals.ApplyDamage(new CharacterVitals.Damage
            {
                damageType = DamageType.Physical,
                source = caster.MyVitals,
                value = damage,
                isCritical = critical,
            }, true, false);
            return damage;
        }
        catch (Exception e)
        {
            MeleeSpellPlugin.Log?.LogWarning("Spell damage could not be applied to " + target.name + ": " + e.Message);
            return 0;
        }
    }
}
