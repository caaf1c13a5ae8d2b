/*
 * Holds the fixed settings for one melee spell and the scroll that teaches it: costs, timing,
 * range, targeting, description text, icon names and the weapon and attribute conditions a caster
 * must meet. It carries no behaviour of its own.
 */
using System.Collections.Generic;
using Cleverous.Prodigy;
using Tableflip;

namespace GarreRel.FateMeleeSpells
{
    /// <summary>Describes one melee spell and its matching scroll.</summary>
    internal sealed class MeleeSpellDef
    {
        internal string Id;
        internal string DisplayName;
        internal string ScrollItemName;
        internal SpellSphere Sphere;
        internal int Mana;
        internal int Stamina;
        internal float CastTime;
        internal float Cooldown;
        internal int Range;
        internal ItemTarget Target;
        internal string Description;
        internal bool Implemented;
        internal bool RequiresDualWield;
        internal bool RequiresShield;
        internal bool RequiresSpearOrPolearm;
        internal bool RequiresWhirlingWeapon;
        internal bool RequiresReturningWeapon;
        internal string Icon = "scroll";
        internal string ScrollIcon = "scroll";
        /// <summary>
        /// Each entry pairs an attribute with the minimum value it must reach. The list starts
        /// empty and is readonly, so entries are added to it in place rather than by replacing the
        /// list.
        /// </summary>
        internal readonly List<(Attribute attribute, int minimum)> Requirements
            = new List<(Attribute, int)>();
    }
}
