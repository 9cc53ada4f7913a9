/*
 * Harmony patches that change game behaviour around players, saws, range indicators, guns and
 * force RPCs. The saw prefix reorders the shared PlayerManager roster so dead players come first
 * for one Saw.Update call. It keeps a snapshot in static state, and its finalizer writes that
 * snapshot back only if the same list still holds the same players. The other patches each act
 * once: they resize a trigger's one indicator ring, clear a gun flag after a stats reset, or block
 * force RPCs on inactive players. Every Cleanup handles only Harmony's class-wide call and passes
 * the result to VanillaFixSupport.Cleanup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CompetitiveRounds;

// While a saw has both a dead and a living player in reach, the roster is reordered
// dead-first for the duration of the saw's Update call and restored afterwards.
[HarmonyPatch(typeof(Saw), nameof(Saw.Update))]
internal static class SawLiveTargetPatch
{
    // Roster snapshot taken at prefix time; the restore writes it back.
    private static readonly List<Player> _order = new();
    /// <summary>
    /// True only from the end of a successful masking prefix until RestoreOrder runs, so
    /// RestoreOrder writes the roster back only when this prefix actually rewrote it.
    /// </summary>
    private static bool _masked;
    /// <summary>
    /// The list object that was reordered; RestoreOrder compares the current roster against it by
    /// reference, so a replaced list is never written into.
    /// </summary>
    private static List<Player>? _maskedList;
    /// <summary>
    /// Counts NotePostfixStoodDown calls since the last mask was applied; it is reported only in
    /// the restore log line.
    /// </summary>
    private static int _postfixStandDowns;

    /// <summary>
    /// Caps the restore log at three lines; only ResetForRoomChange sets it back to zero.
    /// </summary>
    private static int _maskedLines;

    /// <summary>
    /// Lets other code tell whether the roster is currently in its reordered, dead-first state.
    /// </summary>
    internal static bool WindowOpen => _masked;

    internal static void NotePostfixStoodDown()
    {
        _postfixStandDowns++;
    }

    internal static void ResetForRoomChange()
    {
        _maskedLines = 0;
    }

    [HarmonyPrefix]
    private static void BeforeUpdate(Saw __instance)
    {
        // Clears leftover state from the previous frame, so an early return below leaves
        // RestoreOrder with nothing to write back.
        _masked = false;
        _order.Clear();

        try
        {
            if (__instance == null || PlayerManager.instance == null)
            {
                return;
            }

            var players = PlayerManager.instance.players;
            if (players == null || players.Count == 0)
            {
                return;
            }

            var sawHasDeadVictim = false;
            var sawHasLivingVictim = false;
            // Reach scales with the saw's x scale: range 5 at scale 2 gives 10, and a player
            // exactly 10 away counts as out of reach because the test below uses >=.
            var reach = __instance.range * __instance.transform.localScale.x;
            for (var i = 0; i < players.Count; i++)
            {
                var player = players[i];
                if (player == null)
                {
                    // A null player or null data aborts the whole prefix, so that frame runs with
                    // the roster as it is.
                    return;
                }

                // The saw's owner never counts as a victim, dead or alive.
                if (player == __instance.owner)
                {
                    continue;
                }

                if (player.data == null)
                {
                    return;
                }

                if (Vector3.Distance(player.transform.position, __instance.transform.transform.position) >= reach)
                {
                    continue;
                }

                if (player.data.dead)
                {
                    sawHasDeadVictim = true;
                }
                else
                {
                    sawHasLivingVictim = true;
                }
            }

            // Masking needs at least one dead and one living player in reach at once; with only
            // one kind there is nothing to reorder.
            if (!sawHasDeadVictim || !sawHasLivingVictim)
            {
                return;
            }

            if (!SawTargetSync.ShouldApply())
            {
                return;
            }

            // Snapshot of the roster in its current order; it drives both partition passes and is
            // what the restore writes back.
            _order.Clear();
            for (var i = 0; i < players.Count; i++)
            {
                _order.Add(players[i]);
            }

            // Stable partition: dead ones first, then the rest.
            var writeIndex = 0;
            // Example: [A alive, B dead, C alive, D dead] becomes [B, D, A, C]. This first pass
            // writes the dead players, and the next pass writes everyone else, including null
            // entries or players without data, in their old relative order.
            for (var i = 0; i < _order.Count; i++)
            {
                var player = _order[i];
                if (player != null && player.data != null && player.data.dead)
                {
                    players[writeIndex++] = player;
                }
            }

            for (var i = 0; i < _order.Count; i++)
            {
                var player = _order[i];
                if (player == null || player.data == null || !player.data.dead)
                {
                    players[writeIndex++] = player;
                }
            }

            // These are set only after the list is fully rewritten, which marks the mask as
            // complete.
            _masked = true;
            _maskedList = players;
            _postfixStandDowns = 0;
        }
        catch (Exception e)
        {
            // A half-built mask must never reach the game.
            RestoreOrder();
            VanillaFixSupport.LogError("SawLiveTarget", e);
        }
    }

    private static void RestoreOrder()
    {
        // With no complete mask there is nothing to write back, so only the snapshot and list
        // reference are dropped.
        if (!_masked)
        {
            _order.Clear();
            _maskedList = null;
            return;
        }

        // Cleared before any work so a second call, or one after a failure, cannot restore twice.
        _masked = false;
        try
        {
            var manager = PlayerManager.instance;
            var current = manager != null ? manager.players : null;
            var sameList = current != null && ReferenceEquals(current, _maskedList);
            var sameCount = current != null && current.Count == _order.Count;
            // Same count is not the same roster: every snapshot entry must still be present.
            var sameMembers = sameList && sameCount;
            if (sameMembers)
            {
                for (var i = 0; i < _order.Count; i++)
                {
                    // A player in the snapshot who has left the list means the roster changed, so
                    // writing the snapshot back would reinsert them.
                    if (!current!.Contains(_order[i]))
                    {
                        sameMembers = false;
                        break;
                    }
                }
            }

            // On any mismatch the list is left untouched instead of being overwritten with the
            // stale snapshot.
            if (!sameMembers)
            {
                VanillaFixSupport.DiagLimited("SawLiveTarget",
                    "the roster changed while a saw frame was masked (same-list=" +
                    (sameList ? "true" : "false") + ", " +
                    (current == null ? "null" : current.Count.ToString(CultureInfo.InvariantCulture)) +
                    " now, " + _order.Count.ToString(CultureInfo.InvariantCulture) +
                    " at entry) — leaving the game's own list exactly as it is", 5);
                return;
            }

            for (var i = 0; i < _order.Count; i++)
            {
                // Index-by-index write into the same list object undoes the partition in place.
                current![i] = _order[i];
            }

            if (_maskedLines < 3)
            {
                _maskedLines++;
                Plugin.Log.LogInfo(
                    "[SAW-TARGET] masked/restored same-list=" + (sameList ? "true" : "false") +
                    " same-count=" + (sameCount ? "true" : "false") + " same-members=" + (sameMembers ? "true" : "false") +
                    " postfix-stand-down=" + _postfixStandDowns.ToString(CultureInfo.InvariantCulture) +
                    " (roster=" + _order.Count.ToString(CultureInfo.InvariantCulture) +
                    ", " + _maskedLines.ToString(CultureInfo.InvariantCulture) + "/3 this room)");
            }
        }
        catch (Exception e)
        {
            VanillaFixSupport.LogError("SawLiveTarget", e);
        }
        finally
        {
            // Runs on every exit path, so the next prefix always starts with an empty snapshot and
            // no list reference.
            _order.Clear();
            _maskedList = null;
        }
    }

    // Restore in a finalizer so a throwing Update still puts the list back in its original order.
    [HarmonyFinalizer]
    private static Exception? AfterUpdate(Exception? __exception)
    {
        // Harmony runs finalizers whether or not Update threw, so the restore happens on both
        // paths.
        RestoreOrder();
        // Returning the incoming exception rethrows it unchanged, and returning null here would
        // swallow errors from Update.
        return __exception;
    }

    [HarmonyCleanup]
    private static Exception? Cleanup(System.Reflection.MethodBase? original, Exception? exception)
    {
        // Per-method calls pass straight through; only the class-wide call, where original is
        // null, is handled.
        if (original != null)
        {
            return exception;
        }

        if (exception == null)
        {
            // The flag is raised only when patching finished without an exception.
            SawTargetSync.PatchesLive = true;
        }

        return VanillaFixSupport.Cleanup("SawLiveTarget", exception);
    }
}

// Matches the radius of a range trigger's single indicator ring to the trigger's range.
[HarmonyPatch(typeof(PlayerInRangeTrigger), nameof(PlayerInRangeTrigger.Start))]
internal static class InRangeIndicatorRadiusPatch
{
    /// <summary>
    /// True only for a curve that has at least one key, with every key at value 1 and both tangents
    /// 0; a null or keyless curve counts as not flat.
    /// </summary>
    private static bool FlatCurve(AnimationCurve c)
    {
        if (c == null)
        {
            return false;
        }

        var keys = c.keys;
        if (keys == null || keys.Length == 0)
        {
            return false;
        }

        for (var i = 0; i < keys.Length; i++)
        {
            if (!Mathf.Approximately(keys[i].value, 1f))
            {
                return false;
            }

            if (!Mathf.Approximately(keys[i].inTangent, 0f))
            {
                return false;
            }

            if (!Mathf.Approximately(keys[i].outTangent, 0f))
            {
                return false;
            }
        }

        return true;
    }

    private static bool OwnsRing(PlayerInRangeTrigger trigger, Transform ring)
    {
        var triggerRoot = trigger.transform;
        var cursor = ring;
        // Walks up from the ring, itself included, at most 64 levels. The nearest transform
        // carrying any PlayerInRangeTrigger decides: the ring is owned only if that transform
        // holds exactly this one trigger, so rings under a nested trigger are excluded.
        for (var guard = 0; cursor != null && guard < 64; cursor = cursor.parent, guard++)
        {
            var owner = cursor.GetComponents<PlayerInRangeTrigger>();
            if (owner != null && owner.Length > 0)
            {
                return owner.Length == 1 && ReferenceEquals(owner[0], trigger);
            }

            if (cursor == triggerRoot)
            {
                return false;
            }
        }

        return false;
    }

    [HarmonyPostfix]
    private static void AfterStart(PlayerInRangeTrigger __instance)
    {
        try
        {
            // Triggers with no positive range or no own player are left alone.
            if (__instance == null || __instance.range <= 0f)
            {
                return;
            }

            if (__instance.ownPlayer == null)
            {
                return;
            }

            // The true argument includes inactive children, so a disabled ring is still counted as
            // a candidate.
            var rings = __instance.GetComponentsInChildren<LineEffect>(true);
            if (rings == null)
            {
                return;
            }

            // Unique indicator, or no change.
            LineEffect? ring = null;
            var owned = 0;
            for (var i = 0; i < rings.Length; i++)
            {
                var candidate = rings[i];
                if (candidate == null)
                {
                    continue;
                }

                // A candidate must be a UI line that plays on awake, loops, has a flat radius
                // curve and belongs to this trigger; each failed test skips it.
                if (candidate.lineType != LineEffect.LineType.UI)
                {
                    continue;
                }

                if (!candidate.playOnAwake || !candidate.loop)
                {
                    continue;
                }

                if (!FlatCurve(candidate.radiusOverTime))
                {
                    continue;
                }

                if (!OwnsRing(__instance, candidate.transform))
                {
                    continue;
                }

                owned++;
                // Keeps the first match, while owned keeps counting so a second match can be
                // detected.
                ring ??= candidate;
            }

            if (owned == 0)
            {
                return;
            }

            // With two or more matching rings none is treated as the indicator, and all keep their
            // authored radius.
            if (owned > 1)
            {
                VanillaFixSupport.DiagLimited("InRangeIndicatorRadius",
                    __instance.transform.root.name + " carries " + owned +
                    " permanent flat rings under one range trigger — none of them is uniquely the range indicator, so all were left as authored (bug 369)", 5);
                return;
            }

            // A radius already approximately equal to the range is not rewritten or logged.
            if (Mathf.Approximately(ring!.radius, __instance.range))
            {
                return;
            }

            VanillaFixSupport.DiagLimited("InRangeIndicatorRadius",
                "Indicator ring on " + __instance.transform.root.name + "/" + ring.name + " drew " +
                ring.radius.ToString("0.##") + " for a trigger range of " + __instance.range.ToString("0.##") +
                " — matched to the range (bug 369)", 20);
            // Example: a ring with radius 3 on a trigger whose range is 5.5 is set to 5.5.
            ring.radius = __instance.range;
        }
        catch (Exception e)
        {
            VanillaFixSupport.LogError("InRangeIndicatorRadius", e);
        }
    }

    [HarmonyCleanup]
    private static Exception? Cleanup(System.Reflection.MethodBase? original, Exception? exception)
    {
        if (original != null)
        {
            return exception;
        }

        return VanillaFixSupport.Cleanup("InRangeIndicatorRadius", exception);
    }
}

// Clears a stale dontAllowAutoFire flag whenever a gun's stats are reset during a game.
[HarmonyPatch(typeof(Gun), nameof(Gun.ResetStats))]
internal static class DemonicPactSprayPatch
{
    [HarmonyPostfix]
    private static void AfterResetStats(Gun __instance)
    {
        try
        {
            // Outside the scope AnyGameScope reports, the flag is left as the reset produced it.
            if (!VanillaFixSupport.AnyGameScope())
            {
                return;
            }
            // Only a flag that is still set after ResetStats is cleared and logged.
            if (!__instance.dontAllowAutoFire)
            {
                return;
            }

            __instance.dontAllowAutoFire = false;
            VanillaFixSupport.DiagLimited("DemonicPactSpray-cleared",
                "DemonicPactSpray cleared stale dontAllowAutoFire in Gun.ResetStats", 8);
        }
        catch (Exception e)
        {
            VanillaFixSupport.LogError("DemonicPactSpray", e);
        }
    }

    [HarmonyCleanup]
    private static Exception? Cleanup(System.Reflection.MethodBase? original, Exception? exception)
    {
        if (original != null)
        {
            return exception;
        }

        return VanillaFixSupport.Cleanup("DemonicPactSpray", exception);
    }
}

// Skips force-over-time RPCs aimed at an inactive (dead) player.
[HarmonyPatch(typeof(HealthHandler), nameof(HealthHandler.RPCA_SendForceOverTime))]
internal static class DeadPlayerForcePatch
{
    [HarmonyPrefix]
    private static bool BeforeForceOverTime(HealthHandler __instance)
    {
        try
        {
            // Returning false makes Harmony skip the RPC on a player whose object is inactive in
            // the hierarchy. If the check throws, control falls through to true, so the original
            // still runs.
            if (__instance != null && !__instance.gameObject.activeInHierarchy)
            {
                 VanillaFixSupport.DiagLimited("DeadPlayerForce-skip",
                     "Skipped RPCA_SendForceOverTime on inactive player (post-death knockback)", 4);
                return false;
            }
        }
        catch (Exception e)
        {
            VanillaFixSupport.LogError("DeadPlayerForce", e);
        }

        return true;
    }

    [HarmonyCleanup]
    private static Exception? Cleanup(System.Reflection.MethodBase? original, Exception? exception)
    {
        if (original != null)
        {
            return exception;
        }

        return VanillaFixSupport.Cleanup("DeadPlayerForce", exception);
    }
}

// Point variant of the same skip.
[HarmonyPatch(typeof(HealthHandler), nameof(HealthHandler.RPCA_SendForceTowardsPointOverTime))]
internal static class DeadPlayerForcePointPatch
{
    [HarmonyPrefix]
    private static bool BeforeForceTowardsPoint(HealthHandler __instance)
    {
        try
        {
            // Same skip as the force-over-time prefix, but without a diagnostic line.
            if (__instance != null && !__instance.gameObject.activeInHierarchy)
            {
                return false;
            }
        }
        catch (Exception e)
        {
            VanillaFixSupport.LogError("DeadPlayerForcePoint", e);
        }

        return true;
    }

    [HarmonyCleanup]
    private static Exception? Cleanup(System.Reflection.MethodBase? original, Exception? exception)
    {
        if (original != null)
        {
            return exception;
        }

        return VanillaFixSupport.Cleanup("DeadPlayerForcePoint", exception);
    }
}
