using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CompetitiveRounds
{
    // The mod's own menu, built from uGUI objects through UIFactory. The settings view is the tab
    // this build fills: its sub-tabs are SettingsModel.SubTabHomes, a row per descriptor of the
    // open sub-tab, keys and pad buttons read through SettingsModel.
    internal static partial class NativeUI
    {
        internal const int SettingsTab = 5;

        private const float RowHeight = 34f;
        private const float RowWidth = 760f;
        private static readonly Color C_PANEL = new Color(0.08f, 0.09f, 0.12f, 0.95f);
        private static readonly Color C_ROW = new Color(0.16f, 0.18f, 0.23f);
        private static readonly Color C_FOCUS = new Color(0.28f, 0.38f, 0.55f);
        private static readonly Color C_TEXT = Color.white;

        internal static bool IsOpen { get; private set; }
        internal static bool Dirty { get; private set; }

        private static GameObject _root;
        private static int _tab;
        private static int _subTab;
        private static int _focus;
        private static string _pinned;
        // The row keys shown now, in order.
        private static readonly List<string> _shown = new List<string>();

        internal static string FocusedKey => _focus < _shown.Count ? _shown[_focus] : null;

        internal static void MarkDirty()
        {
            Dirty = true;
        }

        // The shop's status line: a purchase's outcome, shown by the shop view.
        internal static string ShopStatus { get; private set; } = "";

        internal static void SetShopStatus(string status)
        {
            ShopStatus = status ?? "";
            MarkDirty();
            Plugin.Log.LogInfo("[SHOP] status: " + ShopStatus);
        }

        // A server's refusal in the player's language, or null when it is not one ServerTextRules
        // knows.
        internal static string TrShopRefusal(string resp) => ServerTextRules.TrRefusal(resp);

        // A line from a player this player blocked (ApiClient.BlockedPlayers) is not shown.
        internal static void OnChatMessage(ChatClient.Message m)
        {
            if (ApiClient.BlockedPlayers.Contains(m.SteamId))
            {
                Plugin.Log.LogInfo("[CHAT] a line from blocked player " + m.SteamId + " is not shown");
                return;
            }
            string line = (string.IsNullOrEmpty(m.Name) ? m.SteamId : m.Name) + ": " + m.Text;
            Plugin.Log.LogInfo("[CHAT] " + line);
            CompetitiveUI.ShowChatLine(line);
        }

        internal static void Open(int tab)
        {
            if (tab != SettingsTab && tab != ShopTab && tab != QueueTab)
            {
                Plugin.Log.LogInfo("[UI] tab " + tab + ": nothing to open in this build");
                return;
            }
            if (_root == null)
            {
                // A menu opened anew starts at the first sub-tab.
                _subTab = 0;
                _focus = 0;
                _root = new GameObject("CompetitiveRounds_NativeUI", typeof(RectTransform));
                Object.DontDestroyOnLoad(_root);
                if (UIFactory.tCanvas != null) _root.AddComponent(UIFactory.tCanvas);
            }
            IsOpen = true;
            _tab = tab;
            if (tab == ShopTab) { OpenShop(); return; }
            if (tab == QueueTab) { OpenQueues(); return; }
            Rebuild();
            Plugin.Log.LogInfo("[UI] settings opened (" + SettingsModel.SubTabHomes[_subTab] + ")");
        }

        internal static void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            if (_tab == ShopTab) TitleLaddersUI.CollapseDropdown();
            Object.Destroy(_root);
            _root = null;
            _shown.Clear();
            _changed.Clear();
            Plugin.Log.LogInfo("[UI] menu closed");
        }

        // Test lever: opens a tab; for the settings an article names a sub-tab or a row to focus.
        // The plain view has no scrolling, so the scroll is not used.
        internal static void DevOpenTab(int tab, float scroll = -1f, string article = null)
        {
            Open(tab);
            if (!IsOpen || string.IsNullOrEmpty(article)) return;
            SettingsDescriptor d = SettingsDescriptors.Find(article);
            int sub = SettingsModel.SubTabIndex(d != null ? d.Home : article);
            if (sub >= 0) SwitchSubTab(sub);
            if (d != null)
            {
                ListRows();
                _focus = System.Math.Max(0, _shown.FindIndex(k => SettingsDescriptors.Find(k).RowGroup == d.RowGroup));
            }
            Rebuild();
        }

        // Test lever for the compare tab, which this build does not fill.
        internal static void DevSetCompareMetricByName(string metric)
        {
            Plugin.Log.LogInfo("[UI] compare metric " + metric + ": no compare tab in this build");
        }

        // No live series view is built in this build, so an open overlay has none to refresh.
        internal static void MaybeRefreshLiveSeries()
        {
        }

        // The idle showcase drives the overlay while it owns it; a lever or the player takes it
        // back, and the showcase stops at its next view.
        internal static bool ShowcaseOwned { get; private set; }

        internal static void TakeShowcaseOwnership()
        {
            ShowcaseOwned = true;
        }

        internal static void ReleaseShowcaseOwnership()
        {
            if (!ShowcaseOwned) return;
            ShowcaseOwned = false;
            Plugin.Log.LogInfo("[SHOWCASE] overlay ownership released");
        }

        // Test lever: presses a button of the open view by name (a row key, a sub-tab home,
        // "reset" or "close") and says what it did.
        internal static string DevPressButton(string button)
        {
            if (!IsOpen) return "menu closed";
            if (button == "close") { Close(); return "closed"; }
            if (button == "reset") return ResetSubTab();
            int sub = SettingsModel.SubTabIndex(button);
            if (sub >= 0) { SwitchSubTab(sub); return "sub-tab " + SettingsModel.SubTabHomes[sub]; }
            int row = _shown.IndexOf(button);
            if (row < 0) return "no button " + button;
            Click(row);
            return button + " = " + (RowValue(button) ?? "-");
        }

        // Every frame: the keyboard and pad while the view is open, then a rebuild when marked.
        internal static void Tick()
        {
            if (!IsOpen) return;
            // A key capture (the controls rows) holds the keyboard.
            SettingsModel.SettingsKey key = Keybinds.CaptureOwnsInput ? SettingsModel.SettingsKey.None : ReadKey();
            if (key != SettingsModel.SettingsKey.None && _tab == SettingsTab)
                SettingsModel.DispatchKey(key, _subTab, SettingsModel.SubTabHomes.Length,
                    SwitchSubTab, MoveFocus, StepFocused, Activate, TogglePin);
            TickQueues();
            if (Dirty && IsOpen) Rebuild();
        }

        private static SettingsModel.SettingsKey ReadKey()
        {
            if (Input.GetKeyDown(KeyCode.Tab))
                return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)
                    ? SettingsModel.SettingsKey.ShiftTab : SettingsModel.SettingsKey.Tab;
            if (Input.GetKeyDown(KeyCode.UpArrow)) return SettingsModel.SettingsKey.Up;
            if (Input.GetKeyDown(KeyCode.DownArrow)) return SettingsModel.SettingsKey.Down;
            if (Input.GetKeyDown(KeyCode.LeftArrow)) return SettingsModel.SettingsKey.Left;
            if (Input.GetKeyDown(KeyCode.RightArrow)) return SettingsModel.SettingsKey.Right;
            if (Input.GetKeyDown(KeyCode.Return)) return SettingsModel.SettingsKey.Enter;
            if (Input.GetKeyDown(KeyCode.Space)) return SettingsModel.SettingsKey.Space;
            if (Input.GetKeyDown(KeyCode.P)) return SettingsModel.SettingsKey.Pin;
            return SettingsModel.PadKey(
                Input.GetKeyDown(KeyCode.JoystickButton0 + SettingsModel.PadPrevTabButton),
                Input.GetKeyDown(KeyCode.JoystickButton0 + SettingsModel.PadNextTabButton),
                Input.GetKeyDown(KeyCode.JoystickButton0 + SettingsModel.PadActivateButton));
        }

        private static void SwitchSubTab(int index)
        {
            _subTab = index;
            _focus = 0;
            _pinned = null;
            MarkDirty();
        }

        private static void MoveFocus(int delta)
        {
            _focus = Mathf.Clamp(_focus + delta, 0, System.Math.Max(0, _shown.Count - 1));
            MarkDirty();
        }

        private static void StepFocused(int delta)
        {
            string key = FocusedKey;
            if (key == null || !Bindings.TryGetValue(key, out Binding b) || b.Step == null) return;
            b.Step(delta);
            _changed.Add(key);
            Plugin.Log.LogInfo("[SETTINGS] " + key + " = " + RowValue(key));
            MarkDirty();
        }

        private static void Activate(SettingsModel.SettingsActivation source)
        {
            string key = FocusedKey;
            SettingsDescriptor d = Row(key);
            if (d == null || !SettingsModel.ActivationAccepts(d.Kind, source)) return;
            if (Bindings.TryGetValue(key, out Binding b) && b.Activate != null)
            {
                b.Activate();
                _changed.Add(key);
                Plugin.Log.LogInfo("[SETTINGS] " + key + " pressed" + (RowValue(key) != null ? ": " + RowValue(key) : ""));
            }
            else Plugin.Log.LogInfo("[SETTINGS] " + key + ": nothing to do in this build");
            MarkDirty();
        }

        // The pinned row shows its help under it.
        private static void TogglePin()
        {
            string key = FocusedKey;
            _pinned = _pinned == key ? null : key;
            MarkDirty();
        }

        // A click focuses the row, then activates it as the explicit accept does, or steps a
        // row that takes no activation (a switch flips).
        private static void Click(int row)
        {
            _focus = row;
            SettingsDescriptor d = Row(_shown[row]);
            if (SettingsModel.ActivationAccepts(d.Kind, SettingsModel.SettingsActivation.Enter))
                Activate(SettingsModel.SettingsActivation.Enter);
            else StepFocused(1);
        }

        // Puts the open sub-tab's bulk-reset rows back to their recommended values; the rows kept
        // out of the reset stay as they are.
        private static string ResetSubTab()
        {
            string home = SettingsModel.SubTabHomes[_subTab];
            List<string> keys = SettingsModel.ResetSet(home);
            int done = 0;
            foreach (string key in keys)
                if (SettingsDescriptorWriters.InvokeReset(key)) done++;
            string line = "reset " + home + ": " + done + " of " + keys.Count + " values";
            Plugin.Log.LogInfo("[SETTINGS] " + line);
            MarkDirty();
            return line;
        }

        // The open sub-tab's rows; rows of one group (the three deletion buttons) show as the
        // group's first row.
        private static void ListRows()
        {
            _shown.Clear();
            string home = SettingsModel.SubTabHomes[_subTab];
            var groups = new HashSet<string>();
            foreach (SettingsDescriptor d in SettingsDescriptors.All.Concat(KeyRows))
                if (d.Home == home && RowVisible(d.Key) && groups.Add(d.RowGroup)) _shown.Add(d.Key);
        }

        private static void Rebuild()
        {
            Dirty = false;
            if (_root == null) return;
            if (_tab == ShopTab) { PaintShop(); return; }
            if (_tab == QueueTab) { PaintQueues(); return; }
            foreach (Transform child in _root.transform) Object.Destroy(child.gameObject);
            ListRows();
            _focus = Mathf.Clamp(_focus, 0, System.Math.Max(0, _shown.Count - 1));

            float left = (Screen.width - RowWidth) / 2f;
            float top = Screen.height - 80f;
            ViewPanel(I18n.Tr("Settings"));

            float tabWidth = RowWidth / SettingsModel.SubTabHomes.Length;
            for (int i = 0; i < SettingsModel.SubTabHomes.Length; i++)
            {
                int index = i;
                string label = SettingsDescriptors.SubTabLabelTr(SettingsModel.SubTabHomes[i]);
                GameObject tab = UIFactory.CreateButton("Tab_" + SettingsModel.SubTabHomes[i], _root.transform, label, 14f, C_TEXT,
                    i == _subTab ? C_FOCUS : C_ROW, () => SwitchSubTab(index), new Vector2(tabWidth - 4f, RowHeight));
                tab.transform.position = new Vector3(left + i * tabWidth, top, 0f);
            }

            float y = top - RowHeight - 16f;
            for (int i = 0; i < _shown.Count; i++)
            {
                int row = i;
                string key = _shown[i];
                GameObject go = UIFactory.CreateButton("Row_" + key, _root.transform, RowText(key), 18f, C_TEXT,
                    i == _focus ? C_FOCUS : C_ROW, () => Click(row), new Vector2(RowWidth, RowHeight));
                go.transform.position = new Vector3(left, y, 0f);
                // The recommendation, at the row's right end.
                string rec = RecommendedLine(key);
                if (rec != null && UIFactory.CreateText("Rec_" + key, _root.transform, rec, 14f, C_TEXT, 0, new Vector2(300f, RowHeight)) is Component recText)
                    recText.transform.position = new Vector3(left + RowWidth - 300f, y, 0f);
                y -= RowHeight + 4f;
                if (key != _pinned) continue;
                string help = SettingsDescriptors.WhenToPressTr(key) ?? SettingsDescriptors.ReasonTr(key);
                // A row kept out of "Reset this tab" says why.
                string kept = SettingsDescriptors.ExclusionReasonTr(key);
                if (kept != null) help = (help == null ? "" : help + " ") + I18n.TrF("Not reset with this tab: {0}", kept);
                object helpText = UIFactory.CreateText("Help_" + key, _root.transform, help ?? "", 14f, C_TEXT, 0, new Vector2(RowWidth, RowHeight));
                if (helpText is Component c) c.transform.position = new Vector3(left, y, 0f);
                y -= RowHeight + 4f;
            }

            GameObject reset = UIFactory.CreateButton("Reset", _root.transform, I18n.Tr("Reset this tab"), 16f, C_TEXT, C_ROW,
                () => ResetSubTab(), new Vector2(220f, RowHeight));
            reset.transform.position = new Vector3(left, 40f, 0f);
            GameObject shop = UIFactory.CreateButton("Shop", _root.transform, I18n.Tr("Shop"), 16f, C_TEXT, C_ROW,
                () => Open(ShopTab), new Vector2(160f, RowHeight));
            shop.transform.position = new Vector3(left + 240f, 40f, 0f);
            GameObject queues = UIFactory.CreateButton("Queues", _root.transform, I18n.Tr("Queues"), 16f, C_TEXT, C_ROW,
                () => Open(QueueTab), new Vector2(160f, RowHeight));
            queues.transform.position = new Vector3(left + 420f, 40f, 0f);
            GameObject close = UIFactory.CreateButton("Close", _root.transform, I18n.Tr("Close"), 16f, C_TEXT, C_ROW,
                Close, new Vector2(160f, RowHeight));
            close.transform.position = new Vector3(left + RowWidth - 160f, 40f, 0f);
        }

        // The keyboard prompts of the character select screen, naming the bound ready key.
        internal static string KeybindJoinPrompt()
        {
            return "PRESS " + Keybinds.Bound(Keybinds.ReadyAction).ToUpperInvariant() + " TO JOIN";
        }

        internal static string KeybindReadyPrompt()
        {
            return "PRESS " + Keybinds.Bound(Keybinds.ReadyAction).ToUpperInvariant() + " TO READY";
        }
    }
}
