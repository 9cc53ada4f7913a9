/*
 * Drives the overlay through simulated keys and engine time, then checks the TextMeshPro texts in
 * the scene, the GUI drawings of the frame and the log. Toasts and the room-rules strip share one
 * top band: each strip sits below the ones above it and moves up when they expire. Open state,
 * notification switches and key bindings are static, so tests close the overlay or reset them
 * afterwards.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace CompetitiveRounds.Tests
{
    // The overlay: F5 opens and closes the mod's menu; toasts are drawn as stacked top strips
    // for their time.
    public class OverlayTests
    {
        /// <summary>
        /// Reads every TextMeshProUGUI that FindObjectsOfType returns, so menu text counts as shown
        /// only while those objects are active.
        /// </summary>
        private static string[] MenuTexts() =>
            Object.FindObjectsOfType<TMPro.TextMeshProUGUI>().Select(t => t.text).ToArray();

        [Fact]
        public void F5OpensTheSettingsViewAndClosesIt()
        {
            World.Reset();
            NativeUI.Close();
            // A single F5 press and one step open the settings view.
            Input.PressKey(KeyCode.F5);
            EngineLoop.Step();
            Assert.True(NativeUI.IsOpen);
            Assert.Contains("Block debug: OFF", MenuTexts());
            Assert.Contains("In game", MenuTexts());

            Input.PressKey(KeyCode.F5);
            EngineLoop.Step();
            Assert.False(NativeUI.IsOpen);
            // After closing, no active menu text remains.
            Assert.DoesNotContain("Block debug: OFF", MenuTexts());
        }

        [Fact]
        public void NotificationsStackAsTopStripsAndGoAfterTheirTime()
        {
            World.Reset();
            EngineLoop.Run(10f); // earlier tests' toasts run out
            // A plain toast lasting 1 s and a critical one lasting 2 s.
            CompetitiveUI.ShowNotification("first toast", Color.white, 1f);
            CompetitiveUI.ShowNotificationCritical("second toast", Color.white, 2f);
            EngineLoop.Step();
            GUI.Drawing first = Assert.Single(GUI.Drawn, d => d.text == "first toast");
            GUI.Drawing second = Assert.Single(GUI.Drawn, d => d.text == "second toast");
            Assert.Equal(0f, first.rect.y);
            // The first strip sits at 0, and the second sits one 28-pixel strip plus
            // TopStripBand.Gap below it.
            Assert.Equal(28f + TopStripBand.Gap, second.rect.y);

            EngineLoop.Run(1.1f);
            Assert.DoesNotContain(GUI.Drawn, d => d.text == "first toast");
            // Once the 1 s toast is gone, the 2 s one moves up to 0 and lasts about another
            // second.
            Assert.Equal(0f, Assert.Single(GUI.Drawn, d => d.text == "second toast").rect.y);
            EngineLoop.Run(1f);
            Assert.DoesNotContain(GUI.Drawn, d => d.text == "second toast");
        }

        [Fact]
        public void WithNotificationsOffOnlyCriticalOnesShow()
        {
            World.Reset();
            // With notifications off, the plain toast is only logged, while the critical one is
            // drawn anyway.
            NativeUI.SetShowNotifications(false);
            try
            {
                CompetitiveUI.ShowNotification("plain", Color.white, 1f);
                CompetitiveUI.ShowNotificationCritical("critical", Color.white, 1f);
                EngineLoop.Step();
                Assert.DoesNotContain(GUI.Drawn, d => d.text == "plain");
                Assert.Contains(GUI.Drawn, d => d.text == "critical");
                Assert.Contains("[NOTIFY] plain (notifications off)", Host.Log);
            }
            finally
            {
                // Turns notifications back on and lets the critical toast run out.
                NativeUI.SetShowNotifications(true);
                EngineLoop.Run(1.1f);
            }
        }

        [Fact]
        public void AKeyReboundInTheControlsSubTabOpensTheOverlay()
        {
            // Every press goes through SettingsTests.Press.
            void Press(KeyCode key) => SettingsTests.Press(key);
            World.Reset();
            NativeUI.Close();
            Press(KeyCode.F5);
            try
            {
                // Controls is the last sub-tab; its first row is the overlay's action.
                Input.HoldKey(KeyCode.LeftShift, true);
                Press(KeyCode.Tab);
                Input.HoldKey(KeyCode.LeftShift, false);
                Assert.Contains("Controls", MenuTexts());
                // The first row has focus as Key0.
                Assert.Equal("Key0", NativeUI.FocusedKey);
                // Return starts listening; the next key, K, becomes action 0 and is logged, while
                // the menu stays open.
                Press(KeyCode.Return);
                Assert.Contains("Open the menu (besides F5): press a key", MenuTexts());
                Press(KeyCode.K);
                Assert.True(NativeUI.IsOpen);
                Assert.Equal("K", Keybinds.Bound(0));
                EngineLoop.Step();
                Assert.Contains("Open the menu (besides F5): K", MenuTexts());
                Assert.Contains("[KEYBIND] Action0 = K", Host.Log);

                // After F5 closes the menu, K opens it again as the bound action.
                Press(KeyCode.F5);
                Assert.False(NativeUI.IsOpen);
                Press(KeyCode.K);
                Assert.True(NativeUI.IsOpen);
            }
            finally
            {
                // Clears the binding in the config so K opens nothing in later tests.
                Plugin.ConfigFileForLevers.Bind("Keybinds", "Action0", "").Value = "";
                NativeUI.Close();
            }
        }

        // The map's name and a room's rules other than the defaults are top strips.
        [Fact]
        public void TheMapToastAndTheRoomsRulesAreDrawnAsTopStrips()
        {
            World.Reset();
            EngineLoop.Run(10f); // earlier tests' toasts run out
            try
            {
                // The rule string in the room's properties differs from the defaults, and its
                // strip reads "Friendly fire off, same cards"; LatchOnJoin takes the room that
                // EnterRoom returns.
                RoomRules.LatchOnJoin(Photon.Pun.PhotonHost.EnterRoom("rules_strip", new ExitGames.Client.Photon.Hashtable { { RoomRules.Prop, "ff=0;sc=1" } }), "fighter");
                MapColorState.ShowToast("Map A");
                EngineLoop.Step();
                // The map toast takes the top place and the rules strip the next.
                Assert.Equal(0f, Assert.Single(GUI.Drawn, d => d.text == "Map A").rect.y);
                Assert.Equal(28f + TopStripBand.Gap, Assert.Single(GUI.Drawn, d => d.text == "Friendly fire off, same cards").rect.y);
                // Region ping: in a room, the region and the ping.
                Assert.Contains(GUI.Drawn, d => d.text.EndsWith(" ms"));

                // After 3 s the map toast is gone and the rules strip moves up; the strip itself
                // lasts until World.Reset, which is checked after the finally.
                EngineLoop.Run(3f);
                Assert.DoesNotContain(GUI.Drawn, d => d.text == "Map A");
                Assert.Equal(0f, Assert.Single(GUI.Drawn, d => d.text == "Friendly fire off, same cards").rect.y);
            }
            finally { World.Reset(); }
            Assert.DoesNotContain(GUI.Drawn, d => d.text == "Friendly fire off, same cards");
        }

        [Fact]
        public void AnOpenMenuWithNoInputClosesAfterFiveMinutes()
        {
            World.Reset();
            NativeUI.Open(NativeUI.SettingsTab);
            // Runs in 1 s steps to 10 s before the idle limit, then a key press restarts the
            // count. The next 20 s pass the first deadline with the menu still open, and a full
            // IdleSeconds without input closes it.
            EngineLoop.Run(OverlayIdleClose.IdleSeconds - 10f, 1f);
            Input.PressKey(KeyCode.DownArrow);
            EngineLoop.Run(20f, 1f);
            Assert.True(NativeUI.IsOpen);
            EngineLoop.Run(OverlayIdleClose.IdleSeconds, 1f);
            Assert.False(NativeUI.IsOpen);
        }
    }
}
