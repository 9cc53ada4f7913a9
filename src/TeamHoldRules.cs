/*
 * Holds the rules and small state machines that keep a dropped player's seat reserved in team and
 * ovt rooms. PinRoom records each room's pin in a static dictionary, and Flagged reads it back, so
 * many checks here decline to act in rooms that were never pinned. A hold travels as a nine-field
 * colon string that TryParseHold reads, IsLive classifies and Rank orders. Writer and ReturnRoute
 * do no I/O: Writer returns actions for its caller to run and takes each answer back through its
 * On* methods and Tick, while ReturnRoute only records stage results. Snapshots are compared
 * through FNV digests, and HoldGate and LiveGate keep static state that ClearPins, HoldGate.Clear
 * and LiveGate.Reset reset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace CompetitiveRounds
{
    internal static class TeamHoldRules
    {
        internal const string MODE_TEAM = "team";
        internal const string MODE_OVT = "ovt";
        internal const string KEY_TH = "cr_th";
        internal const string KEY_TRD = "cr_trd";
        internal const string KEY_TGID = "cr_tgid";
        internal const string KEY_VLEAVE = "cr_vleave";
        internal const string KEY_SPEC = "cr_spec";
        internal const bool ViaMasterArm = true;
        /// <summary>
        /// Seconds that must pass after a leave before PointAfterLeave gives any answer other than
        /// Wait.
        /// </summary>
        internal const double PurgeDelay = 0.7;
        internal const string KEY_TSN = "cr_tsn";
        internal const string KEY_TBD = "cr_tbd";
        internal const string KEY_RDT = "cr_rdt";
        internal const string KEY_TOFF = "cr_toff";
        internal const string KEY_TAP = "cr_tap";
        /// <summary>
        /// Seconds after a pick phase starts before a missing record counts as late in RecordLate.
        /// </summary>
        internal const double RecordLateS = 4.0;

        /// <summary>
        /// Room name to pin, compared ordinally. Static and shared by every caller, and only
        /// ClearPins empties it.
        /// </summary>
        private static readonly Dictionary<string, Pin> _pins =
            new Dictionary<string, Pin>(StringComparer.Ordinal);

        /// <summary>
        /// Settings captured when a room is pinned. Roster holds the user ids that HoldGate,
        /// HeldCensusSeat and AttestTarget accept.
        /// </summary>
        internal sealed class Pin
        {
            internal string Room;
            internal bool Hold;
            internal string Mode;
            internal string SeriesId;
            internal readonly HashSet<string> Roster =
                new HashSet<string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Maps a seat slot to team 0 or 1. In team mode slots pair off by slot / 2, so slots 0 and
        /// 1 give team 0 and slots 2 and 3 give team 1. In ovt mode only slot 0 is team 0 and every
        /// other slot is team 1. A negative slot or any other mode gives -1.
        /// </summary>
        internal static int SlotToTeam(string mode, int slot)
        {
            if (slot < 0) return -1;
            if (mode == MODE_TEAM) return slot / 2;
            if (mode == MODE_OVT) return slot == 0 ? 0 : 1;
            return -1;
        }

        /// <summary>
        /// Parsed form of a hold string. Fields are mutable, so With is used to derive a changed
        /// copy instead of editing a key that other code may still hold.
        /// </summary>
        internal sealed class HoldKey
        {
            internal char State;
            internal int Seq;
            internal int HoldS;
            internal int Writer;
            internal int BoundActor;

            /// <summary>
            /// Writes HoldId:Slot:Team:G:State:Seq:HoldS:Writer:BoundActor, the exact nine-field
            /// layout TryParseHold reads. A colon inside HoldId or G would shift the fields and
            /// make the string unparseable.
            /// </summary>
            internal string Format()
            {
                return HoldId + ":" + I(Slot) + ":" + I(Team) + ":" + G + ":"
                    + State + ":" + I(Seq) + ":" + I(HoldS) + ":" + I(Writer)
                    + ":" + I(BoundActor);
            }

            /// <summary>
            /// Returns a copy with only State and Seq replaced. Writer uses this to move a hold
            /// forward while the ids and slot stay as they were.
            /// </summary>
            internal HoldKey With(char state, int seq)
            {
                return new HoldKey
                {
                    HoldId = HoldId, Slot = Slot, Team = Team, G = G,
                    State = state, Seq = seq, HoldS = HoldS, Writer = Writer,
                    BoundActor = BoundActor
                };
            }

            internal string HoldId = "";
            internal int Slot = -1;
            internal int Team = -1;
            internal string G = "";
        }

        internal static string I(int v)
        {
            return v.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Uses invariant culture and integer style, so a sign or surrounding whitespace is
        /// accepted. Null, non-numeric and out-of-range text all return dflt instead of throwing.
        /// </summary>
        internal static int ParseInt(string s, int dflt)
        {
            int v;
            return int.TryParse(s, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out v) ? v : dflt;
        }

        /// <summary>
        /// Pins are first-write-wins. A second call for a room that is already pinned is ignored,
        /// even with different settings, until ClearPins runs. Null or empty roster entries are
        /// dropped.
        /// </summary>
        internal static void PinRoom(string room, bool hold, string mode,
            string seriesId, IEnumerable<string> roster)
        {
            if (string.IsNullOrEmpty(room) || _pins.ContainsKey(room)) return;
            var p = new Pin { Room = room, Hold = hold, Mode = mode,
                              SeriesId = seriesId };
            if (roster != null)
                foreach (var u in roster)
                    if (!string.IsNullOrEmpty(u)) p.Roster.Add(u);
            _pins[room] = p;
        }

        internal static Pin PinFor(string room)
        {
            if (room == null) return null;
            Pin p;
            return _pins.TryGetValue(room, out p) ? p : null;
        }

        /// <summary>
        /// True only when the room has a pin, that pin has Hold set, and its mode is team or ovt.
        /// </summary>
        internal static bool Flagged(string room)
        {
            var p = PinFor(room);
            return p != null && p.Hold &&
                (p.Mode == MODE_TEAM || p.Mode == MODE_OVT);
        }

        internal static void ClearPins()
        {
            _pins.Clear();
        }

        /// <summary>
        /// Splits on ':' and needs exactly nine parts plus a one-letter state taken from p, o, c,
        /// b, e or x. For example "h1:2:1:g7:o:3:30:5:0" gives slot 2, team 1, state o and seq 3.
        /// Numeric fields that fail to parse fall back to -1 or 0.
        /// </summary>
        internal static bool TryParseHold(string s, out HoldKey key)
        {
            key = null;
            if (string.IsNullOrEmpty(s)) return false;
            var v = s.Split(':');
            if (v.Length != 9 || v[4].Length != 1) return false;
            if ("pocbex".IndexOf(v[4][0]) < 0) return false;
            key = new HoldKey
            {
                HoldId = v[0], Slot = ParseInt(v[1], -1),
                Team = ParseInt(v[2], -1), G = v[3],
                State = v[4][0], Seq = ParseInt(v[5], -1),
                HoldS = ParseInt(v[6], 0), Writer = ParseInt(v[7], 0),
                BoundActor = ParseInt(v[8], 0)
            };
            // key stays set even when this returns false, for a negative slot or seq or an empty
            // G, so callers must test the return value before using key.
            return key.Slot >= 0 && key.Seq >= 0 && !string.IsNullOrEmpty(key.G);
        }

        /// <summary>
        /// States p, o, c and b count as live. e and x, the two highest ranks, do not.
        /// </summary>
        internal static bool IsLive(char state)
        {
            return state == 'p' || state == 'o' || state == 'c' || state == 'b';
        }

        internal static bool ThLive(string th)
        {
            HoldKey k;
            return TryParseHold(th, out k) && IsLive(k.State);
        }

        /// <summary>
        /// trd is a ';'-separated list of g:slot:kind entries, and any kind matches. The prefix
        /// keeps its trailing colon, so slot 2 matches "g7:2:h" but not "g7:21:h".
        /// </summary>
        internal static bool TrdHas(string trd, string g, int slot)
        {
            if (string.IsNullOrEmpty(trd) || string.IsNullOrEmpty(g)) return false;
            var prefix = g + ":" + I(slot) + ":";
            foreach (var e in trd.Split(';'))
                if (e.StartsWith(prefix, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Adds g:slot:kind only if that exact entry is absent, so repeat calls leave trd
        /// unchanged. An entry for the same slot with a different kind is still appended.
        /// </summary>
        internal static string TrdAppend(string trd, string g, int slot, char kind)
        {
            var e = g + ":" + I(slot) + ":" + kind;
            if (!string.IsNullOrEmpty(trd))
                foreach (var x in trd.Split(';'))
                    if (x == e) return trd;
            return string.IsNullOrEmpty(trd) ? e : trd + ";" + e;
        }

        /// <summary>
        /// Expects "&lt;g&gt;:s" or "&lt;g&gt;:g", with the last colon one character before the end
        /// and not at the start. Only the s form counts as started and returns g. For example
        /// "abc:s" gives g = "abc", while "abc:g" and "abc:sx" give false.
        /// </summary>
        internal static bool GidStarted(string tgid, out string g)
        {
            g = null;
            if (string.IsNullOrEmpty(tgid)) return false;
            var i = tgid.LastIndexOf(':');
            if (i <= 0 || i != tgid.Length - 2) return false;
            if (tgid[i + 1] != 's') return false;
            g = tgid.Substring(0, i);
            return true;
        }

        internal static string GidValue(string g, bool started)
        {
            return g + (started ? ":s" : ":g");
        }

        internal enum Resolve { Wait, Nothing, NextRound }

        /// <summary>
        /// Answers Wait until PurgeDelay has passed and the observed state is p, o or x. After that
        /// it answers NextRound only while the battle is running with fewer than two teams alive.
        /// For example 1.0 s, state o, battle on and one team alive gives NextRound.
        /// </summary>
        internal static Resolve PointAfterLeave(double sinceLeave, char observed,
            bool battleOngoing, int teamsAlive)
        {
            if (sinceLeave < PurgeDelay) return Resolve.Wait;
            if (observed != 'p' && observed != 'o' && observed != 'x')
                return Resolve.Wait;
            if (!battleOngoing || teamsAlive >= 2) return Resolve.Nothing;
            return Resolve.NextRound;
        }

        /// <summary>
        /// Assumes two teams numbered 0 and 1. winning echoes the input, and losing is 1 only when
        /// team 0 is the last alive, so any other input, including -1, makes team 0 the loser.
        /// </summary>
        internal static void MasterArm(int lastTeamAlive, out int losing,
            out int winning)
        {
            winning = lastTeamAlive;
            losing = lastTeamAlive == 0 ? 1 : 0;
        }

        internal static bool SecondDepartureEnds(bool holdWaiting, bool leaverIsFighter)
        {
            return holdWaiting && leaverIsFighter;
        }

        internal enum DcKind { Nothing, StandDown, Prompt, Fallback, Floor }

        internal struct DcSurvivor
        {
            public long Sid;
            public int Team;
            public bool Local;
            public int Actor;
            public DcSurvivor(long sid, int team, bool local, int actor)
            {
                Sid = sid; Team = team; Local = local; Actor = actor;
            }
        }

        /// <summary>
        /// LowestNonDc keeps long.MaxValue unless the survivor loop ran. ElectedActor is set only
        /// for Fallback.
        /// </summary>
        internal sealed class DcResult
        {
            internal DcKind Kind;
            internal bool Unique;
            internal bool TeamsKnown;
            internal bool RoomWide;
            internal int MissingCap = -1;
            internal bool OnFloor;
            internal bool ConsistentView;
            internal long LowestNonDc = long.MaxValue;
            internal int ElectedActor = -1;
        }

        /// <summary>
        /// Picks this client's role after a player disconnects. The direct path needs exactly three
        /// survivors, room-wide knowledge and both teams known. Otherwise the choice is handed to
        /// DcReporterElection over a copy of the floor census, giving Floor when it says to report
        /// and Nothing otherwise.
        /// </summary>
        internal static DcResult DecideDc(long myId, int myTeam, int dcTeam,
            long dcId, bool roomWide, int missingCap,
            IList<DcSurvivor> survivors, IEnumerable<DcReporterElection.Peer> floorCensus)
        {
            var r = new DcResult { RoomWide = roomWide, MissingCap = missingCap };
            r.TeamsKnown = dcTeam >= 0 && myTeam >= 0;
            int n = survivors != null ? survivors.Count : 0;
            bool unique = r.TeamsKnown && n == 3 && roomWide;
            // dcLive starts at 1 because the disconnected player counts toward their own team, so
            // a 2v2 leaves dcLive 2 and otherLive 2.
            int dcLive = 1, otherLive = 0;
            var seen = new System.Collections.Generic.HashSet<long>();
            bool hasLocal = false;
            long lowestNonDc = long.MaxValue;
            if (unique)
            {
                // The disconnected id is put in seen first, so a survivor entry reusing it fails
                // the distinctness check.
                if (dcId < 0) unique = false; else seen.Add(dcId);
            }
            if (unique)
            {
                for (int i = 0; i < n; i++)
                {
                    var s = survivors[i];
                    if (s.Sid < 0 || s.Team < 0 || !seen.Add(s.Sid)) { unique = false; break; }
                    // The local entry must carry myId. Otherwise the comparison against
                    // lowestNonDc below would judge someone else's id.
                    if (s.Local) { hasLocal = true; if (s.Sid != myId) { unique = false; break; } }
                    // Only players on the other team compete for lowestNonDc, so the reporter
                    // always comes from the team that did not lose a player.
                    if (s.Team == dcTeam) dcLive++; else { otherLive++; if (s.Sid < lowestNonDc) lowestNonDc = s.Sid; }
                }
            }
            // Example: dcTeam 0 with dcId 40 and survivors 10 (team 1, local), 20 (team 1) and 30
            // (team 0) give dcLive 2, otherLive 2 and lowestNonDc 10, so the unique path holds.
            if (unique && (!hasLocal || dcLive != 2 || otherLive != 2)) unique = false;
            r.Unique = unique;
            // Recorded even when uniqueness fails. If the loop broke early this reflects only the
            // entries read so far, or MaxValue.
            r.LowestNonDc = lowestNonDc;
            if (unique)
            {
                // Teammates of the leaver stand down. On the other team, the holder of the lowest
                // id reports right away, and everyone else gets Fallback plus that player's actor
                // number.
                if (myTeam == dcTeam) { r.Kind = DcKind.StandDown; return r; }
                if (myId == lowestNonDc) { r.Kind = DcKind.Prompt; return r; }
                for (int i = 0; i < n; i++)
                    if (survivors[i].Sid == lowestNonDc) { r.ElectedActor = survivors[i].Actor; break; }
                r.Kind = DcKind.Fallback;
                return r;
            }
            var census = floorCensus != null
                ? new List<DcReporterElection.Peer>(floorCensus)
                : new List<DcReporterElection.Peer>();
            bool onFloor, mirrors, consistent;
            bool report = DcReporterElection.ShouldReport(myId, myTeam, dcTeam,
                census, out onFloor, out mirrors, out consistent);
            r.OnFloor = onFloor;
            r.ConsistentView = consistent;
            r.Kind = report ? DcKind.Floor : DcKind.Nothing;
            return r;
        }

        /// <summary>
        /// Total order p &lt; o &lt; c &lt; b &lt; e &lt; x used when comparing hold progress.
        /// Unknown letters give -1, below every real state.
        /// </summary>
        internal static int Rank(char s)
        {
            switch (s)
            {
                case 'p': return 0;
                case 'o': return 1;
                case 'c': return 2;
                case 'b': return 3;
                case 'e': return 4;
                case 'x': return 5;
                default: return -1;
            }
        }

        internal enum Verdict { Act, Inert, End }

        /// <summary>
        /// Checks a room-side hold against the server's answer. A p hold is acted on without the
        /// server. Other states need a matching hold id and G with a server seq at least as new.
        /// Failing that, o and c answer End and everything else answers Inert.
        /// </summary>
        internal static Verdict Verify(HoldKey room, TeamHoldNet.StateAnswer server)
        {
            if (room == null) return Verdict.Inert;
            if (room.State == 'p') return Verdict.Act;
            if (server == null) return Verdict.Inert;
            bool same = server.HoldId == room.HoldId
                && server.G == room.G
                && server.Seq >= room.Seq;
            if (same)
            {
                // A closed room hold is confirmed only by a closed server answer. Any other state
                // is confirmed when the server reached the same or a later rank short of x. For
                // example room c against server o gives rank 1 < 2, which is no confirmation, so
                // the result is End.
                if (room.State == 'x' ? server.Closed
                    : Rank(server.State) >= Rank(room.State) && server.State != 'x')
                    return Verdict.Act;
            }
            if (room.State == 'o' || room.State == 'c') return Verdict.End;
            return Verdict.Inert;
        }

        internal static bool FenceWaits(string th)
        {
            return ThLive(th);
        }

        /// <summary>
        /// FNV-1a 64-bit, XORing each UTF-16 char (not each byte) before multiplying by the prime.
        /// It returns 16 lowercase hex digits, and null hashes like an empty string.
        /// </summary>
        internal static string Fnv64Hex(string s)
        {
            ulong h = 14695981039346656037UL;
            var v = s != null ? s : "";
            for (int i = 0; i < v.Length; i++)
            {
                char c = v[i];
                h ^= c;
                h *= 1099511628211UL;
            }
            return h.ToString("x16", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Ordered step list for a point transition. Unlike RoundSteps it has no PickPhase and puts
        /// BattleOn before TransitionOff.
        /// </summary>
        internal static readonly Step[] PointSteps = new[]
        {
            Step.Visualize, Step.Wait1, Step.LoadNext, Step.Wait05,
            Step.Fence, Step.SyncUp, Step.CallInMove, Step.Revive,
            Step.Wait03, Step.SpeedUp, Step.BattleOn, Step.TransitionOff
        };

        /// <summary>
        /// Entries repeat (Wait1, Wait03 and SpeedUp each appear twice), so this list has to be
        /// read by position, not treated as a set.
        /// </summary>
        internal static readonly Step[] RoundSteps = new[]
        {
            Step.WinVisualize, Step.Wait1, Step.LoadNext, Step.Wait03,
            Step.Wait1, Step.SpeedUp, Step.PickPhase, Step.Fence, Step.SyncUp,
            Step.SlowDown, Step.CallInMove, Step.Revive, Step.Wait03, Step.SpeedUp,
            Step.TransitionOff, Step.BattleOn, Step.ShowCounter
        };

        internal enum Step
        {
            Visualize, WinVisualize, Wait1, Wait05, Wait03, LoadNext,
            SpeedUp, SlowDown, PickPhase, Fence, SyncUp, CallInMove,
            Revive, BattleOn, TransitionOff, ShowCounter
        }

        /// <summary>
        /// Splits a '/'-joined name list. Null or empty input gives an empty list rather than a
        /// single empty name.
        /// </summary>
        private static List<string> SplitNames(string s)
        {
            var r = new List<string>();
            if (!string.IsNullOrEmpty(s)) r.AddRange(s.Split('/'));
            return r;
        }

        /// <summary>
        /// Reads the eleven-field layout that Snapshot.Format writes. Fields 2 to 7 are the round,
        /// point and series counters, field 8 is the ledger, field 9 holds ';'-separated
        /// slot,deals,deaths,names records and field 10 holds the six-part boundary. A colon inside
        /// the ledger or any name breaks the field count.
        /// </summary>
        internal static bool TryParseSnapshot(string s, out Snapshot snap)
        {
            snap = null;
            if (string.IsNullOrEmpty(s)) return false;
            var f = s.Split(':');
            if (f.Length != 11) return false;
            var parsed = new Snapshot
            {
                HoldId = f[0], G = f[1],
                R0 = ParseInt(f[2], -1), R1 = ParseInt(f[3], -1),
                P0 = ParseInt(f[4], -1), P1 = ParseInt(f[5], -1),
                W0 = ParseInt(f[6], -1), W1 = ParseInt(f[7], -1),
                Ledger = f[8]
            };
            if (!string.IsNullOrEmpty(f[9]))
                foreach (var r in f[9].Split(';'))
                {
                    var t = r.Split(',');
                    // One malformed slot record rejects the whole snapshot. Nothing partial is
                    // returned.
                    if (t.Length != 4) return false;
                    parsed.Slots.Add(new SlotState
                    {
                        Slot = ParseInt(t[0], -1), Deals = ParseInt(t[1], -1),
                        Deaths = ParseInt(t[2], -1), Names = SplitNames(t[3])
                    });
                }
            var b = f[10].Split(',');
            if (b.Length != 6) return false;
            parsed.BR0 = ParseInt(b[0], -1); parsed.BR1 = ParseInt(b[1], -1);
            parsed.BP0 = ParseInt(b[2], -1); parsed.BP1 = ParseInt(b[3], -1);
            parsed.BDeals = ParseInt(b[4], -1); parsed.BNames = SplitNames(b[5]);
            // Every counter must parse to a non-negative value, and each slot's Deals must equal
            // its name count. Empty names with Deals 0 therefore pass.
            if (parsed.R0 < 0 || parsed.R1 < 0 || parsed.P0 < 0 || parsed.P1 < 0
                || parsed.W0 < 0 || parsed.W1 < 0 || parsed.BR0 < 0 || parsed.BR1 < 0
                || parsed.BP0 < 0 || parsed.BP1 < 0 || parsed.BDeals < 0) return false;
            foreach (var sl in parsed.Slots)
                if (sl.Slot < 0 || sl.Deals < 0 || sl.Deaths < 0
                    || sl.Deals != sl.Names.Count)
                    return false;
            snap = parsed;
            return true;
        }

        /// <summary>
        /// Per-slot record. Format writes the comma form TryParseSnapshot reads, with names joined
        /// by '/'.
        /// </summary>
        internal sealed class SlotState
        {
            internal int Slot;
            internal int Deals;
            internal int Deaths;
            internal List<string> Names = new List<string>();
            internal string Format()
            {
                return I(Slot) + "," + I(Deals) + "," + I(Deaths) + ","
                    + string.Join("/", Names.ToArray());
            }
        }

        /// <summary>
        /// Boundary holds the counters and deck names at the last checkpoint, and R0..W1 hold the
        /// current values. DeltaLegal compares the two.
        /// </summary>
        internal sealed class Snapshot
        {
            internal string HoldId = "";
            internal string G = "";
            internal int R0, R1, P0, P1, W0, W1;
            internal string Ledger = "";
            internal List<SlotState> Slots = new List<SlotState>();
            internal int BR0, BR1, BP0, BP1, BDeals;
            internal List<string> BNames = new List<string>();
            internal string Boundary()
            {
                return I(BR0) + "," + I(BR1) + "," + I(BP0) + "," + I(BP1) + ","
                    + I(BDeals) + "," + string.Join("/", BNames.ToArray());
            }
            internal string Format()
            {
                var parts = new List<string>();
                foreach (var s in Slots) parts.Add(s.Format());
                return HoldId + ":" + G + ":" + I(R0) + ":" + I(R1) + ":" + I(P0) + ":"
                    + I(P1) + ":" + I(W0) + ":" + I(W1) + ":" + Ledger + ":"
                    + string.Join(";", parts.ToArray()) + ":" + Boundary();
            }
            /// <summary>
            /// Returns the first slot record with that number, or null.
            /// </summary>
            internal SlotState SlotOf(int slot)
            {
                foreach (var s in Slots) if (s.Slot == slot) return s;
                return null;
            }
        }

        /// <summary>
        /// Hashes the reformatted snapshot rather than the raw text. Two inputs that differ only in
        /// how an integer is spelled, such as "+3" and "3", give the same digest.
        /// </summary>
        internal static string SnapshotDigest(Snapshot s)
        {
            return Fnv64Hex(s.Format());
        }

        /// <summary>
        /// Hashes the same text that Snapshot.Boundary writes, but uses the name count where BDeals
        /// goes. The two digests agree only when BDeals equals BNames.Count, which CheckSnapshot
        /// then checks separately.
        /// </summary>
        internal static string BoundaryDigest(int r0, int r1, int p0, int p1,
            IList<string> ownNames)
        {
            return Fnv64Hex(I(r0) + "," + I(r1) + "," + I(p0) + "," + I(p1) + ","
                + I(ownNames != null ? ownNames.Count : 0) + ","
                + string.Join("/", ownNames != null
                    ? new List<string>(ownNames).ToArray() : new string[0]));
        }

        /// <summary>
        /// Legal moves from the checkpoint are exactly one point for one side with rounds
        /// unchanged, or one round for one side with both points reset and that side's checkpoint
        /// points plus one reaching the target. With a target of 3, rounds 1-0 and points 2-1 may
        /// become rounds 2-0 and points 0-0. An unchanged snapshot is illegal.
        /// </summary>
        internal static bool DeltaLegal(Snapshot s, int pointsToWinRound)
        {
            bool firstPoint = s.R0 == s.BR0 && s.R1 == s.BR1
                && s.P0 == s.BP0 + 1 && s.P1 == s.BP1;
            bool oppPoint = s.R0 == s.BR0 && s.R1 == s.BR1
                && s.P1 == s.BP1 + 1 && s.P0 == s.BP0;
            bool firstRound = s.R0 == s.BR0 + 1 && s.R1 == s.BR1
                && s.P0 == 0 && s.P1 == 0 && s.BP0 + 1 >= pointsToWinRound;
            bool oppRound = s.R1 == s.BR1 + 1 && s.R0 == s.BR0
                && s.P0 == 0 && s.P1 == 0 && s.BP1 + 1 >= pointsToWinRound;
            return firstPoint || oppPoint || firstRound || oppRound;
        }

        /// <summary>
        /// Returns null when the snapshot passes, otherwise the first failing reason. snap is
        /// filled whenever parsing succeeds, even if a later check fails.
        /// </summary>
        internal static string CheckSnapshot(string tsn, IList<string> peerDigests,
            int expectedPeers, string claimG, int serverW0, int serverW1,
            string serverBoundaryDigest, int heldSlot, int pointsToWinRound, out Snapshot snap)
        {
            if (!TryParseSnapshot(tsn, out snap)) return "snapshot unreadable";
            var mine = SnapshotDigest(snap);
            int matches = 0;
            if (peerDigests != null)
                foreach (var p in peerDigests)
                {
                    if (p == null) continue;
                    // Null peer digests are skipped, but any non-null one that differs fails at
                    // once, so one disagreeing peer outweighs any number of matches.
                    if (p != mine) return "digest mismatch";
                    matches++;
                }
            // expectedPeers below 1 always fails, so at least one matching peer digest is always
            // required.
            if (expectedPeers < 1 || matches < expectedPeers) return "digest missing";
            if (snap.G != claimG) return "game id mismatch";
            if (snap.W0 != serverW0 || snap.W1 != serverW1)
                return "series tally mismatch";
            var held = snap.SlotOf(heldSlot);
            if (held == null) return "held slot missing";
            if (BoundaryDigest(snap.BR0, snap.BR1, snap.BP0, snap.BP1, snap.BNames)
                != serverBoundaryDigest)
                return "boundary checkpoint mismatch";
            if (snap.BDeals != snap.BNames.Count) return "boundary deck malformed";
            if (!DeltaLegal(snap, pointsToWinRound)) return "illegal delta";
            // The held slot's deck may grow by at most two names past the checkpoint and must
            // start with the checkpoint names in order. With checkpoint [a,b], [a,b,c] passes but
            // [a,c] fails on the second name.
            if (held.Names.Count < snap.BNames.Count
                || held.Names.Count > snap.BNames.Count + 2)
                return "held deck delta illegal";
            for (int i = 0; i < snap.BNames.Count; i++)
                if (held.Names[i] != snap.BNames[i]) return "held deck differs from the checkpoint";
            return null;
        }

        /// <summary>
        /// rdt is "holdId:secret", split at the first colon, so the secret itself may contain
        /// colons. The UTF-8 secret is hashed with SHA-256 and its lowercase hex compared to
        /// verifierHex ignoring case.
        /// </summary>
        internal static bool TokenOk(string rdt, string holdId, string verifierHex)
        {
            if (string.IsNullOrEmpty(rdt) || string.IsNullOrEmpty(holdId)
                || string.IsNullOrEmpty(verifierHex)) return false;
            int i = rdt.IndexOf(':');
            if (i <= 0 || rdt.Substring(0, i) != holdId) return false;
            var presented = rdt.Substring(i + 1);
            if (presented.Length == 0) return false;
            using (var sha = SHA256.Create())
            {
                var h = sha.ComputeHash(Encoding.UTF8.GetBytes(presented));
                var sb = new StringBuilder();
                foreach (var b in h) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return string.Equals(sb.ToString(), verifierHex,
                    StringComparison.OrdinalIgnoreCase);
            }
        }

        internal static bool TokenCheck(string rdt, string holdId, string verifierHex, int boundActor)
        {
            bool ok = TokenOk(rdt, holdId, verifierHex);
            if (!ok) SeatDeckLog.Emit("[HOLD] token refused actor=" + I(boundActor));
            return ok;
        }

        /// <summary>
        /// Logs and returns true only on entering state o from anything other than o, c, b or e.
        /// From p or x it fires, and it stays quiet when a hold moves back to o or repeats it.
        /// </summary>
        internal static bool NoteShown(char prev, char next, int slot)
        {
            if (next != 'o' || prev == 'o' || prev == 'c' || prev == 'b' || prev == 'e')
                return false;
            SeatDeckLog.Emit("[HOLD] held slot=" + I(slot));
            return true;
        }

        internal static bool DiscoveryShows(TeamHoldNet.MineAnswer a)
        {
            bool ok = a != null && a.Readmissible;
            if (ok) SeatDeckLog.Emit("[HOLD] offered mode=" + a.Mode + " slot=" + I(a.Slot));
            return ok;
        }

        /// <summary>
        /// Merges present and held slots into one ascending set without duplicates. Outside game
        /// start it keeps only the losing team's slots. Each slot pairs with k = 1, except slot 0
        /// at an ovt game start with ovtSoloExtra, which gets 2. For example team mode, losing team
        /// 1, present {0,2} and held {3} give [(2,1),(3,1)].
        /// </summary>
        internal static List<KeyValuePair<int, int>> PickerSet(string mode, bool gameStart,
            int losingTeam, IList<int> presentSlots, IList<int> heldSlots, bool ovtSoloExtra)
        {
            var slots = new SortedSet<int>();
            if (presentSlots != null) foreach (var s in presentSlots) slots.Add(s);
            if (heldSlots != null) foreach (var s in heldSlots) slots.Add(s);
            var result = new List<KeyValuePair<int, int>>();
            foreach (var slot in slots)
            {
                if (!gameStart && SlotToTeam(mode, slot) != losingTeam) continue;
                int k = (gameStart && mode == MODE_OVT && slot == 0 && ovtSoloExtra) ? 2 : 1;
                result.Add(new KeyValuePair<int, int>(slot, k));
            }
            return result;
        }

        /// <summary>
        /// True when th parses as a live hold on this exact slot.
        /// </summary>
        internal static bool SkipDeal(int slot, string th, bool bodyResolves)
        {
            HoldKey k;
            return TryParseHold(th, out k) && IsLive(k.State) && k.Slot == slot;
        }

        internal static bool DonePickingLocally(bool picking, int pickerSlot, string th)
        {
            return picking && SkipDeal(pickerSlot, th, true);
        }

        /// <summary>
        /// Optional hook set by other code. Entry0 gives null when it is unset or when it throws.
        /// </summary>
        internal static Func<string, int, int, string> RecordEntry0;

        internal static string Entry0(string g, int slot, int k)
        {
            var f = RecordEntry0;
            if (f == null) return null;
            try { return f(g, slot, k); } catch { return null; }
        }

        /// <summary>
        /// Late once 4 s or more have passed since the phase started without a record. Once a
        /// record exists it is never late.
        /// </summary>
        internal static bool RecordLate(double phaseStart, double now, bool haveRecord)
        {
            return !haveRecord && now - phaseStart >= RecordLateS;
        }

        internal static bool RecordLateFor(int slot, double phaseStart, double now, bool haveRecord)
        {
            bool late = RecordLate(phaseStart, now, haveRecord);
            if (late) SeatDeckLog.Emit("[HOLD] record late slot=" + I(slot));
            return late;
        }

        internal static void AuditLine(int slot, bool match)
        {
            SeatDeckLog.Emit("[HOLD] audit slot=" + I(slot) + " match=" + (match ? "1" : "0"));
        }

        internal static string TapFormat(string g, int slot, int k, string card)
        {
            return g + ":" + I(slot) + ":" + I(k) + ":" + card;
        }

        internal static bool TryParseTap(string s, out string g, out int slot, out int k, out string card)
        {
            g = null; slot = -1; k = -1; card = null;
            if (string.IsNullOrEmpty(s)) return false;
            // Splits into at most four parts, so the card may contain ':' but g may not.
            var f = s.Split(new[] { ':' }, 4);
            if (f.Length != 4) return false;
            g = f[0];
            slot = ParseInt(f[1], -1);
            k = ParseInt(f[2], -1);
            card = f[3];
            return !string.IsNullOrEmpty(g) && slot >= 0 && k >= 0 && !string.IsNullOrEmpty(card);
        }

        internal enum GrantOutcome { Applied, Superseded, Refused }

        /// <summary>
        /// Refuses an empty card or a grant for a different game. Otherwise SeatDeckLog.CommitGrant
        /// decides, and a failed commit counts as Superseded only when CommitGrant says so.
        /// </summary>
        internal static GrantOutcome ApplyGrant(string g, string currentG, int slot, int k, string card)
        {
            if (string.IsNullOrEmpty(card) || g != currentG) return GrantOutcome.Refused;
            bool superseded;
            if (SeatDeckLog.CommitGrant(k, slot, card, out superseded))
            {
                SeatDeckLog.Emit("[HOLD] auto grant slot=" + I(slot) + " card=" + card);
                return GrantOutcome.Applied;
            }
            if (!superseded) return GrantOutcome.Refused;
            SeatDeckLog.Emit("[HOLD] grant superseded slot=" + I(slot) + " k=" + I(k));
            return GrantOutcome.Superseded;
        }

        internal enum ExpiryOp { ReportPrompt, ReportFloor, ArmFallback, VanillaLeave }

        internal sealed class DropCut
        {
            internal string Room;
            internal string Mode;
            internal string G;
            internal string SeriesId;
            internal int Slot = -1;
            internal int Team = -1;
            internal int Actor;
            internal string LeaverUid;
            internal string Name;
            internal int R0, R1, P0, P1, W0, W1;
            internal readonly List<string> BNames = new List<string>();
            internal string SlotLog;
            internal int LastP1;
            internal int LastP2;
            internal int BR0, BR1, BP0, BP1;
            internal double At;
            internal DcKind Eligibility;
            internal object Plan;
            internal object Leaver;
        }

        /// <summary>
        /// Only team mode adds a report or arm step, chosen from the eligibility stored on the cut.
        /// StandDown and Nothing add none. Every non-null cut ends with VanillaLeave, and a null
        /// cut gives an empty list.
        /// </summary>
        internal static List<ExpiryOp> ExpiryActions(DropCut cut,
            IList<int> presentAtExpiry)
        {
            var ops = new List<ExpiryOp>();
            if (cut == null) return ops;
            if (cut.Mode == MODE_TEAM)
            {
                switch (cut.Eligibility)
                {
                    case DcKind.Prompt: ops.Add(ExpiryOp.ReportPrompt); break;
                    case DcKind.Floor: ops.Add(ExpiryOp.ReportFloor); break;
                    case DcKind.Fallback: ops.Add(ExpiryOp.ArmFallback); break;
                }
            }
            ops.Add(ExpiryOp.VanillaLeave);
            return ops;
        }

        /// <summary>
        /// Returns an ordinal-sorted copy of the pinned roster. It gives null for an unflagged room
        /// or an empty roster.
        /// </summary>
        internal static List<string> LockRoster(string room, Func<IEnumerable<string>> present)
        {
            if (!Flagged(room)) return null;
            var pin = PinFor(room);
            if (pin == null || pin.Roster.Count == 0) return null;
            var list = new List<string>(pin.Roster);
            list.Sort(StringComparer.Ordinal);
            return list;
        }

        /// <summary>
        /// Null means the check does not apply: the room is unflagged, there is no held user, the
        /// actor is someone else, or th is not a hold on the held slot. Otherwise it gives true
        /// when no bound actor is recorded or the actor number differs.
        /// </summary>
        internal static bool? HeldSeatUnauthorized(string room, string th, int actor,
            string actorUid, string heldUid, int heldSlot)
        {
            if (!Flagged(room) || string.IsNullOrEmpty(heldUid)
                || !string.Equals(actorUid, heldUid, StringComparison.Ordinal))
                return null;
            HoldKey k;
            if (!TryParseHold(th, out k) || k.Slot != heldSlot) return null;
            return k.BoundActor <= 0 || actor != k.BoundActor;
        }

        /// <summary>
        /// Gives true once for each distinct G:slot:HoldId that reaches state b. lastReleased is
        /// updated through ref so the same hold does not release twice.
        /// </summary>
        internal static bool ReleaseAtBind(HoldKey verified, ref string lastReleased)
        {
            if (verified == null || verified.State != 'b') return false;
            var id = verified.G + ":" + I(verified.Slot) + ":" + verified.HoldId;
            if (lastReleased == id) return false;
            lastReleased = id;
            return true;
        }

        internal static bool SortedRegistration(bool readmitLobby, string room)
        {
            return readmitLobby || Flagged(room);
        }

        /// <summary>
        /// Drops null and dead entries, asks index where newId goes among the remaining ids, and
        /// inserts a null placeholder there for the caller to fill. A negative index leaves the
        /// list pruned but gives -1.
        /// </summary>
        internal static int PlaceRegistration<T>(List<T> list, Func<T, bool> dead,
            Func<T, int> idOf, int newId, Func<IList<int>, int, int> index) where T : class
        {
            list.RemoveAll(p => p == null || dead(p));
            var ids = new List<int>(list.Count);
            foreach (var e in list) ids.Add(idOf(e));
            int at = index(ids, newId);
            if (at < 0) return -1;
            list.Insert(at, default(T));
            return at;
        }

        /// <summary>
        /// Three independent ceilings, each starting at the first sighting because the Saw methods
        /// ignore later calls. SawO also fixes HoldS at that moment.
        /// </summary>
        internal sealed class Ceilings
        {
            internal int HoldS;
            internal double FirstP = -1;
            internal double VerifiedO = -1;
            internal double VerifiedC = -1;
            internal const double PendingS = 10.0;
            internal const double ClaimedS = 60.0;
            internal const double Margin = 20.0;

            internal void SawP(double now) { if (FirstP < 0) FirstP = now; }
            internal void SawO(double now, int holdS)
            {
                if (VerifiedO < 0) { VerifiedO = now; HoldS = holdS; }
            }
            internal void SawC(double now) { if (VerifiedC < 0) VerifiedC = now; }

            /// <summary>
            /// Example: o first verified at 100 with HoldS 30 passes at 150. A p first seen at 5
            /// with no o verified passes at 15. A verified c passes 60 s after it was seen.
            /// </summary>
            internal bool Passed(double now)
            {
                if (VerifiedC >= 0 && now - VerifiedC >= ClaimedS) return true;
                if (VerifiedO >= 0 && now - VerifiedO >= HoldS + Margin) return true;
                if (FirstP >= 0 && VerifiedO < 0 && now - FirstP >= PendingS) return true;
                return false;
            }
        }

        /// <summary>
        /// Hold-writer state machine. Each entry point queues actions and returns them through
        /// Flush, and the caller performs them and reports results back via OnOpen, OnByRoom,
        /// OnState, OnEndAnswer and Tick. Phases go Idle, then Pending, then Mirroring, then Ending
        /// or Done, and Key always holds the last hold written.
        /// </summary>
        internal sealed class Writer
        {
            internal enum Phase { Idle, Pending, Mirroring, Ending, Done }
            internal enum Op { WriteTh, AppendTrd, PostOpen, GetState, GetByRoom, PostEnd }

            internal sealed class Action
            {
                internal Op Op;
                internal HoldKey Key;
                internal char TrdKind;
                internal string Reason;
                public override string ToString()
                {
                    return Op + (Key != null ? " " + Key.Format() : "")
                        + (Reason != null ? " " + Reason : "");
                }
            }

            internal Phase P;
            internal HoldKey Key;
            internal string RequestId;
            internal double PendingAt = -1;
            internal const double OpenTimeoutS = 10.0;
            internal double LastPoll = -1;
            internal const double PollS = 2.0;
            internal double EndAt = -1;
            internal const double EndWaitS = 3.0;
            internal string EndReason;

            private readonly List<Action> _out = new List<Action>();

            /// <summary>
            /// Hands over the queued actions and empties the queue, so each action is returned
            /// exactly once. A call that queues nothing returns an empty list.
            /// </summary>
            private List<Action> Flush()
            {
                var r = new List<Action>(_out);
                _out.Clear();
                return r;
            }

            /// <summary>
            /// Each hold write goes through here so Key and the emitted WriteTh action never
            /// disagree.
            /// </summary>
            private void Th(HoldKey k)
            {
                Key = k;
                _out.Add(new Action { Op = Op.WriteTh, Key = k });
            }

            /// <summary>
            /// Starts a hold only from Idle. It writes a p key with seq 0 and an empty HoldId,
            /// records an h entry for the slot, then asks to open the hold. In any other phase it
            /// changes nothing.
            /// </summary>
            internal List<Action> OnDrop(double now, int slot, int team, string g,
                int writerActor, string requestId)
            {
                if (P != Phase.Idle) return Flush();
                RequestId = requestId;
                PendingAt = now;
                P = Phase.Pending;
                Th(new HoldKey { HoldId = "", Slot = slot, Team = team, G = g,
                    State = 'p', Seq = 0, Writer = writerActor });
                _out.Add(new Action { Op = Op.AppendTrd, Key = Key, TrdKind = 'h' });
                _out.Add(new Action { Op = Op.PostOpen, Key = Key });
                return Flush();
            }

            /// <summary>
            /// Takes over an existing hold. A p hold goes back to Pending with a room lookup. Any
            /// other live state starts mirroring. e or x leave the phase at Idle with Key set.
            /// </summary>
            internal List<Action> OnPromoted(double now, HoldKey current, string requestId)
            {
                if (P != Phase.Idle) return Flush();
                if (current == null) return Flush();
                Key = current;
                RequestId = requestId;
                if (current.State == 'p')
                {
                    P = Phase.Pending;
                    PendingAt = now;
                    _out.Add(new Action { Op = Op.GetByRoom, Key = current });
                }
                else if (IsLive(current.State))
                {
                    P = Phase.Mirroring;
                    // -1 makes the next Tick poll at once instead of waiting PollS.
                    LastPoll = -1;
                }
                return Flush();
            }

            /// <summary>
            /// Answers that arrive outside Pending are ignored. A successful open moves to o with
            /// the server's seq, hold id and duration. Any refusal or missing answer ends the hold
            /// with a reason.
            /// </summary>
            internal List<Action> OnOpen(double now, int status, TeamHoldNet.OpenAnswer a)
            {
                if (P != Phase.Pending) return Flush();
                if (a != null && a.Opened)
                {
                    var k = Key.With('o', a.Seq);
                    k.HoldId = a.HoldId;
                    k.HoldS = a.HoldS;
                    Th(k);
                    P = Phase.Mirroring;
                    LastPoll = now;
                    return Flush();
                }
                string reason = a != null ? "refused:" + a.Reason : "no_answer";
                return End(now, reason);
            }

            /// <summary>
            /// An open server hold is adopted, and a closed one is written as x and finishes. A 404
            /// asks to open again while staying Pending. Any other status queues nothing and leaves
            /// it to the Tick timeout.
            /// </summary>
            internal List<Action> OnByRoom(double now, int status, TeamHoldNet.StateAnswer a)
            {
                if (P != Phase.Pending) return Flush();
                if (a != null && !a.Closed)
                {
                    var k = Key.With(a.State, a.Seq);
                    k.HoldId = a.HoldId;
                    // The bound actor is taken only for states b and e, and the server deadline
                    // only fills in a HoldS that is still zero.
                    if ((a.State == 'b' || a.State == 'e') && a.BoundActor > 0) k.BoundActor = a.BoundActor;
                    if (a.DeadlineS > 0 && k.HoldS == 0) k.HoldS = a.DeadlineS;
                    Th(k);
                    P = Phase.Mirroring;
                    LastPoll = now;
                    return Flush();
                }
                if (a != null && a.Closed)
                {
                    Th(Key.With('x', a.Seq));
                    P = Phase.Done;
                    return Flush();
                }
                if (status == 404) _out.Add(new Action { Op = Op.PostOpen, Key = Key });
                return Flush();
            }

            /// <summary>
            /// Ignores answers for other hold ids. A closed answer writes x with the server seq and
            /// finishes.
            /// </summary>
            internal List<Action> OnState(double now, TeamHoldNet.StateAnswer a)
            {
                if (P != Phase.Mirroring || a == null || a.HoldId != Key.HoldId)
                    return Flush();
                if (a.Closed)
                {
                    Th(Key.With('x', a.Seq));
                    P = Phase.Done;
                    return Flush();
                }
                // Stale answers are dropped: an answer is taken only if its seq is newer or its
                // state ranks higher. With Key at o and seq 3, o/3 is dropped but c/3 is taken.
                if (a.Seq <= Key.Seq && Rank(a.State) <= Rank(Key.State))
                    return Flush();
                var k = Key.With(a.State, a.Seq);
                if ((a.State == 'b' || a.State == 'e') && a.BoundActor > 0) k.BoundActor = a.BoundActor;
                Th(k);
                // Reaching e records an r entry for the slot and finishes the writer.
                if (a.State == 'e')
                {
                    _out.Add(new Action { Op = Op.AppendTrd, Key = k, TrdKind = 'r' });
                    P = Phase.Done;
                }
                return Flush();
            }

            /// <summary>
            /// Repeat calls while Ending or Done do nothing. With a server hold id it posts the end
            /// and waits for OnEndAnswer or the Tick timeout. Without one there is nothing to end
            /// on the server, so it writes x directly.
            /// </summary>
            internal List<Action> End(double now, string reason)
            {
                if (P == Phase.Done || P == Phase.Ending) return Flush();
                EndReason = reason;
                if (Key != null && !string.IsNullOrEmpty(Key.HoldId))
                {
                    P = Phase.Ending;
                    EndAt = now;
                    _out.Add(new Action { Op = Op.PostEnd, Key = Key, Reason = reason });
                    return Flush();
                }
                // Seq + 1 makes the closing write newer than the last key written.
                if (Key != null) Th(Key.With('x', Key.Seq + 1));
                P = Phase.Done;
                return Flush();
            }

            internal List<Action> OnEndAnswer(double now)
            {
                if (P != Phase.Ending) return Flush();
                Th(Key.With('x', Key.Seq + 1));
                P = Phase.Done;
                return Flush();
            }

            /// <summary>
            /// Pending gives up after OpenTimeoutS with reason no_answer. Ending counts as answered
            /// after EndWaitS. Mirroring queues GetState at most every PollS seconds.
            /// </summary>
            internal List<Action> Tick(double now)
            {
                if (P == Phase.Pending && now - PendingAt >= OpenTimeoutS)
                    return End(now, "no_answer");
                if (P == Phase.Ending && now - EndAt >= EndWaitS)
                    return OnEndAnswer(now);
                if (P == Phase.Mirroring)
                {
                    if (LastPoll < 0 || now - LastPoll >= PollS)
                    {
                        LastPoll = now;
                        _out.Add(new Action { Op = Op.GetState, Key = Key });
                    }
                }
                return Flush();
            }
        }

        /// <summary>
        /// Tracks a returning player's steps in declared order. ClaimedAt starts the EntryBoundS
        /// clock, and Released and Ended are terminal.
        /// </summary>
        internal sealed class ReturnRoute
        {
            internal enum Stage
            {
                Claim, Join, Bind, Token, Latch, Snapshot, Register, Activate,
                Entered, Released, Ended
            }

            internal Stage S;
            internal double ClaimedAt = -1;
            internal int Slot = -1;
            internal string EndReason;
            internal const double EntryBoundS = 60.0;

            /// <summary>
            /// Advances only when the reported stage is the current one and succeeded. Anything
            /// else ends the route with why, or with "&lt;stage&gt; failed" or "&lt;stage&gt; out
            /// of order". Claim stamps the time, and Entered moves to Released.
            /// </summary>
            internal void Done(Stage stage, bool ok, double now, string why = null)
            {
                if (S == Stage.Ended || S == Stage.Released) return;
                if (stage != S || !ok)
                {
                    S = Stage.Ended;
                    EndReason = why ?? (stage + (ok ? " out of order" : " failed"));
                    return;
                }
                if (stage == Stage.Claim) ClaimedAt = now;
                if (stage == Stage.Entered) SeatDeckLog.Emit("[HOLD] entered slot=" + I(Slot));
                // The enum order is the step order, so adding or reordering members changes what
                // follows each stage.
                S = (Stage)((int)stage + 1);
            }

            /// <summary>
            /// Example: a claim at 5 with no release by 65 ends the route with "entry bound".
            /// </summary>
            internal void Tick(double now)
            {
                if (S == Stage.Ended || S == Stage.Released) return;
                if (ClaimedAt >= 0 && now - ClaimedAt >= EntryBoundS)
                {
                    S = Stage.Ended;
                    EndReason = "entry bound";
                }
            }

            internal bool BoundaryReleased { get { return S == Stage.Released; } }
        }

        internal sealed class GateInputs
        {
            internal Pin Pin;
            internal bool IsSpec;
            internal string Uid;
            internal int Slot = -1;
            internal string Tgid;
            internal string Trd;
            internal string Th;
            internal bool VLeave;
            internal bool SlotMarked;
            internal bool QuorumCapable;
            internal bool LocalUnauthorized;
            internal bool LocalInMatch;
            internal string RoomName;
        }

        /// <summary>
        /// Decides whether the normal leave cascade is skipped for an actor. Answers are memoised
        /// per actor until Clear.
        /// </summary>
        internal static class HoldGate
        {
            private static readonly Dictionary<int, bool> _memo = new Dictionary<int, bool>();

            /// <summary>
            /// Every condition must hold for true: a held team or ovt pin, a non-spectator on the
            /// roster, a slot that maps to a team, a started game id, no voluntary leave, no trd
            /// entry for the slot, no live hold already, and no slot mark.
            /// </summary>
            internal static bool Decide(GateInputs i)
            {
                if (i == null || i.Pin == null || !i.Pin.Hold) return false;
                var mode = i.Pin.Mode;
                if (mode != MODE_TEAM && mode != MODE_OVT) return false;
                if (i.IsSpec) return false;
                if (string.IsNullOrEmpty(i.Uid) || !i.Pin.Roster.Contains(i.Uid)) return false;
                if (i.Slot < 0 || SlotToTeam(mode, i.Slot) < 0) return false;
                string g;
                if (!GidStarted(i.Tgid, out g)) return false;
                if (i.VLeave) return false;
                if (TrdHas(i.Trd, g, i.Slot)) return false;
                if (ThLive(i.Th)) return false;
                if (i.SlotMarked) return false;
                return true;
            }

            /// <summary>
            /// The first answer for an actor is kept for later calls, including a false caused by
            /// read or Decide throwing. The log line is written only when that first answer is
            /// true.
            /// </summary>
            internal static bool DecideOnce(int actor, Func<GateInputs> read)
            {
                bool cached;
                if (_memo.TryGetValue(actor, out cached)) return cached;
                GateInputs i = null;
                bool result;
                try { i = read(); result = Decide(i); }
                catch { result = false; }
                _memo[actor] = result;
                if (result && i != null)
                    SeatDeckLog.Emit("[HOLD] cascade suppressed slot=" + I(i.Slot));
                return result;
            }

            internal static bool Known(int actor, out bool suppress)
            {
                return _memo.TryGetValue(actor, out suppress);
            }

            internal static void Clear()
            {
                _memo.Clear();
            }
        }

        /// <summary>
        /// Static gate ordering work against a live hold. Create hands out increasing stamps, and
        /// Observe notes the counter value when a live hold first appears in a room. Dispatch then
        /// holds back stamps issued after that point while the room still shows the hold.
        /// </summary>
        internal static class LiveGate
        {
            private static long _created;
            private static long _observedAt = -1;
            private static string _room;
            private static string _g;
            private static int _slot = -1;

            internal static void Reset()
            {
                _created = 0; _observedAt = -1; _room = null; _g = null; _slot = -1;
            }

            internal static void Observe(string room, string th)
            {
                if (string.IsNullOrEmpty(room)) return;
                HoldKey k;
                if (!TryParseHold(th, out k)) return;
                if (IsLive(k.State))
                {
                    // The counter is captured only on the first sighting or a room change, so
                    // later live sightings in the same room keep the earlier mark.
                    if (_observedAt < 0 || _room != room) _observedAt = _created;
                    _room = room; _g = k.G; _slot = k.Slot;
                    return;
                }
                // Only a non-live state for the same room, g and slot clears the mark. A different
                // hold in that room leaves it in place.
                if (_room == room && _g == k.G && _slot == k.Slot)
                {
                    _observedAt = -1; _room = null; _g = null; _slot = -1;
                }
            }

            internal static bool Held(string room)
            {
                return _observedAt >= 0 && room == _room;
            }

            /// <summary>
            /// Gives 0 while th shows a live hold, and otherwise the next counter value starting at
            /// 1.
            /// </summary>
            internal static long Create(string room, string th)
            {
                Observe(room, th);
                return ThLive(th) ? 0 : ++_created;
            }

            /// <summary>
            /// Zero or negative stamps and rooms without a mark always dispatch. Example: with the
            /// mark at 3, stamps up to 3 go out and stamp 4 waits.
            /// </summary>
            internal static bool Dispatch(long stamp, string room)
            {
                if (stamp <= 0) return true;
                if (!Held(room)) return true;
                return !(stamp > _observedAt);
            }
        }

        internal sealed class SeedPlan
        {
            internal int R0, R1, P0, P1, DrawIndex = -1;
            internal List<string> Names = new List<string>();
            internal string Cards = "";
        }

        /// <summary>
        /// Copies the current scores and, for the slot's record, the deal count as DrawIndex and
        /// the names, also joined by '|'. With no matching slot DrawIndex stays -1. With duplicate
        /// slots the last one wins.
        /// </summary>
        internal static SeedPlan PlanSeed(Snapshot s, int slot)
        {
            if (s == null) return null;
            var p = new SeedPlan { R0 = s.R0, R1 = s.R1, P0 = s.P0, P1 = s.P1 };
            foreach (var sl in s.Slots)
                if (sl.Slot == slot)
                {
                    p.DrawIndex = sl.Deals;
                    p.Names.AddRange(sl.Names);
                    p.Cards = string.Join("|", sl.Names.ToArray());
                }
            return p;
        }

        /// <summary>
        /// Phase index is the total rounds played, so rounds 2-1 give phase 3.
        /// </summary>
        internal static int PhaseOf(int r0, int r1) { return r0 + r1; }

        internal static bool BuildsRecord(bool flagged, bool holdLive) { return flagged; }

        /// <summary>
        /// Keeps the encoded record without its third colon field. ParseOff puts "0" back in that
        /// position, so the field always comes back as 0.
        /// </summary>
        internal static string EncodeOff(FfaReadmitRules.FfaOfferRecord r)
        {
            if (r == null) return null;
            var full = FfaReadmitRules.Encode(r);
            if (full == null) return null;
            var f = full.Split(new[] { ':' }, 4);
            return f.Length == 4 ? f[0] + ":" + f[1] + ":" + f[3] : null;
        }

        internal static FfaReadmitRules.FfaOfferRecord ParseOff(string v)
        {
            if (string.IsNullOrEmpty(v)) return null;
            var f = v.Split(new[] { ':' }, 3);
            return f.Length == 3 ? FfaReadmitRules.Parse(f[0] + ":" + f[1] + ":0:" + f[2]) : null;
        }

        /// <summary>
        /// Returns the stored offer only when it belongs to game g and this phase. Otherwise it
        /// gives null so stale offers are not reused.
        /// </summary>
        internal static FfaReadmitRules.FfaOfferRecord OffFor(string off, string g, int phase)
        {
            var r = ParseOff(off);
            return r != null && r.Epoch == g && r.Game == phase ? r : null;
        }

        /// <summary>
        /// Null when g is empty or pickers, pool or spend is missing. The sameCards path also needs
        /// seq, and the other path needs roll.
        /// </summary>
        internal static FfaReadmitRules.FfaOfferRecord BuildOff(string g, int phase,
            IList<int> pickers, bool sameCards, Func<int, int> kOf,
            Func<int, IList<string>> deckOf, FfaReadmitRules.OfferPool pool,
            FfaReadmitRules.SeqState seq, int count, Func<string> roll,
            FfaReadmitRules.SpendState spend)
        {
            if (string.IsNullOrEmpty(g) || pickers == null || pool == null || spend == null)
                return null;
            return sameCards
                ? (seq == null ? null
                    : FfaReadmitRules.BuildRuleS(g, phase, 0, pickers, kOf, deckOf, pool, seq, spend))
                : (roll == null ? null
                    : FfaReadmitRules.BuildRuleP(g, phase, 0, pickers, deckOf, pool, count, roll, spend));
        }

        /// <summary>
        /// Reuses a stored offer for this game and phase, and only calls build when none matches.
        /// </summary>
        internal static FfaReadmitRules.FfaOfferRecord MasterOff(string held, string g, int phase,
            Func<FfaReadmitRules.FfaOfferRecord> build)
        {
            var f = OffFor(held, g, phase);
            return f != null ? f : (build != null ? build() : null);
        }

        internal static void AdoptOff(FfaReadmitRules.FfaOfferRecord rec,
            FfaReadmitRules.SpendState spend, Action<int, int> setDrawIndex)
        {
            FfaReadmitRules.AdoptRecord(rec, spend, setDrawIndex);
        }

        internal static void NoteGrantApplied(FfaReadmitRules.SpendState spend, string card)
        {
        }

        internal static string Entry0Of(string off, string g, int phase, int slot)
        {
            var r = OffFor(off, g, phase);
            return r != null ? r.FirstOf(slot) : null;
        }

        internal static List<string> ScreenOf(string off, string g, int phase, int slot)
        {
            var r = OffFor(off, g, phase);
            return r != null ? r.ListOf(slot) : null;
        }

        /// <summary>
        /// Returns heldUid only for a flagged room where exactly need - 1 users are present, all on
        /// the roster, and the held user, also on the roster, is not among them. Example: need 4,
        /// roster {a,b,c,d}, present [a,b,c] and held d give "d".
        /// </summary>
        internal static string HeldCensusSeat(string room, IList<string> presentUids,
            string heldUid, int need)
        {
            if (!Flagged(room) || string.IsNullOrEmpty(heldUid) || presentUids == null) return null;
            var pin = PinFor(room);
            if (pin == null || !pin.Roster.Contains(heldUid)) return null;
            if (presentUids.Count != need - 1) return null;
            foreach (var u in presentUids)
                if (u == heldUid || !pin.Roster.Contains(u)) return null;
            return heldUid;
        }

        /// <summary>
        /// In a flagged room every client files. Elsewhere only the one whose id equals lowest
        /// does.
        /// </summary>
        internal static bool Files(string room, string me, string lowest)
        {
            return Flagged(room) ? true : me == lowest;
        }

        /// <summary>
        /// Text that is signed for the game-id fields, built from the game id, reporter and room in
        /// that order.
        /// </summary>
        internal static string GameIdCanonical(string g, string reporter, string room)
        {
            return "game-id:" + g + ":" + reporter + ":" + room;
        }

        /// <summary>
        /// Gives a JSON fragment with a trailing comma, for placing inside a larger object, or an
        /// empty string when the room is unflagged or g or sig is missing.
        /// </summary>
        internal static string GameIdFields(string room, string g, string sig)
        {
            if (!Flagged(room) || string.IsNullOrEmpty(g) || string.IsNullOrEmpty(sig))
                return "";
            return "\"game_id\":\"" + g + "\",\"game_id_sig\":\"" + sig + "\",";
        }

        internal static bool ReportTerminal(bool ok, string body)
        {
            return ok;
        }

        /// <summary>
        /// Removes spaces before the ordinal search, so "status" : "journaled" also matches.
        /// </summary>
        internal static bool Journaled(string body)
        {
            return body != null
                && body.Replace(" ", "").IndexOf("\"status\":\"journaled\"",
                    StringComparison.Ordinal) >= 0;
        }

        internal static string CapsField(bool allAttached)
        {
            return allAttached ? ",\"caps\":\"rjs1\"" : "";
        }

        /// <summary>
        /// Strips a suffix of the form _ then six digits, then _r then one or more digits, giving
        /// back the hold room's name. Example: "lobbyA_123456_r2" gives "lobbyA". Names that do not
        /// fit, or would leave an empty prefix, come back unchanged.
        /// </summary>
        internal static string HoldRoomOfReport(string reportRoom)
        {
            if (string.IsNullOrEmpty(reportRoom)) return reportRoom;
            int iPart = reportRoom.LastIndexOf("_r", StringComparison.Ordinal);
            if (iPart < 8 || iPart + 2 >= reportRoom.Length) return reportRoom;
            for (int i = iPart + 2; i < reportRoom.Length; i++)
                if (reportRoom[i] < '0' || reportRoom[i] > '9') return reportRoom;
            if (reportRoom[iPart - 7] != '_') return reportRoom;
            for (int i = iPart - 6; i < iPart; i++)
                if (reportRoom[i] < '0' || reportRoom[i] > '9') return reportRoom;
            return reportRoom.Substring(0, iPart - 7);
        }

        /// <summary>
        /// Adds signed game-id fields only when the report's hold room is the current room and is
        /// flagged. The id is everything in tgid before its last colon, whichever letter follows.
        /// </summary>
        internal static string GameIdAdvisoryFor(string reportRoom, string currentRoom,
            string tgid, string reporter, Func<string, string> sign)
        {
            var key = HoldRoomOfReport(reportRoom);
            if (string.IsNullOrEmpty(key) || currentRoom != key || sign == null) return "";
            int i = string.IsNullOrEmpty(tgid) ? -1 : tgid.LastIndexOf(':');
            var id = (i > 0 ? tgid.Substring(0, i) : null);
            if (string.IsNullOrEmpty(id) || !Flagged(key)) return "";
            return GameIdFields(key, id, sign(GameIdCanonical(id, reporter, key)));
        }

        /// <summary>
        /// Gives full when everyone is present. One seat short is accepted only for a flagged room
        /// with a live hold, and only if every present user is on the pin roster when one is
        /// recorded. Example: full 4 with 3 present and a live hold gives 3. Everything else gives
        /// -1.
        /// </summary>
        internal static int AttestTarget(string room, int full, string th,
            IList<string> presentUids)
        {
            if (presentUids == null || full < 2) return -1;
            if (presentUids.Count == full) return full;
            if (presentUids.Count != full - 1) return -1;
            if (!Flagged(room) || !ThLive(th)) return -1;
            var pin = PinFor(room);
            if (pin != null && pin.Roster.Count > 0)
                foreach (var u in presentUids)
                    if (!pin.Roster.Contains(u)) return -1;
            return presentUids.Count;
        }
    }
}
