/*
 * Runs the flying half of a weapon throw. ReturningThrowProjectile clones the held weapon model,
 * or a sphere, under a spinning pivot. Each frame it keeps the hand weapon hidden, steers toward
 * the nearest enemy while outgoing or back to the player once returning, bounces off walls and
 * damages hostiles in range. The return starts when returnCountdown runs out, which each hit
 * resets, or after SafetyTimeoutSeconds. Finish restores the weapon and calls
 * ReturningThrowMovement, which roots the player during the cast and the catch through
 * ProdigyAgent denials and frees them to walk in between.
 */
using System.Collections.Generic;
using Cleverous.Prodigy;
using Tableflip;
using UnityEngine;

namespace GarreRel.FateMeleeSpells
{
    internal sealed class ReturningThrowProjectile : MonoBehaviour
    {
        private Character caster;
        private Player player;
        private EquipmentHandle handle;
        private GameObject model;
        private Transform spinPivot;
        private GameObject vfx;
        private GameObject audioHost;
        private ReturningThrowMovement movement;
        /// <summary>
        /// Holds, for each target, the time before which it cannot be hit again. Entries are only
        /// added or overwritten, never removed, during a flight.
        /// </summary>
        private readonly Dictionary<Character, float> nextHitTime = new Dictionary<Character, float>();

        private Vector3 direction;
        private float speed, damage, hitRadius, vfxWidth;
        private int hits;
        /// <summary>
        /// Seconds left before the outgoing flight turns back; each hit while outgoing resets it to
        /// ReturnDelaySeconds.
        /// </summary>
        private float returnCountdown;
        private float age;
        /// <summary>
        /// finished guards Update, Finish and OnDestroy, so the cleanup runs only once.
        /// </summary>
        private bool returning, finished;

        internal void Init(Character owner, Player ownerPlayer, EquipmentHandle rightHand, Item weapon,
                           float baseDamage, Vector3 heading, float flightSpeed, ReturningThrowMovement walk,
                           float radius, float tornadoWidth)
        {
            caster = owner;
            player = ownerPlayer;
            handle = rightHand;
            damage = baseDamage;
            direction = heading;
            speed = flightSpeed;
            movement = walk;
            hitRadius = radius;
            vfxWidth = tornadoWidth;
            returnCountdown = ReturningThrow.ReturnDelaySeconds;

            try
            {
                // The model hangs off a child pivot, so spinning it leaves the projectile's own
                // rotation free for Update to set from direction.
                var pivot = new GameObject("FATE.ReturningThrowSpin");
                spinPivot = pivot.transform;
                spinPivot.SetParent(transform, false);
                spinPivot.localPosition = Vector3.zero;
                spinPivot.localRotation = Quaternion.identity;
            }
            catch (System.Exception e)
            {
                MeleeSpellPlugin.Log?.LogWarning("Returning Throw could not build its spin pivot: " + e.Message);
            }

            try
            {
                // The model comes from the hand's current equipment, then from the item prefab,
                // and finally from a primitive sphere when neither yields one.
                GameObject source = handle != null ? handle.CurrentEquipment : null;
                if (source == null && weapon != null)
                    source = weapon.GetItemPrefab();
                if (source != null)
                {
                    model = Instantiate(source, transform);
                    model.SetActive(true);
                }
            }
            catch (System.Exception e)
            {
                MeleeSpellPlugin.Log?.LogWarning("Returning Throw could not build the flying weapon: " + e.Message);
            }

            if (model == null)
            {
                try
                {
                    MeleeSpellPlugin.Log?.LogWarning("Returning Throw found no weapon model; using a placeholder.");
                    model = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                }
                catch (System.Exception e)
                {
                    MeleeSpellPlugin.Log?.LogWarning("Returning Throw could not build a placeholder: " + e.Message);
                }
            }

            if (model != null)
            {
                Transform parent = spinPivot != null ? spinPivot : transform;
                model.transform.SetParent(parent, false);
                // Offsetting the model by PivotOffset along the pivot's x axis makes the spin
                // swing it around the pivot instead of turning it in place.
                model.transform.localPosition = Vector3.right * ReturningThrow.PivotOffset;
                model.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
                model.transform.localScale = Vector3.one * ReturningThrow.ModelScale;

                // Colliders on the copy are destroyed so Bounce's raycast and Sweep's overlap do
                // not detect the projectile's own model.
                foreach (var c in model.GetComponentsInChildren<Collider>(true))
                    Destroy(c);
            }

            // The tornado effect and spin audio are attached to the projectile; Finish destroys
            // both.
            vfx = MeleeSpellVfx.SpawnFollow(transform, MeleeSpellVfx.TornadoNames,
                                            "Returning Throw tornado", vfxWidth, 0.3f);
            audioHost = MeleeSpellSfx.PlaySpinLoopOn(transform);

            MeleeSpellPlugin.Log?.LogInfo(
                $"Returning Throw projectile built: model={(model != null ? model.name : "none")}, " +
                $"tornado={(vfx != null ? vfx.name : "none")}.");
        }

