/*
 * Recolours a card-pick visualizer after it spawns. RetintAfterChildrenSpawn waits for the
 * visualizer's children, then picks a target colour from the picker's published hex or from the
 * picker's team. It rewrites sprite, particle and skin-field colours that sit near a team colour,
 * then makes sure the body's particle system plays. Team colours come from the game's skin data
 * through reflection, are read once by TryResolveTeamColors, and are cached in static fields that
 * every call shares, with built-in fallbacks. IsCloseHue decides which colours count as
 * team-coloured, and ColorSat rejects near-grey resolved colours.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace CompetitiveRounds
{
    // Recolours the card-pick visualizer body to the picker's colour: the picker's
    // published cr_pcolor_color when present, otherwise the picker's team colour.
    internal static class CardPickBodyTinter
    {
        /// <summary>
        /// These are the fallback colours used until a resolved game colour replaces them, or for
        /// good if none does; both TeamColor properties and every retint read these static fields.
        /// </summary>
        private static Color teamColor0 = new Color(0.95f, 0.45f, 0.32f);
        private static Color teamColor1 = new Color(0.45f, 0.62f, 0.95f);
        /// <summary>
        /// Set only after a resolve attempt finishes without throwing, so an exception lets the
        /// next call try again; a null from ResolveTeamColor still sets it, which leaves the
        /// defaults in place permanently.
        /// </summary>
        private static bool teamColorsResolved = false;

        public static Color TeamColor0 { get { return teamColor0; } }
        public static Color TeamColor1 { get { return teamColor1; } }

        /// <summary>
        /// Public entry that fills the colour cache; after the first completed attempt it does
        /// nothing further.
        /// </summary>
        public static void EnsureTeamColors()
        {
            TryResolveTeamColors();
        }

        // Reads the game's team colours once; keeps the defaults for any colour
        // that is missing or too grey.
        private static void TryResolveTeamColors()
        {
            if (teamColorsResolved) return;
            try
            {
                Color? c0 = ResolveTeamColor(0);
                Color? c1 = ResolveTeamColor(1);
                // A saturation above 0.12 is required so a grey or white skin colour never
                // replaces a default; for example, a resolved (0.5, 0.5, 0.5) gives saturation 0
                // and is skipped.
                if (c0.HasValue && ColorSat(c0.Value) > 0.12f) teamColor0 = c0.Value;
                if (c1.HasValue && ColorSat(c1.Value) > 0.12f) teamColor1 = c1.Value;
                teamColorsResolved = true;
                Plugin.Log.LogInfo("[CARDPICK-TINT] resolved team colors: t0=" + ColorHex(teamColor0)
                    + " t1=" + ColorHex(teamColor1)
                    + " (raw c0=" + (c0.HasValue ? ColorHex(c0.Value) : "null")
                    + " c1=" + (c1.HasValue ? ColorHex(c1.Value) : "null") + ")");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[CARDPICK-TINT] resolve failed: " + ex.Message); }
        }

        /// <summary>
        /// HSV-style saturation, computed as (max - min) / max. The default team 0 colour (0.95,
        /// 0.45, 0.32) gives (0.95 - 0.32) / 0.95 ≈ 0.66, and black returns 0 instead of dividing
        /// by a near-zero max.
        /// </summary>
        private static float ColorSat(Color c)
        {
            float max = Math.Max(c.r, Math.Max(c.g, c.b));
            float min = Math.Min(c.r, Math.Min(c.g, c.b));
            if (max <= 0.001f) return 0f;
            return (max - min) / max;
        }

        /// <summary>
        /// Returns the skin's colour field for the given team index, or null when any piece is
        /// missing or an exception occurs. It first calls a public static GetPlayerSkinColors(int)
        /// if the type has one. Only when that method is absent, throws or returns null does it
        /// fall back to the bank instance's skins array entry and that entry's currentPlayerSkin.
        /// </summary>
        private static Color? ResolveTeamColor(int team)
        {
            try
            {
                const BindingFlags anyInstance = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
                var bankType = typeof(PlayerSkinBank);
                var getColors = bankType.GetMethod("GetPlayerSkinColors", BindingFlags.Public | BindingFlags.Static);
                object skin = null;
                if (getColors != null)
                {
                    try { skin = getColors.Invoke(null, new object[] { team }); } catch { }
                }
                if (skin == null)
                {
                    var bank = PlayerSkinBank.instance;
                    if (bank == null) return null;
                    var skins = bankType.GetField("skins", anyInstance)?.GetValue(bank) as Array;
                    // Guards the array read, so an index at or past the end gives null instead of
                    // an exception.
                    if (skins == null || skins.Length <= team) return null;
                    var entry = skins.GetValue(team);
                    var current = entry?.GetType().GetField("currentPlayerSkin", anyInstance);
                    skin = current?.GetValue(entry);
                }
                if (skin == null) return null;
                var colorField = skin.GetType().GetField("color", anyInstance);
                // Requires an actual UnityEngine.Color field so the cast below cannot fail on a
                // member of another type.
                if (colorField == null || colorField.FieldType != typeof(Color)) return null;
                return (Color)colorField.GetValue(skin);
            }
            catch { return null; }
        }

        private static string ColorHex(Color c)
        {
            // Each channel is scaled by 255 and truncated, so 0.95 becomes 242 and prints as F2;
            // the result is only used in log text.
            return string.Format("#{0:X2}{1:X2}{2:X2}", (int)(c.r * 255f), (int)(c.g * 255f), (int)(c.b * 255f));
        }

        // Waits a few frames for the visualizer's children to spawn, then retints
        // sprites, particle start colours and skin colour fields that carry a team
        // colour, and makes sure the body's particle system is playing.
        public static IEnumerator RetintAfterChildrenSpawn(GameObject visualizer, int pickerTeamID, int pickerID, int pickerActor = -1)
        {
            // Ten yielded frames give the visualizer time to create its children; the loop exits
            // early if the object is destroyed in the meantime, because a destroyed Unity object
            // compares equal to null.
            for (int i = 0; i < 10; i++)
            {
                if (visualizer == null) yield break;
                yield return null;
            }
            if (visualizer == null) yield break;

            TryResolveTeamColors();
            // Any team ID other than 1 is treated as team 0; wrongTeam holds the other team's
            // colour.
            Color target = pickerTeamID == 1 ? teamColor1 : teamColor0;
            Color wrongTeam = pickerTeamID == 1 ? teamColor0 : teamColor1;
            bool hasCustom = false;
            try
            {
                bool colorsOff = Plugin.ShowPlayerColors != null && !Plugin.ShowPlayerColors.Value;
                // The custom colour is looked up only for a positive actor number and when the
                // player-colours option is not switched off; a null option counts as on.
                if (pickerActor > 0 && !colorsOff)
                {
                    foreach (var p in RoomActors.ActiveFighters())
                    {
                        if (p == null || p.ActorNumber != pickerActor) continue;
                        if (p.CustomProperties != null && p.CustomProperties.ContainsKey("cr_pcolor_color"))
                        {
                            string hex = p.CustomProperties["cr_pcolor_color"] as string;
                            Color parsed;
                            if (!string.IsNullOrEmpty(hex) && ColorUtility.TryParseHtmlString(hex, out parsed))
                            {
                                target = parsed;
                                hasCustom = true;
                            }
                        }
                        // Stops at the first fighter with the picker's actor number whether or not
                        // it had a parsable colour; in that case the team colour stays as the
                        // target.
                        break;
                    }
                }
            }
            catch { }

            int sprites = 0;
            int particles = 0;
            int skinFields = 0;
            try
            {
                // With a custom colour, anything near either team colour is replaced. Without one,
                // only parts near the other team's colour change, and parts near the picker's own
                // team colour are left as they are.
                Func<Color, bool> matches = c => hasCustom
                    ? IsCloseHue(c, teamColor0) || IsCloseHue(c, teamColor1)
                    : IsCloseHue(c, wrongTeam);

                foreach (var sr in visualizer.GetComponentsInChildren<SpriteRenderer>(true))
                {
                    if (sr == null || !matches(sr.color)) continue;
                    // Only RGB is replaced; each renderer keeps its own alpha.
                    sr.color = new Color(target.r, target.g, target.b, sr.color.a);
                    sprites++;
                }

                foreach (var ps in visualizer.GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (ps == null) continue;
                    // main and startColor are struct copies, so the edited startColor has to be
                    // assigned back to main before the particle system picks it up.
                    var main = ps.main;
                    var start = main.startColor;
                    Color col = start.color;
                    if (matches(col))
                    {
                        start.color = new Color(target.r, target.g, target.b, col.a);
                        main.startColor = start;
                        particles++;
                    }
                }

                foreach (var mb in visualizer.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (mb == null) continue;
                    var type = mb.GetType();
                    // Skin components are matched by type name, and their Color fields are edited
                    // through reflection; a field that fails to read or write is skipped without
                    // stopping the others.
                    if (type.Name != "PlayerSkin" && type.Name != "PlayerSkinHandler") continue;
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                    {
                        if (field.FieldType != typeof(Color)) continue;
                        try
                        {
                            Color value = (Color)field.GetValue(mb);
                            if (matches(value))
                            {
                                field.SetValue(mb, new Color(target.r, target.g, target.b, value.a));
                                skinFields++;
                            }
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[CARDPICK-TINT] retint failed: " + ex.Message); }

            Plugin.Log.LogInfo($"[CARDPICK-TINT] pickerID={pickerID} team={pickerTeamID} custom={hasCustom} retinted: sprites={sprites} particles={particles} skinFields={skinFields}");

            try
            {
                // Prefers a particle system on the root and otherwise takes the first one among
                // the children, including inactive ones.
                var body = visualizer.GetComponent<ParticleSystem>() ?? visualizer.GetComponentInChildren<ParticleSystem>(true);
                if (body != null)
                {
                    bool wasPlaying = body.isPlaying;
                    // Play(true) also starts child particle systems; a system that is already
                    // playing is not touched.
                    if (!wasPlaying) body.Play(true);
                    Plugin.Log.LogInfo($"[CARDPICK-BODY] pickerID={pickerID} ps={body.gameObject.name} wasPlaying={wasPlaying} count={body.particleCount} activeInHierarchy={body.gameObject.activeInHierarchy} worldPos={body.transform.position}");
                }
                else
                {
                    Plugin.Log.LogWarning($"[CARDPICK-BODY] pickerID={pickerID} NO ParticleSystem found on visualizer — body cannot render");
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[CARDPICK-BODY] check failed: " + ex.Message); }
        }

        /// <summary>
        /// Despite its name, this tests whether the Euclidean RGB distance is below 0.35. The two
        /// default team colours are about 0.82 apart (√(0.5² + 0.17² + 0.63²)), so neither counts
        /// as close to the other.
        /// </summary>
        private static bool IsCloseHue(Color a, Color b)
        {
            float dr = a.r - b.r;
            float dg = a.g - b.g;
            float db = a.b - b.b;
            return Mathf.Sqrt(dr * dr + dg * dg + db * db) < 0.35f;
        }
    }
}
