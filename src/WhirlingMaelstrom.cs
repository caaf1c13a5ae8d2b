using System;
using System.Collections.Generic;
using Tableflip;
using UnityEngine;
using Attribute = Tableflip.Attribute;

namespace GarreRel.FateMeleeSpells
{
    /// <summary>
    /// Spinning Maelstrom: the caster whirls with the weapon for as long as the cast is held, cutting every
    /// enemy within <see cref="Radius"/> yards each tick, while still free to walk.
    /// </summary>
    internal static class WhirlingMaelstrom
    {
        /// <summary>Reach of the whirl around the caster, in yards.</summary>
        internal const float Radius = 3.5f;

        /// <summary>Time between two cuts, in seconds.</summary>
        internal const float TickSeconds = 0.25f;

        /// <summary>
        /// While the cast is held, a completion is attempted every cast time plus the cooldown that
        /// follows it (0.4 + 0.4 s). No attempt for longer than this means the cast was let go.
        /// </summary>
        internal const float ReleaseSeconds = 1f;

        /// <summary>
        /// Time.time of the last completion attempt, stamped by the runtime even when the cooldown
        /// then refuses the completion.
        /// </summary>
        internal static float lastCompleteCall;

        /// <summary>
        /// The skill that goes with the weapon in the caster's hand. A weapon with no skill of its own
        /// scales with melee.
        /// </summary>
        internal static Attribute WeaponSkill(Character caster)
        {
            ItemType type;
            try
            {
                type = caster != null && caster.activeWeapon != null ? caster.activeWeapon.itemType : ItemType.None;
            }
            catch
            {
                type = ItemType.None;
            }

            switch (type)
            {
                case ItemType.Sword: return Attribute.SkillSword;
                case ItemType.Axe: return Attribute.SkillAxe;
                case ItemType.Hammer: return Attribute.SkillHammer;
                case ItemType.Dagger: return Attribute.SkillDagger;
                case ItemType.Spear: return Attribute.SkillSpear;
                case ItemType.Polearm: return Attribute.SkillPolearm;
                case ItemType.Grimoire: return Attribute.SkillGrimoire;
                default: return Attribute.melee;
            }
        }

        /// <summary>
        /// Any exception while reading the weapon counts as no weapon. Staves and grimoires are not
        /// melee weapons.
        /// </summary>
        internal static bool HasEligibleWeapon(Character caster)
        {
            try
            {
                if (caster == null || caster.activeWeapon == null) return false;
                ItemType type = caster.activeWeapon.itemType;
                return type == ItemType.Sword || type == ItemType.Axe || type == ItemType.Hammer
                    || type == ItemType.Dagger || type == ItemType.Spear || type == ItemType.Polearm;
            }
            catch
            {
                return false;
            }
        }

        internal static string RefusalText(Character caster)
        {
            if (caster == null || caster.activeWeapon == null)
            {
                return "Melee Spells: Spinning Maelstrom needs a weapon in hand";
            }
            return "Melee Spells: Spinning Maelstrom needs a sword, axe, hammer, dagger, spear or polearm";
        }

        /// <summary>
        /// A Start while the caster already whirls keeps that whirl going; the runtime has just
        /// stamped <see cref="lastCompleteCall"/>.
        /// </summary>
        internal static void Start(Character caster)
        {
            if (caster == null || !caster.Alive()) return;
            try
            {
                WhirlingMaelstromSpin spin = caster.GetComponent<WhirlingMaelstromSpin>();
                if (spin == null) spin = caster.gameObject.AddComponent<WhirlingMaelstromSpin>();
                spin.Begin(caster);
            }
            catch (Exception e)
            {
                MeleeSpellPlugin.Log?.LogWarning("Spinning Maelstrom could not start: " + e.Message);
            }
        }

        /// <summary>
        /// With weapon skill 10, Str 20 and Dex 20: 2 + 3 + 3 + 2 = 10 damage per cut.
        /// </summary>
        internal static int TickDamage(Character caster)
        {
            return Mathf.RoundToInt(2f + 0.3f * ReturningThrow.Stat(caster, WeaponSkill(caster))
                + 0.15f * ReturningThrow.Stat(caster, Attribute.Strength)
                + 0.1f * ReturningThrow.Stat(caster, Attribute.Dexterity));
        }

