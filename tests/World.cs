using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using Cleverous.Prodigy.Input;
using Tableflip;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarreRel.FateMeleeSpells.Tests
{
    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<World>
    {
    }

    /// <summary>
    /// The stand-in game with the plugin loaded the way the loader loads it. Harmony patches and the
    /// plugin's statics live for the whole process, so the plugin is loaded once, through the boot
    /// below, and each test starts from <see cref="Reset"/>.
    /// </summary>
    public sealed class World
    {
        internal readonly PlayableScene Scene;
        internal readonly MeleeSpellPlugin Plugin;
        internal readonly string ConfigFile;
        internal readonly string BootOutput;
        internal readonly bool InstalledBeforeDatabase;
        internal readonly int SpellsRegisteredWhileDisabled;
        internal readonly bool StockedBeforeMerchants;
        internal readonly int ManaPerHitFromFile;
        private readonly StringWriter output = new StringWriter();
        private readonly List<GameObject> spawned = new List<GameObject>();

        public World()
        {
            Console.SetOut(output);
            string game = Path.Combine(Path.GetTempPath(), "fate-melee-tests-" + Guid.NewGuid().ToString("N"));
            Scene = PlayableScene.Build(game, withDatabase: false);
            // A user's edit that the plugin must read back, past the acceptable range.
            ConfigFile = Path.Combine(game, "BepInEx", "config", MeleeSpellPlugin.Guid + ".cfg");
            File.WriteAllText(ConfigFile, "[Returning Throw]\nManaPerHit = 99\n");

            // The game starts in its menu: no database and no player yet.
            Player.PlayerChar = null;
            Plugin = new GameObject("BepInEx_Manager").AddComponent<MeleeSpellPlugin>();
            ManaPerHitFromFile = MeleeSpellPlugin.ReturningThrowManaPerHit;
            FrameLoop.Run(2.5f);
            InstalledBeforeDatabase = SpellCatalog.Installed;

            Config("General", "Enabled", "false");
            Scene.CreateDatabase();
            FrameLoop.Run(2f);
            SpellsRegisteredWhileDisabled = Scene.Database.spells.FindAll(s => s.spellName.StartsWith("MeleeSpell_")).Count;

            Config("General", "Enabled", "true");
            Player.PlayerChar = Scene.Player;
            FrameLoop.Run(2.5f);
            StockedBeforeMerchants = MerchantStock.Stocked;
            Scene.CreateMerchants();
            FrameLoop.Run(1.5f);
            BootOutput = TakeOutput();
        }

        internal Player Player => Scene.Player;

        internal void Config(string section, string key, string value)
        {
            Plugin.Config[section, key].SetSerializedValue(value);
        }

        internal string TakeOutput()
        {
            string text = output.ToString();
            output.GetStringBuilder().Clear();
            return text;
        }

        /// <summary>Runs the game for that long and returns what it printed meanwhile.</summary>
        internal string Run(float seconds)
        {
            FrameLoop.Run(seconds);
            return TakeOutput();
        }

        internal Character Enemy(string name, float x, float z, int health = 100)
        {
            Character enemy = Scene.SpawnEnemy(name, x, z, health);
            spawned.Add(enemy.gameObject);
            return enemy;
        }

        internal GameObject Wall(float x, float z)
        {
            GameObject wall = Scene.AddWall(x, z);
            spawned.Add(wall);
            return wall;
        }

        internal Item Equip(WeaponHand hand, ItemType type, string name = null, int min = 10, int max = 20)
        {
            Item item = PlayableScene.MakeWeapon(type, name ?? type.ToString(), min, max);
            Player.Equip(item, hand);
            return item;
        }

        internal SpellData Spell(string spellName) => Scene.Database.spells.Find(s => s.spellName == spellName);

        /// <summary>Presses and lets go of the cast of that spell; true when the game started the cast.</summary>
        internal bool Cast(string spellName, Character caster = null)
        {
            caster = caster ?? Player;
            caster.activeSpell = Spell(spellName);
            return caster.TryCastCurrentSpell(null, null, null, caster.activeWeapon);
        }

        /// <summary>Casts and runs the game until the cast time is up and a little more.</summary>
        internal string CastAndRun(string spellName, float seconds, Character caster = null)
        {
            Assert.True(Cast(spellName, caster), spellName + " was not accepted");
            return Run(seconds);
        }

        /// <summary>Back to a known state: no enemies, a bare and rested player at the origin, default settings.</summary>
        internal void Reset()
        {
            Player.castHeld = false;
            foreach (GameObject thing in spawned) UnityEngine.Object.Destroy(thing);
            spawned.Clear();
            // Whatever is still running (a thrown weapon, a stance, a dash) ends.
            for (int i = 0; i < 30 && ReturningThrow.InFlight(Player); i++) FrameLoop.Run(0.5f);
            FrameLoop.Run(2.5f);
            Player.Unequip(WeaponHand.Right);
            Player.Unequip(WeaponHand.Left);
            Player.MyVitals.health = Player.MyVitals.maxHealth;
            Player.mana = Player.maxMana;
            Player.stamina = Player.maxStamina;
            foreach (string name in new List<string>(Player.EffectNames)) Player.RemoveEffect(name);
            Player.activeSpell = null;
            Player.knownSpells.Clear();
            NavMeshAgent agent = Player.GetComponent<NavMeshAgent>();
            agent.Warp(Vector3.zero);
            agent.ResetPath();
            agent.isStopped = false;
            Player.transform.rotation = Quaternion.identity;
            Player.attributes.Set(Tableflip.Attribute.Strength, 20);
            Player.attributes.Set(Tableflip.Attribute.Dexterity, 20);
            Player.attributes.Set(Tableflip.Attribute.shield, 10);
            Player.attributes.Set(Tableflip.Attribute.SkillDagger, 10);
            Player.attributes.Set(Tableflip.Attribute.Iniciative, 0);
            Scene.Input.LocalInputBehavior = InputBroker.InputBehavior.locomotion;
            Scene.Input.Move = Vector3.zero;
            Scene.PointMouseAt(0f, 5f);
            Config("General", "Enabled", "true");
            Config("Effects", "CustomSound", "true");
            Config("Effects", "Particles", "true");
            Config("Returning Throw", "ManaPerHit", "2");
            FrameLoop.Run(0.5f);
            TakeOutput();
        }
    }

    /// <summary>Every test class joins the one game and starts from a reset world.</summary>
    [Collection("game")]
    public abstract class GameTest
    {
        internal readonly World World;

        protected GameTest(World world)
        {
            World = world;
            World.Reset();
        }

        internal Player Player => World.Player;

        /// <summary>A live object in the scene by name, or null.</summary>
        internal static GameObject Find(string name)
        {
            foreach (GameObject thing in Resources.FindObjectsOfTypeAll<GameObject>())
                if (thing != null && thing.name == name && thing.scene.IsValid()) return thing;
            return null;
        }

        internal static int Count(string text, string part)
        {
            int count = 0;
            for (int at = text.IndexOf(part, StringComparison.Ordinal); at >= 0; at = text.IndexOf(part, at + part.Length, StringComparison.Ordinal))
                count++;
            return count;
        }
    }
}
