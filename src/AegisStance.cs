using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Cleverous.ThatHurtModule;
using Cleverous.Prodigy;
using Tableflip;
using UnityEngine;
using UnityEngine.AI;
using Attribute = Tableflip.Attribute;

namespace GarreRel.FateMeleeSpells
{
    /// <summary>
    /// The shield half of FateMeleeSpells. The spell is called <c>Parry</c> in game, "Aegis Stance" here.
    ///
    /// Parry needs a shield in the off-hand: without one it refuses, pops a notice and writes a line to the log.
    /// For a fraction of a second the caster raises the shield and is rooted to the spot, and whenever an enemy's
    /// strike is blocked it raises a shockwave over <see cref="ShockwaveRadius"/> yards that throws every enemy back,
    /// scaled by shield skill up to <see cref="KnockbackForceMax"/> in strength.
    ///
    /// The knockback is the game's own <see cref="EffectType.Knockback"/>, applied through
    /// <see cref="Character.AddEffect(EffectData, int, Character, int, bool)"/> to each enemy in reach.
    /// </summary>
    internal static class AegisStance
    {
        /// <summary>How long the stance stays up, in seconds.</summary>
        internal const float Duration = 0.35f;

        /// <summary>Stamina burned per second while the stance is up, on top of the cast cost.</summary>
        internal const float StaminaPerSecond = 4.5f;

        /// <summary>Knockback strength before any skill scaling.</summary>
        internal const float KnockbackForceBase = 1f;

        /// <summary>How much each point of shield proficiency adds to the knockback force.</summary>
        internal const float KnockbackForcePerSkill = 0.1f;

        /// <summary>Ceiling on the knockback force.</summary>
        internal const float KnockbackForceMax = 12f;

        /// <summary>Radius of the parry shockwave, in yards.</summary>
        internal const float ShockwaveRadius = 6f;

        /// <summary>How many degrees the shield is turned by while the stance is up.</summary>
        internal const float ShieldRaiseDegrees = 55f;

