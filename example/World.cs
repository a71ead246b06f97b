/*
 * Sets up the host side before any command runs. It resets the engine loop, points the config
 * folder at dir/BepInEx/config, loads any requested assemblies, starts the plug-in and runs one
 * frame. Then it creates the game singletons, item and piece prefabs, the hammer's piece table,
 * the Hud and build UI roots, and the local player. All templates sit under an inactive _Prefabs
 * object, so they are inactive in the hierarchy and skipped by the active-only queries in
 * Commands. The player learns every hammer piece, gets wood, stone and a hammer, equips it, and
 * one more frame runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using PrefabHammer;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// The host's part: loads the plug-in as BepInEx does, then builds the small world the plug-in
    /// runs in (items, the hammer's piece table, pieces, the Hud, the build menu and the player).
    /// </summary>
    public class World
    {
        public PrefabHammerPlugin Plugin;
        public Player Player;
        public PieceTable HammerTable;
        public ItemDrop.ItemData Hammer;
        public readonly GameObject Prefabs;

        public World(string dir, string playerName = "Builder", IEnumerable<string> mods = null)
        {
            EngineLoop.Reset();
            // The full path is used, so "." becomes the absolute current folder.
            Paths.ConfigPath = Path.Combine(Path.GetFullPath(dir), "BepInEx", "config");
            foreach (string mod in mods ?? new string[0])
            {
                Assembly.Load(new AssemblyName(mod));
            }
            // The plug-in's first frame runs before ZNet, ObjectDB, the Hud or the player exist.
            Plugin = new GameObject("BepInEx_Manager").AddComponent<PrefabHammerPlugin>();
            EngineLoop.RunFrame();

            var main = new GameObject("_GameMain", typeof(ZNet), typeof(ZNetScene), typeof(ObjectDB), typeof(ZoneSystem), typeof(Game), typeof(MusicMan), typeof(Chat));
            Prefabs = new GameObject("_Prefabs");
            // Deactivating the parent keeps every prefab template inactive in the hierarchy while
            // ZNetScene and ObjectDB still hold references to them.
            Prefabs.SetActive(false);
            var scene = main.GetComponent<ZNetScene>();
            var db = main.GetComponent<ObjectDB>();

            HammerTable = new PieceTable { name = "_HammerPieceTable" };
            // Five categories, each labelled with its enum name, for example "BuildingWorkbench".
            foreach (Piece.PieceCategory c in new[] { Piece.PieceCategory.Misc, Piece.PieceCategory.Crafting, Piece.PieceCategory.BuildingWorkbench, Piece.PieceCategory.BuildingStonecutter, Piece.PieceCategory.Furniture })
            {
                HammerTable.m_categories.Add(c);
                HammerTable.m_categoryLabels.Add(c.ToString());
            }
            ItemDrop wood = Item("Wood", "$item_wood", "Wood");
            ItemDrop stone = Item("Stone", "$item_stone", "Stone");
            ItemDrop hammer = Item("Hammer", "$item_hammer", "Hammer");
            // The piece table goes on the hammer's shared data, so equipping the hammer is what
            // gives the player these pieces.
            hammer.m_itemData.m_shared.m_buildPieces = HammerTable;
            db.m_items.AddRange(new[] { wood.gameObject, stone.gameObject, hammer.gameObject });
            // Items are also registered with the scene, so ZNetScene.GetPrefab finds them by name.
            scene.m_prefabs.AddRange(db.m_items);

            var woodColor = new Material(new Color(0.6f, 0.4f, 0.2f)) { name = "wood" };
            var stoneColor = new Material(new Color(0.5f, 0.5f, 0.5f)) { name = "stone" };
            scene.m_prefabs.Add(PieceMaker("wood_wall", "Wood wall", Piece.PieceCategory.BuildingWorkbench, wood, 2, new Vector3(2f, 2f, 0.2f), woodColor, false));
            scene.m_prefabs.Add(PieceMaker("wood_floor", "Wood floor", Piece.PieceCategory.BuildingWorkbench, wood, 2, new Vector3(2f, 0.2f, 2f), woodColor, false));
            scene.m_prefabs.Add(PieceMaker("stone_wall", "Stone wall", Piece.PieceCategory.BuildingStonecutter, stone, 6, new Vector3(2f, 2f, 1f), stoneColor, false));
            scene.m_prefabs.Add(PieceMaker("piece_chest_wood", "Chest", Piece.PieceCategory.Furniture, wood, 10, new Vector3(1f, 1f, 0.6f), woodColor, true));
            // A Container without a Piece, which is the kind Commands.Drops lists as a CRATE. It
            // has four slots.
            GameObject crate = Prefab("CargoCrate", typeof(ZNetView), typeof(BoxCollider), typeof(Container));
            crate.GetComponent<Container>().m_slots = 4;
            scene.m_prefabs.Add(crate);
            // Only prefabs with a Piece join the table, so the items and the crate stay out. The
            // table order is wood_wall, wood_floor, stone_wall, then the chest.
            foreach (GameObject p in scene.m_prefabs.Where(p => p.GetComponent<Piece>() != null))
            {
                HammerTable.m_pieces.Add(p);
            }

            new GameObject("Hud", typeof(RectTransform), typeof(Canvas), typeof(Hud));
            new GameObject("BuildUi", typeof(RectTransform), typeof(Canvas), typeof(BuildUi));

            var playerObject = new GameObject("Player", typeof(ZNetView), typeof(Player));
            Player = playerObject.GetComponent<Player>();
            Player.m_playerName = playerName;
            // The ID comes from the name alone, so two players with the same name get the same ID.
            Player.m_playerID = (uint)ZNetScene.StableHash(playerName);
            Player.m_localPlayer = Player;
            foreach (GameObject p in HammerTable.m_pieces)
            {
                // Recipes are known by piece token, for example "$piece_chest_wood".
                Player.m_knownRecipes.Add(p.GetComponent<Piece>().m_name);
            }
            Give("Wood", 100, false);
            Give("Stone", 50, false);
            Hammer = Give("Hammer", 1, false);
            Player.EquipItem(Hammer);
            EngineLoop.RunFrame();
        }

        private GameObject Prefab(string name, params Type[] components)
        {
            var go = new GameObject(name);
            go.transform.SetParent(Prefabs.transform, false);
            foreach (Type t in components)
            {
                go.AddComponent(t);
            }
            return go;
        }

        private ItemDrop Item(string name, string token, string text)
        {
            // The word is added without the leading "$", so "$item_wood" registers "item_wood" as
            // "Wood".
            Localization.instance.AddWord(token.Substring(1), text);
            var item = Prefab(name, typeof(ZNetView), typeof(BoxCollider), typeof(ItemDrop)).GetComponent<ItemDrop>();
            item.m_itemData.m_shared.m_name = token;
            return item;
        }

        private GameObject PieceMaker(string name, string text, Piece.PieceCategory category, ItemDrop resource, int amount, Vector3 size, Material material, bool container)
        {
            Localization.instance.AddWord("piece_" + name, text);
            GameObject go = Prefab(name, typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(MeshFilter), typeof(MeshRenderer), typeof(BoxCollider));
            Piece piece = go.GetComponent<Piece>();
            piece.m_name = "$piece_" + name;
            piece.m_category = category;
            // The chest is tagged Storage and Furniture; every other piece is tagged Building.
            piece.m_usage = Piece.UsageTagFlags.HammerPiece | (container ? Piece.UsageTagFlags.Storage | Piece.UsageTagFlags.Furniture : Piece.UsageTagFlags.Building);
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = resource, m_amount = amount } };
            // The bounds and box are raised by half the height so the piece rests on its origin. A
            // 2-high wall spans y 0 to 2.
            var center = new Vector3(0f, size.y / 2f, 0f);
            go.GetComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(center, size) };
            go.GetComponent<MeshRenderer>().sharedMaterials = new[] { material };
            var box = go.GetComponent<BoxCollider>();
            box.center = center;
            box.size = size;
            // Adds two snap points on the x edges at floor height. A piece 2 wide gets them at x
            // -1 and x +1.
            for (int i = 0; i < 2; i++)
            {
                var snap = new GameObject("_snappoint") { tag = "snappoint" };
                snap.transform.SetParent(go.transform, false);
                snap.transform.localPosition = new Vector3(i == 0 ? -size.x / 2f : size.x / 2f, 0f, 0f);
            }
            if (container)
            {
                go.AddComponent<Container>();
            }
            return go;
        }

        public ItemDrop.ItemData Give(string name, int count, bool cheated)
        {
            // Each call clones the prefab's item data, so the returned stack is separate from the
            // template and from earlier gifts.
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = count;
            item.m_cheated = cheated;
            Player.GetInventory().AddItem(item);
            return item;
        }
    }
}
