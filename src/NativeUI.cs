namespace CompetitiveRounds
{
    // The mod's own menu: whether it is open, and whether its view must be rebuilt.
    internal static class NativeUI
    {
        internal static bool IsOpen { get; private set; }
        internal static bool Dirty { get; private set; }

        internal static void MarkDirty()
        {
            Dirty = true;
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
