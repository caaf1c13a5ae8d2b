/*
 * Drives the melee spells plugin through a shared World and checks what it visibly does: what it
 * adds to the spell and item database, the stashed icons, the merchants' stock, and how casts are
 * refused, charged and timed. Each test acts through World helpers such as Equip, Cast, Run and
 * CastAndRun, then asserts on the output text those calls return or that TakeOutput collects, and
 * on the player's mana and stamina. Tests that change shared things, such as the bundled icon
 * file, a catalog entry's cooldown or the camera, put them back in finally blocks so later tests
 * see the original setup.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Cleverous.Prodigy;
using Cleverous.Prodigy.Input;
using Tableflip;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace GarreRel.FateMeleeSpells.Tests
{
    public sealed class CastFlowTests : GameTest
    {
        /// <summary>
        /// The six spell names the tests look up; Ids.Length is also the expected count of known
        /// spells and scroll entries.
        /// </summary>
        private static readonly string[] Ids =
        {
            "MeleeSpell_DualBladeSlash", "MeleeSpell_AegisStance", "MeleeSpell_PiercingStep",
            "MeleeSpell_Shadowstep", "MeleeSpell_WhirlingMaelstrom", "MeleeSpell_ReturningEdge",
        };

        public CastFlowTests(World world) : base(world)
        {
        }

        [Fact]
        public void Registers_six_spells_and_scrolls_once_the_database_exists_each_scroll_teaching_its_spell()
        {
            Assert.False(World.InstalledBeforeDatabase);
            Assert.True(SpellCatalog.Installed);
            Assert.Contains("[pop] Melee Spells 0.8.54 loaded", World.BootOutput);
            FateDB db = World.Scene.Database;
            int spells = db.spells.Count, items = db.items.Count;
            foreach (string id in Ids)
            {
                // Single throws when no scroll, or more than one, teaches the spell, so this also
                // checks that each spell has exactly one scroll.
                ItemData scroll = db.items.Single(i => i.spell != null && i.spell.spellName == id);
                Assert.Equal(ItemType.Scroll, scroll.itemType);
                Assert.True(Player.ReadScroll(scroll));
                // Reading a scroll must both succeed and make its spell the active one.
                Assert.Same(scroll.spell, Player.GetActiveSpell);
            }
            Assert.Equal(Ids.Length, Player.knownSpells.Count);

            // A second Install must add nothing: counts taken before it must match after two
            // seconds of running, which gives any deferred work time to happen.
            SpellCatalog.Install(db, MeleeSpellPlugin.Log);
            World.Run(2f);
            Assert.Equal(spells, db.spells.Count);
            Assert.Equal(items, db.items.Count);
            Assert.Equal(Ids.Length, SpellCatalog.ScrollEntries.Count);
        }

        [Fact]
        public void The_twelve_icons_are_stashed_and_named_by_the_spells_and_scrolls()
        {
            FateDB db = World.Scene.Database;
            HashSet<string> stash = new HashSet<string>(db.spriteStash.Select(s => s.name));
            // Twelve is six spell icons plus six scroll icons; the HashSet collapses repeated
            // names, so a duplicate would lower this count.
            Assert.Equal(12, stash.Count);
            foreach (string id in Ids)
            {
                Assert.Contains(World.Spell(id).iconName, stash);
                Assert.Contains(db.items.Single(i => i.spell == World.Spell(id)).iconName, stash);
            }
        }

        [Fact]
        public void Icons_A_file_that_is_no_PNG_is_logged_and_skipped()
        {
            FateDB db = World.Scene.Database;
            // The test overwrites the bundled icon next to the plugin assembly; the finally block
            // writes the original bytes back and reloads, so the stash returns to twelve.
            string path = Path.Combine(Path.GetDirectoryName(typeof(MeleeSpellIcons).Assembly.Location), "assets", "ShadowstepIcon.png");
            byte[] png = File.ReadAllBytes(path);
            Sprite[] stash = db.spriteStash;
            try
            {
                File.WriteAllText(path, "not a picture");
                // The Shadowstep sprite is removed first so that Load has to add it again; with
                // the broken file it cannot, which leaves 12 - 1 = 11.
                db.spriteStash = stash.Where(s => s.name != MeleeSpellIcons.ShadowstepSpellIcon).ToArray();
                MeleeSpellIcons.Load(db, MeleeSpellPlugin.Log);
                string output = World.TakeOutput();

                Assert.Contains("Could not decode icon", output);
                Assert.False(MeleeSpellIcons.ShadowstepSpellReady);
                Assert.Equal(11, db.spriteStash.Length);
            }
            finally
            {
                File.WriteAllBytes(path, png);
                MeleeSpellIcons.Load(db, MeleeSpellPlugin.Log);
            }
            Assert.Equal(12, db.spriteStash.Length);
        }

        [Fact]
        public void The_scrolls_are_stocked_in_both_merchant_pools_once()
        {
            Assert.False(World.StockedBeforeMerchants);
            Assert.True(MerchantStock.Stocked);
            World.Run(3f);
            // Running three seconds first gives any repeated stocking time to happen before the
            // pools are checked.
            var scrollPool = Pool("scrollRandomizer");
            var magicPool = Pool("magicMerchantItemGenerator");
            List<ItemData> manifest = World.Scene.Database.items;
            foreach (SpellCatalog.ScrollEntry entry in SpellCatalog.ScrollEntries)
            {
                int index = manifest.IndexOf(entry.Scroll);
                // Each scroll's manifest index must appear exactly once in each pool, with weight
                // 60 in the scroll pool and 100 in the magic merchant's pool.
                Assert.Equal(new[] { (index, 60) }, scrollPool.Where(c => c.index == index));
                Assert.Equal(new[] { (index, 100) }, magicPool.Where(c => c.index == index));
            }
        }

        private IReadOnlyList<(int index, int weight)> Pool(string field)
        {
            // GetField returns null when no non-public instance field has this name, and the
            // GetValue call then throws a NullReferenceException.
            var pool = (Randomizer)typeof(MerchantData).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(World.Scene.Merchants);
            return pool.Choices;
        }

        [Fact]
        public void A_spell_without_its_equipment_is_refused_and_the_walk_goes_on()
        {
            NavMeshAgent agent = Player.GetComponent<NavMeshAgent>();
            // The agent is given a destination and then stopped by hand; the refused cast must
            // clear isStopped so the player walks past x = 2 within one second, with no mana
            // spent.
            World.Scene.Input.SetMoveDestination(new Vector3(10f, 0f, 0f));
            agent.isStopped = true;

            Assert.False(World.Cast("MeleeSpell_DualBladeSlash"));
            string output = World.Run(1f);

            Assert.Contains("MeleeSpell_DualBladeSlash refused: not dual wielding.", output);
            Assert.Contains("[pop] Melee Spells: Dual Blade Slash needs a weapon in each hand", output);
            Assert.False(agent.isStopped);
            Assert.True(Player.transform.position.x > 2f);
            Assert.Equal(Player.maxMana, Player.mana);
        }

        [Theory]
        [InlineData("MeleeSpell_AegisStance", ItemType.Sword, "Parry needs a shield in the off-hand")]
        [InlineData("MeleeSpell_PiercingStep", ItemType.Staff, "Piercing Step cannot use a staff, only a spear or polearm")]
        [InlineData("MeleeSpell_PiercingStep", ItemType.Sword, "Piercing Step needs a spear or polearm")]
        [InlineData("MeleeSpell_WhirlingMaelstrom", ItemType.None, "Spinning Maelstrom needs a weapon in hand")]
        [InlineData("MeleeSpell_WhirlingMaelstrom", ItemType.Bow, "Spinning Maelstrom needs a sword, axe, hammer, dagger, spear or polearm")]
        [InlineData("MeleeSpell_ReturningEdge", ItemType.None, "Returning Throw needs a weapon in the right hand")]
        [InlineData("MeleeSpell_ReturningEdge", ItemType.Sword, "Returning Throw needs a dagger, axe, hammer or scythe")]
        [InlineData("MeleeSpell_ReturningEdge", ItemType.Polearm, "Returning Throw needs a dagger, axe, hammer or scythe")]
        public void Each_equipment_rule_refuses_with_its_own_text(string spell, ItemType weapon, string text)
        {
            // ItemType.None leaves the right hand empty; a polearm is equipped under the name
            // Halberd, and every other weapon passes null.
            if (weapon != ItemType.None) World.Equip(WeaponHand.Right, weapon, weapon == ItemType.Polearm ? "Halberd" : null);

            Assert.False(World.Cast(spell));

            Assert.Contains("[pop] Melee Spells: " + text, World.Run(0.2f));
        }

        [Fact]
        public void Shadowstep_is_refused_with_no_ground_under_the_cursor()
        {
            Camera camera = World.Scene.Camera;
            try
            {
                // With no game camera and the scene camera disabled, no ground can be found under
                // the cursor; both are restored in the finally block.
                ProdigyCamera.GameCamera = null;
                camera.enabled = false;

                Assert.False(World.Cast("MeleeSpell_Shadowstep"));
                Assert.Contains("[pop] Melee Spells: Shadowstep needs ground under the cursor", World.Run(0.1f));
            }
            finally
            {
                ProdigyCamera.GameCamera = camera;
                camera.enabled = true;
            }
        }

        [Fact]
        public void An_accepted_cast_starts_the_cooldown()
        {
            World.Equip(WeaponHand.Right, ItemType.Sword);
            World.Equip(WeaponHand.Left, ItemType.Dagger);
            Assert.True(World.Cast("MeleeSpell_DualBladeSlash"));
            World.Run(0.7f);

            // 0.7 s after the accepted cast it is still cooling down, but after 1.4 s it is
            // accepted again, so the cooldown ends somewhere between those two times.
            Assert.False(World.Cast("MeleeSpell_DualBladeSlash"));
            Assert.Contains("MeleeSpell_DualBladeSlash refused: on cooldown", World.TakeOutput());
            World.Run(0.7f);
            Assert.True(World.Cast("MeleeSpell_DualBladeSlash"));
        }

        [Fact]
        public void A_completed_cast_is_charged_once_and_the_games_own_completion_is_skipped()
        {
            World.Equip(WeaponHand.Right, ItemType.Sword);
            World.Equip(WeaponHand.Left, ItemType.Dagger);

            string output = World.CastAndRun("MeleeSpell_DualBladeSlash", 1f);

            // The cost is charged exactly once, 10 mana and 15 stamina, and the missing "[pop]
            // Player casts" line shows that the game's own completion did not run.
            Assert.Contains("Casting Dual Blade Slash for the player: paid 10 mana / 15 stamina", output);
            Assert.Equal(Player.maxMana - 10, Player.mana);
            Assert.Equal(Player.maxStamina - 15, Player.stamina);
            Assert.DoesNotContain("[pop] Player casts", output);
        }

        [Fact]
        public void A_cooldown_longer_than_the_cast_time_starts_after_the_spell_has_run()
        {
            World.Equip(WeaponHand.Right, ItemType.Sword);
            World.Equip(WeaponHand.Left, ItemType.Dagger);
            MeleeSpellDef def = SpellCatalog.Spells.Find(d => d.Id == "MeleeSpell_DualBladeSlash");
            float cooldown = def.Cooldown;
            // The cooldown is raised to 1.5 s, longer than the one second of running, and the
            // catalog entry is shared, so the finally block restores it.
            def.Cooldown = 1.5f;
            try
            {
                Assert.Contains("Casting Dual Blade Slash", World.CastAndRun("MeleeSpell_DualBladeSlash", 1f));
                Assert.Equal(Player.maxMana - 10, Player.mana);
                // The spell has completed and been charged, yet the cast is still refused, because
                // the 1.5 s cooldown has not yet run out.
                Assert.False(World.Cast("MeleeSpell_DualBladeSlash"));
            }
            finally
            {
                def.Cooldown = cooldown;
            }
        }

        [Fact]
        public void Equipment_lost_before_completion_ends_the_spell_with_no_effect_and_no_cost()
        {
            World.Equip(WeaponHand.Right, ItemType.Sword);
            World.Equip(WeaponHand.Left, ItemType.Dagger);
            Assert.True(World.Cast("MeleeSpell_DualBladeSlash"));
            // Taking away the off-hand weapon after the cast was accepted must stop it without its
            // "Casting" line and without any mana charge.
            Player.Unequip(WeaponHand.Left);

            string output = World.Run(1f);

            Assert.DoesNotContain("Casting Dual Blade Slash", output);
            Assert.Equal(Player.maxMana, Player.mana);
        }

        [Fact]
        public void A_MeleeSpell_name_with_no_entry_does_nothing_and_costs_nothing()
        {
            // The name carries the MeleeSpell_ prefix but has no catalog entry; the game still
            // accepts the cast, yet neither the plugin nor the game completes it or charges its 7
            // mana.
            SpellData stray = ScriptableObject.CreateInstance<SpellData>();
            stray.spellName = "MeleeSpell_Unknown";
            stray.castTime = 0.3f;
            stray.manaCost = 7;
            Player.activeSpell = stray;

            Assert.True(Player.TryCastCurrentSpell(null, null, null, null));
            string output = World.Run(1f);

            Assert.DoesNotContain("Casting", output);
            Assert.DoesNotContain("[pop] Player casts", output);
            Assert.Equal(Player.maxMana, Player.mana);
        }

        [Fact]
        public void The_games_own_spell_passes_untouched()
        {
            // A game spell must still complete, show its particle clone and charge its 5 mana.
            string output = World.CastAndRun("Firebolt", 1f);

            Assert.Contains("[pop] Player casts Firebolt", output);
            Assert.Contains("VFX probe: spell=Firebolt", output);
            Assert.Contains("[particles] Firebolt(Clone) started", output);
            Assert.Equal(Player.maxMana - 5, Player.mana);
        }
    }
}