        /// <summary>
        /// The stance state is static, so only one character guards at a time; Begin ends any
        /// earlier guard before taking the new caster.
        /// </summary>
        private static Character guard;
        private static float endsAt;
        private static NavMeshAgent guardAgent;
        /// <summary>
        /// Looked up by reflection because the method is not public. If the lookup finds nothing,
        /// the ?. in Tick skips the drain and the stance runs its full Duration.
        /// </summary>
        private static readonly MethodInfo ModifyStamina =
            typeof(Character).GetMethod("ModifyStamina", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// -1 means no denial is held. Unroot removes only ids of 0 or more, then resets this to
        /// -1.
        /// </summary>
        private static int denialId = -1;

        private static Transform shield;
        private static Quaternion shieldRest;
        private static Animator animator;
        /// <summary>
        /// Time.time before which another "Blocked" notice is held back. This keeps the notice,
        /// sound and impact to one per 0.25 s, however many strikes land.
        /// </summary>
        private static float nextBlockText;

        private static Transform guardUpperArm;
        private static Transform guardForearm;
        private static Quaternion upperArmRest;
        private static Quaternion forearmRest;
        private static AegisGuardPose guardPose;

        /// <summary>
        /// A bone matches when its cleaned name contains any entry. The first matching bone up the
        /// chain wins, so the order of entries within an array does not matter.
        /// </summary>
        private static readonly string[] HandBoneNames = { "hand" };
        private static readonly string[] ForearmBoneNames = { "forearm", "lowerarm" };
        private static readonly string[] UpperArmBoneNames = { "upperarm", "shoulder", "clavicle", "arm" };

        /// <summary>True while the named character is guarding.</summary>
        internal static bool Guarding(Character character)
        {
            // The time check makes a stance past endsAt read as over, even before Tick has ended
            // it.
            return guard != null && character != null && ReferenceEquals(character, guard) &&
                   guard.Alive() && Time.time < endsAt;
        }

        /// <summary>True when the character is holding an equipped shield in the off-hand.</summary>
        internal static bool HasShield(Character character)
        {
            // Any failure reading the inventory counts as no shield, so Parry refuses rather than
            // throws.
            try
            {
                if (character == null || character.inventory == null) return false;

                foreach (var item in character.inventory)
                {
                    if (item == null || !item.equipped) continue;
                    if (item.itemType == ItemType.Shield && item.IsInOffHand) return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Cast Parry. If one is already up, the window is extended rather than replaced.</summary>
        internal static void Begin(Character caster)
        {
            if (caster == null || !caster.Alive()) return;

            if (!HasShield(caster))
            {
                MeleeSpellDebug.Pop("Parry: a shield is needed");
                MeleeSpellPlugin.Log?.LogInfo("Parry refused: no shield in the off-hand.");
                return;
            }

            // A recast while the stance is up only pushes the end out. Root, denial and pose stay
            // as they are, so no second denial is added and the shield is not turned twice.
            if (Guarding(caster))
            {
                endsAt = Time.time + Duration;
                return;
            }

            // This must run before guard is overwritten. It undoes the root and pose of any
            // earlier guard still held in the static fields, such as another character's or one
            // expired but not yet ticked.
            End("restarted", quiet: true);

            guard = caster;
            endsAt = Time.time + Duration;
            Root(caster);
            Pose(caster, raised: true);

            // The caster hears the stance come up.
            MeleeSpellSfx.PlayBlock(caster);

            MeleeSpellDebug.Pop("Parry");
            MeleeSpellPlugin.Log?.LogInfo(
                "Parry up for " + Duration.ToString("0.00") + "s (shield in the off-hand).");
        }

        /// <summary>Drains the upkeep the stance costs and gives it up when the caster dies, tires or the time runs out.</summary>
        internal static void Tick()
        {
            if (guard == null) return;

            if (!guard.Alive())
            {
                End("the caster is down");
                return;
            }

            if (Time.time >= endsAt)
            {
                End("expired");
                return;
            }

            // Stops the agent again if anything has set it moving since Root.
            HoldStill();

            try
            {
                // Drain is per frame. At 60 fps that is 4.5 / 60 = 0.075 stamina, or about 1.6
                // over the whole 0.35 s stance.
                ModifyStamina?.Invoke(guard, new object[] { -StaminaPerSecond * Time.deltaTime });
                if (guard.Stamina() <= 0f) End("out of stamina");
            }
            catch (Exception ex)
            {
                MeleeSpellPlugin.Log?.LogWarning("Parry upkeep failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The parry shockwave, called when a strike on the parrier is blocked. Shows a "Blocked" notice with a sound
        /// and an impact effect, then throws the attacker and every hostile character within
        /// <see cref="ShockwaveRadius"/> yards back with a <see cref="EffectType.Knockback"/> effect whose force
        /// scales with her shield proficiency, up to <see cref="KnockbackForceMax"/>.
        /// </summary>
        internal static void Blocked(Character target, Character attacker, int damage)
        {
            if (target == null) return;

            // Where the hit is shown and heard: the attacker's position, or 1.2 yards in front of
            // the parrier when there is no attacker.
            Vector3 strike = attacker != null && attacker.myTransform != null
                ? attacker.myTransform.position
                : target.myTransform.position + target.myTransform.forward * 1.2f;

            if (Time.time >= nextBlockText)
            {
                nextBlockText = Time.time + 0.25f;
                try
                {
                    ThatHurt.PopText(
                        target.myTransform.position,
                        I2Loca.Get("Blocked"),
                        1.0f,
                        2.0f,
                        ThatHurt.ThatHurtColor.Default,
                        0f);

                    SingletonBehaviour<AudioManager>.Instance.PlayAudioClipOnLocation(
                        AudioData.AudioClipName.metalAxeHit, strike);
                }
                catch
                {
                    // The notice is eye candy.
                }

                MeleeSpellVfx.Impact(strike);
            }

            // Computed once and shared by every enemy pushed by this block.
            float force = KnockbackForceOf(target);

            // Everything close to the parrier, the attacker included; each is given its own knockback effect.
            var candidates = new List<Character>();
            // The attacker is listed first and without the hostility test, so it is pushed even
            // from outside the radius. It is skipped only when it is the parrier, dead or a
            // player.
            if (attacker != null && !ReferenceEquals(attacker, target) && attacker.Alive() &&
                !attacker.IsPlayer() && !candidates.Contains(attacker))
            {
                candidates.Add(attacker);
            }

            try
            {
                Collider[] nearby = Physics.OverlapSphere(target.myTransform.position, ShockwaveRadius);
                foreach (Collider hit in nearby)
                {
                    Character candidate;
                    // A collider whose lookup throws is skipped rather than ending the sweep.
                    try { candidate = hit.GetComponentInParent<Character>(); }
                    catch { continue; }

                    if (candidate == null || ReferenceEquals(candidate, target)) continue;
                    // One character with several colliders is listed once.
                    if (!candidate.Alive() || candidate.IsPlayer() || candidates.Contains(candidate)) continue;
                    if (!Hostile(candidate, target)) continue;

                    candidates.Add(candidate);
                }
            }
            catch (Exception ex)
            {
                // If the sweep fails, the attacker, already listed, is still pushed.
                MeleeSpellPlugin.Log?.LogWarning("Parry shockwave sweep failed: " + ex.Message);
            }

            // Counts effects added without an exception, not confirmed movement.
            int pushed = 0;
            foreach (var candidate in candidates)
            {
                if (ApplyKnockback(target, candidate, force)) pushed++;
            }

            if (pushed > 0)
            {
                MeleeSpellPlugin.Log?.LogInfo(
                    "Parry blocked " + damage + " damage and knocked back " + pushed + " enemy/enemies (force " +
                    Mathf.RoundToInt(force) + ", shield skill " +
                    Stat(target, Attribute.shield) + ").");
            }
        }

        /// <summary>Whether the character is fighting on the other side of her: not a creature whose master is the
        ///    player, not neutral and not of her alignment. The shockwave throws enemies, not the caster.</summary>
        private static bool Hostile(Character candidate, Character guard)
        {
            // Any failure counts as not hostile, so that character is not pushed.
            try
            {
                // Creatures whose master is the player are spared whatever their alignment.
                if (candidate.HasMaster())
                {
                    Character master = candidate.Master();
                    if (master != null && master.IsPlayer()) return false;
                }

                Alignment mine = guard.GetAlignment();
                Alignment theirs = candidate.GetAlignment();
                // Neutral characters and those sharing the parrier's alignment are never pushed.
                return theirs != Alignment.Neutral && theirs != mine;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Knockback strength: the base plus the caster's shield proficiency, up to its ceiling.</summary>
        private static float KnockbackForceOf(Character caster)
        {
            // Example: shield 40 gives 1 + 40 × 0.1 = 5. From shield 110 upward the force sits at
            // the ceiling of 12.
            return Mathf.Min(KnockbackForceMax,
                             KnockbackForceBase + Stat(caster, Attribute.shield) * KnockbackForcePerSkill);
        }

        private static int Stat(Character character, Attribute attribute)
        {
            try
            {
                // A missing attribute set or a failed read counts as 0, which leaves the force at
                // its base of 1.
                return character != null && character.attributes != null
                    ? character.attributes.GetAttribute(attribute, forceUpdate: true, includeModifiers: true)
                    : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Applies a knockback effect of the given force to the enemy, with the parrier as its source.
        /// </summary>
        private static bool ApplyKnockback(Character source, Character enemy, float force)
        {
            try
            {
                // The effect value is an int, so the force is rounded: 5.4 becomes 5. The effect
                // carries no damage and names the parrier as its source.
                enemy.AddEffect(new EffectData
                {
                    name = "MeleeSpellAegisKnockback",
                    buffType = EffectType.Knockback,
                    value = Mathf.RoundToInt(force),
                    chance = 100,
                    activationType = ActivationType.Always,
                    target = ItemTarget.Self
                }, damage: 0, source: source, ownerID: -1, isProcOpportunity: true);

                return true;
            }
            catch (Exception ex)
            {
                MeleeSpellPlugin.Log?.LogWarning(
                    "Parry could not knock back " + (enemy != null ? enemy.name : "?") + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>Lowers the shield and releases the caster.</summary>
        internal static void End(string reason, bool quiet = false)
        {
            // Does nothing without a guard, so Tick, Begin and other callers may all call it.
            if (guard == null) return;

            Character caster = guard;
            Unroot(caster);
            Pose(caster, raised: false);
            guard = null;
            // Zeroed so Guarding reads false straight away.
            endsAt = 0f;

            if (!quiet)
            {
                MeleeSpellPlugin.Log?.LogInfo("Parry down (" + reason + ").");
            }
        }

        private static void Root(Character caster)
        {
            try
            {
                var agent = caster.GetComponent<ProdigyAgent>();
                if (agent == null)
                {
                    // Without a ProdigyAgent, denialId stays -1 and only the NavMeshAgent stop
                    // holds the caster.
                    MeleeSpellPlugin.Log?.LogWarning("Parry: no ProdigyAgent; the caster is not rooted.");
                }
                else
                {
                    // Only mov is set. The id is kept so Unroot removes exactly this denial.
                    denialId = agent.AddDenial(new RuntimeDenial(mov: true, agg: false, jmp: false, rot: false, cst: false));
                }
            }
            catch (Exception ex)
            {
                MeleeSpellPlugin.Log?.LogWarning("Parry could not root the caster: " + ex.Message);
            }

            HoldStill();
        }

        private static void HoldStill()
        {
            try
            {
                // Looked up once per stance and kept until Unroot clears it.
                if (guardAgent == null && guard != null) guardAgent = guard.GetComponent<NavMeshAgent>();
                // Unity reports an error when isStopped is set on an agent that is disabled or not
                // on a NavMesh, so such agents are left alone.
                if (guardAgent == null || !guardAgent.enabled || !guardAgent.isOnNavMesh) return;

                // Velocity is zeroed only on the change to stopped, so any momentum is dropped
                // once.
                if (!guardAgent.isStopped)
                {
                    guardAgent.isStopped = true;
                    guardAgent.velocity = Vector3.zero;
                }
            }
            catch (Exception ex)
            {
                MeleeSpellPlugin.Log?.LogWarning("Parry could not stop the caster: " + ex.Message);
            }
        }

        private static void Unroot(Character caster)
        {
            try
            {
                int id = denialId;
                if (id >= 0 && caster != null)
                {
                    var agent = caster.GetComponent<ProdigyAgent>();
                    if (agent != null) agent.RemoveDenialById(id);
                }
            }
            catch (Exception ex)
            {
                MeleeSpellPlugin.Log?.LogWarning("Parry could not release the root: " + ex.Message);
            }

            // Reset even if the removal failed, so a later stance never removes a stale id.
            denialId = -1;

            try
            {
                if (guardAgent != null && guardAgent.enabled && guardAgent.isOnNavMesh)
                {
                    guardAgent.isStopped = false;
                }
            }
            catch (Exception ex)
            {
                MeleeSpellPlugin.Log?.LogWarning("Parry could not release the caster: " + ex.Message);
            }

            // Cleared so the next stance looks up its own caster's agent.
            guardAgent = null;
        }

        /// <summary>
        /// The shield arm goes up and the shield turns outward. The arm is raised from code and put back down when the
        /// stance ends; where no arm can be found, the animator's casting flag is set instead.
        /// </summary>
        private static void Pose(Character caster, bool raised)
        {
            try
            {
                animator = caster.GetComponentInChildren<Animator>();

                if (raised)
                {
                    if (!RaiseGuardArm(caster))
                    {
                        // No arm to pose: fall back to the casting state so the stance is at least visible.
                        if (animator != null) animator.SetBool("IsCasting", true);
                    }
                }
                else
                {
                    ReleaseGuardArm();
                    // The casting flag is cleared on every end, even when the arm pose was used
                    // instead.
                    if (animator != null) animator.SetBool("IsCasting", false);
                }
            }
            catch (Exception ex)
            {
                MeleeSpellPlugin.Log?.LogWarning("Parry pose failed: " + ex.Message);
            }

            try
            {
                if (raised)
                {
                    var handle = caster.leftWeaponHandle;
                    if (handle == null || handle.CurrentEquipment == null) return;

                    shield = handle.CurrentEquipment.transform;
                    // Pose(raised: true) runs once per stance, because a recast only extends the
                    // time. The rest captured here is therefore the unturned rotation.
                    shieldRest = shield.localRotation;
                    // Turns 55° about the shield's own local Z axis, on top of its rest rotation.
                    shield.localRotation = shieldRest * Quaternion.Euler(0f, 0f, ShieldRaiseDegrees);
                }
                else if (shield != null)
                {
                    shield.localRotation = shieldRest;
                    shield = null;
                }
            }
            catch (Exception ex)
            {
                MeleeSpellPlugin.Log?.LogWarning("Parry shield raise failed: " + ex.Message);
            }
        }

        private static bool RaiseGuardArm(Character caster)
        {
            try
            {
                var handle = caster.leftWeaponHandle;
                if (handle == null) return false;

                var chain = new List<Transform>();
                // Walks up from the shield mount, nearest bone first, for at most 7 bones, and
                // stops at the character root.
                for (Transform t = handle.transform.parent; t != null && t != caster.transform && chain.Count < 7; t = t.parent)
                {
                    chain.Add(t);
                }

                // Each bone is searched only above the one before it. Example: chain [Hand_L,
                // LowerArm_L, UpperArm_L] gives hand 0, forearm 1, upper arm 2. Where no name
                // matches, the next bone up is taken.
                Transform hand = Pick(chain, 0, HandBoneNames) ?? First(chain, 0);
                int handAt = hand != null ? chain.IndexOf(hand) : -1;

                Transform forearm = Pick(chain, handAt + 1, ForearmBoneNames) ?? First(chain, handAt + 1);
                int forearmAt = forearm != null ? chain.IndexOf(forearm) : -1;

                Transform upper = Pick(chain, forearmAt + 1, UpperArmBoneNames) ?? First(chain, forearmAt + 1);

                // With fewer than two bones above the hand there is no pose; Pose falls back to
                // the casting flag.
                if (forearm == null || upper == null) return false;

                guardForearm = forearm;
                guardUpperArm = upper;
                // Rest rotations are kept so ReleaseGuardArm can put the arm back.
                forearmRest = forearm.localRotation;
                upperArmRest = upper.localRotation;

                guardPose = caster.GetComponent<AegisGuardPose>();
                if (guardPose == null) guardPose = caster.gameObject.AddComponent<AegisGuardPose>();
                guardPose.Begin(guardUpperArm, guardForearm);

                MeleeSpellPlugin.Log?.LogInfo(
                    "Parry raises " + upper.name + " / " + forearm.name + " (shield mount: " + handle.name + ")");
                return true;
            }
            catch (Exception ex)
            {
                MeleeSpellPlugin.Log?.LogWarning("Parry could not find the shield arm: " + ex.Message);
                return false;
            }
        }

        private static void ReleaseGuardArm()
        {
            try
            {
                if (guardPose != null)
                {
                    // Stop comes first so the pose is not applied again before Destroy takes
                    // effect.
                    guardPose.Stop();
                    UnityEngine.Object.Destroy(guardPose);
                    guardPose = null;
                }

                if (guardUpperArm != null) guardUpperArm.localRotation = upperArmRest;
                if (guardForearm != null) guardForearm.localRotation = forearmRest;
            }
            catch (Exception ex)
            {
                MeleeSpellPlugin.Log?.LogWarning("Parry could not lower the shield arm: " + ex.Message);
            }

            guardUpperArm = null;
            guardForearm = null;
        }

        private static Transform First(List<Transform> chain, int from)
        {
            if (from < 0 || from >= chain.Count) return null;
            return chain[from];
        }

        private static Transform Pick(List<Transform> chain, int from, string[] names)
        {
            // A negative start, from a failed earlier match, searches the whole chain.
            for (int i = Mathf.Max(0, from); i < chain.Count; i++)
            {
                // Example: "Lower_Arm L" becomes "lowerarml", which contains "lowerarm".
                string name = chain[i].name.ToLowerInvariant().Replace("_", string.Empty).Replace(" ", string.Empty);
                foreach (string wanted in names)
                {
                    if (name.Contains(wanted)) return chain[i];
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Holds the upper arm in the Parry pose for the length of the stance by rotating it in LateUpdate, after the
    /// animator has written the frame.
    /// </summary>
    internal sealed class AegisGuardPose : MonoBehaviour
    {
        private Transform upperArm;
        private Transform forearm;
        private bool live;

        internal void Begin(Transform upperArm, Transform forearm)
        {
            this.upperArm = upperArm;
            this.forearm = forearm;
            live = true;
        }

        internal void Stop()
        {
            live = false;
        }

        private void LateUpdate()
        {
            if (!live || upperArm == null || forearm == null) return;

            // Direction from the upper arm to the forearm, as the animator left it this frame.
            Vector3 current = forearm.position - upperArm.position;
            // Skipped when the two bones are within 1 cm, since a rotation from a zero vector has
            // no direction.
            if (current.sqrMagnitude < 0.0001f) return;

            // Forward and up from the character, a little to the right. (0.6, 0.45, 0.1) points
            // about 36° above the horizontal.
            Vector3 target = (transform.forward * 0.6f + Vector3.up * 0.45f + transform.right * 0.1f).normalized;

            // Applied in world space on top of the animated pose each frame, so the arm points
            // along the target while the rest of the animation plays.
            upperArm.rotation = Quaternion.FromToRotation(current.normalized, target) * upperArm.rotation;
        }
    }
}
