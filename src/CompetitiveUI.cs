using System;
using System.Collections.Generic;
using UnityEngine;

namespace CompetitiveRounds
{
    // The mod's overlay: F5 opens and closes the mod's menu (NativeUI); OnGUI draws the toasts
    // and every top-of-screen strip (the map toast, the room's rules), stacked by TopStripBand,
    // the corner lines (FPS, region ping, music credit), and whether chat input holds the keyboard.
    internal static class CompetitiveUI
    {
        private sealed class Toast
        {
            internal string Text;
            internal Color Color;
            internal float Until;
        }

        // How chat shows in game: Muted also tells the room this player cannot read chat.
        internal enum ChatOverlayMode { Normal, Off, Muted }

        private const float ToastHeight = 28f;

        private static readonly List<Toast> _toasts = new List<Toast>();
        private static readonly List<Toast> _chatLines = new List<Toast>();
        private static TopStripBand _band;
        private static GUIStyle _style;

        internal static bool IsChatInputOpen { get; private set; }

        // The chat input: in a room, Enter opens it, the typed characters (Input.inputString)
        // make the line, Enter sends it through the chat relay and Esc closes it.
        internal const KeyCode ChatKey = KeyCode.Return;
        internal static string ChatInputLine { get; private set; } = "";

        private static void ChatInputTick()
        {
            bool inRoom = Photon.Pun.PhotonNetwork.InRoom;
            if (!IsChatInputOpen)
            {
                // The opening frame's own Enter is not read as the line's end.
                if (inRoom && !NativeUI.IsOpen && Input.GetKeyDown(ChatKey)) { IsChatInputOpen = true; ChatInputLine = ""; Plugin.Log.LogInfo("[CHAT] input open"); }
                return;
            }
            if (!inRoom || Input.GetKeyDown(KeyCode.Escape)) { IsChatInputOpen = false; Plugin.Log.LogInfo("[CHAT] input closed"); return; }
            foreach (char c in Input.inputString)
            {
                if (c == '\b') ChatInputLine = ChatInputLine.Substring(0, System.Math.Max(0, ChatInputLine.Length - 1));
                else if (c != '\n' && c != '\r') ChatInputLine += c;
                else
                {
                    IsChatInputOpen = false;
                    if (ChatInputLine.Trim().Length > 0) ChatClient.Send(ChatInputLine);
                    return;
                }
            }
        }

        // The quick-chat wheel's page (-1: closed) and whether the dance wheel is open.
        internal static int QuickChatWheelPage { get; private set; } = -1;
        internal static bool DanceWheelOpen { get; private set; }

        internal static ChatOverlayMode ChatMode =>
            Enum.TryParse(Plugin.ChatOverlayMode?.Value, out ChatOverlayMode m) ? m : ChatOverlayMode.Normal;

        internal static void SetChatOverlayMode(ChatOverlayMode mode)
        {
            Plugin.ChatOverlayMode.Value = mode.ToString();
            Plugin.Log.LogInfo("[CHAT] overlay mode " + mode);
        }

        // Shown while the notifications setting is on; the log keeps every one.
        internal static void ShowNotification(string message, Color color, float seconds)
        {
            Show(message, color, seconds, Plugin.ShowNotifications == null || Plugin.ShowNotifications.Value);
        }

        // Shown whatever the notifications setting says.
        internal static void ShowNotificationCritical(string message, Color color, float seconds)
        {
            Show(message, color, seconds, true);
        }

        private static void Show(string message, Color color, float seconds, bool onScreen)
        {
            float now = Time.unscaledTime;
            _toasts.RemoveAll(t => t.Until <= now);
            if (onScreen) _toasts.Add(new Toast { Text = message, Color = color, Until = now + seconds });
            Plugin.Log.LogInfo("[NOTIFY] " + message + (onScreen ? "" : " (notifications off)"));
        }

        // A chat line shows for the chat setting's seconds, unless chat is kept out of the game.
        internal static void ShowChatLine(string line)
        {
            float seconds = Plugin.ChatOverlaySeconds.Value;
            if (ChatMode != ChatOverlayMode.Normal || seconds <= 0f) return;
            _chatLines.Add(new Toast { Text = line, Color = Color.white, Until = Time.unscaledTime + seconds });
        }