        /// <summary>
        /// Cuts every living, hostile, non-player character in reach once and returns how many took damage.
        /// </summary>
        internal static int Strike(Character caster, int damage)
        {
            Collider[] nearby;
            try
            {
                nearby = Physics.OverlapSphere(caster.transform.position, Radius);
            }
            catch
            {
                return 0;
            }

            var struck = new HashSet<Character>();
            int hits = 0;
            foreach (Collider collider in nearby)
            {
                Character other;
                try { other = collider.GetComponentInParent<Character>(); }
                catch { continue; }

                if (other == null || other == caster || !other.Alive() || other.IsPlayer()) continue;
                if (!ReturningThrow.Hostile(other, caster) || !struck.Add(other)) continue;
                try
                {
                    if (MeleeSpellDamage.Hit(caster, other, damage) > 0) hits++;
                }
                catch (Exception e)
                {
                    MeleeSpellPlugin.Log?.LogWarning("Spinning Maelstrom could not damage " + other.name + ": " + e.Message);
                }
            }

            return hits;
        }
    }

    /// <summary>
    /// One whirl per caster, added on first use and reused. It runs while completion attempts keep
    /// coming and cleans up its sound and tornado when it stops.
    /// </summary>
    internal sealed class WhirlingMaelstromSpin : MonoBehaviour
    {
        private Character caster;
        private GameObject tornado;
        private bool running;
        private float nextTick;
        private int hits;

        internal void Begin(Character owner)
        {
            if (running) return;
            caster = owner;
            running = true;
            hits = 0;
            // The first cut lands on the next frame.
            nextTick = Time.time;
            MeleeSpellSfx.PlaySpinLoop(owner);
            tornado = MeleeSpellVfx.SpawnFollow(owner.transform, MeleeSpellVfx.TornadoNames, "Spinning Maelstrom tornado");
            MeleeSpellDebug.Pop("Spinning Maelstrom");
            MeleeSpellPlugin.Log?.LogInfo("Spinning Maelstrom starts: " + WhirlingMaelstrom.TickDamage(owner)
                + " damage every " + WhirlingMaelstrom.TickSeconds.ToString("0.00") + "s within "
                + WhirlingMaelstrom.Radius.ToString("0.0") + "m while the cast is held.");
        }

        private void Update()
        {
            if (!running) return;
            if (caster == null || !caster.Alive())
            {
                Stop("the caster is down");
                return;
            }
            if (!WhirlingMaelstrom.HasEligibleWeapon(caster))
            {
                Stop("no melee weapon in hand");
                return;
            }
            if (Time.time - WhirlingMaelstrom.lastCompleteCall > WhirlingMaelstrom.ReleaseSeconds)
            {
                Stop("the cast was let go");
                return;
            }

            Player player = caster as Player;
            // The caster keeps walking while whirling.
            MeleeSpellMovement.Free(player);
            if (Time.time < nextTick) return;
            nextTick = Time.time + WhirlingMaelstrom.TickSeconds;
            MeleeSpellSpin.Run(player, 360f, WhirlingMaelstrom.TickSeconds);
            int tickHits = WhirlingMaelstrom.Strike(caster, WhirlingMaelstrom.TickDamage(caster));
            if (tickHits > 0) DualBladeSlash.PlayStrikeSound(caster);
            hits += tickHits;
        }

        private void Stop(string reason)
        {
            running = false;
            Cleanup();
            MeleeSpellPlugin.Log?.LogInfo("Spinning Maelstrom ends (" + reason + ") after " + hits + " hit(s).");
        }

        private void Cleanup()
        {
            MeleeSpellSfx.StopSpin();
            try { if (tornado != null) Destroy(tornado); }
            catch (Exception e) { MeleeSpellPlugin.Log?.LogWarning("Spinning Maelstrom could not clear its tornado: " + e.Message); }
            tornado = null;
        }

        private void OnDestroy()
        {
            if (running) Cleanup();
        }
    }
}
