/*
 * Tags each bullet the game's Gun.ApplyPlayerStuff spawns with its provenance, and counts it as
 * fired only when it came from a deliberate Attack on that same gun, the shooter's view is local
 * and the match window is open. Each rejection is tallied under its reason. The second patch opens
 * a new generation after a StartGame that moved the game from not playing to playing, and after
 * every ResetCharacters, so older bullets lose their hit credit.
 */
using HarmonyLib;
using Photon.Pun;
using System;
using UnityEngine;

namespace CompetitiveRounds
{
    [HarmonyPatch(typeof(Gun), "ApplyPlayerStuff")]
    class GunApplyPlayerStuffProvenancePatch
    {
        /// <summary>
        /// Static, so the first-bullet line is logged once per session.
        /// </summary>
        static bool _firstDeliberateLogged;
        // Postfix never blocks; the deliberate tag/fire side effects are the admission mechanism.
        static void Postfix(Gun __instance, GameObject obj)
        {
            try
            {
                if (obj == null) return;
                ProjectileHit ph = obj.GetComponent<ProjectileHit>();
                if (ph == null) return;
                // The Attack prefix must have marked this very gun; a bullet spawned outside that
                // call, or during another gun's attack, counts as having no provenance.
                bool deliberate = ShotProvenance.ActiveDeliberate
                    && ReferenceEquals(ShotProvenance.ActiveGun, __instance);
                // Tagging comes before any rejection, so each bullet gets a fresh record; a
                // rejected one keeps FiredCounted false and can never take a hit credit.
                ShotProvenance.Tag(ph, deliberate);
                if (!deliberate) { ShotProvenance.Bump(ShotProvenance.Reason.NoProvenance); return; }
                PhotonView pv = __instance != null && __instance.player != null ? __instance.player.data?.view : null;
                if (pv == null || !pv.IsMine) { ShotProvenance.Bump(ShotProvenance.Reason.NotOwner); return; }
                if (!ShotProvenance.WindowOpen()) { ShotProvenance.Bump(ShotProvenance.Reason.WindowClosed); return; }
                // Acceptance is read from the counter itself: 10 before and 11 after is accepted,
                // while 10 after is FiredRefused.
                int beforeFired = GameStateWatcher.LocalBulletsFiredThisMatch;
                try { GameStateWatcher.OnLocalBulletFired(1); } catch { }
                bool accepted;
                try { accepted = GameStateWatcher.LocalBulletsFiredThisMatch > beforeFired; } catch { accepted = false; }
                if (!accepted) { ShotProvenance.Bump(ShotProvenance.Reason.FiredRefused); return; }
                // This mark is what TryConsumeHit later needs to grant the bullet's single hit.
                ShotProvenance.MarkFiredCounted(ph);
                ShotProvenance.Bump(ShotProvenance.Reason.Accepted);
                if (!_firstDeliberateLogged)
                {
                    _firstDeliberateLogged = true;
                    ShotProvenance.SafeLog("[HIT-PROV] first deliberate bullet counted at ApplyPlayerStuff");
                }
            }
            catch (Exception e) { ShotProvenance.SafeLog("[HIT-PROV] ApplyPlayerStuff tag failed: " + e.Message); }
        }
    }

    [HarmonyPatch]
    class ShotProvenanceEpochPatch
    {
        // Capture the healthy pre-state. The match boundary runs after the original
        // StartGame and records no epoch when the game was already playing before it.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(GM_ArmsRace), "StartGame")]
        static void BeforeStartGame(out bool __state)
        {
            // A failed read leaves false, so the postfix still opens a generation if the game is
            // playing afterwards.
            __state = false;
            try { __state = GameManager.instance != null && GameManager.instance.isPlaying; } catch { }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(GM_ArmsRace), "StartGame")]
        static void AfterStartGame(bool __state, bool __runOriginal)
        {
            try
            {
                if (!__runOriginal) return;
                if (__state) return;
                if (GameManager.instance == null || !GameManager.instance.isPlaying) return;
                ShotProvenance.NewGeneration("StartGame");
            }
            catch { }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlayerManager), "ResetCharacters")]
        static void AfterResetCharacters()
        {
            // Every character reset is a boundary, so bullets still in flight lose their credit.
            try { ShotProvenance.NewGeneration("ResetCharacters"); }
            catch { }
        }
    }
}
