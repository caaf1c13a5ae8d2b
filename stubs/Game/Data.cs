// Stand-in for the game (Tableflip), which cannot be had here: singletons, spells, items, effects,
// the database, the merchants' pools, audio and localisation.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tableflip
{
    /// <summary>A behaviour of which one instance is reachable through Instance.</summary>
    public abstract class SingletonBehaviour<T> : MonoBehaviour where T : SingletonBehaviour<T>
    {
        private static T instance;

        /// <summary>The registered instance, or null when there is none or it was destroyed.</summary>
        public static T Instance
        {
            get { return instance != null ? instance : null; }
        }

        public static bool InstanceExists()
        {
            return Instance != null;
        }

        protected virtual void Awake()
        {
            instance = (T)this;
        }
    }

    public class EffectData
    {
        public string name;
        public EffectType buffType;
        public int value;
        /// <summary>Seconds: above 0 it expires, below 0 it stays until removed, 0 is instant.</summary>
        public int duration;
        public int chance;
        public ActivationType activationType;
        public ItemTarget target;
        public bool exclusive;
    }

    public class SpellData : ScriptableObject
    {
        public string spellName;
        public float castTime;
        public int manaCost;
        public int staminaCost;
        public float cooldown;
        public int range;
        public ItemTarget target;
        public SpellSphere sphere;
        public string description;
        public string iconName;
    }

    public class ItemData : ScriptableObject
    {
        public struct Requirement
        {
            public Attribute attribute;
            public int minimum;
        }

        public string itemName;
        public ItemType itemType;
        public string iconName;
        public string description;
        /// <summary>The spell a scroll teaches.</summary>
        public SpellData spell;
        public List<Requirement> requirements = new List<Requirement>();
        /// <summary>The game's own stock weight; 0 = not stocked by the game.</summary>
        public int merchantWeight;
    }

    /// <summary>One item instance (a weapon in a hand, a potion in the bag).</summary>
    public class Item
    {
        public ItemType itemType;
        public string itemName;
        public string itemBaseName;
        public string refId;
        public int minimumDamage;
        public int maximumDamage;
        public float attackRadius;
        public float strikeRadius;
        public bool equipped;
        public WeaponHand hand;
        private GameObject prefab;

        public bool IsInOffHand
        {
            get { return equipped && hand == WeaponHand.Left; }
        }

        public void PlayStrikeSound()
        {
            Console.WriteLine("[sound] " + itemName + " strike");
        }

        public void PlayAttackSound()
        {
            Console.WriteLine("[sound] " + itemName + " attack");
        }

        /// <summary>The item's model: an asset named after the item, made once.</summary>
        public GameObject GetItemPrefab()
        {
            if (prefab == null)
            {
                prefab = GameObject.CreateAsset(itemName);
            }
            return prefab;
        }
    }

    public class FateDB : SingletonBehaviour<FateDB>
    {
        public List<SpellData> spells = new List<SpellData>();
        public List<ItemData> items = new List<ItemData>();
        public GameObject[] particlePrefabs = new GameObject[0];
        public Sprite[] spriteStash = new Sprite[0];

        /// <summary>The particle prefab of exactly that name, or null.</summary>
        public GameObject GetParticlePrefab(string name)
        {
            if (particlePrefabs == null)
            {
                return null;
            }
            foreach (GameObject prefab in particlePrefabs)
            {
                if (prefab != null && prefab.name == name)
                {
                    return prefab;
                }
            }
            return null;
        }
    }

    /// <summary>A weighted pool of manifest indices.</summary>
    public class Randomizer
    {
        private readonly List<(int index, int weight)> choices = new List<(int index, int weight)>();

        public IReadOnlyList<(int index, int weight)> Choices
        {
            get { return choices; }
        }

        public void AddChoice(int index, int weight)
        {
            choices.Add((index, weight));
        }
    }

    public class MerchantData : SingletonBehaviour<MerchantData>
    {
        private List<ItemData> itemDataManifest;
        private Randomizer scrollRandomizer;
        private Randomizer magicMerchantItemGenerator;

        protected override void Awake()
        {
            base.Awake();
            if (SingletonBehaviour<FateDB>.InstanceExists())
            {
                RefreshRandomGenerators();
            }
        }

        /// <summary>Rebuilds the pools from the database's items: scrolls go to both, the rest to the magic pool.</summary>
        private void RefreshRandomGenerators()
        {
            FateDB db = SingletonBehaviour<FateDB>.Instance;
            itemDataManifest = db != null ? db.items : new List<ItemData>();
            scrollRandomizer = new Randomizer();
            magicMerchantItemGenerator = new Randomizer();
            for (int index = 0; index < itemDataManifest.Count; index++)
            {
                ItemData item = itemDataManifest[index];
                if (item == null || item.merchantWeight <= 0)
                {
                    continue;
                }
                if (item.itemType == ItemType.Scroll)
                {
                    scrollRandomizer.AddChoice(index, item.merchantWeight);
                }
                magicMerchantItemGenerator.AddChoice(index, item.merchantWeight);
            }
        }
    }

    public class AudioData
    {
        public enum AudioClipName
        {
            metalAxeHit,
            ImpactWallHeavyMetal,
            ImpactBonkGoreLarge,
            diceThrow
        }
    }

    public class AudioManager : SingletonBehaviour<AudioManager>
    {
        public void PlayAudioClipOnLocation(AudioData.AudioClipName clip, Vector3 position)
        {
            Console.WriteLine("[sound] " + clip + " at " + position.ToString("F1"));
        }

        public void PlayAudioClip(AudioData.AudioClipName clip, bool ignoreListener)
        {
            Console.WriteLine("[sound] " + clip);
        }
    }

    /// <summary>Localisation: there are no translations here, so a term stands for itself.</summary>
    public static class I2Loca
    {
        public static string Get(string term)
        {
            return term;
        }
    }
}
