using System.Collections;
using System.Globalization;
using UnityEngine;

namespace CompetitiveRounds
{
    // Step 0 of a dance: before anything dances, what of the local player's rig is there to move,
    // and whether something else already moves it (a channel the game drives would fight a dance).
    internal static class DanceStep0Probe
    {
        internal static IEnumerator BodyProbe(string note)
        {
            Player me = DanceEmotes.LocalPlayer();
            if (me == null) { Plugin.Log.LogInfo("[DANCE] bodyprobe " + note + ": no local player"); yield break; }
            PlayerWobblePosition wp = me.GetComponentInChildren<PlayerWobblePosition>(true);
            IKArmMove ik = me.GetComponentInChildren<IKArmMove>(true);
            Transform wob = wp != null ? wp.transform : null;
            Transform arm = ik != null ? ik.target : null;
            int legs = me.GetComponentsInChildren<IkLeg>(true).Length;
            Plugin.Log.LogInfo("[DANCE] bodyprobe " + note + ": wobble=" + (wob != null) + " armTarget=" + (arm != null)
                + " legs=" + legs + " win=" + DanceEmotes.WindowOpen() + " active=" + DanceEmotes.ActiveCount);
            Vector3 w0 = wob != null ? wob.position : default(Vector3);
            Vector3 a0 = arm != null ? arm.position : default(Vector3);
            float wMoved = 0f, aMoved = 0f;
            // Ten samples at 0.1 s realtime: the farthest each channel strayed from its start.
            for (int i = 0; i < 10; i++)
            {
                yield return new WaitForSecondsRealtime(0.1f);
                if (wob != null) wMoved = Mathf.Max(wMoved, Vector3.Distance(w0, wob.position));
                if (arm != null) aMoved = Mathf.Max(aMoved, Vector3.Distance(a0, arm.position));
            }
            Plugin.Log.LogInfo("[DANCE] bodyprobe " + note + " done: wobble moved " + wMoved.ToString("F2", CultureInfo.InvariantCulture)
                + ", arm moved " + aMoved.ToString("F2", CultureInfo.InvariantCulture) + " in 1 s");
        }
    }
}
