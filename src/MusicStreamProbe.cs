using UnityEngine;

namespace CompetitiveRounds
{
    // Watches the music stream once a second: a source stopped under a track that should play
    // (a scene load, another part's sound sweep) is started again.
    internal static class MusicStreamProbe
    {
        private static float _nextAt;

        internal static void Tick()
        {
            if (Time.realtimeSinceStartup < _nextAt) return;
            _nextAt = Time.realtimeSinceStartup + 1f;
            AudioSource source = MusicEngine.Source;
            if (source == null || MusicEngine.CurrentClip == null || source.isPlaying) return;
            source.Play();
            Plugin.Log.LogWarning("[MUSIC] stream probe: " + MusicEngine.CurrentClip + " had stopped; restarted");
        }

        // A room load is when sources get stopped, so the next tick probes at once.
        internal static void OnRoomJoined()
        {
            _nextAt = 0f;
        }
    }
}
