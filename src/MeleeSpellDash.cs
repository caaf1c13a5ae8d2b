/*
 * Slides the player a set distance over a set time for the Dual Blade Slash spell. Run attaches or
 * reuses one MeleeSpellDash component on the player, and Begin starts the Slide coroutine,
 * cancelling any slide still running. Slide moves the player a slice each frame, through the
 * NavMeshAgent when it is usable. When the slide ends, it closes the visual effect, clears the
 * attack state and hands the player to MeleeSpellFreeWalk.
 */
using Cleverous.ThatHurtModule;
using System;
using System.Collections;
using Tableflip;
using UnityEngine;
using UnityEngine.AI;

namespace GarreRel.FateMeleeSpells;

internal sealed class MeleeSpellDash : MonoBehaviour
{
    /// <summary>
    /// Set while Slide runs. Begin reads it to stop the previous slide, so two slides never move
    /// the player at once.
    /// </summary>
    private bool running;

    internal static void Run(Player player, Vector3 direction, float distance, float seconds)
    {
        if (player == null || distance <= 0f) return;
        try
        {
            MeleeSpellDash dash = player.GetComponent<MeleeSpellDash>();
            if (dash == null) dash = player.gameObject.AddComponent<MeleeSpellDash>();
            dash.Begin(player, direction, distance, seconds);
        }
        catch (Exception e)
        {
            MeleeSpellPlugin.Log?.LogWarning("Dual Blade Slash dash could not start: " + e.Message);
        }
    }

    internal void Begin(Player player, Vector3 direction, float distance, float seconds)
    {
        // Stopping the old coroutine also skips its closing steps. ReleaseAttack and the free walk
        // therefore run once, when the new slide finishes.
        if (running) StopAllCoroutines();
        StartCoroutine(Slide(player, direction, distance, seconds));
    }

    private static void ReleaseAttack(Player player)
    {
        if (player == null) return;
        try
        {
            player.attackTimer = 0f;
            player.AttackDone();
            Animator animator = player.GetComponentInChildren<Animator>();
            if (animator != null)
            {
                animator.SetBool("IsAttacking", false);
                animator.speed = 1f;
            }
        }
        catch (Exception e)
        {
            MeleeSpellPlugin.Log?.LogWarning("Could not release the attack state: " + e.Message);
        }
    }

    private IEnumerator Slide(Player player, Vector3 direction, float distance, float seconds)
    {
        running = true;
        MeleeSpellMovement.Free(player);
        NavMeshAgent agent = player.GetComponent<NavMeshAgent>();
        float traveled = 0f;
        // Seconds are floored at 0.05 so a zero or negative duration cannot divide by zero. For
        // example, 6 m over 0.3 s gives 20 m per second.
        float speed = distance / Mathf.Max(0.05f, seconds);
        MeleeSpellPlugin.Log?.LogInfo(
            "Dash starting: " + distance.ToString("0.0") + "m over " + seconds.ToString("0.00")
            + "s, direction (" + direction.x.ToString("0.00") + ", "
            + direction.z.ToString("0.00") + "), agent "
            + (agent == null ? "missing" : (agent.enabled ? "ready" : "disabled") + "/"
                + (agent.isOnNavMesh ? "on navmesh" : "off navmesh"))
            + ", start " + player.transform.position);

        if (agent == null)
            MeleeSpellPlugin.Log?.LogWarning("Dual Blade Slash: the player has no NavMeshAgent; the dash cannot move it.");
        while (player != null && traveled < distance)
        {
            // The step is clamped to the distance that remains, so the total never overshoots.
            // With a zero frame delta the step is zero and the loop ends early.
            float advance = Mathf.Min(speed * Time.deltaTime, distance - traveled);
            if (advance <= 0f) break;
            // Agent.Move keeps the motion constrained to the navmesh. Without a usable agent, the
            // transform is moved directly.
            if (agent != null && agent.enabled && agent.isOnNavMesh) agent.Move(direction * advance);
            else player.transform.position += direction * advance;
            traveled += advance;
            MeleeSpellMovement.Free(player);
            yield return null;
        }

        MeleeSpellPlugin.Log?.LogInfo(
            "Dash finished: travelled " + traveled.ToString("0.0") + "m, at "
            + (player == null ? "no player" : player.transform.position.ToString()));
        MeleeSpellDebug.Pop("Dash " + traveled.ToString("0.0") + "m");
        if (player != null) MeleeSpellVfx.EndSelected(player.transform.position);
        ReleaseAttack(player);
        MeleeSpellFreeWalk.Run(player, MeleeSpellMovement.FreeAfterSpellSeconds);
        running = false;
    }
}
