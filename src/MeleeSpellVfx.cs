/*
 * Finds particle prefabs by ordered name lists and spawns them in one of three ways: as timed
 * one-shots at a point, as short-lived effects parented to the player, or as followers the caller
 * must destroy. Each spawn path calls Find, instantiates the prefab, sets its scale and optional
 * tint, then calls StartEffects. StartEffects forces hierarchy scaling, sets an optional
 * simulation speed, and plays every system. The Enabled flag switches off every spawn, and a
 * missing prefab logs a warning at most once every ten seconds.
 */
using System;
using Tableflip;
using UnityEngine;

namespace GarreRel.FateMeleeSpells
{
    internal static class MeleeSpellVfx
    {
        // The first match wins, so put better-looking names ahead of generic fallbacks.
        internal static readonly string[] TornadoNames =
            { "Twister", "Tkala_Whirlwind", "Whirlwind", "Dervish", "DustStorm", "Shockwave" };

        /// <summary>
        /// Find tries every name in a list by exact lookup before any substring match, so a later
        /// exact name beats an earlier partial one.
        /// </summary>
        private static readonly string[] TrailNames =
            { "EdgeStream", "SparckleTrail", "Spinspark", "Spark", "Glint" };
        private static readonly string[] BurstNames =
            { "EdgeBurst", "Spinspark", "Spark", "Explosion", "Shockwave" };
        private static readonly string[] ImpactNames =
            { "Orb_HitSpark", "LightSpark", "Glint", "ImpactSpark_01", "Spark", "Spinspark" };
        private static readonly string[] PoofNames =
            { "EvilMagicSmoke", "Fear", "OrbSpark", "Orb_HitSpark", "Spark", "Spinspark",
              "PoisonPuff", "Poison" };

        internal static bool Enabled = true;
        /// <summary>
        /// Applied by Poof as the start colour of every particle system in the cloud.
        /// </summary>
        internal static readonly Color ShadowstepPoof = new Color(0.62f, 0.30f, 0.95f, 1f);

        /// <summary>
        /// Unscaled time of the last "not found" warning. Because it starts at zero, misses during
        /// the first ten seconds after startup are not logged.
        /// </summary>
        private static float lastMissingLog;

        /// <summary>
        /// The Drain lists are used by the "Selected" variants; the burst list falls back to
        /// generic sparks.
        /// </summary>
        private static readonly string[] SlashTrail = { "Drain" };
        private static readonly string[] SlashBurst = { "Drain", "EdgeBurst", "Spinspark" };

        /// <summary>
        /// Uses the default 2.5 second lifetime and normal scale and speed.
        /// </summary>
        internal static void Begin(Player player)
        {
            SpawnAttached(TrailNames, player, "slash trail");
        }

        internal static void End(Vector3 position)
        {
            Spawn(BurstNames, position, "slash burst");
        }

        internal static void BeginSelected(Player player)
        {
            if (player == null) return;
            // The trail lasts 0.5 seconds at three times normal simulation speed, so the particles
            // play out within that short life.
            SpawnAttached(SlashTrail, player, "slash trail (Drain)", 0.5f, 1f, 3f);
        }

        internal static void EndSelected(Vector3 position)
        {
            Spawn(SlashBurst, position, "slash burst (Drain)");
        }

