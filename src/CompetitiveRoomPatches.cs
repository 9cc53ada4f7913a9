/*
 * Harmony patches that change stock game behaviour in online competitive, 2v2, FFA and ovt_ rooms.
 * They retarget and re-show card-pick visuals, carry the picker's face into the pick popup, place
 * crowns, order spawns, map body colours from slot to team and auto-confirm the Continue prompt.
 * State is shared through static fields: the Show postfix writes LastShownPickerIndex, which the
 * StartPick prefix reads, and CurrentPickerIsLocal, which the selection postfix reads.
 * PopupCarriers is driven through a fixed cycle: ForShow/Applied during a Show, and Ended on Show
 * without a remote face, on Hide, and at game start. Almost every patch catches its own exceptions
 * and logs them, so a failure falls back to stock behaviour.
 */
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using System.Diagnostics;
using System;
using Photon.Pun;

namespace CompetitiveRounds
{
    /// <summary>
    /// Prefix and Postfix of CardChoiceVisuals.Show. Show's pickerID is an index into
    /// PlayerManager.players, while CardChoice.pickrID holds a PlayerID. The prefix maps one to the
    /// other before Show runs. The postfix then records the shown index, applies the picker's face
    /// and logs a skin snapshot.
    /// </summary>
    [HarmonyPatch(typeof(CardChoiceVisuals), "Show")]
    internal class CardChoiceVisuals_Show_Competitive_Patch
    {
        // A late Show can name a player other than the one the local CardChoice
        // is picking for. Retarget it to the active picker. No-op when the local
        // CardChoice isn't picking or already names this picker.
        private static void Prefix(ref int pickerID)
        {
            try
            {
                // Offline games skip the retarget and keep the index passed in.
                if (PhotonNetwork.OfflineMode) return;
                // In FFA the picker index is already correct; nothing to retarget.
                if (!Diag2v2.IsActive() || Diag2v2.IsFfa()) return;
                CardChoice cc = global::CardChoice.instance;
                if (cc == null || !cc.IsPicking) return; // not a CardChoice pick (e.g. standalone card show)
                // pickrID is a PlayerID, not a list index, so it is searched for below. For
                // example, with players ordered by PlayerID [2, 0, 1] and pickrID 0, found becomes
                // 1.
                int pid = cc.pickrID;
                if (pid < 0) return;
                PlayerManager pm = PlayerManager.instance;
                if (pm == null || pm.players == null) return;
                int found = -1;
                Player p;
                for (int i = 0; i < pm.players.Count; i++)
                {
                    if (pm.players[i] != null && pm.players[i].PlayerID == pid) { found = i; break; }
                }
                // A PlayerID that no list entry matches, or an index that already agrees, leaves
                // the call unchanged.
                if (found < 0 || found == pickerID) return;
                p = pm.players[found];
                // The retarget only happens when the found player has data and a PhotonView, so
                // Show is never pointed at a half-built player.
                if (p.data == null || p.data.view == null) return;
                Plugin.Log.LogInfo("[CARDPICK-BODY] retargeted a late Show(" + pickerID
                    + ") to the active picker idx=" + found + " pid=" + pid);
                // Because pickerID is passed by ref, this overwrite is the index the stock Show
                // receives, and it is also what Postfix sees.
                pickerID = found;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[CARDPICK-BODY] Show retarget failed: " + ex.Message); }
        }

        // Tracks which picker the visuals last showed; the sequential re-Show uses it.
        internal static int LastShownPickerIndex = -1;
        /// <summary>
        /// LastShownPickerIndex is written before any online or bounds check, so it tracks every
        /// Show call. This includes offline ones and the re-Show issued from
        /// MultiPickerShowVisualsPatch.
        /// </summary>
        static void Postfix(CardChoiceVisuals __instance, int pickerID)
        {
            LastShownPickerIndex = pickerID;
            // remoteShown stays false unless PopupFace calls the callback. Every exit that never
            // reached PopupCarriers.ForShow, including the early returns and exceptions, therefore
            // ends the carrier ledger in the finally block.
            bool remoteShown = false;
            int pickerActor = -1;
            try
            {
                // Face carriers need a Photon room, so outside one only the index above is
                // recorded.
                if (PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom) return;
                var pm = PlayerManager.instance;
                // pickerID is the index that the prefix may already have retargeted, and it is
                // checked against the live player list before use.
                if (pm == null || pm.players == null || pickerID < 0 || pickerID >= pm.players.Count) return;
                var p = pm.players[pickerID];
                if (p == null) return;
                var pv = p.GetComponent<PhotonView>();
                if (pv == null || pv.Owner == null) return;
                string serialized = null;
                // Only a local picker publishes its face here. PublishLocal fills serialized
                // through the out parameter, while a remote picker starts at Keep with serialized
                // null.
                FaceCarrierAction action = p.IsLocal ? FacePublisher.PublishLocal(out serialized, true) : FaceCarrierAction.Keep;
                // This flag is read by the RPCA_SetCurrentSelected postfix to decide whether the
                // local player's selections count toward the Instinct achievement.
                CardPickSelectionTracker.CurrentPickerIsLocal = p.IsLocal;
                // The Photon ActorNumber of the view's owner keys the carrier lookup and the face
                // application.
                pickerActor = pv.Owner.ActorNumber;
                var layers = new AvatarRules().PopupFace(p.IsLocal, action, serialized,
                    () => { string s = PopupCarriers.ForShow(pickerActor); remoteShown = true; return s; });
                // The face is applied onto the visuals' own GameObject. The returned flag says
                // whether anything was applied.
                bool applied = FacePublisher.ApplySerialized(layers, pickerActor, __instance.gameObject);
                // The ledger is told the outcome only for a carrier that was actually fetched. A
                // null layers result skips this report.
                if (remoteShown && layers != null) PopupCarriers.Applied(pickerActor, applied);
                // The log distinguishes a face the local picker just published from one a remote
                // picker bound to this pick.
                if (applied)
                    Plugin.Log.LogInfo("[POPUP] CardChoiceVisuals: applied picker face ("
                        + (p.IsLocal ? "the value this pass published" : "the value its picker published bound to this pick")
                        + ") (pickerID=" + pickerID + ", actor=" + pickerActor + ")");
                else if (p.IsLocal && action != FaceCarrierAction.Publish)
                    Plugin.Log.LogInfo("[POPUP] CardChoiceVisuals: local picker carrier " + action.ToString()
                        + ", no face applied; vanilla's RPC in charge (pickerID=" + pickerID + ")");
                // Diagnostic snapshot of the picker's skin.
                try
                {
                    // currentSkin is a non-public field of CardChoiceVisuals, so it is read by
                    // reflection. If the field is missing, the skin is treated as null and only
                    // "(null)" is logged.
                    var fi = typeof(CardChoiceVisuals).GetField("currentSkin", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                    GameObject cs = fi != null ? fi.GetValue(__instance) as GameObject : null;
                    string skinDiag;
                    if (cs == null) skinDiag = "(null)";
                    else
                    {
                        var lp = cs.transform.localPosition;
                        var ls = cs.transform.localScale;
                        // The child count is logged because the tint coroutine below waits for
                        // those children to appear.
                        int kids = cs.transform.childCount;
                        skinDiag = "name=" + cs.name
                            + " active=" + cs.activeInHierarchy
                            + " layer=" + cs.layer
                            + " children=" + kids
                            + " localPos=(" + lp.x.ToString("F1") + "," + lp.y.ToString("F1") + "," + lp.z.ToString("F1") + ")"
                            + " localScale=(" + ls.x.ToString("F2") + "," + ls.y.ToString("F2") + "," + ls.z.ToString("F2") + ")";
                        // Re-tint the skin's children to the picker's team color once they have spawned.
                        if (Plugin.Instance != null && cs != null)
                            Plugin.Instance.StartCoroutine(CardPickBodyTinter.RetintAfterChildrenSpawn(cs, p.TeamID, pickerID, pv.Owner.ActorNumber));
                    }
                    // This log runs whether or not a skin was found. Its own try/catch keeps a
                    // diagnostic failure from escaping into the face handling above.
                    Plugin.Log.LogInfo("[CARDPICK-DIAG] pickerID=" + pickerID
                        + " actor=" + pv.Owner.ActorNumber
                        + " pid=" + p.PlayerID
                        + " team=" + p.TeamID
                        + " isLocal=" + p.IsLocal
                        + " currentSkin: " + skinDiag);
                }
                catch (Exception ex) { Plugin.Log.LogWarning("[CARDPICK-DIAG] log error: " + ex.Message); }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[POPUP] CardChoiceVisuals.Show postfix error: " + ex.Message); }
            finally
            {
                // If no remote face was shown for this pass, retire the held carrier buffer.
                if (!remoteShown)
                    try { PopupCarriers.Ended(); } catch (Exception ex) { Plugin.Log.LogWarning("[POPUP] carrier ledger end failed: " + ex.Message); }
            }
        }
    }

    // The remote display may receive no removal frame, so its popup ends locally too.
    [HarmonyPatch(typeof(CardChoiceVisuals), "Hide")]
    internal class CardChoiceVisuals_Hide_PopupCarrier_Patch
    {
        /// <summary>
        /// Ends the carrier ledger on every Hide, including offline, with no check on room or mode.
        /// </summary>
        static void Postfix()
        {
            try { PopupCarriers.Ended(); } catch (Exception ex) { Plugin.Log.LogWarning("[POPUP] Hide postfix error: " + ex.Message); }
        }
    }

    // The current picker can still be on the remote image at draft close. Retire
    // that buffer at game start so a held opponent face cannot leak afterward.
    [HarmonyPatch(typeof(GM_ArmsRace), "DoStartGame")]
    internal static class GMArmsRace_DoStartGame_PopupCarrier_Patch
    {
        /// <summary>
        /// The prefix runs before DoStartGame, so the ledger is retired before the first round
        /// begins.
        /// </summary>
        static void Prefix()
        {
            try
            {
                // Offline games and local spectators never hold a popup carrier, so they skip the
                // reset.
                if (PhotonNetwork.OfflineMode || RoomActors.LocalIsSpectator) return;
                PopupCarriers.GameStarted();
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[POPUP] carrier ledger game start failed: " + ex.Message); }
        }
    }

    // Deep End's local eye callback captures achievement state. RPC action remains vanilla.
    [HarmonyPatch(typeof(AbyssalCountdown), "RPCA_Activate")]
    internal class AbyssalCountdown_Activate_DeepEnd_Patch
    {
        /// <summary>
        /// The check runs after the stock RPC has run on every client. Only the client whose
        /// CharacterData view is IsMine records the activation.
        /// </summary>
        static void Postfix(AbyssalCountdown __instance)
        {
            try
            {
                // The countdown sits somewhere under the character, so CharacterData is looked up
                // through the parents.
                CharacterData cd = __instance.GetComponentInParent<CharacterData>();
                if (cd != null && cd.view != null && cd.view.IsMine)
                    GameStateWatcher.OnAbyssalActivatedLocal();
            }
            catch { }
        }
    }

    // Instinct's local corner-selection callback captures achievement state. RPC action remains vanilla.
    [HarmonyPatch(typeof(CardChoiceVisuals), "RPCA_SetCurrentSelected")]
    internal class CardChoiceVisuals_SetSelected_Instinct_Patch
    {
        /// <summary>
        /// toSet is the selected card's position, and 0 is the left-most card. Any other value
        /// breaks the run.
        /// </summary>
        static void Postfix(int toSet)
        {
            try
            {
                if (!CompetitiveRoomDetect.IsCompetitiveRoom()) return;
                // Selections made while a remote player picks do not count against the local
                // player.
                if (!CardPickSelectionTracker.CurrentPickerIsLocal) return;
                // The flag only ever goes from false to true here, so the break is logged once per
                // run. Resetting it depends on GameStateWatcher.
                if (toSet != 0 && !GameStateWatcher.achLeftmostViolated)
                {
                    GameStateWatcher.achLeftmostViolated = true;
                    Plugin.Log.LogInfo("[ACH] Instinct run broken — selection moved off the left-most card");
                }
            }
            catch { }
        }
    }

    // Vanilla GameCrownHandler.LateUpdate positions a single crown for the round
    // leader. In 2v2 both members of the leading team get a crown; in FFA the
    // crown follows the current leader.
    [HarmonyPatch(typeof(GameCrownHandler), "LateUpdate")]
    internal class GameCrownHandler2v2Patch
    {
        // Crown for the second member of the leading team, cloned lazily from the primary.
        private static GameObject mateCrown;
        /// <summary>
        /// Cleared whenever the FFA crown is hidden, so CurveAnimation.PlayIn replays the next time
        /// a leader gets the crown.
        /// </summary>
        private static bool _ffaCrownAnimatedIn;

        /// <summary>
        /// Returning false skips the stock LateUpdate. Returning true lets it run, both for non-2v2
        /// games and after any exception in the 2v2 block.
        /// </summary>
        static bool Prefix(GameCrownHandler __instance)
        {
            try
            {
                // This guard runs before the IsActive check, so in every non-FFA game it
                // suppresses the stock update. It does so whenever fewer than two players exist or
                // either of the first two lacks a crownPos.
                if (!Diag2v2.IsFfa())
                {
                    // Skip the update while the first two players or their crown positions are missing.
                    var pm0 = PlayerManager.instance != null ? PlayerManager.instance.players : null;
                    if (pm0 == null || pm0.Count < 2) return false;
                    var p0d = (pm0[0] != null) ? pm0[0].data : null;
                    var p1d = (pm0[1] != null) ? pm0[1].data : null;
                    if (p0d == null || p1d == null || p0d.crownPos == null || p1d.crownPos == null) return false;
                }
            }
            catch { }

            // With 2v2 inactive, the stock crown logic handles the single leader.
            if (!Diag2v2.IsActive()) return true;

            try
            {
                // If the handler's gm field is null, the GM_ArmsRace is searched for in the
                // parents.
                var gm = __instance.gm != null ? __instance.gm : __instance.GetComponentInParent<GM_ArmsRace>();
                if (gm == null || PlayerManager.instance == null || PlayerManager.instance.players == null) return false;

                // The crown graphic is the handler's first child, and the handler transform itself
                // is what gets moved.
                GameObject primary = __instance.transform.childCount > 0 ? __instance.transform.GetChild(0).gameObject : null;
                if (Diag2v2.IsFfa())
                {
                    if (primary == null) return false;
                    // In FFA the leader comes from FfaMode, and any mate crown left over from a
                    // 2v2 game is hidden.
                    Player ffaHolder = FfaMode.CurrentLeader();
                    if (mateCrown != null && mateCrown.activeSelf) mateCrown.SetActive(false);
                    // A missing, inactive or crown-less leader hides the crown and re-arms the
                    // in-animation.
                    if (ffaHolder == null || !ffaHolder.gameObject.activeInHierarchy || ffaHolder.data == null || ffaHolder.data.crownPos == null)
                    {
                        if (primary.activeSelf) primary.SetActive(false);
                        _ffaCrownAnimatedIn = false;
                        return false;
                    }
                    // Play the in-animation once each time the crown becomes shown again.
                    if (!primary.activeSelf) primary.SetActive(true);
                    if (!_ffaCrownAnimatedIn)
                    {
                        _ffaCrownAnimatedIn = true;
                        try { var ca = __instance.GetComponent<CurveAnimation>(); if (ca != null) ca.PlayIn(); }
                        catch (Exception ex) { Plugin.Log.LogWarning("[FFA] crown PlayIn failed: " + ex.Message); }
                    }
                    // The handler follows the leader each frame, and the child crown moves with
                    // it.
                    __instance.transform.position = ffaHolder.data.GetCrownPos();
                    return false;
                }
                // Rounds decide first, then points, and team 0 maps to p1. For example, p1Rounds 2
                // and p2Rounds 3 give team 1. Rounds 2–2 with points 1–0 give team 0. Equal rounds
                // and points give -1, which hides both crowns.
                int winningTeam = -1;
                if (gm.p1Rounds != gm.p2Rounds) winningTeam = gm.p1Rounds <= gm.p2Rounds ? 1 : 0;
                else if (gm.p1Points != gm.p2Points) winningTeam = gm.p1Points <= gm.p2Points ? 1 : 0;
                GameObject crown = __instance.transform.childCount > 0 ? __instance.transform.GetChild(0).gameObject : null;
                if (crown == null) return false;
                if (winningTeam == -1)
                {
                    if (crown.activeSelf) crown.SetActive(false);
                    if (mateCrown != null && mateCrown.activeSelf) mateCrown.SetActive(false);
                    return false;
                }

                // The first two players of the winning team, in list order, become a (primary
                // crown) and b (mate crown). Any further team members get no crown.
                Player a = null, b = null;
                foreach (Player p in PlayerManager.instance.players)
                {
                    if (p == null || p.data == null) continue;
                    if (p.TeamID != winningTeam) continue;
                    if (a == null) a = p;
                    else if (b == null) { b = p; break; }
                }
                // A winning team with no present player hides both crowns.
                if (a == null)
                {
                    if (crown.activeSelf) crown.SetActive(false);
                    if (mateCrown != null && mateCrown.activeSelf) mateCrown.SetActive(false);
                    return false;
                }
                // The primary crown's visibility follows a's activeInHierarchy, and it is only
                // moved while a is active.
                bool aActive = a.gameObject.activeInHierarchy;
                if (crown.activeSelf != aActive) crown.SetActive(aActive);
                if (aActive) __instance.transform.position = a.data.GetCrownPos();

                if (b != null)
                {
                    if (mateCrown == null)
                    {
                        // The clone is parented to the handler's parent rather than the handler,
                        // so it does not follow the handler's movement. It is created once and
                        // then reused for the rest of the session.
                        mateCrown = UnityEngine.Object.Instantiate(crown, __instance.transform.parent);
                        mateCrown.name = "cr_mate_crown";
                        // Since the clone no longer sits under the handler, its scale is set to
                        // handler scale times child scale. A handler at 2 and a crown at 0.5 give
                        // 1, matching the primary's apparent size.
                        mateCrown.transform.localScale = Vector3.Scale(__instance.transform.localScale, crown.transform.localScale);
                        Plugin.Log.LogInfo("[2v2-CROWN] mate crown cloned");
                    }
                    bool bActive = b.gameObject.activeInHierarchy;
                    if (mateCrown.activeSelf != bActive) mateCrown.SetActive(bActive);
                    if (bActive)
                    {
                        // Keep the same offset from the crown position as the primary crown has.
                        Vector3 delta = crown.transform.position - __instance.transform.position;
                        mateCrown.transform.position = b.data.GetCrownPos() + delta;
                    }
                }
                else if (mateCrown != null && mateCrown.activeSelf) mateCrown.SetActive(false);
                // Without a second team member the mate crown is hidden, and the stock update is
                // still skipped.
                return false;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[2v2-CROWN] prefix error: " + ex.Message); return true; }
        }
    }

    // Records the per-player card baseline whenever a player is fully reset.
    [HarmonyPatch(typeof(Player), "FullReset")]
    internal class Player_FullReset_CardBaseline_Patch
    {
        /// <summary>
        /// Runs after every FullReset. A failure in the overlay is swallowed so the reset itself is
        /// unaffected.
        /// </summary>
        static void Postfix(Player __instance)
        {
            try { TabStatsOverlay.RecordCardBaseline(__instance); } catch { }
        }
    }

    /// <summary>
    /// Prefix of PopUpHandler.StartPicking. Spectators get neither the popup nor the callback. In
    /// competitive rooms the callback is fired with Yes and the panel is skipped, while other rooms
    /// show the stock panel.
    /// </summary>
    [HarmonyPatch(typeof(PopUpHandler), "StartPicking")]
    internal class PopUpHandler_StartPicking_Competitive_Patch
    {
        /// <summary>
        /// Intercept the disconnected-player "Continue" prompt and auto-confirm it.
        /// </summary>
        static bool Prefix(Player player, Action<PopUpHandler.YesNo> functionToCall)
        {
            try
            {
                if (RoomActors.LocalIsSpectator) return false; // spectator: never the popup
                if (!CompetitiveRoomDetect.IsCompetitiveRoom()) return true;

                Plugin.Log.LogInfo("[POPUP] Auto-confirming Continue prompt (competitive room bypass)");

                // Fire the callback with YesNo.Yes, as the stock panel's YES button would.
                try
                {
                    // A null callback is skipped, but the panel is still suppressed because the
                    // prefix returns false below.
                    if (functionToCall != null) functionToCall(PopUpHandler.YesNo.Yes);
                }
                catch (Exception cbEx)
                {
                    // A throwing callback is logged here, and the stock panel is still skipped.
                    Plugin.Log.LogError("[POPUP] Continue auto-invoke failed: " + cbEx.Message);
                }

                return false; // skip the original popup rendering
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[POPUP] StartPicking prefix error: " + ex.Message);
                return true; // on exception, let the stock panel render so nothing breaks
            }
        }
    }

    // Sort spawns left to right in 2v2; OVT reorders them into opposed pairs.
    [HarmonyPatch(typeof(MapManager), "GetSpawnPoints")]
    internal class MapManager_GetSpawnPoints_2v2_Patch
    {
        /// <summary>
        /// Sorts the returned array in place by the x of localStartPos, with null entries treated
        /// as x = 0. Arrays shorter than two are left alone.
        /// </summary>
        static void Postfix(ref SpawnPoint[] __result)
        {
            try
            {
                if (__result == null || __result.Length < 2) return;
                if (!Diag2v2.IsActive()) return;
                Array.Sort(__result, (a, b) =>
                {
                    float ax = (a != null) ? a.localStartPos.x : 0f;
                    float bx = (b != null) ? b.localStartPos.x : 0f;
                    return ax.CompareTo(bx);
                });
                if (Diag2v2.IsOvt() && __result.Length >= 4)
                {
                    SpawnPoint[] s = __result;
                    // With sorted spawns A<B<C<D from left to right, OVT order becomes A, C, D, B.
                    // The new array holds only these four, so a longer result is cut to four.
                    __result = new SpawnPoint[] { s[0], s[2], s[3], s[1] };
                }
                // FFA: pad the pool up to the number of players needed.
                if (Diag2v2.IsFfa())
                {
                    // Padding cycles through the existing points. For example, 3 spawns with 5
                    // players needed give indexes 0, 1, 2, 0, 1, so some players share a spawn.
                    int need = Diag2v2.PlayersNeeded();
                    if (__result.Length < need)
                    {
                        var padded = new SpawnPoint[need];
                        for (int i = 0; i < need; i++) padded[i] = __result[i % __result.Length];
                        __result = padded;
                    }
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[2v2] SpawnPoint sort failed: " + ex.Message); }
        }
    }

    // ============================================================
    // 2v2 team colors: body-coloring callers of
    // PlayerSkinBank.GetPlayerSkinColors pass a slot, not a team, so the slot
    // is mapped to its team here. Other callers stay team-literal.
    // ============================================================
    [HarmonyPatch(typeof(PlayerSkinBank), "GetPlayerSkinColors")]
    internal class PlayerSkinBank_GetPlayerSkinColors_2v2_Patch
    {
        // Verified team-literal body coloring callers.
        static readonly HashSet<string> _bodyCallers = new HashSet<string>
        {
            "PlayerSkinHandler", "Player", "PlayerAssigner", "HealthHandler",
            "CharacterData", "Holdable", "DeathEffect", "PlayerSkinParticle",
            "DamageHandler", "CardChoiceVisuals"
        };

        /// <summary>
        /// team is rewritten by ref before the stock lookup. In FFA the slot only wraps into 0..3,
        /// and in 2v2 only calls coming from body-colouring types are remapped from slot to team.
        /// </summary>
        static void Prefix(ref int team)
        {
            try
            {
                if (!Diag2v2.IsActive()) return;
                // FFA: slots already ARE visuals — wrap only.
                if (Diag2v2.IsFfa())
                {
                    // Only values above 3 are wrapped, so slot 6 becomes 2. Negative values pass
                    // through unchanged.
                    if (team > 3) team = ((team % 4) + 4) % 4;
                    return;
                }
                if (team < 0 || team > 3) return; // unknown/already-mapped: untouched
                bool bodyCaller = false;
                try
                {
                    // Skipping one frame leaves out this prefix itself. At most six frames above
                    // it are checked against the declaring type's simple name in _bodyCallers.
                    var st = new StackTrace(1, false);
                    int n = Math.Min(st.FrameCount, 6);
                    for (int i = 0; i < n; i++)
                    {
                        var m = st.GetFrame(i)?.GetMethod();
                        if (m == null) continue;
                        string t = m.DeclaringType?.Name ?? "";
                        if (_bodyCallers.Contains(t)) { bodyCaller = true; break; }
                    }
                }
                catch { /* conservative default = exempt */ }
                // If the stack walk fails or finds no match, the value stays team-literal.
                if (!bodyCaller) return; // other callers stay team-literal
                int orig = team;
                team = Diag2v2.SlotToTeam(team);
                // dedupe logging: each mapping is logged at most once per 5 seconds
                if (Time.realtimeSinceStartup - _lastClear > 5f) { _loggedKeys.Clear(); _lastClear = Time.realtimeSinceStartup; }
                string k = orig + "→" + team;
                if (_loggedKeys.Add(k)) Plugin.Log.LogInfo("[2v2-COLOR] body-call mapped " + k);
            }
            catch { /* fail-open: never alter stock behaviour */ }
        }

        /// <summary>
        /// Keys have the form "slot→team" and exist only to limit logging.
        /// </summary>
        static readonly HashSet<string> _loggedKeys = new HashSet<string>();
        static float _lastClear = 0f;
    }

    // Re-bake PlayerSkinHandler children when the init-time sprite color matches the other team.
    [HarmonyPatch(typeof(PlayerSkinHandler), "Init")]
    internal class PlayerSkinHandlerInitRebakeGuard
    {
        /// <summary>
        /// Only starts the delayed check, and only in 2v2. The skin is inspected later by the
        /// coroutine, not in this postfix.
        /// </summary>
        static void Postfix(PlayerSkinHandler __instance)
        {
            try
            {
                // 2v2-only guard.
                if (!Diag2v2.IsActive())
                    return;
                if (__instance == null || Plugin.Instance == null) return;
                Plugin.Instance.StartCoroutine(VerifyAndRebake(__instance));
            }
            catch { }
        }

        /// <summary>
        /// Reads the private data field, then its player and then PlayerID by reflection. Any
        /// missing link, or a PlayerID outside 0..3, ends the check without changes.
        /// </summary>
        static IEnumerator VerifyAndRebake(PlayerSkinHandler psh)
        {
            // Wait 8 frames for the skin's children to be colored.
            for (int i = 0; i < 8; i++) yield return null;
            if (psh == null) yield break;
            int corrected = 0;
            try
            {
                var dataF = typeof(PlayerSkinHandler).GetField("data",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                var data = (dataF != null) ? dataF.GetValue(psh) : null;
                if (data == null) yield break;
                var playerF = data.GetType().GetField("player",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                var player = (playerF != null) ? playerF.GetValue(data) : null;
                if (player == null) yield break;
                var pidProp = player.GetType().GetProperty("PlayerID",
                    BindingFlags.Instance | BindingFlags.Public);
                if (pidProp == null) yield break;
                int pid = (int)pidProp.GetValue(player);
                if (pid < 0 || pid > 3) yield break;
                int expectedTeam = Diag2v2.SlotToTeam(pid);

                // Get init-time sprite color and compare to expected team's color.
                var sr = psh.GetComponentInChildren<SpriteRenderer>(true);
                // Only the first SpriteRenderer found, inactive ones included, stands in for the
                // whole body colour.
                if (sr == null) yield break;
                // The team colours are filled in by EnsureTeamColors before c0 and c1 are read.
                CardPickBodyTinter.EnsureTeamColors();
                Color c0 = CardPickBodyTinter.TeamColor0;
                Color c1 = CardPickBodyTinter.TeamColor1;
                Color expectedColor = (expectedTeam == 1) ? c1 : c0;
                Color wrongColor   = (expectedTeam == 1) ? c0 : c1;
                float effD = ColorDist(sr.color, expectedColor);
                float swpD = ColorDist(sr.color, wrongColor);
                // The skin is rebaked only when it is nearer the wrong team's colour by more than
                // 0.08. With effD 0.5 and swpD 0.3, 0.38 < 0.5 triggers a rebake, while swpD 0.45
                // gives 0.53, which does not.
                if (swpD + 0.08f < effD)
                {
                    // Body matched the wrong team: destroy the children, clear inited and run Init again.
                    var initedF = typeof(PlayerSkinHandler).GetField("inited",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                    // Children are walked from the last index down. Destroy takes effect at the
                    // end of the frame, so the indexes stay valid during the loop.
                    for (int ci = psh.transform.childCount - 1; ci >= 0; ci--)
                    {
                        Transform child = psh.transform.GetChild(ci);
                        if (child != null) UnityEngine.Object.Destroy(child.gameObject);
                    }
                    if (initedF != null) initedF.SetValue(psh, false);
                    var initM = typeof(PlayerSkinHandler).GetMethod("Init",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                    // Init is a non-public instance method invoked by reflection with no
                    // arguments. If the field or method is not found, that step is skipped
                    // silently, and the rebake is still logged.
                    if (initM != null) initM.Invoke(psh, null);
                    corrected++;
                    Plugin.Log.LogInfo("[2v2-COLOR] Re-baked skin for PlayerID=" + pid + " (expectedTeam=" + expectedTeam + ", body matched wrong team)");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[2v2-COLOR] rebake guard error: " + ex.Message);
            }
        }

        /// <summary>
        /// Euclidean distance over RGB only, ignoring alpha, so the result ranges from 0 to about
        /// 1.73.
        /// </summary>
        static float ColorDist(Color a, Color b)
        {
            float dr = a.r - b.r, dg = a.g - b.g, db = a.b - b.b;
            return (float)Math.Sqrt(dr * dr + dg * dg + db * db);
        }
    }

    // Logs exceptions thrown by the map unload in 2v2; the exception is passed on unchanged.
    [HarmonyPatch(typeof(MapManager), "UnloadAfterSeconds")]
    internal class MapManager_UnloadAfterSeconds_Diag_Patch
    {
        /// <summary>
        /// A Harmony finalizer that returns the same exception it received, so Harmony rethrows it
        /// and the exception still propagates. It only adds a log line in 2v2.
        /// </summary>
        static Exception Finalizer(Exception __exception)
        {
            if (__exception != null && Diag2v2.IsActive())
            {
                try { Plugin.Log.LogError("[2v2-DIAG] MapManager.UnloadAfterSeconds threw: " + __exception.GetType().Name + ": " + __exception.Message); } catch { }
            }
            return __exception;
        }
    }

    // In 2v2 sequential picks, show the new picker's body when the visuals
    // last showed a different player.
    [HarmonyPatch(typeof(CardChoice), "StartPick")]
    internal class MultiPickerShowVisualsPatch
    {
        /// <summary>
        /// Runs before StartPick with a PlayerID. It finds that player's list index and calls Show
        /// when the visuals last showed another index. That Show passes through the Show patches,
        /// which update LastShownPickerIndex.
        /// </summary>
        static void Prefix(int pickerIDToSet)
        {
            try
            {
                if (PhotonNetwork.OfflineMode) return;
                if (!Diag2v2.IsActive() || Diag2v2.IsFfa()) return;
                CardChoiceVisuals visuals = CardChoiceVisuals.instance;
                PlayerManager pm = PlayerManager.instance;
                if (visuals == null || pm == null || pm.players == null) return;
                int found = -1;
                Player p;
                for (int i = 0; i < pm.players.Count; i++)
                {
                    if (pm.players[i] != null && pm.players[i].PlayerID == pickerIDToSet) { found = i; break; }
                }
                if (found < 0) return;
                // Skipping a repeat prevents a second Show for the player already displayed.
                if (CardChoiceVisuals_Show_Competitive_Patch.LastShownPickerIndex == found) return;
                p = pm.players[found];
                if (p.data == null || p.data.view == null) return;
                // The second argument true is passed unchanged into the stock Show.
                visuals.Show(found, true);
                Plugin.Log.LogInfo("[CARDPICK-BODY] re-Show for sequential picker idx=" + found + " pid=" + pickerIDToSet);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[CARDPICK-BODY] re-Show failed: " + ex.Message); }
        }
    }

    // In an ovt_ room, a player alone on their team gets two picks in the opening draft.
    [HarmonyPatch(typeof(CardChoice), "StartPick")]
    internal class OvtExtraPickPatch
    {
        /// <summary>
        /// Reset to -1 on every StartPick. It holds the picker's PlayerID only for a pick that was
        /// raised to two.
        /// </summary>
        internal static int ActivePickerId = -1;

        static void Prefix(ref int picksToSet, int pickerIDToSet)
        {
            ActivePickerId = -1;
            try
            {
                // Only a normal single pick is doubled. Any other pick count is left as it is.
                if (picksToSet != 1) return;
                if (PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom) return;
                if (!(PhotonNetwork.CurrentRoom?.Name ?? "").StartsWith("ovt_")) return;
                bool extraPick;
                var props = PhotonNetwork.CurrentRoom.CustomProperties;
                if (props != null && props.ContainsKey("cr_ovt_xp"))
                {
                    object xp = props["cr_ovt_xp"];
                    // The room property wins over ApiClient.OvtSoloExtraPick. It may arrive as a
                    // bool or as a value whose string is "True", and anything else counts as
                    // false.
                    extraPick = xp is bool ? (bool)xp : xp?.ToString() == "True";
                }
                else extraPick = ApiClient.OvtSoloExtraPick;
                if (!extraPick) return;
                var gm = GM_ArmsRace.instance;
                if (gm == null) return;
                // Any points or rounds on either side mean the opening draft is over.
                if (gm.p1Points != 0 || gm.p2Points != 0 || gm.p1Rounds != 0 || gm.p2Rounds != 0) return;
                Player picker = PlayerManager.instance?.GetPlayerWithID(pickerIDToSet);
                if (picker == null) return;
                // The count includes the picker, so a solo player gives teamSize 1.
                int teamSize = 0;
                foreach (Player p in PlayerManager.instance.players)
                {
                    if (p != null && p.TeamID == picker.TeamID) teamSize++;
                }
                if (teamSize != 1) return;
                // Raising picksToSet by ref makes the stock StartPick run with two picks.
                picksToSet = 2;
                ActivePickerId = pickerIDToSet;
                Plugin.Log.LogInfo("[1v2-EXTRAPICK] solo picker " + pickerIDToSet + " (team " + picker.TeamID + ") gets 2 initial picks");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[1v2-EXTRAPICK] prefix failed: " + ex.Message); }
        }
    }
}
