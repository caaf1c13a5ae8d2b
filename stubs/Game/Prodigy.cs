// Stand-in for the game's Cleverous modules (Prodigy, its input broker, ThatHurt), which cannot be had
// here: movement denials, the walking agent, the game camera, click-to-move input and popped texts.
using System;
using System.Collections.Generic;
using Tableflip;
using UnityEngine;
using UnityEngine.AI;

namespace Cleverous.Prodigy
{
    /// <summary>A request that keeps an agent from moving, aggroing, jumping, rotating or casting.</summary>
    public class RuntimeDenial
    {
        public int Id;
        public bool DenyAggro;
        public bool DenyJump;
        public bool DenyRotation;
        public bool DenyCast;

        public RuntimeDenial(bool mov, bool agg, bool jmp, bool rot, bool cst)
        {
            DenyMove = mov;
            DenyAggro = agg;
            DenyJump = jmp;
            DenyRotation = rot;
            DenyCast = cst;
        }

        public bool DenyMove { get; set; }
    }

    /// <summary>Walks its character along the NavMeshAgent's path unless a denial forbids moving.</summary>
    public class ProdigyAgent : MonoBehaviour
    {
        public List<RuntimeDenial> DenialList = new List<RuntimeDenial>();
        private int nextId;

        public int AddDenial(RuntimeDenial denial)
        {
            denial.Id = ++nextId;
            DenialList.Add(denial);
            return denial.Id;
        }

        public void RemoveDenialById(int id)
        {
            DenialList.RemoveAll(denial => denial != null && denial.Id == id);
        }

        private bool MoveDenied()
        {
            foreach (RuntimeDenial denial in DenialList)
            {
                if (denial != null && denial.DenyMove)
                {
                    return true;
                }
            }
            return false;
        }

        private void Update()
        {
            NavMeshAgent agent = GetComponent<NavMeshAgent>();
            if (agent == null)
            {
                return;
            }
            if (!agent.enabled || !agent.isOnNavMesh || agent.isStopped || !agent.hasPath || MoveDenied())
            {
                agent.velocity = Vector3.zero;
                return;
            }
            Vector3 toGoal = agent.destination - transform.position;
            toGoal.y = 0f;
            float distance = toGoal.magnitude;
            if (distance <= 0.1f)
            {
                agent.ResetPath();
                agent.velocity = Vector3.zero;
                return;
            }
            Character character = GetComponent<Character>();
            float bonus = character != null ? character.EffectValue(EffectType.MovementSpeed) : 0f;
            float speed = Mathf.Max(0f, agent.speed * (1f + bonus / 100f));
            Vector3 heading = toGoal / distance;
            agent.Move(heading * Mathf.Min(speed * Time.deltaTime, distance));
            agent.velocity = heading * speed;
        }
    }

    public static class ProdigyCamera
    {
        public static Camera GameCamera;
    }
}

namespace Cleverous.Prodigy.Input
{
    public class InputBroker : SingletonBehaviour<InputBroker>
    {
        public enum InputBehavior
        {
            locomotion,
            KeyboardController
        }

        public InputBehavior LocalInputBehavior = InputBehavior.locomotion;
        /// <summary>The movement stick, flat.</summary>
        public Vector3 Move;

        /// <summary>Walks the player to the destination (a click on the ground).</summary>
        public void SetMoveDestination(Vector3 destination)
        {
            Player player = Player.PlayerChar;
            if (player != null)
            {
                player.SetDestination(destination.x, destination.z);
            }
        }
    }
}

namespace Cleverous.ThatHurtModule
{
    public static class ThatHurt
    {
        public enum ThatHurtColor
        {
            White,
            Default
        }

        /// <summary>
        /// Both overloads only write the text and position to the console, and they ignore scale,
        /// speed, colour, duration and delay; the real module shows the text in the scene.
        /// </summary>
        public static void PopText(Vector3 position, string text, float scale, ThatHurtColor color, float duration)
        {
            Console.WriteLine("[pop] " + text + " at " + position.ToString("F1"));
        }

        public static void PopText(Vector3 position, string text, float scale, float speed, ThatHurtColor color, float delay)
        {
            Console.WriteLine("[pop] " + text + " at " + position.ToString("F1"));
        }
    }
}