        // Whether this message is on screen now, so a caller does not stack the same toast.
        internal static bool IsShowing(string message)
        {
            float now = Time.unscaledTime;
            return _toasts.Exists(t => t.Text == message && t.Until > now);
        }

        // === The log bundle (the automatic upload's), composed by LogBundleCore ===

        // Caps in chars of BepInEx's log, its previous run's, Unity's and the whole bundle.
        private const int BundleCapBep = 400000, BundleCapBepPrev = 100000, BundleCapUnity = 200000, BundleCap = 700000;

        // What the bundle needs from the main thread: where the logs are and the local identity
        // the scrub takes out; the worker composes from these alone.
        internal sealed class LogBundleInputs
        {
            internal string BepPath;
            internal string BepPrevPath;
            internal string UnityPath;
            internal string[] Accounts;
            internal string SteamId;
            internal string SessionToken;
        }

        internal static LogBundleInputs CaptureLogBundleInputs()
        {
            LogBundleCore.RegisterMainThread();
            string root = BepInEx.Paths.BepInExRootPath ?? "";
            string profile = "";
            try { profile = System.IO.Path.GetFileName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('/', '\\')); } catch { }
            return new LogBundleInputs
            {
                BepPath = System.IO.Path.Combine(root, "LogOutput.log"),
                BepPrevPath = System.IO.Path.Combine(root, "LogOutput-prev.log"),
                UnityPath = Application.consoleLogPath,
                Accounts = new[] { Environment.UserName, profile },
                SteamId = MatchTracker.LocalSteamId,
                SessionToken = SteamAuth.SessionToken,
            };
        }

        // Runs on the bundle's worker. No audio self-check runs in this build, so the bundle says
        // it was not captured.
        internal static string ComposeLogBundle(LogBundleInputs inputs, LogBundleCore.ComposeInfo info)
        {
            return LogBundleCore.Compose(inputs.BepPath, inputs.BepPrevPath, inputs.UnityPath, null,
                BundleCapBep, BundleCapBepPrev, BundleCapUnity, BundleCap,
                (string text, out int n) => LogScrub.Scrub(text, inputs.Accounts, inputs.SteamId, inputs.SessionToken, out n), info);
        }

