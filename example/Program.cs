// The example: plays the loader's part (BepInEx puts the plugin on a GameObject) and the game's part (the
// stand-in scene, frames, the player's and the world's acts, typed one a line on standard input).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Cleverous.Prodigy.Input;
using GarreRel.FateMeleeSpells;
using HarmonyLib;
using Tableflip;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Reads commands from standard input, one per line, each a verb followed by its words, and runs
/// them against the scene built in Main. A line that names an unknown verb, lacks a word or fails
/// to parse prints Usage, and the loop goes on.
/// </summary>
internal static class Program
{
    /// <summary>
    /// The capitalised words are the arguments Run reads by position. Brackets mark the ones that
    /// may be left off.
    /// </summary>
    private const string Usage =
        "usage: wait SECONDS | equip right|left TYPE [NAME] [MIN-MAX] | stat ATTRIBUTE VALUE | enemy NAME X Z [HEALTH] | "
        + "wall X Z | mouse X Z | controller on|off | stick X Z | learn SCROLL | cast SPELL [CASTER] | hold SPELL SECONDS | "
        + "strike ENEMY DAMAGE | shop | config SECTION KEY VALUE | unhook | scene | status";

    /// <summary>
    /// Set once in Main before the first command. Run relies on it and on plugin being non-null.
    /// </summary>
    private static PlayableScene scene;
    private static MeleeSpellPlugin plugin;
    /// <summary>
    /// Keys ignore case, so "enemy Wolf" and "strike wolf" name the same character. A second
    /// "enemy" with the same name replaces the entry, and the earlier character is no longer listed
    /// by status.
    /// </summary>
    private static readonly Dictionary<string, Character> Enemies = new Dictionary<string, Character>(StringComparer.OrdinalIgnoreCase);

