/*
 * Drives the settings view through the main menu, the simulated keyboard and the NativeUI Dev
 * helpers. It checks what each action writes to the config file, the row labels it shows and the
 * notifications it draws. It then unit-tests the pure SettingsModel functions behind the view:
 * sub-tab lookup, label splitting, activation and key dispatch. Rows, hints and help are found by
 * GameObject name ("Row_"+key+"Text", "Rec_", "Help_"), so a renamed object makes a lookup return
 * null. Settings persist through the config, so each view test restores what it changed in
 * finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

namespace CompetitiveRounds.Tests
{
    // The settings view: opened from the main menu's entry, driven by the keyboard, reset by
    // sub-tab; then the SettingsModel rules it rests on.
    public class SettingsTests
    {
        /// <summary>
        /// Reads the plugin's config file from disk on every access, so it shows what was last
        /// saved.
        /// </summary>
        private static string Cfg => File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg"));

        // The label a settings row shows now, null when the row is not on screen.
        internal static string RowText(string key) => Text("Row_" + key + "Text");

        // A text of the view by its object's name, null when it is not on screen.
        private static string Text(string name) =>
            UnityEngine.Object.FindObjectsOfType<TMPro.TextMeshProUGUI>().FirstOrDefault(t => t.gameObject.name == name)?.text;

        /// <summary>
        /// One step after each press lets the view handle the key before the next assertion.
        /// </summary>
        internal static void Press(KeyCode key)
        {
            Input.PressKey(key);
            EngineLoop.Step();
        }

        [Fact]
        public void TheMainMenuEntryOpensTheViewAndTheKeyboardFlipsASwitchIntoTheConfig()
        {
            World.Reset();
            // Closes any view a previous test left open, so the click below is what opens it.
            NativeUI.Close();
            var menu = new GameObject("MainMenu").AddComponent<MainMenuHandler>();
            try
            {
                EngineLoop.Step();
                var entry = (RectTransform)menu.transform.Find("CompetitiveRounds_MenuEntry");
                // Clicks at the entry's position offset by half its size on each axis.
                Input.Click(entry.position + new Vector3(entry.sizeDelta.x / 2f, entry.sizeDelta.y / 2f, 0f));
                EngineLoop.Step();
                Assert.True(NativeUI.IsOpen);

                // Chat & mail is the second sub-tab; Notifications is its sixth row.
                Press(KeyCode.Tab);
                // Down five times from the first row of the second sub-tab reaches its sixth row,
                // "SNT".
                for (int i = 0; i < 5; i++) Press(KeyCode.DownArrow);
                Assert.Equal("SNT", NativeUI.FocusedKey);
                // Left turns the focused switch off. The change is saved to the config at once, as
                // the next assertion reads the file.
                Press(KeyCode.LeftArrow);
                Assert.Contains("ShowNotifications = false", Cfg);
                Assert.Equal("Notifications: OFF", RowText("SNT"));
                // A notification raised while notifications are off must never reach the drawn
                // GUI.
                CompetitiveUI.ShowNotification("while off", Color.white, 1f);
                EngineLoop.Step();
                Assert.DoesNotContain(GUI.Drawn, d => d.text == "while off");
            }
            finally
            {
                // Turns notifications back on so later tests can see them.
                NativeUI.SetShowNotifications(true);
                NativeUI.Close();
                UnityEngine.Object.Destroy(menu.gameObject);
            }
        }

        [Fact]
        public void ResetRestoresTheSubTabsBulkRowsAndLeavesTheOthers()
        {
            World.Reset();
            NativeUI.DevOpenTab(NativeUI.SettingsTab, -1f, "visuals");
            // Three settings are moved off their defaults. Only the first two belong to the
            // visuals sub-tab's bulk reset.
            PlayerEffectCosmetic.SetAnimatedCosmetics(false);
            MapPhysicalColorPatch.BloomStrengthSetting.Set("Off");
            AvatarDefaults.SetAuto(false);
            try
            {
                // The reset reports how many of the sub-tab's values it restored.
                Assert.Equal("reset visuals: 9 of 9 values", NativeUI.DevPressButton("reset"));
                Assert.True(PlayerEffectCosmetic.Animated);
                Assert.Equal("Full", MapPhysicalColorPatch.BloomStrengthSetting.Value);
                // AvatarAutoSwitch stays false, so the reset left a setting outside its rows
                // alone.
                Assert.False(Plugin.AvatarAutoSwitch.Value);
                EngineLoop.Step();
                Assert.Equal("Animated cosmetics: ON", RowText("SAnimCos"));
            }
            finally
            {
                // Restores avatar auto-switching, which the reset deliberately did not touch.
                AvatarDefaults.SetAuto(true);
                NativeUI.Close();
            }
        }

        [Fact]
        public void ARowShowsItsRecommendedValueAndPinnedWhyItIsKeptOutOfTheReset()
        {
            World.Reset();
            // 60 seconds differs from the recommended 25, so the row gets a "Rec_" hint.
            Plugin.SetChatOverlaySeconds(60f);
            NativeUI.DevOpenTab(NativeUI.SettingsTab, -1f, "SChatTtl");
            try
            {
                Assert.Equal("Chat in game: 60 S", RowText("SChatTtl"));
                Assert.Equal("Recommended: 25 S", Text("Rec_SChatTtl"));
                // A row already at its recommended value shows no hint.
                Assert.Null(Text("Rec_SNT"));
                // Reset brings the chat time back to 25, so its hint disappears after the next
                // step.
                NativeUI.DevPressButton("reset");
                EngineLoop.Step();
                Assert.Null(Text("Rec_SChatTtl"));

                NativeUI.DevOpenTab(NativeUI.SettingsTab, -1f, "SCT");
                // P on the pinned consent row opens its help, which states why reset skips it.
                Press(KeyCode.P);
                Assert.Contains("Not reset with this tab: consent is the player's own decision, never bulk-written", Text("Help_SCT"));
            }
            finally
            {
                // Puts the chat time back to its recommended 25 seconds for other tests.
                Plugin.SetChatOverlaySeconds(25f);
                NativeUI.Close();
            }
        }

        [Fact]
        public void ThePerformanceDisclosureShowsThePatchRowsAndCountsTheOnes()
        {
            World.Reset();
            NativeUI.DevOpenTab(NativeUI.SettingsTab, -1f, "perf");
            try
            {
                // Patch rows stay hidden until the header is pressed. The header counts enabled
                // patches out of 7.
                Assert.Null(RowText("SPerf_Stun"));
                Assert.Equal("Performance patches: 6/7", RowText("SPerfH"));
                NativeUI.DevPressButton("SPerfH");
                EngineLoop.Step();
                Assert.NotNull(RowText("SPerf_Stun"));
                // Pressing the Stun row turns that patch off, and the header count drops from 6/7
                // to 5/7.
                NativeUI.DevPressButton("SPerf_Stun");
                Assert.False(Plugin.PerfStunPlayerNullGuard.Value);
                EngineLoop.Step();
                Assert.Equal("Performance patches: 5/7", RowText("SPerfH"));
            }
            finally
            {
                // Turns the Stun patch back on and presses the header again to collapse the rows.
                PerfPatches.SetPatch("Stun", true);
                NativeUI.DevPressButton("SPerfH");
                NativeUI.Close();
            }
        }

        [Fact]
        public void SubTabIndexTakesHomesAndBodiesInAnyCase()
        {
            // Lookup ignores case and accepts both a home name and a "sub" form. An unknown name
            // or null gives -1.
            Assert.Equal(1, SettingsModel.SubTabIndex("CHATMAIL"));
            Assert.Equal(4, SettingsModel.SubTabIndex("subperf"));
            Assert.Equal(-1, SettingsModel.SubTabIndex("shop"));
            Assert.Equal(-1, SettingsModel.SubTabIndex(null));
        }

        [Fact]
        public void SplitSettingLabelSplitsAtTheFirstColonOutsideATag()
        {
            // The colon inside the tag is skipped. The value keeps its own colon, as "5:1".
            Assert.True(SettingsModel.SplitSettingLabel("<color=#fff:a>Volume</color>: 5:1", out string label, out string value));
            Assert.Equal("<color=#fff:a>Volume</color>", label);
            Assert.Equal("5:1", value);
            // Text without a colon is refused, with an empty label and the whole text as the
            // value.
            Assert.False(SettingsModel.SplitSettingLabel("Leave every queue", out label, out value));
            Assert.Equal(("", "Leave every queue"), (label, value));
            // StripTags removes complete tags and leaves a lone unmatched "<" in place.
            Assert.Equal("a<b", SettingsModel.StripTags("a<b<i>"));
        }

        [Fact]
        public void ActivationAcceptsDestructiveRowsOnlyOnEnter()
        {
            // A destructive row accepts only Enter. A dropdown accepts Space, and a switch does
            // not accept Enter.
            Assert.True(SettingsModel.ActivationAccepts("DESTRUCTIVE", SettingsModel.SettingsActivation.Enter));
            Assert.False(SettingsModel.ActivationAccepts("DESTRUCTIVE", SettingsModel.SettingsActivation.Pad));
            Assert.True(SettingsModel.ActivationAccepts("DROPDOWN", SettingsModel.SettingsActivation.Space));
            Assert.False(SettingsModel.ActivationAccepts("SWITCH", SettingsModel.SettingsActivation.Enter));
        }

        [Fact]
        public void DispatchKeyWrapsSubTabsAndIgnoresAnEmptyBar()
        {
            var got = new List<string>();
            // Each callback records its kind and argument, so the list shows which action each key
            // produced.
            void Dispatch(SettingsModel.SettingsKey key, int sub, int tabs) => SettingsModel.DispatchKey(key, sub, tabs,
                t => got.Add("tab" + t), f => got.Add("focus" + f), s => got.Add("step" + s), a => got.Add("act" + a), () => got.Add("pin"));
            // ShiftTab from sub-tab 0 of 8 wraps to 7, and Tab from 7 wraps to 0. With zero tabs,
            // Tab does nothing.
            Dispatch(SettingsModel.SettingsKey.ShiftTab, 0, 8);
            Dispatch(SettingsModel.SettingsKey.Tab, 7, 8);
            Dispatch(SettingsModel.SettingsKey.Tab, 0, 0);
            Dispatch(SettingsModel.SettingsKey.PadActivate, 0, 8);
            Assert.Equal(new[] { "tab7", "tab0", "actPad" }, got);
            // The pad flags (true, true, true) resolve to ShiftTab.
            Assert.Equal(SettingsModel.SettingsKey.ShiftTab, SettingsModel.PadKey(true, true, true));
        }
    }
}
