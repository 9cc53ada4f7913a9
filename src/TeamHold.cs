/*
 * Keeps a team match paused while a dropped player may rejoin, and shows the state of that wait.
 * TeamHoldBanner turns TeamHold.Cut and TeamHoldLoop's shown state into a line at the top of the
 * screen. TeamHoldExpiry runs the ops TeamHoldRules lists for an expired cut, including the game's
 * own leave handling. Harmony prefixes replace GM_ArmsRace point and round transitions with
 * HoldFence.Run over step lists, and a postfix makes DoStartGame first wait while
 * TeamHoldLoop.FenceHolds is true. Fencing stays off outside a flagged online room and while the
 * FFA engine runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace CompetitiveRounds
{
    internal static class TeamHoldBanner
    {
        /// <summary>
        /// Seconds the end message stays up after TeamHoldLoop.EndedAt.
        /// </summary>
        internal const double EndedShowS = 6d;
        private static GUIStyle _style;
        private static string _text;
        private static float _width;

        /// <summary>
        /// Builds the banner text, or null for no banner. With no cut, the end message shows only
        /// for EndedShowS seconds: EndedAt 10 and now 17 give 7 &gt; 6, so the result is null.
        /// </summary>
        internal static string Line(double now)
        {
            TeamHoldRules.DropCut cut = TeamHold.Cut;
            char shown = TeamHoldLoop.Shown;
            if (cut == null)
            {
                if (now - TeamHoldLoop.EndedAt > EndedShowS)
                {
                    return null;
                }
                string endedName = TeamHoldLoop.EndedName ?? "";
                if (shown == 'e')
                {
                    return I18n.TrF("{0} is back", new object[] { endedName });
                }
                if (TeamHoldLoop.EndedBySecond)
                {
                    return I18n.Tr("Another player left. The match ends as a disconnect.");
                }
                return I18n.TrF("{0} did not return. The match ends as a disconnect.", new object[] { endedName });
            }
            string name = cut.Name ?? "";
            switch (shown)
            {
                case 'p':
                    return I18n.TrF("Checking whether {0} can rejoin", new object[] { name });
                case 'o':
                    // Remaining seconds round up and never go below zero: 4.2 seconds left shows
                    // 5, and a passed deadline shows 0.
                    int seconds = Math.Max(0, (int)Math.Ceiling(TeamHoldLoop.DeadlineAt - now));
                    return I18n.TrF("Seat held for {0}: {1}", new object[] { name, seconds }) + "  " + I18n.Tr("Press Esc to leave. The match then ends as a disconnect.");
                case 'b':
                case 'c':
                    return I18n.TrF("{0} is rejoining", new object[] { name });
                default:
                    return null;
            }
        }

        internal static void Draw()
        {
            try
            {
                // Event.current is null outside OnGUI, and then nothing draws.
                if (Event.current == null)
                {
                    return;
                }
                string line = Line(Time.unscaledTime);
                if (string.IsNullOrEmpty(line))
                {
                    return;
                }
                if (_style == null)
                {
                    _style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, fontSize = 15 };
                    _style.normal.textColor = Color.white;
                }
                // Width is measured again only when the text changes, which for the countdown is
                // about once a second; the 30 adds side padding.
                if (!string.Equals(line, _text, StringComparison.Ordinal))
                {
                    _text = line;
                    _width = _style.CalcSize(new GUIContent(line)).x + 30f;
                }
                // Clamped to leave 4 pixels on each side of a narrow screen, then centered.
                float width = Mathf.Min(_width, Screen.width - 8f);
                float x = (Screen.width - width) / 2f;
                float y = CompetitiveUI.ClaimTopStrip(26f);
                Color previous = GUI.color;
                try
                {
                    GUI.color = new Color(0.3f, 0.22f, 0.06f, 0.85f);
                    GUI.DrawTexture(new Rect(x, y, width, 26f), Texture2D.whiteTexture, ScaleMode.StretchToFill);
                    GUI.color = Color.white;
                    GUI.Label(new Rect(x, y, width, 26f), line, _style);
                }
                finally
                {
                    GUI.color = previous;
                }
            }
            catch
            {
            }
        }
    }

    internal static class TeamHoldExpiry
    {
        /// <summary>
        /// Runs each op from TeamHoldRules.ExpiryActions in its own try, so a failing op is logged
        /// and the later ops still run; the full op list is logged at the end.
        /// </summary>
        internal static void Run(TeamHoldRules.DropCut cut, string reason)
        {
            if (cut == null)
            {
                return;
            }
            List<TeamHoldRules.ExpiryOp> ops = TeamHoldRules.ExpiryActions(cut, null);
            foreach (TeamHoldRules.ExpiryOp op in ops)
            {
                try
                {
                    switch (op)
                    {
                        case TeamHoldRules.ExpiryOp.ReportPrompt:
                        case TeamHoldRules.ExpiryOp.ReportFloor:
                        case TeamHoldRules.ExpiryOp.ArmFallback:
                            // The ReportPrompt, ReportFloor and ArmFallback ops all run the same
                            // plan; the op type only chooses whether it runs.
                            Cr2v2DiagCallbacks.ExecuteDcPlan(cut.Plan as Cr2v2DiagCallbacks.DcPlan);
                            break;
                        case TeamHoldRules.ExpiryOp.VanillaLeave:
                            // The vanilla leave step is skipped when the reason is survivor_leave.
                            if (reason != "survivor_leave")
                            {
                                VanillaLeave(cut);
                            }
                            break;
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[HOLD] expiry " + op.ToString() + ": " + e.Message);
                }
            }
            Plugin.Log.LogInfo("[HOLD] expiry ran (" + reason + ") ops=" + string.Join(",", ops));
        }

        /// <summary>
        /// Hands the leaver to OnPlayerLeftRoom through the reverse patch. If that throws,
        /// including when the stub body was never replaced, it starts the DoDisconnect coroutine
        /// with the handler's own messages.
        /// </summary>
        private static void VanillaLeave(TeamHoldRules.DropCut cut)
        {
            NetworkConnectionHandler handler = NetworkConnectionHandler.instance;
            if (handler == null)
            {
                return;
            }
            // A Leaver that is not a Photon player becomes null here and is passed on as null.
            Photon.Realtime.Player leaver = cut.Leaver as Photon.Realtime.Player;
            try
            {
                TeamHold_VanillaLeaveStub.OnPlayerLeftRoom(handler, leaver);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[HOLD] vanilla leave stub: " + e.Message + "; running its statement directly");
                handler.StartCoroutine(handler.DoDisconnect(handler.m_localizedDisconnect, handler.m_localizedOtherLeft));
            }
        }
    }

    [HarmonyPatch(typeof(NetworkConnectionHandler))]
    internal static class TeamHold_VanillaLeaveStub
    {
        /// <summary>
        /// Harmony replaces this body with an unpatched copy of
        /// NetworkConnectionHandler.OnPlayerLeftRoom. The throw runs only if that replacement did
        /// not happen.
        /// </summary>
        [HarmonyReversePatch(HarmonyReversePatchType.Original)]
        [HarmonyPatch("OnPlayerLeftRoom")]
        internal static void OnPlayerLeftRoom(NetworkConnectionHandler instance, Photon.Realtime.Player otherPlayer)
        {
            throw new InvalidOperationException("the reverse patch did not attach");
        }
    }

    internal static class HoldFence
    {
        /// <summary>
        /// Yields one frame at a time while the fence holds and logs only the first wait; it
        /// finishes at once when the fence is open.
        /// </summary>
        internal static IEnumerator Wait()
        {
            bool logged = false;
            while (TeamHoldLoop.FenceHolds())
            {
                if (!logged)
                {
                    logged = true;
                    Plugin.Log.LogInfo("[HOLD] boundary waits on the hold");
                }
                yield return null;
            }
        }

        /// <summary>
        /// Any exception counts as inactive, so the game's transitions then run unchanged.
        /// </summary>
        internal static bool Active()
        {
            try
            {
                if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode || FfaMode.EngineActive())
                {
                    return false;
                }
                return TeamHoldRules.Flagged(TeamHoldWriter.CurrentRoom());
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Plays the steps in order in place of the game's transition coroutine. The visualize
        /// steps start their own coroutines and do not block. Waits use unscaled real time, and
        /// Fence and SyncUp block until they finish.
        /// </summary>
        internal static IEnumerator Run(GM_ArmsRace gm, TeamHoldRules.Step[] steps, int winningTeamID, int killedTeamID)
        {
            foreach (TeamHoldRules.Step step in steps)
            {
                switch (step)
                {
                    case TeamHoldRules.Step.Visualize:
                        gm.StartCoroutine(PointVisualizer.instance.DoSequence(gm.p1Points, gm.p2Points, winningTeamID == 0));
                        break;
                    case TeamHoldRules.Step.WinVisualize:
                        gm.StartCoroutine(PointVisualizer.instance.DoWinSequence(gm.p1Points, gm.p2Points, gm.p1Rounds, gm.p2Rounds, winningTeamID == 0));
                        break;
                    case TeamHoldRules.Step.Wait1:
                        yield return new WaitForSecondsRealtime(1f);
                        break;
                    case TeamHoldRules.Step.Wait05:
                        yield return new WaitForSecondsRealtime(0.5f);
                        break;
                    case TeamHoldRules.Step.Wait03:
                        yield return new WaitForSecondsRealtime(0.3f);
                        break;
                    case TeamHoldRules.Step.LoadNext:
                        MapManager.instance.LoadNextLevel(false, false);
                        break;
                    case TeamHoldRules.Step.SpeedUp:
                        TimeHandler.instance.DoSpeedUp();
                        break;
                    case TeamHoldRules.Step.SlowDown:
                        TimeHandler.instance.DoSlowDown();
                        break;
                    case TeamHoldRules.Step.PickPhase:
                        // With pick phase off, the step does nothing. Otherwise each player on
                        // killedTeamID picks one card in turn, after a sync and followed by a 0.1
                        // s pause.
                        if (!gm.pickPhase)
                        {
                            break;
                        }
                        Debug.Log("PICK PHASE");
                        PlayerManager.instance.SetPlayersVisible(false);
                        Player[] players = PlayerManager.instance.GetPlayersInTeam(killedTeamID);
                        for (int i = 0; i < players.Length; i++)
                        {
                            yield return gm.StartCoroutine(gm.WaitForSyncUp());
                            yield return CardChoice.instance.DoPick(1, players[i].PlayerID, PickerType.Player);
                            yield return new WaitForSecondsRealtime(0.1f);
                        }
                        PlayerManager.instance.SetPlayersVisible(true);
                        break;
                    case TeamHoldRules.Step.Fence:
                        yield return Wait();
                        break;
                    case TeamHoldRules.Step.SyncUp:
                        yield return gm.StartCoroutine(gm.WaitForSyncUp());
                        break;
                    case TeamHoldRules.Step.CallInMove:
                        MapManager.instance.CallInNewMapAndMovePlayers(MapManager.instance.currentLevelID);
                        break;
                    case TeamHoldRules.Step.Revive:
                        PlayerManager.instance.RevivePlayers();
                        break;
                    case TeamHoldRules.Step.BattleOn:
                        GameManager.instance.battleOngoing = true;
                        break;
                    case TeamHoldRules.Step.TransitionOff:
                        gm.isTransitioning = false;
                        break;
                    case TeamHoldRules.Step.ShowCounter:
                        UIHandler.instance.ShowRoundCounterSmall(gm.p1Rounds, gm.p2Rounds, gm.p1Points, gm.p2Points);
                        break;
                }
            }
        }

        /// <summary>
        /// Yielding an IEnumerator nests it in Unity's coroutine runner, so inner starts only after
        /// Wait finishes.
        /// </summary>
        internal static IEnumerator Fenced(IEnumerator inner)
        {
            yield return Wait();
            yield return inner;
        }
    }

    [HarmonyPatch(typeof(GM_ArmsRace), "PointTransition")]
    internal static class TeamHold_PointTransitionPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(GM_ArmsRace __instance, int __0, ref IEnumerator __result)
        {
            try
            {
                if (!HoldFence.Active())
                {
                    return true;
                }
                __result = HoldFence.Run(__instance, TeamHoldRules.PointSteps, __0, -1);
                return false;
            }
            catch
            {
                // Any error falls back to the game's own transition.
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(GM_ArmsRace), "RoundTransition")]
    internal static class TeamHold_RoundTransitionPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(GM_ArmsRace __instance, int __0, int __1, ref IEnumerator __result)
        {
            try
            {
                if (!HoldFence.Active())
                {
                    return true;
                }
                __result = HoldFence.Run(__instance, TeamHoldRules.RoundSteps, __0, __1);
                return false;
            }
            catch
            {
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(GM_ArmsRace), "DoStartGame")]
    internal static class TeamHold_RematchFencePatch
    {
        [HarmonyPostfix]
        private static void Postfix(ref IEnumerator __result)
        {
            try
            {
                if (__result != null && HoldFence.Active())
                {
                    __result = HoldFence.Fenced(__result);
                }
            }
            catch
            {
            }
        }
    }
}
