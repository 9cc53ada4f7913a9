using System;
using System.Diagnostics;
using System.Globalization;

namespace CompetitiveRounds
{
    // The join timeline's identifiers and clock, as the readmit requests and ladder lines use them,
    // and a queue join attempt's timeline: each step of the attempt is logged as [JOIN-TL] with the
    // time since the attempt's first step and the attempt's ordinal.
    internal static class JoinTimeline
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        // The joiner's attempt ordinal (QueueRoomJoiner sets it); 1 until it does.
        internal static Func<int> AttemptOrdinal;

        private static bool _armed;
        private static long _armedAtMs;
        private static int _steps;

        // A step while a queue room is pending (or the timeline already runs) is logged; the
        // first one arms the timeline. Steps outside a queue join (a menu reconnect) are not
        // part of any attempt and stay out. The attempt ends with the player in the room: at its
        // spawn (or the spawn's timeout) when a seat is pending, else at the room itself.
        internal static void Step(string step, string detail)
        {
            if (!_armed)
            {
                if (string.IsNullOrEmpty(Plugin.PendingRankedRoom)) return;
                _armed = true;
                _armedAtMs = Clock.ElapsedMilliseconds;
                _steps = 0;
            }
            _steps++;
            int ordinal = 1;
            try { if (AttemptOrdinal != null) ordinal = AttemptOrdinal(); } catch { }
            long t = Clock.ElapsedMilliseconds - _armedAtMs;
            Plugin.Log.LogInfo("[JOIN-TL] +" + t.ToString(CultureInfo.InvariantCulture) + "ms a" + ordinal.ToString(CultureInfo.InvariantCulture)
                + " " + step + (string.IsNullOrEmpty(detail) ? "" : " " + detail));
            if (step == "spawned" || step == "spawn_timeout" || (step == "in_ranked_room" && Diag2v2.PendingSlot() < 0))
                Disarm(step);
        }

        // Ends the attempt's timeline; the next step of a new join starts a fresh one.
        internal static void Disarm(string why)
        {
            if (!_armed) return;
            _armed = false;
            Plugin.Log.LogInfo("[JOIN-TL] disarmed (" + why + ") after " + _steps.ToString(CultureInfo.InvariantCulture) + " steps");
        }

        // The room's own part of its name (the server names rooms mode_n_nonce), enough to tell
        // rooms apart in a step; "-" for no room.
        internal static string Nonce(string room)
        {
            if (string.IsNullOrEmpty(room)) return "-";
            int cut = room.LastIndexOf('_');
            return cut >= 0 && cut < room.Length - 1 ? room.Substring(cut + 1) : room;
        }

        // The first eight characters of an id, enough to tell lobbies apart in a log line.
        internal static string Id8(string id)
        {
            if (string.IsNullOrEmpty(id)) return "";
            return id.Length <= 8 ? id : id.Substring(0, 8);
        }

        // Milliseconds since the client started, the client's clock in a request.
        internal static int ClientMs() { return (int)System.Math.Min(int.MaxValue, Clock.ElapsedMilliseconds); }
    }
}
