// Stand-in for the game's own classes (global namespace, GUIFramework and Splatform): pieces and
// piece tables, items, inventories and containers, the player, the chat and the build menu's tabs. The game
// can't run here; each member is written from the plug-in's and the start program's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public interface IPlaced
{
    void OnPlaced();
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, All = 100 }

    [Flags]
    public enum UsageTagFlags { HammerPiece = 1, Repair = 2, Building = 4, Crafting = 8, Furniture = 16, Storage = 32 }

    public enum FacingMode { Any, Flat }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel;
        public bool m_recover = true;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    internal static List<Piece> s_allPieces = new List<Piece>();
    public static int s_piecesInClusters;
    public string m_name = "";
    public string m_description = "";
    public PieceCategory m_category;
    public bool m_enabled = true;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public Sprite m_icon;
    public EffectList m_placeEffect = new EffectList();
    public UsageTagFlags m_usage;
    public bool m_canRotate;
    internal FacingMode m_facing;
    internal long m_creator;

    private void Awake()
    {
        s_allPieces.Add(this);
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid()) m_creator = view.GetZDO().GetLong("creator", 0L);
    }

    private void OnDestroy() => s_allPieces.Remove(this);

    public long GetCreator() => m_creator;

    public void SetCreator(long uid, Splatform.PlatformUserID platformUser)
    {
        m_creator = uid;
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid()) view.GetZDO().Set("creator", uid);
    }

    /// <summary>Spawns an item drop for each recoverable requirement, cheated when the piece's ZDO says so.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources()
    {
        ZNetView view = GetComponent<ZNetView>();
        bool cheated = view != null && view.IsValid() && view.GetZDO().GetBool(ZDOVars.s_cheated, false);
        foreach (Requirement req in m_resources)
        {
            if (req.m_resItem == null || !req.m_recover) continue;
            ItemDrop drop = Object.Instantiate(req.m_resItem, transform.position + Vector3.up * 0.5f, Quaternion.identity);
            drop.m_itemData.m_stack = req.GetAmount(0);
            drop.m_itemData.m_cheated = cheated;
        }
    }

    /// <summary>Counts the local player's pieces that stand within 10 m of another of them.</summary>
    public static void CheckClusteredBuildPieceStats()
    {
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        var mine = s_allPieces.Where(p => p != null && p.m_creator == me && me != 0L).ToList();
        s_piecesInClusters = mine.Count(p => mine.Any(o => o != p && Vector3.Distance(o.transform.position, p.transform.position) <= 10f));
    }
}

public class PieceTable : ScriptableObject
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<string> m_categoryLabels = new List<string>();
    public HashSet<Piece> m_availablePieces = new HashSet<Piece>();
    public Piece.PieceCategory m_selectedCategory;
    public Piece m_selectedPiece;

    public void UpdateAvailable(HashSet<string> knownRecipes, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        foreach (GameObject go in m_pieces)
        {
            Piece p = go != null ? go.GetComponent<Piece>() : null;
            if (p != null && p.m_enabled && (noPlacementCost || knownRecipes == null || knownRecipes.Contains(p.m_name))) m_availablePieces.Add(p);
        }
    }

    public List<Piece> GetPiecesInSelectedCategory() => m_pieces.Select(go => go != null ? go.GetComponent<Piece>() : null)
        .Where(p => p != null && m_availablePieces.Contains(p) && p.m_category == m_selectedCategory).ToList();
}

public class CraftingStation : MonoBehaviour { }

public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];
    public GameObject[] Create(Vector3 position, Quaternion rotation) => m_effectPrefabs.Select(p => Object.Instantiate(p, position, rotation)).ToArray();
}

public class ItemDrop : MonoBehaviour
{
    public class SharedData
    {
        public string m_name = "";
        public PieceTable m_buildPieces;
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public bool m_cheated;
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public ItemData m_itemData = new ItemData();

