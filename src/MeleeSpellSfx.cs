/*
 * Loads melee sound clips from an "assets" folder beside the plugin assembly using a coroutine,
 * then plays them as one-shot 3D sounds at a character or as looping sources attached to a
 * transform. EnsureLoaded must be called once with a live MonoBehaviour to start loading. Until a
 * clip's field is filled, its play method logs and does nothing. The single spin loop for a caster
 * lives in shared static fields, so PlaySpinLoop replaces the previous loop and StopSpin tears it
 * down, while PlaySpinLoopOn hands its object to the caller. MeleeSpellSpin separately turns a
 * player's model root about the world up axis over a set time and then restores its rotation.
 */
using System;
using System.Collections;
using System.IO;
using Tableflip;
using UnityEngine;
using UnityEngine.Networking;

namespace GarreRel.FateMeleeSpells
{
    internal static class MeleeSpellSfx
    {
        /// <summary>
        /// File names are resolved inside the assets directory built in EnsureLoaded. The poof wav
        /// is only tried when the poof mp3 yields no clip.
        /// </summary>
        internal const string SlashFileName = "dualslash.mp3";
        internal const string SpearFileName = "spearstab.mp3";
        internal const string TeleportFileName = "teleport.mp3";
        internal const string SpinFileName = "spin.mp3";
        internal const string PoofFileName = "poof.mp3";
        internal const string PoofWavFileName = "poof.wav";
        internal const string BlockFileName = "block.mp3";
        internal const string ThrowFileName = "throw.mp3";
        internal const string CatchFileName = "catch.mp3";

        /// <summary>
        /// Checked by every play method; when false they return silently, but loading still runs.
        /// </summary>
        internal static bool Enabled = true;

        /// <summary>
        /// Each clip stays null until its LoadOne succeeds, so a missing or unreadable file leaves
        /// it null for good and its play method keeps logging the "still loading" message.
        /// </summary>
        private static AudioClip slashClip;
        private static AudioClip spearClip;
        private static AudioClip teleportClip;
        private static AudioClip spinClip;
        private static AudioClip poofClip;
        private static AudioClip blockClip;
        private static AudioClip throwClip;
        private static AudioClip catchClip;
        /// <summary>
        /// The one loop started by PlaySpinLoop; StopSpin stops it, destroys its host and nulls
        /// both fields.
        /// </summary>
        private static AudioSource spinSource;
        private static GameObject spinHost;
        /// <summary>
        /// Set before the coroutine starts so later calls return at once. It is reset only if
        /// starting the coroutine throws, which allows a retry. Failures of single files inside the
        /// coroutine do not reset it.
        /// </summary>
        private static bool loadRequested;

        /// <summary>
        /// A null host returns without setting loadRequested, so a later call with a real host
        /// still loads. The coroutine runs on the host and stops if that host is destroyed or
        /// deactivated.
        /// </summary>
        internal static void EnsureLoaded(MonoBehaviour host)
        {
            if (loadRequested || host == null)
                return;
            loadRequested = true;

            try
            {
                // If the assembly path has no directory part, "." is used instead, giving a path
                // relative to the working directory. For example, mods/x/mod.dll gives
                // mods/x/assets.
                string directory = Path.Combine(
                    Path.GetDirectoryName(typeof(MeleeSpellSfx).Assembly.Location) ?? ".",
                    "assets");
                MeleeSpellPlugin.Log?.LogInfo($"Melee sound loader starting from {directory}.");
                host.StartCoroutine(Load(MeleeSpellPlugin.Log, directory));
            }
            catch (Exception ex)
            {
                loadRequested = false;
                MeleeSpellPlugin.Log?.LogWarning($"Could not start the melee sound loader: {ex.Message}");
            }
        }

