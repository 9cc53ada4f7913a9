/*
 * Shows floating damage and heal numbers over fighters on this client only. Harmony prefix/postfix
 * pairs on HealthHandler.DoDamage and Heal read health before and after each outermost call and
 * pass a positive difference to Emit. Emit filters by mode, records an anchor above the body and
 * hands the event to the shared DamageNumberRules bookkeeping. Each frame the driver's Update
 * calls Tick, which refreshes mode, local view and format and copies new emissions into fixed slot
 * arrays. OnGUI then calls Draw, which paints the live slots. The mode cached by Tick gates hooks
 * and drawing, so nothing is captured before the first tick.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace CompetitiveRounds {
    // Damage/heal numbers floating above a player (local display only; nothing networked).
    //
    // Three values: Off, Me, Everyone. The decimals follow the Health display value
    // (TabStatsOverlay.HealthPrecisionSetting.Fmt).
    //
    // The event comes out of HealthHandler.DoDamage / Heal: the prefix reads the
    // health before the call, the postfix emits the change. A per-subject fence
    // keeps nested calls from emitting twice; any exception emits nothing.
    internal static class DamageNumbers {
        /// <summary>
        /// These are the only values stored back by Set; Canonical maps any case or whitespace
        /// variant onto one of them.
        /// </summary>
        internal const string OFF = "Off";
        internal const string ME = "Me";
        internal const string EVERYONE = "Everyone";

        /// <summary>
        /// Bound lazily and left null while the config file is unavailable or Bind throws, so later
        /// calls to Entry try again.
        /// </summary>
        private static ConfigEntry<string> _entry;
        /// <summary>
        /// Last combined fence expiration total seen by Note; a change logs one rate-limited
        /// diagnostic.
        /// </summary>
        private static int _expirySeen;
        /// <summary>
        /// Starts null, so the first Tick always logs the mode once.
        /// </summary>
        private static string _loggedMode;
        /// <summary>
        /// Written only by Tick; read by both hook prefixes, NoteDirectDrop, Emit and Draw.
        /// </summary>
        private static DamageNumberRules.Mode _mode = DamageNumberRules.Mode.Off;
        private static GUIStyle _style;
        private static int _fontSize;
        /// <summary>
        /// -1 forces the style to be built on the first Draw; it is rebuilt whenever the screen
        /// height changes.
        /// </summary>
        private static int _styleScreenH = -1;
        /// <summary>
        /// Total upward travel in pixels over a label's full lifetime.
        /// </summary>
        private const float RisePx = 34f;
        /// <summary>
        /// Seconds at the end of the lifetime during which alpha falls from 1 to 0.
        /// </summary>
        private const float FadeTail = 0.3f;

        internal static ConfigEntry<string> Entry() {
            if (_entry != null) {
                return _entry;
            }
            try {
                ConfigFile cfg = Plugin.ConfigFileForLevers;
                if (cfg == null) {
                    return null;
                }
                // Default is OFF, so a fresh config shows nothing until the user opts in.
                _entry = cfg.Bind("UI", "DamageNumbers", OFF,
                    "Floating numbers above a player for damage taken and health received: " +
                    "Off, Me (your own fighter; everyone when you are spectating) or Everyone. " +
                    "Uses the same decimals as the HP readout. " +
                    "Local display only - nothing is sent and nothing changes for anyone else in the room.");
            } catch {
                _entry = null;
            }
            return _entry;
        }

        // Current level; any other saved value means off (open strings tolerated).
        internal static string Level {
            get {
                // Starts empty so a missing entry, a null value or a thrown exception all
                // canonicalise to OFF.
                string v = "";
                try {
                    ConfigEntry<string> e = Entry();
                    v = e == null ? "" : (e.Value ?? "");
                } catch {
                }
                return Canonical(v);
            }
        }

        /// <summary>
        /// Trims, then compares case-insensitively: " everyone " gives EVERYONE, while null, empty
        /// or "All" give OFF.
        /// </summary>
        internal static string Canonical(string v) {
            v = (v ?? "").Trim();
            if (string.Equals(v, ME, StringComparison.OrdinalIgnoreCase)) {
                return ME;
            }
            if (string.Equals(v, EVERYONE, StringComparison.OrdinalIgnoreCase)) {
                return EVERYONE;
            }
            return OFF;
        }

        /// <summary>
        /// Stores only the canonical form, so the config holds one of the three values; it does
        /// nothing when no entry can be bound.
        /// </summary>
        internal static void Set(string level) {
            string canon = Canonical(level);
            try {
                ConfigEntry<string> e = Entry();
                if (e != null) {
                    e.Value = canon;
                }
            } catch {
            }
        }

        internal static DamageNumberRules.Mode ModeOf(string level) {
            // The switch compares exact strings, so "me" in lower case maps to Off; pass values
            // through Canonical first, as Level does.
            switch (level) {
                case ME:
                    return DamageNumberRules.Mode.Me;
                case EVERYONE:
                    return DamageNumberRules.Mode.Everyone;
                default:
                    return DamageNumberRules.Mode.Off;
            }
        }

        internal static DamageNumberRules.Mode CurrentMode {
            get { return _mode; }
        }

        // Logs how many of this class's hooks are attached to each member.
        internal static void BootLine() {
            // Each count should be 2, the prefix plus the postfix of the matching hook class, as
            // the log text shows.
            int d = Attached(AccessTools.Method(typeof(HealthHandler), "DoDamage"), typeof(DoDamageHooks));
            int h = Attached(AccessTools.Method(typeof(HealthHandler), "Heal"), typeof(HealHooks));
            Plugin.Log.LogInfo("[DMGNUM] hooks attached: DoDamage " + d
                + "/2, Heal " + h + "/2; mode " + Level);
        }
        /// <summary>
        /// Counts only prefixes and postfixes declared by owner, so patches from other sources on
        /// the same method are ignored; it returns 0 when the method is not found or GetPatchInfo
        /// gives null or throws.
        /// </summary>
        private static int Attached(MethodBase m, Type owner) {
            int n = 0;
            try {
                Patches pi = m != null ? Harmony.GetPatchInfo(m) : null;
                if (pi == null) {
                    return 0;
                }
                foreach (Patch p in pi.Prefixes) {
                    if (p.PatchMethod != null && p.PatchMethod.DeclaringType == owner) {
                        n++;
                    }
                }
                foreach (Patch p in pi.Postfixes) {
                    if (p.PatchMethod != null && p.PatchMethod.DeclaringType == owner) {
                        n++;
                    }
                }
            } catch {
            }
            return n;
        }

        // Last known anchor (just above the body) per subject view.
        private static readonly Dictionary<int, Vector3> _anchors = new Dictionary<int, Vector3>();
        // Viewer-local fighter view for Me mode, refreshed every tick. -1 when unresolved.
        private static int _localView = -1;
        /// <summary>
        /// Number of display slots; Tick ignores emissions whose slot falls outside
        /// 0..EffectCapacity-1.
        /// </summary>
        private const int EffectCapacity = 24;
        /// <summary>
        /// Parallel arrays indexed by slot; a null _text entry marks a slot that Draw skips.
        /// </summary>
        private static readonly Vector3[] _world = new Vector3[EffectCapacity];
        private static readonly string[] _text = new string[EffectCapacity];
        private static readonly Color[] _color = new Color[EffectCapacity];
        private static readonly Color DamageRed = new Color(1f, 0.32f, 0.28f, 1f);
        private static readonly Color HealBlue = new Color(0.32f, 0.72f, 1f, 1f);

        // Direct capture entry: pre/post health values read at a damage-application
        // point; a positive applied drop becomes a damage number.
        internal static void NoteDirectDrop(PhotonView view, float pre, float post) {
            try {
                if (view == null) {
                    return;
                }
                float drop = DamageNumberRules.AppliedDrop(pre, post);
                // Written as a negated comparison so NaN is rejected along with zero and negative
                // drops.
                if (!(drop > 0f)) {
                    return;
                }
                if (CurrentMode == DamageNumberRules.Mode.Off) {
                    return;
                }
                // Anchors at the view's transform rather than a HealthHandler, since this entry
                // has only the PhotonView.
                Emit(view.ViewID, DamageNumberRules.Kind.Damage, drop, view.transform.position);
            } catch {
            }
        }
        /// <summary>
        /// The mode and local-view test runs first, so filtered events touch neither the anchors
        /// nor the bookkeeping.
        /// </summary>
        private static void Emit(int subject, DamageNumberRules.Kind kind, float magnitude, Vector3 bodyPosition) {
            if (!DamageNumberRules.ShouldShow(CurrentMode, subject, _localView)) {
                return;
            }
            // CapAnchors runs before the new anchor is written, so the cap check sees the
            // dictionary as it was before this subject.
            DamageNumberRules.CapAnchors(_anchors, subject, DamageNumberRules.Shared);
            // Anchor sits 0.55 world units above the body position, and each event for a subject
            // overwrites its previous anchor.
            _anchors[subject] = bodyPosition + Vector3.up * 0.55f;
            // Unscaled time is used here, in Tick and in Draw, so lifetimes ignore Time.timeScale.
            Note(subject, kind, magnitude, Time.unscaledTime);
        }

        // Bookkeeping entry. `true` = accepted; `false` = refused at the subject cap.
        internal static bool Note(int subject, DamageNumberRules.Kind kind, float magnitude, float now) {
            // The subject cap is derived from the FFA lobby's maximum player count.
            bool accepted = DamageNumberRules.Shared.Note(subject, kind, magnitude, now,
                DamageNumberRules.SubjectCapFor(ApiClient.FfaLobbyMaxPlayers));
            if (!accepted) {
                VanillaFixSupport.DiagLimited("DmgNum-subject-cap",
                    "[DMGNUM] subject cap reached; view " + subject + " refused (refusals " +
                    DamageNumberRules.Shared.Refusals + ")", 20);
            }
            // Both fences' expirations are summed, and the log fires only when the sum changes.
            int exp = DamageNumberRules.DamageFence.Expirations + DamageNumberRules.HealFence.Expirations;
            if (exp != _expirySeen) {
                _expirySeen = exp;
                VanillaFixSupport.DiagLimited("DmgNum-fence-expired",
                    "[DMGNUM] a hook fence entry expired (total " + exp + ")", 20);
            }
            return accepted;
        }

        // Driver tick: refresh mode, local view and number format, then place the
        // new emissions into their slots.
        internal static void Tick(float now) {
            string lvl = Level;
            _mode = ModeOf(lvl);
            if (!string.Equals(lvl, _loggedMode, StringComparison.Ordinal)) {
                _loggedMode = lvl;
                Plugin.Log.LogInfo("[DMGNUM] mode " + lvl);
            }
            // Resolved every tick, not cached, so Me mode follows whichever fighter is locally
            // owned now.
            _localView = ResolveLocalView();
            // Set before DamageNumberRules.Tick so the current HP decimals are in force when that
            // call runs.
            DamageNumberRules.SetFormat(TabStatsOverlay.HealthPrecisionSetting.Fmt);
            DamageNumberRules.Emission[] emissions = DamageNumberRules.Tick(now);
            for (int i = 0; i < emissions.Length; i++) {
                int s = emissions[i].Slot;
                if (s >= 0 && s < EffectCapacity) {
                    Vector3 anchor;
                    // A subject without an anchor clears its slot, so Draw skips it rather than
                    // drawing at an old position.
                    if (!_anchors.TryGetValue(emissions[i].Subject, out anchor)) {
                        _text[s] = null;
                        continue;
                    }
                    _world[s] = anchor;
                    _text[s] = emissions[i].Text;
                    _color[s] = emissions[i].Kind == DamageNumberRules.Kind.Damage ? DamageRed : HealBlue;
                }
            }
        }

        // Viewer-local fighter PhotonView.ViewID: the first locally owned player's
        // view; -1 offline or when none is found.
        private static int ResolveLocalView() {
            try {
                // Offline there is no single owned fighter, so -1 is returned and ShouldShow
                // decides with that value.
                if (PhotonNetwork.OfflineMode) {
                    return -1;
                }
                // Own fighter = the player owned locally (PhotonView.IsMine), never a fixed index.
                PlayerManager pm = PlayerManager.instance;
                if (pm == null || pm.players == null) {
                    return -1;
                }
                for (int i = 0; i < pm.players.Count; i++) {
                    Player p = pm.players[i];
                    if (p != null && p.data != null && p.data.view != null && p.data.view.IsMine) {
                        return p.data.view.ViewID;
                    }
                }
            } catch {
            }
            return -1;
        }

        internal static void Draw() {
            // OnGUI runs several times per frame (layout, input, repaint); drawing only on Repaint
            // avoids duplicate work.
            if (Event.current == null || Event.current.type != EventType.Repaint) {
                return;
            }
            if (CurrentMode == DamageNumberRules.Mode.Off) {
                return;
            }
            if (!VanillaFixSupport.AnyGameScope()) {
                return;
            }
            if (NativeUI.IsOpen) {
                return;
            }
            // Hidden while chat input or the escape menu is open.
            if (CompetitiveUI.IsChatInputOpen) {
                return;
            }
            bool escMenu;
            // If the escape-menu flag cannot be read, the menu is treated as open and nothing is
            // drawn.
            try {
                escMenu = EscapeMenuHandler.isEscMenu;
            } catch {
                escMenu = true;
            }
            if (escMenu) {
                return;
            }
            try {
                float now = Time.unscaledTime;
                DamageNumberRules.Ring ring = DamageNumberRules.Shared.Ring;
                Camera cam = null;
                try {
                    cam = MainCam.instance != null ? MainCam.instance.cam : Camera.main;
                } catch {
                    cam = null;
                }
                if (cam == null) {
                    return;
                }
                // The first live slot sets the font size for this frame.
                int focusSlot = -1;
                Vector3 screen;
                for (int i = 0; i < EffectCapacity; i++) {
                    if (_text[i] != null && ring.IsLive(i, now)) {
                        focusSlot = i;
                        break;
                    }
                }
                if (focusSlot < 0) {
                    return;
                }
                // The focus slot's screen point is reused in the loop below instead of being
                // projected twice.
                screen = cam.WorldToScreenPoint(_world[focusSlot]);
                // Size follows the rendered body height on screen, clamped to 14-28.
                float bodyPx = Mathf.Abs(cam.WorldToScreenPoint(_world[focusSlot] + cam.transform.up).y - screen.y);
                // Example: a 50 px gap gives round(21.0)=21; 20 px gives 8 and clamps to 14; 100
                // px gives 42 and clamps to 28.
                int size = Mathf.Clamp(Mathf.RoundToInt(bodyPx * 0.42f), 14, 28);
                if (_style == null || _styleScreenH != Screen.height) {
                    _style = new GUIStyle(GUI.skin.label) {
                        fontStyle = FontStyle.Bold,
                        alignment = TextAnchor.MiddleCenter,
                        wordWrap = false,
                        clipping = TextClipping.Overflow
                    };
                    _style.normal.textColor = Color.white;
                    _styleScreenH = Screen.height;
                    // Resetting to -1 makes the size check below assign the font size on the fresh
                    // style.
                    _fontSize = -1;
                }
                // Style is shared across colours/opacity: changes are a field
                // assignment, never a per-frame style allocation.
                if (_fontSize != size) {
                    _style.fontSize = size;
                    _fontSize = size;
                }
                // The previous tint is restored in finally so other OnGUI code is not drawn with
                // the last label's colour.
                Color prevCol = GUI.color;
                try {
                    for (int i = 0; i < EffectCapacity; i++) {
                        if (_text[i] == null || ring.IsLive(i, now) == false) {
                            continue;
                        }
                        // Age of the slot in seconds, measured from the birth time kept by the
                        // shared ring.
                        float t = now - ring.Born[i];
                        Vector3 at = i == focusSlot ? screen : cam.WorldToScreenPoint(_world[i]);
                        // A negative z means the anchor is behind the camera, where the projected
                        // x and y are not usable.
                        if (at.z < 0f) {
                            continue;
                        }
                        // Full opacity, then a fade over the final FadeTail seconds.
                        float a = t <= (DamageNumberRules.Life - FadeTail)
                            ? 1f
                            : Mathf.Clamp01((DamageNumberRules.Life - t) / FadeTail);
                        // Slots spread horizontally by i % 3: slot 3 shifts -16 px, slot 4 stays,
                        // slot 5 shifts +16 px.
                        float x = at.x + (i % 3 - 1) * 16f;
                        // Tiny per-slot offset; the label rises over its lifetime.
                        float y = Screen.height - at.y - (t / DamageNumberRules.Life) * RisePx;
                        // A 140 by 36 box centred on (x, y); overflow clipping lets longer text
                        // spill past it.
                        Rect rect = new Rect(x - 70f, y - 18f, 140f, 36f);
                        // A black copy offset by one pixel at 85% of the label's alpha is drawn
                        // first, as a shadow under the coloured text.
                        GUI.color = new Color(0f, 0f, 0f, 0.85f * a);
                        GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height),
                            _text[i], _style);
                        Color c = _color[i];
                        GUI.color = new Color(c.r, c.g, c.b, a);
                        GUI.Label(rect, _text[i], _style);
                    }
                } finally {
                    GUI.color = prevCol;
                }
            } catch (Exception e) {
                // Draw errors are logged, rate-limited, and the frame is skipped.
                VanillaFixSupport.DiagLimited("DmgNum-draw", "[DMGNUM] draw failed: " + e.Message, 3);
            }
        }

        // Prefix reads health before the call; postfix emits the difference.
        [HarmonyPatch(typeof(HealthHandler), "DoDamage")]
        internal static class DoDamageHooks {
            /// <summary>
            /// float.MinValue means no fence was entered and the postfix does nothing;
            /// NegativeInfinity means a nested call that entered the fence but must not emit; any
            /// other value is the outermost call's health before damage.
            /// </summary>
            [HarmonyPrefix]
            internal static void DoDamagePrefix(HealthHandler __instance, out float __state) {
                // __state is assigned on every path.
                try {
                    __state = float.MinValue;
                    if (DamageNumbers.CurrentMode == DamageNumberRules.Mode.Off) {
                        return;
                    }
                    CharacterData data = __instance != null ? __instance.data : null;
                    if (data == null || data.view == null) {
                        return;
                    }
                    DamageNumberRules.FenceResult fence = DamageNumberRules.DamageFence.Enter(data.view.ViewID, Time.unscaledTime);
                    __state = fence.Outermost ? data.health : float.NegativeInfinity;
                } catch {
                    __state = float.MinValue;
                }
            }

            [HarmonyPostfix]
            internal static void DoDamagePostfix(HealthHandler __instance, float __state) {
                try {
                    // Returns without Exit, matching the prefix paths that never entered the
                    // fence.
                    if (__state == float.MinValue) {
                        return;
                    }
                    CharacterData data = __instance != null ? __instance.data : null;
                    // Falls back to 0 when the data or view is gone, and that id is still passed
                    // to Exit below.
                    int id = data != null && data.view != null ? data.view.ViewID : 0;
                    try {
                        // A nested call skips emitting but still exits the fence, so only the
                        // outermost call reports the total.
                        if (data != null && !float.IsNegativeInfinity(__state)) {
                            // Example: health 100 before and 75 after gives a drop of 25; no drop
                            // or a rise emits nothing.
                            float drop = __state - data.health;
                            if (drop > 0f) {
                                DamageNumbers.Emit(id, DamageNumberRules.Kind.Damage, drop, __instance.transform.position);
                            }
                        }
                    } finally {
                        // In finally so the fence stays balanced even when Emit throws.
                        DamageNumberRules.DamageFence.Exit(id);
                    }
                } catch {
                }
            }
        }

        /// <summary>
        /// Mirrors DoDamageHooks with HealFence and Kind.Heal, emitting on a rise in health instead
        /// of a drop.
        /// </summary>
        [HarmonyPatch(typeof(HealthHandler), "Heal")]
        internal static class HealHooks {
            [HarmonyPrefix]
            internal static void HealPrefix(HealthHandler __instance, out float __state) {
                try {
                    __state = float.MinValue;
                    if (DamageNumbers.CurrentMode == DamageNumberRules.Mode.Off) {
                        return;
                    }
                    CharacterData data = __instance != null ? __instance.data : null;
                    if (data == null || data.view == null) {
                        return;
                    }
                    DamageNumberRules.FenceResult fence = DamageNumberRules.HealFence.Enter(data.view.ViewID, Time.unscaledTime);
                    // Only the outermost Heal for this view records health; nested calls get the
                    // NegativeInfinity marker.
                    __state = fence.Outermost ? data.health : float.NegativeInfinity;
                } catch {
                    __state = float.MinValue;
                }
            }

            [HarmonyPostfix]
            internal static void HealPostfix(HealthHandler __instance, float __state) {
                try {
                    if (__state == float.MinValue) {
                        return;
                    }
                    CharacterData data = __instance != null ? __instance.data : null;
                    int id = data != null && data.view != null ? data.view.ViewID : 0;
                    try {
                        if (data != null && !float.IsNegativeInfinity(__state)) {
                            // Example: 40 before and 55 after gives a heal number of 15.
                            float rise = data.health - __state;
                            if (rise > 0f) {
                                DamageNumbers.Emit(id, DamageNumberRules.Kind.Heal, rise, __instance.transform.position);
                            }
                        }
                    } finally {
                        // Keeps HealFence balanced whatever happened above, as in DoDamagePostfix.
                        DamageNumberRules.HealFence.Exit(id);
                    }
                } catch {
                }
            }
        }
    }

    // Per-frame driver for the damage-number effect. Safe-fail.
    internal sealed class DamageNumberDriver : MonoBehaviour {
        /// <summary>
        /// Exceptions from Tick are caught and rate-limited here so one bad frame does not stop the
        /// Update callback.
        /// </summary>
        private void Update() {
            try {
                DamageNumbers.Tick(Time.unscaledTime);
            } catch (Exception e) {
                VanillaFixSupport.DiagLimited("DmgNum-tick", "[DMGNUM] tick failed: " + e.Message, 5);
            }
        }

        /// <summary>
        /// Draw returns early outside Repaint and catches its own drawing errors.
        /// </summary>
        private void OnGUI() {
            DamageNumbers.Draw();
        }
    }
}
