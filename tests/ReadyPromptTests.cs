/*
 * Checks that a character-selection seat's join and ready prompts name the key bound to
 * Keybinds/Action13. When that binding is Space again, the seat returns to the game's own
 * localized text. The file also checks the KeybindRules predicates behind that choice. Label
 * attaches a UILocalizedString to each TextMeshPro text, so the game's localization supplies the
 * starting text that the override then replaces.
 */
using UnityEngine;
using Xunit;

namespace CompetitiveRounds.Tests
{
    // The keyboard join and ready prompts name the key the ready action is bound to.
    public class ReadyPromptTests
    {
        private static TMPro.TextMeshProUGUI Label(GameObject parent, string name, string reference)
        {
            var go = new GameObject(name);
            go.transform.parent = parent.transform;
            var text = go.AddComponent<TMPro.TextMeshProUGUI>();
            var localized = go.AddComponent<UILocalizedString>();
            localized.m_text = text;
            localized.SetReference(reference);
            return text;
        }

        private static CharacterSelectionInstance Seat(out TMPro.TextMeshProUGUI join, out TMPro.TextMeshProUGUI ready)
        {
            var go = new GameObject("Seat");
            CharacterSelectionInstance seat = go.AddComponent<CharacterSelectionInstance>();
            seat.joinObj = new GameObject("Join");
            seat.joinObj.transform.parent = go.transform;
            seat.getReadyObj = new GameObject("Ready");
            seat.getReadyObj.transform.parent = go.transform;
            join = Label(seat.joinObj, "JoinText", "PRESS SPACE TO JOIN");
            // The ready label starts on the seat's own "space" reference, which the last assertion
            // expects to see restored.
            ready = Label(seat.getReadyObj, "ReadyText", seat.m_localizedReadySpace);
            return seat;
        }

        private static Player KeyboardPlayer()
        {
            Player p = World.Fighter(World.Local, 1001);
            p.data.input = p.gameObject.AddComponent<GeneralInput>();
            return p;
        }

        [Fact]
        public void KeyboardPromptsShowTheReboundKeyAndGoBackToVanillaWhenReady()
        {
            World.Reset();
            // Bind returns the live config entry, so setting Value changes the binding at once.
            // The finally block puts Space back so other tests see the default.
            var key = Plugin.ConfigFileForLevers.Bind("Keybinds", "Action13", "Space");
            key.Value = "K";
            try
            {
                CharacterSelectionInstance seat = Seat(out TMPro.TextMeshProUGUI join, out TMPro.TextMeshProUGUI ready);
                // ResetMenu rewrites the join text, and it already uses the rebound key.
                seat.ResetMenu();
                Assert.Equal("PRESS K TO JOIN", join.text);

                seat.StartPicking(KeyboardPlayer());
                Assert.Equal("PRESS K TO READY", ready.text);
                seat.ReadyUp();
                // Once ready, the label shows the game's plain ready string rather than a key
                // prompt.
                Assert.Equal(seat.m_localizedReady, ready.text);

                // Back on the game's own key, the mod's text goes and vanilla's comes back.
                key.Value = "Space";
                // After the binding goes back to Space, RefreshAll re-applies the prompts. The
                // override then steps aside and the vanilla localized text reappears.
                seat.ReadyUp();
                ReadyPromptPatches.RefreshAll();
                Assert.Equal(seat.m_localizedReadySpace, ready.text);
            }
            finally { key.Value = "Space"; }
        }

        [Fact]
        public void KeyboardSurfaceRules()
        {
            // Only a non-space key overrides the prompt. "space" in lower case is still treated as
            // Space, and an empty binding never overrides.
            Assert.True(KeybindRules.ShouldOverrideReadyPrompt("K"));
            Assert.False(KeybindRules.ShouldOverrideReadyPrompt("space"));
            Assert.False(KeybindRules.ShouldOverrideReadyPrompt(""));
            // With the first flag true the surface is never keyboard. Otherwise a "SPACE" prompt
            // or a null text counts as keyboard, and "PRESS A" does not.
            Assert.False(KeybindRules.PromptSurfaceIsKeyboard(true, false, "PRESS SPACE TO JOIN"));
            Assert.True(KeybindRules.PromptSurfaceIsKeyboard(false, false, "PRESS SPACE TO JOIN"));
            Assert.False(KeybindRules.PromptSurfaceIsKeyboard(false, false, "PRESS A TO JOIN"));
            Assert.True(KeybindRules.PromptSurfaceIsKeyboard(false, false, null));
        }
    }
}