    private void Awake() => m_itemData = m_itemData.Clone();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    private void Awake() => instance = this;
    private void OnDestroy() => instance = instance == this ? null : instance;
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_slots;

    public Inventory(int slots) => m_slots = slots;

    public int NrOfItems() => m_inventory.Count;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    /// <summary>Merges into a stack of the same item and cheated flag, else takes a free slot.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData stack = m_inventory.FirstOrDefault(i => i.m_shared.m_name == item.m_shared.m_name && i.m_cheated == item.m_cheated);
        if (stack != null) stack.m_stack += item.m_stack;
        else if (m_inventory.Count < m_slots) m_inventory.Add(item);
        else return false;
        return true;
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!AddItem(item)) return false;
        fromInventory.m_inventory.Remove(item);
        return true;
    }

    /// <summary>Takes the amount from the stacks of that item, clean stacks first.</summary>
    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).OrderBy(i => i.m_cheated).ToList())
        {
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
    }
}

public class Container : MonoBehaviour
{
    public int m_slots = 10;
    public GameObject m_destroyedLootPrefab;
    private Inventory m_inventory;

    private void Awake() => m_inventory = new Inventory(m_slots);

    public Inventory GetInventory() => m_inventory;

    /// <summary>Writes the contents into the container's ZDO.</summary>
    private void Save()
    {
        ZNetView view = GetComponent<ZNetView>();
        // The contents are stored here as a plain "name:count" list joined by semicolons, with
        // ":cheated" on cheated stacks; the game stores its inventory in a packed form instead.
        if (view != null && view.IsValid()) view.GetZDO().Set("items", string.Join(";", m_inventory.GetAllItems().Select(i => i.m_shared.m_name + ":" + i.m_stack + (i.m_cheated ? ":cheated" : ""))));
    }

    private void DropAllItems(GameObject lootContainerPrefab)
    {
        Container loot = Object.Instantiate(lootContainerPrefab, transform.position + Vector3.up * 0.5f, Quaternion.identity).GetComponent<Container>();
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToList()) loot.GetInventory().MoveItemToThis(m_inventory, item);
    }
}

public class WearNTear : MonoBehaviour
{
    public GameObject m_new, m_worn, m_broken, m_wet, m_snow, m_snowWorn, m_snowBroken;
    public EffectList m_destroyedEffect = new EffectList();
    public float m_health = 100f;

    public void OnPlaced()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid()) view.GetZDO().Set("health", m_health);
    }
}

public class Character : MonoBehaviour
{
    private bool m_inCombat;
    public bool m_dead;
    public bool m_targeted;
    public bool m_attacking;
    public bool m_dodging;

    public bool IsDead() => m_dead;
    public bool IsTargeted() => m_targeted;
    public bool InAttack() => m_attacking;
    public bool InDodge() => m_dodging;
    public void SetInCombat(bool value) => m_inCombat = value;
}

