// Stand-in for the game (Tableflip), which cannot be had here: the enums the plugin and the scene use.
namespace Tableflip
{
    /// <summary>Character stats; the lower-case spellings are the same stat.</summary>
    public enum Attribute
    {
        Strength,
        Dexterity,
        Iniciative,
        melee,
        dualWield,
        shield,
        SkillSword,
        SkillAxe,
        SkillHammer,
        SkillDagger,
        SkillSpear,
        SkillPolearm,
        SkillGrimoire,
        strength = Strength,
        dexterity = Dexterity
    }

    public enum ItemType
    {
        None,
        Sword,
        Axe,
        Hammer,
        Dagger,
        Spear,
        Polearm,
        Staff,
        Grimoire,
        Bow,
        Shield,
        Scroll,
        Potion
    }

    public enum EffectType
    {
        MovementSpeed,
        KnockBack,
        Knockback = KnockBack,
        PercentageAttackDamage,
        DamageOfStatAttack,
        AttributeDamageMultiplier,
        DamageInflictedMultiplier
    }

    public enum ActivationType
    {
        Always,
        OnHit,
        Stat
    }

    public enum ItemTarget
    {
        Self,
        Target
    }

    public enum DamageType
    {
        Physical
    }

    public enum WeaponHand
    {
        Right,
        Left
    }

    public enum Alignment
    {
        Neutral,
        Good,
        Evil,
        Deviant
    }

    public enum SpellSphere
    {
        Attack,
        Defense
    }
}
