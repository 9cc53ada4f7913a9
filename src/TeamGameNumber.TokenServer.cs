/*
 * Tracks which token each team files for a pending game and decides whether that game settles,
 * alongside the per-player seat that produces those tokens. TokenServer.File accepts a post only
 * for ordinal Recorded + 1 in the Stored room and folds it into a TokenRec keyed by ordinal and
 * room. Settles later reads the record under the same key and applies whichever checks are
 * switched on. TokenSeat keeps its room, its game-master start counts and the highest token epoch
 * it has seen. When a reporter has witnessed exactly one fresh start, the seat asks the server for
 * a first anchor, and Post sends its token to File.
 */
using System;
using System.Collections.Generic;

namespace CompetitiveRounds
{
    internal static partial class TeamGameNumber
    {
        private sealed partial class TokenServer
        {
            /// <summary>
            /// Folds one post into the record for (named, room). AnyPost is set for every post that
            /// gets past Unreachable, even one that is then dropped. With two set, the team bit and
            /// the game go into AllTeams and AllGames before the token is parsed. A post whose
            /// token does not parse therefore still counts there, but never in TokTeams or
            /// TokGames.
            /// </summary>
            public void File(int named, string room, string token, int team, bool two, int game)
            {
                if (Unreachable)
                {
                    return;
                }
                AnyPost = true;
                // With Recorded = 3, only named = 4 in the Stored room gets through; named 3 or 5
                // returns with no record touched.
                if (named < 1 || named != Recorded + 1 || room != Stored)
                {
                    return;
                }
                TeamGameNumber.TokenRec rec;
                string key = Key(named, room);
                if (!recs.TryGetValue(key, out rec))
                {
                    rec = new TeamGameNumber.TokenRec { Room = room };
                    recs[key] = rec;
                }
                // Team 0 sets bit value 1 and team 1 sets bit value 2, so both teams filing gives
                // 3, the value Settles requires.
                if (two)
                {
                    rec.AllTeams |= 1 << team;
                    rec.AllGames.Add(game);
                    AnyTwo = true;
                }
                string anchor;
                int ordinal;
                long epoch;
                if (!TeamGameNumber.TryParseToken(token, out anchor, out ordinal, out epoch))
                {
                    return;
                }
                // When ordinals are read, a token whose embedded ordinal disagrees with the filed
                // one marks the whole record conflicted, and Settles refuses it whatever later
                // posts bring.
                if (ReadsOrdinals && ordinal != named)
                {
                    rec.Conflict = true;
                    return;
                }
                // An empty Token means no anchor has been taken yet. The first parsed anchor
                // becomes the record's token, and every later post must carry the same anchor or
                // the record is conflicted.
                if (rec.Token.Length == 0)
                {
                    rec.Token = anchor;
                }
                if (anchor != rec.Token)
                {
                    rec.Conflict = true;
                    return;
                }
                // Only posts flagged two that carry the matching anchor count toward TokTeams and
                // TokGames, which Settles reads when ReadsTokens is on.
                if (two)
                {
                    rec.TokTeams |= 1 << team;
                    rec.TokGames.Add(game);
                }
            }

            /// <summary>
            /// Non-reporter form: with byReporter false, the FirstSession comparison is skipped.
            /// </summary>
            public bool Settles(string token, int game, out bool fromAnother)
            {
                return Settles(token, game, false, "", out fromAnother);
            }

