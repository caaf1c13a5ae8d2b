/*
 * Checks the plugin's sounds and particle effects through the shared World: the clips loaded at
 * start-up, the CustomSound and Particles switches taking effect while the game runs, the poof
 * sound falling back from mp3 to wav, and how particle prefabs are matched by name. The fallback
 * test reaches MeleeSpellSfx's private static poofClip field and Load coroutine by reflection,
 * feeding Load a temporary folder that holds a broken mp3 and a WAV built by Wav. Slash is the one
 * real cast the tests use to see which sounds and particles a cast produces.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using Tableflip;
using UnityEngine;
using Xunit;

namespace GarreRel.FateMeleeSpells.Tests
{
    public sealed class EffectsTests : GameTest
    {
        public EffectsTests(World world) : base(world)
        {
        }

        /// <summary>
        /// A weapon in each hand is needed for Dual Blade Slash to be accepted; the returned text
        /// covers the cast plus one second.
        /// </summary>
        private string Slash()
        {
            World.Equip(WeaponHand.Right, ItemType.Sword);
            World.Equip(WeaponHand.Left, ItemType.Dagger);
            return World.CastAndRun("MeleeSpell_DualBladeSlash", 1f);
        }

        [Fact]
        public void The_bundled_clips_load_and_CustomSound_off_silences_them_without_a_restart()
        {
            // Eight clips are loaded at start-up, and because the bundled poof.mp3 gives a clip,
            // poof.wav is never read.
            Assert.Equal(8, Count(World.BootOutput, "Melee sound loaded:"));
            Assert.Contains("from " + Path.Combine(Path.GetDirectoryName(typeof(MeleeSpellSfx).Assembly.Location), "assets", "poof.mp3"), World.BootOutput);
            Assert.DoesNotContain("poof.wav", World.BootOutput);

            // Running 0.1 s lets the changed setting take effect before the cast; the game's own
            // "Sword attack" sound must still play.
            World.Config("Effects", "CustomSound", "false");
            World.Run(0.1f);
            string output = Slash();

            Assert.DoesNotContain("[sound] DualBladeSlashSfx", output);
            Assert.Contains("[sound] Sword attack", output);
        }

        [Fact]
        public void The_poof_falls_back_to_the_wav_only_when_the_mp3_gives_no_clip()
        {
            string directory = Path.Combine(Path.GetTempPath(), "fate-sfx-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, "poof.mp3"), "no audio here");
            File.WriteAllBytes(Path.Combine(directory, "poof.wav"), Wav(0.25f));
            // poofClip is cleared so the loaded clip can be seen, then put back in the finally
            // block for later tests.
            FieldInfo poof = typeof(MeleeSpellSfx).GetField("poofClip", BindingFlags.NonPublic | BindingFlags.Static);
            object before = poof.GetValue(null);
            MethodInfo load = typeof(MeleeSpellSfx).GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                poof.SetValue(null, null);
                // Load is a coroutine, so it is started on the plugin and only makes progress
                // while World.Run advances time.
                World.Plugin.StartCoroutine((IEnumerator)load.Invoke(null, new object[] { MeleeSpellPlugin.Log, directory }));
                string output = World.Run(1f);

                Assert.Contains("Could not load the melee sound poof.mp3", output);
                // The 0.25 s reported here is the length Wav(0.25f) writes.
                Assert.Contains("Melee sound loaded: 0.25s from " + Path.Combine(directory, "poof.wav"), output);
                Assert.Equal("ShadowstepPoofSfx", ((AudioClip)poof.GetValue(null)).name);
            }
            finally
            {
                poof.SetValue(null, before);
            }
        }

        /// <summary>A silent mono 16-bit WAV file of that length at 8 kHz.</summary>
        private static byte[] Wav(float seconds)
        {
            // For 0.25 s: 8000 × 0.25 = 2000 samples at 2 bytes each gives 4000 data bytes, and 36
            // + 4000 goes into the RIFF size.
            int data = (int)(8000 * seconds) * 2;
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            // BinaryWriter writes the ints little-endian, as WAV expects, and these ASCII tags as
            // one byte per char.
            writer.Write("RIFF".ToCharArray()); writer.Write(36 + data); writer.Write("WAVEfmt ".ToCharArray());
            // fmt chunk: 16 bytes long, format 1 (PCM), 1 channel, 8000 Hz, and a byte rate of
            // 16000 = 8000 × 2 bytes.
            writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(8000); writer.Write(16000);
            writer.Write((short)2); writer.Write((short)16); writer.Write("data".ToCharArray()); writer.Write(data);
            writer.Write(new byte[data]);
            return stream.ToArray();
        }

        [Fact]
        public void Prefabs_are_found_by_exact_name_by_substring_or_among_loaded_PS_assets()
        {
            // Only four prefabs are in the database, so "LightSpark" can match only as a
            // substring, and "Whirlwind" only among the loaded PS_ assets.
            Assert.Contains("Particle prefabs (4): Drain, EvilMagicSmoke, Fx_LightSpark_Big, Firebolt, ", World.BootOutput);

            MeleeSpellVfx.EndSelected(Vector3.zero);
            MeleeSpellVfx.Impact(Vector3.zero);
            GameObject tornado = MeleeSpellVfx.SpawnFollow(Player.transform, MeleeSpellVfx.TornadoNames, "test tornado");
            string output = World.Run(0.1f);

            Assert.Contains("[particles] Drain(Clone) started", output);
            Assert.Contains("Particle \"LightSpark\" matched Fx_LightSpark_Big in the database.", output);
            Assert.Contains("Particle \"Whirlwind\" matched loaded asset PS_Whirlwind_Loop.", output);
            Assert.Contains("[particles] PS_Whirlwind_Loop(Clone) started", output);
            // The spark's clone is still present 0.1 s in and gone 0.5 s later, so it removes
            // itself within that time.
            Assert.NotNull(Find("Fx_LightSpark_Big(Clone)"));
            World.Run(0.5f);
            Assert.Null(Find("Fx_LightSpark_Big(Clone)"));
            // The tornado follows the player and is destroyed by hand so it does not carry over
            // into later tests.
            UnityEngine.Object.Destroy(tornado);
        }

        [Fact]
        public void Particles_off_stops_the_effects_without_a_restart()
        {
            // With particles off, no "[particles]" line may appear, while the spell's own sound
            // still plays.
            World.Config("Effects", "Particles", "false");
            World.Run(0.1f);

            string output = Slash();

            Assert.DoesNotContain("[particles]", output);
            Assert.Contains("[sound] DualBladeSlashSfx", output);
        }
    }
}