        private void Update()
        {
            if (finished) return;
            // Losing the caster or player ends the flight without the catch sound.
            if (caster == null || player == null) { Finish(false); return; }

            // The frame time is capped at 0.1 s, so a hitch moves the projectile at most speed
            // times 0.1 in one step.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            age += dt;

            // The hand weapon is hidden again every frame in case it became active while the copy
            // is in flight.
            ReturningThrow.KeepStowed(caster);
            if (handle != null)
            {
                try
                {
                    if (handle.CurrentEquipment != null && handle.CurrentEquipment.activeSelf)
                        handle.SetEquipmentActive(false);
                }
                catch { }
            }
            if (spinPivot != null)
            {
                // The pivot spins about world up at SpinDegreesPerSecond times dt.
                spinPivot.Rotate(Vector3.up,
                                 -ReturningThrow.SpinDegreesPerSecond * dt,
                                 Space.World);
            }

            if (returning)
            {
                // The return aims at a point 1.1 above the player's position.
                Vector3 toPlayer = player.transform.position
                                 + Vector3.up * 1.1f
                                 - transform.position;
                if (toPlayer.sqrMagnitude > 0.01f)
                {
                    // The heading blends toward the player by dt times 5, so a 0.05 s frame covers
                    // a quarter of the way. This pulls harder than the outgoing homing's dt times
                    // 4.
                    direction = Vector3.Lerp(direction, toPlayer.normalized,
                                             Mathf.Clamp01(dt * 5f)).normalized;
                }
                // The flight ends once the projectile is within ReturnReach of that point.
                if (toPlayer.magnitude <= ReturningThrow.ReturnReach)
                {
                    Finish();
                    return;
                }
            }
            else
            {
                var target = ReturningThrow.NearestEnemy(caster, transform.position,
                                                         ReturningThrow.SeekRadius);
                if (target != null)
                {
                    Vector3 toTarget = target.transform.position - transform.position;
                    // Homing uses only the horizontal offset to the target.
                    toTarget.y = 0f;
                    if (toTarget.sqrMagnitude > 0.01f)
                    {
                        direction = Vector3.Lerp(direction, toTarget.normalized,
                                                 Mathf.Clamp01(dt * 4f)).normalized;
                    }
                }
                returnCountdown -= dt;
                // The timeout counts total age, so hits that keep resetting returnCountdown cannot
                // hold it outgoing past SafetyTimeoutSeconds.
                if (returnCountdown <= 0f || age >= ReturningThrow.SafetyTimeoutSeconds)
                    BeginReturn();
            }

            // A bounce has already placed the projectile, so it does not also advance this frame.
            if (!Bounce(dt))
                transform.position += direction * speed * dt;
            if (direction.sqrMagnitude > 0.001f)
                transform.rotation = Quaternion.LookRotation(direction);

            Sweep();
        }