        // Where and how long a bundle was built; a bundle composed on the main thread is a fault.
        internal static void LogBundleThreadLine(string who, int composeThreadId, int workerThreadId, double captureMs, double buildMs, double dispatchMs, int bytes)
        {
            int main = LogBundleCore.MainThreadId;
            string line = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "[LOG-BUNDLE] {0}: composed on thread {1} (worker {2}, main {3}), capture {4:F1} ms, build {5:F1} ms, dispatch {6:F1} ms, {7:N0} bytes",
                who, composeThreadId, workerThreadId, main, captureMs, buildMs, dispatchMs, bytes);
            if (composeThreadId == main) Plugin.Log.LogWarning(line + ": built on the main thread");
            else Plugin.Log.LogInfo(line);
        }

        // The top of a strip of this height, below every strip claimed before it this frame.
        internal static float ClaimTopStrip(float height)
        {
            return _band.Claim(Time.frameCount, height);
        }

        internal static void Tick()
        {
            float now = Time.unscaledTime;
            _toasts.RemoveAll(t => t.Until <= now);
            _chatLines.RemoveAll(t => t.Until <= now);
            ChatInputTick();
            NativeUI.Tick();
        }

        internal static void ToggleOverlay()
        {
            if (NativeUI.IsOpen) NativeUI.Close();
            else NativeUI.Open(NativeUI.SettingsTab);
        }

        internal static void DrawUI()
        {
            if (_style == null) _style = new GUIStyle(GUI.skin.label) { fontSize = 16, alignment = TextAnchor.MiddleCenter };
            Color previous = GUI.color;
            try
            {
                if (Plugin.ShowFps.Value && Time.deltaTime > 0f)
                    GUI.Label(new Rect(8f, Screen.height - 28f, 120f, 24f), "FPS " + Mathf.RoundToInt(1f / Time.deltaTime), _style);
                foreach (Toast t in _toasts)
                {
                    float y = ClaimTopStrip(ToastHeight);
                    GUI.color = t.Color;
                    GUI.Label(new Rect(Screen.width / 2f - 400f, y, 800f, ToastHeight), t.Text, _style);
                }
                GUI.color = Color.white;
                // The map toast: the loaded art's name for its time (MapColorState.ShowToast).
                if (Time.unscaledTime < MapColorState.ToastUntil)
                    GUI.Label(new Rect(Screen.width / 2f - 400f, ClaimTopStrip(ToastHeight), 800f, ToastHeight), MapColorState.ToastText, _style);
                DrawRoomRulesStrip();
                // Region ping: in a room, the region the client is on and its ping.
                if (Plugin.ShowRegionPing.Value && Photon.Pun.PhotonNetwork.InRoom)
                    GUI.Label(new Rect(136f, Screen.height - 28f, 240f, 24f),
                        RegionCatalog.Shown(Photon.Pun.PhotonNetwork.CloudRegion) + " " + Photon.Pun.PhotonNetwork.GetPing() + " ms", _style);
                if (Time.unscaledTime < MusicEngine.CreditUntil)
                    GUI.Label(new Rect(8f, Screen.height - 56f, 600f, 24f), "♪ " + MusicEngine.Credit, _style);
                for (int i = 0; i < _chatLines.Count; i++)
                    GUI.Label(new Rect(8f, Screen.height - 60f - 24f * (_chatLines.Count - i), 600f, 24f), _chatLines[i].Text, _style);
                if (IsChatInputOpen)
                    GUI.Label(new Rect(8f, Screen.height - 84f - 24f * _chatLines.Count, 600f, 24f), I18n.Tr("Say:") + " " + ChatInputLine + "_", _style);
                if (QuickChatWheelPage >= 0) DrawQuickChatWheel();
                if (DanceWheelOpen)
                    GUI.Label(new Rect(Screen.width / 2f - 150f, Screen.height / 2f + 20f, 300f, 28f), I18n.Tr("DANCES"), _style);
                try { FfaReadmit.DrawBar(); } catch { }
            }
            finally
            {
                GUI.color = previous;
            }
        }

        // A room whose latched rules are not the defaults says so in a strip. Same cards fell
        // back when the rule is on but the shared sequence does not deal the game, as the card
        // evidence's verdict reads it; that line is amber.
        private static void DrawRoomRulesStrip()
        {
            if (!Photon.Pun.PhotonNetwork.InRoom || RoomRules.LatchedProp == null) return;
            RoomRulesStrip.SameCards same = !RoomRules.SameCards ? RoomRulesStrip.SameCards.Off
                : GameStateWatcher.IsInMatch && !FfaCardSequence.ActiveThisGame ? RoomRulesStrip.SameCards.FellBack : RoomRulesStrip.SameCards.On;
            RoomRulesStrip.Line line = RoomRulesStrip.Choose(RoomRules.FriendlyFire == false, same);
            if (!RoomRulesStrip.Paints(Plugin.ShowRoomRules.Value, line)) return;
            GUI.color = RoomRulesStrip.IsFallback(line) ? new Color(1f, 0.75f, 0.2f) : Color.white;
            GUI.Label(new Rect(Screen.width / 2f - 400f, ClaimTopStrip(ToastHeight), 800f, ToastHeight), RulesLineText(line), _style);
            GUI.color = Color.white;
        }

        private static string RulesLineText(RoomRulesStrip.Line line)
        {
            switch (line)
            {
                case RoomRulesStrip.Line.SameCards: return I18n.Tr("Same cards");
                case RoomRulesStrip.Line.SameCardsOff: return I18n.Tr("Same cards off: the dealer fell back");
                case RoomRulesStrip.Line.FriendlyFireOff: return I18n.Tr("Friendly fire off");
                case RoomRulesStrip.Line.FriendlyFireOffSameCards: return I18n.Tr("Friendly fire off, same cards");
                default: return I18n.Tr("Friendly fire off, same cards off: the dealer fell back");
            }
        }

        // Test levers: hold a wheel open as its key would, and let it go.
        internal static void DevForceQuickChatWheel(int page)
        {
            QuickChatWheelPage = page;
            // An opened page asks the server for its phrases.
            QuickChat.FetchPage(WheelPageName);
            Plugin.Log.LogInfo("[QUICKCHAT] wheel forced open, page " + page);
        }

        internal static void DevReleaseQuickChatWheel()
        {
            QuickChatWheelPage = -1;
            Plugin.Log.LogInfo("[QUICKCHAT] wheel released");
        }

        private static string WheelPageName => QuickChatWheelPage == 0 ? "main" : "more";

        // The wheel's title, its page's phrases as buttons (a click sends one) and why the last
        // one did not go.
        private static void DrawQuickChatWheel()
        {
            float x = Screen.width / 2f - 150f, y = Screen.height / 2f - 14f;
            GUI.Label(new Rect(x, y, 300f, 28f), I18n.Tr(QuickChatWheelPage == 0 ? "QUICK CHAT" : "QUICK CHAT — MORE"), _style);
            if (QuickChat.Phrases.TryGetValue(WheelPageName, out var phrases))
                foreach (KeyValuePair<int, string> p in phrases)
                {
                    y += 32f;
                    if (GUI.Button(new Rect(x, y, 300f, 28f), p.Value, _style))
                        Plugin.Log.LogInfo("[QUICKCHAT] picked " + p.Key + " (" + p.Value + "): " + (QuickChat.Send(p.Key) ? "sent" : QuickChat.LastRefusal));
                }
            if (QuickChat.LastRefusal.Length > 0)
                GUI.Label(new Rect(x - 100f, y + 32f, 500f, 28f), QuickChat.LastRefusal, _style);
        }

        internal static void DevForceDanceWheel()
        {
            DanceWheelOpen = true;
            Plugin.Log.LogInfo("[DANCE] wheel forced open");
        }

        internal static void DevReleaseDanceWheel()
        {
            DanceWheelOpen = false;
            Plugin.Log.LogInfo("[DANCE] wheel released");
        }

        // === The room's view of chat, the leaver banner, raycasters, the bug form ===

        // Whether this player has chat muted, as the room reads it off the player.
        internal const string ChatMuteProp = "cr_chat_muted";

        // Muted tells the room this player cannot read chat. A player who never muted writes
        // nothing; one who unmutes writes false over the old true.
        internal static void PublishChatMuteState()
        {
            if (!Photon.Pun.PhotonNetwork.InRoom) return;
            bool muted = ChatMode == ChatOverlayMode.Muted;
            object carried = Photon.Pun.PhotonNetwork.LocalPlayer.CustomProperties[ChatMuteProp];
            if (carried is bool b ? b == muted : !muted) return;
            Photon.Pun.PhotonNetwork.LocalPlayer.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { ChatMuteProp, muted } });
            Plugin.Log.LogInfo("[CHAT] room told chat is " + (muted ? "muted" : "read"));
        }

        // Sentinel: a chat line offered while chat is Off or Muted never shows, one offered in
        // Normal shows while lines have seconds to stay; the setting and the screen are put back.
        internal static void DevChatRevokeSentinelTest()
        {
            const string probe = "chat revoke sentinel";
            string saved = Plugin.ChatOverlayMode.Value;
            bool pass = true;
            var seen = new List<string>();
            try
            {
                foreach (ChatOverlayMode mode in new[] { ChatOverlayMode.Off, ChatOverlayMode.Muted, ChatOverlayMode.Normal })
                {
                    Plugin.ChatOverlayMode.Value = mode.ToString();
                    ShowChatLine(probe);
                    bool shown = _chatLines.RemoveAll(t => t.Text == probe) > 0;
                    pass &= shown == (mode == ChatOverlayMode.Normal && Plugin.ChatOverlaySeconds.Value > 0f);
                    seen.Add(mode + "=" + (shown ? "shown" : "held"));
                }
            }
            finally { Plugin.ChatOverlayMode.Value = saved; }
            string line = "[CHAT-REVOKE-SENTINEL] " + (pass ? "PASS " : "FAIL ") + string.Join(" ", seen);
            if (pass) Plugin.Log.LogInfo(line);
            else Plugin.Log.LogWarning(line);
        }

        // No leaver banner shows in this build, so a join has none to clear.
        internal static void ClearLeaverBanner()
        {
        }

        // The overlay hit-tests its own rows (NativeUI.PointerOverActive), so no scene raycaster
        // needs caching.
        internal static void CacheRaycasters()
        {
        }

        // No bug form exists in this build, so no log bundle waits to be handed to one.
        internal static void PumpBugFormBundle()
        {
        }
    }
}
