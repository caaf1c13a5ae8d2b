// Stand-in for the game (Tableflip), which cannot be had here: characters, stats, health, equipment,
// effects and the cast flow.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;

namespace Tableflip
{
    public class CharacterAttributes
    {
        private readonly Dictionary<Attribute, int> values = new Dictionary<Attribute, int>();

        /// <summary>The stat's value; one never set is 0.</summary>
        public int GetAttribute(Attribute attribute, bool forceUpdate, bool includeModifiers)
        {
            int value;
            return values.TryGetValue(attribute, out value) ? value : 0;
        }

        public void Set(Attribute attribute, int value)
        {
            values[attribute] = value;
        }
    }

    public class CharacterVitals : MonoBehaviour
    {
        public class Damage
        {
            public DamageType damageType;
            public CharacterVitals source;
            public int value;
            public bool isCritical;
        }

        public Character Char;
        public int health = 100;
        public int maxHealth = 100;

        private void Awake()
        {
            Char = GetComponent<Character>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyDamage(Damage data, bool showText, bool ignoreArmor)
        {
            if (data == null || health <= 0)
            {
                return;
            }
            int value = Math.Max(0, data.value);
            health = Math.Max(0, health - value);
            if (showText)
            {
                Console.WriteLine("[pop] -" + value + (data.isCritical ? "!" : "") + " on " + name + " at " + transform.position.ToString("F1"));
            }
            if (health == 0)
            {
                Console.WriteLine("[pop] " + name + " dies");
            }
        }
    }

    public class EquipmentHandle : MonoBehaviour
    {
        public GameObject CurrentEquipment;

        public void SetEquipmentActive(bool active)
        {
            if (CurrentEquipment != null)
            {
                CurrentEquipment.SetActive(active);
            }
        }
    }

    public class CharacterCustomizationDefaults : MonoBehaviour
    {
        public EquipmentHandle rightSocket;
    }

    public class Character : MonoBehaviour
    {
        private class HeldEffect
        {
            public EffectData data;
            public float expires;
        }

        public Item activeWeapon { get; private set; }
        public CharacterAttributes attributes = new CharacterAttributes();
        public List<Item> inventory = new List<Item>();
        public EquipmentHandle leftWeaponHandle;
        public Transform myTransform;
        public int Level = 1;
        public Alignment alignment;
        public Character master;
        public float mana = 100f;
        public float maxMana = 100f;
        public float stamina = 100f;
        public float maxStamina = 100f;
        public float castTimer;
        public float attackTimer;
        public List<SpellData> knownSpells = new List<SpellData>();
        public SpellData activeSpell;
        /// <summary>The cast input is held: the cast is repeated once the last one completed and its spell's cooldown passed.</summary>
        public bool castHeld;

        private CharacterVitals vitals;
        private readonly Dictionary<string, HeldEffect> effects = new Dictionary<string, HeldEffect>();
        private int attackIndex;
        private bool casting;
        private float castEnd;
        private float repeatAt;
        private Vector3? castPosition;
        private Vector3? castDirection;
        private Character castTarget;
        private Item castItem;

        public CharacterVitals MyVitals
        {
            get
            {
                if (vitals == null)
                {
                    vitals = GetComponent<CharacterVitals>();
                }
                return vitals;
            }
        }

        public SpellData GetActiveSpell => activeSpell;

        /// <summary>A non-shield weapon is equipped in each hand.</summary>
        public bool IsDualWielding
        {
            get { return IsWeapon(GetEquippedWeapon(WeaponHand.Right)) && IsWeapon(GetEquippedWeapon(WeaponHand.Left)); }
        }

        protected virtual void Awake()
        {
            myTransform = transform;
        }

        public bool Alive()
        {
            return MyVitals != null && MyVitals.health > 0;
        }

        public bool IsPlayer()
        {
            return this is Player;
        }

        public bool HasMaster()
        {
            return master != null;
        }

        public Character Master()
        {
            return master;
        }

        public Alignment GetAlignment()
        {
            return alignment;
        }

        public float Mana()
        {
            return mana;
        }

        public float Stamina()
        {
            return stamina;
        }

        public int SkillPoints(Attribute attribute)
        {
            return attributes.GetAttribute(attribute, false, true);
        }

        private void ModifyMana(float amount)
        {
            mana = Mathf.Clamp(mana + amount, 0f, maxMana);
        }

