using System;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace CompetitiveRounds
{
    // Where each bullet came from. A bullet counts as fired only when the local player's own
    // shot (Gun.Attack that was not forced) spawned it inside an open match generation, and
    // each counted bullet carries one hit credit, so hits can never outrun shots.
    internal static class ShotProvenance
    {
        internal enum Reason { Accepted, NoProvenance, NotOwner, WindowClosed, FiredRefused }

        private sealed class Shot
        {
            internal int Generation;
            internal bool Deliberate;
            internal bool FiredCounted;
            internal bool HitTaken;
        }

        // Set for the length of a deliberate Attack call on this gun.
        internal static bool ActiveDeliberate;
        internal static Gun ActiveGun;

        // 0 until a match boundary opens the first generation.
        private static int _generation;
        private static readonly int[] _reasons = new int[Enum.GetValues(typeof(Reason)).Length];
        private static readonly ConditionalWeakTable<ProjectileHit, Shot> _shots = new ConditionalWeakTable<ProjectileHit, Shot>();

        internal static void Tag(ProjectileHit ph, bool deliberate)
        {
            _shots.Remove(ph);
            _shots.Add(ph, new Shot { Generation = _generation, Deliberate = deliberate });
        }

        internal static void Bump(Reason reason)
        {
            _reasons[(int)reason]++;
        }

        internal static bool WindowOpen()
        {
            return _generation > 0 && VanillaFixSupport.AnyGameScope();
        }

        internal static void MarkFiredCounted(ProjectileHit ph)
        {
            if (_shots.TryGetValue(ph, out Shot s)) s.FiredCounted = true;
        }

        // Only a counted bullet of the current generation that has not hit yet holds a credit.
        internal static bool TryConsumeHit(ProjectileHit ph)
        {
            if (ph == null || !_shots.TryGetValue(ph, out Shot s)) return false;
            if (!s.Deliberate || !s.FiredCounted || s.HitTaken || s.Generation != _generation) return false;
            s.HitTaken = true;
            return true;
        }

        internal static void ReleaseHitCredit(ProjectileHit ph)
        {
            if (ph != null && _shots.TryGetValue(ph, out Shot s)) s.HitTaken = false;
        }

        // A match boundary: bullets of the last generation lose their credit.
        internal static void NewGeneration(string source)
        {
            _generation++;
            SafeLog("[HIT-PROV] generation " + _generation + " opened at " + source + "; last: accepted=" + _reasons[(int)Reason.Accepted]
                + " no-provenance=" + _reasons[(int)Reason.NoProvenance] + " not-owner=" + _reasons[(int)Reason.NotOwner]
                + " window-closed=" + _reasons[(int)Reason.WindowClosed] + " fired-refused=" + _reasons[(int)Reason.FiredRefused]);
            Array.Clear(_reasons, 0, _reasons.Length);
        }

        internal static void SafeLog(string line)
        {
            try { Plugin.Log?.LogInfo(line); } catch { }
        }
    }

    // Opens the deliberate-shot window for an Attack the player made, not a forced one.
    [HarmonyPatch(typeof(Gun), "Attack")]
    internal static class GunAttackDeliberateShotPatch
    {
        private static void Prefix(Gun __instance, bool forceAttack)
        {
            if (forceAttack) return;
            ShotProvenance.ActiveDeliberate = true;
            ShotProvenance.ActiveGun = __instance;
        }

        private static Exception Finalizer(Exception __exception)
        {
            ShotProvenance.ActiveDeliberate = false;
            ShotProvenance.ActiveGun = null;
            return __exception;
        }
    }
}
