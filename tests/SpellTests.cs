/*
 * Drives each melee spell through a live game scene and checks its results in world state and in
 * the logged output. The output contains pop text, sound, particle and diagnostic lines. Enemies
 * are placed by x and z around the player, who starts at the origin; casts run for a set number of
 * seconds. The Returning Throw tests check mana through a fixed cost plus a charge per hit. The
 * damage test samples MeleeSpellDamage.Roll many times to bound its range and critical rate.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Cleverous.Prodigy;
using Cleverous.Prodigy.Input;
using Tableflip;
using UnityEngine;
using Xunit;

namespace GarreRel.FateMeleeSpells.Tests
{
    public sealed class SpellTests : GameTest
    {
        public SpellTests(World world) : base(world)
        {
        }

        private static int Health(Character character) => character.MyVitals.health;

        /// <summary>
        /// True while any denial on the player's agent blocks movement; the parry adds one and must
        /// take it away again.
        /// </summary>
        private bool Rooted() => Player.GetComponent<ProdigyAgent>().DenialList.Any(d => d.DenyMove);

        [Fact]
        public void Dual_Blade_Slash_cuts_along_the_aim_dashes_and_speeds_the_caster_up()
        {
            // A sword and a dagger give the slash the second weapon it needs.
            World.Equip(WeaponHand.Right, ItemType.Sword);
            World.Equip(WeaponHand.Left, ItemType.Dagger);
            // One enemy 3 m ahead on the aim and one 6 m behind; only the one ahead may be cut.
            Character ahead = World.Enemy("Ahead", 0f, 3f);
            Character behind = World.Enemy("Behind", 0f, -6f);

            string output = World.CastAndRun("MeleeSpell_DualBladeSlash", 1f);

            Assert.True(Health(ahead) < 100);
            Assert.Equal(100, Health(behind));
            // The dash carries the caster from the origin to about 4.5 m along z.
            Assert.InRange(Player.transform.position.z, 4.3f, 4.7f);
            Assert.Equal(50f, Player.EffectValue(EffectType.MovementSpeed));
            Assert.DoesNotContain("spin skipped", output);
            Assert.Contains("[sound] DualBladeSlashSfx at", output);
            Assert.Contains("[sound] Sword strike", output);
            // Exactly two Drain particle starts per cast.
            Assert.Equal(2, Count(output, "[particles] Drain(Clone) started"));
        }

        [Fact]
        public void Parry_blocks_a_strike_and_throws_the_hostiles_around_back()
        {
            World.Equip(WeaponHand.Right, ItemType.Sword);
            World.Equip(WeaponHand.Left, ItemType.Shield);
            Character attacker = World.Enemy("Attacker", 0f, 1.5f);
            Character near = World.Enemy("Near", 3f, 0f);
            Character far = World.Enemy("Far", 10f, 0f);
            Character neutral = World.Enemy("Neutral", 0f, -3f);
            neutral.alignment = Alignment.Neutral;
            // The upper arm is three parents above the left weapon handle; its rest rotation is
            // kept to check that the guard pose moves it and later restores it.
            Transform upperArm = Player.leftWeaponHandle.transform.parent.parent.parent;
            Quaternion rest = upperArm.localRotation;

            // 0.35 s is enough for the stance to come up and play its block sound.
            Assert.Contains("[sound] AegisBlockSfx", World.CastAndRun("MeleeSpell_AegisStance", 0.35f));
            Assert.True(Rooted());
            Assert.True(Quaternion.Angle(rest, upperArm.localRotation) > 1f);
            attacker.Attack(Player, 10);
            string output = World.TakeOutput();

            // A blocked strike leaves the player at full health.
            Assert.Equal(100, Health(Player));
            Assert.Contains("[pop] Blocked", output);
            Assert.Contains("[sound] metalAxeHit", output);
            Assert.Contains("[particles] Fx_LightSpark_Big(Clone) started", output);
            // The attacker starting at 1.5 m ends near 3.5 and Near moves from 3 to about 5. Far
            // at 10 m and the neutral enemy stay put: only hostiles within reach are thrown.
            Assert.InRange(attacker.transform.position.z, 3.4f, 3.6f);
            Assert.InRange(near.transform.position.x, 4.9f, 5.1f);
            Assert.Equal(10f, far.transform.position.x);
            Assert.Equal(-3f, neutral.transform.position.z);

            // Half a second later the stance has run out; the root and the arm pose are gone, and
            // the same strike lands in full.
            Assert.Contains("Parry down (expired)", World.Run(0.5f));
            Assert.False(Rooted());
            Assert.True(Quaternion.Angle(rest, upperArm.localRotation) < 0.01f);
            attacker.Attack(Player, 10);
            Assert.Equal(90, Health(Player));
        }

        /// <summary>
        /// Shield 40 pushes 5 m; at that rate shield 200 would push 25, but the log shows 12, the
        /// cap.
        /// </summary>
        [Theory]
        [InlineData(40, "knocked back 5")]
        [InlineData(200, "knocked back 12")]
        public void Parry_knockback_grows_with_shield_skill_up_to_its_ceiling(int shield, string push)
        {
            World.Equip(WeaponHand.Left, ItemType.Shield);
            Player.attributes.Set(Tableflip.Attribute.shield, shield);
            Character attacker = World.Enemy("Attacker", 0f, 1.5f);
            World.CastAndRun("MeleeSpell_AegisStance", 0.35f);

            attacker.Attack(Player, 10);

            Assert.Contains("[pop] Attacker " + push, World.TakeOutput());
        }

        [Theory]
        [InlineData("out of stamina")]
        [InlineData("the caster is down")]
        public void Parry_ends_early_when_the_caster_tires_or_falls(string reason)
        {
            World.Equip(WeaponHand.Left, ItemType.Shield);
            World.CastAndRun("MeleeSpell_AegisStance", 0.32f);
            // Either stamina is drained almost to nothing or health drops to zero; within 0.05 s
            // the guard must fall with the matching reason.
            if (reason == "out of stamina") Player.stamina = 0.01f;
            else Player.MyVitals.health = 0;

            Assert.Contains("Parry down (" + reason + ")", World.Run(0.05f));
            // The static guard query must also report no guard once the stance has dropped.
            Assert.False(AegisStance.Guarding(Player));
        }

        [Fact]
        public void Piercing_Step_drills_along_the_aim_and_only_its_last_strike_knocks_back()
        {
            World.Equip(WeaponHand.Right, ItemType.Spear);
            Character first = World.Enemy("First", 0f, 2f);
            Character last = World.Enemy("Last", 0f, 4.5f);

            string output = World.CastAndRun("MeleeSpell_PiercingStep", 1.5f);

            // The nearer enemy takes at least three strikes as the step drills through it.
            Assert.True(Regex.Matches(output, @"\[pop\] -\d+!? on First").Count >= 3);
            Assert.True(Health(last) < 100);
            // Only one knockback line appears in the whole cast, and it belongs to the last enemy,
            // so earlier strikes never push.
            Assert.Equal(1, Count(output, "knocked back"));
            Assert.Contains("[pop] Last knocked back 8", output);
            Assert.InRange(Player.transform.position.z, 4.3f, 4.7f);
            Assert.Equal(5, Count(output, "[particles] Fx_LightSpark_Big(Clone) started"));
            Assert.Contains("[sound] PiercingStepSfx", output);
            // Every movement denial added during the step is removed by its end.
            Assert.Empty(Player.GetComponent<ProdigyAgent>().DenialList);
        }

        [Fact]
        public void Piercing_Step_from_a_non_player_is_one_strike_in_place()
        {
            // A spear-carrying enemy at x 5 casts on a dummy 1 m away; its position stays the
            // same, so there is no dash, and there is exactly one hit.
            Character lancer = World.Enemy("Lancer", 5f, 0f);
            lancer.Equip(PlayableScene.MakeWeapon(ItemType.Spear, "Spear", 10, 20), WeaponHand.Right);
            Character dummy = World.Enemy("Dummy", 4f, 1f);

            string output = World.CastAndRun("MeleeSpell_PiercingStep", 1.5f, lancer);

            Assert.Single(Regex.Matches(output, @"\[pop\] -\d+!? on Dummy"));
            Assert.Contains("[pop] Dummy knocked back 8", output);
            Assert.Equal(new Vector3(5f, 0f, 0f), lancer.transform.position);
        }

        [Fact]
        public void Shadowstep_teleports_under_the_cursor_in_tinted_clouds_and_its_effects_run_out()
        {
            // The cursor sits over (8, 8), and the caster must land exactly there.
            World.Scene.PointMouseAt(8f, 8f);

            string output = World.CastAndRun("MeleeSpell_Shadowstep", 0.7f);

            Assert.Equal(new Vector3(8f, 0f, 8f), Player.transform.position);
            Assert.Contains("[sound] ShadowstepSfx", output);
            Assert.Contains("[sound] ShadowstepPoofSfx", output);
            // FindObjectsOfTypeAll also returns inactive objects; the filter keeps the smoke
            // clones, and there must be exactly two, each tinted with the ShadowstepPoof colour.
            GameObject[] clouds = Resources.FindObjectsOfTypeAll<GameObject>()
                .Where(o => o != null && o.name == "EvilMagicSmoke(Clone)").ToArray();
            Assert.Equal(2, clouds.Length);
            foreach (GameObject cloud in clouds)
                Assert.Equal(MeleeSpellVfx.ShadowstepPoof, cloud.GetComponent<ParticleSystem>().main.startColor.color);
            Assert.Equal(200f, Player.EffectValue(EffectType.AttributeDamageMultiplier));
            Assert.Equal(50f, Player.EffectValue(EffectType.DamageInflictedMultiplier));

            // At 1.8 s after the cast the attribute damage bonus has ended while the inflicted
            // bonus remains; by 2.8 s that one has ended as well.
            World.Run(1.1f);
            Assert.Equal(0f, Player.EffectValue(EffectType.AttributeDamageMultiplier));
            Assert.Equal(50f, Player.EffectValue(EffectType.DamageInflictedMultiplier));
            World.Run(1f);
            Assert.Equal(0f, Player.EffectValue(EffectType.DamageInflictedMultiplier));
        }

        [Fact]
        public void Shadowstep_is_refused_where_no_navmesh_is_near()
        {
            // No navmesh lies within 4 m of (35, 35), so the caster stays at the origin.
            World.Scene.PointMouseAt(35f, 35f);

            string output = World.CastAndRun("MeleeSpell_Shadowstep", 0.7f);

            Assert.Contains("Shadowstep refused: no navmesh within 4 m", output);
            Assert.Equal(Vector3.zero, Player.transform.position);
        }

        [Fact]
        public void Spinning_Maelstrom_cuts_all_around_while_the_cast_is_held_and_stops_when_let_go()
        {
            World.Equip(WeaponHand.Right, ItemType.Sword);
            // Targets 2 m and 3 m away have 1000 health, so they survive repeated cuts; the one at
            // 6 m must stay outside the spin's reach.
            Character east = World.Enemy("East", 2f, 0f, 1000);
            Character south = World.Enemy("South", 0f, -3f, 1000);
            Character outside = World.Enemy("Outside", 6f, 0f);
            Player.activeSpell = World.Spell("MeleeSpell_WhirlingMaelstrom");
            Transform model = Player.GetComponentInChildren<CharacterCustomizationDefaults>().transform;
            Quaternion rest = model.localRotation;

            // castHeld stands in for holding the cast button; over 2.5 s held, each close target
            // takes at least four cuts.
            Player.castHeld = true;
            string held = World.Run(2.5f);
            Player.castHeld = false;
            string released = World.Run(2f);

            Assert.True(Regex.Matches(held, @"\[pop\] -\d+!? on East").Count >= 4);
            Assert.True(Regex.Matches(held, @"\[pop\] -\d+!? on South").Count >= 4);
            Assert.Equal(100, Health(outside));
            Assert.Contains("[sound] WhirlingMaelstromSfx (loop)", held);
            Assert.Contains("[particles] PS_Whirlwind_Loop(Clone) started", held);
            Assert.Contains("Spinning Maelstrom ends (the cast was let go)", released);
            Assert.Contains("[sound] WhirlingMaelstromSfx stopped", released);
            Assert.Null(Find("PS_Whirlwind_Loop(Clone)"));
            // Each cut restarts the spin mid-turn; the model still ends as it began.
            Assert.True(Quaternion.Angle(rest, model.localRotation) < 0.1f);
            // Once the cast is let go, a further second of running deals no more damage.
            int health = Health(east);
            World.Run(1f);
            Assert.Equal(health, Health(east));
        }

        [Fact]
        public void Spinning_Maelstrom_stops_when_the_weapon_leaves_the_hand()
        {
            World.Equip(WeaponHand.Right, ItemType.Axe);
            Player.activeSpell = World.Spell("MeleeSpell_WhirlingMaelstrom");
            Player.castHeld = true;
            // 0.6 s with the button held lets the spin start before the axe is removed.
            World.Run(0.6f);

            Player.Unequip(WeaponHand.Right);

            Assert.Contains("Spinning Maelstrom ends (no melee weapon in hand)", World.Run(0.1f));
            // The held flag is cleared so it does not stay set after this check.
            Player.castHeld = false;
        }

        [Fact]
        public void Returning_Throw_flies_hits_drains_mana_per_hit_and_comes_back_to_hand()
        {
            Item axe = World.Equip(WeaponHand.Right, ItemType.Axe);
            Character target = World.Enemy("Target", 0f, 6f, 1000);

            string output = World.CastAndRun("MeleeSpell_ReturningEdge", 6f);

            // The landing line reports how many hits the flight made; the mana check depends on
            // that count.
            Match landed = Regex.Match(output, @"Returning Throw landed after (\d+) hit");
            Assert.True(landed.Success, output);
            int hits = int.Parse(landed.Groups[1].Value);
            Assert.True(hits >= 1);
            Assert.True(Health(target) < 1000);
            // Mana drops by a fixed 5 plus 2 for each hit: with 3 hits that is max minus 11.
            Assert.Equal(Player.maxMana - 5 - 2 * hits, Player.mana);
            // The very same axe instance must be back in hand after the catch.
            Assert.Same(axe, Player.activeWeapon);
            Assert.Contains("[sound] ReturningThrowSfx", output);
            Assert.Contains("[sound] ReturningThrowCatchSfx", output);
            Assert.Contains("[particles] PS_Whirlwind_Loop(Clone) started", output);
        }

        [Fact]
        public void Returning_Throw_flies_faster_with_the_skill_of_the_weapon_thrown()
        {
            World.Equip(WeaponHand.Right, ItemType.Dagger, "Throwing Dagger");
            Player.attributes.Set(Tableflip.Attribute.SkillDagger, 50);

            string output = World.CastAndRun("MeleeSpell_ReturningEdge", 0.6f);

            // The launch log prints the speed to one decimal; with Dex 20 and dagger skill 50 it
            // must read 26.0.
            Assert.Contains("Throwing Dagger launched at 26.0 m/s (Dex 20, weapon skill 50", output);
        }

        [Fact]
        public void Returning_Throw_allows_one_weapon_in_flight_and_bounces_off_walls()
        {
            World.Equip(WeaponHand.Right, ItemType.Hammer);
            World.Wall(0f, 4f);
            // While the hammer is in flight the hand is empty.
            World.CastAndRun("MeleeSpell_ReturningEdge", 0.6f);
            Assert.Null(Player.activeWeapon);

            // A second cast is refused while the first weapon is still flying.
            Assert.False(World.Cast("MeleeSpell_ReturningEdge"));
            string output = World.Run(6f);

            Assert.Contains("MeleeSpell_ReturningEdge refused: the weapon is still in flight.", output);
            Assert.Contains("Returning Throw bounced off Wall.", output);
            Assert.Contains("[sound] ImpactWallHeavyMetal", output);
            // After bouncing off the wall, the hammer still comes back to hand.
            Assert.NotNull(Player.activeWeapon);
        }

        [Fact]
        public void Returning_Throw_from_a_non_player_hits_the_nearest_enemy_directly()
        {
            // A Good-aligned guard 2 m from the thrower is its nearest enemy. One hit costs 5 plus
            // 2 mana, and no projectile object is left behind.
            Character thrower = World.Enemy("Thrower", 5f, 0f);
            thrower.Equip(PlayableScene.MakeWeapon(ItemType.Axe, "Axe", 10, 20), WeaponHand.Right);
            Character guard = World.Enemy("Guard", 7f, 0f);
            guard.alignment = Alignment.Good;

            World.CastAndRun("MeleeSpell_ReturningEdge", 1f, thrower);

            Assert.True(Health(guard) < 100);
            Assert.Equal(thrower.maxMana - 5 - 2, thrower.mana);
            Assert.Null(Find("FATE.ReturningThrowProjectile"));
        }

        [Fact]
        public void Damage_rolls_in_the_weapons_window_with_the_bonus_on_top_and_criticals_from_Iniciative()
        {
            // A 10–30 sword plus a 50% attack buff; with default Iniciative, 200 rolls with a
            // bonus of 40 all fall in 30–90 and none is critical.
            World.Equip(WeaponHand.Right, ItemType.Sword, "Sword", 10, 30);
            Player.AddEffect(new EffectData { name = "Rage", buffType = EffectType.PercentageAttackDamage, value = 50, duration = -1 }, 0, Player, -1, false);
            for (int i = 0; i < 200; i++)
            {
                Assert.InRange(MeleeSpellDamage.Roll(Player, 40f, out bool critical), 30, 90);
                Assert.False(critical);
            }

            Player.attributes.Set(Tableflip.Attribute.Iniciative, 100);
            int criticals = 0;
            for (int i = 0; i < 400; i++)
            {
                int damage = MeleeSpellDamage.Roll(Player, 40f, out bool critical);
                if (critical) criticals++;
                // At Iniciative 100 a critical doubles the bounds to 60–180, and 100–200 of the
                // 400 rolls (25–50%) must be critical.
                Assert.InRange(damage, critical ? 60 : 30, critical ? 180 : 90);
            }
            Assert.InRange(criticals, 100, 200);
        }

        [Fact]
        public void With_a_controller_the_spells_aim_along_the_stick()
        {
            // With controller input, pushing the stick right for 0.1 s and letting go leaves the
            // aim pointing right. Shadowstep then lands 10 m along that aim, at (10, 0, 0).
            World.Scene.Input.LocalInputBehavior = InputBroker.InputBehavior.KeyboardController;
            World.Scene.Input.Move = new Vector3(1f, 0f, 0f);
            World.Run(0.1f);
            World.Scene.Input.Move = Vector3.zero;

            Assert.Equal(Vector3.right, DualBladeSlash.AimDirection(Player));
            World.CastAndRun("MeleeSpell_Shadowstep", 0.7f);

            Assert.Equal(new Vector3(10f, 0f, 0f), Player.transform.position);
        }
    }
}
