/*
 * Runs the mod from one persistent Unity component through its Update and OnGUI callbacks. Each
 * frame, Update first applies the frame cap, the broadcast window pin and the evidence ticks,
 * which run even when the mod is disabled. It then waits 3 seconds before DoInitialize checks for
 * other plugins and starts the API, watchers, UI and chat. After that it drives the subsystem
 * ticks and a set of config-driven test levers that act when a config value changes. Frame-cap
 * ownership is kept in static fields so the cap can put back the settings it found, and OnDestroy
 * spawns a replacement host unless the application is quitting.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using BepInEx;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CompetitiveRounds
{
    public class CompetitiveRoundsBehaviour : MonoBehaviour
    {
        /// <summary>
        /// These three fields belong to the instance. A host respawned by OnDestroy starts with
        /// them reset, so it waits 3 seconds again and reruns DoInitialize, while the static lever
        /// and frame-cap state carry over unchanged.
        /// </summary>
        private bool initialized = false;
        /// <summary>
        /// Accumulates Time.deltaTime, which is scaled game time rather than realtime.
        /// </summary>
        private float startupTimer = 0f;
        private bool startupComplete = false;

        // Broadcast 1080p windowed pin check cadence (realtime s).
        private float bcastResNextCheckRt = 0f;

        private void Awake()
        {
            // Keep MonoBehaviour alive and manage everything from Update()
            hideFlags = HideFlags.HideAndDontSave | HideFlags.DontUnloadUnusedAsset;
            // The flags go on both the component and its GameObject, so neither is saved with a
            // scene or unloaded as an unused asset.
            gameObject.hideFlags = HideFlags.HideAndDontSave | HideFlags.DontUnloadUnusedAsset;
            // Scene loads no longer destroy the host, so any destruction that reaches OnDestroy
            // without a quit in progress is treated as unexpected and triggers the respawn.
            DontDestroyOnLoad(gameObject);
            Plugin.Log.LogInfo("[PERSIST] Behaviour Awake, DontDestroyOnLoad set");
        }

        /// <summary>
        /// When the broadcast windowed-1080p option is on and the broadcast director is active,
        /// pin the display to 1920x1080 windowed. Checked at most once every 30s so a player who
        /// changes the window mode afterwards isn't fought in a tight loop.
        /// </summary>
        private void TickBroadcastWindowPin()
        {
            // Every failure, whether from the config entry or the Screen API, is swallowed so the
            // caller in Update keeps running.
            try
            {
                if (Plugin.modDisabled) return;
                if (Plugin.BroadcastWindowed1080 == null || !Plugin.BroadcastWindowed1080.Value) return;
                if (!BroadcastMode.DirectorActive) return;
                // Throttle: returns until the realtime stamp set below has passed.
                if (Time.realtimeSinceStartup < bcastResNextCheckRt) return;
                // The next check is scheduled before the resolution test, so even a window that
                // already matches is looked at again only every 30 seconds.
                bcastResNextCheckRt = Time.realtimeSinceStartup + 30f;
                if (Screen.width == 1920 && Screen.height == 1080 && Screen.fullScreenMode == FullScreenMode.Windowed) return;
                // The current size and mode are captured before SetResolution so the log shows
                // what was replaced.
                int fromW = Screen.width;
                int fromH = Screen.height;
                FullScreenMode fromMode = Screen.fullScreenMode;
                Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
                Plugin.Log.LogInfo($"[BROADCAST] window pinned to 1920x1080 windowed (was {fromW}x{fromH} {fromMode})");
            }
            catch { }
        }

        // Deep-idle ask: the game window has been unfocused 60s+ AND nothing is in play.
        private bool WantDeepIdle()
        {
            // Returns false when the mod is disabled or the option is off, so the frame cap never
            // enters deep idle in those cases.
            if (Plugin.modDisabled) return false;
            if (Plugin.DeepIdleUnfocused == null || !Plugin.DeepIdleUnfocused.Value) return false;
            // unfocusedSinceRt is -1 while the window has focus. TickUnfocusedFpsCap updates it
            // before calling this method in the same tick.
            if (unfocusedSinceRt < 0f) return false;
            // Example: focus lost at realtime 100 gives false until 160, and from then on the
            // result of OutOfPlayForIdle.
            if (Time.realtimeSinceStartup - unfocusedSinceRt < 60f) return false;
            return OutOfPlayForIdle();
        }

        /// <summary>
        /// Deep-idle gate: no online room, no in-game battle, no pending queue/room. Spectating
        /// and a busy broadcast director always count as IN play.
        /// </summary>
        private bool OutOfPlayForIdle()
        {
            // Each probe has its own try, so a probe that throws counts as not blocking and the
            // checks continue.
            try { if (SpectatorSession.IsLocalSpectator) return false; } catch { }
            try { if (BroadcastMode.DirectorBusy) return false; } catch { }
            try { if (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode) return false; } catch { }
            // This check has no try of its own. If it throws, the exception reaches the catch in
            // TickUnfocusedFpsCap and that tick applies no change.
            if (GameStateWatcher.IsInOnlineRoom) return false;
            try { if (GameManager.instance != null && GameManager.instance.battleOngoing) return false; } catch { }
            if (!string.IsNullOrEmpty(Plugin.PendingRankedRoom)) return false;
            // Pending slots use -1 for none, so any slot at zero or above counts as a queue in
            // progress.
            if (Plugin.Pending2v2Slot >= 0 || Plugin.PendingOvtSlot >= 0 || Plugin.PendingFfaSlot >= 0) return false;
            return true;
        }

        /// <summary>
        /// Broadcast-seat idle cap: while the broadcast director is active and nothing is in play,
        /// report idle once the gates have held unbroken for 16 minutes.
        /// </summary>
        private bool WantBroadcastIdle()
        {
            // Every early false below also leaves the gate clock as it was, except the two cases
            // that reset it explicitly.
            if (Plugin.modDisabled) return false;
            if (Plugin.BroadcastIdleFpsCap == null || !Plugin.BroadcastIdleFpsCap.Value) return false;
            bool live = false;
            try { live = BroadcastMode.DirectorActive; } catch { }
            // Any broken gate resets the clock to -1, so the 16 minutes must pass in one unbroken
            // run.
            if (!live) { broadcastIdleGatesPassRt = -1f; return false; }
            if (!OutOfPlayForIdle()) { broadcastIdleGatesPassRt = -1f; return false; }
            // All gates pass: start (or continue) the step clock.
            if (broadcastIdleGatesPassRt < 0f)
            {
                // The first tick on which all gates pass only starts the clock and returns false.
                broadcastIdleGatesPassRt = Time.realtimeSinceStartup;
                return false;
            }
            // 15*60+60 is 960 seconds. Example: gates first pass at realtime 1000, so idle is
            // reported from 1960 on.
            return Time.realtimeSinceStartup - broadcastIdleGatesPassRt >= 15f * 60f + 60f;
        }

        /// <summary>Real refresh rate of the monitor this window is on (0 when unknown).</summary>
        private static int DisplayRefreshHz()
        {
            try
            {
                // refreshRateRatio gives a fractional rate, such as 59.94 for many monitors.
                double hz = Screen.currentResolution.refreshRateRatio.value;
                // Only values between 1 and 1000 exclusive count. NaN fails both comparisons and
                // falls through to 0. Example: 59.94 rounds to 60.
                if (hz > 1 && hz < 1000) return (int)System.Math.Round(hz);
            }
            catch { }
            return 0;
        }

        // Build-time test levers: each fires only when its config value changes after startup,
        // and only on the broadcast identity.
        private static string _lastTestGstatsSentinel = null;
        /// <summary>
        /// Each of these is null until its lever's first tick, which stores the current value as a
        /// baseline without acting.
        /// </summary>
        private static string _lastTestReporterElectionSentinel = null;
        private static string _lastTestAutoLogConsentSentinel = null;
        private static string _lastTestChatRevokeSentinel = null;
        private static string _lastTestHeartbeatAbortSentinel = null;
        private static string _lastTestPresetSlotSentinel = null;
        private static string _lastTestTeamGameNumberSentinel = null;

        private void TickTestGstatsSentinel()
        {
            // The lever does nothing while its config entry is missing or when not running as the
            // broadcast identity.
            if (Plugin.BroadcastTestGstatsSentinel == null || !BroadcastMode.IsBroadcastIdentity) return;
            string v = (Plugin.BroadcastTestGstatsSentinel.Value ?? "").Trim();
            // Snapshotting the first value means a value already in the config at launch never
            // fires.
            if (_lastTestGstatsSentinel == null) { _lastTestGstatsSentinel = v; return; }
            if (v == _lastTestGstatsSentinel) return;
            _lastTestGstatsSentinel = v;
            // Clearing the value updates the baseline without firing, so setting the same text
            // again later fires once more.
            if (v.Length == 0) return;
            try { GameStateWatcher.DevGstatsSentinelTest(); }
            catch (Exception ex) { Plugin.Log.LogWarning($"[GSTATS-SENTINEL] FAIL: lever threw {ex.Message}"); }
            // This second test sits outside the try, so it still runs after the first one throws,
            // and its own exception propagates to the catch around the call in Update.
            GameStateWatcher.DevFreezeEpochSentinelTest();
        }

        private void TickTestReporterElectionSentinel()
        {
            // Uses the same snapshot, change and non-empty steps as the gstats lever, then runs
            // the shared reporter-election check below.
            if (Plugin.BroadcastTestReporterElectionSentinel == null || !BroadcastMode.IsBroadcastIdentity) return;
            string v = (Plugin.BroadcastTestReporterElectionSentinel.Value ?? "").Trim();
            if (_lastTestReporterElectionSentinel == null) { _lastTestReporterElectionSentinel = v; return; }
            if (v == _lastTestReporterElectionSentinel) return;
            _lastTestReporterElectionSentinel = v;
            if (v.Length == 0) return;
            DevReporterElectionSentinelTest();
        }

        private void TickTestAutoLogConsentSentinel()
        {
            // Same snapshot-then-change pattern; the value's text is ignored beyond being
            // non-empty and different.
            if (Plugin.BroadcastTestAutoLogConsentSentinel == null || !BroadcastMode.IsBroadcastIdentity) return;
            string v = (Plugin.BroadcastTestAutoLogConsentSentinel.Value ?? "").Trim();
            if (_lastTestAutoLogConsentSentinel == null) { _lastTestAutoLogConsentSentinel = v; return; }
            if (v == _lastTestAutoLogConsentSentinel) return;
            _lastTestAutoLogConsentSentinel = v;
            if (v.Length == 0) return;
            AutoLogUpload.DevConsentSentinelTest();
        }

        private void TickTestChatRevokeSentinel()
        {
            // Same snapshot-then-change pattern, handing off to the UI's chat revoke check.
            if (Plugin.BroadcastTestChatRevokeSentinel == null || !BroadcastMode.IsBroadcastIdentity) return;
            string v = (Plugin.BroadcastTestChatRevokeSentinel.Value ?? "").Trim();
            if (_lastTestChatRevokeSentinel == null) { _lastTestChatRevokeSentinel = v; return; }
            if (v == _lastTestChatRevokeSentinel) return;
            _lastTestChatRevokeSentinel = v;
            if (v.Length == 0) return;
            CompetitiveUI.DevChatRevokeSentinelTest();
        }

        private void TickTestHeartbeatAbortSentinel()
        {
            // Same snapshot-then-change pattern, handing off to the API client's heartbeat abort
            // check.
            if (Plugin.BroadcastTestHeartbeatAbortSentinel == null || !BroadcastMode.IsBroadcastIdentity) return;
            string v = (Plugin.BroadcastTestHeartbeatAbortSentinel.Value ?? "").Trim();
            if (_lastTestHeartbeatAbortSentinel == null) { _lastTestHeartbeatAbortSentinel = v; return; }
            if (v == _lastTestHeartbeatAbortSentinel) return;
            _lastTestHeartbeatAbortSentinel = v;
            if (v.Length == 0) return;
            ApiClient.DevHeartbeatAbortSentinelTest();
        }

        private void TickTestPresetSlotSentinel()
        {
            // Same snapshot-then-change pattern, handing off to the portrait renderer's preset
            // slot check.
            if (Plugin.BroadcastTestPresetSlotSentinel == null || !BroadcastMode.IsBroadcastIdentity) return;
            string v = (Plugin.BroadcastTestPresetSlotSentinel.Value ?? "").Trim();
            if (_lastTestPresetSlotSentinel == null) { _lastTestPresetSlotSentinel = v; return; }
            if (v == _lastTestPresetSlotSentinel) return;
            _lastTestPresetSlotSentinel = v;
            if (v.Length == 0) return;
            PortraitRender.DevPresetSlotSentinelTest();
        }

        private void TickTestTeamGameNumberSentinel()
        {
            // Same snapshot-then-change pattern, handing off to DevTeamGameNumberSentinelTest
            // below.
            if (Plugin.BroadcastTestTeamGameNumberSentinel == null || !BroadcastMode.IsBroadcastIdentity) return;
            string v = (Plugin.BroadcastTestTeamGameNumberSentinel.Value ?? "").Trim();
            if (_lastTestTeamGameNumberSentinel == null) { _lastTestTeamGameNumberSentinel = v; return; }
            if (v == _lastTestTeamGameNumberSentinel) return;
            _lastTestTeamGameNumberSentinel = v;
            if (v.Length == 0) return;
            DevTeamGameNumberSentinelTest();
        }

        /// <summary>
        /// Internal and static, so it can be called from elsewhere in the mod as well as from the
        /// config lever.
        /// </summary>
        internal static void DevTeamGameNumberSentinelTest()
        {
            try
            {
                bool pass;
                // RunSentinel returns a report string and reports success through the out flag. A
                // pass is logged as info and a failure as a warning.
                string report = TeamGameNumber.RunSentinel(out pass);
                if (pass) Plugin.Log.LogInfo(report);
                else Plugin.Log.LogWarning(report);
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[TEAM-GAME-NUMBER-SENTINEL] FAIL: threw {ex.Message}"); }
        }

        internal static void DevReporterElectionSentinelTest()
        {
            try
            {
                bool pass;
                string report = DcReporterElection.RunSentinel(out pass);
                if (pass) Plugin.Log.LogInfo(report);
                else Plugin.Log.LogWarning(report);
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[REPORTER-ELECTION-SENTINEL] FAIL: threw {ex.Message}"); }
        }

        private static string _lastTestPlayerCards = null;
        /// <summary>
        /// This starts as null, but TickTestOpenTab never reads a null config value as null, so the
        /// value present at launch does count as a change and fires once the startup delay has
        /// passed.
        /// </summary>
        private static string _lastTestOpenTab = null;

        private void TickTestPlayerCards()
        {
            if (Plugin.BroadcastTestPlayerCards == null || !BroadcastMode.IsBroadcastIdentity) return;
            string v = (Plugin.BroadcastTestPlayerCards.Value ?? "").Trim();
            // The first tick records a baseline without firing, so only later edits act.
            if (_lastTestPlayerCards == null) { _lastTestPlayerCards = v; return; }
            if (v == _lastTestPlayerCards) return;
            _lastTestPlayerCards = v;
            if (v.Length == 0) return;
            // The numeric Substring offsets are the lengths of the prefixes they strip.
            // "portrait:" is 9 characters, "shot:" is 5 and "motion:" is 7. Prefixes match
            // case-insensitively.
            if (v.StartsWith("portrait:", StringComparison.OrdinalIgnoreCase)) { PortraitRender.DevRun(v.Substring(9)); return; }
            if (v.StartsWith("shot:", StringComparison.OrdinalIgnoreCase)) { PortraitRender.DevShot(v.Substring(5)); return; }
            if (v.StartsWith("motion:", StringComparison.OrdinalIgnoreCase)) { PlayerCardMotion.DevRun(v.Substring(7)); return; }
            if (v.StartsWith("ui:", StringComparison.OrdinalIgnoreCase))
            {
                // Example: "UI: Settings " becomes "settings".
                string ui = v.Substring(3).Trim().ToLowerInvariant();
                if (ui == "close")
                {
                    try { NativeUI.Close(); } catch { }
                    return;
                }
                // "settings" opens NativeUI.SettingsTab, and any other text after "ui:" opens tab
                // 18.
                NativeUI.DevOpenTab(ui == "settings" ? NativeUI.SettingsTab : 18);
                return;
            }
            if (v.StartsWith("act:", StringComparison.OrdinalIgnoreCase))
            {
                // Example: "act:Open" passes "open".
                try { PlayerCardsUI.DevAct(v.Substring(4).Trim().ToLowerInvariant()); }
                catch (Exception ex) { Plugin.Log.LogWarning($"[PC] FAIL: act lever threw {ex.Message}"); }
                return;
            }
            // Any value without a known prefix is passed whole, lowercased, as a tile seed
            // directive.
            try { PlayerCardsUI.DevSeedTiles(v.ToLowerInvariant()); }
            catch (Exception ex) { Plugin.Log.LogWarning($"[PC] FAIL: tiles lever threw {ex.Message}"); }
        }

        // Quit lever: flipping TestQuit makes the running client quit the game, with a
        // Process.Kill watchdog in case the quit stalls.
        private static string _testQuitBaseline = null;
        /// <summary>
        /// Set once the quit has been triggered and never cleared, so the lever fires at most once
        /// per process.
        /// </summary>
        private static bool _testQuitFired = false;
        /// <summary>
        /// Starts null, so the first TickTestPress call only records a baseline.
        /// </summary>
        private static string _testPressLast = null;

        private void TickTestQuit()
        {
            try
            {
                // Reached only through TickTestOpenTab, which has already checked the broadcast
                // identity and reloaded the config file.
                if (Plugin.BroadcastTestQuit == null || _testQuitFired) return;
                string v = (Plugin.BroadcastTestQuit.Value ?? "").Trim();
                if (_testQuitBaseline == null) { _testQuitBaseline = v; return; }
                // The value is compared with the launch baseline, not the last value seen. Setting
                // it back to the baseline never fires, and any other non-empty value fires.
                if (v.Length == 0 || string.Equals(v, _testQuitBaseline, StringComparison.Ordinal)) return;
                // The flag is latched before quitting, so later ticks during shutdown cannot start
                // a second watchdog.
                _testQuitFired = true;
                Plugin.Log.LogWarning($"[UI] TestQuit lever fired ({v}) — quitting the game");
                QuitThenKill();
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[UI] TestQuit lever failed: {ex.Message}"); }
        }

        // Keypress lever: dispatch a native window's press hook by button name.
        private void TickTestPress()
        {
            try
            {
                if (Plugin.BroadcastTestPress == null) return;
                string v = (Plugin.BroadcastTestPress.Value ?? "").Trim();
                if (_testPressLast == null) { _testPressLast = v; return; }
                if (string.Equals(v, _testPressLast, StringComparison.Ordinal)) return;
                _testPressLast = v;
                if (v.Length == 0) return;
                // Only the text before the first colon names the button. Changing only the suffix
                // presses the same button again. Example: "ok:1" and then "ok:2" press "ok" twice.
                int colon = v.IndexOf(':');
                string button = colon >= 0 ? v.Substring(0, colon).Trim() : v;
                // The result of the press is logged next to the button name.
                Plugin.Log.LogInfo($"[UI] TestPress -> {button}: {NativeUI.DevPressButton(button)}");
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[UI] TestPress lever failed: {ex.Message}"); }
        }

        /// <summary>
        /// The watchdog starts before Application.Quit, so it is already counting if the quit
        /// stalls. As a background thread it does not keep the process alive if the quit succeeds
        /// first.
        /// </summary>
        private static void QuitThenKill()
        {
            try
            {
                new Thread(() =>
                {
                    // Waits 8 seconds of wall time, then kills the process. Any exception from the
                    // kill is swallowed.
                    Thread.Sleep(8000);
                    try { Process.GetCurrentProcess().Kill(); } catch { }
                }) { IsBackground = true, Name = "scr-testquit-watchdog" }.Start();
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[UI] TestQuit watchdog thread failed: {ex.Message}"); }
            try { UnityEngine.Application.Quit(); }
            catch (Exception ex) { Plugin.Log.LogWarning($"[UI] TestQuit Application.Quit threw: {ex.Message}"); }
        }

        /// <summary>
        /// -1 means no change is waiting. Otherwise this holds the realtime at which a new value
        /// was first seen.
        /// </summary>
        private static float _testOpenTabAt = -1f;
        /// <summary>
        /// Realtime of the last config file reload, throttling reloads to one every 2 seconds.
        /// </summary>
        private static float _testOpenTabCfgReloadAt = -1f;

        private void TickTestOpenTab()
        {
            if (Plugin.BroadcastTestOpenTab == null || !BroadcastMode.IsBroadcastIdentity) return;
            // Reloading the file from disk lets edits made while the game runs reach the lever
            // entries. This runs before the lever block in Update, so those levers see the new
            // values in the same frame.
            if (Time.realtimeSinceStartup - _testOpenTabCfgReloadAt > 2f)
            {
                _testOpenTabCfgReloadAt = Time.realtimeSinceStartup;
                try { Plugin.ConfigFileForLevers?.Reload(); } catch { }
            }
            // These four run on every tick, before the early returns for the open-tab value below.
            TickTestQuit();
            TickTestPress();
            ApiClient.TickTestQueueReport();
            ApiClient.TickTestStaleToken();
            string v = (Plugin.BroadcastTestOpenTab.Value ?? "").Trim();
            if (v == _lastTestOpenTab) return;
            // Nothing opens during the first 6 seconds of realtime since startup.
            if (Time.realtimeSinceStartup < 6f) return;
            // A change is acted on 1.5 seconds after it is first seen, using whatever value is
            // read at that moment.
            if (_testOpenTabAt < 0f) { _testOpenTabAt = Time.realtimeSinceStartup; return; }
            if (Time.realtimeSinceStartup - _testOpenTabAt < 1.5f) return;
            _lastTestOpenTab = v;
            _testOpenTabAt = -1f;
            if (v.Length == 0) return;
            string[] parts = v.Split(':', StringSplitOptions.None);
            float scroll = -1f;
            string article = null;
            // The baseline is already updated, so a value with no numeric tab is dropped rather
            // than retried.
            if (!int.TryParse(parts[0].Trim(), out int tab)) return;
            string metric = null;
            int shopCat = -1;
            string ladderDirective = null;
            if (parts.Length > 1)
            {
                // Tab 15 takes everything after the first colon as the article, colons included.
                // Example: "15:a:b" gives article "a:b".
                if (tab == 15)
                    article = v.Substring(v.IndexOf(':') + 1).Trim();
                else if (tab == 9)
                    metric = v.Substring(v.IndexOf(':') + 1).Trim();
                else if (tab == NativeUI.ShopTab && parts[1].Trim().StartsWith("cat", StringComparison.OrdinalIgnoreCase))
                {
                    // Example: "cat2" selects category 2. A non-numeric suffix makes TryParse
                    // write 0, so category 0 is selected.
                    int.TryParse(parts[1].Trim().Substring(3), out shopCat);
                    // Segments after the category are joined back with colons. Example: the shop
                    // tab with "cat2:x:y" gives directive "x:y".
                    if (parts.Length > 2) ladderDirective = string.Join(":", parts, 2, parts.Length - 2);
                }
                else if (tab == NativeUI.SettingsTab && !float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out scroll))
                {
                    // A failed TryParse leaves 0 in scroll, so it is set back to -1 and the text
                    // is used as an article instead.
                    scroll = -1f;
                    article = v.Substring(v.IndexOf(':') + 1).Trim();
                }
                else
                    float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out scroll);
            }
            Plugin.Log.LogInfo($"[UI] TestOpenTab -> tab {tab} scroll {scroll} article {article ?? "-"} metric {metric ?? "-"} shopCat {shopCat}");
            NativeUI.ReleaseShowcaseOwnership();
            NativeUI.DevOpenTab(tab, scroll, article);
            // The metric, shop category and ladder directive are applied after the tab opens, so
            // they act on the tab just shown.
            if (!string.IsNullOrEmpty(metric)) NativeUI.DevSetCompareMetricByName(metric);
            if (shopCat >= 0) NativeUI.DevSetShopCategory(shopCat);
            if (!string.IsNullOrEmpty(ladderDirective)) TitleLaddersUI.DevDirective(ladderDirective);
        }

        /// <summary>
        /// Starts as an empty string rather than null, so there is no launch snapshot. Any
        /// non-empty value present at launch fires on the first tick.
        /// </summary>
        private static string _lastTestWheel = "";

        private void TickTestQuickChatWheel()
        {
            if (Plugin.BroadcastTestQuickChatWheel == null || !BroadcastMode.IsBroadcastIdentity) return;
            string v = (Plugin.BroadcastTestQuickChatWheel.Value ?? "").Trim().ToLowerInvariant();
            if (v == _lastTestWheel) return;
            _lastTestWheel = v;
            // The value is lowercased before matching, so "Main" also opens wheel 0.
            if (v == "main") { CompetitiveUI.DevForceQuickChatWheel(0); return; }
            if (v == "more") { CompetitiveUI.DevForceQuickChatWheel(1); return; }
            if (v.StartsWith("send:"))
            {
                // A "send:" value whose id does not parse does nothing. A valid id logs both the
                // Send result and the last refusal text.
                if (int.TryParse(v.Substring(5), out int id))
                    Plugin.Log.LogInfo($"[QUICKCHAT] test send id {id} -> {QuickChat.Send(id)} refusal='{QuickChat.LastRefusal}'");
            }
            else
            {
                // Every other value, including an empty one, releases the forced wheel.
                CompetitiveUI.DevReleaseQuickChatWheel();
            }
        }

        // Room-rules lever: a ff=X;sc=Y value latches the chosen RoomRules overrides; an empty
        // value releases them.
        private static string _lastTestRoomRules = null;

        /// <summary>
        /// The baseline starts null and the config value is never null, so the value present at
        /// launch is applied on the first tick.
        /// </summary>
        private void TickTestRoomRules()
        {
            if (Plugin.BroadcastTestRoomRules == null || !BroadcastMode.IsBroadcastIdentity) return;
            string v = (Plugin.BroadcastTestRoomRules.Value ?? "").Trim();
            if (v == _lastTestRoomRules) return;
            _lastTestRoomRules = v;
            // An empty value releases any latched overrides and logs whether a release happened.
            if (v.Length == 0) { bool r = RoomRules.DevReleaseTest(); Plugin.Log.LogInfo($"[ROOM-RULES] test lever: cleared (released={r})"); return; }
            bool ok = RoomRules.DevLatchForTest(v);
            // The log prints 0 for ff or sc only when that value equals false, and 1 otherwise.
            Plugin.Log.LogInfo($"[ROOM-RULES] test lever: '{v}' " + (ok ? $"latched ff={(RoomRules.FriendlyFire != false ? 1 : 0)} sc={(RoomRules.SameCards != false ? 1 : 0)}" : "refused (inside a room, or not the ff=X;sc=Y grammar)"));
        }

        /// <summary>
        /// Starts empty, so a non-empty launch value fires on the first tick.
        /// </summary>
        private static string _lastTestDance = "";

        private void TickTestDance()
        {
            if (Plugin.BroadcastTestDance == null || !BroadcastMode.IsBroadcastIdentity) return;
            string v = (Plugin.BroadcastTestDance.Value ?? "").Trim();
            if (v == _lastTestDance) return;
            _lastTestDance = v;
            if (v.Length == 0)
            {
                // Clearing the value closes the wheel and stops any preview.
                CompetitiveUI.DevReleaseDanceWheel();
                DanceEmotes.StopPreview();
                return;
            }
            // a new directive always tears the previous round back down
            CompetitiveUI.DevReleaseDanceWheel();
            if (v == "wheel") { CompetitiveUI.DevForceDanceWheel(); return; }
            // Matching here is case-sensitive, because the value is not lowercased.
            if (v.StartsWith("preview:", StringComparison.Ordinal))
            {
                DanceEmotes.TogglePreview(v.Substring(8).Trim());
                return;
            }
            if (v == "bodyprobe" || v.StartsWith("bodyprobe:", StringComparison.Ordinal))
            {
                var note = new StringBuilder();
                // Substring(10) skips "bodyprobe:". Plain "bodyprobe" has length 9, so it gets an
                // empty note.
                string raw = v.Length > 10 ? v.Substring(10) : "";
                for (int i = 0; i < raw.Length; i++)
                {
                    char c = raw[i];
                    if (note.Length >= 24) break;
                    // Only lowercase letters, digits, '-' and '_' are kept, up to 24 characters.
                    // Example: "bodyprobe:Run 1!" gives note "un1", and an empty note becomes
                    // "live".
                    if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_') note.Append(c);
                }
                StartCoroutine(DanceStep0Probe.BodyProbe(note.Length == 0 ? "live" : note.ToString()));
                return;
            }
            if (v.StartsWith("play:", StringComparison.Ordinal))
            {
                if (int.TryParse(v.Substring(5).Trim(), out int suid))
                {
                    bool ok = DanceEmotes.DevInstallLocal(suid);
                    Plugin.Log.LogInfo($"[DANCE] TestDance play:{suid} -> {(ok ? "installed" : "refused")}");
                    // The pose probe starts only when the local install was accepted.
                    if (ok) StartCoroutine(ProbeDancePose());
                }
            }
        }

        private static string _lastTestShowcase = null;

        private void TickTestShowcase()
        {
            if (Plugin.BroadcastTestShowcase == null || !BroadcastMode.IsBroadcastIdentity) return;
            string v = (Plugin.BroadcastTestShowcase.Value ?? "").Trim();
            if (_lastTestShowcase == null) { _lastTestShowcase = v; return; } // startup snapshot — no fire
            if (v == _lastTestShowcase) return;
            _lastTestShowcase = v;
            if (v.Length == 0) return;
            // Any non-empty change runs exactly one rotation, whatever the text.
            IdleShowcase.DevRunOneRotation();
        }

        // Watched-set lever: only permitted against a local test API.
        private static string _lastTestWatchedSet = null;

        private void TickTestWatchedSet()
        {
            if (Plugin.BroadcastTestWatchedSet == null || !BroadcastMode.IsBroadcastIdentity) return;
            string v = (Plugin.BroadcastTestWatchedSet.Value ?? "").Trim();
            if (_lastTestWatchedSet == null) { _lastTestWatchedSet = v; return; }
            if (v == _lastTestWatchedSet) return;
            // The baseline moves before the API check, so a refused value is not retried until the
            // text changes again.
            _lastTestWatchedSet = v;
            if (v.Length == 0) return;
            string refusal;
            // The refusal text comes back through the out argument and is put into the warning.
            if (!SessionReportRules.DevLeverApiAllowed(ApiClient.BaseUrl, out refusal))
            {
                try { Plugin.Log?.LogWarning("[REPORT] test watched set refused: the configured API (" + refusal + ") is production or another non-local server; this lever runs only against a local test api (localhost / 127.0.0.1)"); } catch { }
                return;
            }
            PostSessionReport.DevWatchSet(v);
        }

        private static string _lastTestSessionReport = null;
        /// <summary>
        /// True once a silence has been applied for the current on-period. It is cleared only when
        /// the switch is turned off.
        /// </summary>
        private static bool _testSilenceArmed = false;

        private void TickTestSessionReport()
        {
            if (Plugin.BroadcastTestSessionReport == null || !BroadcastMode.IsBroadcastIdentity) return;
            string v = (Plugin.BroadcastTestSessionReport.Value ?? "").Trim();
            if (_lastTestSessionReport == null) { _lastTestSessionReport = v; return; }
            if (v == _lastTestSessionReport) return;
            // While the overlay is closed, a non-empty change returns before the baseline moves,
            // so it stays pending until the overlay opens. A cleared value is taken at once.
            if (v.Length > 0 && !NativeUI.IsOpen) return; // fires on the overlay-open tick, not stuck
            _lastTestSessionReport = v;
            if (v.Length == 0) return;
            NativeUI.ReleaseShowcaseOwnership();
            SessionReportView.DevDirective(v);
        }

        // Silence lever: in an offline match, silences the first live player for 3s and probes
        // the silence animation. Re-armed when the value is switched off.
        private void TickTestSilence()
        {
            if (Plugin.BroadcastTestSilence == null || !BroadcastMode.IsBroadcastIdentity) return;
            // The switch is a bool, and turning it off re-arms the lever for the next time it is
            // on.
            if (!Plugin.BroadcastTestSilence.Value) { _testSilenceArmed = false; return; }
            if (_testSilenceArmed) return;
            // Acts only in offline mode.
            if (!PhotonNetwork.OfflineMode) return;
            try
            {
                var pm = PlayerManager.instance;
                if (pm == null || pm.players == null || pm.players.Count == 0) return;
                Player target = null;
                // Picks the first player in roster order that has data, is active in the hierarchy
                // and is not dead. A player whose checks throw is skipped.
                for (int i = 0; i < pm.players.Count; i++)
                {
                    var q = pm.players[i];
                    if (q == null || q.data == null) continue;
                    try { if (!q.gameObject.activeInHierarchy || q.data.dead) continue; }
                    catch { continue; }
                    target = q;
                    break;
                }
                if (target == null) return;  // roster not populated yet — re-check next tick
                // Armed before applying the silence, so a single on-period silences only once.
                _testSilenceArmed = true;
                // The rig dump runs only once per process, so later silences skip it.
                MaybeRigDump();
                target.data.silenceTime = 3f;
                Plugin.Log.LogInfo($"[SILENCE-X] TestSilence: applied 3s silence to player id {target.PlayerID}");
                StartCoroutine(ProbeSilenceScale(target));
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[SILENCE-X] TestSilence failed: {ex.Message}"); }
        }

        private IEnumerator ProbeDancePose()
        {
            // The local player is the one whose photon view reports IsMine.
            Player target = null;
            try
            {
                var pm = PlayerManager.instance;
                if (pm != null && pm.players != null)
                    foreach (var q in pm.players)
                        if (q != null && q.data != null && q.data.view != null && q.data.view.IsMine) { target = q; break; }
            }
            catch { }
            if (target == null) { Plugin.Log.LogInfo("[DANCE] probe: no local player"); yield break; }
            Transform wob = null;
            Transform arm = null;
            try
            {
                // Inactive children are included in the search. A missing component leaves its
                // transform null, and the log shows "-" for it.
                var wp = target.GetComponentInChildren<PlayerWobblePosition>(true);
                if (wp != null) wob = wp.transform;
                var ik = target.GetComponentInChildren<IKArmMove>(true);
                if (ik != null) arm = ik.target;
            }
            catch { }
            // Ten samples 0.2 seconds apart in realtime cover about 2 seconds. The label t is
            // computed as i*0.2 rather than measured.
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    bool battle = false;
                    try { battle = GameManager.instance != null && GameManager.instance.battleOngoing; } catch { }
                    string wl = wob != null ? wob.position.ToString("F2") : "-";
                    string al = arm != null ? arm.position.ToString("F2") : "-";
                    Plugin.Log.LogInfo($"[DANCE] probe t={i * 0.2f:F1} wobble={wl} armTarget={al} win={DanceEmotes.WindowOpen()} battle={battle} active={DanceEmotes.ActiveCount} dead={DanceEmotes.WobbleChannelDead}/{DanceEmotes.ArmChannelDead}");
                }
                catch { }
                // The wait sits outside the try because C# does not allow yield return inside a
                // try block that has a catch clause.
                yield return new WaitForSecondsRealtime(0.2f);
            }
        }

        private static bool _rigDumped = false;
        internal static void MaybeRigDump()
        {
            // The latch is set only after player 0 is found, so an empty roster leaves the dump to
            // a later call.
            if (_rigDumped) return;
            try
            {
                var pm = PlayerManager.instance;
                if (pm == null || pm.players == null || pm.players.Count == 0) return;
                var p = pm.players[0];
                if (p == null) return;
                _rigDumped = true;
                var sb = new StringBuilder("[RIG-DUMP] player 0 tree:\n");
                void Walk(Transform t, int depth)
                {
                    // Stops below depth 6, so levels 0 through 6 of the hierarchy are listed,
                    // indented two spaces per level.
                    if (t == null || depth > 6) return;
                    var comps = t.GetComponents<Component>();
                    var names = new StringBuilder();
                    // Null component entries are skipped, and the type names are joined with
                    // trailing commas.
                    foreach (var c in comps) if (c != null) names.Append(c.GetType().Name).Append(',');
                    sb.Append(new string(' ', depth * 2)).Append(t.name).Append(" [").Append(names).Append("] lp=").Append(t.localPosition.ToString("F2")).Append('\n');
                    for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), depth + 1);
                }
                Walk(p.transform, 0);
                var iks = p.GetComponentsInChildren<IKArmMove>(true);
                // Each arm IK lists its target's name and local position, or null.
                foreach (var ik in iks) sb.Append("IKArmMove on " + ik.transform.name + ": target=" + (ik.target != null ? ik.target.name + "@" + ik.target.localPosition.ToString("F2") : "null") + "\n");
                var legs = p.GetComponentsInChildren<IkLeg>(true);
                foreach (var lg in legs) sb.Append("IkLeg on " + lg.transform.name + ": footTarget=" + (lg.footTarget != null ? lg.footTarget.name + "@" + lg.footTarget.localPosition.ToString("F2") : "null") + "\n");
                var wob = p.GetComponentInChildren<PlayerWobblePosition>(true);
                sb.Append("PlayerWobblePosition: " + (wob != null ? wob.transform.name + " children=" + wob.transform.childCount : "none") + "\n");
                // The whole dump goes out as one log entry.
                Plugin.Log.LogInfo(sb.ToString());
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[RIG-DUMP] failed: {ex.Message}"); }
        }

        private IEnumerator ProbeSilenceScale(Player target)
        {
            // Six samples 0.5 seconds apart span the 3 seconds of silence applied by
            // TickTestSilence.
            for (int i = 0; i < 6; i++)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                try
                {
                    var sh = target != null ? target.GetComponent<SilenceHandler>() : null;
                    var ca = sh != null ? sh.codeAnim : null;
                    // Stops early once the handler or its animation object is gone.
                    if (ca == null) { Plugin.Log.LogInfo("[SILENCE-X] probe: codeAnim gone"); yield break; }
                    Plugin.Log.LogInfo($"[SILENCE-X] probe t+{(i + 1) * 0.5f:F1}s scale={ca.transform.localScale} playing={ca.isPlaying} state={ca.currentState} silenced={(target.data != null && target.data.isSilenced)}");
                }
                catch { }
            }
        }

        // Frame-cap ownership state: the baseline we restore on release, the target we last
        // wrote, and whether an external video-settings change was adopted.
        private static bool fpsOwning = false;
        /// <summary>
        /// Baseline target frame rate captured when the cap engages, and restored on release.
        /// </summary>
        private static int fpsBaseTarget = -1;
        /// <summary>
        /// Baseline vSyncCount captured when the cap engages.
        /// </summary>
        private static int fpsBaseVsync = 0;
        /// <summary>
        /// The target last written by FpsWrite. A live value that differs from it marks an external
        /// change.
        /// </summary>
        private static int fpsWrittenTarget = 0;
        /// <summary>
        /// The desired cap at the last decision. An adopted external change is honoured only while
        /// the desired cap still equals this.
        /// </summary>
        private static int fpsDesiredLast = 0;
        /// <summary>
        /// True after an external video-settings change was adopted instead of overridden.
        /// </summary>
        private static bool fpsExternalOverride = false;
        /// <summary>
        /// Starts far in the past so the first re-assert is logged. After that the log is throttled
        /// to one every 30 seconds.
        /// </summary>
        private static float fpsReassertLogRt = -999f;
        /// <summary>
        /// -1 while focused. Otherwise, the realtime at which focus was lost.
        /// </summary>
        private static float unfocusedSinceRt = -1f;
        /// <summary>
        /// -1 while the broadcast idle gates are not holding. Otherwise, the realtime at which they
        /// first passed.
        /// </summary>
        private static float broadcastIdleGatesPassRt = -1f;

        private static void FpsWrite(int target)
        {
            // vSync is turned off first, because Unity ignores targetFrameRate while vSyncCount is
            // above 0.
            if (QualitySettings.vSyncCount != 0) QualitySettings.vSyncCount = 0;
            if (Application.targetFrameRate != target) Application.targetFrameRate = target;
            // Recorded even when nothing was written, so external-change detection compares
            // against this cap.
            fpsWrittenTarget = target;
        }

        /// <summary>
        /// Frame cap: 15fps in deep idle (unfocused 60s+ and out of play, or a broadcast seat idle
        /// 16min+), 120fps while unfocused with an uncapped, vsync-off baseline, and the broadcast
        /// seat render cap while the director is active. Restores the baseline when no cap applies.
        /// </summary>
        private void TickUnfocusedFpsCap()
        {
            try
            {
                // The unfocused timestamp is updated before WantDeepIdle reads it in this same
                // tick.
                bool unfocused = !Application.isFocused;
                if (!unfocused) unfocusedSinceRt = -1f;
                else if (unfocusedSinceRt < 0f) unfocusedSinceRt = Time.realtimeSinceStartup;

                int targetNow = Application.targetFrameRate;
                int vsyncNow = QualitySettings.vSyncCount;
                // While owning, the live values are the cap's own writes, so the saved baseline
                // stands in for the player's settings.
                int baseTarget = fpsOwning ? fpsBaseTarget : targetNow;
                int baseVsync = fpsOwning ? fpsBaseVsync : vsyncNow;
                // The cap always writes vSync 0, so vSync turned back on, or a target other than
                // the one written, means something else changed the settings.
                bool externallyChanged = fpsOwning && (targetNow != fpsWrittenTarget || vsyncNow != 0);
                // A value of 0 means no broadcast cap. A disabled mod or a missing config entry
                // also gives 0.
                int capped = !Plugin.modDisabled && Plugin.BroadcastFpsCap != null ? Plugin.BroadcastFpsCap.Value : 0;
                bool bcActive = false;
                try { bcActive = BroadcastMode.DirectorActive; } catch { }
                bool bcCap = capped > 0 && bcActive;

                // 0 = no cap applies.
                int desired = 0;
                string reason = null;
                // Evaluated on every tick, whatever the focus state, so the broadcast idle clock
                // keeps running and resets correctly.
                bool broadcastIdle = WantBroadcastIdle();
                if ((unfocused && WantDeepIdle()) || broadcastIdle)
                {
                    desired = 15;
                    reason = broadcastIdle ? "deep idle (broadcast seat 16min+ idle)" : "deep idle (60s+ unfocused, out of room)";
                }
                else if (Plugin.CapFpsUnfocused != null && Plugin.CapFpsUnfocused.Value && !Plugin.modDisabled && unfocused
                         && !(baseTarget > 0 && baseTarget <= 120) && baseVsync == 0)
                {
                    desired = 120;
                    reason = "unfocused cap";
                }
                if (bcCap)
                {
                    int hz = DisplayRefreshHz();
                    // When vSync is on and the monitor rate is at or below the cap, vSync already
                    // keeps frames under it. Example: cap 60, vSync 1, 50 Hz.
                    bool vsyncHoldsBelowCap = baseVsync > 0 && hz > 0 && hz <= capped;
                    // Otherwise the cap applies when the baseline is uncapped, above the cap, or
                    // relying on vSync.
                    if (!vsyncHoldsBelowCap && (baseTarget <= 0 || baseTarget > capped || baseVsync > 0))
                    {
                        int effective = baseTarget > 0 && baseTarget < capped ? baseTarget : capped;
                        // The cap turns vSync off, so a slower monitor rate is kept as the limit.
                        // Example: cap 60, baseline -1, vSync 1, 144 Hz gives 60.
                        if (baseVsync > 0 && hz > 0 && hz < effective) effective = hz;
                        // The lower value wins. Example: deep idle at 15 beats a broadcast cap of
                        // 60.
                        if (desired == 0 || effective < desired)
                        {
                            desired = effective;
                            reason = $"broadcast seat render cap ({capped} fps)";
                        }
                    }
                }

                if (desired == 0)
                {
                    if (fpsOwning)
                    {
                        // Only settings still at the values the cap wrote are restored, so a
                        // change made meanwhile by the game or the player is kept.
                        if (targetNow == fpsWrittenTarget) Application.targetFrameRate = fpsBaseTarget;
                        if (vsyncNow == 0) QualitySettings.vSyncCount = fpsBaseVsync;
                        fpsOwning = false;
                        Plugin.Log.LogInfo($"[FPSCAP] released (restored target={fpsBaseTarget} vsync={fpsBaseVsync}, focused={Application.isFocused})");
                    }
                    fpsExternalOverride = false;
                    fpsDesiredLast = 0;
                    return;
                }

                if (!fpsOwning)
                {
                    // An adopted external change is left alone until the desired cap changes.
                    if (fpsExternalOverride && !bcActive && desired == fpsDesiredLast) return;
                    // The baseline is read from the live values, which are not the cap's own
                    // writes while it is not owning.
                    fpsBaseTarget = targetNow;
                    fpsBaseVsync = vsyncNow;
                    fpsOwning = true;
                    fpsExternalOverride = false;
                    FpsWrite(desired);
                    fpsDesiredLast = desired;
                    Plugin.Log.LogInfo($"[FPSCAP] engaged {reason}: target={desired} (baseline target={fpsBaseTarget} vsync={fpsBaseVsync})");
                    return;
                }

                if (externallyChanged)
                {
                    // While the broadcast director is active, the cap is re-applied over outside
                    // changes and never adopts them.
                    if (bcActive)
                    {
                        FpsWrite(desired);
                        if (Time.realtimeSinceStartup - fpsReassertLogRt > 30f)
                        {
                            fpsReassertLogRt = Time.realtimeSinceStartup;
                            Plugin.Log.LogInfo($"[FPSCAP] re-asserted {reason} over an external change (target={targetNow} vsync={vsyncNow})");
                        }
                    }
                    else
                    {
                        // Releases just as the no-cap branch does, but records the desired value,
                        // so the next tick's adoption check keeps the cap from re-engaging until
                        // the desired cap changes or the broadcast becomes active.
                        if (targetNow == fpsWrittenTarget) Application.targetFrameRate = fpsBaseTarget;
                        if (vsyncNow == 0) QualitySettings.vSyncCount = fpsBaseVsync;
                        fpsOwning = false;
                        fpsExternalOverride = true;
                        fpsDesiredLast = desired;
                        Plugin.Log.LogInfo($"[FPSCAP] released (external video-settings change adopted: target={Application.targetFrameRate} vsync={QualitySettings.vSyncCount})");
                    }
                    return;
                }

                // A different cap while owning, such as 120 turning into 15 after 60 seconds
                // unfocused, is written straight over the current one.
                if (desired != fpsWrittenTarget)
                {
                    FpsWrite(desired);
                    Plugin.Log.LogInfo($"[FPSCAP] {reason}: target={desired}");
                }
                fpsDesiredLast = desired;
            }
            catch { /* never let fps housekeeping break the host update loop */ }
        }

        private void Update()
        {
            // Frame cap + optional window pin FIRST, even when the mod is disabled.
            TickUnfocusedFpsCap();
            TickBroadcastWindowPin();
            // Each later call has its own try, so one failing subsystem does not stop the rest of
            // the frame.
            LetterboxClear.Upkeep(base.gameObject);

            try { ProximityVictimGate.RepublishCapability(); } catch { }
            try { PeerBuild.StageBuildProp("tick"); PeerBuild.Tick(); } catch { }
            try { SeatEvidence.CompatTick(); } catch { }
            try { PointEvidence.Drain(); } catch { }
            try { SeatEvidence.Tick(); } catch { }
            try { CardDrawEvidence.Tick(); } catch { }
            try { CombatEvidence.Tick(); } catch { }
            try { IdentityClockEvidence.Tick(); } catch { }
            // Everything above this line keeps running when the mod is disabled.
            if (Plugin.modDisabled) return;

            try { TeamHoldGlue.Tick(); } catch { }

            // Inject main-menu buttons; runs every frame so the injector catches the main menu
            // appearing after any scene load.
            try { MainMenuInjector.TryInject(); } catch { }

            try { GameLocaleInjector.Step(); } catch { }

            // Wait for splash/death screens to clear before initializing
            if (!startupComplete)
            {
                startupTimer += Time.deltaTime;
                // DoInitialize runs on the frame the timer crosses 3 seconds, and that frame ends
                // without the per-frame ticks.
                if (startupTimer >= 3f) { startupComplete = true; DoInitialize(); }
                return;
            }

            // If DoInitialize throws before setting initialized, startupComplete is already true,
            // so initialization is not attempted again and this return holds every frame.
            if (!initialized) return;

            try { CompetitiveUI.Tick(); } catch { }
            try { ApiClient.OutboxTick(); } catch { }
            try { ApiClient.SecureRouteTick(); } catch { }
            try { Keybinds.FrameTick(); } catch { }
            bool _overlayKey;
            bool _overlayAction;
            // F5 is ignored while key capture owns input. Either F5 or bound action 0 toggles the
            // overlay, and only once per frame.
            try { _overlayKey = UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.F5) && !Keybinds.CaptureOwnsInput; } catch { _overlayKey = false; }
            try { _overlayAction = Keybinds.Down(0); } catch { _overlayAction = false; }
            if (_overlayKey || _overlayAction) CompetitiveUI.ToggleOverlay();
            try { AvatarDefaults.Tick(); } catch { }
            try { PopupCarriers.Tick(); } catch { }
            try { GameStateWatcher.TickFrame(); } catch { }
            try { CardBarTeamColor.Tick(); } catch { }
            // Poll failures are logged as errors, unlike the silent catches around them.
            try { GameStateWatcher.Poll(); } catch (Exception ex) { Plugin.Log.LogError($"Poll error: {ex.Message}"); }

            try { H2HSummary.Tick(); } catch { }
            try { PortraitRender.DanceWarmTick(); } catch { }
            try { UIFactory.EnsureWeightSelfTest(); } catch { }

            try { VanillaCardSequence.EnsureSelfTest(); } catch { }

            try { CardDrawEvidence.EnsureCensusDump(); } catch { }

            try { BroadcastMode.Step(); } catch { }

            try { ArtHandlerNextArtPatch.TickTestLever(); } catch { }
            // Runs before the lever block below, so its config reload reaches those levers in the
            // same frame.
            try { TickTestOpenTab(); } catch { }

            try { OverlayIdleClose.Tick(); } catch { }

            try { MusicStreamProbe.Tick(); } catch { }
            try { RegionPingSweep.Tick(); } catch { }
            try { RegionCatalog.Tick(); } catch { }

            try { MusicEngine.PollHost(); } catch { }
            try { MusicEngine.TickTestScript(); } catch { }
            try { SpectatorTeardownProbe.Tick(); } catch { }
            try { EmojiSprites.Tick(); } catch { }

            // Build-time test levers (broadcast identity only).
            try { TickTestGstatsSentinel(); } catch { }
            try { TickTestReporterElectionSentinel(); } catch { }
            try { TickTestAutoLogConsentSentinel(); } catch { }
            try { TickTestChatRevokeSentinel(); } catch { }
            try { TickTestHeartbeatAbortSentinel(); } catch { }
            try { TickTestPresetSlotSentinel(); } catch { }
            try { TickTestTeamGameNumberSentinel(); } catch { }
            try { TickTestPlayerCards(); } catch { }
            try { TickTestSilence(); } catch { }
            try { TickTestQuickChatWheel(); } catch { }
            try { TickTestDance(); } catch { }
            try { TickTestRoomRules(); } catch { }
            try { TickTestShowcase(); } catch { }
            try { TickTestWatchedSet(); } catch { }
            try { TickTestSessionReport(); } catch { }

            // Poll when the ranked queue is active.
            if (ApiClient.IsQueuePolling)
            {
                // Queue polls receive the local Steam id read on each call.
                try { ApiClient.UpdateQueuePoll(GameStateWatcher.LocalSteamId); } catch { }
            }
            if (ApiClient.IsTeamQueuePolling)
            {
                try { ApiClient.UpdateTeamQueuePoll(GameStateWatcher.LocalSteamId); } catch { }
            }

            try { ApiClient.TickLeaveRecovery(); } catch { }

            try { PoisonSync.Hook(); PoisonSync.Tick(); } catch { }
            try { GrowNormalize.StageCapability("tick"); GrowNormalize.SyncRankedIntent("tick"); } catch { }
            try { WeaponCooldownReset.StageCapability("tick"); } catch { }
            try { SawTargetSync.StageCapability("tick"); } catch { }
            try { DcReportSync.StageCapability("tick"); } catch { }
            try { AutoLogUpload.Tick(); } catch { }
            try { CompetitiveUI.PumpBugFormBundle(); } catch { }
            try { LogClock.Tick(); } catch { }
            try { DanceEmotes.Hook(); DanceEmotes.Tick(); } catch { }

            if (ApiClient.IsOvtQueuePolling)
            {
                // The two queue polls below are passed false on every frame.
                try { ApiClient.UpdateOvtQueuePoll(false); } catch { }
            }
            if (ApiClient.IsFfaQueuePolling)
            {
                try { ApiClient.UpdateFfaQueuePoll(false); } catch { }
            }

            // Check queue status countdown
            if (NativeUI.IsOpen)
            {
                // Queue counts and the live series refresh only while the native overlay is open.
                try { ApiClient.UpdateQueueCount(); } catch { }
                try { ApiClient.UpdateTeamQueueCount(); } catch { }
                try { NativeUI.MaybeRefreshLiveSeries(); } catch { }
            }
        }

        // Startup work that needs Steam to be connected + chained mods
        private void DoInitialize()
        {
            Plugin.Log.LogInfo("[PERSIST] Delayed initialization starting...");

            // Hashing starts before the plugin check, so it runs whatever that check finds.
            try { SeatEvidence.StartHashing(); } catch { }

            // CHECK FOR OTHER MODS — this is a competitive mod, vanilla only
            try
            {
                var plugins = BepInEx.Bootstrap.Chainloader.PluginInfos;
                if (plugins != null && plugins.Count > 1) // >1 because we count ourselves
                {
                    // Find all non-us plugins
                    var others = new List<string>();
                    foreach (var kvp in plugins)
                    {
                        // Entries keyed by the mod's own plugin id are left out.
                        if (kvp.Key != "com.competitiverounds.mod")
                            others.Add($"{kvp.Value.Metadata.Name} ({kvp.Key})");
                    }

                    if (others.Count > 0)
                    {
                        Plugin.Log.LogError($"[COMPAT] {others.Count} other mod(s) detected! This mod requires vanilla ROUNDS with no other plugins.");
                        foreach (var m in others)
                            Plugin.Log.LogError($"[COMPAT]   - {m}");
                        Plugin.Log.LogError("[COMPAT] Mod DISABLED to ensure competitive integrity.");
                        try
                        {
                            // The log lists display names, while the evidence records get only the
                            // plugin ids.
                            var offending = new List<string>();
                            foreach (var kvp in plugins)
                                if (kvp.Key != "com.competitiverounds.mod") offending.Add(kvp.Key);
                            SeatEvidence.NoteCompat("finding", offending);
                            try { IdentityClockEvidence.BootCheck("finding", offending); } catch { }
                        } catch { }
                        // From here on, Update stops right after its always-run section, because
                        // modDisabled is now true.
                        Plugin.modDisabled = true;
                        Plugin.compatCheckComplete = true;
                        try { PoisonSync.RevokeCapability(); } catch { }
                        try { GrowNormalize.RevokeCapability(); } catch { }
                        try { ProximityVictimGate.RepublishCapability(); } catch { }
                        try { WeaponCooldownReset.RevokeCapability(); } catch { }
                        try { SawTargetSync.RevokeCapability(); } catch { }
                        try { DcReportSync.RevokeCapability(); } catch { }
                        try { GameLocaleInjector.Shutdown("other mods detected"); } catch { }
                        // Leaves initialized false, so OnGUI and the rest of Update stay off for
                        // this host.
                        return; // STOP EVERYTHING
                    }
                }

                Plugin.Log.LogInfo("[COMPAT] No other mods detected — OK");
                try { SeatEvidence.NoteCompat("pass", null); } catch { }
                try { IdentityClockEvidence.BootCheck("pass", null); } catch { }
            }
            catch (Exception compatEx)
            {
                // If enumerating plugins throws, startup continues as though the check had passed,
                // and "not_run" is recorded.
                Plugin.Log.LogWarning($"[COMPAT] Could not check other mods: {compatEx.Message}");
                try { SeatEvidence.NoteCompat("not_run", null); } catch { }
                try { IdentityClockEvidence.BootCheck("not_run", null); } catch { }
            }

            Plugin.compatCheckComplete = true;

            try { GameLocaleInjector.OnCompatCleared(); } catch { }

            // Initialize API
            ApiClient.Initialize(Plugin.ApiBaseUrl.Value);

            GameStateWatcher.Initialize();
            CardImageLoader.Initialize();

            try { CustomCosmetics.Initialize(); } catch (Exception ex) { Plugin.Log.LogWarning($"[COSMETIC] init failed: {ex.Message}"); }

            try { MusicAssets.Initialize(); } catch (Exception ex) { Plugin.Log.LogWarning($"[MUSIC] assets init failed: {ex.Message}"); }
            try { MusicEngine.Initialize(); } catch (Exception ex) { Plugin.Log.LogWarning($"[MUSIC] engine init failed: {ex.Message}"); }
            try { EmojiSprites.Initialize(); } catch (Exception ex) { Plugin.Log.LogWarning($"[EMOJI] init failed: {ex.Message}"); }

            CompetitiveUI.CacheRaycasters();

            // Each part logs once which of its hooks stand.
            try { DamageNumbers.BootLine(); } catch { }
            try { TeamHoldGlue.BootLine(); } catch { }
            try { CombatEvidence.BootLine(); } catch { }
            try { CardDrawEvidence.BootLine(); } catch { }
            try { IdentityClockEvidence.BootLine(); } catch { }

            // Set before the UIFactory init and the Steam wait, so a failure in font setup does
            // not hold back the per-frame ticks.
            initialized = true;

            // Initialize UIFactory fonts & types now that Unity is fully loaded
            try
            {
                UIFactory.InitTypes();
                UIFactory.InitFont();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[UI] Type init deferred: {ex.Message}");
            }
            // The Steam wait runs as a coroutine on Plugin.Instance.
            Plugin.Instance.StartCoroutine(InitWhenSteamReady());

            // Incoming chat messages go to the native UI handler.
            ChatClient.OnMessage = NativeUI.OnChatMessage;
            // A language change reconnects chat and refetches the per-locale front-end pack.
            I18n.LocaleChanged += ChatClient.ResubscribeAndRefresh;
            I18n.LocaleChanged += ApiClient.FetchI18nPack;
            // One fetch now for the current locale. Later locale changes fetch again through the
            // handler added above.
            ApiClient.FetchI18nPack();
            // No data consent = no chat connection.
            if (Plugin.DataConsentGranted)
                ChatClient.Connect();
            try { NametagFontRenderer.LogAvailableTmpFonts(); } catch { }

            Plugin.Log.LogInfo("[PERSIST] All systems active! Press F5 for overlay.");
        }

        /// <summary>
        /// One-shot post-init flow gated on Steam identity resolution. Polls for up to 30s
        /// (every 0.5s); on timeout it exits with a warning.
        /// </summary>
        private System.Collections.IEnumerator InitWhenSteamReady()
        {
            const float budgetSeconds = 30f;
            // The deadline uses unscaled time, and is checked once every 0.5 seconds between
            // tries.
            float deadline = Time.unscaledTime + budgetSeconds;
            int tries = 0;
            // The flag is static. A respawned host reruns DoInitialize and starts this coroutine
            // again, but it exits at once when the flag is already set.
            while (!_initSteamRanFired && Time.unscaledTime < deadline)
            {
                tries++;
                string sid = GameStateWatcher.LocalSteamId;
                // "unknown" counts as unresolved, the same as null or empty.
                if (!string.IsNullOrEmpty(sid) && sid != "unknown")
                {
                    // Latched before the calls below. Each call has its own try, so one failing
                    // request does not skip the rest.
                    _initSteamRanFired = true;
                    Plugin.Log.LogInfo($"[INIT] Steam resolved on try {tries} (sid={sid}); firing one-shot init");
                    try { ApiClient.ToggleRanked(sid, Plugin.RankedEnabled.Value); }
                    catch (Exception ex) { Plugin.Log.LogWarning($"[INIT] ToggleRanked failed: {ex.Message}"); }
                    try { ApiClient.FetchPlayerStats(sid); }
                    catch { }
                    try { ApiClient.FetchMatchHistory(sid); }
                    catch { }
                    try { ApiClient.FetchBlockedPlayers(sid); }
                    catch { }
                    try { ApiClient.CheckAdminStatus(sid); }
                    catch { }
                    try { ApiClient.FetchShopItems(sid); }
                    catch { }
                    try { MusicEngine.Reconcile("broadcast-identity"); }
                    catch { }
                    yield break;
                }
                yield return new UnityEngine.WaitForSeconds(0.5f);
            }
            // After 30 seconds without a Steam id, the one-shot calls are skipped for the rest of
            // the session.
            if (!_initSteamRanFired)
                Plugin.Log.LogWarning($"[INIT] Steam ID never resolved after {tries} tries / {budgetSeconds:F0}s. Server-side ranked_enabled may be stale until next launch.");
        }

        private static bool _initSteamRanFired = false;

        // IMGUI container needs to stay in OnGUI.
        private void OnGUI()
        {
            // Draws nothing before initialization or while the mod is disabled.
            if (!initialized || Plugin.modDisabled) return;
            CompetitiveUI.DrawUI();
            // The two team-hold drawings are guarded separately from the main UI draw.
            try { TeamHoldBanner.Draw(); } catch { }
            try { TeamHoldReturn.DrawOffer(); } catch { }
        }

        // === QUEUE HELPERS ===

        internal static void HideMainMenu()
        {
            try
            {
                // Log all scenes
                for (int i = 0; i < SceneManager.sceneCount; i++)
                {
                    // Each loaded scene is logged with its build index.
                    var s = SceneManager.GetSceneAt(i);
                    Plugin.Log.LogInfo($"[QUEUE] Loaded scene: {s.name} (index {s.buildIndex})");
                }

                // Only the first menu handler found is closed, through its own Close method.
                var mainMenu = UnityEngine.Object.FindObjectOfType<MainMenuHandler>();
                if (mainMenu != null) { mainMenu.Close(); Plugin.Log.LogInfo("[QUEUE] Main menu hidden (vanilla Close)"); }

                var charSelect = UnityEngine.Object.FindObjectOfType<CharacterSelectionInstance>();
                // The whole root object of the character selection is deactivated, not just its
                // component.
                if (charSelect != null) { charSelect.transform.root.gameObject.SetActive(false); Plugin.Log.LogInfo("[QUEUE] Disabled character selection"); }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[QUEUE] HideMainMenu error: {e.Message}"); }
        }

        // When the host is destroyed outside of application quit, spawn a replacement host.
        private void OnDestroy()
        {
            // Companions are told first, whether or not a respawn follows.
            try { PortraitRender.OnHostDestroyed(this); } catch { }
            try { PlayerColorCosmetic.OnHostDestroyed(this); } catch { }
            try { FfaReadmit.OnHostDestroyed(this); } catch { }
            if (!Plugin.Quitting)
            {
                try
                {
                    // A cancelled exit token also counts as quitting, which covers a quit that has
                    // not yet set Plugin.Quitting.
                    if (Application.exitCancellationToken.IsCancellationRequested) Plugin.Quitting = true;
                }
                catch { }
            }
            if (Plugin.Quitting)
            {
                try { Keybinds.KeyboardEvents.Uninstall(); } catch { }
                Plugin.Log.LogInfo("[PERSIST] host destroyed at application quit; no respawn");
                return;
            }
            Plugin.Log.LogWarning("[PERSIST] Destroyed! Attempting respawn...");
            // Resetting the injector lets the new host inject the menu buttons again.
            MainMenuInjector.Reset();
            try
            {
                // The new component's Awake applies the full flag set and DontDestroyOnLoad again.
                var go = new GameObject("CompetitiveRounds_Respawn") { hideFlags = HideFlags.HideAndDontSave };
                DontDestroyOnLoad(go);
                // From here on, Plugin.Instance points to the replacement host.
                Plugin.Instance = go.AddComponent<CompetitiveRoundsBehaviour>();
                // The persistent companion components are attached to the new object as well.
                Plugin.AttachPersistentCompanions(go);
                try { PlayerColorCosmetic.OnHostRespawned(); } catch { }
                Plugin.Log.LogInfo("[PERSIST] Respawned with DontDestroyOnLoad!");
            }
            catch (Exception ex) { Plugin.Log.LogError($"[PERSIST] Respawn failed: {ex.Message}"); }
        }
    }
}
