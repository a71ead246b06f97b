/*
 * Draws the blueprint trade tab (tab index 3) of PrefabHammerManagerUi and polls a running trade
 * for timeouts and partner presence. BuildTradeTabContent picks one view from
 * PrefabHammerPlugin.m_tradeState and m_showAddBlueprintSelector. Buttons in those views change
 * the plugin's shared static trade fields, send routed RPCs or call plugin helpers, and then call
 * Refresh, which forwards to PrefabHammerManagerUi. Update reads the same shared state: it
 * rewrites the countdown label cached in s_timerLabel and cancels the trade when it expires, when
 * the partner moves too far away or when the partner goes missing. Apart from a few timer and
 * counter fields kept here, all trade state belongs to PrefabHammerPlugin.
 */
using System;
using System.Collections.Generic;
using ValheimShared.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PrefabHammer
{
    /// <summary>
    /// Static wrapper around one tab of the manager window; every view is rebuilt from plugin state
    /// rather than kept in objects here.
    /// </summary>
    public static class PrefabHammerTradeUi
    {
        /// <summary>
        /// True only while the manager window is open and showing tab 3, so another tab being open
        /// does not count.
        /// </summary>
        public static bool IsOpen => PrefabHammerManagerUi.IsOpen && PrefabHammerManagerUi.ActiveTab == 3;

        /// <summary>
        /// Show and Toggle both select tab 3, while Hide and Refresh act on the whole manager
        /// window.
        /// </summary>
        public static void Show() => PrefabHammerManagerUi.Show(3);
        public static void Hide() => PrefabHammerManagerUi.Hide();
        public static void Toggle() => PrefabHammerManagerUi.Toggle(3);
        public static void Refresh() => PrefabHammerManagerUi.Refresh();

        /// <summary>
        /// Countdown label of the request-sent or request-received view; BuildTradeTabContent
        /// clears it on each build and only those two views assign it again.
        /// </summary>
        private static TMP_Text s_timerLabel;
        /// <summary>
        /// Last whole-second value written to s_timerLabel. It starts at -1 because secondsLeft is
        /// clamped to 0 or more, so the first comparison after a build always differs and the label
        /// is rewritten.
        /// </summary>
        private static int s_lastTimerSeconds = -1;
        /// <summary>
        /// Time.time of the last proximity check. With a start of 0 the first check runs once
        /// Time.time passes 1 second.
        /// </summary>
        private static float s_lastPartnerDistanceCheck = 0f;
        /// <summary>
        /// Number of consecutive proximity checks that found no partner Player; any successful
        /// lookup or a non-trading state sets it back to 0.
        /// </summary>
        private static int s_partnerMissingCount = 0;

        /// <summary>
        /// Runs the countdown and the partner checks, but only while the manager window is open, on
        /// any tab. Each call reads PrefabHammerPlugin's trade fields and may call CancelTrade
        /// followed by Refresh.
        /// </summary>
        public static void Update()
        {
            // With the window closed nothing runs here, so neither the countdown nor the distance
            // checks advance.
            if (!PrefabHammerManagerUi.IsOpen) return;

            if (PrefabHammerPlugin.m_tradeState == PrefabHammerPlugin.TradeState.RequestSent ||
                PrefabHammerPlugin.m_tradeState == PrefabHammerPlugin.TradeState.RequestReceived)
            {
                // Rounds the remaining time up and clamps it at zero. Example: a timeout of 100.0
                // at Time.time 84.3 leaves 15.7, which shows as 16 seconds; past the timeout it
                // shows 0.
                int secondsLeft = Mathf.Max(0, Mathf.CeilToInt(PrefabHammerPlugin.m_tradeRequestTimeout - Time.time));
                // Writes the text only when the displayed second changes, so the label is set
                // about once per second and not on every call.
                if (s_timerLabel != null && secondsLeft != s_lastTimerSeconds)
                {
                    s_lastTimerSeconds = secondsLeft;
                    if (PrefabHammerPlugin.m_tradeState == PrefabHammerPlugin.TradeState.RequestSent)
                    {
                        s_timerLabel.text = $"Request will time out in {secondsLeft} seconds.";
                    }
                    else
                    {
                        s_timerLabel.text = $"Invitation expires in {secondsLeft} seconds.";
                    }
                }

                // Expiry is checked separately from the label, so it still fires when no label
                // exists. The message depends on which side sent the invitation.
                if (Time.time > PrefabHammerPlugin.m_tradeRequestTimeout)
                {
                    if (PrefabHammerPlugin.m_tradeState == PrefabHammerPlugin.TradeState.RequestSent)
                    {
                        PrefabHammerPlugin.CancelTrade("Trade request timed out.");
                    }
                    else
                    {
                        PrefabHammerPlugin.CancelTrade("Trade invitation expired.");
                    }
                    // After CancelTrade the state has changed, so the tab is asked to redraw and
                    // show the view for the new state.
                    Refresh();
                }
            }

            // Proximity and logout checks for active trade
            if (Time.time - s_lastPartnerDistanceCheck > 1.0f)
            {
                // The check time is recorded before the checks run, so the one-second spacing
                // holds even when a check cancels the trade.
                s_lastPartnerDistanceCheck = Time.time;

                // Runs for every non-Idle state, including pending invitations, as long as a
                // partner peer id is set.
                if (PrefabHammerPlugin.m_tradeState != PrefabHammerPlugin.TradeState.Idle &&
                    PrefabHammerPlugin.m_tradePartnerPeerID != 0)
                {
                    if (Player.m_localPlayer != null)
                    {
                        // The lookup goes through the plugin by peer id; a null result counts as
                        // one missed check, not as an immediate disconnect.
                        Player partner = PrefabHammerPlugin.FindPlayerByPeerID(PrefabHammerPlugin.m_tradePartnerPeerID);
                        
                        if (partner != null)
                        {
                            s_partnerMissingCount = 0;
                            float dist = Vector3.Distance(Player.m_localPlayer.transform.position, partner.transform.position);
                            // Trades can only be started within 10 m in the idle view, but cancel
                            // only beyond 20 m, so small movements during a trade do not end it.
                            if (dist > 20.0f)
                            {
                                PrefabHammerPlugin.CancelTrade("Trade partner moved too far away (>20m).");
                                Refresh();
                            }
                        }
                        else
                        {
                            // Checks are about one second apart, so the third consecutive miss
                            // comes roughly 3 seconds after the partner disappeared; a single
                            // found check resets the count.
                            s_partnerMissingCount++;
                            // Require 3 consecutive missing checks (3 seconds) before cancelling to prevent spurious kicks
                            if (s_partnerMissingCount >= 3)
                            {
                                PrefabHammerPlugin.CancelTrade("Lost connection to trade partner.");
                                Refresh();
                            }
                        }
                    }
                }
                else
                {
                    // With no trade, or no partner id, the miss counter is cleared so a later
                    // trade starts counting from zero.
                    s_partnerMissingCount = 0;
                }
            }
        }

        /// <summary>
        /// Entry point that fills the trade tab under parent. It forgets the previous countdown
        /// label first, then builds exactly one view for the current trade state.
        /// </summary>
        public static void BuildTradeTabContent(Transform parent)
        {
            // Clearing these prevents Update from writing into a label of an earlier build; the
            // request views assign a new one.
            s_timerLabel = null;
            s_lastTimerSeconds = -1;

            switch (PrefabHammerPlugin.m_tradeState)
            {
                case PrefabHammerPlugin.TradeState.Idle:
                    BuildIdleView(parent);
                    break;
                case PrefabHammerPlugin.TradeState.RequestSent:
                    BuildRequestSentView(parent);
                    break;
                case PrefabHammerPlugin.TradeState.RequestReceived:
                    BuildRequestReceivedView(parent);
                    break;
                // Active and Finalizing share one view. While m_showAddBlueprintSelector is set,
                // the offer columns are replaced by the blueprint picker.
                case PrefabHammerPlugin.TradeState.Active:
                case PrefabHammerPlugin.TradeState.Finalizing:
                    if (PrefabHammerPlugin.m_showAddBlueprintSelector)
                    {
                        BuildAddBlueprintSelectorView(parent);
                    }
                    else
                    {
                        BuildActiveTradeView(parent);
                    }
                    break;
            }
        }

        /// <summary>
        /// Lists nearby players who can be invited, each with an invite button or a cooldown
        /// notice, followed by Refresh and Close buttons.
        /// </summary>
        private static void BuildIdleView(Transform parent)
        {
            ValheimUiBuilder.CreateLabel(parent, "Select a nearby player (within 10m) to trade blueprints:", 18.5f, ValheimUiBuilder.ColorParchment, TextAlignmentOptions.Left, 0, 0);
            ValheimUiBuilder.CreateDivider(parent, 680f);

            var nearbyPlayers = new List<Player>();
            // Without a local player or a ZNet instance the list stays empty and the "no players"
            // row is shown.
            if (Player.m_localPlayer != null && ZNet.instance != null)
            {
                var all = Player.GetAllPlayers();
                for (int i = 0; i < all.Count; i++)
                {
                    Player p = all[i];
                    // Skips null entries and the local player, so nobody can invite themselves.
                    if (p == null || p == Player.m_localPlayer) continue;

                    float dist = Vector3.Distance(Player.m_localPlayer.transform.position, p.transform.position);
                    if (dist <= 10.0f)
                    {
                        var znv = p.GetComponent<ZNetView>();
                        var zdo = znv != null ? znv.GetZDO() : null;
                        // Only players whose ZDO has the "PrefabHammerMod" bool set to true are
                        // listed; a missing ZNetView or ZDO excludes the player.
                        if (zdo != null && zdo.GetBool("PrefabHammerMod", false))
                        {
                            nearbyPlayers.Add(p);
                        }
                    }
                }
            }

            // All rows go into the scroll content, not into parent, so a long list scrolls inside
            // the fixed 690x335 area.
            ValheimUiBuilder.CreateScrollView(parent, new Vector2(690, 335), out RectTransform scrollContent);

            if (nearbyPlayers.Count == 0)
            {
                // A placeholder row 60 units high keeps the scroll area from looking collapsed
                // when nobody qualifies.
                GameObject row = new GameObject("EmptyRow", typeof(RectTransform), typeof(LayoutElement));
                row.transform.SetParent(scrollContent, false);
                LayoutElement rowLe = row.GetComponent<LayoutElement>();
                rowLe.minHeight = 60f;
                rowLe.preferredHeight = 60f;

                var msgLabel = ValheimUiBuilder.CreateLabel(row.transform, "No players with Prefab Hammer found within 10 meters.", 18f, ValheimUiBuilder.ColorMutedText, TextAlignmentOptions.Center, 0, 0);
                RectTransform msgRt = msgLabel.rectTransform;
                // Stretches the message over the whole row with zero offsets, so the centred text
                // sits in the middle of the 60-unit row.
                msgRt.anchorMin = Vector2.zero; msgRt.anchorMax = Vector2.one;
                msgRt.offsetMin = Vector2.zero; msgRt.offsetMax = Vector2.zero;
            }
            else
            {
                // Each iteration declares its own targetPeer and pName, so every button's lambda
                // captures that row's values and not the last player's.
                for (int idx = 0; idx < nearbyPlayers.Count; idx++)
                {
                    Player p = nearbyPlayers[idx];
                    string pName = p.GetPlayerName();
                    
                    var znvP = p.GetComponent<ZNetView>();
                    // The peer id is taken from the ZDO owner first and falls back to a peer
                    // lookup by player name. If neither yields one, targetPeer stays 0.
                    long targetPeer = znvP != null && znvP.GetZDO() != null ? znvP.GetZDO().GetOwner() : 0;
                    if (targetPeer == 0 && ZNet.instance != null)
                    {
                        var peer = ZNet.instance.GetPeerByPlayerName(pName);
                        if (peer != null) targetPeer = peer.m_uid;
                    }

                    // The distance is computed again for display; the filter above already holds
                    // it at 10 m or less.
                    float dist = Player.m_localPlayer != null ? Vector3.Distance(Player.m_localPlayer.transform.position, p.transform.position) : 0f;

                    // The row's object name carries the player name; its 36-unit height comes from
                    // the LayoutElement below.
                    GameObject row = new GameObject($"PlayerRow_{pName}", typeof(RectTransform), typeof(Image), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
                    row.transform.SetParent(scrollContent, false);

                    RectTransform rt = row.GetComponent<RectTransform>();
                    rt.sizeDelta = new Vector2(0, 36f);

                    Image rowImg = row.GetComponent<Image>();
                    // Uses the "box_sunken" sprite as a sliced background when it can be found,
                    // otherwise a flat ColorSunkenDark fill.
                    Sprite sunkenSprite = ValheimUiBuilder.GetValheimSprite("box_sunken");
                    if (sunkenSprite != null)
                    {
                        rowImg.sprite = sunkenSprite;
                        rowImg.type = Image.Type.Sliced;
                        rowImg.color = new Color(0.12f, 0.10f, 0.08f, 0.85f);
                    }
                    else
                    {
                        rowImg.color = ValheimUiBuilder.ColorSunkenDark; 
                    }

                    LayoutElement rowLe = row.GetComponent<LayoutElement>();
                    rowLe.minHeight = 36f;
                    rowLe.preferredHeight = 36f;
                    rowLe.flexibleHeight = 0f;

                    HorizontalLayoutGroup rowLayout = row.GetComponent<HorizontalLayoutGroup>();
                    // The row does not resize its children, so each label and button keeps the
                    // fixed size given at creation.
                    rowLayout.childControlWidth = false;
                    rowLayout.childControlHeight = false;
                    rowLayout.childForceExpandWidth = false;
                    rowLayout.childForceExpandHeight = false;
                    rowLayout.childAlignment = TextAnchor.MiddleCenter;
                    rowLayout.spacing = 8f;
                    rowLayout.padding = new RectOffset(10, 10, 2, 2);

                    // Fixed widths add up to 240 + 110 + 160, plus two 8-unit gaps and 20 of
                    // padding, which is 546 and fits the 690-wide list.
                    ValheimUiBuilder.CreateLabel(row.transform, pName, 18.5f, ValheimUiBuilder.ColorNorseGold, TextAlignmentOptions.MidlineLeft, 240f, 26f, FontStyles.Bold);
                    ValheimUiBuilder.CreateLabel(row.transform, $"({dist:0.0}m)", 18f, ValheimUiBuilder.ColorMutedText, TextAlignmentOptions.MidlineLeft, 110f, 26f);

                    // Per-peer cooldown of 30 seconds after the last request, read from
                    // m_lastTradeRequestTimes. Example: a request at 100.0 viewed at 112.4 leaves
                    // 17.6, shown as "Wait 18s". Peers with no entry can be invited at once.
                    bool hasCooldown = PrefabHammerPlugin.m_lastTradeRequestTimes.TryGetValue(targetPeer, out float lastRequestTime) && Time.time < lastRequestTime + 30f;
                    if (hasCooldown)
                    {
                        int secondsWait = Mathf.CeilToInt(lastRequestTime + 30f - Time.time);
                        ValheimUiBuilder.CreateLabel(row.transform, $"Wait {secondsWait}s", 18f, ValheimUiBuilder.ColorMutedText, TextAlignmentOptions.Center, 160f, 28f);
                    }
                    else
                    {
                        // The label only changes when the tab is drawn again, so the "Wait" text
                        // counts down only when the list is refreshed.
                        ValheimUiBuilder.CreateButton(row.transform, "Invite to Trade",
                            () => SendTradeInvite(targetPeer, pName), new Vector2(160, 28), 18);
                    }
                }
            }

            ValheimUiBuilder.CreateDivider(parent, 680f);

            // The Refresh button redraws the list, which re-runs the 10 m scan and the cooldown
            // check.
            GameObject cRow = CreateRowContainer(parent, 36f);
            ValheimUiBuilder.CreateButton(cRow.transform, "Refresh List", () => Refresh(), new Vector2(150, 32), 18);
            ValheimUiBuilder.CreateButton(cRow.transform, "Close", () => Hide(), new Vector2(130, 32), 18);
        }

        /// <summary>
        /// Starts an outgoing invitation. It records the partner and the RequestSent state with a
        /// 30-second deadline, sends the PrefabHammer_TradeInvite routed RPC to targetPeer and
        /// redraws.
        /// </summary>
        private static void SendTradeInvite(long targetPeer, string targetName)
        {
            // Local state is set before the RPC and before Refresh, so the rebuilt tab selects the
            // RequestSent view and Update starts the countdown.
            PrefabHammerPlugin.m_tradePartnerPeerID = targetPeer;
            PrefabHammerPlugin.m_tradePartnerName = targetName;
            PrefabHammerPlugin.m_tradeState = PrefabHammerPlugin.TradeState.RequestSent;
            // Update compares Time.time with this deadline and cancels with "Trade request timed
            // out." once it passes.
            PrefabHammerPlugin.m_tradeRequestTimeout = Time.time + 30f;

            ZPackage pkg = new ZPackage();
            // The only payload is the sender's display name, or "Player" when there is no local
            // player.
            pkg.Write(Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "Player");
            ZRoutedRpc.instance.InvokeRoutedRPC(targetPeer, "PrefabHammer_TradeInvite", pkg);

            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Sent trade invite to " + targetName);
            }
            Refresh();
        }

        /// <summary>
        /// Waiting screen for the inviter: the partner name, a live countdown and a Cancel Request
        /// button.
        /// </summary>
        private static void BuildRequestSentView(Transform parent)
        {
            CreateSpacer(parent, 25f);
            ValheimUiBuilder.CreateLabel(parent, $"Waiting for {PrefabHammerPlugin.m_tradePartnerName} to accept...", 21f, ValheimUiBuilder.ColorNorseGold, TextAlignmentOptions.Center, 0, 36f, FontStyles.Bold);
            
            // Computes the starting text so the label is right as soon as it appears; Update then
            // keeps it current because s_lastTimerSeconds was reset to -1.
            int secondsLeft = Mathf.Max(0, Mathf.CeilToInt(PrefabHammerPlugin.m_tradeRequestTimeout - Time.time));
            s_timerLabel = ValheimUiBuilder.CreateLabel(parent, $"Request will time out in {secondsLeft} seconds.", 18.5f, ValheimUiBuilder.ColorParchment, TextAlignmentOptions.Center, 0, 28f);

            CreateSpacer(parent, 25f);
            ValheimUiBuilder.CreateDivider(parent, 500f);
            CreateSpacer(parent, 20f);

            // Cancelling goes through CancelTrade like a timeout does, differing only in the
            // message, and then redraws.
            GameObject row = CreateRowContainer(parent, 40f);
            ValheimUiBuilder.CreateButton(row.transform, "Cancel Request", 
                () => {
                    PrefabHammerPlugin.CancelTrade("Trade request cancelled.");
                    Refresh();
                }, new Vector2(200, 36), 18);
            CreateSpacer(parent, 20f);
        }

        /// <summary>
        /// Screen for the invited player, with a countdown and Accept and Decline buttons that each
        /// send PrefabHammer_TradeInviteResponse to the stored partner peer.
        /// </summary>
        private static void BuildRequestReceivedView(Transform parent)
        {
            CreateSpacer(parent, 25f);
            ValheimUiBuilder.CreateLabel(parent, $"{PrefabHammerPlugin.m_tradePartnerName} has invited you to trade blueprints!", 21f, ValheimUiBuilder.ColorNorseGold, TextAlignmentOptions.Center, 0, 36f, FontStyles.Bold);
            
            int secondsLeft = Mathf.Max(0, Mathf.CeilToInt(PrefabHammerPlugin.m_tradeRequestTimeout - Time.time));
            // Same rounding and clamping as the inviter's countdown. Update cancels with "Trade
            // invitation expired." when the deadline passes.
            s_timerLabel = ValheimUiBuilder.CreateLabel(parent, $"Invitation expires in {secondsLeft} seconds.", 18.5f, ValheimUiBuilder.ColorParchment, TextAlignmentOptions.Center, 0, 28f);

            CreateSpacer(parent, 25f);
            ValheimUiBuilder.CreateDivider(parent, 500f);
            CreateSpacer(parent, 20f);

            GameObject row = CreateRowContainer(parent, 40f);
            ValheimUiBuilder.CreateButton(row.transform, "Accept Trade",
                () => {
                    // The response carries a single bool, true for accept, sent before the local
                    // state changes.
                    ZPackage accPkg = new ZPackage();
                    accPkg.Write(true);
                    ZRoutedRpc.instance.InvokeRoutedRPC(PrefabHammerPlugin.m_tradePartnerPeerID, "PrefabHammer_TradeInviteResponse", accPkg);
                    
                    // Entering Active clears both lock flags, both accept flags, the payload flags
                    // and both offer lists, so nothing carries over from an earlier trade.
                    PrefabHammerPlugin.m_tradeState = PrefabHammerPlugin.TradeState.Active;
                    PrefabHammerPlugin.m_myTradeLock = false;
                    PrefabHammerPlugin.m_theirTradeLock = false;
                    PrefabHammerPlugin.m_myTradeAccept = false;
                    PrefabHammerPlugin.m_theirTradeAccept = false;
                    PrefabHammerPlugin.m_payloadSent = false;
                    PrefabHammerPlugin.m_payloadReceived = false;
                    PrefabHammerPlugin.m_myTradeOffer.Clear();
                    PrefabHammerPlugin.m_theirTradeOffer.Clear();
                    
                    // Library hashes are sent only after the reset, and the add-blueprint picker
                    // later compares against the partner's hashes in m_theirLibraryHashes.
                    PrefabHammerPlugin.SendLibraryHashes();
                    
                    if (Player.m_localPlayer != null)
                    {
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Trade started with " + PrefabHammerPlugin.m_tradePartnerName);
                    }
                    Refresh();
                }, new Vector2(180, 36), 18);

            ValheimUiBuilder.CreateButton(row.transform, "Decline",
                () => {
                    // Declining sends false, clears the trade through ResetTradeState and closes
                    // the whole manager window instead of redrawing.
                    ZPackage decPkg = new ZPackage();
                    decPkg.Write(false);
                    ZRoutedRpc.instance.InvokeRoutedRPC(PrefabHammerPlugin.m_tradePartnerPeerID, "PrefabHammer_TradeInviteResponse", decPkg);
                    PrefabHammerPlugin.ResetTradeState();
                    Hide();
                }, new Vector2(150, 36), 18);
            CreateSpacer(parent, 20f);
        }

        /// <summary>
        /// Main trade screen: a header with both lock states, two offer columns, and Lock, Accept
        /// and Cancel buttons whose enabled state comes from the plugin's lock and accept flags.
        /// </summary>
        private static void BuildActiveTradeView(Transform parent)
        {
            // TextMeshPro rich-text color tags mark each side's offer as LOCKED or UNLOCKED inside
            // one header label.
            string myLockedStatus = PrefabHammerPlugin.m_myTradeLock ? "<color=#55FF55>LOCKED</color>" : "<color=#FF9944>UNLOCKED</color>";
            string theirLockedStatus = PrefabHammerPlugin.m_theirTradeLock ? "<color=#55FF55>LOCKED</color>" : "<color=#FF9944>UNLOCKED</color>";

            string header = $"Partner: <color=#FFBA40>{PrefabHammerPlugin.m_tradePartnerName}</color>   |   My Offer: {myLockedStatus}   |   Partner Offer: {theirLockedStatus}";
            ValheimUiBuilder.CreateLabel(parent, header, 18.5f, ValheimUiBuilder.ColorParchment, TextAlignmentOptions.Center, 680f, 26f);
            ValheimUiBuilder.CreateDivider(parent, 680f);

            GameObject splitRow = new GameObject("SplitRow", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            splitRow.transform.SetParent(parent, false);
            RectTransform srt = splitRow.GetComponent<RectTransform>();
            // Two 335-wide columns plus the 16-unit spacing make 686, which fits the 690-wide
            // split row.
            srt.sizeDelta = new Vector2(690f, 325f);
            LayoutElement sle = splitRow.GetComponent<LayoutElement>();
            sle.minWidth = 690f; sle.preferredWidth = 690f;
            sle.minHeight = 325f; sle.preferredHeight = 325f;

            HorizontalLayoutGroup hgl = splitRow.GetComponent<HorizontalLayoutGroup>();
            hgl.childControlWidth = true;
            hgl.childControlHeight = true;
            hgl.childForceExpandWidth = false;
            hgl.childForceExpandHeight = false;
            hgl.childAlignment = TextAnchor.MiddleCenter;
            hgl.spacing = 16f;

            BuildTradeColumn(splitRow.transform, "My Offer", true);
            BuildTradeColumn(splitRow.transform, PrefabHammerPlugin.m_tradePartnerName + "'s Offer", false);

            ValheimUiBuilder.CreateDivider(parent, 680f);

            GameObject bRow = CreateRowContainer(parent, 36f);

            string lBtnText = PrefabHammerPlugin.m_myTradeLock ? "Unlock Offer" : "Lock Offer";
            // Locking can be toggled only in Active and before this player has accepted. After
            // accepting, or once Finalizing, the offer stays as it is.
            bool lockEnabled = PrefabHammerPlugin.m_tradeState == PrefabHammerPlugin.TradeState.Active && !PrefabHammerPlugin.m_myTradeAccept;
            Button lockBtn = ValheimUiBuilder.CreateButton(bRow.transform, lBtnText,
                () => {
                    // The lambda checks the value captured when the view was built, matching the
                    // button's interactable flag until the next redraw.
                    if (!lockEnabled) return;
                    PrefabHammerPlugin.m_myTradeLock = !PrefabHammerPlugin.m_myTradeLock;
                    // Each toggle sends the new lock value to the partner, and the redraw shows or
                    // hides the "Add +" and "x" controls.
                    PrefabHammerPlugin.SendTradeLockState(PrefabHammerPlugin.m_myTradeLock);
                    Refresh();
                }, new Vector2(180, 36), 18);
            lockBtn.interactable = lockEnabled;

            string aBtnText = PrefabHammerPlugin.m_myTradeAccept ? "Waiting for Partner..." : "Accept Trade";
            // Accepting needs both offers locked, the Active state and no earlier acceptance.
            // Example: locked on both sides and not yet accepted gives true; if either side
            // unlocks, it becomes false.
            bool canAccept = PrefabHammerPlugin.m_myTradeLock && PrefabHammerPlugin.m_theirTradeLock &&
                             PrefabHammerPlugin.m_tradeState == PrefabHammerPlugin.TradeState.Active && !PrefabHammerPlugin.m_myTradeAccept;
            Button acceptBtn = ValheimUiBuilder.CreateButton(bRow.transform, aBtnText,
                () => {
                    if (!canAccept) return;
                    PrefabHammerPlugin.m_myTradeAccept = true;
                    PrefabHammerPlugin.SendTradeAccept();
                    
                    // If the partner's acceptance has already arrived, this click is the second
                    // acceptance and the trade is finalized right away on this side.
                    if (PrefabHammerPlugin.m_myTradeAccept && PrefabHammerPlugin.m_theirTradeAccept)
                    {
                        PrefabHammerPlugin.FinalizeTrade();
                    }
                    Refresh();
                }, new Vector2(220, 36), 18);
            acceptBtn.interactable = canAccept;
            // A disabled button also gets grey text, so a trade not yet ready to accept is visibly
            // different.
            if (!canAccept)
            {
                ValheimUiBuilder.SetButtonTextColor(acceptBtn, Color.gray);
            }

            // Cancel stays available in every Active or Finalizing layout, whatever the lock and
            // accept flags are.
            ValheimUiBuilder.CreateButton(bRow.transform, "Cancel Trade",
                () => {
                    PrefabHammerPlugin.CancelTrade("Trade cancelled.");
                    Refresh();
                }, new Vector2(160, 36), 18);
        }

        /// <summary>
        /// Builds one 335x325 column with a header and a scrolling list of blueprint names.
        /// isMyOffer selects the local or the partner list and whether edit controls appear.
        /// </summary>
        private static void BuildTradeColumn(Transform parent, string headerTitle, bool isMyOffer)
        {
            GameObject col = new GameObject("Col_" + (isMyOffer ? "Mine" : "Theirs"),
                typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(LayoutElement));
            col.transform.SetParent(parent, false);
            RectTransform crt = col.GetComponent<RectTransform>();
            crt.sizeDelta = new Vector2(335f, 325f);
            LayoutElement le = col.GetComponent<LayoutElement>();
            le.minWidth = 335f; le.preferredWidth = 335f;
            le.minHeight = 325f; le.preferredHeight = 325f;

            VerticalLayoutGroup vgl = col.GetComponent<VerticalLayoutGroup>();
            vgl.childControlWidth = true;
            vgl.childControlHeight = false;
            vgl.childForceExpandWidth = true;
            vgl.childForceExpandHeight = false;
            vgl.spacing = 6f;
            vgl.padding = new RectOffset(0, 0, 0, 0);

            GameObject colHeader = new GameObject("ColHeader", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            colHeader.transform.SetParent(col.transform, false);
            RectTransform chrt = colHeader.GetComponent<RectTransform>();
            chrt.sizeDelta = new Vector2(335f, 32f);
            LayoutElement chle = colHeader.GetComponent<LayoutElement>();
            chle.minWidth = 335f; chle.preferredWidth = 335f;
            chle.minHeight = 32f; chle.preferredHeight = 32f;

            HorizontalLayoutGroup chgl = colHeader.GetComponent<HorizontalLayoutGroup>();
            chgl.childControlWidth = false;
            chgl.childControlHeight = false;
            chgl.childForceExpandWidth = false;
            chgl.childForceExpandHeight = false;
            chgl.childAlignment = TextAnchor.MiddleLeft;
            chgl.spacing = 8f;

            // The header label shrinks while the local offer is unlocked to leave room for the
            // button: 235 + 8 spacing + 85 is 328 of 335; otherwise it uses 325.
            float headerLabelWidth = isMyOffer && !PrefabHammerPlugin.m_myTradeLock ? 235f : 325f;
            ValheimUiBuilder.CreateLabel(colHeader.transform, headerTitle, 19f, ValheimUiBuilder.ColorNorseGold, TextAlignmentOptions.MidlineLeft, headerLabelWidth, 28f, FontStyles.Bold);

            // Adding is possible only to your own offer and only while it is unlocked; the button
            // switches the tab to the picker view.
            if (isMyOffer && !PrefabHammerPlugin.m_myTradeLock)
            {
                ValheimUiBuilder.CreateButton(colHeader.transform, "Add +",
                    () => {
                        PrefabHammerPlugin.m_showAddBlueprintSelector = true;
                        Refresh();
                    }, new Vector2(85, 28), 18);
            }

            GameObject scrollObj = ValheimUiBuilder.CreateScrollView(col.transform, new Vector2(335f, 285f), out RectTransform scrollContent);
            
            RectTransform scrollRt = scrollObj.GetComponent<RectTransform>();
            scrollRt.sizeDelta = new Vector2(335f, 285f);

            // Adds a LayoutElement if CreateScrollView did not supply one, so the column's
            // vertical layout keeps the list at 335x285.
            var scrollLe = scrollObj.GetComponent<LayoutElement>();
            if (scrollLe == null) scrollLe = scrollObj.AddComponent<LayoutElement>();
            scrollLe.minWidth = 335f; scrollLe.preferredWidth = 335f;
            scrollLe.minHeight = 285f; scrollLe.preferredHeight = 285f;
            scrollLe.flexibleHeight = 1f;

            // The plugin's lists are used directly, so the "x" handler below edits the same list
            // that is sent to the partner.
            List<string> offerList = isMyOffer ? PrefabHammerPlugin.m_myTradeOffer : PrefabHammerPlugin.m_theirTradeOffer;

            // The empty text tells the two columns apart: nothing added yet on this side, and no
            // offer received on the other.
            if (offerList.Count == 0)
            {
                string emptyText = isMyOffer ? "(No blueprints added yet)" : "(Waiting for partner's offer...)";
                ValheimUiBuilder.CreateLabel(scrollContent, emptyText, 18f, ValheimUiBuilder.ColorMutedText,
                    TextAlignmentOptions.Center, 310f, 50f, FontStyles.Italic);
            }
            else
            {
                for (int i = 0; i < offerList.Count; i++)
                {
                    string bpName = offerList[i];
                    // Each remove button keeps the index from build time; removing an item shifts
                    // the ones after it, which is why the handler checks the range before
                    // RemoveAt.
                    int capturedIdx = i;

                    GameObject row = new GameObject($"BpRow_{bpName}", typeof(RectTransform), typeof(Image), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
                    row.transform.SetParent(scrollContent, false);

                    RectTransform rt = row.GetComponent<RectTransform>();
                    rt.sizeDelta = new Vector2(315f, 34f);

                    Image rowImg = row.GetComponent<Image>();
                    Sprite sunkenSprite = ValheimUiBuilder.GetValheimSprite("box_sunken");
                    if (sunkenSprite != null)
                    {
                        rowImg.sprite = sunkenSprite;
                        rowImg.type = Image.Type.Sliced;
                        rowImg.color = new Color(0.12f, 0.10f, 0.08f, 0.90f);
                    }
                    else
                    {
                        rowImg.color = ValheimUiBuilder.ColorSunkenDark; 
                    }

                    LayoutElement rowLe = row.GetComponent<LayoutElement>();
                    rowLe.minWidth = 315f; rowLe.preferredWidth = 315f;
                    rowLe.minHeight = 34f; rowLe.preferredHeight = 34f;
                    rowLe.flexibleHeight = 0f;

                    HorizontalLayoutGroup rowLayout = row.GetComponent<HorizontalLayoutGroup>();
                    rowLayout.childControlWidth = false;
                    rowLayout.childControlHeight = false;
                    rowLayout.childForceExpandWidth = false;
                    rowLayout.childForceExpandHeight = false;
                    rowLayout.childAlignment = TextAnchor.MiddleCenter;
                    rowLayout.padding = new RectOffset(8, 8, 2, 2);
                    rowLayout.spacing = 6f;

                    // Row text leaves room for the 26-wide "x" button while unlocked: 255 + 6 + 26
                    // + 16 padding is 303 of 315; when locked, 295 + 16 is 311.
                    float textW = isMyOffer && !PrefabHammerPlugin.m_myTradeLock ? 255f : 295f;
                    ValheimUiBuilder.CreateLabel(row.transform, bpName, 18f, ValheimUiBuilder.ColorParchment,
                        TextAlignmentOptions.MidlineLeft, textW, 26f);

                    if (isMyOffer && !PrefabHammerPlugin.m_myTradeLock)
                    {
                        ValheimUiBuilder.CreateSmallButton(row.transform, "x", () =>
                        {
                            // Example: with ["A","B"], removing index 0 leaves ["B"], so a button
                            // still holding index 1 fails the check and does nothing until the
                            // redraw.
                            if (capturedIdx >= 0 && capturedIdx < PrefabHammerPlugin.m_myTradeOffer.Count)
                            {
                                PrefabHammerPlugin.m_myTradeOffer.RemoveAt(capturedIdx);
                                // The partner is sent the updated offer after each removal, then
                                // the columns are redrawn with new indexes.
                                PrefabHammerPlugin.SendTradeOfferUpdate();
                                Refresh();
                            }
                        }, 26f, 24f);
                    }
                }
            }
        }

        /// <summary>
        /// Picker listing the local library's blueprints not yet offered. Each row has an Add
        /// button, or an "[Already Owned]" label when the partner's library has the same hash.
        /// </summary>
        private static void BuildAddBlueprintSelectorView(Transform parent)
        {
            ValheimUiBuilder.CreateLabel(parent, "Select a blueprint from your library to add to your offer:",
                18.5f, ValheimUiBuilder.ColorParchment, TextAlignmentOptions.Left, 0, 0);
            ValheimUiBuilder.CreateDivider(parent, 680f);

            // Names are copied from the keys of m_loadedBlueprints, so removing entries below
            // leaves the library itself unchanged.
            var bpNames = new List<string>(PrefabHammerPlugin.m_loadedBlueprints.Keys);
            // Names already in the offer are dropped, so the same blueprint cannot be added twice.
            bpNames.RemoveAll(name => PrefabHammerPlugin.m_myTradeOffer.Contains(name));

            ValheimUiBuilder.CreateScrollView(parent, new Vector2(690f, 335), out RectTransform scrollContent);

            if (bpNames.Count == 0)
            {
                ValheimUiBuilder.CreateLabel(scrollContent,
                    "No additional blueprints available to add.",
                    18f, ValheimUiBuilder.ColorMutedText, TextAlignmentOptions.Center, 660f, 60f, FontStyles.Italic);
            }
            else
            {
                for (int i = 0; i < bpNames.Count; i++)
                {
                    string bpName = bpNames[i];
                    // A blueprint with no entry in m_blueprintHashes gets an empty hash and so can
                    // never be marked as already owned.
                    string bpHash = PrefabHammerPlugin.m_blueprintHashes.TryGetValue(bpName, out string hashVal) ? hashVal : "";
                    // Ownership is matched by content hash, not by name, against the hashes the
                    // partner sent.
                    bool alreadyOwned = !string.IsNullOrEmpty(bpHash) && PrefabHammerPlugin.m_theirLibraryHashes.Contains(bpHash);

                    GameObject row = new GameObject($"AddRow_{bpName}", typeof(RectTransform), typeof(Image), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
                    row.transform.SetParent(scrollContent, false);

                    RectTransform rt = row.GetComponent<RectTransform>();
                    rt.sizeDelta = new Vector2(0, 34f);

                    Image rowImg = row.GetComponent<Image>();
                    Sprite sunkenSprite = ValheimUiBuilder.GetValheimSprite("box_sunken");
                    if (sunkenSprite != null)
                    {
                        rowImg.sprite = sunkenSprite;
                        rowImg.type = Image.Type.Sliced;
                        rowImg.color = new Color(0.12f, 0.10f, 0.08f, 0.85f);
                    }
                    else
                    {
                        rowImg.color = ValheimUiBuilder.ColorSunkenDark; 
                    }

                    LayoutElement rowLe = row.GetComponent<LayoutElement>();
                    rowLe.minHeight = 34f;
                    rowLe.preferredHeight = 34f;
                    rowLe.flexibleHeight = 0f;

                    HorizontalLayoutGroup rowLayout = row.GetComponent<HorizontalLayoutGroup>();
                    rowLayout.childControlWidth = false;
                    rowLayout.childControlHeight = false;
                    rowLayout.childForceExpandWidth = false;
                    rowLayout.childForceExpandHeight = false;
                    rowLayout.childAlignment = TextAnchor.MiddleCenter;
                    rowLayout.padding = new RectOffset(10, 10, 2, 2);
                    rowLayout.spacing = 8f;

                    ValheimUiBuilder.CreateLabel(row.transform, bpName, 18f, ValheimUiBuilder.ColorParchment, TextAlignmentOptions.MidlineLeft, 390f, 26f);

                    // Blueprints the partner already owns get a label instead of a button, so they
                    // cannot be added from here.
                    if (alreadyOwned)
                    {
                        ValheimUiBuilder.CreateLabel(row.transform, "[Already Owned]", 18f, ValheimUiBuilder.ColorNorseGold,
                            TextAlignmentOptions.Right, 180f, 26f, FontStyles.Italic);
                    }
                    else
                    {
                        ValheimUiBuilder.CreateButton(row.transform, "Add +",
                            () =>
                            {
                                // Adding appends to the local offer, sends the update to the
                                // partner and clears the picker flag, so the redraw returns to the
                                // offer columns.
                                PrefabHammerPlugin.m_myTradeOffer.Add(bpName);
                                PrefabHammerPlugin.SendTradeOfferUpdate();
                                PrefabHammerPlugin.m_showAddBlueprintSelector = false;
                                Refresh();
                            }, new Vector2(80, 28), 18);
                    }
                }
            }

            ValheimUiBuilder.CreateDivider(parent, 680f);
            GameObject bRow = CreateRowContainer(parent, 36f);
            // Going back only clears the picker flag; the offer is left unchanged.
            ValheimUiBuilder.CreateButton(bRow.transform, "Back to Trade Offer",
                () =>
                {
                    PrefabHammerPlugin.m_showAddBlueprintSelector = false;
                    Refresh();
                }, new Vector2(210, 32), 18);
        }

        /// <summary>
        /// Returns a 690-wide horizontal row of the given height whose children keep their own
        /// sizes, centred with 15 units between them; used for the button bars.
        /// </summary>
        private static GameObject CreateRowContainer(Transform parent, float height)
        {
            GameObject row = new GameObject("BotRow", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            row.transform.SetParent(parent, false);
            RectTransform rrt = row.GetComponent<RectTransform>();
            rrt.sizeDelta = new Vector2(690f, height);
            LayoutElement rle = row.GetComponent<LayoutElement>();
            rle.minWidth = 690f; rle.preferredWidth = 690f;
            rle.minHeight = height; rle.preferredHeight = height;

            HorizontalLayoutGroup rl = row.GetComponent<HorizontalLayoutGroup>();
            rl.childControlWidth = false;
            rl.childControlHeight = false;
            rl.childForceExpandWidth = false;
            rl.childForceExpandHeight = false;
            rl.childAlignment = TextAnchor.MiddleCenter;
            rl.spacing = 15f;

            return row;
        }

        /// <summary>
        /// Adds an empty element of the given height that only pushes the following elements down
        /// in the parent's layout.
        /// </summary>
        private static GameObject CreateSpacer(Transform parent, float height)
        {
            GameObject spacer = new GameObject("Spacer", typeof(RectTransform), typeof(LayoutElement));
            spacer.transform.SetParent(parent, false);
            RectTransform rt = spacer.GetComponent<RectTransform>();
            rt.sizeDelta = new Vector2(690f, height);
            LayoutElement le = spacer.GetComponent<LayoutElement>();
            le.minHeight = height;
            le.preferredHeight = height;
            return spacer;
        }

        /// <summary>
        /// Forwards to PrefabHammerPlugin.FindPlayerByPeerID with the same id and returns its
        /// result unchanged.
        /// </summary>
        private static Player FindPlayerByPeerId(long peerId)
        {
            return PrefabHammerPlugin.FindPlayerByPeerID(peerId);
        }
    }
}
