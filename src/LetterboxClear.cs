using System;
using System.Text;
using System.Globalization;
using UnityEngine;
using UnityEngine.SceneManagement;
using HarmonyLib;
using Photon.Pun;
using ExitGames.Client.Photon;
using Sonigon;

namespace CompetitiveRounds
{
    internal static class LetterboxClear
    {
        // Backdrop clear camera: kept the BACKMOST camera (depth one below the current
        // minimum) and clears the whole screen to black.
        internal const string ObjectName = "CR_LetterboxClear";
        internal const string LogTag = "[LETTERBOX]";
        internal const float AdaptPeriodSeconds = 2f;
        private static int _sceneHandle = int.MinValue;
        private static bool _logPending = true;
        private static Camera _cam;
        private static float _nextAdaptAt;

        // Exactly our camera — never any other camera.
        internal static bool IsOurs(Camera c)
        {
            // Unity's overloaded == also treats a destroyed camera as null, so a stale _cam never
            // matches.
            return c != null && _cam != null && c == _cam;
        }

        // Builds the clear camera under host.
        // The scene camera's own depth is never rewritten.
        internal static void CreateClearCamera(GameObject host)
        {
            try
            {
                if (host == null) return;
                var go = new GameObject(ObjectName)
                {
                    hideFlags = HideFlags.HideAndDontSave,
                };
                // false keeps the child's local transform instead of converting to keep world
                // position; a camera with cullingMask 0 draws no geometry, so placement has no
                // visual effect.
                go.transform.SetParent(host.transform, false);

                // Clear-only source camera; nothing else draws through it. Default pipeline
                // settings only (HDR/MSAA/occlusion off), target = main display,
                // depth below the scene camera.
                var cam = go.AddComponent<Camera>();
                // Configure before publishing to _cam so AdaptClearDepth and the log line see a
                // fully set-up camera.
                ApplyClearConfig(cam);
                _cam = cam;
                _logPending = true;        // the mod-up line sees the new camera
                AdaptClearDepth(false);    // sits one below the scene's camera depth(s)
                Plugin.Log.LogInfo($"{LogTag} clear camera created on '{host.name}', depth {cam.depth:F0}");
            }
            catch (Exception e)
            {
                try { Plugin.Log.LogWarning($"{LogTag} create failed: {e.Message}"); } catch { }
            }
        }

        // Per-frame guarded upkeep: the depth adaptation rescans the camera list once per
        // scene change and at most every 2 s afterwards, when the config is also re-pinned.
        internal static void Upkeep(GameObject host)
        {
            try
            {
                if (_cam == null)
                {
                    // Returns without other upkeep this frame; depth is adapted inside
                    // CreateClearCamera.
                    if (host != null) CreateClearCamera(host); // lost its camera: rebuild once
                    return;
                }

                float now = Time.unscaledTime;
                int sceneHandle = SceneManager.GetActiveScene().handle;
                // A scene change adapts depth right away but without logging; the one summary line
                // per scene comes at the first periodic pass, at least 2 s later.
                if (sceneHandle != _sceneHandle)
                {
                    _sceneHandle = sceneHandle;
                    _logPending = true;          // one summary line per scene
                    AdaptClearDepth(false);
                    _nextAdaptAt = now + AdaptPeriodSeconds;
                    return;
                }
                if (now < _nextAdaptAt) return;  // per-frame cost: one timestamp compare
                _nextAdaptAt = now + AdaptPeriodSeconds;
                // Re-pins the config before the depth scan so a camera that another component
                // disabled or retargeted is restored first.
                ApplyClearConfig(_cam);
                AdaptClearDepth(true);
            }
            catch { }
        }

        // Pin the backdrop config every adapt period: the clear camera always draws first,
        // ignores any consumer camera's viewport, and paints full-frame pure black.
        private static void ApplyClearConfig(Camera cam)
        {
            // Each setter is written only when the value differs, so a pass that finds nothing
            // changed writes no camera properties.
            if (cam.clearFlags != CameraClearFlags.SolidColor) cam.clearFlags = CameraClearFlags.SolidColor;
            var black = new Color(0f, 0f, 0f, 1f);
            if (cam.backgroundColor != black) cam.backgroundColor = black;
            // Culling mask 0 renders no objects: the camera only clears.
            if (cam.cullingMask != 0) cam.cullingMask = 0;
            var full = new Rect(0f, 0f, 1f, 1f);
            if (cam.rect != full) cam.rect = full;
            // Null target renders to the screen, not into a render texture.
            if (cam.targetTexture != null) cam.targetTexture = null;
            if (!cam.orthographic) cam.orthographic = true;
            if (cam.allowHDR) cam.allowHDR = false;
            if (cam.allowMSAA) cam.allowMSAA = false;
            if (cam.useOcclusionCulling) cam.useOcclusionCulling = false;
            if (!cam.enabled) cam.enabled = true;
            if (!cam.gameObject.activeSelf) cam.gameObject.SetActive(true);
        }

        // Keep the clear camera one below every other (non-null, non-ours) camera.
        private static void AdaptClearDepth(bool allowLog)
        {
            if (_cam == null) return;
            // Camera.allCameras lists only enabled cameras and includes our own, which the loop
            // skips.
            var cams = Camera.allCameras;
            float min = float.MaxValue;
            bool any = false;
            // The dump is built only when logging is allowed and this scene's summary is still
            // pending; otherwise dump stays null and no strings are formatted.
            StringBuilder dump = allowLog && _logPending ? new StringBuilder($"{LogTag} cameras:") : null;
            for (int i = 0; i < cams.Length; i++)
            {
                Camera c = cams[i];
                if (c == null || c == _cam) continue; // skip dead and our own slot
                any = true;
                if (c.depth < min) min = c.depth;
                if (dump != null)
                {
                    Rect r = c.rect;
                    var inv = CultureInfo.InvariantCulture;
                    // Invariant culture keeps the decimal separator a dot in every locale, so
                    // commas in the rect list stay unambiguous.
                    dump.Append(' ').Append(c.name).Append(':').Append(c.depth.ToString("F0", inv))
                        .Append(":(").Append(r.x.ToString("F3", inv)).Append(',')
                        .Append(r.y.ToString("F3", inv)).Append(',')
                        .Append(r.width.ToString("F3", inv)).Append(',')
                        .Append(r.height.ToString("F3", inv)).Append("):")
                        .Append(c.clearFlags);
                    if (c.targetTexture != null) dump.Append(":rt");
                }
            }
            // Rewrite our depth only when some OTHER camera exists (fallback: leave it alone).
            float before = _cam.depth;
            // With no other camera there is nothing to sit below, so the depth keeps whatever
            // value it had.
            if (any)
            {
                // Example: other cameras at depths 0 and -1 give min -1 and target -2, so ours
                // renders first.
                float target = min - 1f;
                if (_cam.depth != target) _cam.depth = target;
            }
            // With no other camera the summary is not written and _logPending stays true, so the
            // next pass tries again.
            if (dump != null && any)
            {
                _logPending = false; // exactly one summary line per scene
                dump.Append(" clear-camera depth ").Append(_cam.depth.ToString("F0"))
                    .Append(" (scene '").Append(SceneManager.GetActiveScene().name)
                    .Append("', screen ").Append(Screen.width).Append('x').Append(Screen.height).Append(')');
                Plugin.Log.LogInfo(dump.ToString());
            }
            else if (_cam.depth != before)
            {
                Plugin.Log.LogInfo($"{LogTag} clear-camera depth {before:F0} -> {_cam.depth:F0}");
            }
        }
    }
}
