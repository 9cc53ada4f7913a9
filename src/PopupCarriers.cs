/*
 * Every call into the single shared PopupCarrierLedger goes through these wrappers. They supply
 * the current Photon room, realtime seconds and the total rounds played, then log the ledger's
 * Note. Property changes from remote players and a timed Tick can each yield a face value, which
 * ApplyNow equips on the card-choice visuals and reports back to the ledger as applied or not.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace CompetitiveRounds
{
    // Connects the popup carrier ledger to the live room, the clock and the
    // card-pick visualizer, applying picker faces as they arrive or on retry.
    internal static class PopupCarriers
    {
        private static readonly PopupCarrierLedger Ledger = new PopupCarrierLedger(new AvatarRules());

        private static object Room()
        {
            // Returns null instead of throwing when the room cannot be read.
            try { return PhotonNetwork.CurrentRoom; } catch { return null; }
        }

        private static double Now() { return Time.realtimeSinceStartup; }

        /// <summary>
        /// Logs the ledger's latest note, if there is one; every wrapper calls this after its
        /// ledger call so each decision ends up in the log.
        /// </summary>
        private static void Say()
        {
            var note = Ledger.Note;
            if (note != null) Plugin.Log.LogInfo("[POPUP] " + note);
        }

        private static int Rounds()
        {
            try
            {
                var gm = GM_ArmsRace.instance;
                // Sum of both round counters, or -1 when no ArmsRace instance exists or reading
                // the counters fails.
                return gm != null ? gm.p1Rounds + gm.p2Rounds : -1;
            }
            catch { return -1; }
        }

        internal static string PickNow()
        {
            var p = Ledger.PopupPick(Room(), Rounds());
            Say();
            return p;
        }

        internal static void GameStarted()
        {
            Ledger.GameStarted(Room());
            Say();
        }

        internal static string ForShow(int actor)
        {
            var p = PickNow();
            var flip = Ledger.Show(Room(), actor, p, Now());
            Say();
            return flip;
        }

        internal static void Applied(int actor, bool committed)
        {
            Ledger.Applied(actor, committed, Now());
            Say();
        }

        internal static void Ended()
        {
            Ledger.EndSession(Room());
            Say();
        }

        internal static void Arrived(Photon.Realtime.Player target, Hashtable changed)
        {
            // Ignores the local player's own changes and any update that does not carry the face
            // key.
            if (target == null || target.IsLocal || changed == null || !changed.ContainsKey(FacePublisher.PROP_FACE)) return;
            var flip = Ledger.Arrived(Room(), target.ActorNumber,
                changed[FacePublisher.PROP_FACE] as string, PickNow(), Now());
            Say();
            if (flip != null) ApplyNow(target.ActorNumber, flip, "on arrival");
        }

        internal static void Tick()
        {
            // Runs the ledger tick on every 15th frame, which is four times a second at 60 fps.
            if (Time.frameCount % 15 != 0) return; // 4 Hz at 60fps
            var flip = Ledger.Tick(Room(), Now());
            Say();
            if (flip != null) ApplyNow(Ledger.Shown, flip, "on retry");
        }

        private static void ApplyNow(int actor, string value, string when)
        {
            var viz = CardChoiceVisuals.instance;
            // A missing visuals instance counts as a failed apply and is still reported to the
            // ledger.
            bool applied = viz != null && FacePublisher.ApplySerialized(value, actor, viz.gameObject);
            Ledger.Applied(actor, applied, Now());
            Say();
            if (applied)
                Plugin.Log.LogInfo("[POPUP] CardChoiceVisuals: applied picker face "
                    + "(the value its picker published bound to this pick, " + when + ") (actor=" + actor + ")");
        }
    }
}