        /// <summary>
        /// Not destroyed automatically, so the caller owns the returned object. verticalScale
        /// multiplies only Y: a scale of 2 with verticalScale 1.5 gives (2, 3, 2), replacing the
        /// local scale that remained after parenting.
        /// </summary>
        internal static GameObject SpawnFollow(Transform parent, string[] names, string label,
            float scale = 1f, float verticalScale = 1f)
        {
            if (!Enabled || parent == null) return null;
            GameObject prefab = Find(names);
            if (prefab == null) return null;
            try
            {
                GameObject instance = UnityEngine.Object.Instantiate(prefab, parent.position,
                    parent.rotation);
                instance.transform.SetParent(parent, true);
                if (scale != 1f || verticalScale != 1f)
                    instance.transform.localScale = new Vector3(scale, scale * verticalScale, scale);
                StartEffects(instance);
                MeleeSpellPlugin.Log?.LogInfo($"Melee spell {label} effect: {prefab.name}");
                return instance;
            }
            catch (Exception ex)
            {
                MeleeSpellPlugin.Log?.LogWarning($"Could not spawn the {label}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Spawns at chest height, parents to the player, and destroys the effect after lifetime
        /// seconds.
        /// </summary>
        private static void SpawnAttached(string[] names, Player player, string label,
            float lifetime = 2.5f, float scale = 1f, float speed = 1f)
        {
            if (!Enabled || player == null) return;
            GameObject prefab = Find(names);
            if (prefab == null) return;
            try
            {
                // Instantiate in world space, then parent with worldPositionStays so that any oversized
                // root scale in the prefab cannot multiply into the player's transform hierarchy.
                GameObject instance = UnityEngine.Object.Instantiate(prefab,
                    player.transform.position + Vector3.up * 1.1f, player.transform.rotation);
                instance.transform.SetParent(player.transform, true);
                // With scale 1 the local scale left by world-space parenting is kept unchanged.
                if (scale != 1f) instance.transform.localScale = Vector3.one * scale;
                StartEffects(instance, speed);
                UnityEngine.Object.Destroy(instance, lifetime);
                MeleeSpellPlugin.Log?.LogInfo($"Slash trail effect: {prefab.name} ({label})");
            }
            catch (Exception ex)
            {
                MeleeSpellPlugin.Log?.LogWarning($"Could not spawn the slash trail: {ex.Message}");
            }
        }

        internal static void DropTrail(Vector3 position, Quaternion rotation)
        {
            // 25× speed over a 0.3 second life plays about 7.5 seconds of particle time in a brief
            // flash.
            Spawn(TrailNames, position, "piercing step trail", rotation: rotation, lifetime: 0.3f,
                speed: 25f);
        }

        internal static void Impact(Vector3 position)
        {
            // White tint, 0.5 second lifetime, 2.8 times size.
            Spawn(ImpactNames, position, "parry impact", Color.white, 0.5f, 2.8f);
        }

        /// <summary>
        /// label only appears in log messages.
        /// </summary>
        internal static void Poof(Vector3 position, string label)
        {
            Spawn(PoofNames, position, label, ShadowstepPoof, lifetime: 1.2f);
        }

        /// <summary>
        /// Replaces each system's start colour with one constant colour, which discards any
        /// gradient or random range in the prefab.
        /// </summary>
        private static void Tint(GameObject effect, Color colour)
        {
            try
            {
                foreach (ParticleSystem particles in effect.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule main = particles.main;
                    main.startColor = new ParticleSystem.MinMaxGradient(colour);
                }
            }
            catch (Exception ex)
            {
                MeleeSpellPlugin.Log?.LogWarning($"Could not tint the teleport cloud: {ex.Message}");
            }
        }

        /// <summary>
        /// Spawned unparented, 0.9 above the given position, so localScale is also the world scale.
        /// The rotation defaults to identity.
        /// </summary>
        private static void Spawn(string[] names, Vector3 position, string label,
            Color? tint = null, float lifetime = 3f, float scale = 1f, Quaternion? rotation = null,
            float speed = 1f)
        {
            if (!Enabled) return;
            GameObject prefab = Find(names);
            if (prefab == null) return;
            try
            {
                GameObject effect = UnityEngine.Object.Instantiate(prefab,
                    position + Vector3.up * 0.9f, rotation ?? Quaternion.identity);
                if (scale != 1f) effect.transform.localScale = Vector3.one * scale;
                if (tint.HasValue) Tint(effect, tint.Value);
                StartEffects(effect, speed);
                UnityEngine.Object.Destroy(effect, lifetime);
                MeleeSpellPlugin.Log?.LogInfo($"Melee spell {label} effect: {prefab.name}");
            }
            catch (Exception ex)
            {
                MeleeSpellPlugin.Log?.LogWarning($"Could not spawn the {label}: {ex.Message}");
            }
        }

        internal static GameObject FindPublic(string[] names) => Find(names);

        /// <summary>
        /// Speed changes only when it is above 0.01 and differs from 1 by more than 0.001, so zero
        /// or negative values keep the prefab's own speed.
        /// </summary>
        internal static void StartEffects(GameObject effect, float speed = 1f)
        {
            try
            {
                // Remove ParticleMeshShapeAssigner components from the effect.
                foreach (MonoBehaviour behaviour in effect.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    // Matched by type name string. Destroy is deferred to the end of the frame, so
                    // the component still exists during this call.
                    if (behaviour != null && behaviour.GetType().Name == "ParticleMeshShapeAssigner")
                        UnityEngine.Object.Destroy(behaviour);
                }

                // Explicit scaling mode and simulation speed on every system.
                foreach (ParticleSystem particles in effect.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule main = particles.main;
                    // Hierarchy mode makes the particles follow the localScale callers set and any
                    // parent scale.
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    if (speed > 0.01f && Math.Abs(speed - 1f) > 0.001f)
                        main.simulationSpeed = speed;
                    // Passing true also plays child systems.
                    particles.Play(true);
                }
            }
            catch (Exception ex)
            {
                MeleeSpellPlugin.Log?.LogWarning($"Could not start the particle systems: {ex.Message}");
            }
        }

        /// <summary>
        /// Searches in three stages: the database's own lookup, then a case-insensitive substring
        /// match over its array, then loaded prefab assets named "PS_...". A total miss returns
        /// null and logs a throttled warning.
        /// </summary>
        private static GameObject Find(string[] names)
        {
            try
            {
                FateDB database = SingletonBehaviour<FateDB>.Instance;
                if (database == null) return null;

                foreach (string name in names)
                {
                    GameObject prefab = database.GetParticlePrefab(name);
                    if (prefab != null) return prefab;
                }

                GameObject[] prefabs = database.particlePrefabs;
                if (prefabs != null)
                {
                    // Names form the outer loop, so name order beats array order; for example,
                    // "Spark" matches "Orb_HitSpark".
                    foreach (string name in names)
                    {
                        foreach (GameObject prefab in prefabs)
                        {
                            if (prefab != null
                                && prefab.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                MeleeSpellPlugin.Log?.LogInfo($"Particle \"{name}\" matched {prefab.name} in the database.");
                                return prefab;
                            }
                        }
                    }
                }

                foreach (string name in names)
                {
                    // This scans every loaded GameObject once per name. Objects with a valid scene
                    // are instances, so only assets are kept, and only those whose name starts
                    // with "PS_".
                    foreach (GameObject prefab in Resources.FindObjectsOfTypeAll<GameObject>())
                    {
                        if (prefab == null || prefab.scene.IsValid()) continue;
                        if (prefab.name.IndexOf("PS_", StringComparison.OrdinalIgnoreCase) != 0) continue;
                        if (prefab.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            MeleeSpellPlugin.Log?.LogInfo($"Particle \"{name}\" matched loaded asset {prefab.name}.");
                            return prefab;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MeleeSpellPlugin.Log?.LogWarning($"Particle lookup failed: {ex.Message}");
            }

            // Logs at most once per ten seconds of unscaled time.
            if (Time.unscaledTime - lastMissingLog > 10f)
            {
                lastMissingLog = Time.unscaledTime;
                MeleeSpellPlugin.Log?.LogWarning($"No particle prefab found (looked for PS_{string.Join(", PS_", names)}).");
            }
            return null;
        }

        internal static void DumpFateParticles()
        {
            try
            {
                FateDB database = SingletonBehaviour<FateDB>.Instance;
                if (database == null || database.particlePrefabs == null)
                {
                    MeleeSpellPlugin.Log?.LogWarning("Particle dump: FateDB or its array is unavailable.");
                    return;
                }
                // The count includes null entries, which the name list skips, and the line keeps a
                // trailing comma.
                var line = new System.Text.StringBuilder("Particle prefabs (" + database.particlePrefabs.Length + "): ");
                foreach (GameObject prefab in database.particlePrefabs)
                    if (prefab != null) line.Append(prefab.name).Append(", ");
                MeleeSpellPlugin.Log?.LogInfo(line.ToString());
            }
            catch (Exception ex)
            {
                MeleeSpellPlugin.Log?.LogWarning($"Particle dump failed: {ex.Message}");
            }
        }
    }
}
