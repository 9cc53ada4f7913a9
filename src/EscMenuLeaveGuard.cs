namespace CompetitiveRounds
{
    // Armed while this client fights in a competitive room, where leaving through the ESC menu
    // forfeits; a room edge always disarms it first.
    internal static class EscMenuLeaveGuard
    {
        private static bool _armed;

        internal static void Arm()
        {
            if (_armed) return;
            _armed = true;
            Plugin.Log.LogInfo("[ESC-GUARD] armed");
        }

        internal static void Disarm()
        {
            if (!_armed) return;
            _armed = false;
            Plugin.Log.LogInfo("[ESC-GUARD] disarmed");
        }
    }
}