        /// <summary>
        /// Each yield runs the nested LoadOne to completion before the next starts, so the clips
        /// load one after another. A failed file is logged inside LoadOne and does not stop the
        /// rest.
        /// </summary>
        private static IEnumerator Load(BepInEx.Logging.ManualLogSource log, string directory)
        {
            yield return LoadOne(log, directory, SlashFileName, "DualBladeSlashSfx",
                clip => slashClip = clip);
            yield return LoadOne(log, directory, SpearFileName, "PiercingStepSfx",
                clip => spearClip = clip);
            yield return LoadOne(log, directory, TeleportFileName, "ShadowstepSfx",
                clip => teleportClip = clip);
            yield return LoadOne(log, directory, SpinFileName, "WhirlingMaelstromSfx",
                clip => spinClip = clip);
            yield return LoadOne(log, directory, PoofFileName, "ShadowstepPoofSfx",
                clip => poofClip = clip);
            // The fallback must pass AudioType.WAV, because LoadOne decodes as MPEG by default.
            if (poofClip == null)
                yield return LoadOne(log, directory, PoofWavFileName, "ShadowstepPoofSfx",
                    clip => poofClip = clip, AudioType.WAV);
            yield return LoadOne(log, directory, BlockFileName, "AegisBlockSfx",
                clip => blockClip = clip);
            yield return LoadOne(log, directory, ThrowFileName, "ReturningThrowSfx",
                clip => throwClip = clip);
            yield return LoadOne(log, directory, CatchFileName, "ReturningThrowCatchSfx",
                clip => catchClip = clip);
        }

        /// <summary>
        /// Reads a local file through UnityWebRequest using a file URI. The assign callback writes
        /// the target static field only on success, so a failure never overwrites a clip that is
        /// already loaded.
        /// </summary>
        private static IEnumerator LoadOne(
            BepInEx.Logging.ManualLogSource log,
            string directory,
            string fileName,
            string clipName,
            Action<AudioClip> assign,
            AudioType type = AudioType.MPEG)
        {
            string path = Path.Combine(directory, fileName);
            if (!File.Exists(path))
            {
                log?.LogWarning($"Melee sound not found: {path}");
                yield break;
            }

            string uri = new Uri(path).AbsoluteUri;
            // The using declaration disposes the request when the iterator exits, after the clip
            // has been taken from it.
            using var request = UnityWebRequestMultimedia.GetAudioClip(uri, type);
            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                log?.LogWarning($"Could not load the melee sound {fileName}: {request.error}");
                yield break;
            }

            AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
            if (clip == null)
            {
                log?.LogWarning($"The melee sound loaded as an empty clip: {path}");
                yield break;
            }

            // The poof wav and mp3 share one clip name, so both variants look the same once
            // loaded.
            clip.name = clipName;
            assign(clip);
            // Length is shown with two decimals, for example 1.234 seconds logs as "1.23s".
            log?.LogInfo($"Melee sound loaded: {clip.length:0.00}s from {path}");
        }

        /// <summary>
        /// A Player is passed where PlayAt expects a Character.
        /// </summary>
        internal static void Play(Player player) => PlayAt(slashClip, player, "Dual Blade Slash");

        internal static void PlaySpear(Player player) => PlayAt(spearClip, player, "Piercing Step");

        /// <summary>
        /// StopSpin runs before any check, so a call with a null caster or with sound disabled
        /// still ends the current loop. A loop that is skipped because the clip is not loaded will
        /// not start later by itself.
        /// </summary>
        internal static void PlaySpinLoop(Character caster)
        {
            StopSpin();
            if (!Enabled || caster == null) return;
            if (spinClip == null)
            {
                MeleeSpellPlugin.Log?.LogInfo("Spinning Maelstrom: the custom sound is still loading.");
                return;
            }
            try
            {
                spinHost = new GameObject("FATE.MeleeSpellSpinAudio");
                // SetParent with false keeps the new object's zero local position, so the source
                // sits at the caster's pivot and moves with it.
                spinHost.transform.SetParent(caster.transform, false);
                spinSource = spinHost.AddComponent<AudioSource>();
                spinSource.clip = spinClip;
                spinSource.loop = true;
                spinSource.playOnAwake = false;
                // Fully 3D sound, with volume falling off between 2 and 30 units from the
                // listener.
                spinSource.spatialBlend = 1f;
                spinSource.volume = 1f;
                spinSource.minDistance = 2f;
                spinSource.maxDistance = 30f;
                spinSource.Play();
            }
            catch (Exception ex)
            {
                MeleeSpellPlugin.Log?.LogWarning($"Spinning Maelstrom spin loop failed: {ex.Message}");
                // Clears whatever part of the host and source was built before the exception.
                StopSpin();
            }
        }