public class Player : Character
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    internal ItemDrop.ItemData m_rightItem;
    internal PieceTable m_buildPieces;
    internal Piece m_hoveringPiece;
    internal HashSet<string> m_knownRecipes = new HashSet<string>();
    private readonly Inventory m_inventory = new Inventory(32);
    private bool m_noPlacementCost;
    public string m_playerName = "";
    public long m_playerID;
    public GameObject m_placementGhost;

    private void Awake() => s_players.Add(this);
    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players.Where(p => p != null).ToList();
    public string GetPlayerName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public Inventory GetInventory() => m_inventory;
    public bool NoCostCheat() => m_noPlacementCost;
    public void SetNoPlacementCost(bool value) => m_noPlacementCost = value;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool playSound = true)
    {
        // This stub only writes the message to the console, and only for the local player; the
        // game shows it on its message HUD instead.
        if (this == m_localPlayer) Console.WriteLine("MSG " + msg);
    }

    /// <summary>
    /// Here input is blocked only by death or a focused chat field; the game's check also covers
    /// its other open menus and windows.
    /// </summary>
    private bool TakeInput() => !IsDead() && (Chat.instance == null || !Chat.instance.HasFocus());

    /// <summary>Holds the item in the right hand; a build tool's table becomes the player's build table.</summary>
    public void EquipItem(ItemDrop.ItemData item)
    {
        m_rightItem = item;
        if (item != null && item.m_shared.m_buildPieces != null) m_buildPieces = item.m_shared.m_buildPieces;
        UpdateAvailablePiecesList();
    }

    private void UpdateAvailablePiecesList() => m_buildPieces?.UpdateAvailable(m_knownRecipes, this, false, m_noPlacementCost);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetSelectedPiece(Piece p)
    {
        if (m_buildPieces == null || !m_buildPieces.m_availablePieces.Contains(p)) return false;
        m_buildPieces.m_selectedPiece = p;
        return true;
    }

    /// <summary>Makes the placement preview of the selected piece: a copy of its visual parts.</summary>
    private void SetupPlacementGhost()
    {
        if (m_placementGhost != null) Object.Destroy(m_placementGhost);
        Piece selected = m_buildPieces?.m_selectedPiece;
        if (selected == null) return;
        m_placementGhost = new GameObject(selected.gameObject.name + "_ghost");
        foreach (MeshRenderer r in selected.GetComponentsInChildren<MeshRenderer>(true))
        {
            var part = new GameObject(r.gameObject.name);
            part.transform.SetParent(m_placementGhost.transform, false);
            part.transform.localPosition = selected.transform.InverseTransformPoint(r.transform.position);
            part.AddComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;
        }
    }

    /// <summary>Places the piece: instantiates it, runs its placement callbacks, then takes the cost.</summary>
    public GameObject PlacePiece(Piece piece, Vector3 position, Quaternion rotation)
    {
        GameObject placed = Object.Instantiate(piece.gameObject, position, rotation);
        foreach (IPlaced p in placed.GetComponentsInChildren<IPlaced>()) p.OnPlaced();
        placed.GetComponent<Piece>()?.SetCreator(m_playerID, default);
        placed.GetComponent<WearNTear>()?.OnPlaced();
        if (!m_noPlacementCost)
        {
            foreach (Piece.Requirement req in piece.m_resources.Where(r => r.m_resItem != null)) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(0));
        }
        return placed;
    }

    /// <summary>Dismantles a piece with the hammer: its resources drop, then it is removed.</summary>
    public void RemovePiece(Piece piece)
    {
        piece.DropResources();
        ZNetScene.instance.Destroy(piece.gameObject);
    }
}

public enum PlayerStatType { Builds }

public class PlayerProfile
{
    public static bool s_bypassCheatChecks;
    public Dictionary<string, float> m_stats = new Dictionary<string, float>();

    public void IncrementStatBuildPiecePlaced(string pieceName, float amount, bool cheated) => Add("piece " + pieceName + (cheated ? " cheated" : ""), amount);

    internal void Add(string key, float amount) => m_stats[key] = (m_stats.TryGetValue(key, out float v) ? v : 0f) + amount;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    private readonly PlayerProfile m_playerProfile = new PlayerProfile();
    private void Awake() => instance = this;
    private void OnDestroy() => instance = instance == this ? null : instance;
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public void IncrementPlayerStat(PlayerStatType stat, float amount, bool cheated) => m_playerProfile.Add(stat + (cheated ? " cheated" : ""), amount);
}

public class MusicMan : MonoBehaviour
{
    public static MusicMan instance;
    private float m_combatTimer; // read by the plug-in through reflection; no combat music plays in this world
    private void Awake() => instance = this;
    private void OnDestroy() => instance = instance == this ? null : instance;
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public enum GlobalKeys { NoCraftCost }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>(); // this world sets none; a test may
    private void Awake() => instance = this;
    private void OnDestroy() => instance = instance == this ? null : instance;
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
}

