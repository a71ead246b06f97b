/*
 * Builds and drives a four-tab manager window: Save, Library, Undo History and Trade. Show, Toggle
 * and SelectTab change static state and then call Refresh, which rebuilds the tab bar and destroys
 * and regenerates the active tab's content from the plugin's static lists. Pending row states
 * (rename, delete confirm, undo confirm) live in static fields that every rebuild reads, and most
 * of them are cleared on tab switch and on close. The panel is created once, lazily, on the first
 * Show. Update has to be called every frame by the host so that Enter can save and the trade UI
 * keeps running.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using BepInEx;
using ValheimShared.UI;

namespace PrefabHammer
{
    public static class PrefabHammerManagerUi
    {
        /// <summary>
        /// Null until the first Show; EnsurePanel creates it once and it is reused afterwards, so
        /// IsOpen is false before then.
        /// </summary>
        private static ValheimUiPanel s_panel;
        /// <summary>
        /// Holds only the per-tab content; Refresh destroys its children each time. The tab bar and
        /// its divider are siblings of this object inside the panel's ContentArea, so clearing this
        /// object leaves them alone.
        /// </summary>
        private static GameObject s_tabContentArea;
        /// <summary>
        /// Replaced through CreateTabBar's out parameter on every RebuildTabBar; the button order
        /// matches tabLabels, so a button's index equals its tab number.
        /// </summary>
        private static List<Button> s_tabButtons = new List<Button>();
        
        /// <summary>
        /// Starts on the Library tab; every setter clamps the value to 0..3.
        /// </summary>
        private static int s_activeTab = 1; // 0 = Save, 1 = Library, 2 = Undo History, 3 = Trade Window
        /// <summary>
        /// -1 means no library row is in rename mode; otherwise it is the row's position in
        /// m_customPrefabs.
        /// </summary>
        private static int s_renameIndex = -1;
        /// <summary>
        /// Seeded with the current display name when Rename is clicked and updated by the rename
        /// field on every edit.
        /// </summary>
        private static string s_renameText = "";
        /// <summary>
        /// Two-click delete: the first click stores the row index and the second click on that same
        /// row deletes it; -1 means nothing is armed.
        /// </summary>
        private static int s_deleteConfirmIndex = -1;
        /// <summary>
        /// Same two-click scheme as delete, but the key is revIndex, the position in
        /// m_placementHistory, not the displayed row number.
        /// </summary>
        private static int s_undoConfirmIndex = -1;
        /// <summary>
        /// Outlives rebuilds because the input field is recreated on each Refresh and seeded from
        /// this value; it is cleared only after a successful save.
        /// </summary>
        private static string s_saveNameInput = "";
        /// <summary>
        /// Reassigned each time the Save tab is built, so it always points at the newest field.
        /// </summary>
        private static TMP_InputField s_saveInputField;

        public static bool IsOpen => s_panel != null && s_panel.IsOpen;
        /// <summary>
        /// The setter goes through SelectTab, so assigning a tab also clamps it, clears pending row
        /// states and rebuilds.
        /// </summary>
        public static int ActiveTab { get => s_activeTab; set => SelectTab(value); }

        public static void Show(int tabIndex = 1)
        {
            // The panel must exist before s_panel is used. The tab is set directly rather than
            // through SelectTab, so this path does not clear pending row states or check for a
            // save target.
            EnsurePanel();
            s_activeTab = Mathf.Clamp(tabIndex, 0, 3);
            s_panel.Show();
            // Rebuilds on every open so the content reflects the plugin's current state.
            Refresh();
        }

        public static void Hide()
        {
            // Does nothing if the panel was never built or is already hidden.
            if (s_panel != null && s_panel.IsOpen)
            {
                s_panel.Hide();
            }
        }

        public static void Toggle(int tabIndex = 1)
        {
            // tabIndex matters only when opening; closing ignores it.
            if (IsOpen) Hide();
            else Show(tabIndex);
        }

        public static void SelectTab(int tabIndex)
        {
            // Out-of-range values are clamped, e.g. SelectTab(7) shows tab 3 and SelectTab(-2)
            // shows tab 0.
            s_activeTab = Mathf.Clamp(tabIndex, 0, 3);
            // Pending rename and confirm states are cleared so an armed Delete or Undo cannot
            // carry over to a later visit of another tab.
            s_renameIndex = -1;
            s_deleteConfirmIndex = -1;
            s_undoConfirmIndex = -1;
            Refresh();
        }

        private static void EnsurePanel()
        {
            // Runs once; later calls return immediately and reuse the same panel.
            if (s_panel != null) return;

            // The panel is 740 by 560, and OnPanelClosed is handed over as its close callback.
            s_panel = ValheimUiBuilder.CreatePanel(
                "PrefabHammer_ManagerPanel",
                "Prefab Hammer Manager",
                new Vector2(740f, 560f),
                null,
                OnPanelClosed,
                true
            );

            // Create content area for dynamic tab elements
            s_tabContentArea = new GameObject("TabContentArea",
                typeof(RectTransform),
                typeof(VerticalLayoutGroup),
                typeof(LayoutElement));
            // worldPositionStays false keeps the new object's local layout values instead of
            // preserving its world position under the new parent.
            s_tabContentArea.transform.SetParent(s_panel.ContentArea.transform, false);
            
            var contentLayout = s_tabContentArea.GetComponent<LayoutElement>();
            // Flexible width and height let the content area take the space left under the tab bar
            // and divider.
            contentLayout.flexibleWidth = 1f;
            contentLayout.flexibleHeight = 1f;

            var vlg = s_tabContentArea.GetComponent<VerticalLayoutGroup>();
            vlg.childControlWidth = true;
            vlg.childControlHeight = false; // Tabs children define their own preferred heights!
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;
            vlg.spacing = 4f;
            vlg.padding = new RectOffset(0, 0, 0, 4);
        }

        /// <summary>
        /// Clears armed rename and confirm states so the next open starts with plain rows;
        /// s_activeTab is kept.
        /// </summary>
        private static void OnPanelClosed()
        {
            s_renameIndex = -1;
            s_deleteConfirmIndex = -1;
            s_undoConfirmIndex = -1;

            // Cancel any active trade session if manager is closed
            if (PrefabHammerPlugin.m_tradeState != PrefabHammerPlugin.TradeState.Idle)
            {
                // A trade in progress is cancelled whenever the manager closes, with a reason text
                // passed to the plugin.
                PrefabHammerPlugin.CancelTrade("Manager window closed.");
            }
        }

        public static void Update()
        {
            // Returns at once while the window is closed, so per-frame input is ignored then.
            if (!IsOpen) return;

            // Listen for Enter key to actually execute save!
            if (s_activeTab == 0 && Input.GetKeyDown(KeyCode.Return))
            {
                // ExecuteSave itself rejects blank names. The Save tab focuses its input field
                // when built, so Enter can be pressed straight after typing.
                ExecuteSave();
            }

            // Update trade UI if we're on Trade tab or trade state is active
            if (s_activeTab == 3 || PrefabHammerPlugin.m_tradeState != PrefabHammerPlugin.TradeState.Idle)
            {
                // Also runs while a trade is not Idle and another tab is showing, so the trade UI
                // keeps updating in the background.
                PrefabHammerTradeUi.Update();
            }
        }

        public static void Refresh()
        {
            // Does nothing until EnsurePanel has built the panel.
            if (s_panel == null || s_tabContentArea == null) return;

            // The tab bar is rebuilt each time so the Save tab's label and colour follow the
            // current selection.
            RebuildTabBar();

            // Clear tab content area (destroy all children)
            var contentTrans = s_tabContentArea.transform;
            for (int i = contentTrans.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(contentTrans.GetChild(i).gameObject);
            }

            // Rebuild active tab content
            switch (s_activeTab)
            {
                case 0: // Save tab
                    s_panel.SetTitle("Prefab Hammer - Save Combo");
                    BuildSaveTab(contentTrans);
                    break;
                case 1: // Library tab
                    s_panel.SetTitle("Prefab Hammer - Library Catalog");
                    BuildLibraryTab(contentTrans);
                    break;
                case 2: // Undo History tab
                    s_panel.SetTitle("Prefab Hammer - Undo History");
                    BuildUndoTab(contentTrans);
                    break;
                case 3: // Blueprint Exchange tab
                    s_panel.SetTitle("Prefab Hammer - Blueprint Exchange");
                    PrefabHammerTradeUi.BuildTradeTabContent(contentTrans);
                    break;
            }
        }

        private static void RebuildTabBar()
        {
            // The tab bar goes into the panel's ContentArea next to s_tabContentArea, not inside
            // it.
            var contentArea = s_panel.ContentArea.transform;

            // Destroy old tab bar if any
            var oldTabBar = contentArea.Find("ManagerTabBar");
            // Old bar and divider are found by the names assigned below, so those names must stay
            // in sync.
            if (oldTabBar != null)
            {
                UnityEngine.Object.Destroy(oldTabBar.gameObject);
            }
            
            var oldDivider = contentArea.Find("TabBarDivider");
            if (oldDivider != null)
            {
                UnityEngine.Object.Destroy(oldDivider.gameObject);
            }

            // Determine if we have a selected/targeted pieces valid for save
            bool hasValidSelection = (PrefabHammerPlugin.m_targetAnchorPiece != null) || 
                                    (PrefabHammerPlugin.m_selectedPieces != null && PrefabHammerPlugin.m_selectedPieces.Count > 0);

            string[] tabLabels = new string[]
            {
                hasValidSelection ? "Save Combo" : "Save (No Target)",
                "Library Catalog",
                "Undo History",
                "Trade Window"
            };

            var tabBar = ValheimUiBuilder.CreateTabBar(contentArea, tabLabels, OnTabSelected, out s_tabButtons, 690f, 36f, 18f);
            tabBar.name = "ManagerTabBar";
            // Sibling index 0 for the bar and 1 for the divider put both above the tab content in
            // the panel's layout order.
            tabBar.transform.SetSiblingIndex(0);

            // Highlight active tab button and handle greyed styling
            for (int i = 0; i < s_tabButtons.Count; i++)
            {
                var btn = s_tabButtons[i];
                if (btn == null) continue;
                
                // The active tab gets gold text and the others a muted tone.
                if (i == s_activeTab)
                {
                    ValheimUiBuilder.SetButtonTextColor(btn, ValheimUiBuilder.ColorNorseGold);
                }
                else
                {
                    ValheimUiBuilder.SetButtonTextColor(btn, new Color(0.75f, 0.70f, 0.60f, 1f));
                }

                // Grey out Save Combo tab button if nothing is selected
                if (i == 0 && !hasValidSelection)
                {
                    ValheimUiBuilder.SetButtonTextColor(btn, new Color(0.45f, 0.40f, 0.35f, 1f));
                }
            }

            // Divider under tabs
            var tabDivider = ValheimUiBuilder.CreateDivider(contentArea, width: 690f);
            tabDivider.name = "TabBarDivider";
            tabDivider.transform.SetSiblingIndex(1);
        }

        private static void OnTabSelected(int index)
        {
            // Clicking Save with no target only shows a centre message and keeps the current tab;
            // Show(0) and the ActiveTab setter do not go through this check.
            if (index == 0)
            {
                bool hasValidSelection = (PrefabHammerPlugin.m_targetAnchorPiece != null) || 
                                        (PrefabHammerPlugin.m_selectedPieces != null && PrefabHammerPlugin.m_selectedPieces.Count > 0);
                if (!hasValidSelection)
                {
                    if (Player.m_localPlayer != null)
                    {
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, "No piece targeted or selected to save.");

                    }
                    return;
                }
            }

            SelectTab(index);
        }

        private static void BuildSaveTab(Transform parent)
        {
            bool hasValidSelection = (PrefabHammerPlugin.m_targetAnchorPiece != null) || 
                                    (PrefabHammerPlugin.m_selectedPieces != null && PrefabHammerPlugin.m_selectedPieces.Count > 0);

            CreateSpacer(parent, 10f);

            // Multi-selection takes precedence: with 3 selected pieces and an anchor, the text
            // reads "Saving 3 multi-selected pieces" and the anchor is not mentioned.
            string infoText = (PrefabHammerPlugin.m_selectedPieces != null && PrefabHammerPlugin.m_selectedPieces.Count > 0) 
                ? $"Saving {PrefabHammerPlugin.m_selectedPieces.Count} multi-selected pieces" 
                : $"Saving targeted piece: {(PrefabHammerPlugin.m_targetAnchorPiece != null ? PrefabHammerPlugin.m_targetAnchorPiece.m_name : "None")}";

            // Status text
            ValheimUiBuilder.CreateLabel(parent, infoText, 19f, ValheimUiBuilder.ColorNorseGold, TextAlignmentOptions.Top, width: 0f, height: 26f, fontStyle: FontStyles.Bold);
            CreateSpacer(parent, 8f);

            // Label
            ValheimUiBuilder.CreateLabel(parent, "Enter Blueprint Name:", 18.5f, ValheimUiBuilder.ColorParchment, TextAlignmentOptions.TopLeft, 0f, 24f, FontStyles.Normal);

            // Input field
            s_saveInputField = ValheimUiBuilder.CreateInputField(
                parent, 
                "e.g. NorseLonghouse", 
                s_saveNameInput, 
                (text) => { s_saveNameInput = text; },
                new Vector2(670f, 36f),
                18f
            );

            if (s_saveInputField != null)
            {
                // Focuses the field on each build so the player can type at once and press Enter.
                s_saveInputField.ActivateInputField();
            }
            
            CreateSpacer(parent, 18f);
            ValheimUiBuilder.CreateDivider(parent, width: 670f);
            CreateSpacer(parent, 12f);

            // Button row
            var row = CreateRowContainer(parent, height: 36f);
            // Same save path as the Enter key in Update.
            ValheimUiBuilder.CreateButton(row.transform, "Save Combo", () => { ExecuteSave(); }, new Vector2(170f, 34f), 18f);
            ValheimUiBuilder.CreateButton(row.transform, "Close", () => { Hide(); }, new Vector2(130f, 34f), 18f);
        }

        private static void ExecuteSave()
        {
            // Null becomes empty and whitespace is trimmed, so "  " is rejected and " Hall " is
            // saved as "Hall".
            string name = (s_saveNameInput ?? "").Trim();
            if (string.IsNullOrEmpty(name))
            {
                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Cannot save: name is empty.");
                }
                return;
            }

            // The plugin reports success. Only on true is the name cleared and the Library shown;
            // on false the tab and typed name stay as they are.
            bool success = PrefabHammerPlugin.SaveCurrentCombo(name);
            if (success)
            {
                s_saveNameInput = "";
                SelectTab(1); // Switch to Library tab
            }
        }

        /// <summary>
        /// Each saved prefab gets one row, which is either a name with Rename and Delete buttons
        /// or, for s_renameIndex, an edit field with Save and Cancel.
        /// </summary>
        private static void BuildLibraryTab(Transform parent)
        {
            // List header
            ValheimUiBuilder.CreateLabel(parent, "Saved Blueprints Library:", 18.5f, ValheimUiBuilder.ColorParchment, TextAlignmentOptions.TopLeft, 0f, 0f, FontStyles.Normal);

            // Scroll view
            ValheimUiBuilder.CreateScrollView(
                parent, 
                new Vector2(690f, 335f), 
                out RectTransform scrollContent
            );

            var prefabs = PrefabHammerPlugin.m_customPrefabs;
            if (prefabs == null || prefabs.Count == 0)
            {
                ValheimUiBuilder.CreateLabel(
                    scrollContent, 
                    "No custom blueprints found in your library.", 
                    18f, 
                    ValheimUiBuilder.ColorMutedText, 
                    TextAlignmentOptions.Top,
                    width: 660f,
                    height: 60f,
                    fontStyle: FontStyles.Italic
                );
            }
            else
            {
                for (int i = 0; i < prefabs.Count; i++)
                {
                    var prefab = prefabs[i];
                    // Null entries are skipped but still use up an index, so a row's index always
                    // equals its list position.
                    if (prefab == null) continue;

                    // The display name drops the prefix, e.g. "PrefabHammerPiece_Hall" becomes
                    // "Hall". This stripped name is also what RenamePrefab and DeletePrefab
                    // receive.
                    string prefabName = prefab.name.Replace("PrefabHammerPiece_", "");
                    // A per-iteration copy for the button lambdas, since a for loop's variable is
                    // shared by all iterations and closures would see its final value.
                    int index = i;

                    // Create row container
                    GameObject row = new GameObject($"LibRow_{prefabName}",
                        typeof(RectTransform),
                        typeof(Image),
                        typeof(HorizontalLayoutGroup),
                        typeof(LayoutElement));
                    row.transform.SetParent(scrollContent, false);
                    
                    var rectTrans = row.GetComponent<RectTransform>();
                    rectTrans.sizeDelta = new Vector2(0f, 36f);

                    var bgImg = row.GetComponent<Image>();
                    // When the sprite lookup returns null, the row falls back to a flat dark
                    // colour.
                    var sunkenSprite = ValheimUiBuilder.GetValheimSprite("box_sunken");
                    if (sunkenSprite != null)
                    {
                        bgImg.sprite = sunkenSprite;
                        bgImg.type = Image.Type.Sliced;
                        bgImg.color = new Color(0.12f, 0.10f, 0.08f, 0.85f);
                    }
                    else
                    {
                        bgImg.color = ValheimUiBuilder.ColorSunkenDark;
                    }

                    var layoutElem = row.GetComponent<LayoutElement>();
                    layoutElem.minHeight = 36f;
                    layoutElem.preferredHeight = 36f;
                    layoutElem.flexibleHeight = 0f;

                    var hlg = row.GetComponent<HorizontalLayoutGroup>();
                    // Children keep the sizes given at creation; the group only spaces, pads and
                    // centres them.
                    hlg.childControlWidth = false;
                    hlg.childControlHeight = false;
                    hlg.childForceExpandWidth = false;
                    hlg.childForceExpandHeight = false;
                    hlg.childAlignment = TextAnchor.MiddleCenter;
                    hlg.padding = new RectOffset(10, 10, 2, 2);
                    hlg.spacing = 8f;

                    // At most one row is in rename mode at a time, because s_renameIndex holds a
                    // single index.
                    if (s_renameIndex == index)
                    {
                        // Rename field layout
                        ValheimUiBuilder.CreateInputField(
                            row.transform, 
                            "New name", 
                            s_renameText, 
                            (text) => { s_renameText = text; },
                            new Vector2(380f, 28f),
                            18f
                        );

                        ValheimUiBuilder.CreateButton(row.transform, "Save", () =>
                        {
                            // On failure the row stays in rename mode with the typed text, so the
                            // player can correct it.
                            if (PrefabHammerPlugin.RenamePrefab(prefabName, s_renameText))
                            {
                                s_renameIndex = -1;
                                Refresh();
                            }
                        }, new Vector2(80f, 28f), 18f);

                        ValheimUiBuilder.CreateButton(row.transform, "Cancel", () =>
                        {
                            s_renameIndex = -1;
                            Refresh();
                        }, new Vector2(80f, 28f), 18f);
                    }
                    else
                    {
                        // Standard item layout
                        // Blueprint name label
                        ValheimUiBuilder.CreateLabel(row.transform, prefabName, 18f, ValheimUiBuilder.ColorNorseGold, TextAlignmentOptions.Left, width: 430f, height: 26f, fontStyle: FontStyles.Bold);

                        // Rename button
                        ValheimUiBuilder.CreateButton(row.transform, "Rename", () =>
                        {
                            // Entering rename disarms any pending delete so the two modes never
                            // show together.
                            s_renameIndex = index;
                            s_renameText = prefabName;
                            s_deleteConfirmIndex = -1;
                            Refresh();
                        }, new Vector2(90f, 28f), 18f);

                        // Delete button
                        string deleteText = s_deleteConfirmIndex == index ? "Confirm?" : "Delete";
                        
                        var delBtn = ValheimUiBuilder.CreateButton(row.transform, deleteText, () =>
                        {
                            // A second click on the armed row deletes it; clicking Delete on
                            // another row just moves the arm there.
                            if (s_deleteConfirmIndex == index)
                            {
                                PrefabHammerPlugin.DeletePrefab(prefabName);
                                s_deleteConfirmIndex = -1;
                                Refresh();
                            }
                            else
                            {
                                s_deleteConfirmIndex = index;
                                Refresh();
                            }
                        }, new Vector2(100f, 28f), 18f);

                        if (s_deleteConfirmIndex == index)
                        {
                            // An armed "Confirm?" button is tinted red to stand out from the other
                            // rows.
                            ValheimUiBuilder.SetButtonTextColor(delBtn, new Color(1.00f, 0.40f, 0.30f, 1f));
                        }
                    }
                }
            }

            // The divider and Close row are added to the tab content after the scroll view, so
            // they sit below the list.
            ValheimUiBuilder.CreateDivider(parent, width: 690f);

            // Bottom row
            var botRow = CreateRowContainer(parent, height: 36f);
            ValheimUiBuilder.CreateButton(botRow.transform, "Close", () => { Hide(); }, new Vector2(130f, 32f), 18f);
        }

        private static void BuildUndoTab(Transform parent)
        {
            // Header
            ValheimUiBuilder.CreateLabel(parent, "Recent Blueprint Placements (Undo to dismantle & refund):", 18.5f, ValheimUiBuilder.ColorParchment, TextAlignmentOptions.TopLeft, width: 0f, height: 0f);

            // Clean destroyed or empty records
            PrefabHammerPlugin.m_placementHistory.RemoveAll(record => 
                record.pieces == null || record.pieces.Count == 0 || 
                record.pieces.TrueForAll(p => p == null)
            );

            // Scroll View
            ValheimUiBuilder.CreateScrollView(
                parent, 
                new Vector2(690f, 335f), 
                out RectTransform scrollContent
            );

            var history = PrefabHammerPlugin.m_placementHistory;
            if (history == null || history.Count == 0)
            {
                ValheimUiBuilder.CreateLabel(
                    scrollContent, 
                    "No recent blueprint placements recorded.", 
                    18f, 
                    ValheimUiBuilder.ColorMutedText, 
                    TextAlignmentOptions.Top,
                    width: 660f,
                    height: 60f,
                    fontStyle: FontStyles.Italic
                );
            }
            else
            {
                // Render newest placements first
                for (int i = 0; i < history.Count; i++)
                {
                    // Newest first: with 3 records, i=0 shows revIndex 2, the last one added.
                    // revIndex is also the undo confirm key and the argument to UndoPlacement.
                    int revIndex = history.Count - 1 - i;
                    var record = history[revIndex];
                    if (record == null) continue;

                    // Counts only non-null pieces; a null list gives 0.
                    int aliveCount = 0;
                    if (record.pieces != null)
                    {
                        for (int p = 0; p < record.pieces.Count; p++)
                        {
                            if (record.pieces[p] != null) aliveCount++;
                        }
                    }

                    // Age uses Time.time and is computed only when the tab is rebuilt, so it does
                    // not tick while the window sits open. Under 60 seconds it shows seconds,
                    // otherwise whole minutes, e.g. 59.9 gives "59s ago" and 150 gives "2m ago".
                    float ageSec = Time.time - record.timestamp;
                    string ageText = ageSec < 60f ? $"{(int)ageSec}s ago" : $"{(int)(ageSec / 60f)}m ago";

                    string recLabel = $"{record.blueprintName} ({aliveCount} pieces, {ageText})";

                    // Create row container
                    GameObject row = new GameObject($"UndoRow_{revIndex}",
                        typeof(RectTransform),
                        typeof(Image),
                        typeof(HorizontalLayoutGroup),
                        typeof(LayoutElement));
                    row.transform.SetParent(scrollContent, false);
                    
                    var rectTrans = row.GetComponent<RectTransform>();
                    rectTrans.sizeDelta = new Vector2(0f, 36f);

                    var bgImg = row.GetComponent<Image>();
                    var sunkenSprite = ValheimUiBuilder.GetValheimSprite("box_sunken");
                    if (sunkenSprite != null)
                    {
                        bgImg.sprite = sunkenSprite;
                        bgImg.type = Image.Type.Sliced;
                        bgImg.color = new Color(0.12f, 0.10f, 0.08f, 0.85f);
                    }
                    else
                    {
                        bgImg.color = ValheimUiBuilder.ColorSunkenDark;
                    }

                    var layoutElem = row.GetComponent<LayoutElement>();
                    layoutElem.minHeight = 36f;
                    layoutElem.preferredHeight = 36f;
                    layoutElem.flexibleHeight = 0f;

                    var hlg = row.GetComponent<HorizontalLayoutGroup>();
                    hlg.childControlWidth = false;
                    hlg.childControlHeight = false;
                    hlg.childForceExpandWidth = false;
                    hlg.childForceExpandHeight = false;
                    hlg.childAlignment = TextAnchor.MiddleCenter;
                    hlg.padding = new RectOffset(10, 10, 2, 2);
                    hlg.spacing = 8f;

                    ValheimUiBuilder.CreateLabel(row.transform, recLabel, 18f, ValheimUiBuilder.ColorParchment, TextAlignmentOptions.Left, width: 520f, height: 26f);

                    string undoText = s_undoConfirmIndex == revIndex ? "Confirm?" : "Undo";
                    var undoBtn = ValheimUiBuilder.CreateButton(row.transform, undoText, () =>
                    {
                        // A second click on the armed row undoes it; the first click only arms it
                        // and rebuilds.
                        if (s_undoConfirmIndex == revIndex)
                        {
                            // Execute undo
                            PrefabHammerPlugin.UndoPlacement(revIndex);
                            s_undoConfirmIndex = -1;
                            // Refresh reruns the prune, so a record whose pieces all compare equal
                            // to null leaves the list.
                            Refresh();
                        }
                        else
                        {
                            s_undoConfirmIndex = revIndex;
                            Refresh();
                        }
                    }, new Vector2(105f, 28f), 18f);

                    if (s_undoConfirmIndex == revIndex)
                    {
                        ValheimUiBuilder.SetButtonTextColor(undoBtn, new Color(1.00f, 0.40f, 0.30f, 1f));
                    }
                }
            }

            ValheimUiBuilder.CreateDivider(parent, width: 690f);

            var botRow = CreateRowContainer(parent, height: 36f);
            ValheimUiBuilder.CreateButton(botRow.transform, "Close", () => { Hide(); }, new Vector2(130f, 32f), 18f);
        }

        /// <summary>
        /// Builds a fixed-height horizontal row that centres children at their own sizes with 15
        /// units between them; every row made here is named "BotRow".
        /// </summary>
        private static GameObject CreateRowContainer(Transform parent, float height)
        {
            GameObject row = new GameObject("BotRow",
                typeof(RectTransform),
                typeof(HorizontalLayoutGroup),
                typeof(LayoutElement));
            row.transform.SetParent(parent, false);

            var layoutElement = row.GetComponent<LayoutElement>();
            layoutElement.minHeight = height;
            layoutElement.preferredHeight = height;

            var hlg = row.GetComponent<HorizontalLayoutGroup>();
            hlg.childControlWidth = false;
            hlg.childControlHeight = false;
            hlg.childForceExpandWidth = false;
            hlg.childForceExpandHeight = false;
            hlg.childAlignment = TextAnchor.MiddleCenter;
            hlg.spacing = 15f;

            return row;
        }

        /// <summary>
        /// Creates an empty object whose LayoutElement sets both the minimum and preferred height
        /// to the value passed in.
        /// </summary>
        private static GameObject CreateSpacer(Transform parent, float height)
        {
            GameObject spacer = new GameObject("Spacer",
                typeof(RectTransform),
                typeof(LayoutElement));
            spacer.transform.SetParent(parent, false);
            var layoutElement = spacer.GetComponent<LayoutElement>();
            layoutElement.minHeight = height;
            layoutElement.preferredHeight = height;
            return spacer;
        }
    }
}