        private void ModifyStamina(float amount)
        {
            stamina = Mathf.Clamp(stamina + amount, 0f, maxStamina);
        }

        public Item GetEquippedWeapon(WeaponHand hand)
        {
            foreach (Item item in inventory)
            {
                if (item != null && item.equipped && item.hand == hand)
                {
                    return item;
                }
            }
            return null;
        }

        public void Equip(Item item, WeaponHand hand)
        {
            Unequip(hand);
            item.equipped = true;
            item.hand = hand;
            if (!inventory.Contains(item))
            {
                inventory.Add(item);
            }
            EquipmentHandle handle = HandleOf(hand);
            if (handle != null)
            {
                GameObject visual = new GameObject(item.itemName);
                visual.transform.SetParent(handle.transform, false);
                handle.CurrentEquipment = visual;
            }
            RefreshActiveWeapon();
        }

        public void Unequip(WeaponHand hand)
        {
            Item held = GetEquippedWeapon(hand);
            if (held == null)
            {
                return;
            }
            held.equipped = false;
            EquipmentHandle handle = HandleOf(hand);
            if (handle != null && handle.CurrentEquipment != null)
            {
                UnityEngine.Object.Destroy(handle.CurrentEquipment);
                handle.CurrentEquipment = null;
            }
            RefreshActiveWeapon();
        }

        public void Attack(Character target, int damage)
        {
            if (target == null || target.MyVitals == null)
            {
                return;
            }
            target.MyVitals.ApplyDamage(new CharacterVitals.Damage
            {
                damageType = DamageType.Physical,
                source = MyVitals,
                value = damage
            }, true, false);
        }

        /// <summary>Picks the next attack of the swing sequence.</summary>
        public void SelectAttack()
        {
            attackIndex = (attackIndex + 1) % 3;
        }

        public void SetDestination(float x, float z)
        {
            NavMeshAgent agent = GetComponent<NavMeshAgent>();
            if (agent == null)
            {
                return;
            }
            agent.destination = new Vector3(x, transform.position.y, z);
            agent.isStopped = false;
        }

        /// <summary>The sum of the held effects' values of that type.</summary>
        public float EffectValue(EffectType type)
        {
            float sum = 0f;
            foreach (HeldEffect held in effects.Values)
            {
                if (held.data.buffType == type)
                {
                    sum += held.data.value;
                }
            }
            return sum;
        }

        public void AddEffect(EffectData effect, int damage, Character source, int ownerID, bool isProcOpportunity)
        {
            if (effect == null)
            {
                return;
            }
            if (effect.buffType == EffectType.KnockBack)
            {
                KnockBack(source, effect.value);
                return;
            }
            if (effect.duration == 0)
            {
                return;
            }
            float expires = effect.duration > 0 ? Time.time + effect.duration : float.PositiveInfinity;
            effects[effect.name ?? string.Empty] = new HeldEffect { data = effect, expires = expires };
        }

        /// <summary>The names of the held effects, for whoever shows the character.</summary>
        public IEnumerable<string> EffectNames => effects.Keys;

        public void RemoveEffect(string name)
        {
            effects.Remove(name ?? string.Empty);
        }

