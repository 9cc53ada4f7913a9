/*
 * Maps each settings row key to a Binding of delegates that read the live value, step or toggle
 * it, or run an action on a press. The UI asks by key through RowValue, RowText, RowVisible and
 * RecommendedLine. Switch, Choice and Preset build the common binding shapes, and every getter is
 * called afresh on each read, so no value is cached here. RowLabel gives the translated label for
 * any key, including keys with no binding, which show their label alone. SetDataConsent ties
 * consent to chat and the ranked queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CompetitiveRounds
{
    // The settings rows' values: each row reads and writes the value where the part that uses it
    // reads it. A row whose value lives on the server or in a part this build lacks shows its
    // label alone and does nothing.
    internal static partial class NativeUI
    {
        /// <summary>
        /// Any delegate may be null: RowValue treats a null Value as a label-only row, and
        /// RecommendedLine treats a null Operand as never matching a runtime recommendation.
        /// </summary>
        private sealed class Binding
        {
            /// <summary>
            /// Builds the shown text on every call, so it follows changes made elsewhere.
            /// </summary>
            internal Func<string> Value;
            // A switch's state, beside its label.
            internal Func<bool> On;
            /// <summary>
            /// Receives a signed step. Switches and the perf disclosure ignore its size and toggle,
            /// while the chat row moves 5 seconds per unit, so d = -1 passes 25 when the value is
            /// 30.
            /// </summary>
            internal Action<int> Step;
            /// <summary>
            /// Runs on a press: a forward step for a choice, key capture for a key row, and an
            /// action for the portal and queue rows.
            /// </summary>
            internal Action Activate;
            // The value as its setter takes it, for the rows whose recommendation is an operand.
            internal Func<object> Operand;
        }

        // The controls sub-tab's rows: the bound actions (0, the overlay; 13, ready), each
        // pressed to capture its next key (Keybinds).
        private static readonly int[] KeyActions = { 0, Keybinds.ReadyAction };
        /// <summary>
        /// Each key row gets the id "Key" plus its action number and needs no descriptor entry.
        /// Bindings and RowLabel use the literal ids "Key0" and "Key13", which match these only
        /// while Keybinds.ReadyAction is 13.
        /// </summary>
        private static readonly List<SettingsDescriptor> KeyRows = Array.ConvertAll(KeyActions,
            a => new SettingsDescriptor("Key" + a, "KEYBIND", "controls", false, true, "Key" + a, null, null, null)).ToList();

        /// <summary>
        /// Searches the descriptor catalogue first and the key rows second, returning null when
        /// neither has the key.
        /// </summary>
        private static SettingsDescriptor Row(string key) => SettingsDescriptors.Find(key) ?? KeyRows.Find(d => d.Key == key);

        /// <summary>
        /// Suffixes of the patch switches under the master. "SPerf_" plus each one must be a key in
        /// Bindings, since PerfCount indexes the dictionary directly.
        /// </summary>
        private static readonly string[] PerfIds = { "Stun", "OOB", "HitSnd", "EdgeBn", "Menu", "BulletCap", "PoolInit" };

        // The perf disclosure row opens and closes the seven patch rows under the master switch;
        // a disclosure takes no activation (SettingsModel), so a step or a click toggles it.
        private static bool _perfOpen;

        /// <summary>
        /// A row key with no entry here shows its label alone. Several rows reshape the raw value.
        /// SHpPrec reports Decimals only while the format string is "F1", and Rounded otherwise.
        /// SIgChat stores an enum name, parses it back with Enum.Parse and labels "Normal" as ON.
        /// SChatTtl steps by five seconds. SPerfH has no Activate, so any step flips the
        /// disclosure. SCT steps by flipping the stored DataConsent, while its shown value reads
        /// DataConsentGranted.
        /// </summary>
        private static readonly Dictionary<string, Binding> Bindings = new Dictionary<string, Binding>
        {
            { "SBlkDbg", Switch(() => Plugin.ShowBlockDebug.Value, SetShowBlockDebug) },
            { "SDmgNum", Choice(() => DamageNumbers.Level, DamageNumbers.Set, Fixed(DamageNumbers.OFF, DamageNumbers.ME, DamageNumbers.EVERYONE), Upper) },
            { "SHpPrec", Choice(() => TabStatsOverlay.HealthPrecisionSetting.Fmt == "F1" ? TabStatsOverlay.HealthPrecisionSetting.Decimals : TabStatsOverlay.HealthPrecisionSetting.Rounded,
                TabStatsOverlay.HealthPrecisionSetting.Set, Fixed(TabStatsOverlay.HealthPrecisionSetting.Rounded, TabStatsOverlay.HealthPrecisionSetting.Decimals), Upper) },
            { "SLagNotice", Switch(() => LagNotices.Enabled, LagNotices.SetEnabled) },
            { "SPing", Switch(() => Plugin.ShowRegionPing.Value, SetShowRegionPing) },
            { "SChatTtl", new Binding
                {
                    Value = () => Plugin.ChatOverlaySecondsLabel(Plugin.ChatOverlaySeconds.Value),
                    Operand = () => Plugin.ChatOverlaySeconds.Value,
                    Step = d => Plugin.SetChatOverlaySeconds(Plugin.ChatOverlaySeconds.Value + 5f * d)
                } },
            { "SIgChat", Choice(() => CompetitiveUI.ChatMode.ToString(), v => CompetitiveUI.SetChatOverlayMode((CompetitiveUI.ChatOverlayMode)Enum.Parse(typeof(CompetitiveUI.ChatOverlayMode), v)),
                Fixed("Normal", "Off", "Muted"), v => I18n.Tr(v == "Normal" ? "ON" : v.ToUpperInvariant())) },
            { "SNT", Switch(() => Plugin.ShowNotifications.Value, SetShowNotifications) },
            { "SMenuMus", Choice(() => Plugin.MenuMusicMode.Value, SetMenuMusicMode, Fixed("vanilla", "mod", "off"),
                v => I18n.Tr(v == "vanilla" ? "Default" : v == "mod" ? "Competitive" : "Off")) },
            { "SMusCredit", Switch(() => Plugin.MusicCreditToast.Value, SetMusicCreditToast) },
            { "SMuteBg", Switch(() => Plugin.MuteAudioInBackground.Value, SetMuteAudioInBackground) },
            { "SAnimCos", Switch(() => PlayerEffectCosmetic.Animated, PlayerEffectCosmetic.SetAnimatedCosmetics) },
            { "SAvAuto", Switch(() => Plugin.AvatarAutoSwitch.Value, AvatarDefaults.SetAuto) },
            { "SAvMod", Preset(() => Plugin.AvatarModdedPreset.Value, AvatarDefaults.SetModded, AvatarDefaults.ModdedOptionIds, AvatarDefaults.ModdedOptionNames) },
            { "SAvVan", Preset(() => Plugin.AvatarVanillaPreset.Value, AvatarDefaults.SetVanilla, AvatarDefaults.VanillaOptionIds, AvatarDefaults.VanillaOptionNames) },
            { "SBloom", Choice(() => MapPhysicalColorPatch.BloomStrengthSetting.Value, MapPhysicalColorPatch.BloomStrengthSetting.Set, () => MapPhysicalColorPatch.BloomStrengthSetting.Levels, Upper) },
            { "SChromAb", Switch(() => MapPhysicalColorPatch.ChromaticAberrationSetting.Value, MapPhysicalColorPatch.ChromaticAberrationSetting.Set) },
            { "SCursor", Choice(() => CursorColorCosmetic.Shape, CursorColorCosmetic.SetShape, () => CursorColorCosmetic.Shapes, v => I18n.Tr(CursorColorCosmetic.ShapeLabel(v))) },
            { "SLight", Switch(() => Plugin.MapLighting.Value, MapPhysicalColorPatch.RenderPerfSettings.SetLighting) },
            { "SPColor", Switch(() => Plugin.ShowPlayerColors.Value, PlayerColorCosmetic.SetShowPlayerColors) },
            { "SShad", Switch(() => Plugin.MapShadows.Value, MapPhysicalColorPatch.RenderPerfSettings.SetShadows) },
            { "SShake", Choice(() => ScreenshakerDisablePatch.Level, ScreenshakerDisablePatch.Set, () => ScreenshakerDisablePatch.Levels, Upper) },
            { "STrail", Switch(() => TrailCosmetic.ShowTrails, TrailCosmetic.SetShowTrails) },
            { "SDeepIdle", Switch(() => Plugin.DeepIdleUnfocused.Value, SetDeepIdleUnfocused) },
            { "SFPS", Switch(() => Plugin.ShowFps.Value, SetShowFps) },
            { "SFPSCap", Switch(() => Plugin.CapFpsUnfocused.Value, SetCapFpsUnfocused) },
            { "SPerfH", new Binding { Value = PerfCount, Step = d => _perfOpen = !_perfOpen } },
            { "SPerf_Master", Switch(() => Plugin.PerfOptimizations.Value, v => PerfPatches.SetPatch("Master", v)) },
            { "SPerf_Stun", Switch(() => Plugin.PerfStunPlayerNullGuard.Value, v => PerfPatches.SetPatch("Stun", v)) },
            { "SPerf_OOB", Switch(() => Plugin.PerfDespawnOffscreenBullets.Value, v => PerfPatches.SetPatch("OOB", v)) },
            { "SPerf_HitSnd", Switch(() => Plugin.PerfSwallowHitSoundNREs.Value, v => PerfPatches.SetPatch("HitSnd", v)) },
            { "SPerf_EdgeBn", Switch(() => Plugin.PerfSwallowEdgeBounceNREs.Value, v => PerfPatches.SetPatch("EdgeBn", v)) },
            { "SPerf_Menu", Switch(() => Plugin.PerfSkipMenuUpdateInMatch.Value, v => PerfPatches.SetPatch("Menu", v)) },
            { "SPerf_BulletCap", Switch(() => Plugin.PerfBulletHitParticleCap.Value, v => PerfPatches.SetPatch("BulletCap", v)) },
            { "SPerf_PoolInit", Switch(() => Plugin.PerfClampObjectPoolInit.Value, v => PerfPatches.SetPatch("PoolInit", v)) },
            { "SHeavyFont", Switch(() => Plugin.UiHeavyFont.Value, SetUiHeavyFont) },
            { "SLang", Choice(() => I18n.Locale, I18n.SetLocale, () => I18n.Codes().ToArray(), LanguageName) },
            { "SAutoLog", Switch(() => AutoLogUpload.Enabled, AutoLogUpload.SetEnabled) },
            { "SCT", new Binding
                {
                    Value = () => I18n.Tr(Plugin.DataConsentGranted ? "Granted" : "Not granted"),
                    Step = d => SetDataConsent(!Plugin.DataConsent.Value)
                } },
            { "SPortal", new Binding { Activate = ApiClient.OpenPortal } },
            { "SEBtn", new Binding { Activate = LeaveEveryQueue } },
            { "Key0", KeyBinding(0) },
            { "Key13", KeyBinding(Keybinds.ReadyAction) },
        };

        /// <summary>
        /// While Keybinds.Capturing equals this action, the row reads "press a key"; otherwise it
        /// shows the bound name, or "none" when that name is empty. There is no Step, so only a
        /// press starts a capture.
        /// </summary>
        private static Binding KeyBinding(int action)
        {
            return new Binding
            {
                Value = () => Keybinds.Capturing == action ? I18n.Tr("press a key") : Keybinds.Bound(action).Length > 0 ? Keybinds.Bound(action) : I18n.Tr("none"),
                Activate = () => Keybinds.BeginCapture(action)
            };
        }

        /// <summary>
        /// Wraps a constant list in the Func shape Choice takes, so fixed lists and live ones such
        /// as I18n.Codes go through one path.
        /// </summary>
        private static Func<string[]> Fixed(params string[] ids) => () => ids;

        /// <summary>
        /// Labels an id by translating its invariant upper-case form, independent of the machine
        /// culture.
        /// </summary>
        private static string Upper(string v) => I18n.Tr(v.ToUpperInvariant());

        private static Binding Switch(Func<bool> get, Action<bool> set)
        {
            // Step ignores d and writes the negation of the current value. Operand boxes the bool,
            // so Equals in RecommendedLine compares it by value.
            return new Binding { Value = () => I18n.Tr(get() ? "ON" : "OFF"), On = get, Step = d => set(!get()), Operand = () => get() };
        }

        // A choice steps through its ids, wrapping; a press steps on as a dropdown would.
        private static Binding Choice(Func<string> get, Action<string> set, Func<string[]> ids, Func<string, string> label)
        {
            Action<int> step = d =>
            {
                // The list is fetched on every step, so a live list such as the language codes is
                // current at the moment of the press.
                string[] all = ids();
                // A current value not in the list (index -1) lands on the first id, whatever d is.
                // Adding the length before the second modulo keeps a backward step in range: with
                // three ids, at 0 and d = -1, (-1 % 3 + 3) % 3 = 2, the last id; at 2 and d = 1
                // the result is 0.
                int at = Array.IndexOf(all, get());
                set(all[((at < 0 ? 0 : at + d) % all.Length + all.Length) % all.Length]);
            };
            // Value passes the current id through label on every read. Operand is the raw id
            // string, which Preset replaces.
            return new Binding { Value = () => label(get()), Step = step, Activate = () => step(1), Operand = () => get() };
        }

        // The avatar preset dropdowns: ids and names are AvatarDefaults' option lists.
        private static Binding Preset(Func<int> get, Action<int> set, Func<string[]> ids, Func<string[]> names)
        {
            // The slot is written with the invariant culture, so the comparison with the string
            // ids does not depend on the machine locale.
            Func<string> current = () => get().ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Chosen ids go back to a slot through AvatarDefaults.ParseSlot. The label uses the
            // name at the same index in names, or PresetLabel of the parsed slot for an id not in
            // the list.
            Binding b = Choice(current, id => set(AvatarDefaults.ParseSlot(id)), ids, id =>
            {
                int at = Array.IndexOf(ids(), id);
                return at < 0 ? AvatarDefaults.PresetLabel(AvatarDefaults.ParseSlot(id)) : names()[at];
            });
            // Replaces Choice's string operand with the int slot, so a runtime recommendation is
            // compared int to int.
            b.Operand = () => get();
            return b;
        }

        // How many of the seven performance patches are on, beside the disclosure row.
        private static string PerfCount()
        {
            // Each patch switch is read through its binding's On, the same getter its row shows;
            // with three patches on, the row reads "3/7".
            int on = 0;
            foreach (string id in PerfIds)
                if (Bindings["SPerf_" + id].On()) on++;
            return on + "/" + PerfIds.Length;
        }

        private static bool RowVisible(string key)
        {
            // The patch rows appear only while the disclosure is open, and the master switch
            // always appears. Keys without the "SPerf_" prefix are always visible.
            return _perfOpen || !key.StartsWith("SPerf_", StringComparison.Ordinal) || key == "SPerf_Master";
        }

        // The row's value as shown, null for a row that shows its label alone.
        internal static string RowValue(string key)
        {
            // Null both for a key with no entry in Bindings and for an action-only binding such as
            // SPortal or SEBtn.
            return Bindings.TryGetValue(key, out Binding b) && b.Value != null ? b.Value() : null;
        }

        // The row's composed text: its label, and its value after the label's colon.
        internal static string RowText(string key)
        {
            // For example, an enabled SNT row reads "Notifications: ON" once both parts are
            // translated; a label-only row is just its label.
            string value = RowValue(key);
            return value == null ? RowLabel(key) : RowLabel(key) + ": " + value;
        }

        // Rows the player changed since the menu opened; a "painted_after_change" row waits for one.
        private static readonly HashSet<string> _changed = new HashSet<string>();

        // What the row recommends beside it, null for nothing: a when-to-press row its line, a
        // row with a value its recommended value while the value shown is another. Rows that
        // show their label alone recommend nothing.
        internal static string RecommendedLine(string key)
        {
            // Only catalogue rows recommend anything. The key rows live in KeyRows alone and get
            // null here, as does any key without a binding.
            SettingsDescriptor d = SettingsDescriptors.Find(key);
            if (d == null || !Bindings.TryGetValue(key, out Binding b)) return null;
            // A when-to-press row returns its line before the split below, so it needs no shown
            // value.
            if (d.RecKind == "when_to_press") return SettingsDescriptors.WhenToPressTr(key);
            // The composed text is split back at the label. A row showing its label alone is
            // expected to fail the split and recommend nothing.
            if (!SettingsModel.SplitSettingLabel(RowText(key), out _, out string shown)) return null;
            if (d.RecKind == "painted_after_change" && !_changed.Contains(key)) return null;
            string rec;
            bool at;
            // A runtime recommendation compares raw operands with Equals, so translated text
            // cannot disturb the match. The other kinds compare the shown value with the
            // translated RecValue, after StripTags on both.
            if (d.RecKind == "painted_runtime")
            {
                rec = SettingsDescriptorWriters.RenderExpression(key);
                at = b.Operand != null && Equals(b.Operand(), SettingsDescriptorWriters.RecommendedOperand(key));
            }
            else
            {
                rec = I18n.Tr(d.RecValue);
                at = SettingsModel.StripTags(shown) == SettingsModel.StripTags(rec);
            }
            // Null when the value already matches or when no recommendation text was produced.
            return at || rec == null ? null : I18n.TrF("Recommended: {0}", rec);
        }

        internal static string RowLabel(string key)
        {
            // A key without a case comes back unchanged, so such a row shows its raw id.
            switch (key)
            {
                case "SAllowSpec": return I18n.Tr("Allow spectators");
                case "SAnimCos": return I18n.Tr("Animated cosmetics");
                case "SAppOff": return I18n.Tr("Appear offline");
                case "SAutoLog": return I18n.Tr("Send logs automatically");
                case "SAvAuto": return I18n.Tr("Switch avatar for unmodded opponents");
                case "SAvMod": return I18n.Tr("Modded avatar");
                case "SAvVan": return I18n.Tr("Vanilla avatar");
                case "SBlkDbg": return I18n.Tr("Block debug");
                case "SBloom": return I18n.Tr("Bloom");
                case "SCT": return I18n.Tr("Data consent");
                case "SChatTtl": return I18n.Tr("Chat in game");
                case "SChromAb": return I18n.Tr("Chromatic aberration");
                case "SCursor": return I18n.Tr("Cursor");
                case "SDBtn": return I18n.Tr("Delete account");
                case "SDateFmt": return I18n.Tr("Date format");
                case "SDeepIdle": return I18n.Tr("Deep idle when unfocused");
                case "SDmgNum": return I18n.Tr("Damage numbers");
                case "SEBtn": return I18n.Tr("Leave every queue");
                case "SFPS": return I18n.Tr("Show FPS");
                case "SFPSCap": return I18n.Tr("Cap FPS when unfocused");
                case "SHeavyFont": return I18n.Tr("Heavy font");
                case "SHpPrec": return I18n.Tr("Health precision");
                case "SIgChat": return I18n.Tr("Chat overlay");
                case "SInactiveLb": return I18n.Tr("Inactive players on boards");
                case "SInfoOpen": return I18n.Tr("Open the Info library");
                case "SInpOv": return I18n.Tr("Input overlay");
                case "Key0": return I18n.Tr("Open the menu (besides F5)");
                case "Key13": return I18n.Tr("Ready");
                case "SLagNotice": return I18n.Tr("Lag notices");
                case "SLang": return I18n.Tr("Language");
                case "SLight": return I18n.Tr("Lighting");
                case "SMailBlocked": return I18n.Tr("Blocked players");
                case "SMailFrom": return I18n.Tr("Mail from");
                case "SMailRelay": return I18n.Tr("Mail relay");
                case "SMenuMus": return I18n.Tr("Menu music");
                case "SMusCredit": return I18n.Tr("Music credits");
                case "SMuteBg": return I18n.Tr("Mute in background");
                case "SNT": return I18n.Tr("Notifications");
                case "SPColor": return I18n.Tr("Player colours");
                case "SPcAnn": return I18n.Tr("Announce card pulls");
                case "SPcDnc": return I18n.Tr("Card dance");
                case "SPcPre": return I18n.Tr("Card preset");
                case "SPcPub": return I18n.Tr("Public player card");
                case "SPcTrd": return I18n.Tr("Card trades");
                case "SPerfH": return I18n.Tr("Performance patches");
                case "SPerf_BulletCap": return I18n.Tr("Cap bullet hit particles");
                case "SPerf_EdgeBn": return I18n.Tr("Quiet edge bounce errors");
                case "SPerf_HitSnd": return I18n.Tr("Quiet hit sound errors");
                case "SPerf_Master": return I18n.Tr("Performance patches (all)");
                case "SPerf_Menu": return I18n.Tr("Skip menu update in match");
                case "SPerf_OOB": return I18n.Tr("Despawn offscreen bullets");
                case "SPerf_PoolInit": return I18n.Tr("Small pools in match");
                case "SPerf_Stun": return I18n.Tr("Stun null guard");
                case "SPing": return I18n.Tr("Region ping");
                case "SPortal": return I18n.Tr("Help translate");
                case "SPrefSC": return I18n.Tr("Prefer same cards");
                case "SShad": return I18n.Tr("Shadows");
                case "SShake": return I18n.Tr("Screen shake");
                case "SShowDc": return I18n.Tr("Show disconnects");
                case "STrail": return I18n.Tr("Trails");
                default: return key;
            }
        }

        internal static string LanguageName(string code)
        {
            // Each name is written in its own language and is not translated; an unknown code
            // shows as the code itself.
            switch (code)
            {
                case "en": return "English";
                case "es": return "Español";
                case "ru": return "Русский";
                case "uk": return "Українська";
                case "sv": return "Svenska";
                default: return code;
            }
        }

        // Consent turns ranked on and connects chat; revoking it turns ranked back off (chat
        // stops itself).
        internal static void SetDataConsent(bool granted)
        {
            // Granting connects chat on every call, even when ranked is already in step; revoking
            // makes no chat call here.
            Plugin.DataConsent.Value = granted;
            if (granted) ChatClient.Connect();
            // Ranked left on while consent was missing never reached the queue: granting puts it there.
            if (Plugin.RankedEnabled.Value == granted && ApiClient.IsQueuePolling == granted) return;
            Plugin.RankedEnabled.Value = granted;
            // Without a Steam id, for example when Steam is not running, the flag is still written
            // but no toggle is sent.
            string sid = MatchTracker.LocalSteamId;
            if (!string.IsNullOrEmpty(sid)) ApiClient.ToggleRanked(sid, granted);
        }

        /// <summary>
        /// Each of these setters writes its Plugin value and nothing more.
        /// </summary>
        internal static void SetShowBlockDebug(bool on) => Plugin.ShowBlockDebug.Value = on;
        internal static void SetDeepIdleUnfocused(bool on) => Plugin.DeepIdleUnfocused.Value = on;
        internal static void SetShowFps(bool on) => Plugin.ShowFps.Value = on;
        internal static void SetCapFpsUnfocused(bool on) => Plugin.CapFpsUnfocused.Value = on;
        internal static void SetUiHeavyFont(bool on) => Plugin.UiHeavyFont.Value = on;
        // The boards and the input overlay have no part in this build: their rows show the label
        // alone and a reset has nothing to write.
        internal static void SetShowInactiveOnBoards(bool on) { }
        internal static void SetShowInputOverlay(bool on) { }
        /// <summary>
        /// Called by the SMenuMus row with one of its fixed ids: "vanilla", "mod" or "off".
        /// </summary>
        internal static void SetMenuMusicMode(string mode) => Plugin.MenuMusicMode.Value = mode;
        internal static void SetMusicCreditToast(bool on) => Plugin.MusicCreditToast.Value = on;
        internal static void SetMuteAudioInBackground(bool on) => Plugin.MuteAudioInBackground.Value = on;
        internal static void SetShowNotifications(bool on) => Plugin.ShowNotifications.Value = on;
        internal static void SetShowRegionPing(bool on) => Plugin.ShowRegionPing.Value = on;
    }
}
