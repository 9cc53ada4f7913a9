using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace CompetitiveRounds
{
    // After each connection to the master server, a few ping samples to the region, logged as
    // one line; the broadcast identity's line hides the region.
    internal static class RegionPingSweep
    {
        private const int Samples = 5;
        private const float SampleSeconds = 0.5f;
        private static readonly List<int> _pings = new List<int>();
        private static bool _due;
        private static float _nextAt;

        internal static void NoteConnectedToMaster()
        {
            _due = true;
            _pings.Clear();
            _nextAt = Time.realtimeSinceStartup + SampleSeconds;
        }

        internal static void Tick()
        {
            if (!_due || Time.realtimeSinceStartup < _nextAt) return;
            // A connection lost mid-sweep ends it; the next connection starts another.
            if (!PhotonNetwork.IsConnectedAndReady) { _due = false; return; }
            _nextAt = Time.realtimeSinceStartup + SampleSeconds;
            _pings.Add(PhotonNetwork.GetPing());
            if (_pings.Count < Samples) return;
            _due = false;
            _pings.Sort();
            Plugin.Log.LogInfo("[REGION-PING] " + RegionCatalog.Shown(PhotonNetwork.CloudRegion) + ": median " + _pings[Samples / 2]
                + " ms (min " + _pings[0] + ", max " + _pings[Samples - 1] + ", " + Samples + " samples)");
        }
    }
}
