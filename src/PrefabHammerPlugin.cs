/*
 * Runs a game plugin that saves groups of built pieces as JSON blueprint files and turns each file
 * into a synthetic build piece on every hammer piece table. It also records placements for undo
 * and trades blueprints with another player over routed RPCs. Awake binds config and applies
 * patches. Update registers RPC handlers whenever the routed RPC instance changes, publishes a
 * flag on the player's ZDO, watches the trade state and handles hotkeys. Saving, deleting,
 * renaming and finishing a trade all end in RegisterCustomPieces, which rebuilds every synthetic
 * prefab from disk. Nearly all state is public static and shared with the UI classes, and the
 * piece selection set may be swapped at Start for one owned by another assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using GUIFramework;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Linq;

namespace PrefabHammer
{
    /// <summary>
    /// The BepInEx entry component, created once by the loader, which calls Awake, Start and Update
    /// on it. Almost every member is static so that patch classes, chat handling and the UI classes
    /// can call in without an instance reference.
    /// </summary>
    [BepInPlugin("com.prefabhammer", "PrefabHammer", "1.2.5")]


    public class PrefabHammerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Not a stored flag: reading returns PrefabHammerManagerUi.IsOpen, writing true opens the
        /// manager on m_activeTab, and writing false hides it. Every m_showManagerGui = false below
        /// therefore closes a window, not just clears a bool.
        /// </summary>
        public static bool m_showManagerGui { get => PrefabHammerManagerUi.IsOpen; set { if (value) PrefabHammerManagerUi.Show(m_activeTab); else PrefabHammerManagerUi.Hide(); } }

        /// <summary>
        /// Config entries stay null until Awake binds them and are then read live each frame, so
        /// edits in the config file or a config manager take effect without a restart.
        /// </summary>
        public static ConfigEntry<bool> configEnabled;
        public static ConfigEntry<KeyboardShortcut> configSaveHotkey;
        public static ConfigEntry<float> configRadius;
        public static ConfigEntry<string> configCategory;
        public static ConfigEntry<KeyboardShortcut> configSelectHotkey;
        public static ConfigEntry<int> configBatchSize;
        public static ConfigEntry<int> configMaxUndoHistory;
        public static ConfigEntry<KeyboardShortcut> configManagerHotkey;
        public static ConfigEntry<KeyboardShortcut> configUndoHotkey;
        public static ConfigEntry<float> configRequirementsPosX;
        public static ConfigEntry<float> configRequirementsPosY;
        public static ConfigEntry<KeyCode> configRequirementsDragKey;
        public static ConfigEntry<bool> configFreeBuildDropResources;
        public static ConfigEntry<bool> configShowPieceCheatStatus;
        public static ConfigEntry<bool> configRequireHammerForHoverStatus;
        /// <summary>
        /// Kept so static code can persist changes; UpdateRequirementsDisplay writes the two
        /// position entries and then calls Save on this instance.
        /// </summary>
        public static ConfigFile m_configFileInstance;

        /// <summary>
        /// One undo entry per placed blueprint. pieces holds the network views of the spawned
        /// sub-pieces and is the list passed to AddPlacementRecord, not a copy. pieceCount is taken
        /// from that list's count at record time. wasFreeBuild tells UndoPlacement not to drop
        /// resources.
        /// </summary>
        public class PlacementRecord
        {
            public string blueprintName;
            public int pieceCount;
            public float timestamp;
            public List<ZNetView> pieces;
            public bool wasFreeBuild;
        }

        /// <summary>
        /// Oldest entry first: AddPlacementRecord appends to the end and trims from index 0, so the
        /// newest placement is always the last element.
        /// </summary>
        public static List<PlacementRecord> m_placementHistory = new List<PlacementRecord>();
        public static int m_undoConfirmIndex = -1;

        /// <summary>
        /// Root GameObjects built by RegisterCustomPieces, one per loaded blueprint file. A full
        /// reload destroys and rebuilds them all, while a soft reload re-adds these same objects to
        /// piece tables that lost them.
        /// </summary>
        public static List<GameObject> m_customPrefabs = new List<GameObject>();
        /// <summary>
        /// Both maps are keyed by blueprint name, ignoring case, so two files whose names differ
        /// only in case overwrite each other's entries. FinalizeTrade looks up offered names in
        /// m_loadedBlueprints, and SendLibraryHashes sends only the hash values from
        /// m_blueprintHashes.
        /// </summary>
        public static Dictionary<string, Blueprint> m_loadedBlueprints = new Dictionary<string, Blueprint>(StringComparer.OrdinalIgnoreCase);
        public static Dictionary<string, string> m_blueprintHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Trade lifecycle. RequestReceived is set when an invite arrives, Active when this side's
        /// invite is accepted, Finalizing when both accepts are in, and Idle through
        /// ResetTradeState. The two request states are the ones that time out in Update.
        /// </summary>
        public enum TradeState { Idle, RequestSent, RequestReceived, Active, Finalizing }
        public static TradeState m_tradeState = TradeState.Idle;
        /// <summary>
        /// Zero means no partner. Every Send method returns early on zero, and every incoming trade
        /// RPC drops packages whose sender is not this peer.
        /// </summary>
        public static long m_tradePartnerPeerID = 0;
        public static string m_tradePartnerName = "";
        public static float m_tradeRequestTimeout = 0f;
        /// <summary>
        /// Holds, per peer ID, the Time.time at which that peer declined an invite. In this code it
        /// is only written.
        /// </summary>
        public static Dictionary<long, float> m_lastTradeRequestTimes = new Dictionary<long, float>();
        /// <summary>
        /// Both offers are lists of blueprint names. The partner's list is replaced wholesale by
        /// each TradeOfferUpdate package rather than merged.
        /// </summary>
        public static List<string> m_myTradeOffer = new List<string>();
        public static List<string> m_theirTradeOffer = new List<string>();
        /// <summary>
        /// SHA-256 strings from the partner's GetBlueprintHash values, refilled each time a hash
        /// package arrives and cleared by ResetTradeState.
        /// </summary>
        public static HashSet<string> m_theirLibraryHashes = new HashSet<string>();
        /// <summary>
        /// Lock and accept flags gate finalization. A new partner offer clears both locks and both
        /// accepts, a partner unlock clears both accepts, and FinalizeTrade runs once both accept
        /// flags are true.
        /// </summary>
        public static bool m_myTradeLock = false;
        public static bool m_theirTradeLock = false;
        public static bool m_myTradeAccept = false;
        public static bool m_theirTradeAccept = false;
        /// <summary>
        /// Each side sends its payload and receives the other's in either order, and CompleteTrade
        /// runs on whichever event comes second. ResetTradeState does not touch these two flags;
        /// the accepted-invite path and CompleteTrade reset them.
        /// </summary>
        public static bool m_payloadSent = false;
        public static bool m_payloadReceived = false;

        public static bool m_showAddBlueprintSelector = false;
        public static Vector2 m_selectorScrollPos = Vector2.zero;

        /// <summary>
        /// The manual selection. Start may replace this instance with another assembly's HashSet so
        /// both plugins share one set, which is why it is pruned of destroyed (null) pieces every
        /// frame. m_movingDayZDOIDs stays null unless that link succeeds, and otherwise mirrors
        /// select and deselect by ZDOID.
        /// </summary>
        public static HashSet<Piece> m_selectedPieces = new HashSet<Piece>();
        public static HashSet<ZDOID> m_movingDayZDOIDs = null;
        /// <summary>
        /// Throttles the missing-custom-piece check in Update to one run per two seconds of game
        /// time.
        /// </summary>
        private static float m_lastCheckTime = 0f;

        /// <summary>
        /// Filled by OpenSaveTab and read by SaveCurrentCombo. A null anchor means the save relies
        /// on the selection instead of a radius around a piece.
        /// </summary>
        public static string m_newPrefabName = "";
        public static Piece m_targetAnchorPiece = null;
        /// <summary>
        /// Update calls AddCustomRecipesToPlayer every frame while this is false. The flag becomes
        /// true only once at least one custom prefab exists, and it is cleared when the local
        /// player is gone and after each save.
        /// </summary>
        private static bool m_recipesAddedToLocalPlayer = false;
        /// <summary>
        /// The tab the m_showManagerGui setter opens. In this file 0 is the save tab, 1 the library
        /// and 2 the undo history.
        /// </summary>
        public static int m_activeTab = 0;
        public static Vector2 m_scrollPosition = Vector2.zero;
        public static Vector2 m_tradeMyOfferScroll = Vector2.zero;
        public static Vector2 m_tradeTheirOfferScroll = Vector2.zero;
        public static Vector2 m_tradePartnersScroll = Vector2.zero;
        /// <summary>
        /// RenamePrefab sets m_prefabRenameIndex back to -1 after a successful or no-change rename.
        /// </summary>
        public static int m_prefabConfirmDeleteIndex = -1;
        public static int m_prefabRenameIndex = -1;
        public static string m_prefabRenameText = "";

        /// <summary>
        /// Nullable so the first frame with a valid player ZDO always writes the flag. It returns
        /// to null whenever there is no local player, so a respawned or reloaded player object gets
        /// the flag written again.
        /// </summary>
        private static bool? m_lastZdoState = null;

        /// <summary>
        /// Starting value only: GetOrCreateDynamicCategory overwrites it. RegisterCustomPieces adds
        /// whatever value this holds at that moment, with the label "Prefab", to each hammer table.
        /// </summary>
        public static Piece.PieceCategory PrefabCategory = (Piece.PieceCategory)10;

        /// <summary>
        /// Re-entrancy guard for RefreshPlayerAvailablePieces. A call made while the reflected
        /// refresh is still running returns at once, and finally clears the guard even when the
        /// invoke throws.
        /// </summary>
        private static bool m_isRefreshingAvailablePieces = false;
        /// <summary>
        /// Drag state for the requirements display. m_dragStartMouse is the mouse position on the
        /// press frame, and the offset from it is added to the stored config position until the
        /// button is released.
        /// </summary>
        private static bool m_draggingRequirements = false;
        private static Vector3 m_dragStartMouse = Vector3.zero;
        /// <summary>
        /// Records which ZRoutedRpc instance already has the trade handlers. A new session creates
        /// a new instance, and the inequality check in Update then registers the handlers on it
        /// exactly once.
        /// </summary>
        private static ZRoutedRpc m_registeredRpc = null;

        /// <summary>
        /// Binds every config entry, creates the blueprint folder, and applies all Harmony patches
        /// in this assembly. It must run before any static member reads a config entry's Value.
        /// </summary>
        private void Awake()
        {
            configEnabled = Config.Bind("General", "Enabled", true, "Enable or disable the mod on the fly.");
            configSaveHotkey = Config.Bind("Keybinds", "SaveHotkey", new KeyboardShortcut(KeyCode.K), "Hotkey to save hovered build pieces. Must type chat command `/prefabsave` if disabled.");
            configRadius = Config.Bind("General", "DefaultRadius", 5f, "Default radius in meters to capture built pieces around targeted piece.");
            configCategory = Config.Bind("General", "BuildCategory", "Prefab", "Build category to add custom pieces to. Options: Prefab, Misc, Crafting, Building, Furniture");
            configSelectHotkey = Config.Bind("Keybinds", "SelectHotkey", new KeyboardShortcut(KeyCode.J), "Hotkey to select/deselect a piece for manual prefab building. Must hold Hammer.");
            configBatchSize = Config.Bind("Performance", "PlacementBatchSize", 10, "Number of sub-pieces to instantiate per frame when placing a prefab. Lower values reduce stutter on large structures but take longer to finish placing. Range: 1-50.");
            configMaxUndoHistory = Config.Bind("Performance", "MaxUndoHistory", 5, "Number of recent prefab placements to keep in the undo history (range 1-20).");
            configManagerHotkey = Config.Bind("Keybinds", "ManagerHotkey", new KeyboardShortcut(KeyCode.K, KeyCode.LeftShift), "Hotkey to open the Prefab Manager to the Library tab.");
            configUndoHotkey = Config.Bind("Keybinds", "UndoHotkey", new KeyboardShortcut(KeyCode.U, KeyCode.LeftShift), "Hotkey to open the Prefab Manager to the Undo History tab.");
            m_configFileInstance = Config;
            configRequirementsPosX = Config.Bind("UI", "RequirementsPositionX", 0f, "Horizontal offset of the requirements display (0 = centered).");
            configRequirementsPosY = Config.Bind("UI", "RequirementsPositionY", -28f, "Vertical offset of the requirements display.");
            configRequirementsDragKey = Config.Bind("Keybinds", "RequirementsDragKey", KeyCode.LeftShift, "Modifier key to hold while left-clicking and dragging the requirements display (Options: LeftShift, LeftControl, LeftAlt, None).");
configFreeBuildDropResources = Config.Bind("General", "FreeBuildDropResources", false,
    "If true, pieces placed during FreeBuild/NoCost will drop their resources when dismantled, marked as cheated items. If false (default), no resources are dropped upon dismantling FreeBuild pieces, preventing clutter and inventory contamination.");
configShowPieceCheatStatus = Config.Bind("General", "ShowPieceCheatStatus", true,
    "If true, displays [Clean], [Cheated], or [FreeBuild] tag on the hover crosshair when inspecting pieces.");
configRequireHammerForHoverStatus = Config.Bind("General", "RequireHammerForHoverStatus", true,
    "If true, [Clean], [Cheated], and [FreeBuild] hover tags on building pieces will only appear when a hammer is equipped in your hand. If false, tags appear at all times.");
            // CreateDirectory also creates the PrefabHammer parent and does nothing if the folder
            // exists, so later GetFiles and WriteAllText calls can assume the path is present.
            Directory.CreateDirectory(GetBlueprintsDir());

            Harmony harmony = new Harmony("com.prefabhammer");
            // PatchAll applies every Harmony-attributed patch class in this assembly under this
            // Harmony ID.
            harmony.PatchAll();

            Debug.Log("[PrefabHammer] Plugin loaded successfully!");
        }

        /// <summary>
        /// The shared-selection link is tried once here. If the other assembly is not loaded by
        /// then, the plugin keeps its own selection set for the whole session.
        /// </summary>
        private void Start()
        {
            TryLinkSharedSelection();
        }

        /// <summary>
        /// Looks through loaded assemblies for the one whose simple name matches the literal below
        /// and reads two public static fields from its selection type by reflection. If the piece
        /// set has the expected HashSet&lt;Piece&gt; type, m_selectedPieces is replaced by that
        /// very object, so selections made in either plugin are visible to both. Any exception is
        /// logged as a warning and the plugin keeps its own set.
        /// </summary>
        private void TryLinkSharedSelection()
        {
            try
            {
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < assemblies.Length; i++)
                {
                    Assembly assembly = assemblies[i];
                    if (assembly.GetName().Name == "MovingDay")
                    {
                        Type selectionType = assembly.GetType("MovingDay.MovingDaySelection");
                        if (selectionType != null)
                        {
                            FieldInfo field = selectionType.GetField("m_selectedPieces", BindingFlags.Static | BindingFlags.Public);
                            if (field != null)
                            {
                                object val = field.GetValue(null);
                                // The type pattern keeps m_selectedPieces non-null and correctly
                                // typed. A missing or differently typed field leaves the plugin's
                                // own empty set in place.
                                if (val is HashSet<Piece> set)
                                {
                                    m_selectedPieces = set;
                                    Debug.Log("[PrefabHammer] Successfully linked to MovingDay selection HashSet!");
                                }
                            }

                            FieldInfo zField = selectionType.GetField("m_selectedZDOIDs", BindingFlags.Static | BindingFlags.Public);
                            if (zField != null)
                            {
                                // The as-cast leaves m_movingDayZDOIDs null when the field holds
                                // some other type. Every use below checks for null first, so
                                // select and deselect then skip the ZDOID mirroring.
                                m_movingDayZDOIDs = zField.GetValue(null) as HashSet<ZDOID>;
                                if (m_movingDayZDOIDs != null)
                                {
                                    Debug.Log("[PrefabHammer] Successfully linked to MovingDay selection ZDOID HashSet!");
                                }
                            }
                        }
                        // Stops at the first assembly with the matching name, whether or not its
                        // fields were found.
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[PrefabHammer] Failed to link shared selection with MovingDay: " + e.Message);
            }
        }

        /// <summary>
        /// Writes the bool "PrefabHammerMod" into the local player's ZDO only when the enabled
        /// setting differs from the last value written. Steady frames write nothing; turning
        /// Enabled off and back on causes exactly two writes.
        /// </summary>
        private static void UpdateZdoModState()
        {
            if (Player.m_localPlayer != null)
            {
                var zNetView = Player.m_localPlayer.GetComponent<ZNetView>();
                if (zNetView != null && zNetView.IsValid())
                {
                    bool modEnabled = configEnabled.Value;
                    if (!m_lastZdoState.HasValue || m_lastZdoState.Value != modEnabled)
                    {
                        zNetView.GetZDO().Set("PrefabHammerMod", modEnabled);
                        m_lastZdoState = modEnabled;
                        Debug.Log("[PrefabHammer] Updated local ZDO PrefabHammerMod flag to: " + modEnabled);
                    }
                }
            }
            else
            {
                m_lastZdoState = null;
            }
        }

        /// <summary>
        /// Returns true as soon as any sign of combat shows: being targeted, attacking, dodging, a
        /// positive private combat timer on MusicMan, or finally the private m_inCombat field on
        /// Character. When that last field exists its value is returned directly. Reflection or
        /// cast failures are swallowed and count as not in combat.
        /// </summary>
        public static bool IsLocalPlayerInCombat()
        {
            if (Player.m_localPlayer == null) return false;

            try
            {
                if (Player.m_localPlayer.IsTargeted()) return true;
                if (Player.m_localPlayer.InAttack() || Player.m_localPlayer.InDodge()) return true;

                if (MusicMan.instance != null)
                {
                    var timerField = typeof(MusicMan).GetField("m_combatTimer", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (timerField != null)
                    {
                        float timer = (float)timerField.GetValue(MusicMan.instance);
                        if (timer > 0f) return true;
                    }
                }

                var inCombatField = typeof(Character).GetField("m_inCombat", BindingFlags.Instance | BindingFlags.NonPublic);
                if (inCombatField != null)
                {
                    return (bool)inCombatField.GetValue(Player.m_localPlayer);
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Tries three matches in turn: a player whose ZDO owner equals peerId, then a player whose
        /// ZDO uid equals the peer's m_characterID, then a player named m_tradePartnerName. Returns
        /// null when none matches or the player list is null.
        /// </summary>
        public static Player FindPlayerByPeerID(long peerId)
        {
            List<Player> players = Player.GetAllPlayers();
            if (players == null) return null;

            for (int i = 0; i < players.Count; i++)
            {
                Player p = players[i];
                if (p == null) continue;

                var zNetView = p.GetComponent<ZNetView>();
                if (zNetView != null && zNetView.GetZDO() != null)
                {
                    if (zNetView.GetZDO().GetOwner() == peerId)
                        return p;
                }
            }

            if (ZNet.instance != null)
            {
                ZNetPeer peer = ZNet.instance.GetPeer(peerId);
                if (peer != null)
                {
                    for (int i = 0; i < players.Count; i++)
                    {
                        Player p = players[i];
                        if (p == null) continue;
                        var zNetView = p.GetComponent<ZNetView>();
                        if (zNetView != null && zNetView.GetZDO() != null)
                        {
                            if (zNetView.GetZDO().m_uid == peer.m_characterID)
                                return p;
                        }
                    }
                }
            }

            // This last pass compares names with the current trade partner's name and ignores
            // peerId, so during a trade it can return the partner for whatever ID was asked.
            if (!string.IsNullOrEmpty(m_tradePartnerName))
            {
                for (int i = 0; i < players.Count; i++)
                {
                    Player p = players[i];
                    if (p != null && p.GetPlayerName() == m_tradePartnerName)
                        return p;
                }
            }

            return null;
        }

        /// <summary>
        /// Does nothing while Idle. The cancel RPC is sent before ResetTradeState, because the
        /// reset sets the partner ID to 0 and a later send would have no target. Both windows are
        /// then closed, and a reason is shown locally only when one was passed; the partner gets
        /// the default text when it is null.
        /// </summary>
        public static void CancelTrade(string reason = null)
        {
            if (m_tradeState == TradeState.Idle) return;

            if (m_tradePartnerPeerID != 0 && ZRoutedRpc.instance != null)
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(reason ?? "Trade cancelled.");
                ZRoutedRpc.instance.InvokeRoutedRPC(m_tradePartnerPeerID, "PrefabHammer_TradeCancel", pkg);
            }

            ResetTradeState();
            m_showManagerGui = false;
            PrefabHammerTradeUi.Hide();

            if (!string.IsNullOrEmpty(reason) && Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, reason);
            }
        }

        /// <summary>
        /// Returns partner, timeout, offers, partner hashes, locks and accepts to their Idle
        /// defaults. The payload flags and m_lastTradeRequestTimes are left as they are.
        /// </summary>
        public static void ResetTradeState()
        {
            m_tradeState = TradeState.Idle;
            m_tradePartnerPeerID = 0;
            m_tradePartnerName = "";
            m_tradeRequestTimeout = 0f;
            m_myTradeOffer.Clear();
            m_theirTradeOffer.Clear();
            m_theirLibraryHashes.Clear();
            m_myTradeLock = false;
            m_theirTradeLock = false;
            m_myTradeAccept = false;
            m_theirTradeAccept = false;
        }

        /// <summary>
        /// Per-frame driver, in this order: RPC registration, the ZDO flag, the manager UI update,
        /// the trade watchdog, then either disabled-mode cleanup or hotkey handling. The early
        /// returns inside hotkey handling skip everything after them in that frame.
        /// </summary>
        private void Update()
        {
            // Comparing against the stored instance rather than a bool re-registers the handlers
            // after a reconnect, when ZRoutedRpc.instance is a new object, and never registers
            // twice on the same object.
            if (ZRoutedRpc.instance != null && ZRoutedRpc.instance != m_registeredRpc)
            {
                m_registeredRpc = ZRoutedRpc.instance;
                ZRoutedRpc.instance.Register<ZPackage>("PrefabHammer_TradeInvite", RPC_PrefabHammer_TradeInvite);
                ZRoutedRpc.instance.Register<ZPackage>("PrefabHammer_TradeInviteResponse", RPC_PrefabHammer_TradeInviteResponse);
                ZRoutedRpc.instance.Register<ZPackage>("PrefabHammer_SendLibraryHashes", RPC_PrefabHammer_SendLibraryHashes);
                ZRoutedRpc.instance.Register<ZPackage>("PrefabHammer_TradeOfferUpdate", RPC_PrefabHammer_TradeOfferUpdate);
                ZRoutedRpc.instance.Register<ZPackage>("PrefabHammer_TradeLockUpdate", RPC_PrefabHammer_TradeLockUpdate);
                ZRoutedRpc.instance.Register<ZPackage>("PrefabHammer_TradeAccept", RPC_PrefabHammer_TradeAccept);
                ZRoutedRpc.instance.Register<ZPackage>("PrefabHammer_TradeCancel", RPC_PrefabHammer_TradeCancel);
                ZRoutedRpc.instance.Register<ZPackage>("PrefabHammer_TradePayload", RPC_PrefabHammer_TradePayload);
            }
            UpdateZdoModState();
            PrefabHammerManagerUi.Update();

            // Checks run in priority order: a disabled mod beats death or combat, which beats the
            // request timeout. Only the two request states can time out. For example, an invite
            // received at Time.time 100 sets the timeout to 130, so the first frame after 130
            // cancels and tells the partner.
            if (m_tradeState != TradeState.Idle)
            {
                if (!configEnabled.Value)
                {
                    CancelTrade("Trade cancelled: Mod disabled in configuration.");
                }
                else if (Player.m_localPlayer != null && (Player.m_localPlayer.IsDead() || IsLocalPlayerInCombat()))
                {
                    CancelTrade("Trade cancelled: You died or entered combat.");
                }
                else if ((m_tradeState == TradeState.RequestSent || m_tradeState == TradeState.RequestReceived) && Time.time > m_tradeRequestTimeout)
                {
                    CancelTrade("Trade request timed out.");
                }
                else if (m_tradeState == TradeState.Active || m_tradeState == TradeState.Finalizing)
                {
                    // Active trade is maintained.
                }
            }

            // While disabled, each frame closes the manager, clears any selection, and calls
            // Hud_Awake_Patch.ReparentCustomTabs whenever the piece selection window is showing.
            if (!configEnabled.Value)
            {
                if (m_showManagerGui)
                {
                    m_showManagerGui = false;
                }
                if (m_selectedPieces != null && m_selectedPieces.Count > 0)
                {
                    ClearSelection();
                }
                if (Hud.instance != null && Hud.instance.m_pieceSelectionWindow != null && Hud.instance.m_pieceSelectionWindow.activeSelf)
                {
                    Hud_Awake_Patch.ReparentCustomTabs(Hud.instance);
                }
            }
            else
            {
                // While the manager is open the cursor is unlocked and made visible every frame,
                // so a lock set elsewhere during that frame does not stick.
                if (m_showManagerGui)
                {
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                }

                // With no local player the recipe flag is reset, so the next player object gets
                // the custom recipes added again, and the selection is dropped.
                if (Player.m_localPlayer == null)
                {
                    m_recipesAddedToLocalPlayer = false;
                    ClearSelection();
                }
                else
                {
                    if (m_selectedPieces != null)
                    {
                        // Pieces destroyed in the world turn into null Unity references inside the
                        // set. Pruning them keeps the selection counts and ClearSelection
                        // consistent.
                        m_selectedPieces.RemoveWhere(p => p == null);
                    }

                    // Unless the manager is open, the selection lasts only while the right hand
                    // holds an item whose item or piece table name passes the hammer name tests.
                    // Switching to any other item clears it.
                    if (!m_showManagerGui)
                    {
                        ItemDrop.ItemData rightItem = GetRightItem(Player.m_localPlayer);
                        bool isHammerEquipped = false;
                        if (rightItem != null && rightItem.m_shared != null && rightItem.m_shared.m_buildPieces != null)
                        {
                            string itemName = rightItem.m_shared.m_name.ToLower();
                            string tableName = rightItem.m_shared.m_buildPieces.name.ToLower();
                            if (itemName.Contains("hammer") || tableName.Contains("hammer") || itemName == "$item_hammer")
                            {
                                isHammerEquipped = true;
                            }
                        }

                        if (!isHammerEquipped)
                        {
                            ClearSelection();
                        }
                    }

                    // Retried every frame until AddCustomRecipesToPlayer sets the flag, which it
                    // does only once at least one custom prefab exists.
                    if (!m_recipesAddedToLocalPlayer)
                    {
                        AddCustomRecipesToPlayer(Player.m_localPlayer);
                    }

                    // The hotkeys below need both: the game's private TakeInput returning true and
                    // a hammer held. Otherwise the rest of Update is skipped.
                    if (!TakeInput(Player.m_localPlayer)) return;
                    if (!IsHoldingHammer(Player.m_localPlayer)) return;

                    // Every two seconds, if the held hammer's table has no entry named with the
                    // PrefabHammerPiece_ prefix while JSON files exist, the pieces are put back. A
                    // full load from disk is used if no prefabs were built yet; otherwise the
                    // existing prefabs are re-added. The player's available-piece list is then
                    // refreshed.
                    if (Time.time - m_lastCheckTime > 2f)
                    {
                        m_lastCheckTime = Time.time;
                        PieceTable buildPieces = GetBuildPieces(Player.m_localPlayer);
                        if (buildPieces != null && buildPieces.m_pieces != null)
                        {
                            bool hasCustomPiece = false;
                            foreach (var piece in buildPieces.m_pieces)
                            {
                                if (piece != null && piece.name.StartsWith("PrefabHammerPiece_"))
                                {
                                    hasCustomPiece = true;
                                    break;
                                }
                            }
                            if (!hasCustomPiece)
                            {
                                string dir = GetBlueprintsDir();
                                if (Directory.Exists(dir) && Directory.GetFiles(dir, "*.json").Length > 0)
                                {
                                    if (m_customPrefabs.Count == 0)
                                    {
                                        Debug.Log("[PrefabHammer] Equipped hammer missing custom pieces, loading from disk...");
                                        RegisterCustomPieces(true);
                                    }
                                    else
                                    {
                                        Debug.Log("[PrefabHammer] Equipped hammer missing custom pieces, restoring existing prefabs...");
                                        RegisterCustomPieces(false);
                                    }

                                    if (Player.m_localPlayer != null)
                                    {
                                        RefreshPlayerAvailablePieces(Player.m_localPlayer);
                                    }
                                }
                            }
                        }
                    }

                    // The Delete key, the manager hotkey and the undo hotkey toggle the manager:
                    // undo targets tab 2, the others tab 1. Pressing for the tab already open
                    // closes it, and any other state opens or switches to that tab. IsShortcutDown
                    // does not reject extra held keys, so with the defaults Shift+K also satisfies
                    // plain K. Putting the save check in the else branch keeps Shift+K from
                    // opening the save tab as well.
                    bool managerPressed = IsShortcutDown(configManagerHotkey.Value);
                    bool undoPressed = IsShortcutDown(configUndoHotkey.Value);
                    if (UnityEngine.Input.GetKeyDown(KeyCode.Delete) || managerPressed || undoPressed)
                    {
                        int tab = undoPressed ? 2 : 1;
                        if (PrefabHammerManagerUi.IsOpen && PrefabHammerManagerUi.ActiveTab == tab)
                        {
                            PrefabHammerManagerUi.Hide();
                        }
                        else
                        {
                            PrefabHammerManagerUi.Show(tab);
                        }
                    }
                    else
                    {
                        // The save hotkey does nothing while the manager is open, so it cannot
                        // reset m_targetAnchorPiece and the name mid-edit.
                        if (IsShortcutDown(configSaveHotkey.Value))
                        {
                            if (PrefabHammerManagerUi.IsOpen) return;
                            OpenSaveTab();
                        }

                        // Pressing the select main key while Shift or Ctrl is held, without the
                        // full select shortcut matching, clears the selection and ends the frame.
                        // With the default J, Shift+J clears. A select shortcut that itself has
                        // Shift as a modifier matches IsShortcutDown, so the press falls through
                        // to the toggle below instead.
                        if (UnityEngine.Input.GetKeyDown(configSelectHotkey.Value.MainKey))
                        {
                            if (m_showManagerGui) return;

                            bool isModifiedKey = (UnityEngine.Input.GetKey(KeyCode.LeftShift) || UnityEngine.Input.GetKey(KeyCode.RightShift) ||
                                              UnityEngine.Input.GetKey(KeyCode.LeftControl) || UnityEngine.Input.GetKey(KeyCode.RightControl)) && !IsShortcutDown(configSelectHotkey.Value);
                            if (isModifiedKey)
                            {
                                bool hasSelection = (m_selectedPieces != null && m_selectedPieces.Count > 0) || (m_movingDayZDOIDs != null && m_movingDayZDOIDs.Count > 0);
                                if (hasSelection)
                                {
                                    ClearSelection();
                                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Cleared selection.");
                                }
                                return;
                            }
                        }

                        // Toggles the hovered piece in the selection. Custom prefab pieces are
                        // refused by their name prefix. When a shared ZDOID set is linked, the
                        // piece's ZDOID is mirrored into it. Deselecting removes both this
                        // plugin's highlight and the other assembly's. With nothing hovered, a
                        // non-empty selection is cleared; otherwise a hint is shown.
                        if (IsShortcutDown(configSelectHotkey.Value))
                        {
                            if (m_showManagerGui) return;

                            Piece hovered = GetHoveringPiece(Player.m_localPlayer);
                            if (hovered != null)
                            {
                                string pieceName = GetPrefabName(hovered.gameObject);
                                if (pieceName.StartsWith("PrefabHammerPiece_"))
                                {
                                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Cannot select custom prefab pieces.");
                                }
                                else
                                {
                                    if (m_selectedPieces.Contains(hovered))
                                    {
                                        m_selectedPieces.Remove(hovered);
                                        if (m_movingDayZDOIDs != null)
                                        {
                                            var zNetView = hovered.GetComponent<ZNetView>();
                                            if (zNetView != null && zNetView.IsValid() && zNetView.GetZDO() != null)
                                            {
                                                m_movingDayZDOIDs.Remove(zNetView.GetZDO().m_uid);
                                            }
                                        }

                                        var highlight = hovered.GetComponent<PrefabSelectionHighlight>();
                                        if (highlight != null)
                                        {
                                            UnityEngine.Object.Destroy(highlight);
                                        }
                                        // GetComponent with a string finds the other assembly's
                                        // highlight by type name without a compile-time reference,
                                        // and returns null when no such component is attached.
                                        var movingDayHighlight = hovered.GetComponent("MovingDaySelectionHighlight");
                                        if (movingDayHighlight != null)
                                        {
                                            UnityEngine.Object.Destroy(movingDayHighlight);
                                        }

                                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Deselected piece (total " + m_selectedPieces.Count + ")");
                                    }
                                    else
                                    {
                                        m_selectedPieces.Add(hovered);
                                        if (m_movingDayZDOIDs != null)
                                        {
                                            var zNetView = hovered.GetComponent<ZNetView>();
                                            if (zNetView != null && zNetView.IsValid() && zNetView.GetZDO() != null)
                                            {
                                                m_movingDayZDOIDs.Add(zNetView.GetZDO().m_uid);
                                            }
                                        }

                                        // Adds a highlight only when none is present, so toggling
                                        // a piece off and on never stacks two.
                                        if (hovered.GetComponent<PrefabSelectionHighlight>() == null)
                                        {
                                            hovered.gameObject.AddComponent<PrefabSelectionHighlight>();
                                        }
                                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Selected piece (total " + m_selectedPieces.Count + ")");
                                    }
                                }
                            }
                            else
                            {
                                if (m_selectedPieces != null && m_selectedPieces.Count > 0)
                                {
                                    ClearSelection();
                                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Cleared selection.");
                                }
                                else
                                {
                                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "No piece hovered to select.");
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// What the save hotkey and the /prefabsave chat command do: the hovered piece, or else the
        /// selection, opens the Save tab.
        /// </summary>
        public static void OpenSaveTab()
        {
            // The hovered piece is checked first; the selection is used only when nothing is
            // hovered.
            Piece target = GetHoveringPiece(Player.m_localPlayer);
            if (target != null)
            {
                m_targetAnchorPiece = target;
                // The "yyyyMMdd_HHmmss" format gives a default name of "Prefab_", then eight date
                // digits, an underscore and six time digits of local time. Names made a second
                // apart differ and sort by time.
                m_newPrefabName = "Prefab_" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss");
                PrefabHammerManagerUi.Show(0);
            }
            else if (m_selectedPieces != null && m_selectedPieces.Count > 0)
            {
                // SaveCurrentCombo also passes m_selectedPieces, and SaveModularPrefab uses a
                // non-empty selection before the anchor. So even when a piece is hovered, an
                // existing selection is what gets saved; the anchor matters only when the
                // selection is empty.
                m_targetAnchorPiece = null;
                m_newPrefabName = "Prefab_" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss");
                PrefabHammerManagerUi.Show(0);
            }
            else
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "No piece hovered. Target a piece first.");
            }
        }

        /// <summary>
        /// In build mode, places the Hud's requirements display at the configured offset. A left-button
        /// drag that starts on it with the drag key held (none with None) moves it, and the release
        /// stores and saves the new position.
        /// </summary>
        public static void UpdateRequirementsDisplay(Hud hud)
        {
            // The display is the parent of the first requirement slot. Nothing happens while the
            // mod is off, when there are no slots, or when that parent is inactive, which covers
            // the times the build HUD is hidden.
            if (!configEnabled.Value || hud.m_requirementItems == null || hud.m_requirementItems.Length == 0) return;
            RectTransform display = hud.m_requirementItems[0].transform.parent as RectTransform;
            if (display == null || !display.gameObject.activeInHierarchy) return;

            KeyCode dragKey = configRequirementsDragKey.Value;
            if (!m_draggingRequirements && UnityEngine.Input.GetMouseButtonDown(0) && (dragKey == KeyCode.None || UnityEngine.Input.GetKey(dragKey)) &&
                RectTransformUtility.RectangleContainsScreenPoint(display, UnityEngine.Input.mousePosition))
            {
                m_draggingRequirements = true;
                m_dragStartMouse = UnityEngine.Input.mousePosition;
            }

            // The position is rebuilt from config every frame plus the live drag offset, so config
            // changes only on release. Example: stored (0, -28), press at mouse (500, 300), mouse
            // now at (540, 290), so the display sits at (40, -38); releasing there writes 40 and
            // -38 and saves the file.
            Vector2 position = new Vector2(configRequirementsPosX.Value, configRequirementsPosY.Value);
            if (m_draggingRequirements)
            {
                position += (Vector2)(UnityEngine.Input.mousePosition - m_dragStartMouse);
                if (!UnityEngine.Input.GetMouseButton(0))
                {
                    m_draggingRequirements = false;
                    configRequirementsPosX.Value = position.x;
                    configRequirementsPosY.Value = position.y;
                    m_configFileInstance.Save();
                }
            }
            display.anchoredPosition = position;
        }

        /// <summary>
        /// Strips both kinds of highlight from every live piece and then empties both sets. When
        /// the sets are shared through TryLinkSharedSelection, the other assembly's selection is
        /// emptied too.
        /// </summary>
        public static void ClearSelection()
        {
            if (m_selectedPieces != null && m_selectedPieces.Count > 0)
            {
                foreach (var p in m_selectedPieces)
                {
                    if (p != null)
                    {
                        var highlight = p.GetComponent<PrefabSelectionHighlight>();
                        if (highlight != null)
                        {
                            UnityEngine.Object.Destroy(highlight);
                        }
                        var movingDayHighlight = p.GetComponent("MovingDaySelectionHighlight");
                        if (movingDayHighlight != null)
                        {
                            UnityEngine.Object.Destroy(movingDayHighlight);
                        }
                    }
                }
                m_selectedPieces.Clear();
            }
            if (m_movingDayZDOIDs != null)
            {
                m_movingDayZDOIDs.Clear();
            }
        }

        /// <summary>
        /// BepInEx's config folder plus PrefabHammer/Blueprints. Every blueprint file in this code
        /// is that folder joined with the blueprint name and ".json".
        /// </summary>
        public static string GetBlueprintsDir()
        {
            return Path.Combine(Paths.ConfigPath, "PrefabHammer", "Blueprints");
        }

        /// <summary>
        /// Reuses the category paired with the label "Prefab" in the given table when present.
        /// Otherwise it scans the given table and all loaded PieceTables for the highest category
        /// value above 9, skipping All and the current PrefabCategory, and returns one more.
        /// Example: highest other value 12 gives 13; nothing above 9 gives 10. Skipping the current
        /// value keeps repeated calls stable instead of climbing by one each time.
        /// </summary>
        public static Piece.PieceCategory GetOrCreateDynamicCategory(PieceTable table = null)
        {
            if (table != null && table.m_categoryLabels != null && table.m_categories != null)
            {
                int index = table.m_categoryLabels.IndexOf("Prefab");
                if (index >= 0 && index < table.m_categories.Count)
                {
                    PrefabCategory = table.m_categories[index];
                    return PrefabCategory;
                }
            }

            // The scan starts at 9, so the result is never below 10.
            int maxCat = 9;
            List<PieceTable> allTables = new List<PieceTable>();
            if (table != null) allTables.Add(table);
            var found = UnityEngine.Resources.FindObjectsOfTypeAll<PieceTable>();
            if (found != null)
            {
                allTables.AddRange(found);
            }

            foreach (var pt in allTables)
            {
                if (pt != null && pt.m_categories != null)
                {
                    foreach (var cat in pt.m_categories)
                    {
                        int val = (int)cat;
                        if (cat != Piece.PieceCategory.All && val > maxCat && cat != PrefabCategory)
                        {
                            maxCat = val;
                        }
                    }
                }
            }

            PrefabCategory = (Piece.PieceCategory)(maxCat + 1);
            return PrefabCategory;
        }

        /// <summary>
        /// Case-insensitive, trimmed mapping of the BuildCategory setting. "building" and
        /// "buildingworkbench" share one category, and empty, "prefab" and any unknown text all get
        /// the dynamic category. Called without a table, so the "Prefab" label lookup in
        /// GetOrCreateDynamicCategory is skipped here.
        /// </summary>
        private static Piece.PieceCategory GetBuildCategory(string name)
        {
            if (string.IsNullOrEmpty(name)) return GetOrCreateDynamicCategory();
            switch (name.ToLower().Trim())
            {
                case "prefab":
                    return GetOrCreateDynamicCategory();
                case "crafting":
                    return Piece.PieceCategory.Crafting;
                case "building":
                case "buildingworkbench":
                    return Piece.PieceCategory.BuildingWorkbench;
                case "buildingstonecutter":
                    return Piece.PieceCategory.BuildingStonecutter;
                case "furniture":
                    return Piece.PieceCategory.Furniture;
                case "misc":
                    return Piece.PieceCategory.Misc;
                default:
                    return GetOrCreateDynamicCategory();
            }
        }

        /// <summary>
        /// Collects pieces from the selection when it has any, otherwise every piece whose pivot
        /// lies within radius of the target's pivot, taken from Piece's private static s_allPieces.
        /// Custom prefab pieces and nulls are always skipped. Returns false with no local player,
        /// no target and no selection, or nothing collected. Writes name.json, replacing any file
        /// of the same name.
        /// </summary>
        public static bool SaveModularPrefab(string name, float radius, Piece target, HashSet<Piece> selectedPieces = null)
        {
            if (Player.m_localPlayer == null) return false;

            List<Piece> pieces = new List<Piece>();

            if (selectedPieces != null && selectedPieces.Count > 0)
            {
                foreach (var piece in selectedPieces)
                {
                    if (piece == null) continue;
                    string prefabName = GetPrefabName(piece.gameObject);
                    if (prefabName.StartsWith("PrefabHammerPiece_")) continue;
                    pieces.Add(piece);
                }
            }
            else
            {
                if (target == null) return false;
                Vector3 hoverPos = target.transform.position;
                var allPieces = GetAllPieces();
                foreach (Piece piece in allPieces)
                {
                    if (piece == null) continue;
                    float dist = Vector3.Distance(piece.transform.position, hoverPos);
                    // Distances are pivot to pivot and inclusive: with the default 5, a piece
                    // whose pivot is 5.0 m away is saved and one 5.01 m away is not.
                    if (dist <= radius)
                    {
                        string prefabName = GetPrefabName(piece.gameObject);
                        if (prefabName.StartsWith("PrefabHammerPiece_")) continue;
                        pieces.Add(piece);
                    }
                }
            }

            if (pieces.Count == 0) return false;

            // The anchor is the piece with the lowest pivot. The strict less-than keeps the first
            // such piece on ties, and the anchor's pivot becomes the blueprint origin, with every
            // component stored relative to it.
            Piece anchorPiece = pieces[0];
            float minY = anchorPiece.transform.position.y;
            foreach (Piece piece in pieces)
            {
                if (piece.transform.position.y < minY)
                {
                    minY = piece.transform.position.y;
                    anchorPiece = piece;
                }
            }

            Blueprint data = new Blueprint();
            data.name = name;
            data.description = "Custom prefab combo piece";

            List<BlueprintComponent> components = new List<BlueprintComponent>();

            foreach (Piece piece in pieces)
            {
                BlueprintComponent comp = new BlueprintComponent();
                comp.prefabName = GetPrefabName(piece.gameObject);
                
                // Stores each piece in the anchor's local space, undoing the anchor's position,
                // rotation and scale, so the blueprint does not depend on where or how the group
                // was built. Example: anchor and piece both yawed 90 degrees gives an identity
                // local rotation; a piece 2 m along the anchor's right side gives (2, 0, 0).
                Vector3 localPos = anchorPiece.transform.InverseTransformPoint(piece.transform.position);
                Quaternion localRot = Quaternion.Inverse(anchorPiece.transform.rotation) * piece.transform.rotation;

                comp.posX = localPos.x;
                comp.posY = localPos.y;
                comp.posZ = localPos.z;
                comp.rotX = localRot.x;
                comp.rotY = localRot.y;
                comp.rotZ = localRot.z;
                comp.rotW = localRot.w;

                components.Add(comp);
            }

            data.components = components.ToArray();

            string json = SerializeBlueprint(data);
            string file = Path.Combine(GetBlueprintsDir(), name + ".json");
            File.WriteAllText(file, json);

            return true;
        }

        /// <summary>
        /// Prefers the registered prefab found through the ZDO's prefab hash, which is the name
        /// ZNetScene.GetPrefab(string) resolves again at load. The fallback strips Unity's
        /// "(Clone)" suffix from the object name.
        /// </summary>
        private static string GetPrefabName(GameObject obj)
        {
            var zNetView = obj.GetComponent<ZNetView>();
            if (zNetView != null && zNetView.IsValid() && zNetView.GetZDO() != null)
            {
                int prefabHash = zNetView.GetZDO().GetPrefab();
                GameObject prefab = ZNetScene.instance.GetPrefab(prefabHash);
                if (prefab != null)
                {
                    return prefab.name;
                }
            }
            return obj.name.Replace("(Clone)", "").Trim();
        }

        /// <summary>
        /// Produces a fingerprint that ignores component order. Components are sorted by prefab
        /// name, then by position rounded to three decimals; each is written as
        /// name:x,y,z:qx,qy,qz,qw; with every value rounded to three decimals; the text is hashed
        /// with SHA-256 and returned as 64 lowercase hex characters. Name and description are not
        /// included, so renaming a blueprint keeps its hash. Null or missing components give an
        /// empty string.
        /// </summary>
        public static string GetBlueprintHash(Blueprint bp)
        {
            if (bp == null || bp.components == null) return "";

            var sorted = new List<BlueprintComponent>(bp.components);
            sorted.Sort((a, b) => {
                int comp = string.Compare(a.prefabName, b.prefabName, StringComparison.OrdinalIgnoreCase);
                if (comp != 0) return comp;
                comp = Math.Round(a.posX, 3).CompareTo(Math.Round(b.posX, 3));
                if (comp != 0) return comp;
                comp = Math.Round(a.posY, 3).CompareTo(Math.Round(b.posY, 3));
                if (comp != 0) return comp;
                return Math.Round(a.posZ, 3).CompareTo(Math.Round(b.posZ, 3));
            });

            var sb = new System.Text.StringBuilder();
            foreach (var comp in sorted)
            {
                sb.Append(comp.prefabName).Append(":")
                  .Append(Math.Round(comp.posX, 3)).Append(",")
                  .Append(Math.Round(comp.posY, 3)).Append(",")
                  .Append(Math.Round(comp.posZ, 3)).Append(":")
                  .Append(Math.Round(comp.rotX, 3)).Append(",")
                  .Append(Math.Round(comp.rotY, 3)).Append(",")
                  .Append(Math.Round(comp.rotZ, 3)).Append(",")
                  .Append(Math.Round(comp.rotW, 3)).Append(";");
            }

            // Each byte becomes two lowercase hex digits through "x2", so 32 hash bytes give 64
            // characters.
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
                byte[] hashBytes = sha256.ComputeHash(bytes);
                var b = new System.Text.StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    b.Append(hashBytes[i].ToString("x2"));
                }
                return b.ToString();
            }
        }

        /// <summary>
        /// UTF-8 text compressed with GZip. leaveOpen is true so the output stream can still be
        /// read after the GZip stream is disposed, and that disposal, which comes before ToArray,
        /// is what writes the final compressed block and trailer.
        /// </summary>
        public static byte[] CompressString(string text)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
            using (System.IO.MemoryStream msi = new System.IO.MemoryStream(bytes))
            using (System.IO.MemoryStream mso = new System.IO.MemoryStream())
            {
                using (System.IO.Compression.GZipStream gs = new System.IO.Compression.GZipStream(mso, System.IO.Compression.CompressionMode.Compress, true))
                {
                    msi.CopyTo(gs);
                }
                return mso.ToArray();
            }
        }

        /// <summary>
        /// Reverses CompressString. Data that is not valid GZip throws here, and the trade payload
        /// handler's catch is what handles that case.
        /// </summary>
        public static string DecompressString(byte[] compressed)
        {
            using (System.IO.MemoryStream msi = new System.IO.MemoryStream(compressed))
            using (System.IO.Compression.GZipStream gs = new System.IO.Compression.GZipStream(msi, System.IO.Compression.CompressionMode.Decompress))
            using (System.IO.StreamReader reader = new System.IO.StreamReader(gs, System.Text.Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Finds every hammer piece table, from ObjectDB items, the "Hammer" prefab, and the local
        /// player's held item, active table and inventory, and makes sure each has the Prefab
        /// category. Soft mode only re-adds the existing prefabs. Full mode removes and destroys
        /// all synthetic prefabs, clears both blueprint maps, and builds one new prefab per JSON
        /// file. Returns at once if ZNetScene or ObjectDB does not exist yet.
        /// </summary>
        public static void RegisterCustomPieces(bool reloadFromDisk = true)
        {
            if (ZNetScene.instance == null || ObjectDB.instance == null) return;

            // A set, because the same table is usually found through several routes (ObjectDB, the
            // Hammer prefab, the held item) and must be handled once.
            HashSet<PieceTable> tables = new HashSet<PieceTable>();

            if (ObjectDB.instance.m_items != null)
            {
                foreach (var itemObj in ObjectDB.instance.m_items)
                {
                    if (itemObj == null) continue;
                    var itemDrop = itemObj.GetComponent<ItemDrop>();
                    if (itemDrop != null && itemDrop.m_itemData.m_shared.m_buildPieces != null)
                    {
                        string bpName = itemDrop.m_itemData.m_shared.m_buildPieces.name.ToLower();
                        string itemNameStr = itemDrop.m_itemData.m_shared.m_name.ToLower();
                        if (bpName.Contains("hammer") || itemNameStr.Contains("hammer") || itemNameStr == "$item_hammer")
                        {
                            tables.Add(itemDrop.m_itemData.m_shared.m_buildPieces);
                        }
                    }
                }
            }

            GameObject hammerPrefab = ZNetScene.instance.GetPrefab("Hammer");
            if (hammerPrefab != null)
            {
                var itemDrop = hammerPrefab.GetComponent<ItemDrop>();
                if (itemDrop != null && itemDrop.m_itemData.m_shared.m_buildPieces != null)
                {
                    tables.Add(itemDrop.m_itemData.m_shared.m_buildPieces);
                }
            }

            if (Player.m_localPlayer != null)
            {
                PieceTable localTable = GetBuildPieces(Player.m_localPlayer);
                if (localTable != null && IsHoldingHammer(Player.m_localPlayer))
                {
                    tables.Add(localTable);
                }

                ItemDrop.ItemData playerRightItem = GetRightItem(Player.m_localPlayer);
                if (playerRightItem != null && playerRightItem.m_shared.m_buildPieces != null)
                {
                    string bpName = playerRightItem.m_shared.m_buildPieces.name.ToLower();
                    string itemNameStr = playerRightItem.m_shared.m_name.ToLower();
                    if (bpName.Contains("hammer") || itemNameStr.Contains("hammer") || itemNameStr == "$item_hammer")
                    {
                        tables.Add(playerRightItem.m_shared.m_buildPieces);
                    }
                }

                if (Player.m_localPlayer.GetInventory() != null)
                {
                    foreach (var inventoryItem in Player.m_localPlayer.GetInventory().GetAllItems())
                    {
                        if (inventoryItem != null && inventoryItem.m_shared.m_buildPieces != null)
                        {
                            string bpName = inventoryItem.m_shared.m_buildPieces.name.ToLower();
                            string itemNameStr = inventoryItem.m_shared.m_name.ToLower();
                            if (bpName.Contains("hammer") || itemNameStr.Contains("hammer") || itemNameStr == "$item_hammer")
                            {
                                tables.Add(inventoryItem.m_shared.m_buildPieces);
                            }
                        }
                    }
                }
            }

            foreach (var table in tables)
            {
                if (table != null && table.m_categories != null)
                {
                    // The category and its label are appended together so the two lists stay
                    // index-aligned. GetOrCreateDynamicCategory depends on that when it maps
                    // IndexOf("Prefab") to a category.
                    if (!table.m_categories.Contains(PrefabCategory))
                    {
                        table.m_categories.Add(PrefabCategory);
                        table.m_categoryLabels.Add("Prefab");
                        Debug.Log("[PrefabHammer] Added custom category 'Prefab' to PieceTable: " + table.name);
                    }
                }
            }

            if (!reloadFromDisk)
            {
                // Soft path: drops destroyed entries from each table and re-adds each existing
                // prefab only if absent, so repeated calls never duplicate a piece.
                foreach (var table in tables)
                {
                    if (table.m_pieces != null)
                    {
                        table.m_pieces.RemoveAll(p => p == null);
                        foreach (var cp in m_customPrefabs)
                        {
                            if (cp != null && !table.m_pieces.Contains(cp))
                            {
                                table.m_pieces.Add(cp);
                                Debug.Log("[PrefabHammer] Soft-registered custom piece: " + cp.name + " to " + table.name);
                            }
                        }
                    }
                }
            }
            else
            {
                foreach (var table in tables)
                {
                    if (table.m_pieces != null)
                    {
                        // Removes entries by name prefix before the prefabs are destroyed, so no
                        // table keeps a reference to a destroyed object.
                        table.m_pieces.RemoveAll(p => p == null || p.name.StartsWith("PrefabHammerPiece_"));
                    }
                }

                foreach (var cp in m_customPrefabs)
                {
                    if (cp != null)
                    {
                        UnityEngine.Object.Destroy(cp);
                    }
                }
                m_customPrefabs.Clear();
                m_loadedBlueprints.Clear();
                // Both maps are rebuilt from the files, so a file that fails to load also
                // disappears from the trade hashes.
                m_blueprintHashes.Clear();

                string dir = GetBlueprintsDir();
                // When the folder is missing, the full path stops here with the tables already
                // emptied of custom pieces, and the player refresh below does not run.
                if (!Directory.Exists(dir)) return;

                string[] files = Directory.GetFiles(dir, "*.json");
                foreach (string file in files)
                {
                    try
                    {
                        string json = File.ReadAllText(file);
                        Blueprint bp = DeserializeBlueprint(json);
                        // Unreadable or component-free blueprints get no piece at all.
                        if (bp == null || bp.components == null || bp.components.Length == 0)
                        {
                            continue;
                        }

                        // The PrefabHammerPiece_ name prefix is the marker that Update, selection,
                        // saving and the origin cleanup all test for. The root sits 10000 m below
                        // the origin and is kept alive across scene loads.
                        GameObject customPrefab = new GameObject("PrefabHammerPiece_" + bp.name);
                        customPrefab.transform.position = new Vector3(0, -10000, 0);
                        UnityEngine.Object.DontDestroyOnLoad(customPrefab);

                        // Both map entries are written before the piece is built, so a blueprint
                        // whose build throws further down is still listed and hashed even though
                        // no prefab is added.
                        m_loadedBlueprints[bp.name] = bp;
                        m_blueprintHashes[bp.name] = GetBlueprintHash(bp);

                        Piece piece = customPrefab.AddComponent<Piece>();
                        piece.m_name = bp.name;
                        piece.m_description = bp.description;
                        piece.m_category = GetBuildCategory(configCategory.Value);
                        piece.m_enabled = true;
                        // Requirements are the summed costs of all sub-pieces; see
                        // CalculateRequirements.
                        piece.m_resources = CalculateRequirements(bp);

                        CraftingStation foundStation = null;
                        Sprite foundIcon = null;
                        EffectList foundPlaceEffect = null;
                        Piece.UsageTagFlags foundUsage = 0;

                        // Merges data from the sub-pieces: usage flags are ORed, the first
                        // non-null icon and place effect are kept, and the crafting station is the
                        // first one found unless a later one's name contains "forge" or
                        // "stonecutter", in which case the last such station wins. Example:
                        // workbench, then forge, then stonecutter gives stonecutter.
                        foreach (var comp in bp.components)
                        {
                            GameObject p = ZNetScene.instance.GetPrefab(comp.prefabName);
                            if (p != null)
                            {
                                Piece sub = p.GetComponent<Piece>();
                                if (sub != null)
                                {
                                    foundUsage |= sub.m_usage;
                                    if (sub.m_craftingStation != null)
                                    {
                                        string stationName = sub.m_craftingStation.name.ToLower();
                                        if (foundStation == null || stationName.Contains("forge") || stationName.Contains("stonecutter"))
                                        {
                                            foundStation = sub.m_craftingStation;
                                        }
                                    }
                                    if (foundIcon == null && sub.m_icon != null)
                                    {
                                        foundIcon = sub.m_icon;
                                    }
                                    if (foundPlaceEffect == null && sub.m_placeEffect != null)
                                    {
                                        foundPlaceEffect = sub.m_placeEffect;
                                    }
                                }
                            }
                        }

                        // If no sub-piece reports any usage flags, HammerPiece and Repair are used
                        // so the piece still counts as a hammer piece.
                        if (foundUsage == 0)
                        {
                            foundUsage = Piece.UsageTagFlags.HammerPiece | Piece.UsageTagFlags.Repair;
                        }

                        // Every synthetic piece also carries the flag defined by
                        // BuildUi_Awake_Patch.
                        piece.m_usage = foundUsage | BuildUi_Awake_Patch.PrefabUsageFlag;
                        piece.m_craftingStation = foundStation;
                        piece.m_icon = foundIcon;
                        piece.m_placeEffect = foundPlaceEffect;
                        piece.m_canRotate = true;

                        try
                        {
                            // m_facing is set by reflection, with the enum value taken by name. A
                            // missing field or missing "Flat" name is swallowed and the default
                            // stays.
                            FieldInfo facingField = typeof(Piece).GetField("m_facing", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                            if (facingField != null)
                            {
                                object flatVal = Enum.Parse(facingField.FieldType, "Flat");
                                facingField.SetValue(piece, flatVal);
                            }
                        }
                        catch (Exception) { }

                        PrefabPieceSpawner spawner = customPrefab.AddComponent<PrefabPieceSpawner>();
                        // The spawner gets the same Blueprint instance that is stored in
                        // m_loadedBlueprints.
                        spawner.blueprint = bp;

                        // Each component gets a child of "Visual" at its stored pose relative to
                        // the anchor, so the root's pivot is where the lowest original piece's
                        // pivot was.
                        GameObject visualsContainer = new GameObject("Visual");
                        visualsContainer.transform.SetParent(customPrefab.transform, false);

                        foreach (var comp in bp.components)
                        {
                            GameObject subPrefab = ZNetScene.instance.GetPrefab(comp.prefabName);
                            if (subPrefab != null)
                            {
                                GameObject subVisual = new GameObject(comp.prefabName + "_Visual");
                                subVisual.transform.SetParent(visualsContainer.transform, false);
                                subVisual.transform.localPosition = new Vector3(comp.posX, comp.posY, comp.posZ);
                                subVisual.transform.localRotation = new Quaternion(comp.rotX, comp.rotY, comp.rotZ, comp.rotW);

                                CopyVisuals(subPrefab, subVisual);

                                // Extract snap points and populate
                                List<SnapPointInfo> extractedSnaps = new List<SnapPointInfo>();
                                // Snap points are gathered relative to the sub-prefab's root and
                                // then moved into the custom root: position = component position +
                                // component rotation × snap position, rotation = component
                                // rotation × snap rotation. Example: component at (2, 0, 0) yawed
                                // 90 degrees with a snap at (1, 0, 0) gives a snap at (2, 0, -1).
                                // They are made direct children of the root, not of "Visual".
                                FindSnapPointsRecursive(subPrefab.transform, subPrefab.transform, extractedSnaps);

                                Vector3 overallPos = new Vector3(comp.posX, comp.posY, comp.posZ);
                                Quaternion overallRot = new Quaternion(comp.rotX, comp.rotY, comp.rotZ, comp.rotW);

                                foreach (var snap in extractedSnaps)
                                {
                                    GameObject snapObj = new GameObject(snap.name);
                                    snapObj.tag = "snappoint";
                                    snapObj.layer = LayerMask.NameToLayer("piece"); // Snap points are usually in piece layer
                                    snapObj.transform.SetParent(customPrefab.transform, false);
                                    snapObj.transform.localPosition = overallPos + (overallRot * snap.localPosition);
                                    snapObj.transform.localRotation = overallRot * snap.localRotation;
                                }
                            }
                        }

                        // One solid box collider covering every renderer. Renderer bounds are in
                        // world space, but the root is unrotated and unscaled, so only the center
                        // needs converting and the size is used as it is.
                        UnityEngine.Renderer[] allRenderers = customPrefab.GetComponentsInChildren<UnityEngine.Renderer>();
                        if (allRenderers.Length > 0)
                        {
                            Bounds combinedBounds = allRenderers[0].bounds;
                            for (int i = 1; i < allRenderers.Length; i++)
                            {
                                combinedBounds.Encapsulate(allRenderers[i].bounds);
                            }

                            BoxCollider rootCollider = customPrefab.AddComponent<BoxCollider>();
                            rootCollider.center = customPrefab.transform.InverseTransformPoint(combinedBounds.center);
                            rootCollider.size = combinedBounds.size;
                        }

                        // Only the root's layer is set here; copied children keep their source
                        // layers.
                        customPrefab.layer = LayerMask.NameToLayer("piece");

                        // Falls back to the first sub-piece icon when rendering fails or finds no
                        // renderers.
                        Sprite renderedIcon = RenderPrefabIcon(customPrefab);
                        if (renderedIcon != null)
                        {
                            piece.m_icon = renderedIcon;
                        }
                        else
                        {
                            piece.m_icon = foundIcon;
                        }

                        m_customPrefabs.Add(customPrefab);

                        // The new prefab goes into every collected table, once each.
                        foreach (var table in tables)
                        {
                            if (table.m_pieces != null && !table.m_pieces.Contains(customPrefab))
                            {
                                table.m_pieces.Add(customPrefab);
                            }
                        }

                        Debug.Log("[PrefabHammer] Registered custom piece: " + bp.name);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError("[PrefabHammer] Error registering custom piece from file " + file + ": " + ex.Message);
                    }
                }

                // After all files are loaded: add the new recipes, refresh the player's list, then
                // call each table's UpdateAvailable with the player's private m_knownRecipes set
                // and the no-cost cheat state.
                if (Player.m_localPlayer != null)
                {
                    AddCustomRecipesToPlayer(Player.m_localPlayer);
                    RefreshPlayerAvailablePieces(Player.m_localPlayer);
                }

                foreach (var table in tables)
                {
                    if (table != null && Player.m_localPlayer != null)
                    {
                        var knownRecipesField = typeof(Player).GetField("m_knownRecipes", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        var knownRecipes = knownRecipesField != null ? knownRecipesField.GetValue(Player.m_localPlayer) as HashSet<string> : null;
                        table.UpdateAvailable(knownRecipes, Player.m_localPlayer, false, Player.m_localPlayer.NoCostCheat());
                    }
                }
            }
        }

        /// <summary>
        /// Pose of a tagged snap point relative to the root of the prefab it was found in.
        /// </summary>
        private struct SnapPointInfo
        {
            public string name;
            public Vector3 localPosition;
            public Quaternion localRotation;
        }

        /// <summary>
        /// Walks the hierarchy depth first. For each transform tagged "snappoint" it composes its
        /// local pose with each parent's local position and rotation up to, but not including,
        /// root; scale is not applied. Example: a snap at (0, 1, 0) under an unrotated child at (2,
        /// 0, 0) gives (2, 1, 0).
        /// </summary>
        private static void FindSnapPointsRecursive(Transform current, Transform root, List<SnapPointInfo> results)
        {
            if (current.CompareTag("snappoint"))
            {
                // Calculate local transform relative to root
                Vector3 localPos = current.localPosition;
                Quaternion localRot = current.localRotation;

                Transform parent = current.parent;
                while (parent != null && parent != root)
                {
                    localPos = parent.localPosition + (parent.localRotation * localPos);
                    localRot = parent.localRotation * localRot;
                    parent = parent.parent;
                }

                results.Add(new SnapPointInfo
                {
                    name = current.name,
                    localPosition = localPos,
                    localRotation = localRot
                });
            }

            for (int i = 0; i < current.childCount; i++)
            {
                FindSnapPointsRecursive(current.GetChild(i), root, results);
            }
        }

        /// <summary>
        /// True for a missing transform, for a name containing any of the listed substrings
        /// (case-insensitive), or for a transform that is one of the WearNTear variant roots.
        /// </summary>
        private static bool ShouldSkipVisual(Transform transform, WearNTear wnt)
        {
            if (transform == null || transform.gameObject == null) return true;

            string nameLower = transform.gameObject.name.ToLower();

            // Hide snow overlays and worn/broken/damaged variant light sources or VFX spawned by WearNTear
            if (nameLower.Contains("snow") ||
                nameLower.Contains("worn") ||
                nameLower.Contains("broken") ||
                nameLower.Contains("destroyed") ||
                nameLower.Contains("damaged") ||
                nameLower.Contains("wet") ||
                nameLower.Contains("ashdamage") ||
                nameLower.Contains("lavadamage"))
            {
                return true;
            }

            // Also skip if it matches any of the WearNTear variant root references
            if (wnt != null)
            {
                if (wnt.m_snow != null && transform == wnt.m_snow.transform) return true;
                if (wnt.m_snowWorn != null && transform == wnt.m_snowWorn.transform) return true;
                if (wnt.m_snowBroken != null && transform == wnt.m_snowBroken.transform) return true;
                if (wnt.m_worn != null && transform == wnt.m_worn.transform) return true;
                if (wnt.m_broken != null && transform == wnt.m_broken.transform) return true;
                if (wnt.m_wet != null && transform == wnt.m_wet.transform) return true;
            }

            return false;
        }

        /// <summary>
        /// Rebuilds source's look under target, recursing through children: tag, layer, mesh,
        /// shared materials, renderer enabled state, and box, capsule and sphere colliders, the
        /// colliders always as triggers. Other collider types and components are not copied.
        /// Children get the same local position, rotation, scale and active state.
        /// </summary>
        private static void CopyVisuals(GameObject source, GameObject target)
        {
            if (source == null || target == null) return;

            // At this level no WearNTear is passed, so only the name test applies to the object
            // itself; each child is tested against its parent's WearNTear.
            if (ShouldSkipVisual(source.transform, null)) return;

            try
            {
                // Tag assignment is wrapped in try because Unity throws when a tag is not defined
                // in the running project.
                if (!string.IsNullOrEmpty(source.tag))
                {
                    target.tag = source.tag;
                }
            }
            catch (System.Exception) { }

            target.layer = source.layer;

            MeshFilter sourceMf = source.GetComponent<MeshFilter>();
            if (sourceMf != null)
            {
                MeshFilter targetMf = target.AddComponent<MeshFilter>();
                targetMf.sharedMesh = sourceMf.sharedMesh;
            }

            MeshRenderer sourceMr = source.GetComponent<MeshRenderer>();
            if (sourceMr != null)
            {
                MeshRenderer targetMr = target.AddComponent<MeshRenderer>();
                targetMr.sharedMaterials = sourceMr.sharedMaterials;
                targetMr.enabled = sourceMr.enabled;
            }

            // Copy colliders
            var sourceColliders = source.GetComponents<Collider>();
            foreach (var col in sourceColliders)
            {
                if (col == null) continue;
                if (col is BoxCollider bc)
                {
                    var tc = target.AddComponent<BoxCollider>();
                    tc.center = bc.center;
                    tc.size = bc.size;
                    tc.isTrigger = true;
                }
                else if (col is CapsuleCollider cc)
                {
                    var tc = target.AddComponent<CapsuleCollider>();
                    tc.center = cc.center;
                    tc.radius = cc.radius;
                    tc.height = cc.height;
                    tc.direction = cc.direction;
                    tc.isTrigger = true;
                }
                else if (col is SphereCollider sc)
                {
                    var tc = target.AddComponent<SphereCollider>();
                    tc.center = sc.center;
                    tc.radius = sc.radius;
                    tc.isTrigger = true;
                }
            }

            WearNTear wnt = source.GetComponent<WearNTear>();

            for (int i = 0; i < source.transform.childCount; i++)
            {
                Transform child = source.transform.GetChild(i);
                if (child == null) continue;

                if (ShouldSkipVisual(child, wnt)) continue;

                GameObject childObj = new GameObject(child.name);
                childObj.transform.SetParent(target.transform, false);
                childObj.transform.localPosition = child.localPosition;
                childObj.transform.localRotation = child.localRotation;
                childObj.transform.localScale = child.localScale;

                // Mirrors activeSelf so copies of hidden parts stay hidden.
                childObj.SetActive(child.gameObject.activeSelf);

                CopyVisuals(child.gameObject, childObj);
            }
        }

        /// <summary>
        /// Renders a 128×128 icon with a clear background. A throwaway visual copy is placed at
        /// (-1000, -1000, -1000) and framed by its combined renderer bounds, with a temporary
        /// camera and directional light. Everything temporary is destroyed before returning, on the
        /// error path too. Returns null if there is nothing to render.
        /// </summary>
        private static Sprite RenderPrefabIcon(GameObject prefab)
        {
            if (prefab == null) return null;

            GameObject renderRoot = null;
            try
            {
                renderRoot = new GameObject("RenderRoot");
                renderRoot.transform.position = new Vector3(-1000, -1000, -1000);

                GameObject clone = new GameObject("VisualCopy");
                clone.transform.SetParent(renderRoot.transform, false);

                CopyVisuals(prefab, clone);

                Bounds combinedBounds = new Bounds(Vector3.zero, Vector3.zero);
                bool hasRenderers = false;
                UnityEngine.Renderer[] renderers = clone.GetComponentsInChildren<UnityEngine.Renderer>();
                foreach (var renderer in renderers)
                {
                    if (!hasRenderers)
                    {
                        combinedBounds = renderer.bounds;
                        hasRenderers = true;
                    }
                    else
                    {
                        combinedBounds.Encapsulate(renderer.bounds);
                    }
                }

                if (!hasRenderers)
                {
                    UnityEngine.Object.DestroyImmediate(renderRoot);
                    return null;
                }

                GameObject camObj = new GameObject("RenderCamera");
                camObj.transform.SetParent(renderRoot.transform, false);
                Camera cam = camObj.AddComponent<Camera>();
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
                cam.fieldOfView = 30f;
                cam.nearClipPlane = 0.1f;
                cam.farClipPlane = 100f;

                Vector3 center = combinedBounds.center;
                // The camera sits along (1, 0.8, -1), three bound half-diagonals from the center.
                // Example: extents magnitude 2 puts it 6 units away. Anything under 0.1 is treated
                // as 1, giving 3 units.
                float maxDim = combinedBounds.extents.magnitude;
                if (maxDim < 0.1f) maxDim = 1f;
                Vector3 camDir = new Vector3(1f, 0.8f, -1f).normalized; 
                camObj.transform.position = center + camDir * (maxDim * 3f);
                camObj.transform.LookAt(center);

                GameObject lightObj = new GameObject("RenderLight");
                lightObj.transform.SetParent(renderRoot.transform, false);
                Light light = lightObj.AddComponent<Light>();
                light.type = LightType.Directional;
                light.intensity = 1.5f;
                lightObj.transform.rotation = Quaternion.Euler(50f, -30f, 0f);

                int size = 128;
                RenderTexture rt = new RenderTexture(size, size, 24, RenderTextureFormat.ARGB32);
                cam.targetTexture = rt;

                Texture2D icon = new Texture2D(size, size, TextureFormat.RGBA32, false);
                RenderTexture oldRT = RenderTexture.active;
                // ReadPixels copies from whatever RenderTexture is active, so rt must be made
                // active around Render and ReadPixels, and the previous active texture is restored
                // afterwards.
                RenderTexture.active = rt;
                cam.Render();
                icon.ReadPixels(new Rect(0, 0, size, size), 0, 0);
                icon.Apply();
                RenderTexture.active = oldRT;

                cam.targetTexture = null;
                rt.Release();
                UnityEngine.Object.DestroyImmediate(rt);
                UnityEngine.Object.DestroyImmediate(renderRoot);

                // The sprite covers the whole texture with a centered pivot and 100 pixels per
                // unit.
                return Sprite.Create(icon, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
            }
            catch (Exception ex)
            {
                Debug.LogError("[PrefabHammer] Error rendering prefab icon: " + ex.Message);
                if (renderRoot != null)
                {
                    UnityEngine.Object.DestroyImmediate(renderRoot);
                }
                return null;
            }
        }

        /// <summary>
        /// Adds up each sub-piece's resource amounts by resource item name, then turns each total
        /// into a recoverable requirement with no per-level cost. Example: three components needing
        /// 2 of item A plus one needing 1 of A and 4 of B gives A 7 and B 4. Sub-prefabs unknown to
        /// ZNetScene, and items unknown to ObjectDB, add nothing.
        /// </summary>
        private static Piece.Requirement[] CalculateRequirements(Blueprint bp)
        {
            Dictionary<string, int> reqMap = new Dictionary<string, int>();

            foreach (var comp in bp.components)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(comp.prefabName);
                if (prefab == null) continue;

                Piece sub = prefab.GetComponent<Piece>();
                if (sub == null || sub.m_resources == null) continue;

                foreach (var req in sub.m_resources)
                {
                    if (req.m_resItem == null) continue;

                    string resName = req.m_resItem.name;
                    int amount = req.m_amount;

                    if (reqMap.ContainsKey(resName))
                    {
                        reqMap[resName] += amount;
                    }
                    else
                    {
                        reqMap[resName] = amount;
                    }
                }
            }

            List<Piece.Requirement> list = new List<Piece.Requirement>();
            foreach (var kv in reqMap)
            {
                GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(kv.Key);
                if (itemPrefab != null)
                {
                    ItemDrop itemDrop = itemPrefab.GetComponent<ItemDrop>();
                    if (itemDrop != null)
                    {
                        Piece.Requirement r = new Piece.Requirement();
                        r.m_resItem = itemDrop;
                        r.m_amount = kv.Value;
                        r.m_amountPerLevel = 0;
                        r.m_recover = true;
                        list.Add(r);
                    }
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Writes fixed-layout JSON by hand: every number has four decimals in invariant culture,
        /// each component is an object on its own lines, and objects are separated by "}," — the
        /// layout DeserializeBlueprint depends on. Example: 1.23456 is written as 1.2346, so saving
        /// and reloading rounds every value to 0.0001.
        /// </summary>
        public static string SerializeBlueprint(Blueprint bp)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("{\n");
            sb.Append("  \"name\": \"" + EscapeJson(bp.name) + "\",\n");
            sb.Append("  \"description\": \"" + EscapeJson(bp.description) + "\",\n");
            sb.Append("  \"components\": [\n");

            for (int i = 0; i < bp.components.Length; i++)
            {
                BlueprintComponent comp = bp.components[i];
                sb.Append("    {\n");
                sb.Append("      \"prefabName\": \"" + EscapeJson(comp.prefabName) + "\",\n");
                sb.Append("      \"posX\": " + comp.posX.ToString("F4", System.Globalization.CultureInfo.InvariantCulture) + ",\n");
                sb.Append("      \"posY\": " + comp.posY.ToString("F4", System.Globalization.CultureInfo.InvariantCulture) + ",\n");
                sb.Append("      \"posZ\": " + comp.posZ.ToString("F4", System.Globalization.CultureInfo.InvariantCulture) + ",\n");
                sb.Append("      \"rotX\": " + comp.rotX.ToString("F4", System.Globalization.CultureInfo.InvariantCulture) + ",\n");
                sb.Append("      \"rotY\": " + comp.rotY.ToString("F4", System.Globalization.CultureInfo.InvariantCulture) + ",\n");
                sb.Append("      \"rotZ\": " + comp.rotZ.ToString("F4", System.Globalization.CultureInfo.InvariantCulture) + ",\n");
                sb.Append("      \"rotW\": " + comp.rotW.ToString("F4", System.Globalization.CultureInfo.InvariantCulture) + "\n");
                sb.Append("    }");
                if (i < bp.components.Length - 1)
                {
                    sb.Append(",");
                }
                sb.Append("\n");
            }

            sb.Append("  ]\n");
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// Not a general JSON parser. It takes the text between the first "[" after the components
        /// key and the last "]" in the string, splits it on "},", and reads each field with a key
        /// search. Missing keys give an empty string or 0. It never returns null, and an input with
        /// no components gives an empty array.
        /// </summary>
        public static Blueprint DeserializeBlueprint(string json)
        {
            Blueprint bp = new Blueprint();

            // The search key includes the opening quote, so "prefabName" inside a component cannot
            // match the "name" key.
            bp.name = ExtractJsonString(json, "name");
            bp.description = ExtractJsonString(json, "description");

            List<BlueprintComponent> comps = new List<BlueprintComponent>();

            int startIdx = json.IndexOf("\"components\"");
            if (startIdx != -1)
            {
                int bracketStart = json.IndexOf("[", startIdx);
                int bracketEnd = json.LastIndexOf("]");
                if (bracketStart != -1 && bracketEnd != -1 && bracketEnd > bracketStart)
                {
                    string componentsJson = json.Substring(bracketStart + 1, bracketEnd - bracketStart - 1);
                    string[] items = componentsJson.Split(new string[] { "}," }, StringSplitOptions.None);

                    foreach (string item in items)
                    {
                        // The split leaves the closing brace on the last object only; TrimEnd
                        // removes it, and blank pieces are skipped.
                        string itemStr = item.Trim().TrimEnd('}');
                        if (string.IsNullOrEmpty(itemStr)) continue;

                        BlueprintComponent comp = new BlueprintComponent();
                        comp.prefabName = ExtractJsonString(itemStr, "prefabName");
                        comp.posX = ExtractJsonFloat(itemStr, "posX");
                        comp.posY = ExtractJsonFloat(itemStr, "posY");
                        comp.posZ = ExtractJsonFloat(itemStr, "posZ");
                        comp.rotX = ExtractJsonFloat(itemStr, "rotX");
                        comp.rotY = ExtractJsonFloat(itemStr, "rotY");
                        comp.rotZ = ExtractJsonFloat(itemStr, "rotZ");
                        comp.rotW = ExtractJsonFloat(itemStr, "rotW");

                        comps.Add(comp);
                    }
                }
            }

            bp.components = comps.ToArray();
            return bp;
        }

        /// <summary>
        /// Backslashes are escaped before quotes. The other order would double the backslash added
        /// in front of each quote. Example: a"b becomes a\"b.
        /// </summary>
        private static string EscapeJson(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Finds the first occurrence of "key": and returns the text between the next two double
        /// quotes, or an empty string when either is missing.
        /// </summary>
        private static string ExtractJsonString(string json, string key)
        {
            string searchKey = "\"" + key + "\":";
            int keyIdx = json.IndexOf(searchKey);
            if (keyIdx == -1) return "";

            int valStart = json.IndexOf("\"", keyIdx + searchKey.Length);
            if (valStart == -1) return "";

            int valEnd = json.IndexOf("\"", valStart + 1);
            if (valEnd == -1) return "";

            return json.Substring(valStart + 1, valEnd - valStart - 1);
        }

            /// <summary>
            /// Reads from just after "key": up to the next comma, newline, carriage return or
            /// closing brace, trims, and parses in invariant culture; 0 on any failure. Example:
            /// "posX": 1.2500, gives 1.25.
            /// </summary>
            private static float ExtractJsonFloat(string json, string key)
            {
                string searchKey = "\"" + key + "\":";
                int keyIdx = json.IndexOf(searchKey);
                if (keyIdx == -1) return 0f;

                int valStart = keyIdx + searchKey.Length;
                int commaIdx = json.IndexOfAny(new char[] { ',', '\n', '}', '\r' }, valStart);

                string valStr;
                if (commaIdx == -1)
                {
                    valStr = json.Substring(valStart).Trim();
                }
                else
                {
                    valStr = json.Substring(valStart, commaIdx - valStart).Trim();
                }

                if (float.TryParse(valStr, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float result))
                {
                    return result;
                }

                return 0f;
            }

        /// <summary>
        /// Checks a BepInEx shortcut by hand. A main key that is itself a modifier is swapped with
        /// the first non-modifier key in the modifier list, so the ordinary key becomes the press
        /// trigger. Example: main LeftShift with modifier K triggers on pressing K while Shift is
        /// held. Left and right Ctrl, Shift and Alt are interchangeable. Extra held keys are not
        /// rejected, and a main key of None never matches.
        /// </summary>
        private static bool IsShortcutDown(BepInEx.Configuration.KeyboardShortcut shortcut)
        {
            KeyCode primary = shortcut.MainKey;
            if (primary == KeyCode.None) return false;

            List<KeyCode> modifiers = new List<KeyCode>(shortcut.Modifiers);

            if ((primary == KeyCode.LeftControl || primary == KeyCode.RightControl ||
                             primary == KeyCode.LeftShift || primary == KeyCode.RightShift ||
                         primary == KeyCode.LeftAlt || primary == KeyCode.RightAlt) && modifiers.Count > 0)
            {
                int nonModIdx = modifiers.FindIndex(k => k != KeyCode.LeftControl && k != KeyCode.RightControl && 
                                                                                                              k != KeyCode.LeftShift && k != KeyCode.RightShift && 
                                                                                                          k != KeyCode.LeftAlt && k != KeyCode.RightAlt);
                if (nonModIdx >= 0)
                {
                    KeyCode swap = modifiers[nonModIdx];
                    modifiers[nonModIdx] = primary;
                    primary = swap;
                }
            }

            if (!UnityEngine.Input.GetKeyDown(primary)) return false;

            foreach (KeyCode mod in modifiers)
            {
                if (mod == KeyCode.LeftControl || mod == KeyCode.RightControl)
                {
                    if (!UnityEngine.Input.GetKey(KeyCode.LeftControl) && !UnityEngine.Input.GetKey(KeyCode.RightControl)) return false;
                }
                else if (mod == KeyCode.LeftShift || mod == KeyCode.RightShift)
                {
                    if (!UnityEngine.Input.GetKey(KeyCode.LeftShift) && !UnityEngine.Input.GetKey(KeyCode.RightShift)) return false;
                }
                else if (mod == KeyCode.LeftAlt || mod == KeyCode.RightAlt)
                {
                    if (!UnityEngine.Input.GetKey(KeyCode.LeftAlt) && !UnityEngine.Input.GetKey(KeyCode.RightAlt)) return false;
                }
                else
                {
                    if (!UnityEngine.Input.GetKey(mod)) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Calls the player's TakeInput method by reflection on every call; false if the method
        /// cannot be found.
        /// </summary>
        private static bool TakeInput(Player player)
        {
            if (player == null) return false;

            MethodInfo method = typeof(Player).GetMethod("TakeInput", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null)
            {
                return (bool)method.Invoke(player, null);
            }
            return false;
        }

        /// <summary>
        /// Reads the private m_rightItem field by reflection; null when the player or field is
        /// missing.
        /// </summary>
        private static ItemDrop.ItemData GetRightItem(Player player)
        {
            if (player == null) return null;

            FieldInfo field = typeof(Player).GetField("m_rightItem", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null)
            {
                return (ItemDrop.ItemData)field.GetValue(player);
            }
            return null;
        }

        /// <summary>
        /// Any right-hand item with a build piece table counts when its item name or table name
        /// contains "hammer" ignoring case, or its item name equals the literal below. Any tool
        /// passing those name tests counts as a hammer.
        /// </summary>
        public static bool IsHoldingHammer(Player player)
        {
            if (player == null) return false;
            ItemDrop.ItemData rightItem = GetRightItem(player);
            if (rightItem == null) return false;

            if (rightItem.m_shared == null || rightItem.m_shared.m_buildPieces == null) return false;

            string itemName = rightItem.m_shared.m_name != null ? rightItem.m_shared.m_name.ToLower() : "";
            string tableName = rightItem.m_shared.m_buildPieces.name != null ? rightItem.m_shared.m_buildPieces.name.ToLower() : "";

            return itemName.Contains("hammer") || tableName.Contains("hammer") || itemName == "$item_hammer";
        }

        /// <summary>
        /// Invokes the player's UpdateAvailablePiecesList by reflection so newly added or removed
        /// custom pieces show up. Nested calls are blocked by the guard, and failures are only
        /// logged.
        /// </summary>
        public static void RefreshPlayerAvailablePieces(Player player)
        {
            if (player == null || m_isRefreshingAvailablePieces) return;
            try
            {
                m_isRefreshingAvailablePieces = true;
                MethodInfo method = typeof(Player).GetMethod("UpdateAvailablePiecesList", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method != null)
                {
                    method.Invoke(player, null);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[PrefabHammer] Could not refresh player available pieces list: " + ex.Message);
            }
            finally
            {
                m_isRefreshingAvailablePieces = false;
            }
        }

        /// <summary>
        /// The player's active build piece table, read from its private field.
        /// </summary>
        public static PieceTable GetBuildPieces(Player player)
        {
            if (player == null) return null;

            FieldInfo field = typeof(Player).GetField("m_buildPieces", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null)
            {
                return (PieceTable)field.GetValue(player);
            }
            return null;
        }

        /// <summary>
        /// The piece under the crosshair, read from the player's private m_hoveringPiece field.
        /// </summary>
        public static Piece GetHoveringPiece(Player player)
        {
            if (player == null) return null;

            FieldInfo field = typeof(Player).GetField("m_hoveringPiece", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null)
            {
                return (Piece)field.GetValue(player);
            }
            return null;
        }

        /// <summary>
        /// Returns the game's static s_allPieces list read by reflection, or a new empty list when
        /// that field is missing, in which case a radius save finds nothing.
        /// </summary>
        private static List<Piece> GetAllPieces()
        {
            FieldInfo field = typeof(Piece).GetField("s_allPieces", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null)
            {
                return (List<Piece>)field.GetValue(null);
            }
            return new List<Piece>();
        }

        /// <summary>
        /// Returns the chat's m_input field as a plain object. GetChatText and SetChatText reach
        /// its "text" property by reflection, so they work whatever input field type the chat uses.
        /// </summary>
        public static object GetInputField(Chat chat)
        {
            if (chat == null) return null;
            FieldInfo field = typeof(Chat).GetField("m_input", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null)
            {
                return field.GetValue(chat);
            }
            return null;
        }

        public static string GetChatText(Chat chat)
        {
            object input = GetInputField(chat);
            if (input == null) return null;

            PropertyInfo prop = input.GetType().GetProperty("text");
            if (prop != null)
            {
                return (string)prop.GetValue(input, null);
            }
            return null;
        }

        public static void SetChatText(Chat chat, string text)
        {
            object input = GetInputField(chat);
            if (input == null) return;

            PropertyInfo prop = input.GetType().GetProperty("text");
            if (prop != null)
            {
                prop.SetValue(input, text, null);
            }
        }

        /// <summary>
        /// Logs local and world position and Euler rotation for t and every descendant, with nested
        /// children indented two spaces per level.
        /// </summary>
        public static void DumpHierarchy(Transform t, string label, string indent = "")
        {
            Debug.Log("[PrefabHammer] " + label + " " + indent + t.name +
                                    " | localPos=" + t.localPosition.ToString("F3") +
                                    " | localRot=" + t.localRotation.eulerAngles.ToString("F1") +
                      " | worldPos=" + t.position.ToString("F3") +
                    " | worldRot=" + t.rotation.eulerAngles.ToString("F1"));
            for (int i = 0; i < t.childCount; i++)
            {
                DumpHierarchy(t.GetChild(i), label, indent + "  ");
            }
        }

        /// <summary>
        /// Ignores null or empty piece lists. It appends the record, then trims the oldest entries
        /// to the configured limit, clamped to 1–20, or 5 when the config is not bound yet.
        /// Example: with a limit of 5, the sixth placement pushes out the first.
        /// </summary>
        public static void AddPlacementRecord(string name, List<ZNetView> pieces, bool wasFreeBuild = false)
        {
            if (pieces == null || pieces.Count == 0) return;

            PlacementRecord record = new PlacementRecord();
            record.blueprintName = name;
            record.pieceCount = pieces.Count;
            record.timestamp = Time.time;
            record.pieces = pieces;
            record.wasFreeBuild = wasFreeBuild;

            m_placementHistory.Add(record);

            int maxHistory = 5;
            if (configMaxUndoHistory != null)
            {
                maxHistory = Mathf.Clamp(configMaxUndoHistory.Value, 1, 20);
            }

            while (m_placementHistory.Count > maxHistory)
            {
                m_placementHistory.RemoveAt(0);
            }
        }

        /// <summary>
        /// Removes the record from the history before doing anything else, so a placement can only
        /// be undone once even if later steps throw. For each still-valid view it may drop
        /// resources, plays the destroyed effect, moves container contents into crates, claims and
        /// destroys the ZDO, and destroys the object. Only valid views are counted as removed.
        /// </summary>
        public static void UndoPlacement(int index)
        {
            if (index < 0 || index >= m_placementHistory.Count) return;

            PlacementRecord record = m_placementHistory[index];
            m_placementHistory.RemoveAt(index);

            if (record == null) return;

            Debug.Log($"[PrefabHammer] UndoPlacement: blueprintName={record.blueprintName}, wasFreeBuild={record.wasFreeBuild}, pieces={(record.pieces != null ? record.pieces.Count : 0)}");

            int removedCount = 0;
            Player player = Player.m_localPlayer;
            bool isFreeBuild = (player != null && player.NoCostCheat()) || 
                             (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost));
            // Resources drop only when the placement was not free build and the player is not in
            // free build now. Example: placed normally and undone with the no-cost cheat on,
            // nothing drops.
            bool dropResources = !record.wasFreeBuild && !isFreeBuild;

            if (record.pieces != null)
            {
                foreach (var view in record.pieces)
                {
                    if (view != null && view.gameObject != null && view.IsValid())
                    {
                        if (dropResources)
                        {
                            try
                            {
                                Piece p = view.gameObject.GetComponent<Piece>();
                                if (p != null)
                                {
                                    if (view.GetZDO() != null)
                                    {
                                        // Moves the object to the position stored in its ZDO
                                        // before DropResources runs, so anything that method does
                                        // with the transform happens at the networked position.
                                        view.gameObject.transform.position = view.GetZDO().GetPosition();
                                    }
                                    p.DropResources();
                                }
                            }
                            catch (Exception ex)
                            {
                                Debug.LogWarning("[PrefabHammer] Failed to drop resources for piece: " + ex.Message);
                            }
                        }

                        try
                        {
                            WearNTear wnt = view.gameObject.GetComponent<WearNTear>();
                            if (wnt != null && wnt.m_destroyedEffect != null)
                            {
                                wnt.m_destroyedEffect.Create(view.gameObject.transform.position, view.gameObject.transform.rotation);
                            }
                        }
                        catch (Exception ex)
                        {
                            Debug.LogWarning("[PrefabHammer] Failed to play destroy effect: " + ex.Message);
                        }

                        // Contents are moved out before the container is destroyed; otherwise they
                        // would be lost with it.
                        Container container = view.gameObject.GetComponentInChildren<Container>();
                        if (container != null)
                        {
                            DropContainerItemsInCrates(container);
                        }

                        if (view.GetZDO() != null)
                        {
                            try
                            {
                                // Ownership is claimed first so this client owns the ZDO when it
                                // destroys it. A failure here is logged, and the object is still
                                // destroyed below.
                                view.ClaimOwnership();
                                if (ZDOMan.instance != null)
                                {
                                    ZDOMan.instance.DestroyZDO(view.GetZDO());
                                }
                            }
                            catch (Exception ex)
                            {
                                Debug.LogWarning("[PrefabHammer] Failed to claim and destroy ZDO directly: " + ex.Message);
                            }
                        }

                        ZNetScene.instance.Destroy(view.gameObject);
                        removedCount++;
                    }
                }
            }

            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Undid " + record.blueprintName + " (" + removedCount + " pieces removed)");
            }
            else
            {
                Debug.Log("[PrefabHammer] Undid " + record.blueprintName + " (" + removedCount + " pieces removed)");
            }
        }

        /// <summary>
        /// Invokes Container's Save method by reflection after items were moved in or out; failures
        /// are only logged.
        /// </summary>
        private static void SaveContainer(Container c)
        {
            if (c == null) return;
            try
            {
                MethodInfo saveMethod = typeof(Container).GetMethod("Save", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (saveMethod != null)
                {
                    saveMethod.Invoke(c, null);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[PrefabHammer] Error saving container: " + ex.Message);
            }
        }

        /// <summary>
        /// Moves a container's items into spawned CargoCrate containers, stacking each crate 0.4 m
        /// above the last, starting 0.5 m above the container (y+0.5, y+0.9, y+1.3 …). It stops
        /// when the source is empty, after 10 crates, or when a crate takes nothing. Without the
        /// crate prefab it falls back to Container's DropAllItems, with the destroyed-loot prefab
        /// when both it and that overload exist.
        /// </summary>
        private static void DropContainerItemsInCrates(Container container)
        {
            if (container == null || container.GetInventory() == null || container.GetInventory().NrOfItems() == 0) return;

            try
            {
                GameObject cratePrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("CargoCrate") : null;
                if (cratePrefab != null)
                {
                    Vector3 pos = container.transform.position;
                    Inventory inv = container.GetInventory();
                    // The list is a snapshot, so moving items out of the inventory does not change
                    // the collection being looped over.
                    List<ItemDrop.ItemData> itemsToTake = new List<ItemDrop.ItemData>(inv.GetAllItems());
                    int cratesSpawned = 0;

                    while (itemsToTake.Count > 0 && cratesSpawned < 10)
                    {
                        Vector3 spawnPos = new Vector3(pos.x, pos.y + 0.5f + (cratesSpawned * 0.4f), pos.z);
                        GameObject spawnedCrate = UnityEngine.Object.Instantiate(cratePrefab, spawnPos, Quaternion.identity);
                        Container spawnedContainer = spawnedCrate.GetComponent<Container>();
                        if (spawnedContainer == null)
                        {
                            UnityEngine.Object.Destroy(spawnedCrate);
                            break;
                        }

                        Inventory crateInv = spawnedContainer.GetInventory();
                        List<ItemDrop.ItemData> movedItems = new List<ItemDrop.ItemData>();

                        foreach (var item in itemsToTake)
                        {
                            int originalStack = item.m_stack;
                            crateInv.MoveItemToThis(inv, item);
                            // An item counts as moved when it left the source or its stack shrank,
                            // which covers crates that can only take part of a stack.
                            if (!inv.ContainsItem(item) || item.m_stack < originalStack)
                            {
                                movedItems.Add(item);
                            }
                        }

                        SaveContainer(spawnedContainer);
                        cratesSpawned++;

                        // The snapshot is rebuilt from what is left so the next crate only tries
                        // leftover items.
                        itemsToTake.Clear();
                        itemsToTake.AddRange(inv.GetAllItems());

                        // A crate that took nothing means no further crate would either, so the
                        // loop ends instead of spawning up to the limit.
                        if (movedItems.Count == 0)
                        {
                            break;
                        }
                    }

                    SaveContainer(container);
                    Debug.Log("[PrefabHammer] Spawned " + cratesSpawned + " CargoCrate(s) and dropped all items from container at " + pos);
                }
                else
                {
                    if (container.m_destroyedLootPrefab != null)
                    {
                        MethodInfo dropMeth = typeof(Container).GetMethod("DropAllItems", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(GameObject) }, null);
                        if (dropMeth != null)
                        {
                            dropMeth.Invoke(container, new object[] { container.m_destroyedLootPrefab });
                        }
                        else
                        {
                            MethodInfo dropMethNoArgs = typeof(Container).GetMethod("DropAllItems", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                            if (dropMethNoArgs != null)
                            {
                                dropMethNoArgs.Invoke(container, null);
                            }
                        }
                    }
                    else
                    {
                        MethodInfo dropMethNoArgs = typeof(Container).GetMethod("DropAllItems", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                        if (dropMethNoArgs != null)
                        {
                            dropMethNoArgs.Invoke(container, null);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[PrefabHammer] Failed to drop container items during undo: " + ex.Message);
            }
        }

        public static bool SaveCurrentCombo(string customName = null)
        {
            // An explicit name overrides the one from the save tab. Both are trimmed, so "   "
            // counts as empty and is refused with a message.
            string name = (customName ?? m_newPrefabName).Trim();
            if (string.IsNullOrEmpty(name))
            {
                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Cannot save: name is empty.");
                }
                return false;
            }

            float radius = configRadius.Value;
            // Uses the configured radius, the anchor from OpenSaveTab and the live selection set;
            // a non-empty selection takes priority inside SaveModularPrefab.
            bool success = SaveModularPrefab(name, radius, m_targetAnchorPiece, m_selectedPieces);

            if (success)
            {
                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Saved custom piece: " + name + "!");
                }
                // On success the recipe flag is reset and the selection cleared before the full
                // reload, so the new piece gets a recipe and the saved pieces are no longer
                // highlighted.
                m_recipesAddedToLocalPlayer = false;
                ClearSelection();
                RegisterCustomPieces();
                return true;
            }
            else
            {
                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Failed to save combo.");
                }
                return false;
            }
        }

        private static void SaveAndClose()
        {
            m_showManagerGui = false;
            SaveCurrentCombo();
        }

        /// <summary>
        /// Deletes name.json and reloads all pieces from disk. A missing file does nothing and
        /// shows no message, and any error is logged.
        /// </summary>
        public static void DeletePrefab(string name)
        {
            try
            {
                string path = Path.Combine(GetBlueprintsDir(), name + ".json");
                if (File.Exists(path))
                {
                    File.Delete(path);
                    if (Player.m_localPlayer != null)
                    {
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Deleted custom prefab: " + name);
                    }
                    else
                    {
                        Debug.Log("[PrefabHammer] Deleted custom prefab: " + name);
                    }
                    RegisterCustomPieces();
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[PrefabHammer] Error deleting prefab " + name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Adds each custom piece's m_name, which is the blueprint name, to the player's private
        /// m_knownRecipes set, skipping names already present. The done flag is set only when at
        /// least one custom prefab exists, so Update keeps retrying until one does.
        /// </summary>
        public static void AddCustomRecipesToPlayer(Player player)
        {
            if (player == null) return;
            try
            {
                FieldInfo knownRecipesField = typeof(Player).GetField("m_knownRecipes", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (knownRecipesField == null) return;

                HashSet<string> knownRecipes = knownRecipesField.GetValue(player) as HashSet<string>;
                if (knownRecipes == null) return;

                foreach (var customPrefab in m_customPrefabs)
                {
                    if (customPrefab == null) continue;
                    Piece piece = customPrefab.GetComponent<Piece>();
                    if (piece != null && !string.IsNullOrEmpty(piece.m_name))
                    {
                        if (!knownRecipes.Contains(piece.m_name))
                        {
                            knownRecipes.Add(piece.m_name);
                            Debug.Log("[PrefabHammer] Added custom piece to known recipes: " + piece.m_name);
                        }
                    }
                }

                if (m_customPrefabs.Count > 0)
                {
                    m_recipesAddedToLocalPlayer = true;
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[PrefabHammer] Error adding custom recipes to player: " + ex.Message);
            }
        }

        /// <summary>
        /// Same as AddCustomRecipesToPlayer for the given player.
        /// </summary>
        public static void CheckAndUnlockAvailablePrefabs(Player player, bool showBanner = false)
        {
            AddCustomRecipesToPlayer(player);
        }

        /// <summary>
        /// Diagnostic scan around the world origin. Colliders are grouped by their ZNetView object,
        /// or else their root, so one object with several colliders is counted once. Item drops are
        /// keyed by item name and stack, pieces by piece name and prefab name, and anything else by
        /// prefab name. Objects whose pivot is within 1 m of the origin are counted separately.
        /// Results go to the log, with a short summary on screen.
        /// </summary>
        public static void InspectWorldOrigin(float radius = 50f)
        {
            Debug.Log("[PrefabHammer] === INSPECTING WORLD ORIGIN (0,0,0) (Scan Radius: " + radius + "m) ===");
            Vector3 origin = Vector3.zero;

            Collider[] hits = Physics.OverlapSphere(origin, radius);
            Dictionary<string, int> countMap = new Dictionary<string, int>();
            Dictionary<string, float> closestDistMap = new Dictionary<string, float>();
            HashSet<GameObject> scannedRoots = new HashSet<GameObject>();

            int totalUnique = 0;
            int exactOriginCount = 0;

            foreach (var col in hits)
            {
                if (col == null || col.gameObject == null) continue;

                ZNetView zn = col.GetComponentInParent<ZNetView>();
                GameObject obj = zn != null ? zn.gameObject : col.transform.root.gameObject;

                if (scannedRoots.Contains(obj)) continue;
                scannedRoots.Add(obj);

                float dist = Vector3.Distance(obj.transform.position, origin);
                string name = obj.name.Replace("(Clone)", "").Trim();
                string key = name;

                ItemDrop itemDrop = obj.GetComponent<ItemDrop>();
                if (itemDrop != null && itemDrop.m_itemData != null && itemDrop.m_itemData.m_shared != null)
                {
                    key = "ItemDrop: " + itemDrop.m_itemData.m_shared.m_name + " (stack " + itemDrop.m_itemData.m_stack + ")";
                }
                else
                {
                    Piece piece = obj.GetComponent<Piece>();
                    if (piece != null && !string.IsNullOrEmpty(piece.m_name))
                    {
                        key = "Piece: " + piece.m_name + " [" + name + "]";
                    }
                }

                if (dist <= 1.0f)
                {
                    exactOriginCount++;
                }

                if (countMap.ContainsKey(key))
                {
                    countMap[key]++;
                    if (dist < closestDistMap[key]) closestDistMap[key] = dist;
                }
                else
                {
                    countMap[key] = 1;
                    closestDistMap[key] = dist;
                }
                totalUnique++;
            }

            Debug.Log("[PrefabHammer] Origin Scan Results: Found " + totalUnique + " unique entities (" + exactOriginCount + " at exact origin <= 1.0m):");
            foreach (var kv in countMap)
            {
                Debug.Log("  - " + kv.Key + " | Count: " + kv.Value + " | Closest Distance: " + closestDistMap[kv.Key].ToString("F1") + "m");
            }

            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Origin Scan: Found " + totalUnique + " entities (" + exactOriginCount + " at exact 0,0,0). Check BepInEx console log.");
            }
        }

        /// <summary>
        /// Removes objects found around the origin by the same grouping as InspectWorldOrigin:
        /// objects with the PrefabHammerPiece_ name prefix or item drops within 15 m, and pieces
        /// within 5 m, measured from their pivots. radius only decides which colliders are looked
        /// at, so with radius 50 a piece whose pivot is 6 m out is found but kept. Networked
        /// objects lose their ZDO and are destroyed through ZNetScene; others are destroyed
        /// directly.
        /// </summary>
        public static void CleanWorldOrigin(float radius = 50f)
        {
            Debug.Log("[PrefabHammer] === CLEANING WORLD ORIGIN (0,0,0) (Scan Radius: " + radius + "m) ===");
            Vector3 origin = Vector3.zero;

            Collider[] hits = Physics.OverlapSphere(origin, radius);
            HashSet<GameObject> scannedRoots = new HashSet<GameObject>();
            int purgedCount = 0;

            foreach (var col in hits)
            {
                if (col == null || col.gameObject == null) continue;

                ZNetView zn = col.GetComponentInParent<ZNetView>();
                GameObject target = zn != null ? zn.gameObject : col.transform.root.gameObject;

                if (scannedRoots.Contains(target)) continue;
                scannedRoots.Add(target);

                float dist = Vector3.Distance(target.transform.position, origin);
                string name = target.name.Replace("(Clone)", "").Trim();

                bool isSafePrefab = name.StartsWith("PrefabHammerPiece_") && dist <= 15f;
                bool isSafeItem = target.GetComponent<ItemDrop>() != null && dist <= 15f;
                bool isSafePiece = target.GetComponent<Piece>() != null && dist <= 5f;

                if (isSafePrefab || isSafeItem || isSafePiece)
                {
                    try
                    {
                        if (zn != null && zn.IsValid())
                        {
                            if (zn.GetZDO() != null)
                            {
                                zn.ClaimOwnership();
                                if (ZDOMan.instance != null)
                                {
                                    ZDOMan.instance.DestroyZDO(zn.GetZDO());
                                }
                            }
                            ZNetScene.instance.Destroy(target);
                        }
                        else
                        {
                            GameObject.Destroy(target);
                        }
                        purgedCount++;
                    }
                    catch (System.Exception ex)
                    {
                        Debug.LogWarning("[PrefabHammer] Error cleaning origin entity " + name + ": " + ex.Message);
                    }
                }
            }

            Debug.Log("[PrefabHammer] Origin Clean Complete: Purged " + purgedCount + " origin entity/entities near (0,0,0).");
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Cleaned " + purgedCount + " origin entity/entities near (0,0,0).");
            }
        }

        /// <summary>
        /// Reads the inviter's name and answers false right away when the mod is off, a trade is
        /// already in progress, or the local player is dead or in combat. Otherwise it enters
        /// RequestReceived with a 30-second timeout and opens the trade window; the answer is not
        /// sent from here.
        /// </summary>
        public static void RPC_PrefabHammer_TradeInvite(long sender, ZPackage pkg)
        {
            if (pkg == null) return;
            string senderName = pkg.ReadString();

            bool autoReject = !configEnabled.Value || m_tradeState != TradeState.Idle || 
                              (Player.m_localPlayer != null && (Player.m_localPlayer.IsDead() || IsLocalPlayerInCombat()));

            if (autoReject)
            {
                if (ZRoutedRpc.instance != null)
                {
                    ZPackage resp = new ZPackage();
                    resp.Write(false);
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, "PrefabHammer_TradeInviteResponse", resp);
                }
                return;
            }

            m_tradeState = TradeState.RequestReceived;
            m_tradePartnerPeerID = sender;
            m_tradePartnerName = senderName;
            m_tradeRequestTimeout = Time.time + 30f;

            PrefabHammerTradeUi.Show();

            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, senderName + " invited you to trade!");
            }
        }

        public static void RPC_PrefabHammer_TradeInviteResponse(long sender, ZPackage pkg)
        {
            // Counted only while this side has a request out and only from the invited peer. Late
            // or foreign responses are ignored.
            if (pkg == null || m_tradeState != TradeState.RequestSent || m_tradePartnerPeerID != sender) return;

            bool accepted = pkg.ReadBool();

            // On acceptance, every lock, accept, payload flag and offer is reset, so nothing
            // carries over from an earlier trade. The library hashes are sent before the window
            // opens.
            if (accepted)
            {
                m_tradeState = TradeState.Active;
                m_myTradeLock = false;
                m_theirTradeLock = false;
                m_myTradeAccept = false;
                m_theirTradeAccept = false;
                m_payloadSent = false;
                m_payloadReceived = false;
                m_myTradeOffer.Clear();
                m_theirTradeOffer.Clear();

                SendLibraryHashes();

                PrefabHammerTradeUi.Show();

                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Trade request accepted! Trade started with " + m_tradePartnerName + ".");
                }
            }
            else
            {
                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, m_tradePartnerName + " declined your trade request.");
                }
                // The decline time is recorded for this peer before the trade state is cleared.
                m_lastTradeRequestTimes[sender] = Time.time;
                ResetTradeState();
                PrefabHammerTradeUi.Hide();
            }
        }

        /// <summary>
        /// Reads an int count and then that many strings, in the order SendLibraryHashes writes
        /// them, and replaces the partner's hash set wholesale.
        /// </summary>
        public static void RPC_PrefabHammer_SendLibraryHashes(long sender, ZPackage pkg)
        {
            if (pkg == null || m_tradeState == TradeState.Idle || m_tradePartnerPeerID != sender) return;

            int count = pkg.ReadInt();
            m_theirLibraryHashes.Clear();

            for (int i = 0; i < count; i++)
            {
                string hash = pkg.ReadString();
                m_theirLibraryHashes.Add(hash);
            }

            Debug.Log("[PrefabHammer] Received " + count + " blueprint hashes from trade partner.");
            PrefabHammerTradeUi.Refresh();
        }

        /// <summary>
        /// Replaces the partner's offer and then clears every lock and accept on both sides,
        /// telling the partner when this side's lock is released. Any change to an offer therefore
        /// forces both players to lock and accept again.
        /// </summary>
        public static void RPC_PrefabHammer_TradeOfferUpdate(long sender, ZPackage pkg)
        {
            if (pkg == null || m_tradeState == TradeState.Idle || m_tradePartnerPeerID != sender) return;

            int count = pkg.ReadInt();
            m_theirTradeOffer.Clear();

            for (int i = 0; i < count; i++)
            {
                string name = pkg.ReadString();
                m_theirTradeOffer.Add(name);
            }

            if (m_myTradeLock)
            {
                m_myTradeLock = false;
                SendTradeLockState(false);
            }

            m_theirTradeLock = false;
            m_myTradeAccept = false;
            m_theirTradeAccept = false;

            PrefabHammerTradeUi.Refresh();
        }

        public static void RPC_PrefabHammer_TradeLockUpdate(long sender, ZPackage pkg)
        {
            if (pkg == null || m_tradeState == TradeState.Idle || m_tradePartnerPeerID != sender) return;

            bool locked = pkg.ReadBool();
            m_theirTradeLock = locked;

            // An unlock from the partner withdraws both accepts, so a trade cannot finish on an
            // accept given to an earlier offer.
            if (!locked)
            {
                m_myTradeAccept = false;
                m_theirTradeAccept = false;
            }

            PrefabHammerTradeUi.Refresh();
        }

        /// <summary>
        /// The package is not read. When this side has already accepted, the partner's accept
        /// finalizes the trade here.
        /// </summary>
        public static void RPC_PrefabHammer_TradeAccept(long sender, ZPackage pkg)
        {
            if (m_tradeState == TradeState.Idle || m_tradePartnerPeerID != sender) return;

            m_theirTradeAccept = true;

            if (m_myTradeAccept && m_theirTradeAccept)
            {
                FinalizeTrade();
            }

            PrefabHammerTradeUi.Refresh();
        }

        /// <summary>
        /// Clears state with ResetTradeState instead of CancelTrade, so no cancel RPC is echoed
        /// back to the partner.
        /// </summary>
        public static void RPC_PrefabHammer_TradeCancel(long sender, ZPackage pkg)
        {
            if (m_tradeState == TradeState.Idle || m_tradePartnerPeerID != sender) return;

            string reason = pkg != null ? pkg.ReadString() : "Trade cancelled by partner.";

            ResetTradeState();
            m_showManagerGui = false;
            PrefabHammerTradeUi.Hide();

            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, reason);
            }
        }

        public static void RPC_PrefabHammer_TradePayload(long sender, ZPackage pkg)
        {
            // Accepted only while this side is Finalizing, that is, after its own FinalizeTrade
            // has run.
            if (pkg == null || m_tradeState != TradeState.Finalizing || m_tradePartnerPeerID != sender) return;

            try
            {
                int count = pkg.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    string name = pkg.ReadString();
                    // The byte array is read before the name check, so a skipped entry still
                    // consumes its data and the following entries stay aligned.
                    byte[] compressed = pkg.ReadByteArray();
                    if (string.IsNullOrEmpty(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) continue;
                    string uncompressedJson = DecompressString(compressed);

                    Blueprint bp = DeserializeBlueprint(uncompressedJson);
                    if (bp != null)
                    {
                        string saveName = name;
                        string path = Path.Combine(GetBlueprintsDir(), saveName + ".json");
                        int suffix = 1;
                        // A taken file name gets a numbered suffix. Example: with "Hut.json" and
                        // "Hut (1).json" present, an incoming "Hut" is saved as "Hut (2)". The
                        // stored blueprint name is changed to match.
                        while (File.Exists(path))
                        {
                            saveName = name + " (" + suffix + ")";
                            path = Path.Combine(GetBlueprintsDir(), saveName + ".json");
                            suffix++;
                        }

                        bp.name = saveName;
                        string json = SerializeBlueprint(bp);
                        File.WriteAllText(path, json);

                        Debug.Log("[PrefabHammer] Saved received trade blueprint: " + saveName);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[PrefabHammer] Error receiving trade blueprint payload: " + ex.Message);
            }

            // Set even when reading threw part way, so the trade still completes once this side's
            // payload has been sent.
            m_payloadReceived = true;
            if (m_payloadSent && m_payloadReceived)
            {
                CompleteTrade();
            }
        }

        /// <summary>
        /// Writes the hash count and then the hash values only; the receiver never sees the names.
        /// </summary>
        public static void SendLibraryHashes()
        {
            if (m_tradePartnerPeerID == 0 || ZRoutedRpc.instance == null) return;

            ZPackage pkg = new ZPackage();
            pkg.Write(m_blueprintHashes.Count);
            foreach (var kv in m_blueprintHashes)
            {
                pkg.Write(kv.Value);
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(m_tradePartnerPeerID, "PrefabHammer_SendLibraryHashes", pkg);
        }

        /// <summary>
        /// Writes the offer count and then each blueprint name, in list order.
        /// </summary>
        public static void SendTradeOfferUpdate()
        {
            if (m_tradePartnerPeerID == 0 || ZRoutedRpc.instance == null) return;

            ZPackage pkg = new ZPackage();
            pkg.Write(m_myTradeOffer.Count);
            foreach (var name in m_myTradeOffer)
            {
                pkg.Write(name);
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(m_tradePartnerPeerID, "PrefabHammer_TradeOfferUpdate", pkg);
        }

        public static void SendTradeLockState(bool locked)
        {
            if (m_tradePartnerPeerID == 0 || ZRoutedRpc.instance == null) return;

            ZPackage pkg = new ZPackage();
            pkg.Write(locked);
            ZRoutedRpc.instance.InvokeRoutedRPC(m_tradePartnerPeerID, "PrefabHammer_TradeLockUpdate", pkg);
        }

        /// <summary>
        /// An empty package; the receiving handler does not read it.
        /// </summary>
        public static void SendTradeAccept()
        {
            if (m_tradePartnerPeerID == 0 || ZRoutedRpc.instance == null) return;

            ZPackage pkg = new ZPackage();
            ZRoutedRpc.instance.InvokeRoutedRPC(m_tradePartnerPeerID, "PrefabHammer_TradeAccept", pkg);
        }

        /// <summary>
        /// Runs only from Active and switches to Finalizing before sending, so a second call
        /// returns early. Each offered name is written with the GZip-compressed JSON of its loaded
        /// blueprint, or of an empty string when the name is not in m_loadedBlueprints.
        /// m_payloadSent is set even if sending threw.
        /// </summary>
        public static void FinalizeTrade()
        {
            if (m_tradeState != TradeState.Active) return;
            m_tradeState = TradeState.Finalizing;

            try
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(m_myTradeOffer.Count);
                foreach (var name in m_myTradeOffer)
                {
                    pkg.Write(name);
                    string jsonStr = "";
                    if (m_loadedBlueprints.TryGetValue(name, out Blueprint bp))
                    {
                        jsonStr = SerializeBlueprint(bp);
                    }
                    byte[] compressed = CompressString(jsonStr);
                    pkg.Write(compressed);
                }

                ZRoutedRpc.instance.InvokeRoutedRPC(m_tradePartnerPeerID, "PrefabHammer_TradePayload", pkg);
            }
            catch (Exception ex)
            {
                Debug.LogError("[PrefabHammer] Error sending trade payload: " + ex.Message);
            }

            m_payloadSent = true;
            if (m_payloadSent && m_payloadReceived)
            {
                CompleteTrade();
            }
        }

        /// <summary>
        /// Clears trade and payload state, closes both windows, then reloads all pieces from disk
        /// so blueprints received in the trade become buildable.
        /// </summary>
        public static void CompleteTrade()
        {
            ResetTradeState();
            m_payloadSent = false;
            m_payloadReceived = false;
            m_showManagerGui = false;
            PrefabHammerTradeUi.Hide();

            RegisterCustomPieces();

            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Trade completed successfully!");
            }
        }

        public static bool RenamePrefab(string oldName, string newName)
        {
            // The raw name is checked for characters not allowed in file names before it is
            // trimmed.
            if (string.IsNullOrEmpty(newName) || newName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Invalid characters in name.");
                }
                return false;
            }

            newName = newName.Trim();
            // A change of case only, such as "Hut" to "hut", returns true and leaves the file
            // untouched.
            if (string.Equals(oldName, newName, StringComparison.OrdinalIgnoreCase))
            {
                m_prefabRenameIndex = -1;
                return true;
            }

            string oldPath = Path.Combine(GetBlueprintsDir(), oldName + ".json");
            string newPath = Path.Combine(GetBlueprintsDir(), newName + ".json");

            // Never overwrites an existing blueprint file.
            if (File.Exists(newPath))
            {
                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "A blueprint with that name already exists.");
                }
                return false;
            }

            try
            {
                if (File.Exists(oldPath))
                {
                    // Copies under the new name with the name inside the JSON updated, deletes the
                    // old file only after the new one is written, then reloads. Returns false when
                    // the old file is missing or any step throws.
                    string json = File.ReadAllText(oldPath);
                    Blueprint bp = DeserializeBlueprint(json);
                    if (bp != null)
                    {
                        bp.name = newName;
                        string updatedJson = SerializeBlueprint(bp);
                        File.WriteAllText(newPath, updatedJson);
                        File.Delete(oldPath);

                        m_prefabRenameIndex = -1;
                        RegisterCustomPieces();

                        if (Player.m_localPlayer != null)
                        {
                            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Blueprint renamed to '" + newName + "'.");
                        }
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[PrefabHammer] Error renaming blueprint: " + ex.Message);
            }
            return false;
        }

        private void DrawTradeTab(float x, float y, float width, float height)
        {
            m_showManagerGui = false;
            PrefabHammerTradeUi.Show();
        }
    }
}