            /// <summary>
            /// Decides whether the pending game (ordinal Recorded + 1 in Stored) settles, using the
            /// key File wrote. With ReadsTokens on, the token must parse and pass each enabled
            /// check, and the record must be unconflicted, hold this anchor and have both team bits
            /// in TokTeams. No record under another key may hold that anchor. With ReadsTokens off,
            /// only both bits in AllTeams matter. fromAnother reports whether any filed game number
            /// differs from game.
            /// </summary>
            public bool Settles(string token, int game, bool byReporter, string session, out bool fromAnother)
            {
                fromAnother = false;
                // Nothing settles before Recorded reaches 1.
                if (Recorded < 1)
                {
                    return false;
                }
                TeamGameNumber.TokenRec rec;
                string key = Key(Recorded + 1, Stored);
                if (!recs.TryGetValue(key, out rec))
                {
                    return false;
                }
                List<int> games;
                if (ReadsTokens)
                {
                    string anchor;
                    int ordinal;
                    long epoch;
                    if (!TeamGameNumber.TryParseToken(token, out anchor, out ordinal, out epoch))
                    {
                        return false;
                    }
                    if (ReadsOrdinals && ordinal != Recorded + 1)
                    {
                        return false;
                    }
                    if (ReadsSitting)
                    {
                        // Refuses when Relocked is set or when any record's room now differs from
                        // Stored.
                        if (Relocked || OtherRoom())
                        {
                            return false;
                        }
                    }
                    if (ReadsAnchor)
                    {
                        if (!Granted || Voided || !ChainHolds(anchor, ordinal, epoch))
                        {
                            return false;
                        }
                    }
                    // A reporter must also present a session equal to FirstSession, with a null
                    // session treated as empty.
                    if (ReadsAnchor && ReadsIssued && byReporter)
                    {
                        if ((session ?? "") != FirstSession)
                        {
                            return false;
                        }
                    }
                    // A TokTeams value of 1 or 2 means only one side filed this anchor.
                    if (rec.Conflict || rec.Token != anchor || rec.TokTeams != 3)
                    {
                        return false;
                    }
                    // An anchor that also appears in a record for another ordinal or room blocks
                    // settling.
                    foreach (KeyValuePair<string, TeamGameNumber.TokenRec> entry in recs)
                    {
                        if (entry.Key != key && entry.Value.Token == anchor)
                        {
                            return false;
                        }
                    }
                    games = rec.TokGames;
                }
                else
                {
                    if (rec.AllTeams != 3)
                    {
                        return false;
                    }
                    games = rec.AllGames;
                }
                // Example: filed games {7, 7} with game 7 leave fromAnother false, while {7, 8}
                // set it. The result is true either way.
                foreach (int filed in games)
                {
                    if (filed != game)
                    {
                        fromAnother = true;
                    }
                }
                return true;
            }

