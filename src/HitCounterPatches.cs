/*
 * Hooks into damage and bullet hits to report them to GameStateWatcher. The TakeDamage postfix
 * reports damage the local character takes from a player whose view is not local, and can log up
 * to eight friendly-fire diagnostic lines. The ProjectileHit prefix credits the local player's
 * unblocked hits on an enemy player. It gives the credit back to ShotProvenance when the match
 * counter does not rise.
 */
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace CompetitiveRounds
{
    // Reports hits the local player takes from remote players, with an optional
    // friendly-fire diagnostic in rooms that have the "cr_ff" property.
    [HarmonyPatch]
    internal class HealthHandlerTakeDamageCounterPatch
    {
        /// <summary>
        /// This counts down with each diagnostic line, and none are logged once it reaches zero.
        /// </summary>
        private static int _ffDiagRemaining = 8;

        // TakeDamage has several overloads; patch the one with the most parameters.
        private static MethodBase TargetMethod()
        {
            MethodInfo best = null;
            int bestCount = -1;
            foreach (MethodInfo m in typeof(HealthHandler).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (m.Name != "TakeDamage") continue;
                int count = m.GetParameters().Length;
                if (count > bestCount)
                {
                    bestCount = count;
                    best = m;
                }
            }
            return best;
        }

        /// <summary>
        /// Harmony binds the damage, damagingWeapon and damagingPlayer arguments by name, so the
        /// chosen overload must declare parameters with those names.
        /// </summary>
        private static void Postfix(HealthHandler __instance, Vector2 damage, GameObject damagingWeapon, Player damagingPlayer)
        {
            try
            {
                if (damagingPlayer == null) return;
                // Damage vectors with a magnitude of 0.01 or less are ignored.
                if (damage.magnitude <= 0.01f) return;
                try
                {
                    if (Plugin.ShowBlockDebug != null && Plugin.ShowBlockDebug.Value && PhotonNetwork.InRoom
                        && PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.CustomProperties != null
                        && PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey("cr_ff") && _ffDiagRemaining > 0)
                    {
                        CharacterData source = damagingPlayer != null ? damagingPlayer.GetComponent<CharacterData>() : null;
                        CharacterData target = __instance != null ? __instance.GetComponentInParent<CharacterData>() : null;
                        int sourceTeam = source != null && source.player != null ? source.player.TeamID : -1;
                        int targetTeam = target != null && target.player != null ? target.player.TeamID : -1;
                        // When the source team is unknown (-1), the hit is never reported as
                        // same-team.
                        bool sameTeam = sourceTeam >= 0 && sourceTeam == targetTeam;
                        _ffDiagRemaining--;
                        Plugin.Log.LogInfo(string.Format("[FF-DIAG] dmg={0:F1} src_team={1} tgt_team={2} same_team={3} weapon='{4}'",
                            damage.magnitude, sourceTeam, targetTeam, sameTeam, damagingWeapon != null ? damagingWeapon.name : "(null)"));
                    }
                }
                catch { }
                // The view on the player's data is preferred, with the player's own PhotonView as
                // a fallback.
                PhotonView sourceView = damagingPlayer.data?.view ?? damagingPlayer.GetComponent<PhotonView>();
                PhotonView targetView = __instance != null ? __instance.GetComponentInParent<PhotonView>() : null;
                try
                {
                    // Only hits where the target view is local and the source view is not are
                    // reported.
                    if (targetView != null && targetView.IsMine && sourceView != null && !sourceView.IsMine)
                        GameStateWatcher.OnLocalPlayerHit(damage.magnitude);
                }
                catch { }
            }
            catch { }
        }
    }

    // Counts direct, unblocked hits of the local player's bullets on an enemy player.
    [HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
    internal class ProjectileHit_DirectHitCounter_Patch
    {
        private static void Prefix(ProjectileHit __instance, int viewID, bool wasBlocked)
        {
            try
            {
                if (wasBlocked) return;
                // A viewID of -1 returns before any view lookup.
                if (viewID == -1) return;
                Player owner = __instance != null ? __instance.ownPlayer : null;
                if (owner == null || owner.data == null || owner.data.view == null || !owner.data.view.IsMine) return;
                PhotonView hitView = PhotonNetwork.GetPhotonView(viewID);
                if (hitView == null) return;
                Player hitPlayer = hitView.GetComponent<Player>();
                // The Player component may be on the view's object or on a parent.
                if (hitPlayer == null) hitPlayer = hitView.GetComponentInParent<Player>();
                if (hitPlayer == null) return;
                if (hitPlayer.TeamID == owner.TeamID) return;
                // A hit counts only if ShotProvenance gives up a credit for this projectile.
                if (!ShotProvenance.TryConsumeHit(__instance)) return;
                int before = GameStateWatcher.LocalBulletsHitThisMatch;
                try { GameStateWatcher.OnLocalBulletHit(); } catch { }
                bool counted;
                try { counted = GameStateWatcher.LocalBulletsHitThisMatch > before; }
                catch { counted = false; }
                // If OnLocalBulletHit did not raise the counter, for example from 5 to 5, the
                // credit is returned so it is not lost.
                if (!counted) ShotProvenance.ReleaseHitCredit(__instance);
            }
            catch { }
        }
    }
}
