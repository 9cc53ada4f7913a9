/*
 * Postfix on ArtHandler.Awake that writes one log line per art entry, giving the name of the
 * object in its "profile" field, then re-applies the chromatic aberration and bloom strength
 * settings. The logging sits in its own try, so a failure there never stops the two Apply calls.
 */
using BepInEx.Configuration;
using HarmonyLib;
namespace CompetitiveRounds
{
    // Logs each ArtInstance's background profile name on every ArtHandler.Awake, so the
    // exact names land in BepInEx/LogOutput.log, then re-applies the map post-processing
    // settings for the map that has just been loaded.
    [HarmonyPatch(typeof(ArtHandler), "Awake")]
    internal class ArtHandlerAwakePatch
    {
        private static void Postfix(ArtHandler __instance)
        {
            try
            {
                if (__instance.arts == null) return;
                // The public instance field is looked up by name; if it is not found, every entry
                // logs "<no profile>" instead of failing.
                System.Reflection.FieldInfo profileField = typeof(ArtInstance).GetField(
                    "profile",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                for (int i = 0; i < __instance.arts.Length; i++)
                {
                    ArtInstance art = __instance.arts[i];
                    if (art == null) continue;
                    object prof = profileField != null ? profileField.GetValue(art) : null;
                    string name = "<no profile>";
                    UnityEngine.Object uObj = prof as UnityEngine.Object;
                    // The cast to object makes this a plain reference check that skips Unity's
                    // overloaded null comparison, so any non-null profile that is a
                    // UnityEngine.Object has its name read.
                    if ((object)uObj != null) name = uObj.name;
                    Plugin.Log.LogInfo("[MAPCOLOR] arts[" + i + "] profile.name = '" + name + "'");
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[MAPCOLOR] Awake log failed: " + e.Message);
            }
            // Each Apply has its own empty catch, so a throw from the first still lets the second
            // run.
            try { MapPhysicalColorPatch.ChromaticAberrationSetting.Apply(); } catch { }
            try { MapPhysicalColorPatch.BloomStrengthSetting.Apply(); } catch { }
        }
    }
}