            /// <summary>
            /// Returns true as soon as one record's Room differs from the current Stored; with no
            /// records it returns false.
            /// </summary>
            private bool OtherRoom()
            {
                foreach (KeyValuePair<string, TeamGameNumber.TokenRec> entry in recs)
                {
                    if (entry.Value.Room != Stored)
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Stored is the only room File accepts and the room Settles looks up. Records filed
            /// under an earlier value make OtherRoom true.
            /// </summary>
            public string Stored = "";
            public string FirstNonce = "";
            public bool ReadsSession = true;
            public bool ReadsOthers = true;
            public bool ReadsAnyPost = true;
            public bool ReadsIssued = true;
            /// <summary>
            /// The session a reporter must present for Settles to pass when ReadsAnchor and
            /// ReadsIssued are both on.
            /// </summary>
            public string FirstSession = "";
            public bool HandoutVoids = true;
            public bool HandoutBinds = true;
            public string Bound = "";
            public string GrantedTo = "";
            public bool Issues = true;
            private readonly Dictionary<string, HashSet<string>> sessions = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            /// <summary>
            /// One TokenRec per Key(ordinal, room). File creates each record on the first post, and
            /// Settles and OtherRoom read the same records.
            /// </summary>
            private readonly Dictionary<string, TeamGameNumber.TokenRec> recs = new Dictionary<string, TeamGameNumber.TokenRec>(StringComparer.Ordinal);
        }

        /// <summary>
        /// One player's side of the token exchange. It follows room tokens and game-master starts,
        /// asks its server for a first anchor at a witnessed game start, and files its token
        /// through Post.
        /// </summary>
        private sealed class TokenSeat
        {
            public int Team;
            public bool Reporter;
            public TeamGameNumber.TokenServer Srv;
            public bool Handed;
            public bool OffPoll;
            /// <summary>
            /// gmStarts counts game-master starts in gmRoom, and gmSeen is how many of them Start
            /// has already consumed; both reset when the room changes.
            /// </summary>
            private int gmStarts;
            private int gmSeen;
            /// <summary>
            /// Set by Start only when exactly one unconsumed game-master start came before it; Ask
            /// requires it.
            /// </summary>
            private bool witnessed;
            /// <summary>
            /// Highest token epoch seen in epochRoom; Ask mints its token at epochs + 1.
            /// </summary>
            private long epochs;

            /// <summary>
            /// Raises epochs to the epoch of a parsed token and ignores an empty room. A new room
            /// restarts the count from 0 first, so epochs never carry across rooms. Example: with
            /// epochs 5 in room A, a token of epoch 2 seen in room B leaves epochs at 2.
            /// </summary>
            private void Seen(string room, string v)
            {
                if (string.IsNullOrEmpty(room))
                {
                    return;
                }
                if (!string.Equals(room, epochRoom, StringComparison.Ordinal))
                {
                    epochRoom = room;
                    epochs = 0L;
                }
                string anchor;
                int ordinal;
                long epoch;
                if (TeamGameNumber.TryParseToken(v, out anchor, out ordinal, out epoch) && epoch > epochs)
                {
                    epochs = epoch;
                }
            }

            /// <summary>
            /// Unlike Seen, this has no room check: the armed token's epoch raises epochs for
            /// whatever room is current.
            /// </summary>
            public void Arm(string tok)
            {
                T.ArmPublished(tok);
                string anchor;
                int ordinal;
                long epoch;
                if (TeamGameNumber.TryParseToken(tok, out anchor, out ordinal, out epoch) && epoch > epochs)
                {
                    epochs = epoch;
                }
            }

            /// <summary>
            /// Resets per-room state and takes room as the game-master room. Only with process set
            /// are the per-series reads, relocked and played records also cleared, as Restart and
            /// Twin do.
            /// </summary>
            private void Forget(string room, bool process)
            {
                gmRoom = room ?? "";
                gmStarts = 0;
                gmSeen = 0;
                witnessed = false;
                epochs = 0L;
                epochRoom = "";
                Origin = "";
                if (!process)
                {
                    return;
                }
                reads.Clear();
                relockedSeen.Clear();
                playedSeen.Clear();
            }

            public void Read(string room, string v)
            {
                View = v;
                Seen(room, v);
                T.ObserveRoomToken(room, v);
            }

            /// <summary>
            /// A handout is fetched at most once until Restart or Twin clears Handed, and never
            /// while OffPoll or without a server. Forget runs before Read so that the entering
            /// view's epoch counts in the fresh room instead of being wiped.
            /// </summary>
            public void Enter(string room, string v)
            {
                if (!Handed && !OffPoll && Srv != null)
                {
                    Handout = Srv.HandOut(Reporter, Session);
                }
                Handed = true;
                T.NoteRoomJoined(room);
                Forget(room, false);
                this.Read(room, v);
            }

            /// <summary>
            /// T sees every read, even one with a null or empty series, before the series is
            /// normalized and an empty one is ignored.
            /// </summary>
            public void Fetch(string series, int recorded, bool relocked, bool played)
            {
                T.ObserveRead(series, true, recorded, 0);
                series = series ?? "";
                if (series.Length == 0)
                {
                    return;
                }
                // Only the highest non-negative recorded value per series is kept: reads of 2 and
                // then 1 leave 2. Negative values still reach the relocked and played steps.
                if (recorded >= 0)
                {
                    int known;
                    if (!reads.TryGetValue(series, out known) || recorded > known)
                    {
                        reads[series] = recorded;
                    }
                }
                if (relocked)
                {
                    relockedSeen.Add(series);
                }
                if (played)
                {
                    playedSeen.Add(series);
                }
            }

            /// <summary>
            /// Starts a fresh identity: a new session, which the server (when present) issues for
            /// Account, and Born false. Twin instead adopts the given session, sets Born true and
            /// issues nothing.
            /// </summary>
            public void Restart()
            {
                T = new TeamGameNumber.Tracker();
                Forget("", true);
                View = "";
                series = "";
                Born = false;
                Session = TeamGameNumber.NewHarnessName("session");
                if (Srv != null)
                {
                    Srv.Issue(Account, Session);
                }
                Handed = false;
                OffPoll = false;
                Handout = "";
            }

            public void Twin(string session)
            {
                T = new TeamGameNumber.Tracker();
                Forget("", true);
                View = "";
                series = "";
                Born = true;
                Session = session ?? "";
                Handed = false;
                OffPoll = false;
                Handout = "";
            }

            public void GmStart(string room)
            {
                // With Hooks off, the start is neither passed to T nor counted.
                if (!Hooks)
                {
                    return;
                }
                T.OnGmStart(room);
                room = room ?? "";
                if (!string.Equals(room, gmRoom, StringComparison.Ordinal))
                {
                    gmRoom = room;
                    gmStarts = 0;
                    gmSeen = 0;
                }
                // The count stops at int.MaxValue instead of wrapping negative.
                if (gmStarts < int.MaxValue)
                {
                    gmStarts++;
                }
            }

            public void GmOver()
            {
                if (Hooks)
                {
                    T.OnGmGameOver();
                }
            }

            /// <summary>
            /// Keeps Live for Ask and rereads the current view, so epochs follow the room token on
            /// every tick.
            /// </summary>
            public void Tick(string room, TeamGameNumber.Score s)
            {
                Live = s;
                T.ObserveScore(s);
                Seen(room, View);
                T.ObserveRoomToken(room, View);
            }

            /// <summary>
            /// Consumes the game-master starts seen since the last Start in the same room. Example:
            /// gmStarts 3 and gmSeen 2 give unseen 1, so witnessed is true; gmStarts 4 and gmSeen 2
            /// give 2, so it is false. A different or empty room gives 0.
            /// </summary>
            public void Start(string series, string room)
            {
                this.series = series ?? "";
                room = room ?? "";
                Origin = "";
                bool sameRoom = room.Length > 0 && string.Equals(room, gmRoom, StringComparison.Ordinal);
                string started;
                int unseen = sameRoom ? gmStarts - gmSeen : 0;
                if (sameRoom)
                {
                    gmSeen = gmStarts;
                }
                witnessed = this.series.Length > 0 && room.Length > 0 && unseen == 1;
                T.OnGameStart(series, room, Live, out started);
                Seen(room, View);
                T.ObserveRoomToken(room, View);
                // Ask runs last so that it sees the updated witnessed flag, epochs and tracker
                // state.
                Ask(series, room);
            }

            /// <summary>
            /// Asks for a first anchor only for a fresh reporter game. The server must issue, the
            /// live score must be read and the start witnessed. PhysicalOrdinal must be at most 0,
            /// and the series must be neither sent nor behind pending Outbox entries.
            /// </summary>
            public void Ask(string series, string room)
            {
                if (Srv == null || !Srv.Issues)
                {
                    return;
                }
                series = series ?? "";
                room = room ?? "";
                if (!Live.Read || !witnessed || T.PhysicalOrdinal() > 0)
                {
                    return;
                }
                if (series.Length == 0 || room.Length == 0 || !Reporter || !Clean(series))
                {
                    return;
                }
                int recorded;
                // && binds tighter than ||. Any earlier read with recorded above 0, or a relocked
                // or played mark for the series, stops the request.
                if (reads.TryGetValue(series, out recorded) && recorded > 0 || (relockedSeen.Contains(series) || playedSeen.Contains(series)))
                {
                    return;
                }
                string anchor, grant;
                if (!Srv.GrantFirst(room, Reporter, Born, Account, Session, out anchor, out grant))
                {
                    return;
                }
                // Kept per series so that Over can return it.
                Anchors[series] = anchor;
                // Ordinal 1 with an epoch one past the highest seen. With epochs 4 the token
                // carries epoch 5, and if it parses, Seen then lifts epochs to 5.
                string token = TeamGameNumber.MakeToken(anchor, 1, epochs + 1L);
                Seen(room, token);
                T.ObserveRoomToken(room, token);
                Origin = token;
            }

            /// <summary>
            /// A series stays clean until Over sends it, and only while nothing waits in Outbox.
            /// </summary>
            public bool Clean(string series)
            {
                return !Sent.Contains(series ?? "") && Outbox.Count == 0;
            }

            /// <summary>
            /// Ends the game with the Final score. Returns null for a non-reporter or when there is
            /// no series. Otherwise it marks the series sent, so Clean and Ask refuse it
            /// afterwards, and returns its anchor, or an empty string when Ask granted none.
            /// </summary>
            public string Over(string room)
            {
                Origin = "";
                GmOver();
                Tick(room, TeamGameNumber.Final);
                T.OnTokenGameOver(room, View);
                if (!Reporter || series.Length == 0)
                {
                    return null;
                }
                Sent.Add(series);
                string anchor;
                if (!Anchors.TryGetValue(series, out anchor))
                {
                    return "";
                }
                return anchor;
            }

            public string Token(string series, string room)
            {
                return T.TokenFor(series, room, View, Live, HooksLive);
            }

            public void Post(TeamGameNumber.TokenServer srv, string series, string room, bool two, int game)
            {
                // The filed ordinal comes from T.For, so File keeps the post only when it equals
                // the server's Recorded + 1.
                srv.File(T.For(series, room), room, Token(series, room), Team, two, game);
            }

            public TeamGameNumber.Tracker T = new TeamGameNumber.Tracker();
            public string View = "";
            public TeamGameNumber.Score Live = TeamGameNumber.Reset;
            public bool Hooks = true;
            public bool HooksLive = true;
            public readonly HashSet<string> Sent = new HashSet<string>(StringComparer.Ordinal);
            public readonly Dictionary<string, string> Anchors = new Dictionary<string, string>(StringComparer.Ordinal);
            public readonly List<string> Outbox = new List<string>();
            private string series = "";
            public bool Born = true;
            public string Account = TeamGameNumber.NewHarnessName("account");
            public string Session = TeamGameNumber.NewHarnessName("session");
            public string Handout = "";
            private string gmRoom = "";
            private readonly Dictionary<string, int> reads = new Dictionary<string, int>(StringComparer.Ordinal);
            private readonly HashSet<string> relockedSeen = new HashSet<string>(StringComparer.Ordinal);
            private readonly HashSet<string> playedSeen = new HashSet<string>(StringComparer.Ordinal);
            private string epochRoom = "";
            public string Origin = "";
        }

        private sealed class TokenTally
        {
            public int Timelines;
            public int Settled;
            public int FromAnother;
            public int Clean;
            public int CleanSettled;
        }

        private sealed class F27Tally
        {
            public int Timelines;
            public int Settled;
            public int FromAnother;
            public int Live;
            public int LiveSettled;
        }

        private sealed class PartialBoundaryTally
        {
            public int Timelines;
            public int Across;
            public int SettledAcross;
            public int Carry;
            public int Carried;
            public int CarryGap;
            public int CarriedGap;
        }

        private sealed class HookLivenessTally
        {
            public int Timelines;
            public int Sent;
            public int Across;
            public int Settled;
            public int FromAnother;
            public int Fresh;
            public int FreshDue;
            public int FreshMissed;
        }

        private sealed class RehostTally
        {
            public int Timelines;
            public int Settled;
            public int Wrong;
            public int Carrying;
            public int ReanchoredCarrying;
            public int Live;
            public int LiveSettled;
        }

        private sealed class ReporterSessionTally
        {
            public int Timelines;
            public int Settled;
            public int Wrong;
            public int Carrying;
            public int Named;
            public int Issued;
            public int IssuedToLater;
        }

        private struct SentPost
        {
            public int Named;
            public string Room;
            public int GameAtStart;
            public string SittingAtStart;
            public bool First;
        }
    }
}
