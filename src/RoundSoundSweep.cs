using System.Collections;
using UnityEngine;

namespace CompetitiveRounds
{
    // Looping sounds a round started can outlive it when the room goes away under them; a
    // moment after the edge, every looping source still playing is stopped, the music's own
    // source excepted.
    internal static class RoundSoundSweep
    {
        private const float DelaySeconds = 0.5f;
        private const int DiagLines = 4;
        // The object running the due sweep; a destroyed host (the behaviour respawning) lets the
        // next edge schedule again.
        private static MonoBehaviour _host;

        internal static void Schedule(string why)
        {
            if (_host != null || Plugin.Instance == null) return;
            _host = Plugin.Instance;
            _host.StartCoroutine(SweepLater(why));
        }

        private static IEnumerator SweepLater(string why)
        {
            yield return new WaitForSecondsRealtime(DelaySeconds);
            _host = null;
            int stopped = 0;
            try
            {
                foreach (AudioSource source in Object.FindObjectsOfType<AudioSource>())
                {
                    if (source == null || !source.isPlaying || !source.loop || source == MusicEngine.Source) continue;
                    source.Stop();
                    stopped++;
                }
            }
            catch (System.Exception ex) { VanillaFixSupport.LogError("RoundSoundSweep", ex); }
            if (stopped > 0)
                VanillaFixSupport.DiagLimited("RoundSoundSweep", "round sound sweep (" + why + "): stopped " + stopped + " looping source(s)", DiagLines);
        }
    }
}
