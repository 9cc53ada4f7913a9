/*
 * Swaps the keyboard join and ready button labels on character-selection instances for text built
 * from the mod's bound ready key, and puts the vanilla labels back when the override no longer
 * applies. Harmony postfixes on four lifecycle methods route into ApplyJoin or ApplyReady, and
 * RefreshAll walks every live instance to re-apply or restore. A write disables the label's
 * localization component and sets the text object taken from its private m_text field. A restore
 * re-enables that component. The shared overridden set records which instances were written, so
 * restores only touch labels the mod changed.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CompetitiveRounds
{
    // Keyboard join prompt and ready prompt: the vanilla button labels
    // hard-code SPACE. While the override is active the label's
    // localization is disabled and the text is replaced with the bound
    // key; restoring re-enables the label (and, for the ready prompt,
    // re-selects the vanilla reference). Hooks:
    //   ResetMenu / OnEnable   join label
    //   StartPicking / ReadyUp ready/unready label
    internal static class ReadyPromptPatches
    {
        /// <summary>
        /// Reflected handle on the label's private text object; it may be null, so every reader
        /// checks it before GetValue.
        /// </summary>
        static readonly FieldInfo fText =
            AccessTools.Field(typeof(UILocalizedString), "m_text");
        static readonly HashSet<CharacterSelectionInstance> overridden =
            new HashSet<CharacterSelectionInstance>();

        /// <summary>
        /// Evaluated fresh on each call, so a rebind or a mapping that is not ready yet switches
        /// every later call to the restore path.
        /// </summary>
        static bool Override() =>
            KeybindRules.ShouldOverrideReadyPrompt(Keybinds.Bound(Keybinds.ReadyAction))
            && Keybinds.MappingReady;

        // Whether the instance's player reads keyboard input.
        static bool KeyboardSeat(CharacterSelectionInstance c)
        {
            // Any exception while walking currentPlayer.data.input counts as a non-keyboard seat,
            // which makes callers skip or restore the instance.
            try
            {
                return c.currentPlayer != null
                    && c.currentPlayer.data.input.inputType
                       == GeneralInput.InputType.Keyboard;
            }
            catch { return false; }
        }

        // The join prompt is edited only while its surface is judged to
        // be a keyboard one; the vanilla text is read live from the label
        // unless the mod is already overriding it.
        static bool JoinSurfaceIsKeyboard(CharacterSelectionInstance c)
        {
            bool inActive;
            bool keyboardSeat;
            try
            {
                inActive = c.currentPlayer != null;
                keyboardSeat = inActive
                    && c.currentPlayer.data.input.inputType
                       == GeneralInput.InputType.Keyboard;
            }
            catch { return false; }
            // While the mod owns the label its text is the mod's, not vanilla, so null is passed
            // instead of a misleading face.
            string face = overridden.Contains(c) ? null
                : VanillaFace(c.joinObj);
            return KeybindRules.PromptSurfaceIsKeyboard(inActive,
                keyboardSeat, face);
        }

        /// <summary>
        /// Returns null when there is no label or no text field, when an exception is thrown, or
        /// when the label is disabled, which is the state WriteLabel leaves it in.
        /// </summary>
        static string VanillaFace(GameObject obj)
        {
            try
            {
                var l = obj != null
                    ? obj.GetComponentInChildren<UILocalizedString>(true)
                    : null;
                if (l == null || !l.enabled) return null;
                return UIFactory.GetTmpText(fText != null
                    ? fText.GetValue(l) : null);
            }
            catch { return null; }
        }

        static void WriteLabel(GameObject obj, string text)
        {
            if (obj == null) return;
            var l = obj.GetComponentInChildren<UILocalizedString>(true);
            if (l == null) return;
            l.enabled = false;          // keep vanilla text from clobbering
            object tmp = fText != null ? fText.GetValue(l) : null;
            // With no text object the label is still disabled, so it keeps whatever text it last
            // showed.
            if (tmp != null)
                UIFactory.SetTextNoHook(tmp, text);
        }

        /// <summary>
        /// Only re-enables the localization component and writes no text itself; a label that is
        /// already enabled is left alone.
        /// </summary>
        static void RestoreJoin(CharacterSelectionInstance c)
        {
            var l = c.joinObj != null
                ? c.joinObj.GetComponentInChildren<UILocalizedString>(true)
                : null;
            if (l != null && !l.enabled) l.enabled = true;
        }

        // The keyboard guard leaves the gamepad restore as vanilla.
        static void RestoreReady(CharacterSelectionInstance c)
        {
            var l = c.getReadyObj != null
                ? c.getReadyObj.GetComponentInChildren<UILocalizedString>(true)
                : null;
            if (l == null) return;
            if (!l.enabled) l.enabled = true;
            // For a keyboard seat, the reference is picked from isReady. For example, isReady
            // false selects m_localizedReadySpace, the label that names SPACE.
            if (KeyboardSeat(c))
                l.SetReference(c.isReady ? c.m_localizedReady
                                         : c.m_localizedReadySpace);
        }

        // Called from ResetMenu, OnEnable and RefreshAll. `overridden`
        // holds the instances whose labels carry the mod's text.
        internal static void ApplyJoin(CharacterSelectionInstance c)
        {
            if (c == null) return;
            // Either condition failing sends the instance down the restore path.
            if (!Override() || !JoinSurfaceIsKeyboard(c))
            {
                // Remove returns true only for a tracked instance, so labels the mod never wrote
                // are not touched.
                if (overridden.Remove(c))
                    RestoreJoin(c);
                return;
            }
            WriteLabel(c.joinObj, NativeUI.KeybindJoinPrompt());
            overridden.Add(c);
        }

        internal static void ApplyReady(CharacterSelectionInstance c)
        {
            // Gamepad seats are never written or restored here.
            if (c == null || !KeyboardSeat(c)) return;

            if (!Override())
            {
                // Restore only what the mod changed.
                if (overridden.Contains(c))
                    RestoreReady(c);
                return;
            }
            // Once the seat is ready the vanilla label is shown even while the override is active;
            // the instance stays in overridden.
            if (c.isReady)
            {
                RestoreReady(c);
                return;
            }
            WriteLabel(c.getReadyObj, NativeUI.KeybindReadyPrompt());
            overridden.Add(c);
        }

        // Re-applies or restores the prompts of every instance.
        internal static void RefreshAll()
        {
            CharacterSelectionInstance[] all;
            // If the scene search throws, nothing is changed.
            try { all = UnityEngine.Object.FindObjectsOfType<CharacterSelectionInstance>(); }
            catch { return; }

            foreach (var c in all)
            {
                if (c == null) continue;

                bool was = overridden.Contains(c);
                // Per instance: a tracked instance gets both labels restored and is dropped from
                // the set before the next one is checked.
                if (!Override())
                {
                    if (was)
                    {
                        RestoreJoin(c);
                        RestoreReady(c);
                        overridden.Remove(c);
                    }
                    continue;
                }
                // Labels that are inactive in the hierarchy are skipped and keep their current
                // text.
                if (c.joinObj != null && c.joinObj.activeInHierarchy)
                    ApplyJoin(c);
                if (c.getReadyObj != null && c.getReadyObj.activeInHierarchy)
                    ApplyReady(c);
            }

            // Unity's overloaded == reports destroyed objects as null, so this purges instances
            // destroyed since they were added.
            overridden.RemoveWhere(x => x == null);
        }

        [HarmonyPatch(typeof(CharacterSelectionInstance), "ResetMenu")]
        internal static class ResetMenuPatch
        {
            [HarmonyPostfix]
            static void Postfix(CharacterSelectionInstance __instance)
            {
                // Exceptions are swallowed so a prompt failure cannot break the vanilla ResetMenu.
                try { ApplyJoin(__instance); }
                catch { }
            }

            [HarmonyCleanup]
            static Exception Cleanup(MethodBase original, Exception exception)
            {
                // When original is null, the patching exception goes to VanillaFixSupport.Cleanup
                // under this hook's tag. Per-method calls return the exception unchanged.
                if (original == null)
                    return VanillaFixSupport.Cleanup("KeybindPromptResetMenu", exception);
                return exception;
            }
        }

        [HarmonyPatch(typeof(CharacterSelectionInstance), "OnEnable")]
        internal static class OnEnablePatch
        {
            [HarmonyPostfix]
            static void Postfix(CharacterSelectionInstance __instance)
            {
                // Swallowed for the same reason, so OnEnable always completes.
                try { ApplyJoin(__instance); }
                catch { }
            }

            [HarmonyCleanup]
            static Exception Cleanup(MethodBase original, Exception exception)
            {
                // Same routing as the ResetMenu cleanup, tagged for OnEnable.
                if (original == null)
                    return VanillaFixSupport.Cleanup("KeybindPromptOnEnable", exception);
                return exception;
            }
        }

        [HarmonyPatch(typeof(CharacterSelectionInstance), "StartPicking")]
        internal static class StartPickingPatch
        {
            [HarmonyPostfix]
            static void Postfix(CharacterSelectionInstance __instance)
            {
                // StartPicking is where the unready label first appears, so the ready prompt is
                // written here.
                try { ApplyReady(__instance); }
                catch { }
            }

            [HarmonyCleanup]
            static Exception Cleanup(MethodBase original, Exception exception)
            {
                // Same routing, tagged for StartPicking.
                if (original == null)
                    return VanillaFixSupport.Cleanup("KeybindPromptStartPicking", exception);
                return exception;
            }
        }

        [HarmonyPatch(typeof(CharacterSelectionInstance), "ReadyUp")]
        internal static class ReadyUpPatch
        {
            [HarmonyPostfix]
            static void Postfix(CharacterSelectionInstance __instance)
            {
                // Runs after ReadyUp has changed isReady, so ApplyReady sees the new state and
                // restores or rewrites the label to match it.
                try { ApplyReady(__instance); }
                catch { }
            }

            [HarmonyCleanup]
            static Exception Cleanup(MethodBase original, Exception exception)
            {
                // Same routing, tagged for ReadyUp.
                if (original == null)
                    return VanillaFixSupport.Cleanup("KeybindPromptReadyUp", exception);
                return exception;
            }
        }
    }
}