public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ?? (s_instance = new Localization());
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public void AddWord(string key, string value) => m_words[key] = value;

    /// <summary>Replaces each $token that has a translation.</summary>
    public string Localize(string text) => string.Join(" ", (text ?? "").Split(' ').Select(w => w.StartsWith("$") && m_words.TryGetValue(w.Substring(1), out string t) ? t : w));
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    internal TMP_InputField m_input;

    private void Awake()
    {
        instance = this;
        m_input = gameObject.AddComponent<TMP_InputField>();
    }

    private void OnDestroy() => instance = instance == this ? null : instance;

    public bool HasFocus() => m_input.isFocused;

    /// <summary>Sends the line in the input field to the chat and empties the field.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendInput()
    {
        if (string.IsNullOrEmpty(m_input.text)) return;
        // This stub only writes the line to the console and sends it to no other player, unlike
        // the game's chat.
        Console.WriteLine("CHAT " + (Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "") + ": " + m_input.text);
        m_input.text = "";
    }
}

public class TabHandler : MonoBehaviour
{
    public class Tab
    {
        public Button m_button;
        public RectTransform m_page;
        public bool m_default;
        public UnityEvent m_onClick;
    }

    public List<Tab> m_tabs = new List<Tab>();
}

public interface IPieceList
{
    string DisplayName { get; }
    bool ShowTags { get; }
    bool CanCustomizeTags { get; }
    int TagCount { get; }
    int TagSeparatorIndex { get; }
    string GetTagDisplayName(int index);
    int GetTagIdByIndex(int index);
    void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut);
    void UpdateAvailableTags(PieceTable pieceTable);
}

public class ByUsagePieceList : IPieceList
{
    private Piece.UsageTagFlags[] m_usageTags = { Piece.UsageTagFlags.Building, Piece.UsageTagFlags.Crafting, Piece.UsageTagFlags.Furniture, Piece.UsageTagFlags.Storage };
    private string[] m_usageTagDisplayNames = { "Building", "Crafting", "Furniture", "Storage" };

    public string DisplayName => "By Usage";
    public bool ShowTags => true;
    public bool CanCustomizeTags => false;
    public int TagCount => m_usageTags.Length;
    public int TagSeparatorIndex => -1;
    public string GetTagDisplayName(int index) => m_usageTagDisplayNames[index];
    public int GetTagIdByIndex(int index) => (int)m_usageTags[index];

    public void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut)
    {
        foreach (GameObject go in pieceTable.m_pieces)
        {
            Piece p = go != null ? go.GetComponent<Piece>() : null;
            if (p != null && pieceTable.m_availablePieces.Contains(p) && ((int)p.m_usage & tagId) != 0) resultOut.Add(p);
        }
    }

    public void UpdateAvailableTags(PieceTable pieceTable) { }
}

namespace GUIFramework
{
    public class UIInputHandler : MonoBehaviour
    {
        public Action<UIInputHandler> m_onLeftDown;
        public Action<UIInputHandler> m_onLeftClick;
        public Action<UIInputHandler> m_onLeftUp;
    }
}

namespace Splatform
{
    public struct PlatformUserID
    {
        public string m_id;
        public PlatformUserID(string id) => m_id = id;
    }

    public class LocalUser
    {
        public PlatformUserID PlatformUserID;
    }

    public class DistributionPlatform
    {
        public LocalUser LocalUser;
    }

    /// <summary>Sign-in is not rebuilt: the local user's id is made from the local player's name.</summary>
    public static class PlatformManager
    {
        public static DistributionPlatform DistributionPlatform => Player.m_localPlayer == null ? null
            : new DistributionPlatform { LocalUser = new LocalUser { PlatformUserID = new PlatformUserID("Local_" + Player.m_localPlayer.GetPlayerName()) } };
    }
}