        private bool Bounce(float dt)
        {
            try
            {
                // The ray looks a quarter unit beyond this frame's travel, so walls are met
                // slightly before contact.
                float stepDistance = speed * dt + 0.25f;

                // A mask of ~0 tests every layer, and trigger colliders are ignored.
                if (!Physics.Raycast(transform.position, direction, out RaycastHit hit, stepDistance,
                                     ~0, QueryTriggerInteraction.Ignore))
                {
                    return false;
                }

                Character struck = null;
                try { struck = hit.collider.GetComponentInParent<Character>(); } catch { }
                // Characters are never bounced off: the projectile flies on and Sweep deals with
                // them.
                if (struck != null) return false;

                Vector3 normal = hit.normal;
                // Only the horizontal part of the normal is used. Floors and ceilings give a
                // near-zero vector and cause no bounce.
                normal.y = 0f;
                if (normal.sqrMagnitude < 0.01f)
                    return false;
                normal.Normalize();

                direction = Vector3.Reflect(direction, normal).normalized;
                // Placing the projectile 0.15 off the surface keeps the next raycast from starting
                // inside the wall.
                transform.position = hit.point + normal * 0.15f;

                try
                {
                    SingletonBehaviour<AudioManager>.Instance.PlayAudioClipOnLocation(
                        AudioData.AudioClipName.ImpactWallHeavyMetal, hit.point);
                }
                catch { }

                MeleeSpellPlugin.Log?.LogInfo(
                    $"Returning Throw bounced off {hit.collider.name}.");
                return true;
            }
            catch (System.Exception e)
            {
                MeleeSpellPlugin.Log?.LogWarning("Returning Throw bounce check failed: " + e.Message);
                return false;
            }
        }

        private void BeginReturn()
        {
            if (returning) return;
            returning = true;
        }

        /// <summary>Damages every hostile inside the hit radius, at most once each per short window.</summary>
        private void Sweep()
        {
            try
            {
                var overlaps = Physics.OverlapSphere(transform.position, hitRadius);
                for (int i = 0; i < overlaps.Length; i++)
                {
                    Character other;
                    try { other = overlaps[i].GetComponentInParent<Character>(); }
                    catch { continue; }
                    if (other == null || other == caster) continue;
                    if (!other.Alive() || other.IsPlayer()) continue;
                    if (!ReturningThrow.Hostile(other, caster)) continue;
                    // The gate stops a target inside the sphere from being hit every frame; it can
                    // be hit again after HitCooldownSeconds.
                    if (nextHitTime.TryGetValue(other, out float gate) && Time.time < gate) continue;

                    int dealt = MeleeSpellDamage.Hit(caster, other, damage);
                    // Only hits that deal damage count, drain mana and set the gate.
                    if (dealt <= 0) continue;
                    hits++;
                    MeleeSpellRuntime.DrainMana(caster, MeleeSpellPlugin.ReturningThrowManaPerHit);
                    nextHitTime[other] = Time.time + ReturningThrow.HitCooldownSeconds;

                    try
                    {
                        SingletonBehaviour<AudioManager>.Instance.PlayAudioClipOnLocation(
                            AudioData.AudioClipName.ImpactBonkGoreLarge, other.transform.position);
                    }
                    catch { }
                    ReturningThrow.Shove(caster, other);

                    // While outgoing, each hit restarts the countdown, so the throw keeps going as
                    // long as it keeps striking.
                    if (!returning)
                    {
                        returnCountdown = ReturningThrow.ReturnDelaySeconds;
                    }
                }
            }
            catch (System.Exception e)
            {
                MeleeSpellPlugin.Log?.LogWarning("Returning Throw sweep failed: " + e.Message);
            }
        }

        /// <summary>
        /// caught is false only when Update finds the caster or player gone, which skips the catch
        /// sound.
        /// </summary>
        private void Finish(bool caught = true)
        {
            if (finished) return;
            finished = true;
            try
            {
                if (vfx != null) Destroy(vfx);
                if (audioHost != null) Destroy(audioHost);
            }
            catch { }
            try
            {
                if (handle != null) handle.SetEquipmentActive(true);
            }
            catch (System.Exception e)
            {
                MeleeSpellPlugin.Log?.LogWarning("Returning Throw could not restore the weapon: " + e.Message);
            }
            // Hands over to the movement component, which roots the player for ReturnRootSeconds.
            if (movement != null) movement.Returned(ReturningThrow.ReturnRootSeconds);
            ReturningThrow.RestoreWeapon(caster);
            if (caught) MeleeSpellSfx.PlayCatch(caster);
            MeleeSpellPlugin.Log?.LogInfo(
                $"Returning Throw landed after {hits} hit(s); weapon restored.");
            // Destroying the object runs OnDestroy, which does nothing here because finished is
            // already set.
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // A destruction that bypasses Finish still restores the weapon, re-shows the hand
            // model and drops any root.
            if (!finished)
            {
                ReturningThrow.RestoreWeapon(caster);
                if (handle != null)
                {
                    try { handle.SetEquipmentActive(true); } catch { }
                }
                if (movement != null) movement.Abort();
            }
        }
    }

