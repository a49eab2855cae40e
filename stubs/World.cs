// Stand-in for the host's side of the game: builds the small world of the example and the tests,
// runs frames from typed steps and prints what `show` asks for.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace StandIn
{
    public static class World
    {
        private static readonly Dictionary<string, ItemDrop.ItemData> Items = new Dictionary<string, ItemDrop.ItemData>();
        private static readonly Vector3[] AreaOffsets = { new Vector3(-0.5f, 0.75f, -0.5f), new Vector3(0.5f, 0.75f, -0.5f), new Vector3(-0.5f, 0.75f, 0.5f), new Vector3(0.5f, 0.75f, 0.5f) };

        // Flat ground, the local player standing at the origin facing +z with the pickaxe in the
        // right hand, the game camera behind it and the mist of the Mistlands around it.
        public static Player Build()
        {
            SceneManager.Reset();
            Localization.instance = new Localization();
            foreach (var word in new[] { ("piece_deposit_copper", "Copper deposit"), ("piece_deposit_tin", "Tin deposit"), ("item_stone", "Stone"),
                ("item_copperore", "Copper ore"), ("item_tinore", "Tin ore"), ("item_pickaxe_antler", "Antler pickaxe"),
                ("item_helmet_dverger", "Dvergr circlet"), ("item_cape_feather", "Feather cape") })
                Localization.instance.m_words[word.Item1] = word.Item2;
            ZInput.instance = new ZInput();
            ZInput.m_rumble = 0f;
            var main = new GameObject("_GameMain");
            main.AddComponent<ZNet>();
            main.AddComponent<MessageHud>();
            main.AddComponent<InventoryGui>();
            var ground = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
            ground.AddComponent<BoxCollider>().size = new Vector3(1000f, 1f, 1000f);
            ground.transform.position = new Vector3(0f, -0.5f, 0f);

            var camera = new GameObject("Main Camera");
            camera.AddComponent<Camera>();
            var sky = new GameObject("SkyCamera");
            sky.transform.SetParent(camera.transform);
            camera.AddComponent<GameCamera>().m_skyCamera = sky.AddComponent<Camera>();

            var body = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
            Player player = body.AddComponent<Player>();
            player.m_eye = new GameObject("Eye").transform;
            player.m_eye.SetParent(body.transform);
            player.m_eye.localPosition = new Vector3(0f, 1.7f, 0f);
            var mesh = new GameObject("Visual");
            mesh.transform.SetParent(body.transform);
            mesh.AddComponent<Renderer>();

            Items["pickaxe"] = Item("$item_pickaxe_antler", 0f, 1, ItemDrop.ItemData.ItemType.Tool, Visual("pickaxe", false));
            Items["circlet"] = Item("$item_helmet_dverger", 0f, 1, ItemDrop.ItemData.ItemType.Helmet, Visual("circlet", true));
            Items["cape"] = Item("$item_cape_feather", 0f, 1, ItemDrop.ItemData.ItemType.Shoulder, Visual("cape", false));
            Items["pickaxe"].m_shared.m_skillType = Skills.SkillType.Pickaxes;
            Items["stone"] = Item("$item_stone", 2f, 50, ItemDrop.ItemData.ItemType.Material, null);
            Items["copper"] = Item("$item_copperore", 10f, 30, ItemDrop.ItemData.ItemType.Material, null);
            Items["tin"] = Item("$item_tinore", 10f, 30, ItemDrop.ItemData.ItemType.Material, null);
            foreach (string name in new[] { "pickaxe", "circlet", "cape" }) player.GetInventory().AddItem(Items[name].Clone());
            Equip("pickaxe", true);

            var mist = new GameObject("Mist");
            mist.AddComponent<ParticleSystem>();
            mist.AddComponent<ParticleMist>();
            SceneManager.RunFrame();
            return player;
        }

        private static ItemDrop.ItemData Item(string name, float weight, int stack, ItemDrop.ItemData.ItemType type, GameObject attach) =>
            new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_weight = weight, m_maxStackSize = stack, m_itemType = type, m_attach = attach } };

        private static GameObject Visual(string name, bool light)
        {
            var visual = new GameObject(name);
            visual.SetActive(false);
            visual.AddComponent<Renderer>();
            if (light)
            {
                Light spot = visual.AddComponent<Light>();
                spot.type = LightType.Spot;
                spot.color = new Color(0.8f, 0.9f, 1f);
                spot.intensity = 1.5f;
                spot.range = 20f;
                spot.spotAngle = 70f;
            }
            return visual;
        }

        private static void Equip(string name, bool on)
        {
            ItemDrop.ItemData item = Player.m_localPlayer.GetInventory().GetAllItems().First(i => i.m_shared == Items[name].m_shared);
            if (on) Player.m_localPlayer.EquipItem(item);
            else Player.m_localPlayer.UnequipItem(item);
        }

        private static DropTable Drops(string item, int amount) => new DropTable { m_item = Items[item], m_amount = amount };

        // A networked object with one box collider per hit area.
        private static GameObject Deposit(string name, float x, float z, int areas, bool prefab = false)
        {
            var root = new GameObject(name) { layer = LayerMask.NameToLayer("static_solid") };
            if (prefab) root.SetActive(false);
            root.transform.position = new Vector3(x, 0f, z);
            for (int i = 0; i < areas; i++)
            {
                var area = new GameObject("area" + i) { layer = root.layer };
                area.transform.SetParent(root.transform, false);
                area.transform.localPosition = AreaOffsets[i];
                area.AddComponent<BoxCollider>().size = new Vector3(1f, 1.5f, 1f);
            }
            root.AddComponent<ZNetView>();
            return root;
        }

        private static GameObject Copper(string name, float x, float z, int areas, bool prefab = false)
        {
            GameObject root = Deposit(name, x, z, areas, prefab);
            MineRock5 rock = root.AddComponent<MineRock5>();
            rock.m_name = "$piece_deposit_copper";
            rock.m_dropItems = Drops("copper", 2);
            return root;
        }

        public static GameObject Spawn(string kind, float x, float z)
        {
            switch (kind)
            {
                case "copper": return Copper("rock4_copper_frac", x, z, 4);
                case "bigcopper":
                    Destructible big = Deposit("rock4_copper", x, z, 1).AddComponent<Destructible>();
                    big.m_dropWhenDestroyed = Drops("stone", 2);
                    big.m_spawnWhenDestroyed = Copper("rock4_copper_frac", 0f, 0f, 3, true);
                    return big.gameObject;
                case "tin":
                    MineRock tin = Deposit("MineRock_Tin", x, z, 2).AddComponent<MineRock>();
                    tin.m_name = "$piece_deposit_tin";
                    tin.m_dropItems = Drops("tin", 3);
                    return tin.gameObject;
                case "rock":
                    Destructible rock = Deposit("rock1", x, z, 1).AddComponent<Destructible>();
                    rock.m_dropWhenDestroyed = Drops("stone", 4);
                    return rock.gameObject;
                case "tree":
                    GameObject tree = Deposit("Beech1", x, z, 1);
                    tree.AddComponent<TreeBase>();
                    return tree;
                case "ward":
                    var ward = new GameObject("guard_stone");
                    ward.transform.position = new Vector3(x, 0f, z);
                    ward.AddComponent<Piece>();
                    ward.AddComponent<PrivateArea>();
                    return ward;
                default: throw new FormatException("unknown kind " + kind);
            }
        }

        // One step a line, as the example's input describes.
        public static void Step(string line)
        {
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#")) return;
            Player player = Player.m_localPlayer;
            try
            {
                switch (words[0])
                {
                    case "press": Frames(1, words.Skip(1), Vector2.zero); Frames(1, words.Take(0), Vector2.zero); break;
                    case "hold": Frames(Int(words[1]), words.Skip(2), Vector2.zero); break;
                    case "mouse": Frames(words.Length > 3 ? Int(words[3]) : 1, words.Take(0), new Vector2(Float(words[1]), Float(words[2]))); break;
                    case "wait": Frames(Int(words[1]), words.Take(0), Vector2.zero); break;
                    case "spawn": Spawn(words[1], Float(words[2]), Float(words[3])); break;
                    case "give":
                        ItemDrop.ItemData item = Items[words[1]].Clone();
                        item.m_stack = Int(words[2]);
                        player.GetInventory().AddItem(item);
                        break;
                    case "equip": Equip(words[1], true); break;
                    case "unequip": Equip(words[1], false); break;
                    case "damage":
                        var hit = new HitData();
                        hit.m_damage.m_damage = Float(words[1]);
                        player.Damage(hit);
                        break;
                    case "focus": SceneManager.SetFocus(words[1] == "on"); break;
                    case "show": System.Console.Write(Show()); break;
                    default: throw new FormatException("unknown step");
                }
            }
            catch (Exception error) when (error is FormatException || error is IndexOutOfRangeException || error is KeyNotFoundException || error is InvalidOperationException)
            {
                System.Console.WriteLine("cannot run step '" + line.Trim() + "': " + error.Message);
            }
        }

        private static int Int(string text) => int.Parse(text, CultureInfo.InvariantCulture);
        private static float Float(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        private static void Frames(int count, IEnumerable<string> held, Vector2 mouse)
        {
            string[] keys = held.ToArray();
            for (int i = 0; i < count; i++)
            {
                Input.SetFrame(keys, mouse);
                SceneManager.RunFrame();
            }
        }

        public static string Show()
        {
            Player player = Player.m_localPlayer;
            GameCamera view = GameCamera.instance;
            Vector3 angles = view.transform.rotation.eulerAngles;
            Inventory inventory = player.GetInventory();
            string items = string.Join(", ", inventory.GetAllItems().GroupBy(i => i.m_shared.m_name)
                .Select(g => Localization.instance.Localize(g.Key) + " " + g.Sum(i => i.m_stack)));
            return string.Join("\n", new FormattableString[]
            {
                $"camera: position {view.transform.position} yaw {angles.y:F1} pitch {(angles.x > 180f ? angles.x - 360f : angles.x):F1} fov {view.GetComponent<Camera>().fieldOfView:F1}",
                $"body: position {player.transform.position} yaw {player.transform.rotation.eulerAngles.y:F1} place distance {player.m_maxPlaceDistance:F1} health {player.m_health:F0} attacks {player.m_attacks} guardian powers {player.m_guardianPowers}",
                $"hidden renderers: {player.GetComponentsInChildren<Renderer>().Count(r => !r.enabled)}",
                $"lights on camera: {view.GetComponentsInChildren<Light>().Length}",
                $"mist particles: {UnityEngine.Object.FindObjectsOfType<ParticleSystem>().Sum(p => p.particleCount)}",
                $"inventory: {items}; weight {inventory.GetTotalWeight():F0} of {player.GetMaxCarryWeight():F0}; window {(InventoryGui.IsVisible() ? "open" : "closed")}"
            }.Select(FormattableString.Invariant).Concat(GUI.Labels.SelectMany(l => l.Split('\n')).Where(l => l.Length > 0).Select(l => "hud: " + l))) + "\n";
        }
    }
}
