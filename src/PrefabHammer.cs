/*
 * Harmony patches that bring pieces whose GameObject names start with "PrefabHammerPiece_" into
 * Valheim's build menu and mark pieces that were free-built. When BuildUi wakes, it gets a
 * "Prefab" usage tag and a PrefabPieceList with a cloned tab button, and that list filters the
 * player's build PieceTable by the name prefix. Each time the build menu opens, the prefixed
 * prefabs from PrefabHammerPlugin.m_customPrefabs are added to that table if the player holds the
 * hammer, and stripped from it if not. Selecting such a piece rebuilds the placement ghost, and
 * the chat patch turns "/prefabsave" into a call to PrefabHammerPlugin.OpenSaveTab. The ZDO bool
 * "PH_FreeBuild" is read in two places: the crosshair status text and the dismantle drop rule.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PrefabHammer
{
    // -------------------------------------------------------
    [HarmonyPatch(typeof(Player), "SetSelectedPiece", new Type[] { typeof(Piece) })]
    public static class Player_SetSelectedPiece_Patch
    {
        // Looked up once by reflection. If Player has no non-public instance method of this name,
        // the value is null and the postfix does nothing.
        private static readonly System.Reflection.MethodInfo setupGhostMethod = typeof(Player).GetMethod("SetupPlacementGhost", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        // Runs after the game's SetSelectedPiece, and __result is not read. For a selected piece
        // whose object name carries the prefix, it calls SetupPlacementGhost on the player again,
        // so the ghost is built for the newly chosen prefab.
        public static void Postfix(Player __instance, Piece p, bool __result)
        {
            if (__instance == null || p == null || !PrefabHammerPlugin.configEnabled.Value) return;

            if (p.gameObject != null && p.gameObject.name.StartsWith("PrefabHammerPiece_"))
            {
                if (setupGhostMethod != null)
                {
                    setupGhostMethod.Invoke(__instance, null);
                }
            }
        }
    }

    // -------------------------------------------------------
    // Custom Piece List UI implementation
    public class PrefabPieceList : IPieceList
    {
        public string DisplayName => "Prefabs";
        public bool ShowTags => false;
        public bool CanCustomizeTags => false;
        public int TagCount => 0;

        /// <summary>
        /// The list declares no tags, so every index gives an empty name.
        /// </summary>
        public string GetTagDisplayName(int index)
        {
            return "";
        }

        /// <summary>
        /// Every index maps to tag id 0, which matches TagCount being 0.
        /// </summary>
        public int GetTagIdByIndex(int index)
        {
            return 0;
        }

        /// <summary>
        /// -1 means no separator is drawn, since there are no tags to split.
        /// </summary>
        public int TagSeparatorIndex => -1;

        /// <summary>
        /// tagId is ignored, and every prefixed piece is returned whatever tab tag is asked for.
        /// Entries already in resultOut count toward the fallback test below, so the fallback only
        /// runs when resultOut is empty after the first pass.
        /// </summary>
        public void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut)
        {
            if (pieceTable == null || resultOut == null) return;

            // First add in the current active availability list
            if (pieceTable.m_availablePieces != null && pieceTable.m_availablePieces.Count > 0)
            {
                foreach (Piece p in pieceTable.m_availablePieces)
                {
                    // Only pieces whose object name starts with the prefix are listed, so vanilla
                    // pieces in the same table never appear in this tab.
                    if (p != null && p.gameObject != null && p.gameObject.name.StartsWith("PrefabHammerPiece_"))
                    {
                        resultOut.Add(p);
                    }
                }
            }
            
            // If none found in active availability list yet, query the pieces directly
            if (resultOut.Count == 0 && pieceTable.m_pieces != null)
            {
                foreach (GameObject pieceGo in pieceTable.m_pieces)
                {
                    if (pieceGo != null && pieceGo.name.StartsWith("PrefabHammerPiece_"))
                    {
                        Piece p = pieceGo.GetComponent<Piece>();
                        // Disabled pieces are left out of both resultOut and the available set.
                        if (p != null && p.m_enabled)
                        {
                            resultOut.Add(p);
                            
                            // Register in available pieces list to make the button show as selectable
                            if (pieceTable.m_availablePieces != null && !pieceTable.m_availablePieces.Contains(p))
                            {
                                pieceTable.m_availablePieces.Add(p);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Left empty because the list has no tags to recompute.
        /// </summary>
        public void UpdateAvailableTags(PieceTable pieceTable) { }
    }

    [HarmonyPatch(typeof(BuildUi), "Awake")]
    public static class BuildUi_Awake_Patch
    {
        /// <summary>
        /// Bit 28 of the usage flags, 1 &lt;&lt; 28 = 268435456. It is compared by whole value, so
        /// it only matches an entry set to exactly this bit.
        /// </summary>
        public const Piece.UsageTagFlags PrefabUsageFlag = (Piece.UsageTagFlags)(1 << 28);

        /// <summary>
        /// Works only through reflection on private BuildUi fields. Any missing field ends the
        /// method quietly, and every other failure is caught below.
        /// </summary>
        public static void Postfix(BuildUi __instance)
        {
            if (__instance == null || !PrefabHammerPlugin.configEnabled.Value) return;
            
            try
            {
                // Inject Prefab category tag into ByUsagePieceList using bit 28 (2^28)
                FieldInfo pieceListsField = typeof(BuildUi).GetField("m_pieceLists", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (pieceListsField == null) return;

                List<IPieceList> pieceLists = pieceListsField.GetValue(__instance) as List<IPieceList>;
                if (pieceLists == null) return;

                // Inject tag into standard by-usage list if present
                if (pieceLists.Count > 0 && pieceLists[0] is ByUsagePieceList usageList)
                {
                    // The Prefab tag is added only when the first piece list is a
                    // ByUsagePieceList. A different list at index 0 skips this step, but the tab
                    // is still added.
                    InjectPrefabTagIntoUsageList(usageList);
                }

                // Add our custom dedicated piece list if missing
                foreach (IPieceList list in pieceLists)
                {
                    // Returning here also skips the button cloning, so running this postfix again
                    // on the same instance adds neither a second list nor a second tab.
                    if (list is PrefabPieceList) return; // Already added
                }

                PrefabPieceList prefabList = new PrefabPieceList();
                pieceLists.Add(prefabList);

                // The new list's index in m_pieceLists, which the click handlers capture. For
                // example, if two lists were already present, this is 2.
                int tabIndex = pieceLists.Count - 1;

                // Dynamically clone an existing tab button to guarantee horizontal layout parity
                FieldInfo tabContainerField = typeof(BuildUi).GetField("m_tabContainer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                FieldInfo tabButtonsField = typeof(BuildUi).GetField("m_tabButtons", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                FieldInfo tabHandlerField = typeof(BuildUi).GetField("m_tabHandler", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

                RectTransform tabContainer = tabContainerField != null ? tabContainerField.GetValue(__instance) as RectTransform : null;
                List<Button> tabButtons = tabButtonsField != null ? tabButtonsField.GetValue(__instance) as List<Button> : null;
                TabHandler tabHandler = tabHandlerField != null ? tabHandlerField.GetValue(__instance) as TabHandler : null;

                // If the container or buttons are missing, the list stays registered but gets no
                // tab button.
                if (tabContainer != null && tabButtons != null && tabButtons.Count > 0)
                {
                    // Clone the last tab button
                    Button sourceTabButton = tabButtons[tabButtons.Count - 1];
                    if (sourceTabButton != null)
                    {
                        Button prefabTabButton = UnityEngine.Object.Instantiate(sourceTabButton, tabContainer);
                        prefabTabButton.name = "PrefabHammerTab";

                        // Reset listeners
                        prefabTabButton.onClick = new Button.ButtonClickedEvent();
                        // The fresh event drops any listeners copied from the source button's
                        // serialized onClick. Without it, a click would also select the source
                        // tab's list.
                        prefabTabButton.onClick.AddListener(() => __instance.SelectPieceList(tabIndex, false));

                        // Rename texts inside button
                        TMPro.TMP_Text label = prefabTabButton.GetComponentInChildren<TMPro.TMP_Text>();
                        if (label != null)
                        {
                            label.text = "Prefabs";
                        }

                        // Rename formats in child selection states
                        Transform selectedTransform = prefabTabButton.transform.Find("Selected");
                        // The "Selected" child is searched separately, so its text also reads
                        // "Prefabs" when the tab shows its selected state.
                        if (selectedTransform != null)
                        {
                            TMPro.TMP_Text selectedText = selectedTransform.GetComponentInChildren<TMPro.TMP_Text>();
                            if (selectedText != null)
                            {
                                selectedText.text = "Prefabs";
                            }
                        }

                        // Add to tab container references
                        tabButtons.Add(prefabTabButton);
                        if (tabHandler != null && tabHandler.m_tabs != null)
                        {
                            // The tab has no page. Its m_onClick selects the same list index as
                            // the button's onClick.
                            TabHandler.Tab newTab = new TabHandler.Tab();
                            newTab.m_button = prefabTabButton;
                            newTab.m_page = null;
                            newTab.m_default = false;
                            newTab.m_onClick = new UnityEvent();
                            newTab.m_onClick.AddListener(() => __instance.SelectPieceList(tabIndex, false));
                            tabHandler.m_tabs.Add(newTab);
                        }

                        UnityEngine.Debug.Log("[PrefabHammer] Successfully injected 'Prefabs' tab into BuildUi.");
                    }
                }
            }
            catch (Exception e)
            {
                // Steps done before an exception stay done. For example, the list may already be
                // in m_pieceLists without a tab button.
                UnityEngine.Debug.LogWarning("[PrefabHammer] Could not inject Prefabs tab into BuildUi: " + e.Message);
            }
        }

        /// <summary>
        /// Arrays have a fixed length, so both private arrays are replaced with copies one element
        /// longer, and the flag and its name are appended at the same last index. For example, 5
        /// tags and 5 names become 6 each, with the Prefab entry at index 5.
        /// </summary>
        private static void InjectPrefabTagIntoUsageList(ByUsagePieceList usageList)
        {
            if (usageList == null) return;

            try
            {
                FieldInfo usageTagsField = typeof(ByUsagePieceList).GetField("m_usageTags", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                FieldInfo usageNamesField = typeof(ByUsagePieceList).GetField("m_usageTagDisplayNames", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

                if (usageTagsField == null || usageNamesField == null) return;

                Piece.UsageTagFlags[] usageTags = usageTagsField.GetValue(usageList) as Piece.UsageTagFlags[];
                string[] usageNames = usageNamesField.GetValue(usageList) as string[];

                if (usageTags == null || usageNames == null) return;

                bool alreadyExists = false;
                // Looks for the flag first so a repeated call does not append a second Prefab
                // entry.
                for (int i = 0; i < usageTags.Length; i++)
                {
                    if (usageTags[i] == PrefabUsageFlag)
                    {
                        alreadyExists = true;
                        break;
                    }
                }

                if (!alreadyExists)
                {
                    Piece.UsageTagFlags[] newUsageTags = new Piece.UsageTagFlags[usageTags.Length + 1];
                    string[] newUsageNames = new string[usageNames.Length + 1];

                    Array.Copy(usageTags, newUsageTags, usageTags.Length);
                    Array.Copy(usageNames, newUsageNames, usageNames.Length);

                    newUsageTags[usageTags.Length] = PrefabUsageFlag;
                    newUsageNames[usageNames.Length] = "Prefab";

                    // The copies are written back into the fields because the originals cannot
                    // grow in place.
                    usageTagsField.SetValue(usageList, newUsageTags);
                    usageNamesField.SetValue(usageList, newUsageNames);

                    UnityEngine.Debug.Log("[PrefabHammer] Injected 'Prefab' category tag into ByUsagePieceList.");
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[PrefabHammer] Failed to inject Prefab tag into ByUsagePieceList: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(BuildUi), "OpenBuildMenu")]
    public static class BuildUi_OpenBuildMenu_Patch
    {
        /// <summary>
        /// Runs before the menu opens and keeps the custom prefabs in the build table only while
        /// the local player holds the hammer.
        /// </summary>
        public static void Prefix(BuildUi __instance)
        {
            if (__instance == null || !PrefabHammerPlugin.configEnabled.Value) return;
            if (Player.m_localPlayer == null) return;

            // If player is not holding the hammer, ensure no custom prefabs are available to build
            if (!PrefabHammerPlugin.IsHoldingHammer(Player.m_localPlayer))
            {
                PieceTable buildPieces = PrefabHammerPlugin.GetBuildPieces(Player.m_localPlayer);
                if (buildPieces != null)
                {
                    bool changed = false;
                    if (buildPieces.m_pieces != null)
                    {
                        // Entries in m_pieces are GameObjects, so the test is on their name. The
                        // removal counts decide whether a refresh is needed.
                        int removedCount = buildPieces.m_pieces.RemoveAll(p => p != null && p.name.StartsWith("PrefabHammerPiece_"));
                        if (removedCount > 0) changed = true;
                    }
                    if (buildPieces.m_availablePieces != null)
                    {
                        int removedCount = buildPieces.m_availablePieces.RemoveWhere(p => p != null && p.gameObject != null && p.gameObject.name.StartsWith("PrefabHammerPiece_"));
                        if (removedCount > 0) changed = true;
                    }
                    
                    // Refreshes only when something was removed, so opening the menu repeatedly
                    // without the hammer causes no extra refreshes.
                    if (changed)
                    {
                        PrefabHammerPlugin.RefreshPlayerAvailablePieces(Player.m_localPlayer);
                    }
                }
                // Stops here without the hammer, so the adding branch never runs in the same call.
                return;
            }
            else
            {
                // Player is holding hammer. Check if we've registered the custom prefabs into the PieceTable
                PieceTable buildPieces = PrefabHammerPlugin.GetBuildPieces(Player.m_localPlayer);
                if (buildPieces != null)
                {
                    bool changed = false;
                    if (buildPieces.m_pieces != null && PrefabHammerPlugin.m_customPrefabs.Count > 0)
                    {
                        foreach (GameObject prefab in PrefabHammerPlugin.m_customPrefabs)
                        {
                            // Null prefabs and prefabs already in the table are skipped, which
                            // keeps m_pieces free of duplicates across menu openings.
                            if (prefab != null && !buildPieces.m_pieces.Contains(prefab))
                            {
                                buildPieces.m_pieces.Add(prefab);
                                changed = true;
                            }
                        }
                    }

                    // Checks whether any prefixed piece already made it into the available set.
                    bool hasAvailable = false;
                    if (buildPieces.m_availablePieces != null)
                    {
                        foreach (Piece p in buildPieces.m_availablePieces)
                        {
                            if (p != null && p.gameObject != null && p.gameObject.name.StartsWith("PrefabHammerPiece_"))
                            {
                                hasAvailable = true;
                                break;
                            }
                        }
                    }

                    // Refreshes when prefabs were just added, or when custom prefabs exist but
                    // none is available yet. For example, 3 custom prefabs already in m_pieces
                    // with none available still triggers a refresh.
                    if (changed || (!hasAvailable && PrefabHammerPlugin.m_customPrefabs.Count > 0))
                    {
                        UnityEngine.Debug.Log("[PrefabHammer] OpenBuildMenu detected missing available custom pieces, refreshing...");
                        PrefabHammerPlugin.AddCustomRecipesToPlayer(Player.m_localPlayer);
                        PrefabHammerPlugin.RefreshPlayerAvailablePieces(Player.m_localPlayer);
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(BuildUiPieceButton), "RefreshSearchTerm")]
    public static class BuildUiPieceButton_RefreshSearchTerm_Patch
    {
        /// <summary>
        /// Skips the original method for a null button or piece. If any requirement is null or has
        /// no item, it builds the search terms itself and skips the original; otherwise it lets the
        /// original run.
        /// </summary>
        public static bool Prefix(BuildUiPieceButton __instance)
        {
            if (__instance == null) return false;
            Piece pieceComp = __instance.Piece;
            if (pieceComp == null) return false;

            if (pieceComp.m_resources != null)
            {
                foreach (Piece.Requirement req in pieceComp.m_resources)
                {
                    if (req == null || req.m_resItem == null)
                    {
                        FieldInfo localizedSearchTermsField = typeof(BuildUiPieceButton).GetField("m_localizedSearchTerms", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        if (localizedSearchTermsField != null)
                        {
                            List<string> terms = localizedSearchTermsField.GetValue(__instance) as List<string>;
                            if (terms != null)
                            {
                                terms.Clear();
                                // The localized piece name is lowercased with spaces removed. For
                                // example, "Stone Wall" becomes "stonewall".
                                terms.Add(Localization.instance.Localize(pieceComp.m_name).ToLowerInvariant().Replace(" ", ""));
                                foreach (Piece.Requirement subReq in pieceComp.m_resources)
                                {
                                    // Only requirements with a full item chain add a term, so the
                                    // broken entry that triggered this path is left out.
                                    if (subReq != null && subReq.m_resItem != null && subReq.m_resItem.m_itemData != null && subReq.m_resItem.m_itemData.m_shared != null)
                                    {
                                        terms.Add(Localization.instance.Localize(subReq.m_resItem.m_itemData.m_shared.m_name).ToLowerInvariant().Replace(" ", ""));
                                    }
                                }
                            }
                        }
                        // Returns after the first broken requirement, because the rebuild above
                        // already walked every requirement.
                        return false;
                    }
                }
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Chat), "SendInput")]
    public static class Chat_SendInput_Patch
    {
        /// <summary>
        /// The /prefabsave command named in the SaveHotkey setting does what the save hotkey does. Its
        /// line is cleared and kept out of the chat; other lines are sent as before.
        /// </summary>
        public static bool Prefix(Chat __instance)
        {
            // Lets the original SendInput run when the mod is off or there is no local player.
            if (!PrefabHammerPlugin.configEnabled.Value || Player.m_localPlayer == null) return true;
            string text = PrefabHammerPlugin.GetChatText(__instance);
            // The text is compared after trimming: " /prefabsave " matches, "/prefabsave x" does
            // not.
            if (text == null || text.Trim() != "/prefabsave") return true;

            PrefabHammerPlugin.SetChatText(__instance, "");
            PrefabHammerPlugin.OpenSaveTab();
            return false;
        }
    }

    [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
    public static class Hud_UpdateCrosshair_Patch
    {
        /// <summary>
        /// Ends the hovered piece's crosshair text with [FreeBuild], [Cheated] or [Clean], read from
        /// the values the spawner writes into the piece's ZDO.
        /// </summary>
        public static void Postfix(Hud __instance, Player player)
        {
            // Nothing is appended unless the mod and the status display are both enabled and the
            // HUD has a hover name text.
            if (!PrefabHammerPlugin.configEnabled.Value || !PrefabHammerPlugin.configShowPieceCheatStatus.Value || __instance.m_hoverName == null) return;
            if (PrefabHammerPlugin.configRequireHammerForHoverStatus.Value && !PrefabHammerPlugin.IsHoldingHammer(player)) return;

            Piece piece = PrefabHammerPlugin.GetHoveringPiece(player);
            ZNetView zNetView = piece != null ? piece.GetComponent<ZNetView>() : null;
            // Pieces without a valid network view get no status tag.
            if (zNetView == null || !zNetView.IsValid()) return;

            ZDO zdo = zNetView.GetZDO();
            // "PH_FreeBuild" wins over the cheated flag. A piece with both shows [FreeBuild], and
            // a piece with neither shows [Clean].
            string status = zdo.GetBool("PH_FreeBuild", false) ? "[FreeBuild]" : zdo.GetBool(ZDOVars.s_cheated, false) ? "[Cheated]" : "[Clean]";
            __instance.m_hoverName.text += " " + status;
        }
    }

    [HarmonyPatch(typeof(Piece), "DropResources")]
    public static class Piece_DropResources_Patch
    {
        /// <summary>
        /// A piece placed under free build drops nothing when dismantled, unless FreeBuildDropResources
        /// is set; then its drops are marked cheated. Other pieces drop as before.
        /// </summary>
        public static bool Prefix(Piece __instance)
        {
            ZNetView zNetView = __instance.GetComponent<ZNetView>();
            // A piece without a valid ZNetView, or without "PH_FreeBuild" in its ZDO, goes through
            // the original drop logic unchanged.
            if (zNetView == null || !zNetView.IsValid() || !zNetView.GetZDO().GetBool("PH_FreeBuild", false)) return true;
            // Returning false skips the game's DropResources, so nothing drops.
            if (!PrefabHammerPlugin.configFreeBuildDropResources.Value) return false;

            // The cheated flag is written to the piece's own ZDO before the original drop runs.
            zNetView.GetZDO().Set(ZDOVars.s_cheated, true);
            return true;
        }
    }
}
