using System.Collections.Generic;
using Photon.Pun;

namespace CompetitiveRounds
{
    // The regions this session has been connected to, in the order first seen; each new one is
    // logged with the list so far.
    internal static class RegionCatalog
    {
        private static readonly List<string> _seen = new List<string>();

        internal static void Tick()
        {
            if (!PhotonNetwork.IsConnectedAndReady) return;
            string region = PhotonNetwork.CloudRegion;
            if (string.IsNullOrEmpty(region) || _seen.Contains(region)) return;
            _seen.Add(region);
            var shown = new List<string>();
            foreach (string r in _seen) shown.Add(Shown(r));
            Plugin.Log.LogInfo("[REGION] connected to " + Shown(region) + " (seen this session: " + string.Join(", ", shown) + ")");
        }

        // A region as a log line may show it: masked on the broadcast identity.
        internal static string Shown(string region)
        {
            if (BroadcastMode.IsBroadcastIdentity) return "(masked)";
            return string.IsNullOrEmpty(region) ? "?" : region;
        }
    }
}
