using System.Text;
using System.Text.RegularExpressions;
using Photon.Pun;

namespace CompetitiveRounds
{
    // Follows the game's state and keeps the local player's counters for the match being
    // played: Poll sees a match start (GameManager playing in an online room), which resets
    // the counters and opens them, and its end, which closes them.
    internal static class GameStateWatcher
    {
        internal static bool IsInMatch { get; private set; }
        internal static bool IsTracking { get; private set; }
        internal static string LocalSteamId => MatchTracker.LocalSteamId;
        internal static bool IsInOnlineRoom => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;

        // Another player's Steam id (the "u_id" property) in the current room, "" while none is
        // known; a "photon_" id is not a Steam id.
        internal static string OpponentSteamId
        {
            get
            {
                if (!PhotonNetwork.InRoom) return "";
                foreach (Photon.Realtime.Player p in PhotonNetwork.CurrentRoom.Players.Values)
                {
                    string id = p.IsLocal ? null : p.CustomProperties["u_id"]?.ToString();
                    if (!string.IsNullOrEmpty(id) && !id.StartsWith("photon_", System.StringComparison.Ordinal)) return id;
                }
                return "";
            }
        }

        internal static int LocalBulletsFiredThisMatch { get; private set; }
        internal static int LocalBulletsHitThisMatch { get; private set; }
        internal static int LocalHitsTakenThisMatch { get; private set; }
        internal static float LocalDamageTakenThisMatch { get; private set; }
        internal static int LocalBlocksActivatedThisMatch { get; private set; }
        internal static int LocalBlocksSuccessfulThisMatch { get; private set; }
        internal static int LocalUserBlocksSuccessfulThisMatch { get; private set; }
        internal static int LocalAbyssalActivationsThisMatch { get; private set; }

        // Instinct: set once the local picker's selection leaves the left-most card this match.
        internal static bool achLeftmostViolated;

        internal static void Poll()
        {
            IsInMatch = GameManager.instance != null && GameManager.instance.isPlaying;
            bool counting = IsInMatch && IsInOnlineRoom;
            if (counting && !IsTracking) StartTracking();
            else if (!counting && IsTracking) StopTracking();
        }

        private static void StartTracking()
        {
            LocalBulletsFiredThisMatch = LocalBulletsHitThisMatch = LocalHitsTakenThisMatch = 0;
            LocalBlocksActivatedThisMatch = LocalBlocksSuccessfulThisMatch = LocalUserBlocksSuccessfulThisMatch = 0;
            LocalDamageTakenThisMatch = 0f;
            LocalAbyssalActivationsThisMatch = 0;
            achLeftmostViolated = false;
            IsTracking = true;
            Plugin.Log.LogInfo("[MATCH] tracking started in room " + PhotonNetwork.CurrentRoom.Name);
        }

        private static void StopTracking()
        {
            IsTracking = false;
            Plugin.Log.LogInfo("[MATCH] tracking ended: fired=" + LocalBulletsFiredThisMatch + " hit=" + LocalBulletsHitThisMatch
                + " hits-taken=" + LocalHitsTakenThisMatch + " damage-taken=" + VanillaFixSupport.Float(LocalDamageTakenThisMatch)
                + " blocks=" + LocalBlocksActivatedThisMatch + " successful=" + LocalBlocksSuccessfulThisMatch + " user=" + LocalUserBlocksSuccessfulThisMatch);
            PerfGate.DumpAndReset();
        }

        // The counters move only while a match is tracked; callers read the counter back to
        // see whether their event was taken.
        internal static void OnLocalBulletFired(int count)
        {
            if (IsTracking && count > 0) LocalBulletsFiredThisMatch += count;
        }

        internal static void OnLocalBulletHit()
        {
            if (IsTracking) LocalBulletsHitThisMatch++;
        }

        internal static void OnLocalPlayerHit(float damage)
        {
            if (!IsTracking) return;
            LocalHitsTakenThisMatch++;
            LocalDamageTakenThisMatch += damage;
        }

        internal static void OnLocalBlockActivated()
        {
            if (IsTracking) LocalBlocksActivatedThisMatch++;
        }

        internal static void OnLocalBlockSuccessful(bool userChain)
        {
            if (!IsTracking) return;
            LocalBlocksSuccessfulThisMatch++;
            if (userChain) LocalUserBlocksSuccessfulThisMatch++;
        }

        // Deep End: the local fighter's abyssal eye opened.
        internal static void OnAbyssalActivatedLocal()
        {
            if (IsTracking) LocalAbyssalActivationsThisMatch++;
        }

        // A name as a player sees it: rich-text tags and control characters dropped, trimmed.
        internal static string CleanPlayerName(string name)
        {
            if (name == null) return "";
            var sb = new StringBuilder(name.Length);
            foreach (char c in Regex.Replace(name, "<[^<>]*>", ""))
                if (!char.IsControl(c)) sb.Append(c);
            return sb.ToString().Trim();
        }
    }
}