    private static void Main()
    {
        scene = PlayableScene.Build(Path.Combine(Path.GetTempPath(), "fate-melee-example"));
        // The game has been running a moment when the loader reaches its plugins.
        FrameLoop.Run(1f);
        // Added after one second of frames and followed by 1.5 s more, so the plugin has frames of
        // its own before the first command is read.
        plugin = new GameObject("BepInEx_Manager").AddComponent<MeleeSpellPlugin>();
        FrameLoop.Run(1.5f);

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Splits on spaces and tabs and drops empty entries, so "cast   Parry" still gives two
            // words. Blank lines and lines starting with # are skipped without being echoed.
            string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#")) continue;
            Console.WriteLine("> " + line.Trim());
            try
            {
                if (!Run(words)) Console.WriteLine(Usage);
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException
                || e is KeyNotFoundException || e is OverflowException)
            {
                // Catches the kinds a bad line raises: a word that is not a number (Format,
                // Overflow), too few words (IndexOutOfRange), an unknown hand, enum name or spell
                // (Argument), and an unknown enemy or config key (KeyNotFound). Any other
                // exception is not caught here and ends Main.
                Console.WriteLine(Usage);
            }
        }
    }

    /// <summary>
    /// Invariant culture, so "1.5" parses on every machine, while "1,5" throws FormatException and
    /// prints the usage.
    /// </summary>
    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>
    /// Null means the player. A name never spawned with "enemy" throws KeyNotFoundException.
    /// </summary>
    private static Character Caster(string name) => name == null ? scene.Player : Enemies[name];

    /// <summary>A spell by its name, with or without the MeleeSpell_ prefix.</summary>
    private static SpellData Spell(string name) =>
        scene.Database.spells.Find(s => string.Equals(s.spellName, name, StringComparison.OrdinalIgnoreCase)
            || string.Equals(s.spellName, "MeleeSpell_" + name, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentException(name);

    private static bool Run(string[] words)
    {
        Player player = scene.Player;
        // Only the verb is lower-cased. Arguments are compared as typed, so "equip Left …" throws
        // and "controller ON" prints the usage.
        switch (words[0].ToLowerInvariant())
        {
            case "wait":
                FrameLoop.Run(Number(words[1]));
                return true;
            case "equip":
                WeaponHand hand = words[1] == "left" ? WeaponHand.Left : words[1] == "right" ? WeaponHand.Right : throw new ArgumentException(words[1]);
                ItemType type = Enum.Parse<ItemType>(words[2], true);
                // A range is read only as the fifth word, so it needs a NAME before it. "equip
                // right TYPE 5-9" names the weapon "5-9" and uses the default 10 to 20.
                string[] range = words.Length > 4 ? words[4].Split('-') : new[] { "10", "20" };
                player.Equip(PlayableScene.MakeWeapon(type, words.Length > 3 ? words[3] : type.ToString(),
                    int.Parse(range[0]), int.Parse(range[1])), hand);
                return true;
            case "stat":
                player.attributes.Set(Enum.Parse<Tableflip.Attribute>(words[1], true), int.Parse(words[2]));
                return true;
            case "enemy":
                // HEALTH defaults to 100 when left off.
                Enemies[words[1]] = scene.SpawnEnemy(words[1], Number(words[2]), Number(words[3]),
                    words.Length > 4 ? int.Parse(words[4]) : 100);
                return true;
            case "wall":
                scene.AddWall(Number(words[1]), Number(words[2]));
                return true;
            case "mouse":
                scene.PointMouseAt(Number(words[1]), Number(words[2]));
                return true;
            case "controller":
                // Any word other than "on" selects locomotion before the check below, so
                // "controller of" changes the input behavior and then prints the usage.
                scene.Input.LocalInputBehavior = words[1] == "on"
                    ? InputBroker.InputBehavior.KeyboardController : InputBroker.InputBehavior.locomotion;
                return words[1] == "on" || words[1] == "off";
            case "stick":
                scene.Input.Move = new Vector3(Number(words[1]), 0f, Number(words[2]));
                return true;
            case "learn":
                // The scroll name may contain spaces. "learn Scroll of Parry" finds the item
                // directly. "learn AegisStance" finds no item, so Spell matches
                // MeleeSpell_AegisStance and the scroll teaching it is used.
                string scroll = string.Join(" ", words.Skip(1));
                ItemData item = scene.Database.items.Find(i => string.Equals(i.itemName, scroll, StringComparison.OrdinalIgnoreCase));
                SpellData taught = item != null ? item.spell : Spell(scroll);
                // If no item teaches the spell, ReadScroll gets null and returns false, so nothing
                // is learned.
                player.ReadScroll(item ?? scene.Database.items.Find(i => i.spell == taught));
                return true;
            case "cast":
                Character caster = Caster(words.Length > 2 ? words[2] : null);
                // Set before the attempt, so a rejected cast still leaves this spell active.
                caster.activeSpell = Spell(words[1]);
                // Passes no position, direction or target, only the caster's active weapon, which
                // may be null.
                Console.WriteLine(caster.TryCastCurrentSpell(null, null, null, caster.activeWeapon)
                    ? caster.name + " starts casting " + caster.activeSpell.spellName
                    : caster.name + " cannot cast " + caster.activeSpell.spellName);
                return true;
            case "hold":
                player.activeSpell = Spell(words[1]);
                // While this is true, Character.Update starts the cast again once the last one has
                // completed and its cooldown has passed. Clearing it afterwards stops further
                // repeats but does not cancel a cast in progress.
                player.castHeld = true;
                FrameLoop.Run(Number(words[2]));
                player.castHeld = false;
                return true;
            case "strike":
                // The named enemy hits the player for DAMAGE.
                Enemies[words[1]].Attack(player, int.Parse(words[2]));
                return true;
            case "shop":
                foreach (string pool in new[] { "scrollRandomizer", "magicMerchantItemGenerator" })
                {
                    // Reads private instance fields of MerchantData by these exact names. Each
                    // choice's index points into Database.items, which gives the printed item
                    // name.
                    var choices = ((Randomizer)typeof(MerchantData).GetField(pool, BindingFlags.NonPublic | BindingFlags.Instance)
                        .GetValue(scene.Merchants)).Choices;
                    Console.WriteLine(pool + ": " + string.Join(", ", choices.Select(c => scene.Database.items[c.index].itemName + " (" + c.weight + ")")));
                }
                return true;
            case "config":
                // SetSerializedValue stores the value and saves the file. Only the fourth word is
                // used, so a value cannot contain spaces.
                plugin.Config[words[1], words[2]].SetSerializedValue(words[3]);
                return true;
            case "unhook":
                // Called with no id, Harmony's UnpatchAll removes every patch from every owner,
                // the plugin's included, not only those of "another.mod".
                new Harmony("another.mod").UnpatchAll();
                return true;
            case "scene":
                SceneManager.LoadScene("Game");
                return true;
            case "status":
                // Lists the player first, then the enemies in dictionary order. A destroyed enemy
                // compares equal to null under Unity's == and is skipped.
                foreach (Character character in new[] { (Character)player }.Concat(Enemies.Values))
                {
                    if (character == null) continue;
                    Console.WriteLine(character.name + " at " + character.transform.position.ToString("F1")
                        + ": health " + character.MyVitals.health + ", mana " + character.Mana().ToString("0.#")
                        + ", stamina " + character.Stamina().ToString("0.#") + ", effects [" + string.Join(", ", character.EffectNames)
                        + "], weapon " + (character.activeWeapon != null ? character.activeWeapon.itemName : "none"));
                }
                return true;
            default:
                return false;
        }
    }
}
