/*
 * Loads the mod under BepInEx and runs its per-frame work. Awake binds the config entries, applies
 * the Harmony hooks and creates a persistent Driver object. Each scene load recreates the Driver
 * if it is gone. While the mod is enabled, Driver.Update ticks control, sound and Aegis Stance and
 * copies the effect toggles from config. Once the player exists it shows a banner and dumps
 * particles, one time each. It also re-checks hooks every 5 s. It retries installing the spell
 * catalog once a second until that succeeds, and after that retries merchant stocking once a
 * second until stock is placed. Destroying the Driver removes this plugin's patches.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Tableflip;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GarreRel.FateMeleeSpells
{
    [BepInPlugin(Guid, "FATE Melee Spells", MeleeSpellDebug.Version)]
    public sealed class MeleeSpellPlugin : BaseUnityPlugin
    {
        public const string Guid = "garrerel.fate.meleespells";

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> Diagnostics;
        internal static ConfigEntry<bool> SlashEffects;
        internal static ConfigEntry<bool> CustomSound;

        // Mana drained on each hit of Returning Throw.
        internal static ConfigEntry<int> ReturningThrowManaPerHitConfig;

        internal const int DefaultReturningThrowManaPerHit = 2;

        /// <summary>
        /// Clamps a negative value to 0 and falls back to 2 before Awake has bound the entry; the
        /// bound entry also declares an accepted range of 0 to 50.
        /// </summary>
        internal static int ReturningThrowManaPerHit =>
            ReturningThrowManaPerHitConfig != null
                ? Math.Max(0, ReturningThrowManaPerHitConfig.Value)
                : DefaultReturningThrowManaPerHit;

        internal static Harmony HarmonyInstance => harmony;

        /// <summary>
        /// Counts as enabled until the config entry exists.
        /// </summary>
        internal static bool ModEnabled => Enabled == null || Enabled.Value;

        private static Driver driver;
        private static Harmony harmony;

        private void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind(
                "General",
                "Enabled",
                true,
                "Register the melee spells and scrolls. Off leaves the game exactly as it shipped.");
            Diagnostics = Config.Bind(
                "General",
                "Diagnostics",
                true,
                "Log when a melee spell is cast, and what the registration did. Turn off once it works.");
            ReturningThrowManaPerHitConfig = Config.Bind(
                "Returning Throw",
                "ManaPerHit",
                DefaultReturningThrowManaPerHit,
                new ConfigDescription(
                    "Mana drained each time Returning Throw lands a hit.",
                    new AcceptableValueRange<int>(0, 50)));
            CustomSound = Config.Bind(
                "Effects",
                "CustomSound",
                true,
                "Play the bundled MP3s (assets/dualslash.mp3 for Dual Blade Slash, assets/spearstab.mp3 for Piercing Step) " +
                "in addition to the equipped weapon's own strike sound.");
            SlashEffects = Config.Bind(
                "Effects",
                "Particles",
                true,
                "Spawn the game's Drain particle cloud along the slash (a short trail during the slide and a puff where it stops).");
            // Set once here; Update copies them again every frame, so a changed config value takes
            // effect while the game runs.
            MeleeSpellSfx.Enabled = CustomSound.Value;
            MeleeSpellVfx.Enabled = SlashEffects.Value;

            harmony = new Harmony(Guid);
            MeleeSpellHooks.Apply(harmony);

            MeleeSpellDebug.WriteMarker("plugin awake");

            EnsureDriver();

            // The null check in EnsureDriver makes this cheap on every load. Unity's overloaded
            // null test treats a destroyed Driver as null, so a lost Driver is rebuilt.
            SceneManager.sceneLoaded += (_, _) => EnsureDriver();

            Log.LogInfo("FATE Melee Spells " + MeleeSpellDebug.Version + " loaded. Waiting for the game database.");
        }

        private static void EnsureDriver()
        {
            if (driver != null)
            {
                return;
            }

            var holder = new GameObject("FATE.MeleeSpellsDriver");
            // Keeps the Driver, and with it Update, alive across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(holder);
            driver = holder.AddComponent<Driver>();
        }

        private sealed class Driver : MonoBehaviour
        {
            /// <summary>
            /// Unscaled-time stamp shared by the catalog install retry and the merchant retry. They
            /// never compete, because one runs only before the catalog is installed and the other
            /// only after.
            /// </summary>
            private float nextLookup;
            private float nextHookReport;
            private bool bannerShown;
            private bool particleDumpDone;

            private void Update()
            {
                // When disabled, nothing below runs, including the catalog install.
                if (!ModEnabled)
                {
                    return;
                }

                MeleeSpellControl.Tick();
                MeleeSpellSfx.EnsureLoaded(this);
                AegisStance.Tick();

                MeleeSpellSfx.Enabled = CustomSound == null || CustomSound.Value;
                MeleeSpellVfx.Enabled = SlashEffects == null || SlashEffects.Value;

                if (!bannerShown && Player.PlayerChar != null)
                {
                    bannerShown = true;
                    MeleeSpellDebug.Pop("Melee Spells " + MeleeSpellDebug.Version + " loaded");
                    MeleeSpellDebug.WriteMarker("player present, registered=" + SpellCatalog.Installed);
                }

                if (!particleDumpDone && Player.PlayerChar != null)
                {
                    particleDumpDone = true;
                    MeleeSpellVfx.DumpFateParticles();
                }

                // Uses unscaled time, so a timeScale of 0 during a pause does not stall these
                // checks.
                if (Time.unscaledTime >= nextHookReport)
                {
                    nextHookReport = Time.unscaledTime + 5f;
                    MeleeSpellHooks.Ensure();
                    MeleeSpellHooks.Report();
                }
                if (SpellCatalog.Installed)
                {
                    // Merchant stock can load after the rest of the catalog; retry each second.
                    if (!MerchantStock.Stocked && Time.unscaledTime >= nextLookup)
                    {
                        nextLookup = Time.unscaledTime + 1f;
                        MerchantStock.Stock(Log);
                    }

                    // Once installed, Update never reaches the database lookup below again.
                    return;
                }

                // Limits database lookups to one per second of real time until installation
                // succeeds.
                if (Time.unscaledTime < nextLookup)
                {
                    return;
                }

                nextLookup = Time.unscaledTime + 1f;

                try
                {
                    // The database may not exist yet early on; the next lookup a second later
                    // tries again.
                    FateDB db = SingletonBehaviour<FateDB>.Instance;
                    if (db != null)
                    {
                        SpellCatalog.Install(db, Log);
                    }
                }
                catch (Exception exception)
                {
                    // nextLookup has already moved forward, so a failure is retried a second later
                    // rather than every frame.
                    Log.LogWarning("Spell registration tick failed: " + exception.Message);
                }
            }

            private void OnDestroy()
            {
                // Removes only the patches registered under this plugin's Guid.
                harmony?.UnpatchAll(Guid);
            }
        }
    }
}
