/*
 * Defines the six melee spells as MeleeSpellDef records and writes each one into the game's
 * database as a SpellData plus a scroll ItemData that teaches it. Install first has
 * MeleeSpellIcons load the icons and copies their names onto the definitions. It then finds or
 * creates each spell and scroll by name, overwrites their fields from the definition, and records
 * the pair in ScrollEntries. A thrown exception, or a database that lacks its lists, leaves
 * Installed false. A later call then starts over and updates the objects an earlier attempt
 * already added instead of adding new ones.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Tableflip;
using UnityEngine;
using Attribute = Tableflip.Attribute;

namespace GarreRel.FateMeleeSpells
{
    /// <summary>
    /// The six melee spells and their scrolls. Install registers them in the game database once it
    /// exists; the runtime looks every cast up here by its Id.
    /// </summary>
    internal static class SpellCatalog
    {
        /// <summary>One registered scroll, the spell it teaches and the definition behind both.</summary>
        internal sealed class ScrollEntry
        {
            /// <summary>
            /// The definition from Spells. Install matches entries on this reference, so a
            /// definition gets one entry however many attempts run.
            /// </summary>
            internal MeleeSpellDef Def;
            /// <summary>
            /// The SpellData found in or added to db.spells for this definition.
            /// </summary>
            internal SpellData Spell;
            /// <summary>
            /// The scroll found in or added to db.items, whose spell field points at Spell.
            /// </summary>
            internal ItemData Scroll;
        }

        /// <summary>
        /// Set only once every spell and scroll is in the database. Until then the Driver calls
        /// Install again a second later.
        /// </summary>
        internal static bool Installed { get; private set; }

        /// <summary>
        /// One entry per definition. It is added the first time Install gets through that
        /// definition and is never removed or replaced, so its order follows Spells.
        /// </summary>
        internal static readonly List<ScrollEntry> ScrollEntries = new List<ScrollEntry>();

        /// <summary>
        /// An accepted cast holds its spell for CastTime; the completion then starts the Cooldown. For
        /// example, Cooldown 0.5 and CastTime 0.6 let the cast complete 0.6 s after it was accepted.
        /// </summary>
        internal static readonly List<MeleeSpellDef> Spells = new List<MeleeSpellDef>
        {
            Def("MeleeSpell_DualBladeSlash", "Dual Blade Slash", SpellSphere.Attack, 10, 15, 0.6f, 0.5f, 6,
                ItemTarget.Target, "Spin and cut through every enemy along the aim, then dash after them. Needs a weapon in each hand.",
                Attribute.Dexterity, 15, requiresDualWield: true),
            Def("MeleeSpell_AegisStance", "Parry", SpellSphere.Defense, 4, 10, 0.3f, 0.3f, 0,
                ItemTarget.Self, "Raise the shield: a blocked strike throws the enemies around you back. Needs a shield.",
                Attribute.Strength, 15, requiresShield: true),
            Def("MeleeSpell_PiercingStep", "Piercing Step", SpellSphere.Attack, 8, 12, 0.5f, 0.5f, 8,
                ItemTarget.Target, "Drill forward with the point, striking all the way. Needs a spear or polearm.",
                Attribute.Dexterity, 15, requiresSpearOrPolearm: true),
            Def("MeleeSpell_Shadowstep", "Shadowstep", SpellSphere.Attack, 12, 5, 0.6f, 0.5f, 20,
                ItemTarget.Target, "Step through the shadows to the ground under the cursor and strike harder for a moment.",
                Attribute.Dexterity, 20),
            Def("MeleeSpell_WhirlingMaelstrom", "Spinning Maelstrom", SpellSphere.Attack, 6, 8, 0.4f, 0.4f, 4,
                ItemTarget.Target, "Whirl for as long as the cast is held, cutting every enemy around you. Needs a melee weapon.",
                Attribute.Strength, 20, requiresWhirlingWeapon: true),
            Def("MeleeSpell_ReturningEdge", "Returning Throw", SpellSphere.Attack, 5, 10, 0.5f, 0.5f, 16,
                ItemTarget.Target, "Throw the weapon in your right hand: it seeks enemies, bounces off walls and comes back.",
                Attribute.Dexterity, 18, requiresReturningWeapon: true),
        };

        /// <summary>
        /// The scroll's item name is always "Scroll of " plus the display name, e.g. "Scroll of
        /// Parry" for MeleeSpell_AegisStance. Install finds scrolls by that name, so changing a
        /// display name registers a new scroll rather than renaming the old one. Each definition
        /// gets exactly one attribute requirement, and the entries above set at most one requires
        /// flag each.
        /// </summary>
        private static MeleeSpellDef Def(string id, string displayName, SpellSphere sphere, int mana, int stamina,
            float castTime, float cooldown, int range, ItemTarget target, string description,
            Attribute attribute, int minimum, bool requiresDualWield = false, bool requiresShield = false,
            bool requiresSpearOrPolearm = false, bool requiresWhirlingWeapon = false,
            bool requiresReturningWeapon = false)
        {
            var def = new MeleeSpellDef
            {
                Id = id,
                DisplayName = displayName,
                ScrollItemName = "Scroll of " + displayName,
                Sphere = sphere,
                Mana = mana,
                Stamina = stamina,
                CastTime = castTime,
                Cooldown = cooldown,
                Range = range,
                Target = target,
                Description = description,
                Implemented = true,
                RequiresDualWield = requiresDualWield,
                RequiresShield = requiresShield,
                RequiresSpearOrPolearm = requiresSpearOrPolearm,
                RequiresWhirlingWeapon = requiresWhirlingWeapon,
                RequiresReturningWeapon = requiresReturningWeapon,
            };
            // Install turns each (attribute, minimum) pair into one ItemData.Requirement on the
            // scroll, e.g. Dexterity 15 for Dual Blade Slash.
            def.Requirements.Add((attribute, minimum));
            return def;
        }

        /// <summary>
        /// Loads the icons, then registers one SpellData and one scroll per spell. Entries already in
        /// the database from an earlier, failed attempt are reused, so nothing is added twice.
        /// </summary>
        internal static void Install(FateDB db, ManualLogSource log)
        {
            // Returns at once after a success, so repeated calls cost nothing. A null database
            // returns without logging and leaves Installed false.
            if (Installed || db == null) return;
            try
            {
                // Called on every attempt, before the database lists are checked.
                MeleeSpellIcons.Load(db, log);
                // These must run before the loop below, which copies def.Icon and def.ScrollIcon
                // onto the spell and the scroll.
                UseIcons("MeleeSpell_DualBladeSlash", MeleeSpellIcons.DualBladeSpellReady, MeleeSpellIcons.DualBladeSpellIcon,
                    MeleeSpellIcons.DualBladeScrollReady, MeleeSpellIcons.DualBladeScrollIcon);
                UseIcons("MeleeSpell_AegisStance", MeleeSpellIcons.AegisSpellReady, MeleeSpellIcons.AegisSpellIcon,
                    MeleeSpellIcons.AegisScrollReady, MeleeSpellIcons.AegisScrollIcon);
                UseIcons("MeleeSpell_PiercingStep", MeleeSpellIcons.PiercingSpellReady, MeleeSpellIcons.PiercingSpellIcon,
                    MeleeSpellIcons.PiercingScrollReady, MeleeSpellIcons.PiercingScrollIcon);
                UseIcons("MeleeSpell_Shadowstep", MeleeSpellIcons.ShadowstepSpellReady, MeleeSpellIcons.ShadowstepSpellIcon,
                    MeleeSpellIcons.ShadowstepScrollReady, MeleeSpellIcons.ShadowstepScrollIcon);
                UseIcons("MeleeSpell_WhirlingMaelstrom", MeleeSpellIcons.WhirlingSpellReady, MeleeSpellIcons.WhirlingSpellIcon,
                    MeleeSpellIcons.WhirlingScrollReady, MeleeSpellIcons.WhirlingScrollIcon);
                UseIcons("MeleeSpell_ReturningEdge", MeleeSpellIcons.ReturningSpellReady, MeleeSpellIcons.ReturningSpellIcon,
                    MeleeSpellIcons.ReturningScrollReady, MeleeSpellIcons.ReturningScrollIcon);

                // Without either list the loop can neither find nor add anything. Returning here
                // leaves Installed false for the next attempt.
                if (db.spells == null || db.items == null)
                {
                    log?.LogWarning("The game database has no spell or item list yet; the melee spells wait for it.");
                    return;
                }

                foreach (MeleeSpellDef def in Spells)
                {
                    // Matched on spellName equal to the Id, skipping null slots. A spell found
                    // here is updated in place, so a retry changes the existing object and adds
                    // nothing to the list.
                    SpellData spell = db.spells.Find(s => s != null && s.spellName == def.Id);
                    if (spell == null)
                    {
                        spell = ScriptableObject.CreateInstance<SpellData>();
                        db.spells.Add(spell);
                    }
                    // Both Unity's object name and the spellName that lookups compare get the Id.
                    spell.name = def.Id;
                    spell.spellName = def.Id;
                    spell.castTime = def.CastTime;
                    spell.cooldown = def.Cooldown;
                    spell.manaCost = def.Mana;
                    spell.staminaCost = def.Stamina;
                    spell.range = def.Range;
                    spell.target = def.Target;
                    spell.sphere = def.Sphere;
                    spell.description = def.Description;
                    spell.iconName = def.Icon;

                    // The merchants' manifest is the database's item list, so the scroll is sold from
                    // the place it is added here.
                    ItemData scroll = db.items.Find(i => i != null && i.itemName == def.ScrollItemName);
                    if (scroll == null)
                    {
                        scroll = ScriptableObject.CreateInstance<ItemData>();
                        db.items.Add(scroll);
                    }
                    scroll.name = def.ScrollItemName;
                    scroll.itemName = def.ScrollItemName;
                    scroll.itemType = ItemType.Scroll;
                    scroll.iconName = def.ScrollIcon;
                    scroll.description = def.Description;
                    scroll.spell = spell;
                    // The list is replaced rather than appended to, so a retry does not pile up
                    // duplicate requirements on a scroll found again.
                    scroll.requirements = new List<ItemData.Requirement>();
                    foreach (var (attribute, minimum) in def.Requirements)
                        scroll.requirements.Add(new ItemData.Requirement { attribute = attribute, minimum = minimum });

                    // Compared by reference on Def. An entry added during an attempt that later
                    // threw is kept as first added and not added a second time.
                    if (!ScrollEntries.Exists(e => e.Def == def))
                        ScrollEntries.Add(new ScrollEntry { Def = def, Spell = spell, Scroll = scroll });
                    // Per-spell lines are logged both when no Diagnostics setting exists and when
                    // it is true.
                    if (MeleeSpellPlugin.Diagnostics == null || MeleeSpellPlugin.Diagnostics.Value)
                        log?.LogInfo("Registered " + def.Id + " (" + def.DisplayName + ", icon " + def.Icon
                            + ") and " + def.ScrollItemName + " (icon " + def.ScrollIcon + ").");
                }

                // Reached only after every definition went through the loop. Spells written before
                // an exception stay in the database and are reused by the retry.
                Installed = true;
                log?.LogInfo("Melee spells registered: " + Spells.Count + " spells and " + ScrollEntries.Count + " scrolls.");
            }
            catch (Exception exception)
            {
                // Only the message is logged, not the stack trace.
                log?.LogWarning("Could not register the melee spells; trying again: " + exception.Message);
            }
        }

        /// <summary>
        /// An icon that did not load keeps the plain "scroll" picture.
        /// </summary>
        private static void UseIcons(string id, bool spellReady, string spellIcon, bool scrollReady, string scrollIcon)
        {
            // An id that is not in Spells changes nothing.
            MeleeSpellDef def = Spells.Find(d => d.Id == id);
            if (def == null) return;
            // With spellReady false, Icon becomes "scroll" whatever spellIcon holds. ScrollIcon
            // follows scrollReady the same way, independently.
            def.Icon = spellReady ? spellIcon : "scroll";
            def.ScrollIcon = scrollReady ? scrollIcon : "scroll";
        }
    }
}