    /// <summary>Keeps the caster free to walk while the weapon flies, rooting only during the short
    /// cast wind-up and the catch.</summary>
    internal sealed class ReturningThrowMovement : MonoBehaviour
    {
        private Player player;
        private ProdigyAgent agent;
        /// <summary>
        /// rootId is the denial id held on agent, or -1 when none is held. rootUntil is an unscaled
        /// time.
        /// </summary>
        private int rootId = -1;
        private float rootUntil;
        private Phase phase;
        private bool running;

        /// <summary>
        /// Reuses the player's component, enters CastRoot with a root of the given length, and
        /// starts Tick only if one is not already running.
        /// </summary>
        internal static ReturningThrowMovement Begin(Player player, float seconds)
        {
            if (player == null) return null;

            var movement = player.GetComponent<ReturningThrowMovement>();
            if (movement == null) movement = player.gameObject.AddComponent<ReturningThrowMovement>();
            movement.player = player;
            // With a null agent, AddRoot takes no denial, but rootUntil still drives the phase
            // changes.
            movement.agent = MeleeSpellMovement.AgentOf(player);
            movement.phase = Phase.CastRoot;
            movement.AddRoot(seconds);

            if (!movement.running) movement.StartCoroutine(movement.Tick());
            return movement;
        }

        /// <summary>
        /// Switches to ReturnRoot from whatever phase is current, and restarts Tick if it has
        /// ended, for example after Abort.
        /// </summary>
        internal void Returned(float seconds)
        {
            if (player == null) return;
            phase = Phase.ReturnRoot;
            AddRoot(seconds);
            if (!running) StartCoroutine(Tick());
        }

        /// <summary>
        /// Tick sees Done on its next frame, leaves its loop and removes the root again.
        /// </summary>
        internal void Abort()
        {
            phase = Phase.Done;
            RemoveRoot();
        }

        private System.Collections.IEnumerator Tick()
        {
            running = true;
            while (player != null && phase != Phase.Done)
            {
                switch (phase)
                {
                    case Phase.CastRoot:
                        // unscaledTime makes root lengths ignore the game's time scale.
                        if (Time.unscaledTime >= rootUntil)
                        {
                            RemoveRoot();
                            phase = Phase.Walk;
                        }
                        break;
                    case Phase.Walk:
                        // Walk has no end of its own; it lasts until Returned or Abort changes the
                        // phase.
                        MeleeSpellMovement.Free(player);
                        break;
                    case Phase.ReturnRoot:
                        if (Time.unscaledTime >= rootUntil)
                        {
                            RemoveRoot();
                            phase = Phase.Done;
                        }
                        break;
                }
                yield return null;
            }
            running = false;
            // Leaving the loop always drops the root, including when the player is gone.
            RemoveRoot();
        }

        /// <summary>
        /// Deactivating the player stops the coroutine without ending it, so the next throw starts a
        /// new one.
        /// </summary>
        private void OnDisable()
        {
            running = false;
        }

        private enum Phase { CastRoot, Walk, ReturnRoot, Done }

        private void AddRoot(float seconds)
        {
            // At most one root denial is held at a time; a new one replaces the previous one.
            RemoveRoot();
            try
            {
                if (agent != null)
                    rootId = agent.AddDenial(new RuntimeDenial(true, false, false, false, false));
            }
            catch
            {
                rootId = -1;
            }
            // Root durations are floored at 0.05 s.
            rootUntil = Time.unscaledTime + Mathf.Max(0.05f, seconds);
        }

        private void RemoveRoot()
        {
            try
            {
                if (agent != null && rootId >= 0) agent.RemoveDenialById(rootId);
            }
            catch { }
            // The id is cleared even if removal throws, so a later call does not retry it.
            rootId = -1;
        }

        private void OnDestroy()
        {
            RemoveRoot();
        }
    }
}
