/*
 * Lifts movement-denial flags from a player's ProdigyAgent by reflection, and can keep lifting
 * them every frame for a set time. MeleeSpellMovement looks up the DenialList field once. Free
 * sets DenyMove to false on each entry and logs any exception as a warning instead of throwing it.
 * MeleeSpellFreeWalk is added to the player on first use. Run pushes its deadline later and starts
 * one coroutine that calls Free every frame until the deadline passes or the player is gone.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Cleverous.Prodigy;
using Tableflip;
using UnityEngine;

namespace GarreRel.FateMeleeSpells
{
    internal static class MeleeSpellMovement
    {
        /// <summary>
        /// Walks from ProdigyAgent up through each base type, because GetField without
        /// FlattenHierarchy does not return a private field declared on a base class. Returns the
        /// first DenialList found, or null when no type declares it.
        /// </summary>
        private static FieldInfo FindDenialList()
        {
            for (System.Type type = typeof(ProdigyAgent); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(
                    "DenialList",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (field != null)
                {
                    return field;
                }
            }

            return null;
        }

        /// <summary>
        /// Gives null both for a null player and when GetComponent throws, so callers need only a
        /// null check.
        /// </summary>
        internal static ProdigyAgent AgentOf(Player player)
        {
            try
            {
                return player != null ? player.GetComponent<ProdigyAgent>() : null;
            }
            catch
            {
                return null;
            }
        }

        // Clear the DenyMove flags on the ProdigyAgent's denial list.
        internal static void Free(Player player)
        {
            Free(AgentOf(player));
        }

        /// <summary>
        /// Returns quietly when the agent is null, the field was not found, or its value is not a
        /// List&lt;RuntimeDenial&gt;. Entries stay in the list and only their DenyMove flag
        /// changes.
        /// </summary>
        internal static void Free(ProdigyAgent agent)
        {
            try
            {
                if (agent == null || DenialListField == null)
                {
                    return;
                }

                List<RuntimeDenial> list = DenialListField.GetValue(agent) as List<RuntimeDenial>;
                if (list == null)
                {
                    return;
                }

                for (int index = 0; index < list.Count; index++)
                {
                    RuntimeDenial denial = list[index];
                    if (denial != null && denial.DenyMove)
                    {
                        denial.DenyMove = false;
                    }
                }
            }
            catch (System.Exception exception)
            {
                MeleeSpellPlugin.Log?.LogWarning("Could not lift the movement denial: " + exception.Message);
            }
        }

        // How long DenyMove is released after a movement spell is cast.
        internal const float FreeAfterSpellSeconds = 0.75f;

        /// <summary>
        /// Resolved once, when the class is initialised; if it is null, every Free call does
        /// nothing.
        /// </summary>
        private static readonly FieldInfo DenialListField = FindDenialList();
    }

    // A self-contained hold so movement is freed even if the spell's own
    // coroutine stops early.
    internal sealed class MeleeSpellFreeWalk : MonoBehaviour
    {
        private Player player;
        /// <summary>
        /// Deadline on the Time.time clock, so it stops advancing while the game is paused.
        /// </summary>
        private float endsAt;
        /// <summary>
        /// Stops a second Begin from starting a second coroutine alongside the first.
        /// </summary>
        private bool running;

        /// <summary>
        /// Reuses any holder already on the player, so repeated casts share one deadline and one
        /// coroutine.
        /// </summary>
        internal static void Run(Player player, float seconds)
        {
            if (player == null)
            {
                return;
            }

            try
            {
                MeleeSpellFreeWalk holder = player.GetComponent<MeleeSpellFreeWalk>();
                if (holder == null)
                {
                    holder = player.gameObject.AddComponent<MeleeSpellFreeWalk>();
                }

                holder.Begin(player, seconds);
            }
            catch (System.Exception exception)
            {
                MeleeSpellPlugin.Log?.LogWarning("Could not keep the player walking: " + exception.Message);
            }
        }

        private void Begin(Player caster, float seconds)
        {
            player = caster;
            // Never shortens a running hold and lasts at least 0.1 s. With 1.0 s left, a new 0.5 s
            // request keeps the later end; seconds = 0 gives 0.1 s.
            endsAt = Mathf.Max(endsAt, Time.time + Mathf.Max(0.1f, seconds));
            if (!running)
            {
                StartCoroutine(Tick());
            }
        }

        private IEnumerator Tick()
        {
            running = true;
            // Clears once per frame, so a denial the game sets again during the window is lifted
            // on the next frame.
            while (player != null && Time.time < endsAt)
            {
                MeleeSpellMovement.Free(player);
                yield return null;
            }

            running = false;
            player = null;
        }

        /// <summary>
        /// Deactivating the player stops the coroutine without ending it, so the next hold starts a
        /// new one.
        /// </summary>
        private void OnDisable()
        {
            running = false;
        }
    }
}
