using Photon.Pun;

namespace CompetitiveRounds
{
    // The rules the room was made with (same cards, friendly fire), latched when the fighter
    // joins so a later property change can't move them mid-game.
    internal static class RoomRules
    {
        internal static bool SameCards;
        // The rules property as it was latched; null before a latch.
        internal static string LatchedProp;
        // Friendly fire as latched; null while nothing is latched (the game's own default, on).
        internal static bool? FriendlyFire;

        // The room property that carries the rules a room was made with, as "ff=X;sc=Y".
        internal const string Prop = "cr_rules";

        internal enum LatchVerdict { Defaults, Latched, Mismatch }

        // The rules this client asks for when it makes a room (the test lever sets them); null
        // asks for the defaults, which put no stamp on the room.
        private static string _chosen;

        internal static string PropToStamp()
        {
            return _chosen;
        }

        // Reads "ff=X;sc=Y" (0 or 1 each, both named once) into its two rules.
        private static bool TryParse(string v, out bool ff, out bool sc)
        {
            ff = true; sc = false;
            bool seenFf = false, seenSc = false;
            string[] parts = (v ?? "").Split(';');
            if (parts.Length != 2) return false;
            foreach (string part in parts)
            {
                string[] kv = part.Trim().Split('=');
                if (kv.Length != 2 || (kv[1] != "0" && kv[1] != "1")) return false;
                bool on = kv[1] == "1";
                if (kv[0] == "ff" && !seenFf) { ff = on; seenFf = true; }
                else if (kv[0] == "sc" && !seenSc) { sc = on; seenSc = true; }
                else return false;
            }
            return true;
        }

        private static string Stamp(bool ff, bool sc)
        {
            return "ff=" + (ff ? "1" : "0") + ";sc=" + (sc ? "1" : "0");
        }

        // Latches the room's stamped rules on the join. A room whose rules differ from the ones
        // this client asked for, or whose stamp can't be read, is a mismatch and latches nothing;
        // a room without a stamp plays the defaults.
        internal static LatchVerdict LatchOnJoin(Photon.Realtime.Room room, string role)
        {
            ResetLatched();
            string prop = room != null ? room.CustomProperties[Prop] as string : null;
            bool ff = true, sc = false;
            bool readable = prop == null || TryParse(prop, out ff, out sc);
            bool wantFf = true, wantSc = false;
            if (_chosen != null) TryParse(_chosen, out wantFf, out wantSc);
            if (!readable || (_chosen != null && (ff != wantFf || sc != wantSc)))
            {
                Plugin.Log.LogWarning("[ROOM-RULES] " + role + " mismatch in room " + (room != null ? room.Name : "(none)")
                    + ": room '" + (prop ?? "(defaults)") + "' asked '" + (_chosen ?? "(defaults)") + "'");
                return LatchVerdict.Mismatch;
            }
            if (prop == null)
            {
                Plugin.Log.LogInfo("[ROOM-RULES] " + role + " joined a room with the default rules");
                return LatchVerdict.Defaults;
            }
            FriendlyFire = ff;
            SameCards = sc;
            LatchedProp = prop;
            Plugin.Log.LogInfo("[ROOM-RULES] " + role + " latched '" + prop + "' in room " + room.Name);
            return LatchVerdict.Latched;
        }

        // The room is gone: its rules no longer hold.
        internal static void ResetLatched()
        {
            SameCards = false;
            FriendlyFire = null;
            LatchedProp = null;
        }

        // The test lever: outside a room only, chooses the rules the next room is made with and
        // latches them now, so what the lever set can be read back.
        internal static bool DevLatchForTest(string v)
        {
            bool ff, sc;
            if (PhotonNetwork.InRoom || !TryParse(v, out ff, out sc)) return false;
            _chosen = Stamp(ff, sc);
            FriendlyFire = ff;
            SameCards = sc;
            LatchedProp = _chosen;
            return true;
        }

        // Drops the lever's rules; a room's latch stays while the room is played.
        internal static bool DevReleaseTest()
        {
            bool released = _chosen != null;
            _chosen = null;
            if (!PhotonNetwork.InRoom) ResetLatched();
            return released;
        }
    }
}
