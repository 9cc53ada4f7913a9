/*
 * Declares the state behind a simulated multi-seat sitting for the FFA numbering self-test, which
 * RunAll runs through Walks.Run into a SelfTestResult. Rooms hold string properties under the
 * cr_ffa_ keys, each with a Prov recording the writing seat and serial. Every Seat keeps local,
 * authoritative, room and per-peer copies of values, with a provenance map beside each. Msg
 * carries a keyed value with its Prov, and Model gathers a run's clock, message queue, seats,
 * failures and trace. ParseCyc reads the cycle property's raw text into a Cyc.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CompetitiveRounds
{
    internal static partial class FfaNumberingRules
    {
        internal static partial class SittingModel
        {
            /// <summary>
            /// Room property key names used by the model; changing them moves the simulated keys
            /// away from the real ones.
            /// </summary>
            private const string KCyc = "cr_ffa_cyc";
            /// <summary>
            /// The ten keys differ only after the shared "cr_ffa_" prefix. Room.Props is a single
            /// string dictionary, so two equal names would share one slot.
            /// </summary>
            private const string KRes = "cr_ffa_res";
            private const string KDl = "cr_ffa_dl";
            private const string KSeq = "cr_ffa_seq";
            private const string KGw = "cr_ffa_gw";
            private const string KRg = "cr_ffa_rg";
            private const string KPick = "cr_ffa_pk";
            private const string KPe = "cr_ffa_pe";
            private const string KEp = "cr_ffa_ep";
            private const string KRep = "cr_ffa_rep";
            /// <summary>
            /// Times in seconds of simulated clock: tick step, message delay, round length and the
            /// pause between games.
            /// </summary>
            private const double TickS = 0.5;
            /// <summary>
            /// At 0.2 s, a message delay is shorter than one 0.5 s tick.
            /// </summary>
            private const double LatencyS = 0.2;
            /// <summary>
            /// A 20 s round spans 40 ticks of 0.5 s, and the 10 s pause between games spans 20.
            /// </summary>
            private const double RoundS = 20;
            private const double BetweenGamesS = 10;

            /// <summary>
            /// Delegates the whole suite to Walks.Run, which reports into r.
            /// </summary>
            internal static void RunAll(SelfTestResult r)
            {
                Walks.Run(r);
            }

            /// <summary>
            /// Parses with the invariant culture so that results do not depend on the machine
            /// locale; on failure v is 0 and ok is false.
            /// </summary>
            private static int ParseInt(string s, out bool ok)
            {
                int v;
                // NumberStyles.Integer accepts surrounding whitespace and a leading sign, so " 3"
                // and "-1" parse while "3.0" does not.
                ok = int.TryParse(s, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out v);
                return v;
            }

            /// <summary>
            /// The raw form is "game:cycle:id,id,..."; the split limit of 3 keeps commas in the
            /// third part. Ids that are not numbers are skipped quietly, while a bad game or cycle
            /// rejects the whole value.
            /// </summary>
            private static Cyc ParseCyc(string raw)
            {
                if (raw == null) return null;
                // Example: "2:5:3,x,7" splits into "2", "5" and "3,x,7" and yields G = 2, C = 5,
                // Ids = [3, 7]; "2:5" has two parts and returns null.
                string[] p = raw.Split(new[] { ':' }, 3);
                if (p.Length != 3) return null;
                bool a, b;
                int g = ParseInt(p[0], out a), c = ParseInt(p[1], out b);
                if (!a || !b) return null;
                List<int> ids = new List<int>();
                // An empty third part, as in "2:5:", gives one empty piece that fails to parse, so
                // Ids comes back empty, never null.
                foreach (string x in p[2].Split(','))
                {
                    bool k; int id = ParseInt(x, out k);
                    if (k) ids.Add(id);
                }
                return new Cyc { G = g, C = c, Ids = ids };
            }

            /// <summary>
            /// Ids keep their written order and any duplicates.
            /// </summary>
            private sealed class Cyc { internal int G; internal int C; internal List<int> Ids; }
            private sealed class Leaver { internal string Name; internal int Stamp; internal int PointsAtLeave; internal int TruthPoints; internal int TruthGame; }

            private sealed class Stub
            {
                internal int GamesPlayed;
                /// <summary>
                /// A set, so locking the same number twice leaves one entry.
                /// </summary>
                internal readonly HashSet<int> Locked = new HashSet<int>();
            }

            /// <summary>
            /// Provenance of one written value: the seat, its serial and a label. Rooms, seats and
            /// messages keep one beside each value.
            /// </summary>
            private sealed class Prov
            {
                internal Seat Writer;
                internal int Serial;
                internal string Label;
            }

            /// <summary>
            /// Like Prov but naming an issuing seat; Model keeps these in _epochs under a string
            /// key.
            /// </summary>
            private sealed class EpochRec
            {
                internal Seat Issuer;
                internal int Serial;
                internal string Label;
            }

            private sealed class Room
            {
                internal readonly string Name;
                /// <summary>
                /// Name and Checked are fixed at construction, while the master, game state and
                /// points stay writable.
                /// </summary>
                internal readonly bool Checked;
                internal Seat Master;
                internal bool InGame;
                internal int FieldPoints;
                internal int PhysGame;

                /// <summary>
                /// Props and PropProv are kept in step: every property value has a record of the
                /// seat and serial that wrote it.
                /// </summary>
                internal readonly Dictionary<string, string> Props = new Dictionary<string, string>();
                internal readonly Dictionary<string, Prov> PropProv = new Dictionary<string, Prov>();

                internal readonly List<Seat> Present = new List<Seat>();
                /// <summary>
                /// Every room owns one Stub from construction.
                /// </summary>
                internal readonly Stub Stub = new Stub();
                /// <summary>
                /// Actor numbers are handed out from 1 upward within the room.
                /// </summary>
                internal int NextActor = 1;

                internal Room(string name, bool isChecked) { Name = name; Checked = isChecked; }
            }

            private sealed class Phase
            {
                internal int Stage;
                internal int Game;
                internal int Cycle;
                internal double Start;
                internal double LatchWait;
                internal double Deadline;
                internal double AdoptedAt;
                internal double LastPublishedDl;
                internal List<int> Pickers;
                internal List<int> Manifest;
                internal string RawAtEntry;
                internal string RawAtResultEntry;
                internal string Nonce;
                internal bool Gate;
                internal bool WasMaster;
                internal bool IPick;
                internal int RgNow;
                internal int LastGot;
                internal int Serial;
                internal int Winner;
                internal int LastMaster;
                internal string RawCycSeen;
                internal string RawEpSeen;
                internal bool LegacyForm;
                internal bool SawOlder;
            }

            /// <summary>
            /// One item for Model's message queue. It carries a Key and Val together with the Prov
            /// of the write, so provenance travels with the value.
            /// </summary>
            private sealed class Msg
            {
                internal Seat From, To, Owner;
                internal object ToObj;
                internal double Due;
                internal bool RoomProp;
                internal string Key;
                internal object Val;
                internal Prov Prov;
            }

            /// <summary>
            /// One simulated client: its identity, the room it is in, its current Phase and its
            /// copies of shared values. It is constructed with only a name and a Steam id.
            /// </summary>
            private sealed class Seat
            {
                internal readonly string Name;
                internal string Steam;
                internal bool Current;
                internal bool NoMod;
                internal bool Spectator;
                internal Room R;
                internal object Obj;
                internal int Actor;
                internal int GameNumber;
                internal int LocalGameSeq;
                internal int CycleNumber;
                internal object RoomGameRoom;
                internal object CarryRoom;
                internal object StartedInRoom;
                internal object LastGameRoom;
                internal object TicketRoom;
                internal object AcquiredRoom;
                internal object FollowedRoom;
                internal object GateLatchRoom;
                internal bool HeldRGAtStart;
                internal bool TicketAfterStart;
                internal bool Followed;
                internal bool GateLatch;
                internal string AdvertTarget;
                internal bool FreezeByTicket;
                internal bool HeldAtFreeze;
                internal bool LatchActive;
                internal Phase Ph;

                /// <summary>
                /// Local, Auth and RoomView each have a provenance twin (LocalProv, AuthProv,
                /// RoomViewProv), just as View has ViewProv per peer seat.
                /// </summary>
                internal Dictionary<string, object> Local = new Dictionary<string, object>();
                internal Dictionary<string, object> Auth = new Dictionary<string, object>();
                internal Dictionary<string, string> RoomView = new Dictionary<string, string>();
                internal readonly Dictionary<Seat, Dictionary<string, object>> View = new Dictionary<Seat, Dictionary<string, object>>();
                internal readonly Dictionary<string, Leaver> Leavers = new Dictionary<string, Leaver>();

                /// <summary>
                /// A value of -1 in these fields means unknown or not set, and the checks above
                /// treat that as a refusal, not as game 0.
                /// </summary>
                internal int RoomGame = -1;
                internal int Carry = -1;
                internal int TicketGame = -1;
                internal int AcquiredGame = -1;
                /// <summary>
                /// Starts empty rather than null.
                /// </summary>
                internal string LastGameRoomName = "";
                internal int AdvertKey = -1;
                internal int LatchedGame = -1;
                /// <summary>
                /// A double holding -1 until set, unlike the int game fields beside it.
                /// </summary>
                internal double LatchPendingSince = -1;
                internal int PinFrozen = -1;
                internal int PEIssuer = -1;
                internal readonly HashSet<int> Terminated = new HashSet<int>();
                internal HashSet<string> Finalized = new HashSet<string>();
                internal int OwnG = -1;
                internal int OwnSeq = -1;
                internal int FirstLatchGame = -1;
                internal int FirstLatchPhys = -1;
                internal int LastStartPhys = -1;
                internal object FirstLatchObj;
                internal object LastStartObj;

                internal readonly Dictionary<Seat, Dictionary<string, Prov>> ViewProv = new Dictionary<Seat, Dictionary<string, Prov>>();
                /// <summary>
                /// Left null until assigned, unlike the seat's other collections, which start
                /// empty.
                /// </summary>
                internal List<string> EdgeWitnesses = null;
                internal Dictionary<string, Prov> LocalProv = new Dictionary<string, Prov>();
                internal Dictionary<string, Prov> AuthProv = new Dictionary<string, Prov>();
                internal Dictionary<string, Prov> RoomViewProv = new Dictionary<string, Prov>();
                internal bool HoldPick;
                internal string HeldPick;
                internal bool OmDecided;
                internal int OwnC;
                internal object OwnObj;
                internal string PE;
                internal string PendingPick;
                internal string TruthTarget;
                internal string ExpAdvert;

                /// <summary>
                /// Each seat gets its own snapshot instance at construction.
                /// </summary>
                internal FfaReportRules.GameKeySnapshot Snap =
                    new FfaReportRules.GameKeySnapshot();
                internal string HeldVerdict = "no";

                /// <summary>
                /// Only Name and Steam are set here; Name is readonly afterwards while Steam stays
                /// writable.
                /// </summary>
                internal Seat(string name, string steam)
                {
                    Name = name;
                    Steam = steam;
                }
            }

            /// <summary>
            /// Settings for one walk. Entries and the four Action&lt;int&gt; hooks start null, and
            /// LostReport starts with no seat.
            /// </summary>
            private sealed class Opts
            {
                internal Func<int, bool> Entries;
                internal Action<int> AfterEntries, AfterCycle, AfterPoint, AfterResult;
                internal Seat LostReport;
                internal readonly Dictionary<Seat, char> Order = new Dictionary<Seat, char>();
                internal readonly HashSet<Seat> SkipEdge = new HashSet<Seat>();
                /// <summary>
                /// Defaults to 4 unless a walk sets it.
                /// </summary>
                internal int Points = 4;
            }

            /// <summary>
            /// Every collection is created with the record and held by a readonly field, so a
            /// GameRec is filled in place and its maps are never swapped.
            /// </summary>
            private sealed class GameRec
            {
                internal int N;
                internal int Key;
                internal bool G1;
                internal bool StartChecked;
                internal bool Disturbed;
                internal bool Mixed;
                internal readonly Dictionary<string, string> Global = new Dictionary<string, string>();
                internal readonly Dictionary<string, Dictionary<string, string>> PerSeat = new Dictionary<string, Dictionary<string, string>>();
                internal readonly List<Seat> Starters = new List<Seat>();
                internal readonly Dictionary<Seat, int> StartRG = new Dictionary<Seat, int>();
                internal readonly Dictionary<Seat, bool> StartG = new Dictionary<Seat, bool>();
                internal readonly Dictionary<Seat, bool> FirstInEntry = new Dictionary<Seat, bool>();
                internal readonly List<int> Phases = new List<int>();
                internal readonly Dictionary<int, string> PhaseLabel = new Dictionary<int, string>();
                internal readonly Dictionary<int, List<int>> Manifest = new Dictionary<int, List<int>>();
                /// <summary>
                /// Three levels deep: an int key, then a seat, then an int key to a string.
                /// </summary>
                internal readonly Dictionary<int, Dictionary<Seat, Dictionary<int, string>>> Applied = new Dictionary<int, Dictionary<Seat, Dictionary<int, string>>>();
                internal readonly Dictionary<int, Dictionary<Seat, string>> Ident = new Dictionary<int, Dictionary<Seat, string>>();
            }

            private sealed partial class Model
            {
                /// <summary>
                /// _r and _id are fixed per model; the rest is run state that changes as the walk
                /// proceeds.
                /// </summary>
                private readonly SelfTestResult _r;
                private readonly string _id;
                internal double T;
                private GameRec _game;
                private int _serial;
                private int _phaseN;
                private int _sourceChecks;
                private int _useChecks;
                private int _legacyPublishes;
                private int _legacyReads;
                private int _deckChecks;
                private int _lostHeld;
                /// <summary>
                /// These three flags are internal and writable, unlike the private counters above.
                /// </summary>
                internal bool OldMasterMode;
                internal bool DeckOnly;
                internal bool RequireBridge;
                private bool _playing;
                private bool _injectNext;
                private bool _afterResultPending;
                private bool _afterResultFired;
                private Opts _opts;
                private int _inheritedSeen;
                private readonly List<Msg> _queue = new List<Msg>();
                private readonly HashSet<string> _stalled = new HashSet<string>();
                private readonly List<Seat> _seats = new List<Seat>();
                private readonly List<string> _fails = new List<string>();
                private readonly List<string> _trace = new List<string>();
                private readonly List<string> _counts = new List<string>();
                /// <summary>
                /// Simulated Steam ids count up from 1001, so each new seat gets a distinct id.
                /// </summary>
                private int _nextSteam = 1001;
                private string _label = "g0.0";
                private readonly Dictionary<string, EpochRec> _epochs = new Dictionary<string, EpochRec>();
                private readonly HashSet<string> _legacyPicks = new HashSet<string>();
                private readonly List<string> _cards = new List<string>();
                private readonly List<string> _inherited = new List<string>();
                /// <summary>
                /// Starts at -1, the same unset value the Seat fields use.
                /// </summary>
                private int _winnerNow = -1;

                /// <summary>
                /// Stores only the result sink and the id; seats, queue, options and the game
                /// record start empty or null.
                /// </summary>
                internal Model(SelfTestResult r, string id)
                {
                    _r = r;
                    _id = id;
                }

                internal void Inherited(params string[] lines)
                {
                    // Lines accumulate in call order across calls, and nothing here clears them.
                    _inherited.AddRange(lines);
                }
            }
        }
    }
}