        /// <summary>Pushes this character the given yards straight away from the source, on the flat.</summary>
        private void KnockBack(Character source, float yards)
        {
            Vector3 away = source != null ? transform.position - source.transform.position : -transform.forward;
            away.y = 0f;
            if (away.sqrMagnitude < 0.0001f)
            {
                away = -transform.forward;
                away.y = 0f;
            }
            Vector3 push = away.normalized * yards;
            NavMeshAgent agent = GetComponent<NavMeshAgent>();
            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                agent.Move(push);
            }
            else
            {
                transform.position += push;
            }
            Console.WriteLine("[pop] " + name + " knocked back " + yards);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryCastCurrentSpell(Vector3? targetPosition, Vector3? targetDirection, Character target, Item item)
        {
            if (!Alive() || activeSpell == null || casting || castTimer > 0f)
            {
                return false;
            }
            if (mana < activeSpell.manaCost)
            {
                Console.WriteLine("[pop] Not enough mana");
                return false;
            }
            casting = true;
            castTimer = activeSpell.castTime;
            castEnd = Time.time + activeSpell.castTime;
            castPosition = targetPosition;
            castDirection = targetDirection;
            castTarget = target;
            castItem = item;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CompleteSpell(Vector3? targetPosition, Vector3? targetDirection, Character target, Item item, SpellData overrideSpell)
        {
            SpellData spell = overrideSpell != null ? overrideSpell : activeSpell;
            if (spell == null)
            {
                return;
            }
            ModifyMana(-spell.manaCost);
            ModifyStamina(-spell.staminaCost);
            Console.WriteLine("[pop] " + name + " casts " + spell.spellName);
            Vector3 position = targetPosition ?? (target != null ? target.transform.position : transform.position);
            Quaternion rotation = targetDirection.HasValue && targetDirection.Value.sqrMagnitude > 0f
                ? Quaternion.LookRotation(targetDirection.Value)
                : transform.rotation;
            SpawnImpactVfxForSpell(spell, 1f, position, rotation, this);
        }

        /// <summary>Plays the database's particle prefab named after the spell, if there is one.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnImpactVfxForSpell(SpellData chosenSpell, float scale, Vector3 position, Quaternion rotation, Character caster)
        {
            FateDB db = SingletonBehaviour<FateDB>.Instance;
            GameObject prefab = db != null && chosenSpell != null ? db.GetParticlePrefab(chosenSpell.spellName) : null;
            if (prefab == null)
            {
                return;
            }
            GameObject vfx = UnityEngine.Object.Instantiate(prefab, position, rotation);
            vfx.transform.localScale = Vector3.one * scale;
            foreach (ParticleSystem particles in vfx.GetComponentsInChildren<ParticleSystem>())
            {
                particles.Play();
            }
            UnityEngine.Object.Destroy(vfx, 2f);
        }

        protected virtual void Update()
        {
            attackTimer = Mathf.Max(0f, attackTimer - Time.deltaTime);
            List<string> expired = null;
            foreach (KeyValuePair<string, HeldEffect> pair in effects)
            {
                if (Time.time >= pair.Value.expires)
                {
                    (expired ??= new List<string>()).Add(pair.Key);
                }
            }
            if (expired != null)
            {
                expired.ForEach(key => effects.Remove(key));
            }

            if (casting && !Alive())
            {
                casting = false;
                castTimer = 0f;
            }
            if (casting)
            {
                castTimer = Mathf.Max(0f, castEnd - Time.time);
                if (Time.time >= castEnd)
                {
                    casting = false;
                    castTimer = 0f;
                    repeatAt = Time.time + (activeSpell != null ? activeSpell.cooldown : 0f);
                    CompleteSpell(castPosition, castDirection, castTarget, castItem, null);
                }
            }
            if (castHeld && !casting && castTimer <= 0f && Time.time >= repeatAt)
            {
                TryCastCurrentSpell(null, null, null, activeWeapon);
            }
        }

        private EquipmentHandle HandleOf(WeaponHand hand)
        {
            if (hand == WeaponHand.Left)
            {
                return leftWeaponHandle;
            }
            Player player = this as Player;
            return player != null ? player.rightWeaponHandle : null;
        }

        private static bool IsWeapon(Item item)
        {
            return item != null && item.itemType != ItemType.Shield;
        }

        private void RefreshActiveWeapon()
        {
            Item right = GetEquippedWeapon(WeaponHand.Right);
            Item left = GetEquippedWeapon(WeaponHand.Left);
            activeWeapon = IsWeapon(right) ? right : (IsWeapon(left) ? left : null);
        }
    }

    public class Player : Character
    {
        public static Player PlayerChar;
        public EquipmentHandle rightWeaponHandle;

        protected override void Awake()
        {
            base.Awake();
            PlayerChar = this;
        }

        public void AttackDone()
        {
            attackTimer = 0f;
        }

        public void StartAttack()
        {
            attackTimer = 0.4f;
        }

        /// <summary>Learns the scroll's spell and makes it the active one, if the requirements are met.</summary>
        public bool ReadScroll(ItemData scroll)
        {
            if (scroll == null || scroll.spell == null)
            {
                return false;
            }
            foreach (ItemData.Requirement requirement in scroll.requirements)
            {
                if (attributes.GetAttribute(requirement.attribute, true, true) < requirement.minimum)
                {
                    Console.WriteLine("[pop] Requires " + requirement.attribute + " " + requirement.minimum);
                    return false;
                }
            }
            if (!knownSpells.Contains(scroll.spell))
            {
                knownSpells.Add(scroll.spell);
            }
            activeSpell = scroll.spell;
            Console.WriteLine("[pop] Learned " + scroll.spell.spellName);
            return true;
        }
    }
}
