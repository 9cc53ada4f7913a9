using System;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace CompetitiveRounds
{
    // Publishes this build's identity as a player property before joining a room, and logs
    // the build and property keys of every other player in the room. Player properties are
    // cached on the Player object, so polling them once per second costs no traffic; a
    // player's line is printed again only when its tracked values change.
    internal static class PeerBuild
    {
        /// <summary>
        /// A player's line is logged at most once per second.
        /// </summary>
        private const float SCAN_INTERVAL_S = 1f;

        /// <summary>
        /// realtimeSinceStartup time of the next allowed scan; zero at start so the first in-room
        /// tick scans at once.
        /// </summary>
        private static float _nextScan;
        /// <summary>
        /// Last Values string logged per actor number. A player is logged again only when this
        /// string changes, so key changes that leave the tracked values alone print nothing new.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, string> _printed = new System.Collections.Generic.Dictionary<int, string>();
        /// <summary>
        /// Name of the room the entries in _printed belong to; empty while outside a room.
        /// </summary>
        private static string _room = "";
        /// <summary>
        /// The two flags make staging one-shot: after a success or a failure, StageBuildProp does
        /// nothing more for the rest of the session.
        /// </summary>
        private static bool _staged;
        private static bool _stageFailed;

        // "<version>|<channel>|<commit>". The commit is the first 12 characters after the '+'
        // of the assembly's informational version, or "nosha" when there is none.
        internal static string BuildValue()
        {
            string channel = "thunderstore", commit = "nosha";
            try
            {
                var attr = (System.Reflection.AssemblyInformationalVersionAttribute)
                    Attribute.GetCustomAttribute(typeof(PeerBuild).Assembly, typeof(System.Reflection.AssemblyInformationalVersionAttribute));
                string informational = attr != null ? attr.InformationalVersion : null;
                int plus = informational != null ? informational.IndexOf('+') : -1;
                // Needs at least one character after the '+'; a trailing '+' keeps "nosha". For
                // example "1.0+abcdef0123456789" gives commit "abcdef012345".
                if (plus >= 0 && plus + 1 < informational.Length)
                {
                    string hash = informational.Substring(plus + 1);
                    commit = hash.Length > 12 ? hash.Substring(0, 12) : hash;
                }
            }
            catch { }
            return "1.41.0|" + channel + "|" + commit;
        }

        // Stages the build tag once, outside a room and only in one of the accepted client
        // states. A tag outside its limits or a refused call is not retried.
        internal static void StageBuildProp(string source)
        {
            try
            {
                if (_staged || _stageFailed) return;
                // Only before joining. Inside a room the call would be skipped, and no later call
                // stages the tag either.
                if (PhotonNetwork.InRoom) return;
                ClientState state = PhotonNetwork.NetworkClientState;
                // Any other client state returns without marking a failure, so a later call in an
                // accepted state still stages.
                if (state != ClientState.ConnectedToMasterServer
                    && state != ClientState.PeerCreated
                    && state != ClientState.ConnectingToNameServer
                    && state != ClientState.DisconnectingFromMasterServer) return;
                Photon.Realtime.Player lp = PhotonNetwork.LocalPlayer;
                if (lp == null) return;
                string value = BuildValue();
                // The tag is checked with the same SplitBuild used on peers' tags, so this build
                // never publishes a tag that it would reject itself.
                if (SeatEvidenceCore.SplitBuild(value) == null)
                {
                    _stageFailed = true;
                    Plugin.Log.LogWarning("[BUILD-PROP] not staged: the build tuple is outside its limits (" + value.Length + " chars)");
                    return;
                }
                lp.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { PeerBuildCore.BuildProp, value } });
                _staged = true;
                Plugin.Log.LogInfo("[BUILD-PROP] staged " + PeerBuildCore.BuildProp + "=" + value + " pre-join (" + source + ", state=" + state.ToString() + ")");
            }
            catch (Exception ex)
            {
                _stageFailed = true; // one shot - if the game refuses, do not retry in a tight loop
                try { Plugin.Log.LogWarning("[BUILD-PROP] staging failed: " + ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Called often. It scans other players at most once per SCAN_INTERVAL_S and wipes the
        /// printed cache on leaving a room, so the same players are logged again after a rejoin.
        /// </summary>
        internal static void Tick()
        {
            try
            {
                if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
                {
                    // Clears only once per departure instead of on every tick outside a room.
                    if (_room.Length > 0 || _printed.Count > 0)
                    {
                        _printed.Clear();
                        _room = "";
                    }
                    return;
                }

                float now = Time.realtimeSinceStartup;
                if (now < _nextScan) return;
                _nextScan = now + SCAN_INTERVAL_S;

                string room = PhotonNetwork.CurrentRoom.Name ?? "";
                // A different room resets the cache, because actor numbers are per room and would
                // collide.
                if (room != _room)
                {
                    _printed.Clear();
                    _room = room;
                }

                Photon.Realtime.Player[] others = PhotonNetwork.PlayerListOthers;
                if (others == null) return;
                foreach (Photon.Realtime.Player p in others)
                {
                    if (p == null) continue;
                    var props = new System.Collections.Generic.Dictionary<string, string>();
                    ExitGames.Client.Photon.Hashtable ht = p.CustomProperties;
                    if (ht != null)
                    {
                        foreach (object key in ht.Keys)
                        {
                            if (key == null) continue;
                            object value = ht[key];
                            // Keys are compared by their ToString form. A null value is kept as
                            // null, and Token renders it as "null".
                            props[key.ToString()] = value != null ? value.ToString() : null;
                        }
                    }

                    string values = PeerBuildCore.Values(props);
                    string before;
                    // Unchanged tracked values skip the log line even when other keys differ.
                    if (_printed.TryGetValue(p.ActorNumber, out before) && before == values) continue;
                    _printed[p.ActorNumber] = values;
                    Plugin.Log.LogInfo(PeerBuildCore.Line(p.ActorNumber, props));
                }
            }
            catch { }
        }
    }

    internal static class PeerBuildCore
    {
        internal const string BuildProp = "cr_build";
        internal const string OurPrefix = "cr_";
        /// <summary>
        /// At most this many keys go on one log line; more keys go to continuation lines.
        /// </summary>
        internal const int KEYS_PER_LINE = 32;
        internal const int MAX_TOKEN = 40;
        internal const int MAX_KEY = 64;
        /// <summary>
        /// KEY_HEAD is smaller than MAX_KEY, which leaves room for the "~length#hash" suffix on a
        /// cut key.
        /// </summary>
        internal const int KEY_HEAD = 48;

        // The tracked keys, in alphabetical order so that two lines from different sessions
        // can be compared by eye.
        internal static readonly string[] ValueKeys = new string[]
        {
            "cr_build", "cr_dc2", "cr_dc3", "cr_ffacfg", "cr_game_token_v", "cr_grow2",
            "cr_msv2", "cr_pois2", "cr_pois3", "cr_prox1", "cr_saw1", "cr_wcd1"
        };

        // Player properties are client-writable, so a value is sanitised before it reaches
        // the log: any character outside letters, digits and "_.|+:-" becomes '?', and the
        // result is capped at MAX_TOKEN characters followed by '~'.
        internal static string Token(string s)
        {
            if (s == null) return "null";
            // The extra one leaves room for the '~' marker.
            System.Text.StringBuilder sb = new System.Text.StringBuilder(Math.Min(s.Length, MAX_TOKEN + 1));
            for (int i = 0; i < s.Length; i++)
            {
                // The check runs before each append, so the output is at most MAX_TOKEN kept
                // characters plus '~'. A value of exactly MAX_TOKEN characters gets no '~'.
                if (sb.Length >= MAX_TOKEN) { sb.Append('~'); break; }
                char c = s[i];
                bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                    || c == '_' || c == '.' || c == '|' || c == '+' || c == ':' || c == '-';
                sb.Append(ok ? c : '?');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Fixed-order "key=value" list of ValueKeys. A missing key shows as '-', so a key that was
        /// never set can be told apart from a null value.
        /// </summary>
        internal static string Values(System.Collections.Generic.IDictionary<string, string> props)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < ValueKeys.Length; i++)
            {
                if (i > 0) sb.Append(' ');
                string key = ValueKeys[i];
                sb.Append(key).Append('=');
                string value;
                if (props != null && props.TryGetValue(key, out value)) sb.Append(Token(value));
                else sb.Append('-');
            }
            return sb.ToString();
        }

        // Sanitised like Token. A key longer than MAX_KEY keeps its first KEY_HEAD characters
        // plus its total length, and a changed or shortened key gets an FNV-1a hash over the
        // whole key, so two keys that differ only past the cut stay distinct.
        internal static string KeyToken(string s)
        {
            if (s == null) return "null";
            System.Text.StringBuilder sb = new System.Text.StringBuilder(Math.Min(s.Length, MAX_KEY) + 16);
            bool changed = false;
            bool trunc = s.Length > MAX_KEY;
            int take = trunc ? KEY_HEAD : s.Length;
            // The loop covers the whole key, not just the kept head, so a bad character past the
            // cut still sets changed.
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                    || c == '_' || c == '.' || c == '|' || c == '+' || c == ':' || c == '-';
                if (!ok) changed = true;
                if (i < take) sb.Append(ok ? c : '?');
            }
            if (trunc) sb.Append('~').Append(s.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (changed || trunc)
            {
                uint h = 2166136261u;
                // FNV-1a over UTF-16 code units: offset basis 2166136261, prime 16777619. The uint
                // arithmetic wraps.
                for (int i = 0; i < s.Length; i++) { h ^= s[i]; h *= 16777619u; }
                sb.Append('#').Append(h.ToString("x8", System.Globalization.CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        // One entry per player, keyed by actor number. Keys beyond KEYS_PER_LINE continue on
        // further lines.
        internal static string Line(int actor, System.Collections.Generic.IDictionary<string, string> props)
        {
            System.Collections.Generic.List<string> keys = new System.Collections.Generic.List<string>();
            int ours = 0;
            if (props != null)
            {
                foreach (string k in props.Keys)
                {
                    if (k == null) continue;
                    keys.Add(k);
                    // Ordinal match, so "CR_" in another case does not count as ours.
                    if (k.StartsWith(OurPrefix, StringComparison.Ordinal)) ours++;
                }
            }
            keys.Sort(StringComparer.Ordinal);

            System.Text.StringBuilder sb = new System.Text.StringBuilder("[PEER-BUILD] actor=");
            sb.Append(actor).Append(" keys=").Append(keys.Count).Append(" ours=")
              .Append(ours > 0 ? ours.ToString(System.Globalization.CultureInfo.InvariantCulture) : "none").Append(" list=");
            // Ceiling division. For example 70 keys gives (70+31)/32 = 3 lines. With no keys there
            // is still one line.
            int lines = keys.Count == 0 ? 1 : (keys.Count + KEYS_PER_LINE - 1) / KEYS_PER_LINE;
            for (int i = 0; i < keys.Count && i < KEYS_PER_LINE; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(KeyToken(keys[i]));
            }
            if (keys.Count == 0) sb.Append('-');
            // The continuation hint only when there is a continuation.
            if (lines > 1) sb.Append(" lines=").Append(lines);
            // The tracked values go only on the first line; continuation lines carry keys alone.
            sb.Append(' ').Append(Values(props));
            for (int seg = 1; seg < lines; seg++)
            {
                sb.Append("\n[PEER-BUILD] actor=").Append(actor).Append(" list(")
                  .Append(seg + 1).Append('/').Append(lines).Append(")=");
                for (int i = seg * KEYS_PER_LINE; i < keys.Count && i < (seg + 1) * KEYS_PER_LINE; i++)
                {
                    // Each segment starts with no comma, since its first index is
                    // seg*KEYS_PER_LINE.
                    if (i > seg * KEYS_PER_LINE) sb.Append(',');
                    sb.Append(KeyToken(keys[i]));
                }
            }
            return sb.ToString();
        }
    }
}
