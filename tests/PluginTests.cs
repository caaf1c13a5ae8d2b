/*
 * Checks the plugin's life in a running game world. Loading must write the config sections,
 * install Harmony prefixes owned by MeleeSpellPlugin.Guid on four game methods, write a version
 * marker and create the driver object. Prefixes stripped by another Harmony owner come back after
 * the periodic check. Destroying the driver removes them until a scene load rebuilds it, and the
 * Enabled switch leaves casts to the game.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Tableflip;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace GarreRel.FateMeleeSpells.Tests
{
    public sealed class PluginTests : GameTest
    {
        public PluginTests(World world) : base(world)
        {
        }

        /// <summary>
        /// AccessTools.Method finds a method by name whatever its access, so private game methods
        /// can be inspected.
        /// </summary>
        private static MethodBase Method(System.Type type, string name) => AccessTools.Method(type, name);

        private static bool Hooked(MethodBase method)
        {
            // GetPatchInfo gives null for a method that was never patched, hence the null check;
            // only prefixes owned by the plugin's Guid count, so another mod's patches cannot pass
            // for ours.
            Patches patches = Harmony.GetPatchInfo(method);
            return patches != null && patches.Prefixes.Any(p => p.owner == MeleeSpellPlugin.Guid);
        }

        /// <summary>
        /// All four methods must carry our prefix; one missing fails the whole check.
        /// </summary>
        private static bool AllHooked() =>
            Hooked(Method(typeof(Character), "CompleteSpell")) && Hooked(Method(typeof(Character), "TryCastCurrentSpell"))
            && Hooked(Method(typeof(CharacterVitals), "ApplyDamage")) && Hooked(Method(typeof(Character), "SpawnImpactVfxForSpell"));

        [Fact]
        public void Load_binds_the_config_hooks_the_game_marks_the_version_and_makes_the_driver()
        {
            Assert.Contains("FATE Melee Spells 0.8.54 loaded", World.BootOutput);
            string cfg = File.ReadAllText(World.ConfigFile);
            // Section headers and key names are matched as plain text, so this proves they are
            // present, not their values.
            foreach (string key in new[] { "[General]", "Enabled", "Diagnostics", "[Returning Throw]", "ManaPerHit", "[Effects]", "CustomSound", "Particles" })
                Assert.Contains(key, cfg);
            // The user's 99 was read from the file and clamped to the range's 50.
            Assert.Equal(50, World.ManaPerHitFromFile);
            Assert.True(AllHooked());
            // The marker sits in the BepInEx plugins folder; it must hold both the awake line and
            // the player-present line.
            string marker = File.ReadAllText(Path.Combine(Paths.PluginPath, "FATE_MeleeSpells-version.txt"));
            Assert.Contains("v0.8.54  plugin awake", marker);
            Assert.Contains("player present", marker);
            Assert.NotNull(Find("FATE.MeleeSpellsDriver"));
        }

        [Fact]
        public void Hooks_removed_by_another_owner_are_reinstalled_by_the_five_second_check()
        {
            // With no id, UnpatchAll strips every owner's patches, ours included.
            new Harmony("another.mod").UnpatchAll();
            Assert.False(Hooked(Method(typeof(Character), "CompleteSpell")));

            // Just past five seconds, so the check runs once.
            string output = World.Run(5.1f);

            Assert.Contains("Melee spell hooks were removed by something else; reinstalling them.", output);
            // Exactly one prefix, and it is ours: reinstalling must not stack duplicates.
            Assert.Contains("Hook check: CompleteSpell prefixes=1 (ours=True)", output);
            Assert.True(AllHooked());
        }

        [Fact]
        public void Destroying_the_driver_unpatches_and_a_scene_load_rebuilds_it()
        {
            GameObject driver = Find("FATE.MeleeSpellsDriver");
            Object.Destroy(driver);
            // Unity destroys objects at the end of a frame, so time must pass before the destroyed
            // driver compares equal to null.
            World.Run(0.1f);
            Assert.True(driver == null);
            Assert.False(Hooked(Method(typeof(Character), "TryCastCurrentSpell")));

            // Loading the scene must recreate the driver and reinstall every hook.
            SceneManager.LoadScene("Game");
            World.Run(0.5f);

            Assert.NotNull(Find("FATE.MeleeSpellsDriver"));
            Assert.True(AllHooked());
        }

        [Fact]
        public void Off_switch_registers_nothing_and_leaves_a_cast_as_the_game_plays_it()
        {
            Assert.Equal(0, World.SpellsRegisteredWhileDisabled);
            World.Config("General", "Enabled", "false");

            // Without a second weapon the plugin would refuse this; switched off, the game runs its own cast.
            string output = World.CastAndRun("MeleeSpell_DualBladeSlash", 1f);

            Assert.Contains("[pop] Player casts MeleeSpell_DualBladeSlash", output);
            Assert.DoesNotContain("refused", output);
            // Mana falls by exactly the spell's own cost, the game's normal charge.
            Assert.Equal(Player.maxMana - World.Spell("MeleeSpell_DualBladeSlash").manaCost, Player.mana);
        }
    }
}
