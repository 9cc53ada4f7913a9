using System.Diagnostics;

namespace CompetitiveRounds
{
    // The join timeline's identifiers and clock, as the readmit requests and ladder lines use them.
    internal static class JoinTimeline
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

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
