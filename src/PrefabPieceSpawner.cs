/*
 * Turns a placed placeholder piece into the full set of game pieces listed in a blueprint,
 * spawning them over several frames. When OnPlaced runs, the spawner first records a budget of
 * non-cheated materials from the player's inventory and from nearby chests reported by a detected
 * craft-from-chests mod. It then strips the placeholder's visual child and collider, resolves the
 * blueprint, logs Harmony patches on a few engine methods and starts the SpawnComponentsBatched
 * coroutine. That coroutine places each resolvable component relative to the placeholder's pose,
 * sets creator and cheat flags, spends the budget piece by piece, updates build stats, turns
 * structural components back on, records the placement and destroys the placeholder. The budget
 * dictionary is the state shared between OnPlaced and the coroutine, so it is filled before the
 * coroutine starts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using HarmonyLib;

namespace PrefabHammer
{
    /// <summary>
    /// Lives on the placeholder object. The game calls IPlaced.OnPlaced after the player places it,
    /// and that call drives the rest of the class.
    /// </summary>
    public class PrefabPieceSpawner : MonoBehaviour, IPlaced
    {
        /// <summary>
        /// Set from outside before placement when available; if still null at OnPlaced, it is
        /// looked up by the object's name in the plugin's loaded blueprints.
        /// </summary>
        public Blueprint blueprint;

        public void OnPlaced()
        {
            // Only read by the Start log, which shows whether OnPlaced had already run by the time
            // Unity called Start.
            m_wasPlaced = true;
            Debug.Log("[PrefabHammer] Spawner OnPlaced called. Triggering blueprint spawning...");

            // --- CLEAN MATERIAL SNAPSHOT ---
            // If cheat mode is NOT active, scan the player's inventory right now and record
            // exactly how many clean (non-cheated) items of each type we have.
            // Any pieces exceeding this budget are tainted — even if the local player currently holds cheated items.
            if (!(Player.m_localPlayer != null && Player.m_localPlayer.NoCostCheat()) &&
                !(ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)) &&
                Player.m_localPlayer != null)
            {
                // The budget is built here, before any spawning, so it reflects the inventory at
                // the moment of placement. If this branch is skipped the dictionary stays empty,
                // and in the non-free-build path any piece with a resource requirement then fails
                // the budget check.
                PopulateCleanResourceBudget(Player.m_localPlayer);
            }

            // Destroy visual dummy meshes and any collider to prevent them from absorbing hammer clicks!
            Transform visual = transform.Find("Visual");
            if (visual != null)
            {
                // Unity defers Destroy until the end of the current frame, so the child still
                // exists for the rest of this call but is gone before any later hammer click is
                // processed.
                GameObject.Destroy(visual.gameObject);
                Debug.Log("[PrefabHammer] Destroyed visual dummy meshes on placed parent clone.");
            }

            BoxCollider dummyCollider = GetComponent<BoxCollider>();
            if (dummyCollider != null)
            {
                GameObject.Destroy(dummyCollider);
                Debug.Log("[PrefabHammer] Destroyed root BoxCollider on placed parent clone.");
            }

            // Primary fallback resolve using our clean static dictionary
            if (blueprint == null)
            {
                // Strips the clone suffix and the placeholder prefix to get the dictionary key,
                // e.g. "PrefabHammerPiece_Tower(Clone)" becomes "Tower".
                string cleanName = gameObject.name.Replace("(Clone)", "").Replace("PrefabHammerPiece_", "").Trim();
                if (PrefabHammerPlugin.m_loadedBlueprints.TryGetValue(cleanName, out Blueprint foundBlueprint))
                {
                    blueprint = foundBlueprint;
                    Debug.Log("[PrefabHammer] Spawner successfully resolved blueprint '" + cleanName + "' from static dictionary.");
                }
            }

            if (blueprint == null)
            {
                Debug.LogError("[PrefabHammer] Spawner ERROR: blueprint is null!");
                // With no blueprint there is nothing to spawn, so the placeholder is removed and
                // no coroutine is started.
                GameObject.Destroy(gameObject);
                return;
            }

            if (blueprint.components == null)
            {
                Debug.LogError("[PrefabHammer] Spawner ERROR: blueprint.components is null!");
                // The coroutine indexes blueprint.components directly, so a null array must stop
                // here rather than fail later inside the coroutine.
                GameObject.Destroy(gameObject);
                return;
            }

            // Log method patches to debug any JVL or other transpiler blocking object spawning!
            LogHarmonyPatches();

            // Start spawning pieces in batches across multiple frames to avoid freezing
            StartCoroutine(SpawnComponentsBatched());
        }
        private void Start()
        {
            // Diagnostic only: reports the clone's name, instance id and whether OnPlaced had
            // already run.
            Debug.Log("[PrefabHammer] Spawner Start: name='" + gameObject.name + "', instanceId=" + gameObject.GetInstanceID() + ", wasPlaced=" + m_wasPlaced);
        }

        /// <summary>
        /// Spawns every component of the blueprint, yielding a frame after each batch so placement
        /// of a large blueprint is spread over time. It reads m_cleanResourceBudget, which OnPlaced
        /// filled, and subtracts from it as pieces consume materials. After the loop it re-enables
        /// WearNTear in batches, refreshes cluster stats, records the placement with the plugin and
        /// destroys the placeholder.
        /// </summary>
        private IEnumerator SpawnComponentsBatched()
        {
            int totalComponents = blueprint.components.Length;
            Debug.Log("[PrefabHammer] Spawner placing prefab piece '" + blueprint.name + "' with " + totalComponents + " components (batched).");

            // The placeholder's pose is captured once, so every component is placed against the
            // same origin even across the frames the coroutine spans.
            Vector3 basePos = transform.position;
            Quaternion baseRot = transform.rotation;

            // Stays 0 when there is no local player; that value is then written as the creator of
            // every piece.
            long creatorID = 0L;
            Splatform.PlatformUserID platformUserID = default(Splatform.PlatformUserID);
            bool hasPlatformUserID = false;

            if (Player.m_localPlayer != null)
            {
                creatorID = Player.m_localPlayer.GetPlayerID();
                try
                {
                    // Any exception from the platform layer is caught below, and the pieces then
                    // fall back to the id-only creator path.
                    if (Splatform.PlatformManager.DistributionPlatform != null && Splatform.PlatformManager.DistributionPlatform.LocalUser != null)
                    {
                        platformUserID = Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID;
                        hasPlatformUserID = true;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[PrefabHammer] Error retrieving platform user ID: " + e.Message);
                }
            }

            // Evaluate if cheat mode is active on the client that performs placement
            bool wasFreeBuild = (Player.m_localPlayer != null && Player.m_localPlayer.NoCostCheat()) ||
                                ((ZoneSystem.instance != null) && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost));

            Debug.Log("[PrefabHammer] Spawner creatorID: " + creatorID + " | wasFreeBuild: " + wasFreeBuild + " | basePos: " + basePos + " | baseRot: " + baseRot.eulerAngles);

            int batchSize = 10;
            if (PrefabHammerPlugin.configBatchSize != null)
            {
                // The configured batch size is limited to 1..50, e.g. a setting of 0 becomes 1 and
                // 80 becomes 50; with no config entry the default of 10 is used.
                batchSize = Mathf.Clamp(PrefabHammerPlugin.configBatchSize.Value, 1, 50);
            }

            // Looked up once outside the loop; it may be null, in which case the fallback paths
            // only write the creator into the ZDO.
            FieldInfo creatorField = typeof(Piece).GetField("m_creator", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            int spawnedCount = 0;
            int piecesInBatch = 0;
            List<ZNetView> spawnedViews = new List<ZNetView>();
            List<WearNTear> wearNTears = new List<WearNTear>();

            for (int i = 0; i < totalComponents; i++)
            {
                BlueprintComponent comp = blueprint.components[i];
                GameObject prefab = ZNetScene.instance.GetPrefab(comp.prefabName);
                // A component whose prefab name is unknown to ZNetScene is skipped and counts
                // neither toward spawnedCount nor toward the batch.
                if (prefab == null)
                {
                    Debug.LogError("[PrefabHammer] Spawner ERROR: Prefab '" + comp.prefabName + "' not found in ZNetScene!");
                    continue;
                }

                // Skip any embedded parent placeholders
                if (comp.prefabName.StartsWith("PrefabHammerPiece_"))
                {
                    continue;
                }

                Vector3 localPos = new Vector3(comp.posX, comp.posY, comp.posZ);
                Quaternion localRot = new Quaternion(comp.rotX, comp.rotY, comp.rotZ, comp.rotW);

                // The local offset is rotated by the base rotation and then added to the base
                // position. Example: base (10,0,5) turned 90 degrees about Y and local (1,0,0)
                // give a rotated offset of (0,0,-1) and a world position of (10,0,4).
                Vector3 worldPos = basePos + (baseRot * localPos);
                // Rotations compose base first, so each piece keeps its orientation relative to
                // the placeholder.
                Quaternion worldRot = baseRot * localRot;

                Debug.Log("[PrefabHammer] [TRACE] Instantiating piece index=" + i + "/" + totalComponents + " name=" + comp.prefabName + " at " + worldPos);

                GameObject newPiece = null;
                try
                {
                    // Instantiate exceptions are caught so one failing prefab only skips that
                    // entry instead of ending the whole coroutine.
                    newPiece = UnityEngine.Object.Instantiate<GameObject>(prefab, worldPos, worldRot);
                }
                catch (Exception e)
                {
                    Debug.LogError("[PrefabHammer] Spawner ERROR: Failed to instantiate prefab '" + comp.prefabName + "' at index=" + i + ": " + e.Message);
                    continue;
                }

                if (newPiece == null)
                {
                    Debug.LogError("[PrefabHammer] Spawner ERROR: Failed to instantiate prefab '" + comp.prefabName + "' at index=" + i + " (returned null)!");
                    continue;
                }

                Debug.Log("[PrefabHammer] [TRACE] Instantiated piece index=" + i + " name=" + comp.prefabName + ". Querying components...");

                Piece pieceComp = newPiece.GetComponent<Piece>();
                ZNetView netView = newPiece.GetComponent<ZNetView>();

                Debug.Log("[PrefabHammer] [TRACE] Piece components: Piece=" + (pieceComp != null) + ", ZNetView=" + (netView != null) + " (isValid=" + (netView != null && netView.IsValid()) + ", hasZDO=" + (netView != null && netView.GetZDO() != null) + ")");

                // Only pieces with a valid view and ZDO get their synced position written and are
                // added to spawnedViews, the list later handed to AddPlacementRecord.
                if (netView != null && netView.IsValid() && netView.GetZDO() != null)
                {
                    netView.GetZDO().SetPosition(worldPos);
                    spawnedViews.Add(netView);
                }

                if (pieceComp != null)
                {
                    // SetCreator is tried first when a platform id is known; if it throws, the
                    // creator id is written through the reflected field and the ZDO "creator" key
                    // instead.
                    if (hasPlatformUserID)
                    {
                        try
                        {
                            pieceComp.SetCreator(creatorID, platformUserID);
                        }
                        catch
                        {
                            if (creatorField != null)
                            {
                                creatorField.SetValue(pieceComp, creatorID);
                            }
                            if (netView != null && netView.IsValid() && netView.GetZDO() != null)
                            {
                                netView.GetZDO().Set("creator", creatorID);
                            }
                        }
                    }
                    else
                    {
                        // Without a platform id the same fallback is used directly: the reflected
                        // m_creator field and the ZDO "creator" key.
                        if (creatorField != null)
                        {
                            creatorField.SetValue(pieceComp, creatorID);
                        }
                        if (netView != null && netView.IsValid() && netView.GetZDO() != null)
                        {
                            netView.GetZDO().Set("creator", creatorID);
                        }
                    }

                    // Stays false when the build was paid for within budget, or when the player
                    // profile's bypass flag is set.
                    bool isPieceCheated = false;
                    if (wasFreeBuild)
                    {
                        // Under free build every spawned piece is marked cheated unless the bypass
                        // flag is on, regardless of inventory.
                        isPieceCheated = !PlayerProfile.s_bypassCheatChecks;
                    }
                    else
                    {
                        // Stays true for pieces with no resources, so those never count as cheated
                        // outside free build.
                        bool sufficientBudget = true;
                        if (pieceComp.m_resources != null && pieceComp.m_resources.Length > 0)
                        {
                            // First pass only checks every requirement; nothing is subtracted
                            // until all of them fit, so a failing piece leaves the budget
                            // untouched for later pieces.
                            for (int r = 0; r < pieceComp.m_resources.Length; r++)
                            {
                                Piece.Requirement req = pieceComp.m_resources[r];
                                if (req != null && req.m_resItem != null && req.m_resItem.m_itemData != null && req.m_resItem.m_itemData.m_shared != null)
                                {
                                    string itemName = req.m_resItem.m_itemData.m_shared.m_name;
                                    int reqAmount = req.GetAmount(-1);

                                    // A material missing from the budget counts as zero. Example:
                                    // 20 clean wood and a piece needing 10 wood lets the first two
                                    // such pieces pass; the third finds 0 left and is marked
                                    // cheated.
                                    if (!m_cleanResourceBudget.TryGetValue(itemName, out int available) || available < reqAmount)
                                    {
                                        sufficientBudget = false;
                                        break;
                                    }
                                }
                            }

                            if (sufficientBudget)
                            {
                                // Second pass spends the budget. The same null checks as the first
                                // pass guarantee every key here was found there, so the indexer
                                // cannot hit a missing key.
                                for (int r = 0; r < pieceComp.m_resources.Length; r++)
                                {
                                    Piece.Requirement req = pieceComp.m_resources[r];
                                    if (req != null && req.m_resItem != null && req.m_resItem.m_itemData != null && req.m_resItem.m_itemData.m_shared != null)
                                    {
                                        string itemName = req.m_resItem.m_itemData.m_shared.m_name;
                                        int reqAmount = req.GetAmount(-1);
                                        m_cleanResourceBudget[itemName] -= reqAmount;
                                    }
                                }
                            }
                        }

                        if (!sufficientBudget)
                        {
                            isPieceCheated = !PlayerProfile.s_bypassCheatChecks;
                        }
                    }

                    Debug.Log("[PrefabHammer] [PIECE-CHECK] Subpiece #" + i + " ('" + comp.prefabName + "') isPieceCheated=" + isPieceCheated + " (wasFreeBuild=" + wasFreeBuild + ")");

                    if (netView != null && netView.IsValid() && netView.GetZDO() != null)
                    {
                        if (wasFreeBuild)
                        {
                            // PH_FreeBuild is only written for free builds, while s_cheated is
                            // only written when the piece itself is judged cheated; the two flags
                            // can differ when the bypass flag is set.
                            netView.GetZDO().Set("PH_FreeBuild", true);
                        }
                        if (isPieceCheated)
                        {
                            netView.GetZDO().Set(ZDOVars.s_cheated, true);
                        }
                    }

                    if (Player.m_localPlayer != null && Game.instance != null)
                    {
                        try
                        {
                            // Counts one build per spawned piece, passing the cheated flag
                            // through; an exception here is logged and does not stop spawning.
                            Game.instance.IncrementPlayerStat(PlayerStatType.Builds, 1f, isPieceCheated);

                            // Also increment per-piece stats in the internal player profile
                            PlayerProfile profile = Game.instance.GetPlayerProfile();
                            if (profile != null)
                            {
                                // Per-piece stats use the Piece's display name, not the prefab
                                // name from the blueprint.
                                profile.IncrementStatBuildPiecePlaced(pieceComp.m_name, 1f, isPieceCheated);
                            }
                        }
                        catch (Exception e)
                        {
                            Debug.LogWarning("[PrefabHammer] Error updating player stats for piece '" + pieceComp.m_name + "': " + e.Message);
                        }
                    }

                    WearNTear wearNTear = newPiece.GetComponent<WearNTear>();
                    if (wearNTear != null)
                    {
                        // WearNTear stays disabled until every piece of the blueprint exists, so
                        // its per-frame updates do not run while neighbouring pieces are still
                        // missing.
                        wearNTear.enabled = false;
                        wearNTears.Add(wearNTear);
                    }
                }

                // Counted for every instantiated object, including those without a Piece
                // component.
                spawnedCount++;
                piecesInBatch++;

                // The coroutine yields once after every batchSize spawned pieces. Skipped entries
                // don't advance it.
                if (piecesInBatch >= batchSize)
                {
                    piecesInBatch = 0;
                    Debug.Log("[PrefabHammer] [TRACE] Batch complete: spawnedCount=" + spawnedCount + "/" + totalComponents + ". Sending message...");
                    if (Player.m_localPlayer != null)
                    {
                        try
                        {
                            // Progress is shown once per batch, e.g. with batchSize 10 and 25
                            // pieces the player sees 10/25 and 20/25 before the final message.
                            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Placing " + blueprint.name + "... " + spawnedCount + "/" + totalComponents, 0, null, false);
                        }
                        catch (Exception e)
                        {
                            Debug.LogError("[PrefabHammer] [TRACE] Error sending progress message: " + e.Message);
                        }
                    }
                    Debug.Log("[PrefabHammer] [TRACE] Batch complete: yielding to next frame...");
                    // Hands control back to Unity; the coroutine resumes on the next frame from
                    // this point.
                    yield return null;
                    Debug.Log("[PrefabHammer] [TRACE] Batch complete: resumed on next frame!");
                }
            }

            Debug.Log("[PrefabHammer] Re-enabling stability for " + wearNTears.Count + " WearNTear components in batches of " + batchSize + ".");
            int enabledInBatch = 0;
            // Each stored WearNTear gets its OnPlaced call and is enabled again, in the same batch
            // size as spawning; entries destroyed meanwhile are null and skipped but still count
            // toward the batch.
            foreach (WearNTear wt in wearNTears)
            {
                if (wt != null)
                {
                    wt.OnPlaced();
                    wt.enabled = true;
                }

                enabledInBatch++;
                if (enabledInBatch >= batchSize)
                {
                    enabledInBatch = 0;
                    yield return null;
                }
            }

            // One more frame passes after the last enable before cluster stats are recalculated.
            yield return null;

            // Recalculate cluster building stats
            try
            {
                // Run once for the whole blueprint rather than per piece; a failure only logs a
                // warning.
                Piece.CheckClusteredBuildPieceStats();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[PrefabHammer] Error in CheckClusteredBuildPieceStats: " + e.Message);
            }

            // Final message
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Placed " + blueprint.name + " (" + spawnedCount + " pieces)", 0, null, false);
            }

            // Recorded after all pieces are spawned, with only the views that had a valid ZDO and
            // the free-build flag of this placement.
            PrefabHammerPlugin.AddPlacementRecord(blueprint.name, spawnedViews, wasFreeBuild);

            Debug.Log("[PrefabHammer] Spawner finished spawning " + spawnedCount + " components for '" + blueprint.name + "'. Destroying local dummy parent.");

            Piece dummyPiece = gameObject.GetComponent<Piece>();
            if (dummyPiece != null)
            {
                // The placeholder's own requirements are emptied before it is destroyed, so its
                // Piece carries no resource list at that point.
                dummyPiece.m_resources = new Piece.Requirement[0];
            }

            GameObject.Destroy(gameObject);
        }

        /// <summary>
        /// Clean item counts keyed by the item's shared name. It is filled by
        /// PopulateCleanResourceBudget in OnPlaced and consumed by SpawnComponentsBatched, and it
        /// belongs to this spawner instance only.
        /// </summary>
        private Dictionary<string, int> m_cleanResourceBudget = new Dictionary<string, int>();

        /// <summary>
        /// Rebuilds the budget from scratch: it sums non-cheated stacks from the player's inventory
        /// and then from each distinct external chest inventory. Cheated stacks are left out, so
        /// they never fund a piece. A failure while scanning the player's inventory is logged, and
        /// the chest scan still runs.
        /// </summary>
        private void PopulateCleanResourceBudget(Player player)
        {
            m_cleanResourceBudget.Clear();
            // Tracks every inventory already counted, so a chest list that also returns the
            // player's inventory or repeats a chest does not add its items twice.
            HashSet<Inventory> processedInventories = new HashSet<Inventory>();

            // Scan Player Inventory
            try
            {
                Inventory inv = player.GetInventory();
                if (inv != null)
                {
                    processedInventories.Add(inv);
                    List<ItemDrop.ItemData> items = inv.GetAllItems();
                    Debug.Log("[PrefabHammer] [BUDGET] Scanning player inventory (" + items.Count + " slots) for clean materials...");

                    for (int i = 0; i < items.Count; i++)
                    {
                        ItemDrop.ItemData item = items[i];
                        if (item != null && item.m_shared != null)
                        {
                            string itemName = item.m_shared.m_name;
                            if (!item.m_cheated)
                            {
                                if (m_cleanResourceBudget.TryGetValue(itemName, out int existing))
                                {
                                    // Stacks with the same shared name add up, e.g. stacks of 50
                                    // and 30 wood give a budget of 80.
                                    m_cleanResourceBudget[itemName] = existing + item.m_stack;
                                }
                                else
                                {
                                    m_cleanResourceBudget[itemName] = item.m_stack;
                                }
                            }
                            else
                            {
                                Debug.Log("[PrefabHammer] [BUDGET] Player inventory has CHEATED item '" + itemName + "' (stack=" + item.m_stack + ") - excluded from clean budget.");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[PrefabHammer] [BUDGET] Error scanning player inventory: " + e.Message);
            }

            // Scan Nearby Chests (AzuCraftyBoxes / CraftFromContainers) inventories
            List<Inventory> externalInventories = GetExternalCraftFromChestsInventories(player);
            if (externalInventories != null && externalInventories.Count > 0)
            {
                Debug.Log("[PrefabHammer] [BUDGET] Querying " + externalInventories.Count + " external craft-from-chest inventories for clean materials...");
                for (int c = 0; c < externalInventories.Count; c++)
                {
                    Inventory storage = externalInventories[c];
                    if (storage == null) continue;

                    // Skips inventories already counted, including the player's own.
                    if (processedInventories.Contains(storage)) continue;

                    processedInventories.Add(storage);
                    List<ItemDrop.ItemData> chestItems = storage.GetAllItems();
                    int chestCleanItems = 0;
                    for (int i = 0; i < chestItems.Count; i++)
                    {
                        ItemDrop.ItemData item = chestItems[i];
                        if (item != null && item.m_shared != null)
                        {
                            string itemName = item.m_shared.m_name;
                            if (!item.m_cheated)
                            {
                                if (m_cleanResourceBudget.TryGetValue(itemName, out int existing))
                                {
                                    m_cleanResourceBudget[itemName] = existing + item.m_stack;
                                }
                                else
                                {
                                    m_cleanResourceBudget[itemName] = item.m_stack;
                                }
                                // Only used for the per-chest log line; the budget itself is
                                // updated above.
                                chestCleanItems += item.m_stack;
                            }
                            else
                            {
                                Debug.Log("[PrefabHammer] [BUDGET] External chest has CHEATED item '" + itemName + "' (stack=" + item.m_stack + ") - excluded from clean budget.");
                            }
                        }
                    }
                    if (chestCleanItems > 0)
                    {
                        Debug.Log("[PrefabHammer] [BUDGET] External chest #" + (c + 1) + " contributed " + chestCleanItems + " clean items.");
                    }
                }
            }

            // Log total budget items
            foreach (var kvp in m_cleanResourceBudget)
            {
                Debug.Log("[PrefabHammer] [BUDGET] Total Clean Budget: " + kvp.Key + " = " + kvp.Value);
            }
        }

        /// <summary>
        /// Finds supported craft-from-chests mods by assembly name in the current AppDomain and
        /// collects their container inventories through reflection only, so the plugin has no
        /// compile-time dependency on them. Each mod is queried in its own try block, so a failure
        /// in one does not stop the other. Inventories are added at most once across both sources.
        /// </summary>
        private List<Inventory> GetExternalCraftFromChestsInventories(Player player)
        {
            List<Inventory> invs = new List<Inventory>();
            bool anyModFound = false;

            try
            {
                // AzuCraftyBoxes
                Assembly azuAssembly = null;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (asm.GetName().Name == "AzuCraftyBoxes")
                    {
                        azuAssembly = asm;
                        break;
                    }
                }

                if (azuAssembly != null)
                {
                    anyModFound = true;
                    Type pluginType = azuAssembly.GetType("AzuCraftyBoxes.AzuCraftyBoxesPlugin");
                    Type apiType = azuAssembly.GetType("AzuCraftyBoxes.API");

                    // Used when the mod's range setting cannot be read; otherwise replaced by the
                    // Value of the static mRange entry.
                    float range = 10f;
                    if (pluginType != null)
                    {
                        FieldInfo rangeField = pluginType.GetField("mRange", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                        if (rangeField != null)
                        {
                            object configEntry = rangeField.GetValue(null);
                            if (configEntry != null)
                            {
                                PropertyInfo valueProp = configEntry.GetType().GetProperty("Value");
                                if (valueProp != null)
                                {
                                    // The setting is read through its Value property and converted
                                    // to float, so any numeric entry type works.
                                    range = Convert.ToSingle(valueProp.GetValue(configEntry, null));
                                }
                            }
                        }
                    }

                    if (apiType != null && player.gameObject != null)
                    {
                        MethodInfo genMethod = null;
                        foreach (var m in apiType.GetMethods(BindingFlags.Public | BindingFlags.Static))
                        {
                            // The first public static generic overload with this name is used and
                            // closed over Player, then called with (player, range).
                            if (m.Name == "GetNearbyContainers" && m.IsGenericMethod)
                            {
                                genMethod = m;
                                break;
                            }
                        }

                        if (genMethod != null)
                        {
                            MethodInfo specific = genMethod.MakeGenericMethod(typeof(Player));
                            object listObj = specific.Invoke(null, new object[] { player, range });
                            if (listObj is System.Collections.IEnumerable enumerable)
                            {
                                foreach (var item in enumerable)
                                {
                                    if (item == null) continue;
                                    // Container types are not referenced directly, so each
                                    // returned item's GetInventory method is found and called by
                                    // reflection.
                                    MethodInfo getInv = item.GetType().GetMethod("GetInventory");
                                    if (getInv != null)
                                    {
                                        Inventory inv = getInv.Invoke(item, null) as Inventory;
                                        if (inv != null && !invs.Contains(inv))
                                        {
                                            invs.Add(inv);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (pluginType != null)
                    {
                        // The mod's static cached container list is read as a second source; this
                        // code applies no range filter to these entries beyond what the list
                        // already holds.
                        FieldInfo cacheField = pluginType.GetField("cachedContainerList", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                        if (cacheField != null)
                        {
                            object cacheObj = cacheField.GetValue(null);
                            if (cacheObj is System.Collections.IEnumerable cacheEnumerable)
                            {
                                foreach (var item in cacheEnumerable)
                                {
                                    if (item == null) continue;
                                    MethodInfo getInv = item.GetType().GetMethod("GetInventory");
                                    if (getInv != null)
                                    {
                                        Inventory inv = getInv.Invoke(item, null) as Inventory;
                                        if (inv != null && !invs.Contains(inv))
                                        {
                                            invs.Add(inv);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // The count includes inventories from both the range query and the cache.
                    Debug.Log("[PrefabHammer] [BUDGET] AzuCraftyBoxes detected (pull range = " + range + "m). Retrieved " + invs.Count + " in-range containers.");
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[PrefabHammer] [BUDGET] Error querying AzuCraftyBoxes: " + e.Message);
            }

            // CraftFromContainers mod
            try
            {
                Assembly cfcAssembly = null;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (asm.GetName().Name == "CraftFromContainers")
                    {
                        cfcAssembly = asm;
                        break;
                    }
                }

                if (cfcAssembly != null)
                {
                    anyModFound = true;
                    // Scans every type for a static GetNearbyContainers method; the first match is
                    // used and the loop ends after it, whether or not its signature was supported.
                    foreach (var type in cfcAssembly.GetTypes())
                    {
                        MethodInfo method = type.GetMethod("GetNearbyContainers", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                        if (method != null)
                        {
                            var paramsArray = method.GetParameters();
                            object listObj = null;
                            // Only two signatures are called: one taking a Vector3, which gets the
                            // player's position, and one taking no arguments. Any other signature
                            // leaves listObj null and adds nothing.
                            if (paramsArray.Length == 1 && paramsArray[0].ParameterType == typeof(Vector3))
                            {
                                listObj = method.Invoke(null, new object[] { player.transform.position });
                            }
                            else if (paramsArray.Length == 0)
                            {
                                listObj = method.Invoke(null, null);
                            }

                            if (listObj is System.Collections.IEnumerable enumerable)
                            {
                                foreach (var item in enumerable)
                                {
                                    // Items that are not Container instances are ignored.
                                    Container container = item as Container;
                                    if (container != null)
                                    {
                                        Inventory inv = container.GetInventory();
                                        if (inv != null && !invs.Contains(inv))
                                        {
                                            invs.Add(inv);
                                        }
                                    }
                                }
                            }
                            // The logged count is the running total across both mods, not this
                            // mod's share alone.
                            Debug.Log("[PrefabHammer] [BUDGET] CraftFromContainers detected. Retrieved " + invs.Count + " in-range containers.");
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[PrefabHammer] [BUDGET] Error querying CraftFromContainers: " + e.Message);
            }

            if (!anyModFound)
            {
                Debug.Log("[PrefabHammer] [BUDGET] No craft-from-chests mod detected. Clean budget is strictly limited to personal inventory.");
            }

            return invs;
        }

        private bool m_wasPlaced = false;

        /// <summary>
        /// Diagnostic only: logs which Harmony patches sit on the Awake methods of ZNetView,
        /// WearNTear and Piece and on ZDOMan.CreateNewZDO; these run when pieces are instantiated.
        /// Any exception is logged, so placement continues.
        /// </summary>
        private void LogHarmonyPatches()
        {
            try
            {
                Debug.Log("[PrefabHammer] === Gathering Harmony Patches on Critical Methods ===");
                LogMethodPatches("ZNetView.Awake", typeof(ZNetView).GetMethod("Awake", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
                LogMethodPatches("WearNTear.Awake", typeof(WearNTear).GetMethod("Awake", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
                LogMethodPatches("Piece.Awake", typeof(Piece).GetMethod("Awake", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
                
                // Standard signature in Valheim ZDOMan: CreateNewZDO(Vector3 pos, int prefab)
                LogMethodPatches("ZDOMan.CreateNewZDO", typeof(ZDOMan).GetMethod("CreateNewZDO", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(Vector3), typeof(int) }, null));
            }
            catch (Exception e)
            {
                Debug.LogError("[PrefabHammer] Error in LogHarmonyPatches: " + e);
            }
        }

        /// <summary>
        /// A null method means the reflection lookup found no match; a null result from
        /// GetPatchInfo means no Harmony patch is applied to that method.
        /// </summary>
        private void LogMethodPatches(string name, MethodBase method)
        {
            if (method == null)
            {
                Debug.Log("[PrefabHammer] [PATCHINFO] Method '" + name + "' not found via reflection.");
                return;
            }

            HarmonyLib.Patches patches = HarmonyLib.Harmony.GetPatchInfo(method);
            if (patches == null)
            {
                Debug.Log("[PrefabHammer] [PATCHINFO] No patches found on method '" + name + "'.");
                return;
            }

            Debug.Log("[PrefabHammer] [PATCHINFO] Patches on '" + name + "':");
            if (patches.Prefixes != null)
            {
                // Each entry logs the owning Harmony id and the patch method's declaring type and
                // name; the same format is used for every patch kind below.
                foreach (var p in patches.Prefixes)
                    Debug.Log("  [Prefix] Owner: " + p.owner + " | Method: " + (p.PatchMethod != null ? p.PatchMethod.DeclaringType.FullName + "." + p.PatchMethod.Name : "null"));
            }
            if (patches.Postfixes != null)
            {
                foreach (var p in patches.Postfixes)
                    Debug.Log("  [Postfix] Owner: " + p.owner + " | Method: " + (p.PatchMethod != null ? p.PatchMethod.DeclaringType.FullName + "." + p.PatchMethod.Name : "null"));
            }
            if (patches.Transpilers != null)
            {
                foreach (var p in patches.Transpilers)
                    Debug.Log("  [Transpiler] Owner: " + p.owner + " | Method: " + (p.PatchMethod != null ? p.PatchMethod.DeclaringType.FullName + "." + p.PatchMethod.Name : "null"));
            }
            if (patches.Finalizers != null)
            {
                foreach (var p in patches.Finalizers)
                    Debug.Log("  [Finalizer] Owner: " + p.owner + " | Method: " + (p.PatchMethod != null ? p.PatchMethod.DeclaringType.FullName + "." + p.PatchMethod.Name : "null"));
            }
        }
    }
}
