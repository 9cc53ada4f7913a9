using System;

namespace CompetitiveRounds
{
    // Rules for the prompts that name a key.
    internal static class KeybindRules
    {
        internal const string VanillaReadyKey = "Space";

        // The game's keyboard prompts say SPACE, so they need the mod's text only when the ready
        // action is bound to another key.
        internal static bool ShouldOverrideReadyPrompt(string bound)
        {
            return !string.IsNullOrEmpty(bound) && !string.Equals(bound, VanillaReadyKey, StringComparison.OrdinalIgnoreCase);
        }

        // A taken seat is a keyboard surface when its player types on a keyboard. An empty seat
        // shows the game's keyboard join text (it names SPACE); a face of null means the label
        // already carries the mod's text, so it stays a keyboard surface.
        internal static bool PromptSurfaceIsKeyboard(bool inActive, bool keyboardSeat, string face)
        {
            if (inActive) return keyboardSeat;
            return face == null || face.IndexOf("SPACE", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