        /// <summary>
        /// Independent of spinHost: StopSpin never touches this object, so the caller owns it and
        /// must destroy it to stop the loop. Returns null when disabled, on a null parent, before
        /// the clip has loaded, or on error, and unlike PlaySpinLoop it does not log a missing
        /// clip.
        /// </summary>
        internal static GameObject PlaySpinLoopOn(Transform parent)
        {
            if (!Enabled || parent == null || spinClip == null) return null;
            try
            {
                GameObject host = new GameObject("FATE.ReturningThrowSpinAudio");
                host.transform.SetParent(parent, false);
                host.transform.localPosition = Vector3.zero;
                AudioSource source = host.AddComponent<AudioSource>();
                source.clip = spinClip;
                source.loop = true;
                source.playOnAwake = false;
                source.spatialBlend = 1f;
                source.volume = 1f;
                source.minDistance = 2f;
                source.maxDistance = 30f;
                source.Play();
                return host;
            }
            catch (Exception ex)
            {
                MeleeSpellPlugin.Log?.LogWarning($"Returning Throw spin sound failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Each step has its own try, so a failing Stop still lets Destroy run, and the fields are
        /// cleared in every case.
        /// </summary>
        internal static void StopSpin()
        {
            try { if (spinSource != null) spinSource.Stop(); } catch { }
            try { if (spinHost != null) UnityEngine.Object.Destroy(spinHost); } catch { }
            spinSource = null;
            spinHost = null;
        }

        internal static void PlayTeleport(Character caster) => PlayAt(teleportClip, caster, "Shadowstep");

        internal static void PlayPoof(Character caster) => PlayAt(poofClip, caster, "Shadowstep poof");

        internal static void PlayBlock(Character caster) => PlayAt(blockClip, caster, "Aegis block");

        internal static void PlayThrow(Character caster) => PlayAt(throwClip, caster, "Returning Throw");

        internal static void PlayCatch(Character caster) => PlayAt(catchClip, caster, "Returning Throw catch");

        /// <summary>
        /// PlayClipAtPoint plays at a fixed point one unit above the character's position, so the
        /// sound does not follow the character if it moves.
        /// </summary>
        private static void PlayAt(AudioClip clip, Character player, string label)
        {
            if (!Enabled || player == null) return;
            if (clip == null)
            {
                MeleeSpellPlugin.Log?.LogInfo($"{label}: the custom sound is still loading.");
                return;
            }
            try
            {
                AudioSource.PlayClipAtPoint(clip, player.transform.position + Vector3.up, 1f);
            }
            catch (Exception ex)
            {
                MeleeSpellPlugin.Log?.LogWarning($"{label} sound failed: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// One instance per player, reused by Run, that spins the model root in LateUpdate.
    /// </summary>
    internal sealed class MeleeSpellSpin : MonoBehaviour
    {
        private Transform visual;
        private float startedAt;
        private float seconds;
        private float degrees;
        private bool running;
        /// <summary>
        /// baseRotation is the local rotation to spin from and to restore at the end. applied is
        /// the rotation written last frame and is used to detect outside changes.
        /// </summary>
        private Quaternion baseRotation;
        private Quaternion applied;
        private bool hasApplied;

        /// <summary>
        /// Finds the model root, adds the component if it is absent, and restarts timing. A second
        /// call during a spin restarts the turn from zero degrees.
        /// </summary>
        internal static void Run(Player player, float degrees, float seconds)
        {
            if (player == null) return;
            try
            {
                Transform root = VisualRoot(player);
                if (root == null)
                {
                    MeleeSpellPlugin.Log?.LogInfo("Dual Blade Slash spin skipped: no visual root was found.");
                    return;
                }
                MeleeSpellSpin spin = player.GetComponent<MeleeSpellSpin>();
                if (spin == null) spin = player.gameObject.AddComponent<MeleeSpellSpin>();
                spin.Begin(root, degrees, seconds);
            }
            catch (Exception ex)
            {
                MeleeSpellPlugin.Log?.LogWarning($"Dual Blade Slash spin could not start: {ex.Message}");
            }
        }

        /// <summary>
        /// Finds a bone from the skinned mesh root bone, its first bone, or the Animator hips, then
        /// walks up to the ancestor that is a direct child of the player. It never returns the
        /// player transform itself.
        /// </summary>
        private static Transform VisualRoot(Player player)
        {
            Transform bone = null;
            try
            {
                SkinnedMeshRenderer skinned = player.GetComponentInChildren<SkinnedMeshRenderer>(true);
                if (skinned != null)
                {
                    bone = skinned.rootBone;
                    if (bone == null && skinned.bones != null && skinned.bones.Length > 0)
                        bone = skinned.bones[0];
                }
            }
            catch { }
            if (bone == null)
            {
                try
                {
                    Animator animator = player.GetComponent<Animator>();
                    if (animator != null)
                        bone = animator.GetBoneTransform(HumanBodyBones.Hips);
                }
                catch { }
            }
            if (bone != null)
            {
                Transform candidate = bone;
                // For example, Hips under Armature under Model under Player returns Model. If the
                // chain ends without reaching the player, the check below fails and the
                // customization fallback is tried.
                while (candidate.parent != null && candidate.parent != player.transform)
                    candidate = candidate.parent;
                if (candidate.parent == player.transform && candidate != player.transform)
                    return candidate;
            }
            try
            {
                CharacterCustomizationDefaults defaults = player.GetComponentInChildren<CharacterCustomizationDefaults>(true);
                // The fallback may be any descendant of the player, not only a direct child.
                if (defaults != null && defaults.transform != player.transform
                    && defaults.transform.IsChildOf(player.transform))
                    return defaults.transform;
            }
            catch { }
            return null;
        }

        internal void Begin(Transform root, float degrees, float seconds)
        {
            // A spin restarted on the same model mid-turn keeps the first spin's base, so the end
            // still restores the original rotation.
            if (!running || visual != root)
                baseRotation = root != null ? root.localRotation : Quaternion.identity;
            visual = root;
            this.degrees = degrees;
            // Floors the duration so LateUpdate never divides by zero or a negative value; for
            // example, 0 becomes 0.05.
            this.seconds = Mathf.Max(0.05f, seconds);
            startedAt = Time.time;
            applied = Quaternion.identity;
            hasApplied = false;
            running = true;
        }

        /// <summary>
        /// Runs in LateUpdate, after animation has posed the model, so the spin rotation overrides
        /// this frame's animated root rotation.
        /// </summary>
        private void LateUpdate()
        {
            if (!running || visual == null) return;
            float t = (Time.time - startedAt) / seconds;
            if (t >= 1f)
            {
                // The end snaps to the base rotation instead of the full angle. A 360 degree spin
                // ends where it began, but a 180 degree spin would snap back.
                visual.localRotation = baseRotation;
                running = false;
                visual = null;
                return;
            }
            Quaternion current = visual.localRotation;
            // If the root differs from last frame's write by more than 0.01 degrees, something
            // else moved it, so that new rotation becomes the base to spin around.
            if (hasApplied && Quaternion.Angle(current, applied) > 0.01f)
                baseRotation = current;
            // Eased progress: with 360 degrees at t = 0.25, SmoothStep gives 0.15625, which is
            // 56.25 degrees, and at t = 0.5 it gives 180 degrees.
            float angle = degrees * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t));
            Quaternion parentRotation = visual.parent != null ? visual.parent.rotation : Quaternion.identity;
            // Conjugating by the parent's world rotation makes the resulting world rotation
            // world-up spin × parent × base, so the model turns about world up even under a tilted
            // parent.
            applied = Quaternion.Inverse(parentRotation) * Quaternion.AngleAxis(angle, Vector3.up) * parentRotation * baseRotation;
            visual.localRotation = applied;
            hasApplied = true;
        }
    }
}
