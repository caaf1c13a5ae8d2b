/*
 * Installs and checks the Harmony patches that connect the melee spells to the game. Apply patches
 * Character.CompleteSpell, Character.TryCastCurrentSpell and CharacterVitals.ApplyDamage with
 * handlers in this class and in MeleeSpellRuntime, and adds a VFX logging probe. It records the
 * two cast methods so Report and Ensure can later inspect their prefix lists, and Ensure reruns
 * Apply when another patcher has removed one of this plugin's prefixes. The remaining handlers
 * either log or, for ApplyDamage, cancel damage to a character whose Parry stance is up.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using Tableflip;
using UnityEngine;

namespace GarreRel.FateMeleeSpells;

internal static class MeleeSpellHooks
{
    /// <summary>
    /// Set only after CompleteSpell is patched. It stays null when the lookup failed, which HasOurs
    /// and Count treat as not hooked.
    /// </summary>
    internal static MethodBase CompleteSpellMethod;
    /// <summary>
    /// Unscaled time of the last VFX probe log line, used for its one-second throttle.
    /// </summary>
    private static float lastProbeLog;
    internal static MethodBase TryCastMethod;

    internal static void Apply(Harmony harmony)
    {
        try
        {
            // The exact parameter list selects one overload. A signature change in the game makes
            // this return null.
            MethodInfo method = AccessTools.Method(typeof(Character), "CompleteSpell",
                new[] { typeof(Vector3?), typeof(Vector3?), typeof(Character), typeof(Item), typeof(SpellData) });
            if (method == null)
            {
                MeleeSpellPlugin.Log?.LogWarning("Character.CompleteSpell was not found; melee spells will do nothing.");
                // Returning here also leaves the probe, the cast gate and the Parry hook
                // uninstalled, since they come after this point.
                return;
            }

            harmony.Patch(method, prefix: new HarmonyMethod(typeof(MeleeSpellRuntime), "BeforeComplete"),
                          postfix: new HarmonyMethod(typeof(MeleeSpellHooks), nameof(AfterCast)));
            // The finalizer is attached in a separate Patch call. It only logs and leaves the
            // exception thrown.
            harmony.Patch(method, finalizer: new HarmonyMethod(typeof(MeleeSpellHooks), nameof(CompleteSpellThrew)));
            CompleteSpellMethod = method;
            MeleeSpellPlugin.Log?.LogInfo("Cast hook installed on Character.CompleteSpell.");
            MeleeSpellPlugin.Log?.LogInfo("Patched \"" + method.DeclaringType?.FullName + "\" in " + method.DeclaringType?.Assembly.Location);
            Report();

            // Diagnostics only: log which SpellData the game hands the VFX
            // routine, throttled to one line per second.
            MethodInfo vfx = AccessTools.Method(typeof(Character), "SpawnImpactVfxForSpell",
                new[] { typeof(SpellData), typeof(float), typeof(Vector3), typeof(Quaternion), typeof(Character) });
            if (vfx != null)
            {
                harmony.Patch(vfx, prefix: new HarmonyMethod(typeof(MeleeSpellHooks), nameof(VfxProbe)));
                MeleeSpellPlugin.Log?.LogInfo("Impact VFX probe installed on " + vfx.DeclaringType?.Assembly.Location);
            }
            else
            {
                MeleeSpellPlugin.Log?.LogWarning("SpawnImpactVfxForSpell was not found; the probe is missing.");
            }

            // Diagnostics: how many copies of the game assembly are loaded.
            int copies = 0;
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = null;
                // Any exception from one assembly is swallowed, so a single bad assembly does not
                // stop the count.
                try { t = asm.GetType("Tableflip.Character", false); } catch { }
                if (t == null) continue;
                copies++;
                // A copy whose type differs from typeof(Character) comes from a second load of the
                // game assembly. The patches here target only the referenced type, so that copy is
                // not patched.
                MeleeSpellPlugin.Log?.LogInfo("Tableflip.Character copy " + copies + " from " + asm.Location
                    + " (matches our reference: " + (t == typeof(Character)) + ")");
            }
            MeleeSpellPlugin.Log?.LogInfo("Tableflip.Character copies loaded: " + copies + ".");

            // Cast gate for the melee spells.
            MethodInfo tryCast = AccessTools.Method(typeof(Character), "TryCastCurrentSpell",
                new[] { typeof(Vector3?), typeof(Vector3?), typeof(Character), typeof(Item) });
            if (tryCast != null)
            {
                harmony.Patch(tryCast, prefix: new HarmonyMethod(typeof(MeleeSpellRuntime), "BeforeCast"),
                              postfix: new HarmonyMethod(typeof(MeleeSpellRuntime), "AfterCastAccepted"));
                TryCastMethod = tryCast;
                MeleeSpellPlugin.Log?.LogInfo("Cast gate installed on Character.TryCastCurrentSpell.");
                Report();
            }
            else
            {
                MeleeSpellPlugin.Log?.LogWarning("Character.TryCastCurrentSpell was not found; melee spells can be spammed.");
            }

            // Parry guard: blocks incoming damage while the stance is up.
            MethodInfo applyDamage = AccessTools.Method(typeof(CharacterVitals), "ApplyDamage",
                new[] { typeof(CharacterVitals.Damage), typeof(bool), typeof(bool) });
            if (applyDamage != null)
            {
                harmony.Patch(applyDamage, prefix: new HarmonyMethod(typeof(MeleeSpellHooks), nameof(BeforeVitalsDamage)));
                MeleeSpellPlugin.Log?.LogInfo("Guard hook installed on CharacterVitals.ApplyDamage.");
            }
            else
            {
                MeleeSpellPlugin.Log?.LogWarning("CharacterVitals.ApplyDamage was not found; Parry cannot block.");
            }
        }
        catch (Exception e)
        {
            // A throw anywhere in Apply lands here, so every hook after the failing step stays
            // uninstalled.
            MeleeSpellPlugin.Log?.LogWarning("Could not hook CompleteSpell: " + e.Message);
        }
    }

    /// <summary>
    /// Harmony prefix: returning false skips the original ApplyDamage, so a guarding character
    /// takes no damage at all, and AegisStance.Blocked receives the attacker and the blocked
    /// amount. Every other case, including a failure here, returns true and lets the damage
    /// through. MeleeSpellDamage.Hit also goes through ApplyDamage, so spell hits on a guarding
    /// target are blocked the same way.
    /// </summary>
    private static bool BeforeVitalsDamage(CharacterVitals __instance, CharacterVitals.Damage data)
    {
        try
        {
            if (!MeleeSpellPlugin.ModEnabled || __instance == null || data == null) return true;
            Character guard = __instance.Char;
            if (guard == null || !AegisStance.Guarding(guard)) return true;
            // Damage without a source still counts as blocked, with a null attacker.
            Character attacker = data.source != null ? data.source.Char : null;
            AegisStance.Blocked(guard, attacker, data.value);
            return false;
        }
        catch (Exception e)
        {
            MeleeSpellPlugin.Log?.LogWarning("Parry block check failed: " + e.Message);
            return true;
        }
    }

    private static void VfxProbe(object __instance, SpellData chosenSpell)
    {
        // Throttled: the routine runs on every cast, so log at most one line per second.
        try
        {
            if (Time.unscaledTime - lastProbeLog < 1f) return;
            lastProbeLog = Time.unscaledTime;
            Type t = __instance?.GetType();
            MeleeSpellPlugin.Log?.LogInfo("VFX probe: spell=" + (chosenSpell == null ? "none" : chosenSpell.spellName)
                + " caster type=" + t?.FullName + " caster asm=" + t?.Assembly.Location
                + " same type as ours=" + (t == typeof(Character))
                + " patched asm=" + typeof(Character).Assembly.Location);
        }
        catch (Exception e)
        {
            MeleeSpellPlugin.Log?.LogWarning("VFX probe failed: " + e.Message);
        }
    }

    internal static void Report()
    {
        try
        {
            MeleeSpellPlugin.Log?.LogInfo(
                "Hook check: CompleteSpell prefixes=" + Count(CompleteSpellMethod)
                + " (ours=" + HasOurs(CompleteSpellMethod)
                + "), TryCastCurrentSpell prefixes=" + Count(TryCastMethod)
                + " (ours=" + HasOurs(TryCastMethod) + "), owners=" + Owners(CompleteSpellMethod) + ".");
        }
        catch (Exception e)
        {
            MeleeSpellPlugin.Log?.LogWarning("Hook check failed: " + e.Message);
        }
    }

    internal static void Ensure()
    {
        // Only the two cast hooks are checked here; the Parry hook and the probe are not verified.
        if (HasOurs(CompleteSpellMethod) && HasOurs(TryCastMethod)) return;
        MeleeSpellPlugin.Log?.LogWarning("Melee spell hooks were removed by something else; reinstalling them.");
        // Apply patches every target again, including those whose patches are still in place.
        Apply(MeleeSpellPlugin.HarmonyInstance);
    }

    /// <summary>
    /// A null method, meaning the lookup failed, and a method with no patch info both count as not
    /// hooked.
    /// </summary>
    private static bool HasOurs(MethodBase method)
    {
        if (method == null) return false;
        Patches patches = Harmony.GetPatchInfo(method);
        if (patches == null) return false;
        // Only prefixes are inspected, matched by the owner ID.
        foreach (Patch patch in patches.Prefixes)
            if (patch.owner == MeleeSpellPlugin.Guid) return true;
        return false;
    }

    /// <summary>
    /// Returns the distinct owner IDs of the method's prefixes in first-seen order, joined by
    /// commas. A "?" means the method was never found, and "none" means it has no patches.
    /// </summary>
    private static string Owners(MethodBase method)
    {
        if (method == null) return "?";
        Patches patches = Harmony.GetPatchInfo(method);
        if (patches == null) return "none";
        List<string> owners = new List<string>();
        foreach (Patch patch in patches.Prefixes)
            if (!owners.Contains(patch.owner)) owners.Add(patch.owner);
        return string.Join(",", owners.ToArray());
    }

    /// <summary>
    /// Returns -1 for a method that was never found and 0 for one with no patch info. Otherwise it
    /// returns the number of prefixes from any owner.
    /// </summary>
    private static int Count(MethodBase method)
    {
        if (method == null) return -1;
        Patches patches = Harmony.GetPatchInfo(method);
        return patches == null ? 0 : patches.Prefixes.Count;
    }

    /// <summary>
    /// Harmony finalizer: returning the received exception keeps it thrown, so this only adds a log
    /// line.
    /// </summary>
    private static Exception CompleteSpellThrew(Exception __exception)
    {
        if (__exception != null)
            MeleeSpellPlugin.Log?.LogError("Character.CompleteSpell threw: " + __exception);
        return __exception;
    }

    /// <summary>
    /// Postfix on CompleteSpell. It dispatches nothing itself and only logs melee spell casts when
    /// the Diagnostics setting is on.
    /// </summary>
    private static void AfterCast(Character __instance, SpellData overrideSpell)
    {
        try
        {
            if (!MeleeSpellPlugin.ModEnabled) return;
            // An override spell passed to CompleteSpell takes precedence over the caster's active
            // spell.
            SpellData spell = overrideSpell != null ? overrideSpell : __instance?.GetActiveSpell;
            // Only spells whose names start with MeleeSpell_ pass; the comparison is ordinal and
            // case-sensitive.
            if (spell == null || spell.spellName == null || !spell.spellName.StartsWith("MeleeSpell_", StringComparison.Ordinal)) return;
            string who = __instance != null && __instance.IsPlayer() ? "the player" : (__instance != null ? __instance.name : "nobody");
            if (MeleeSpellPlugin.Diagnostics != null && MeleeSpellPlugin.Diagnostics.Value)
                MeleeSpellPlugin.Log.LogInfo("Cast " + spell.spellName + " from " + who + " (mana " + (__instance != null ? __instance.Mana().ToString() : "?") + ", stamina " + (__instance != null ? __instance.Stamina().ToString() : "?") + ").");
        }
        catch (Exception e)
        {
            MeleeSpellPlugin.Log?.LogWarning("Melee spell dispatch failed: " + e.Message);
        }
    }
}
