/*
 * Adds an extra "PrefabTab" category tab to the game's build menu by cloning the first existing
 * tab when the Hud wakes, then re-lays out the tab row after every build update. While the mod is
 * enabled and the tab row has no GridLayoutGroup, tabs at index 5 and beyond move into a second
 * row created inside the tab backdrop. Controls below the tabs are then pushed down 35 units, and
 * the window and any background frames grow by the same amount. Two static dictionaries hold each
 * element's original position or size, so a shift is applied once and undone exactly. When the mod
 * is disabled or a grid layout is present, the overflow tabs go back to the first row, the second
 * row is destroyed and the shifts are reverted. ReparentCustomTabs is the shared entry point,
 * called once from the Awake postfix and again after each UpdateBuild.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using GUIFramework;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PrefabHammer {
    [HarmonyPatch(typeof(Hud), "Awake")]
    public static class Hud_Awake_Patch {
        /// <summary>
        /// The one second-row container, shared by every call; null while no second row exists. It
        /// is rebuilt when its parent no longer matches the tab row's parent, as happens with a new
        /// Hud.
        /// </summary>
        private static GameObject m_secondRow = null;

        // Tracks original anchor positions of pushed-down UiComponents to prevent cumulative shift drift
        private static Dictionary<RectTransform, Vector2> m_originalPositions = new Dictionary<RectTransform, Vector2>();
        // Tracks original size deltas of enlarged bounding layout containers
        private static Dictionary<RectTransform, Vector2> m_originalSizes = new Dictionary<RectTransform, Vector2>();

        /// <summary>
        /// Runs after Hud.Awake. It returns early if a tab named "PrefabTab" is already in the
        /// array, so the same Hud never gets two. Otherwise it clones the first tab under the same
        /// parent and places the clone last.
        /// </summary>
        public static void Postfix(Hud __instance) {
            if (__instance == null || __instance.m_pieceCategoryTabs == null || __instance.m_pieceCategoryTabs.Length == 0) return;

            foreach (var tab in __instance.m_pieceCategoryTabs) {
                if (tab != null && tab.name == "PrefabTab") return;
            }

            GameObject template = __instance.m_pieceCategoryTabs[0];
            if (template == null) return;

            GameObject customTab = UnityEngine.Object.Instantiate(template, template.transform.parent);
            if (customTab == null) return;

            customTab.name = "PrefabTab";
            customTab.transform.SetAsLastSibling();

            // The clone carries the template's click handlers, so all three are cleared. Only
            // left-down is then bound to the Hud's OnLeftClickCategory for this instance, looked
            // up by reflection to reach non-public methods; if that lookup fails, the tab has no
            // handler.
            var inputHandler = customTab.GetComponent<UIInputHandler>();
            if (inputHandler != null) {
                inputHandler.m_onLeftDown = null;
                inputHandler.m_onLeftClick = null;
                inputHandler.m_onLeftUp = null;

                var method = typeof(Hud).GetMethod("OnLeftClickCategory", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (method != null) {
                    var action = (Action<UIInputHandler>)Delegate.CreateDelegate(typeof(Action<UIInputHandler>), __instance, method);
                    inputHandler.m_onLeftDown = action;
                }
            }

            // Push to m_pieceCategoryTabs array so game UpdateCategorySelection activates and highlights it
            var newTabs = new GameObject[__instance.m_pieceCategoryTabs.Length + 1];
            // Arrays cannot grow, so the tabs are copied into one a slot longer. With 5 original
            // tabs the new array has 6 and the custom tab sits at index 5, the first index the
            // overflow loops send to the second row.
            Array.Copy(__instance.m_pieceCategoryTabs, newTabs, __instance.m_pieceCategoryTabs.Length);
            newTabs[newTabs.Length - 1] = customTab;
            __instance.m_pieceCategoryTabs = newTabs;

            ReparentCustomTabs(__instance);

            UnityEngine.Debug.Log("[PrefabHammer] Successfully added Prefab category tab to build menu.");
        }

        // Applies/restores an anchoredPosition shift to a RectTransform child, tracking original state
        private static void ApplyShift(RectTransform childRT, bool shift, float shiftAmount) {
            // Shifting records the original anchoredPosition only the first time, so calls made
            // every update never add up. With shiftAmount -35, a child at y = -40 moves to -75
            // once and stays there. Restoring only acts on a recorded entry and then drops it.
            if (shift) {
                if (!m_originalPositions.ContainsKey(childRT)) {
                    m_originalPositions[childRT] = childRT.anchoredPosition;
                    childRT.anchoredPosition = new Vector2(childRT.anchoredPosition.x, childRT.anchoredPosition.y + shiftAmount);
                    UnityEngine.Debug.Log("[PrefabHammer] Shifted sibling " + childRT.name + " down by " + (-shiftAmount) + "px. New anchoredPos=" + childRT.anchoredPosition);
                }
            } else {
                if (m_originalPositions.TryGetValue(childRT, out Vector2 origPos)) {
                    childRT.anchoredPosition = origPos;
                    m_originalPositions.Remove(childRT);
                    UnityEngine.Debug.Log("[PrefabHammer] Restored sibling " + childRT.name + " to original anchoredPos=" + origPos);
                }
            }
        }

        // Applies/restores a sizeDelta height change to a RectTransform bounding container, tracking original state
        private static void ApplySizeDeltaY(RectTransform rt, bool shift, float sizeChange) {
            // Follows the same record-once and restore-once rule as ApplyShift, but changes
            // sizeDelta.y instead of position; a height of 200 becomes 235 and later returns to
            // 200.
            if (shift) {
                if (!m_originalSizes.ContainsKey(rt)) {
                    m_originalSizes[rt] = rt.sizeDelta;
                    rt.sizeDelta = new Vector2(rt.sizeDelta.x, rt.sizeDelta.y + sizeChange);
                    UnityEngine.Debug.Log("[PrefabHammer] Adjusted size of " + rt.name + " height by " + sizeChange + "px. New sizeDelta=" + rt.sizeDelta);
                }
            } else {
                if (m_originalSizes.TryGetValue(rt, out Vector2 origSize)) {
                    rt.sizeDelta = origSize;
                    m_originalSizes.Remove(rt);
                    UnityEngine.Debug.Log("[PrefabHammer] Restored size of " + rt.name + " to original sizeDelta=" + origSize);
                }
            }
        }

        /// <summary>
        /// Walks up from the first tab to the tab row, then to the tab backdrop, then to the window
        /// root. The window root is the piece selection window if set, otherwise the backdrop's
        /// parent. It returns without changes if any link is null.
        /// </summary>
        public static void ShiftElementsBelowTabs(Hud hud, bool shift) {
            if (hud == null || hud.m_pieceCategoryTabs == null || hud.m_pieceCategoryTabs.Length == 0) return;

            GameObject template = hud.m_pieceCategoryTabs[0];
            if (template == null) return;

            Transform tabRowRoot = template.transform.parent;
            if (tabRowRoot == null) return;

            Transform tabBkg = tabRowRoot.parent;
            if (tabBkg == null) return;

            Transform windowRoot = hud.m_pieceSelectionWindow != null ? hud.m_pieceSelectionWindow.transform : tabBkg.parent;
            if (windowRoot == null) return;

            // A negative y offset on anchoredPosition moves elements down in Unity UI; 35 matches
            // the growth given to the frames.
            float shiftAmount = -35.0f;

            // Sanity Clean Trackers if any stale references died on map transition
            var deadPos = new List<RectTransform>();
            // Destroyed Unity objects compare equal to null, so entries for transforms lost with a
            // scene are collected first and removed afterwards, because a Dictionary cannot be
            // changed while it is being enumerated.
            foreach (var kvp in m_originalPositions) {
                if (kvp.Key == null) deadPos.Add(kvp.Key);
            }
            foreach (var dead in deadPos) m_originalPositions.Remove(dead);

            var deadSize = new List<RectTransform>();
            foreach (var kvp in m_originalSizes) {
                if (kvp.Key == null) deadSize.Add(kvp.Key);
            }
            foreach (var dead in deadSize) m_originalSizes.Remove(dead);

            // Grow the enclosing menu frame by 35.0f height to contain double rows
            RectTransform windowRT = windowRoot.GetComponent<RectTransform>();
            if (windowRT != null) {
                ApplySizeDeltaY(windowRT, shift, 35.0f);
            }

            // Process elements inside tabBkg below the tab row
            RectTransform tabRowRT = tabRowRoot.GetComponent<RectTransform>();
            if (tabRowRT != null) {
                // A child counts as below the tab row only if its local y is more than 5 under the
                // row's. With the row at -20, a child at -30 is shifted and one at -22 is not.
                float tabRowThreshold = tabRowRT.localPosition.y;
                for (int i = 0; i < tabBkg.childCount; i++) {
                    Transform child = tabBkg.GetChild(i);
                    // The row itself and the second row are skipped so that only the controls
                    // around them move.
                    if (child == null || child == tabRowRoot || child.gameObject.name == "PrefabHammer_SecondTabRow") continue;

                    RectTransform childRT = child.GetComponent<RectTransform>();
                    if (childRT == null) continue;

                    if (childRT.localPosition.y < tabRowThreshold - 5.0f) {
                        ApplyShift(childRT, shift, shiftAmount); // Push controls down
                    }
                }
            }

            // Process elements inside windowRoot below tabBkg (e.g. search text boxes, channel buttons)
            RectTransform tabBkgRT = tabBkg.GetComponent<RectTransform>();
            if (tabBkgRT != null) {
                float tabBkgThreshold = tabBkgRT.localPosition.y;
                for (int i = 0; i < windowRoot.childCount; i++) {
                    Transform child = windowRoot.GetChild(i);
                    if (child == null || child == tabBkg || child.gameObject.name == "PrefabHammer_SecondTabRow") continue;

                    RectTransform childRT = child.GetComponent<RectTransform>();
                    if (childRT == null) continue;

                    // Names are matched in lower case, so "Bkg" and "bkg" both count. The
                    // background test comes before the position test, so a frame lying below the
                    // backdrop is resized rather than moved.
                    string nameLower = child.gameObject.name.ToLower();
                    bool isBackground = nameLower.Contains("bkg") || nameLower.Contains("background") || nameLower.Contains("border") || nameLower.Contains("frame") || nameLower.Contains("shadow");

                    if (isBackground) {
                        ApplySizeDeltaY(childRT, shift, 35.0f); // Grow background frames
                    } else if (childRT.localPosition.y < tabBkgThreshold - 5.0f) {
                        ApplyShift(childRT, shift, shiftAmount); // Push controls down
                    }
                }
            }
        }

        /// <summary>
        /// Removes any GridLayoutGroup at once with DestroyImmediate, then makes sure the row has
        /// an enabled HorizontalLayoutGroup. The spacing, alignment and padding values apply only
        /// when that group is newly added; an existing one keeps its own settings. templateTab is
        /// only null-checked.
        /// </summary>
        public static void EnforceGridLayout(Transform parent, GameObject templateTab) {
            if (parent == null || templateTab == null) return;

            var existingGridLayout = parent.GetComponent<GridLayoutGroup>();
            if (existingGridLayout != null) {
                UnityEngine.Object.DestroyImmediate(existingGridLayout);
            }

            var layoutGroup = parent.GetComponent<HorizontalLayoutGroup>();
            if (layoutGroup == null) {
                layoutGroup = parent.gameObject.AddComponent<HorizontalLayoutGroup>();
                layoutGroup.spacing = 10f;
                layoutGroup.childAlignment = TextAnchor.UpperLeft;
                layoutGroup.childControlWidth = true;
                layoutGroup.childControlHeight = true;
                layoutGroup.childForceExpandWidth = false;
                layoutGroup.childForceExpandHeight = true;
                layoutGroup.padding = new RectOffset(16, 16, 0, 0);
            }

            if (!layoutGroup.enabled) {
                layoutGroup.enabled = true;
            }

            // Create a dedicated second row container inside the tab backdrop
            if (m_secondRow == null || m_secondRow.transform.parent != parent.parent) {
                if (m_secondRow != null) {
                    UnityEngine.Object.DestroyImmediate(m_secondRow);
                }

                m_secondRow = new GameObject("PrefabHammer_SecondTabRow", typeof(RectTransform));
                m_secondRow.transform.SetParent(parent.parent, false);

                // Position it 30 pixels below the original tab row inside tab_bkg
                var secondRowRT = m_secondRow.GetComponent<RectTransform>();
                var parentRT = parent.GetComponent<RectTransform>();
                if (parentRT != null && secondRowRT != null) {
                    secondRowRT.anchorMin = parentRT.anchorMin;
                    secondRowRT.anchorMax = parentRT.anchorMax;
                    secondRowRT.pivot = parentRT.pivot;
                    secondRowRT.sizeDelta = parentRT.sizeDelta;
                    // Same anchors, pivot and size as the first row, placed 30 units lower; e.g. a
                    // row at anchored y 10 gives a second row at -20.
                    secondRowRT.anchoredPosition = new Vector2(parentRT.anchoredPosition.x, parentRT.anchoredPosition.y - 30f);
                }

                // Add HorizontalLayout to second row
                var rowLayout = m_secondRow.AddComponent<HorizontalLayoutGroup>();
                rowLayout.spacing = layoutGroup.spacing;
                rowLayout.childAlignment = layoutGroup.childAlignment;
                rowLayout.childControlWidth = layoutGroup.childControlWidth;
                rowLayout.childControlHeight = layoutGroup.childControlHeight;
                rowLayout.childForceExpandWidth = false;
                rowLayout.childForceExpandHeight = layoutGroup.childForceExpandHeight;
                if (layoutGroup.padding != null) {
                    rowLayout.padding = new RectOffset(layoutGroup.padding.left, layoutGroup.padding.right, layoutGroup.padding.top, layoutGroup.padding.bottom);
                }
            }
        }

        /// <summary>
        /// Decides in this order: mod disabled means hide the tab and undo everything; a
        /// GridLayoutGroup on the row means show the tab and undo everything; otherwise show the
        /// tab and build the two-row layout. Any exception is logged as a warning with its message
        /// only.
        /// </summary>
        public static void ReparentCustomTabs(Hud hud) {
            try {
                if (hud == null || hud.m_pieceCategoryTabs == null || hud.m_pieceCategoryTabs.Length == 0) return;

                GameObject template = hud.m_pieceCategoryTabs[0];
                if (template == null) return;

                Transform tabRowRoot = template.transform.parent;
                if (tabRowRoot == null) return;

                GameObject customTab = null;
                foreach (var t in hud.m_pieceCategoryTabs) {
                    if (t != null && t.name == "PrefabTab") {
                        customTab = t;
                        break;
                    }
                }

                if (!PrefabHammerPlugin.configEnabled.Value) {
                    if (customTab != null && customTab.activeSelf) {
                        customTab.SetActive(false);
                    }
                    ShiftElementsBelowTabs(hud, false);

                    if (m_secondRow != null) {
                        // The first five tabs always stay in the original row. Only tabs still
                        // under the second row are moved back, and this happens before the row is
                        // destroyed so they are not destroyed with it.
                        for (int i = 5; i < hud.m_pieceCategoryTabs.Length; i++) {
                            GameObject t = hud.m_pieceCategoryTabs[i];
                            if (t != null && t.transform.parent == m_secondRow.transform) {
                                t.transform.SetParent(tabRowRoot, false);
                            }
                        }
                        UnityEngine.Object.DestroyImmediate(m_secondRow);
                        m_secondRow = null;
                    }
                    return;
                }

                var gridLayout = tabRowRoot.GetComponent<GridLayoutGroup>();
                if (gridLayout != null) {
                    if (customTab != null && !customTab.activeSelf) {
                        customTab.SetActive(true);
                    }
                    ShiftElementsBelowTabs(hud, false);

                    if (m_secondRow != null) {
                        for (int i = 5; i < hud.m_pieceCategoryTabs.Length; i++) {
                            GameObject t = hud.m_pieceCategoryTabs[i];
                            if (t != null && t.transform.parent == m_secondRow.transform) {
                                t.transform.SetParent(tabRowRoot, false);
                            }
                        }
                        UnityEngine.Object.DestroyImmediate(m_secondRow);
                        m_secondRow = null;
                    }
                    return;
                }

                if (customTab != null && !customTab.activeSelf) {
                    customTab.SetActive(true);
                }

                EnforceGridLayout(tabRowRoot, template);

                // EnforceGridLayout normally leaves a second row in place; this guard stops the
                // overflow pass if one is missing.
                if (m_secondRow == null) return;

                // The second row is shown, and the surrounding elements shifted, only if some
                // overflow tab is active. With 6 tabs and index 5 inactive, the row is hidden and
                // all shifts are reverted.
                bool anyActiveInOverflow = false;
                for (int i = 5; i < hud.m_pieceCategoryTabs.Length; i++) {
                    GameObject t = hud.m_pieceCategoryTabs[i];
                    if (t != null) {
                        if (t.transform.parent != m_secondRow.transform) {
                            t.transform.SetParent(m_secondRow.transform, false);
                        }
                        if (t.activeSelf) {
                            anyActiveInOverflow = true;
                        }
                    }
                }

                // SetActive is called only when the state actually changes, since this runs on
                // every build update.
                if (m_secondRow.activeSelf != anyActiveInOverflow) {
                    m_secondRow.SetActive(anyActiveInOverflow);
                }

                ShiftElementsBelowTabs(hud, anyActiveInOverflow);
            } catch (Exception ex) {
                UnityEngine.Debug.LogWarning("[PrefabHammer] Defensive catch in ReparentCustomTabs: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Priority.Last makes Harmony run this postfix after the other UpdateBuild postfixes, so the
    /// layout pass sees the tab states they leave behind.
    /// </summary>
    [HarmonyPatch(typeof(Hud), "UpdateBuild")]
    public static class Hud_UpdateBuild_Patch {
        [HarmonyPriority(Priority.Last)]
        [HarmonyPostfix]
        public static void Postfix(Hud __instance) {
            // Re-applies the tab layout, then refreshes the requirements display. Any exception is
            // swallowed silently so the game's build update goes on.
            try {
                Hud_Awake_Patch.ReparentCustomTabs(__instance);
                PrefabHammerPlugin.UpdateRequirementsDisplay(__instance);
            } catch (Exception) {
            }
        }
    }
}
