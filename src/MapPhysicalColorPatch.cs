namespace CompetitiveRounds
{
    // The map's post-processing and render settings the settings menu writes; each value lives in
    // its config entry, where the map's colour work reads it.
    internal static class MapPhysicalColorPatch
    {
        internal static class BloomStrengthSetting
        {
            internal static readonly string[] Levels = { "Full", "Half", "Off" };

            internal static string Value => Plugin.BloomStrength.Value;

            // An unknown level is stored as Full.
            internal static void Set(string level)
            {
                Plugin.BloomStrength.Value = System.Array.IndexOf(Levels, level) >= 0 ? level : Levels[0];
            }
        }

        internal static class ChromaticAberrationSetting
        {
            internal static bool Value => Plugin.ChromaticAberration.Value;

            internal static void Set(bool on)
            {
                Plugin.ChromaticAberration.Value = on;
            }
        }

        internal static class RenderPerfSettings
        {
            internal static void SetLighting(bool on)
            {
                Plugin.MapLighting.Value = on;
            }

            internal static void SetShadows(bool on)
            {
                Plugin.MapShadows.Value = on;
            }
        }
    }
}
