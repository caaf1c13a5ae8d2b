// Stand-in for the game (Tableflip), which cannot be had here: the one place that sets up a playable
// scene (ground, camera, input, audio, database, merchants, the player and enemies).
using System.IO;
using BepInEx;
using Cleverous.Prodigy;
using Cleverous.Prodigy.Input;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace Tableflip
{
    public class PlayableScene
    {
        public Player Player { get; private set; }
        public FateDB Database { get; private set; }
        public MerchantData Merchants { get; private set; }
        public InputBroker Input { get; private set; }
        public Camera Camera { get; private set; }

        /// <summary>Sets up the game folder and a playable scene around a player at the origin.</summary>
        public static PlayableScene Build(string gameFolder, bool withDatabase = true)
        {
            PlayableScene scene = new PlayableScene();
            Paths.GameRootPath = gameFolder;
            Directory.CreateDirectory(Paths.PluginPath);
            Directory.CreateDirectory(Paths.ConfigPath);

            NavMesh.ClearAreas();
            NavMesh.AddArea(new Vector3(-20f, 0f, -20f), new Vector3(20f, 0f, 20f));
            GameObject ground = new GameObject("Ground");
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(100f, 1f, 100f);

            GameObject cameraObject = new GameObject("Main Camera");
            cameraObject.transform.position = new Vector3(0f, 30f, 0f);
            scene.Camera = cameraObject.AddComponent<Camera>();
            // Unity's Camera.main can only be read, and it returns the enabled camera tagged
            // MainCamera; this stub lets the property be assigned directly, so tests depend on
            // this line rather than on a tag.
            Camera.main = scene.Camera;
            ProdigyCamera.GameCamera = scene.Camera;

            scene.Input = new GameObject("InputBroker").AddComponent<InputBroker>();
            scene.Input.LocalInputBehavior = InputBroker.InputBehavior.locomotion;
            new GameObject("AudioManager").AddComponent<AudioManager>();
            if (withDatabase)
            {
                scene.CreateDatabase();
                scene.CreateMerchants();
            }

            GameObject body = new GameObject("Player");
            Player player = body.AddComponent<Player>();
            player.alignment = Alignment.Good;
            AddBody(body, 100);
            Transform model = new GameObject("Model").transform;
            model.SetParent(body.transform, false);
            CharacterCustomizationDefaults defaults = model.gameObject.AddComponent<CharacterCustomizationDefaults>();
            model.gameObject.AddComponent<Animator>();
            player.leftWeaponHandle = AddArm(model, "L", "ShieldMount", -1f);
            player.rightWeaponHandle = AddArm(model, "R", "WeaponMount", 1f);
            defaults.rightSocket = player.rightWeaponHandle;
            player.attributes.Set(Attribute.Strength, 20);
            player.attributes.Set(Attribute.Dexterity, 20);
            for (Attribute skill = Attribute.SkillSword; skill <= Attribute.SkillGrimoire; skill++)
            {
                player.attributes.Set(skill, 10);
            }
            player.attributes.Set(Attribute.shield, 10);
            player.attributes.Set(Attribute.melee, 10);
            player.attributes.Set(Attribute.dualWield, 10);
            player.attributes.Set(Attribute.Iniciative, 0);
            scene.Player = player;
            scene.PointMouseAt(0f, 5f);
            return scene;
        }

        /// <summary>The database appears, holding the game's own spell, items and particle prefabs.</summary>
        public FateDB CreateDatabase()
        {
            FateDB db = new GameObject("FateDB").AddComponent<FateDB>();
            SpellData firebolt = ScriptableObject.CreateInstance<SpellData>();
            firebolt.name = "Firebolt";
            firebolt.spellName = "Firebolt";
            firebolt.castTime = 0.5f;
            firebolt.manaCost = 5;
            firebolt.range = 12;
            firebolt.target = ItemTarget.Target;
            firebolt.sphere = SpellSphere.Attack;
            firebolt.description = "Hurls a bolt of fire.";
            firebolt.iconName = "firebolt";
            db.spells.Add(firebolt);
            db.items.Add(MakeItemData("Health Potion", ItemType.Potion, null, 50));
            db.items.Add(MakeItemData("Scroll of Firebolt", ItemType.Scroll, firebolt, 30));
            db.particlePrefabs = new[]
            {
                ParticleAsset("Drain"), ParticleAsset("EvilMagicSmoke"), ParticleAsset("Fx_LightSpark_Big"), ParticleAsset("Firebolt")
            };
            db.spriteStash = new Sprite[0];
            ParticleAsset("PS_Whirlwind_Loop");
            Database = db;
            return db;
        }

        public MerchantData CreateMerchants()
        {
            Merchants = new GameObject("MerchantData").AddComponent<MerchantData>();
            return Merchants;
        }

        public Character SpawnEnemy(string name, float x, float z, int health = 100)
        {
            GameObject body = new GameObject(name);
            body.transform.position = new Vector3(x, 0f, z);
            Character enemy = body.AddComponent<Character>();
            enemy.alignment = Alignment.Evil;
            AddBody(body, health);
            return enemy;
        }

        /// <summary>A 1×3×1 box standing on the ground.</summary>
        public GameObject AddWall(float x, float z)
        {
            GameObject wall = new GameObject("Wall");
            wall.transform.position = new Vector3(x, 1.5f, z);
            wall.AddComponent<BoxCollider>().size = new Vector3(1f, 3f, 1f);
            return wall;
        }

        public static Item MakeWeapon(ItemType type, string name, int minimumDamage, int maximumDamage)
        {
            return new Item
            {
                itemType = type,
                itemName = name,
                itemBaseName = name,
                refId = name.ToLowerInvariant().Replace(' ', '_'),
                minimumDamage = minimumDamage,
                maximumDamage = maximumDamage,
                attackRadius = 2f
            };
        }

        /// <summary>Puts the mouse over that ground point.</summary>
        public void PointMouseAt(float x, float z)
        {
            Vector3 screen = Camera.WorldToScreenPoint(new Vector3(x, 0f, z));
            Mouse.current.position.Write(new Vector2(screen.x, screen.y));
        }

        private static void AddBody(GameObject body, int health)
        {
            SphereCollider collider = body.AddComponent<SphereCollider>();
            collider.center = new Vector3(0f, 1f, 0f);
            collider.radius = 0.5f;
            CharacterVitals vitals = body.AddComponent<CharacterVitals>();
            vitals.health = health;
            vitals.maxHealth = health;
            body.AddComponent<NavMeshAgent>();
            body.AddComponent<ProdigyAgent>();
        }

        /// <summary>UpperArm/LowerArm/Hand/mount bones on one side (-1 left, 1 right); the mount holds an EquipmentHandle.</summary>
        private static EquipmentHandle AddArm(Transform model, string side, string mount, float sign)
        {
            Transform bone = AddBone(model, "UpperArm_" + side, new Vector3(0.25f * sign, 1.4f, 0f));
            bone = AddBone(bone, "LowerArm_" + side, new Vector3(0.05f * sign, -0.3f, 0f));
            bone = AddBone(bone, "Hand_" + side, new Vector3(0f, -0.25f, 0.05f));
            bone = AddBone(bone, mount, new Vector3(0f, -0.05f, 0.05f));
            return bone.gameObject.AddComponent<EquipmentHandle>();
        }

        private static Transform AddBone(Transform parent, string name, Vector3 offset)
        {
            Transform bone = new GameObject(name).transform;
            bone.SetParent(parent, false);
            bone.localPosition = offset;
            return bone;
        }

        private static ItemData MakeItemData(string name, ItemType type, SpellData spell, int weight)
        {
            ItemData item = ScriptableObject.CreateInstance<ItemData>();
            item.name = name;
            item.itemName = name;
            item.itemType = type;
            item.iconName = type == ItemType.Scroll ? "scroll" : "potion";
            item.spell = spell;
            item.merchantWeight = weight;
            return item;
        }

        private static GameObject ParticleAsset(string name)
        {
            GameObject asset = GameObject.CreateAsset(name);
            asset.AddComponent<ParticleSystem>();
            return asset;
        }
    }
}
