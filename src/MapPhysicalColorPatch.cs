/*
 * Applies the bloom, chromatic aberration, lighting and shadow settings to every loaded art's
 * post-processing profile and child lights. Each setter stores its config value and then
 * reapplies. Each Apply records the value it first sees on an object through Keep, so a setting
 * scales or gates that recorded value rather than one it already changed. QueueTint defers all
 * three Applies by a frame, and an epoch counter lets only the newest request run.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace CompetitiveRounds
{
    // The map's post-processing and render settings the settings menu writes; each value lives in
    // its config entry and is applied to the loaded arts' profiles and lights. The values an art
    // shipped with are kept the first time it is touched, so a setting scales the art's own value
    // and the vanilla backdrop can come back.
    internal static class MapPhysicalColorPatch
    {
        /// <summary>
        /// Entries are never removed; a destroyed object compares equal to null and is skipped on
        /// restore.
        /// </summary>
        private static readonly Dictionary<Object, float> VanillaIntensity = new Dictionary<Object, float>();
        /// <summary>
        /// Shared by effects and lights, which is why the key type is Object rather than one
        /// component type.
        /// </summary>
        private static readonly Dictionary<Object, bool> VanillaActive = new Dictionary<Object, bool>();
        private static readonly Dictionary<Light, LightShadows> VanillaShadows = new Dictionary<Light, LightShadows>();
        /// <summary>
        /// Raised by each QueueTint and by SupersedePendingTints; a waiting coroutine that finds a
        /// different value exits.
        /// </summary>
        private static int _tintEpoch;

        internal static class BloomStrengthSetting
        {
            internal static readonly string[] Levels = { "Full", "Half", "Off" };

            internal static string Value => Plugin.BloomStrength.Value;

            // An unknown level is stored as Full.
            internal static void Set(string level)
            {
                // A level outside Levels, such as "Quarter", is stored as "Full".
                Plugin.BloomStrength.Value = System.Array.IndexOf(Levels, level) >= 0 ? level : Levels[0];
                Apply();
            }

            internal static void Apply()
            {
                // With "Half" and a recorded intensity of 4, the bloom gets 4 × 0.5 = 2.
                float factor = Value == "Off" ? 0f : Value == "Half" ? 0.5f : 1f;
                foreach (Bloom bloom in Effects<Bloom>())
                {
                    bloom.intensity.value = Keep(VanillaIntensity, bloom, bloom.intensity.value) * factor;
                    // Off disables the bloom without losing its recorded flag, so a later Full
                    // turns it back on only if it started active.
                    bloom.active = Keep(VanillaActive, bloom, bloom.active) && factor > 0f;
                }
            }
        }

        internal static class ChromaticAberrationSetting
        {
            internal static bool Value => Plugin.ChromaticAberration.Value;

            internal static void Set(bool on)
            {
                Plugin.ChromaticAberration.Value = on;
                Apply();
            }

            internal static void Apply()
            {
                foreach (ChromaticAberration ca in Effects<ChromaticAberration>())
                    ca.active = Keep(VanillaActive, ca, ca.active) && Value;
            }
        }

        internal static class RenderPerfSettings
        {
            internal static void SetLighting(bool on)
            {
                Plugin.MapLighting.Value = on;
                Apply();
            }

            internal static void SetShadows(bool on)
            {
                Plugin.MapShadows.Value = on;
                Apply();
            }

            internal static void Apply()
            {
                foreach (Light light in Lights())
                {
                    light.enabled = Keep(VanillaActive, light, light.enabled) && Plugin.MapLighting.Value;
                    // With shadows on, the light gets the shadow mode recorded for it; with
                    // shadows off it gets None.
                    light.shadows = Plugin.MapShadows.Value ? Keep(VanillaShadows, light, light.shadows) : LightShadows.None;
                }
            }
        }

        // A new art takes the settings on the next frame, once its objects have run their own
        // OnEnable; a newer art or the end of a spectator session supersedes a tint still waiting.
        internal static void QueueTint(string map)
        {
            // If two requests come in the same frame with epochs 5 and 6, the coroutine for 5 sees
            // 6 and stops, so only the later map is tinted and logged.
            int epoch = ++_tintEpoch;
            Plugin.Instance.StartCoroutine(TintNextFrame(epoch, map));
        }

        private static IEnumerator TintNextFrame(int epoch, string map)
        {
            // Waits one frame before applying.
            yield return null;
            if (epoch != _tintEpoch) yield break;
            BloomStrengthSetting.Apply();
            ChromaticAberrationSetting.Apply();
            RenderPerfSettings.Apply();
            Plugin.Log.LogInfo("[MAPCOLOR] '" + map + "' tinted: bloom " + BloomStrengthSetting.Value + ", chromatic aberration " + (ChromaticAberrationSetting.Value ? "on" : "off")
                + ", lighting " + (Plugin.MapLighting.Value ? "on" : "off") + ", shadows " + (Plugin.MapShadows.Value ? "on" : "off"));
        }

        internal static void SupersedePendingTints()
        {
            _tintEpoch++;
        }

        // Every touched profile and light still loaded gets the values its art shipped with.
        internal static void RestoreVanillaBackdrop(string reason)
        {
            foreach (KeyValuePair<Object, float> kv in VanillaIntensity)
                if (kv.Key != null) ((Bloom)kv.Key).intensity.value = kv.Value;
            foreach (KeyValuePair<Object, bool> kv in VanillaActive)
            {
                if (kv.Key == null) continue;
                // Effects restore their active flag, and lights restore their enabled flag.
                if (kv.Key is PostProcessEffectSettings fx) fx.active = kv.Value;
                else if (kv.Key is Light light) light.enabled = kv.Value;
            }
            foreach (KeyValuePair<Light, LightShadows> kv in VanillaShadows)
                if (kv.Key != null) kv.Key.shadows = kv.Value;
            Plugin.Log.LogInfo("[MAPCOLOR] vanilla backdrop restored (" + reason + ")");
        }

        private static T Keep<K, T>(Dictionary<K, T> vanilla, K key, T now)
        {
            // Records now only on first sight, and later calls ignore now. If a bloom starts at 3
            // and Half sets it to 1.5, a later Full still reads 3 rather than 1.5.
            if (!vanilla.TryGetValue(key, out T v)) vanilla[key] = v = now;
            return v;
        }

        private static IEnumerable<T> Effects<T>() where T : PostProcessEffectSettings
        {
            ArtHandler handler = ArtHandler.instance;
            // With no handler or no art list this yields nothing, and each Apply does nothing.
            if (handler == null || handler.arts == null) yield break;
            foreach (ArtInstance art in handler.arts)
                if (art != null && art.profile != null && art.profile.TryGetSettings(out T fx)) yield return fx;
        }

        private static IEnumerable<Light> Lights()
        {
            ArtHandler handler = ArtHandler.instance;
            if (handler == null || handler.arts == null) yield break;
            // Passing true to GetComponentsInChildren includes inactive children, so lights that
            // were turned off are still found and can be turned back on.
            foreach (ArtInstance art in handler.arts)
                if (art != null && art.parent != null)
                    foreach (Light light in art.parent.GetComponentsInChildren<Light>(true)) yield return light;
        }
    }
}
