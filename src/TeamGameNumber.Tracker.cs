/*
 * Tracks, for one seat, which numbered game of a series it is playing in a room and which room
 * game token belongs to that game, and scores alternative ways of naming a game against a
 * server-side record. Tracker combines reads of a series' recorded wins, game starts from the seat
 * and from the game itself (OnGmStart), score readings and reads of the room's token. From these
 * it freezes a game number, keeps a physical-game ordinal (chain) and adopts or refuses tokens;
 * most calls return a log line or null. The calls follow a game's life: OnGameStart opens it and
 * closes the previous token, ObserveScore and ObserveRoomToken run during it, and OnTokenGameOver,
 * OnGmGameOver or an over score end it. The Rule classes give four naming strategies one
 * interface, Sim tallies how their posts get filed, and TokenServer holds one series' state for
 * granting, binding and voiding its physical game 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CompetitiveRounds
{
    internal static partial class TeamGameNumber
    {
        /// <summary>
        /// Shared tracker; each Tracker keeps its own state, so the private Tracker inside
        /// TrackerRule never touches this one.
        /// </summary>
        internal static readonly Tracker Live = new Tracker();

        /// <summary>
        /// Fixed score readings, all with five rounds to win; Played (rounds 0-0, one point to team
        /// one) is the live score TrackerRule passes at a game start, so that start counts as
        /// readable and does not set boundaryMissed.
        /// </summary>
        private static readonly Score Reset = Score.Of(0, 0, 0, 0, 5);
        private static readonly Score Played = Score.Of(0, 0, 1, 0, 5);
        private static readonly Score TwoEach = Score.Of(0, 0, 1, 1, 5);
        private static readonly Score RoundUp = Score.Of(1, 0, 0, 0, 5);
        private static readonly Score Later = Score.Of(3, 2, 0, 0, 5);
        private static readonly Score Continue = Score.Of(4, 2, 0, 0, 5);
        private static readonly Score Final = Score.Of(5, 2, 0, 0, 5);

        /// <summary>
        /// One score reading: rounds R1-R2, points P1-P2 and the round count that wins a game; a
        /// default value has Read false, which every consumer treats as no reading at all.
        /// </summary>
        internal struct Score
        {
            public bool Read;
            public int R1;
            public int R2;
            public int P1;
            public int P2;
            public int RoundsToWin;

            /// <summary>
            /// Builds a reading with Read set, e.g. Of(3, 2, 0, 0, 5) is rounds 3-2, no points,
            /// first to five rounds.
            /// </summary>
            internal static Score Of(int r1, int r2, int p1, int p2, int roundsToWin)
            {
                return new Score { Read = true, R1 = r1, R2 = r2, P1 = p1, P2 = p2, RoundsToWin = roundsToWin };
            }

            /// <summary>
            /// Ignores Read and RoundsToWin; ObserveScore takes a true value outside a game as a
            /// reset between games, and ScoreRefusal refuses a token on it.
            /// </summary>
            internal bool AllZero { get { return R1 == 0 && R2 == 0 && P1 == 0 && P2 == 0; } }

            /// <summary>
            /// With RoundsToWin 5, rounds 5-2 is over and 4-2 is not; a RoundsToWin of 0 never
            /// reports over.
            /// </summary>
            internal bool Over { get { return RoundsToWin > 0 && (R1 >= RoundsToWin || (R2 >= RoundsToWin)); } }

            /// <summary>
            /// Text placed inside log lines; an unread value prints "unread" rather than zeros.
            /// </summary>
            public override string ToString()
            {
                if (!Read)
                {
                    return "unread";
                }
                return "rounds " + Num(R1) + "-" + Num(R2) + ", points " + Num(P1) + "-" + Num(P2);
            }
        }

        /// <summary>
        /// Per-seat state for game numbers, the physical-game ordinal and the room's game token;
        /// not locked, so calls are expected from one thread in order.
        /// </summary>
        internal sealed class Tracker
        {
            /// <summary>
            /// Caps the recorded and refused series collections; reaching it wipes the whole
            /// collection rather than evicting one entry.
            /// </summary>
            private const int MaxSeries = 8;
            /// <summary>
            /// Caps the stale and seen lists, each dropping its oldest entry first.
            /// </summary>
            private const int MaxTokens = 16;

            /// <summary>
            /// Number frozen at the last game start for gameSeries and gameRoom; 0 means posts
            /// carry no number.
            /// </summary>
            private int gameNumber;
            /// <summary>
            /// Game starts counted for chainSeries in chainRoom; it restarts at 0 when either
            /// changes, so 1 marks the first start there.
            /// </summary>
            private int roomStarts;
            /// <summary>
            /// Physical-game ordinal returned by PhysicalOrdinal; 0 means not grounded yet or lost,
            /// and only a taken token grounds it.
            /// </summary>
            private int chain;
            /// <summary>
            /// True when the last game start was matched by exactly one start of the game itself in
            /// this room; no token is taken without it.
            /// </summary>
            private bool witnessed;
            /// <summary>
            /// Starts reported by the game itself in gmRoom, stopping at int.MaxValue.
            /// </summary>
            private int gmStarts;
            /// <summary>
            /// Value of gmStarts at the last OnGameStart in gmRoom, so gmStarts minus gmSeen counts
            /// the game's starts not yet matched by a seat start.
            /// </summary>
            private int gmSeen;
            /// <summary>
            /// Ordinal parsed from the adopted token, checked again by OrdinalRefusal each time
            /// TokenFor is asked.
            /// </summary>
            private int adoptedOrdinal;
            /// <summary>
            /// Set once a token is taken in the current game; OnTokenGameOver logs when a game ends
            /// without one.
            /// </summary>
            private bool took;
            /// <summary>
            /// Between BeginGameToken and the end of that game, counting the stretch where the end
            /// was seen but the seat has not left yet.
            /// </summary>
            private bool inGame;
            /// <summary>
            /// The game's end was seen, by an over score or by the game itself, while inGame is
            /// still set.
            /// </summary>
            private bool overSeen;
            /// <summary>
            /// Set when the score shows a boundary this seat did not see or a game starts with no
            /// readable score; blocks taking, handing out and publishing tokens until the next game
            /// start.
            /// </summary>
            private bool boundaryMissed;
            /// <summary>
            /// The adopted token was dropped inside this game because the room's token changed or
            /// named a later game; no other token is taken until the next game.
            /// </summary>
            private bool withdrawn;
            /// <summary>
            /// ArmPublished recorded a publish in this game; TokenToPublish refuses another until
            /// EndGameToken clears it.
            /// </summary>
            private bool published;
            /// <summary>
            /// Highest epoch in any parsed token this seat read; a new publish uses one past this
            /// or epochPublished.
            /// </summary>
            private long epochRead;
            /// <summary>
            /// Highest epoch among tokens held as an earlier game's; a token whose epoch is not
            /// above it is refused.
            /// </summary>
            private long epochStale;
            private long epochPublished;
            /// <summary>
            /// lastScore holds a real reading, so Follows can compare the next one against it.
            /// </summary>
            private bool sampled;
            private Score lastScore;
            /// <summary>
            /// Set when a reset is seen outside a game; playOut then counts play readings that
            /// follow, and two with no game start mean a start was missed.
            /// </summary>
            private bool resetOut;
            private int playOut;

            /// <summary>
            /// Keeps the highest total of wins read for each series; a lower read never lowers it,
            /// e.g. 2-1 then 1-1 leaves 3. Input with no series, no wins or a negative count is
            /// ignored, and it always returns null.
            /// </summary>
            internal string ObserveRead(string seriesId, bool hasWins, int t1Wins, int t2Wins)
            {
                if (!string.IsNullOrEmpty(seriesId) && hasWins && t1Wins >= 0 && t2Wins >= 0)
                {
                    int total = t1Wins + t2Wins;
                    int known;
                    if (recorded.TryGetValue(seriesId, out known))
                    {
                        if (total > known)
                        {
                            recorded[seriesId] = total;
                        }
                    }
                    else
                    {
                        // A ninth series clears all eight before being stored, so the others fall
                        // back to having no read.
                        if (recorded.Count >= MaxSeries)
                        {
                            recorded.Clear();
                        }
                        recorded[seriesId] = total;
                    }
                }
                return null;
            }

            /// <summary>
            /// Starts a game for this seat and returns the number its posts name, or 0.
            /// BeginGameToken runs first so the previous game's token is closed before anything
            /// else changes, even when this start ends up with no number.
            /// </summary>
            internal int OnGameStart(string seriesId, string room, Score live, out string log)
            {
                BeginGameToken(live);

                seriesId = seriesId ?? "";
                room = room ?? "";
                // Only the first eight characters of the series go into log lines.
                string shown = seriesId.Length <= 8 ? seriesId : seriesId.Substring(0, 8);

                // Only starts of the game itself in the same room count; gmSeen is synced here so
                // the next seat start counts afresh.
                bool inGmRoom = room.Length > 0 && string.Equals(room, gmRoom, StringComparison.Ordinal);
                int local = inGmRoom ? gmStarts - gmSeen : 0;
                if (inGmRoom)
                {
                    gmSeen = gmStarts;
                }

                // With no series or room no number can be named, and the ordinal is dropped
                // because the next start cannot be shown to follow this one.
                if (seriesId.Length == 0 || room.Length == 0)
                {
                    Freeze("", "", 0);
                    chain = 0;
                    witnessed = false;
                    log = "[2V2-GAME] game start with no "
                        + (seriesId.Length == 0 ? "series" : "room")
                        + ": its posts go without the pair and carry no token";
                    return 0;
                }

                string moved = "";
                // A new series or room restarts the start count and the ordinal; the root nonce
                // survives only for the same series, since RootFor ties it to rootSeries.
                if (seriesId != chainSeries || room != chainRoom)
                {
                    if (roomStarts > 0)
                    {
                        moved = " (the series or the room changed: this seat's physical-game ordinal starts over)";
                    }
                    chainSeries = seriesId;
                    chainRoom = room;
                    roomStarts = 0;
                    chain = 0;
                    if (!string.Equals(seriesId, rootSeries, StringComparison.Ordinal)) { root = ""; rootSeries = ""; }
                }
                roomStarts++;
                // Exactly one unmatched start of the game itself counts as witnessed; none, or
                // more than one, breaks the ordinal.
                witnessed = local == 1;
                string loose = "";
                if (!witnessed)
                {
                    if (chain > 0)
                    {
                        loose = "; this seat's physical-game ordinal is lost for this room (" + Num(local) + " starts of the game itself since its last game start)";
                    }
                    chain = 0;
                }
                else if (chain > 0)
                {
                    // A witnessed start moves a grounded ordinal on by one, e.g. 2 to 3, and at
                    // MaxGameNumber drops it to 0 rather than pass the cap; an ordinal of 0 stays
                    // 0 until a token is taken.
                    chain = chain >= MaxGameNumber ? 0 : chain + 1;
                }

                int rec;
                bool known = recorded.TryGetValue(seriesId, out rec);
                // With a read, the number is one past it, e.g. 2 games recorded gives game 3; with
                // no read, only the first start in this room is named game 1 and later starts get
                // 0.
                int number = known ? rec + 1 : roomStarts == 1 ? 1 : 0;
                // A number above MaxGameNumber or a room RoomSendable rejects still freezes the
                // series and room, but with number 0.
                if (number > MaxGameNumber || !RoomSendable(room))
                {
                    Freeze(seriesId, room, 0);
                    log = "[2V2-GAME] series=" + shown + " game number "
                        + Num(number) + " or the room is outside what the server accepts: its posts go without the pair" + moved + loose + OrdinalNote();
                    return 0;
                }

                // number can be 0 here, for the unnamed branch below; the series and room are
                // frozen all the same so later token checks compare against them.
                Freeze(seriesId, room, number);
                if (known)
                {
                    log = "[2V2-GAME] series=" + shown + " game " + Num(number)
                        + " (" + Num(rec) + " recorded as last read; game start "
                        + Num(roomStarts) + " of this series in this room)" + moved;
                }
                else if (number == 1)
                {
                    log = "[2V2-GAME] series=" + shown + " game 1 (the series' first game start in this room, no read of its recorded games yet)" + moved;
                }
                else
                {
                    log = "[2V2-GAME] series=" + shown + " no game number (game start "
                        + Num(roomStarts) + " in this room and no read of the series' recorded games): its posts go without the pair" + moved;
                }
                // The lost-ordinal note and the current-ordinal note go on every outcome that
                // reached this point.
                log = log + loose + OrdinalNote();
                return number;
            }

            /// <summary>
            /// Only writer of gameSeries, gameRoom and gameNumber, which For,
            /// ReadShowsGameRecorded, OrdinalRefusal and TokenRefusal read.
            /// </summary>
            private void Freeze(string seriesId, string room, int n)
            {
                gameSeries = seriesId;
                gameRoom = room;
                gameNumber = n;
            }

            /// <summary>
            /// Reports the ordinal, or why there is none, noting an unwitnessed start.
            /// </summary>
            private string OrdinalNote()
            {
                int o = PhysicalOrdinal();
                return o > 0 ? "; physical game " + Num(o)
                    : "; this seat holds no physical-game ordinal for this game"
                        + (witnessed ? "" : " (the game itself did not report this game start)");
            }

            internal int PhysicalOrdinal()
            {
                return chain;
            }

            /// <summary>
            /// Hands out the frozen number only for the same series and room it was frozen for,
            /// null counting as empty, so a post for any other pair gets 0.
            /// </summary>
            internal int For(string seriesId, string room)
            {
                if (gameNumber <= 0)
                {
                    return 0;
                }
                if (!string.Equals(seriesId ?? "", gameSeries, StringComparison.Ordinal))
                {
                    return 0;
                }
                if (!string.Equals(room ?? "", gameRoom, StringComparison.Ordinal))
                {
                    return 0;
                }
                return gameNumber;
            }

            /// <summary>
            /// True once a read for the frozen series reaches the frozen number, e.g. game 3 and a
            /// read of 2-1; false with no number, another series or no read.
            /// </summary>
            internal bool ReadShowsGameRecorded(string seriesId)
            {
                if (gameNumber > 0 && string.Equals(seriesId ?? "", gameSeries, StringComparison.Ordinal))
                {
                    int known;
                    if (recorded.TryGetValue(gameSeries, out known))
                    {
                        return known >= gameNumber;
                    }
                }
                return false;
            }

            /// <summary>
            /// Full reset with no room counted for the game's own starts.
            /// </summary>
            internal void Clear()
            {
                ResetRoom("");
            }

            /// <summary>
            /// Clears the frozen number, ordinal, start counts and all token state, and makes gm
            /// the room whose own game starts count; recorded reads, refused series and the root
            /// nonce stay.
            /// </summary>
            private void ResetRoom(string gm)
            {
                Freeze("", "", 0);
                chainSeries = "";
                chainRoom = "";
                roomStarts = 0;
                chain = 0;
                witnessed = false;
                gmRoom = gm ?? "";
                gmStarts = 0;
                gmSeen = 0;
                ResetToken("");
            }

            /// <summary>
            /// Resets everything tied to a room and counts the joined room's own game starts from
            /// zero; a log comes back only if an ordinal or adopted token was in hand.
            /// </summary>
            internal string NoteRoomJoined(string room)
            {
                room = room ?? "";
                bool had = chain > 0 || adopted.Length > 0;
                ResetRoom(room);
                if (!had)
                {
                    return null;
                }
                return "[2V2-GAME] joined a room: this seat's physical-game ordinal and game token are dropped (a join breaks them; only a publish grounds them again)";
            }

            /// <summary>
            /// Closes the current game's token first, then counts the start; a start in another
            /// room restarts both counters, so OnGameStart only sees starts in its own room.
            /// </summary>
            internal string OnGmStart(string room)
            {
                room = room ?? "";
                string why = GmVoid("the game itself started its next game on this seat");
                if (!string.Equals(room, gmRoom, StringComparison.Ordinal))
                {
                    gmRoom = room;
                    gmStarts = 0;
                    gmSeen = 0;
                }
                if (gmStarts < int.MaxValue)
                {
                    gmStarts++;
                }
                return why;
            }

            internal string OnGmGameOver()
            {
                return GmVoid("the game itself ended this seat's game");
            }

            /// <summary>
            /// Acts once per game: outside one, or after its end was already seen, it does nothing;
            /// otherwise it closes the token and marks the end seen, logging only if a token had
            /// been adopted. The local took is separate from the field of that name.
            /// </summary>
            private string GmVoid(string why)
            {
                if (!inGame || overSeen)
                {
                    return null;
                }
                bool took = adopted.Length > 0;
                EndGameToken();
                overSeen = true;
                return took ? "[2V2-GAME] " + why + ": its game token is dropped" : null;
            }

            /// <summary>
            /// Remembers series whose attestation was refused; an empty series is ignored, and a
            /// ninth clears the set first.
            /// </summary>
            internal void NoteAttestationRefused(string seriesId)
            {
                if (string.IsNullOrEmpty(seriesId))
                {
                    return;
                }
                if (refused.Count >= MaxSeries)
                {
                    refused.Clear();
                }
                refused.Add(seriesId);
            }

            internal bool AttestationRefused(string seriesId)
            {
                return !string.IsNullOrEmpty(seriesId) && refused.Contains(seriesId);
            }

            internal string Adopted
            {
                get { return adopted; }
            }

            /// <summary>
            /// Adds a valid token once, dropping the oldest when sixteen are held.
            /// </summary>
            private static void Remember(List<string> list, string v)
            {
                if (!TokenValid(v) || list.Contains(v))
                {
                    return;
                }
                if (list.Count >= MaxTokens)
                {
                    list.RemoveAt(0);
                }
                list.Add(v);
            }

            /// <summary>
            /// Holds a token's nonce as an earlier game's; its epoch raises epochRead and
            /// epochStale even when the nonce is already held. An unparseable value changes
            /// nothing.
            /// </summary>
            private void Stale(string v)
            {
                string nonce;
                int ordinal;
                long epoch;
                if (!TryParseToken(v, out nonce, out ordinal, out epoch))
                {
                    return;
                }
                NoteEpoch(epoch);
                if (epoch > epochStale)
                {
                    epochStale = epoch;
                }
                if (stale.Contains(nonce))
                {
                    return;
                }
                if (stale.Count >= MaxTokens)
                {
                    stale.RemoveAt(0);
                }
                stale.Add(nonce);
            }

            private void NoteEpoch(long e)
            {
                if (e > epochRead)
                {
                    epochRead = e;
                }
            }

            /// <summary>
            /// With ending 3, a token naming ordinal 4 is later and 3 is not; an ending of 0 makes
            /// nothing later.
            /// </summary>
            private static bool NamesLaterGame(string v, int ending)
            {
                string nonce;
                int ordinal;
                long epoch;
                return ending > 0 && TryParseToken(v, out nonce, out ordinal, out epoch) && ordinal > ending;
            }

            /// <summary>
            /// Compares nonces only, so a seen token with the same nonce but another ordinal or
            /// epoch still matches.
            /// </summary>
            private bool SeenNonce(string nonce)
            {
                foreach (string v in seen)
                {
                    if (NonceOf(v) == nonce)
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Clears every token field and the epochs for a new token room; the game number,
            /// ordinal and own-start counters are left to the caller.
            /// </summary>
            private void ResetToken(string room)
            {
                stale.Clear();
                seen.Clear();
                tokenRoom = room ?? "";
                adopted = "";
                adoptedOrdinal = 0;
                took = false;
                inGame = false;
                overSeen = false;
                boundaryMissed = false;
                withdrawn = false;
                published = false;
                noted = "";
                epochRead = 0;
                epochStale = 0;
                epochPublished = 0;
                sampled = false;
                resetOut = false;
                playOut = 0;
            }

            /// <summary>
            /// Closes the current game's token: each seen token, unless it names a game after the
            /// current ordinal, becomes stale and can never be taken again, and so does the adopted
            /// one. inGame and overSeen are left to the caller.
            /// </summary>
            private void EndGameToken()
            {
                int ending = PhysicalOrdinal();
                foreach (string v in seen)
                {
                    if (!NamesLaterGame(v, ending))
                    {
                        Stale(v);
                    }
                }
                seen.Clear();
                Stale(adopted);
                adopted = "";
                adoptedOrdinal = 0;
                published = false;
                withdrawn = false;
                noted = "";
            }

            /// <summary>
            /// An unreadable score at the start sets boundaryMissed, so this game can take, hand
            /// out and publish no token.
            /// </summary>
            private void BeginGameToken(Score live)
            {
                EndGameToken();
                inGame = true;
                overSeen = false;
                boundaryMissed = !live.Read;
                took = false;
                sampled = live.Read;
                lastScore = live;
                resetOut = false;
                playOut = 0;
            }

            /// <summary>
            /// withdrawn stays set until the next EndGameToken, so ObserveRoomToken adopts nothing
            /// else in this game.
            /// </summary>
            private void Withdraw()
            {
                Stale(adopted);
                adopted = "";
                adoptedOrdinal = 0;
                withdrawn = true;
            }

            /// <summary>
            /// Follows the score through four cases: after a game's end, inside a game, a reset
            /// outside a game, and other play outside a game. Follows decides whether s can come
            /// after lastScore in one game. Unread values are ignored and leave lastScore as it
            /// was.
            /// </summary>
            internal string ObserveScore(Score s)
            {
                if (!s.Read)
                {
                    return null;
                }
                string log = null;
                bool follows = sampled && Follows(lastScore, s);
                // After the end was seen, the first reading that does not follow, such as the next
                // game's reset, closes the game and opens the reset watch.
                if (inGame && overSeen)
                {
                    if (sampled && !follows)
                    {
                        EndGameToken();
                        inGame = false;
                        overSeen = false;
                        resetOut = true;
                        playOut = 0;
                    }
                }
                else if (inGame)
                {
                    // A drop means a missed boundary only against a reading from this game; once
                    // boundaryMissed is set nothing more is checked until the next start.
                    if (sampled && !boundaryMissed)
                    {
                        if (!follows)
                        {
                            log = Missed("the score went down inside this seat's game (a game boundary it did not see; "
                                + lastScore + " then " + s + ")");
                        }
                        else if (s.Over)
                        {
                            bool had = adopted.Length > 0;
                            EndGameToken();
                            overSeen = true;
                            if (had)
                            {
                                log = "[2V2-GAME] the score shows the game over (" + s + "): its game token is dropped";
                            }
                        }
                    }
                }
                else if (s.AllZero)
                {
                    resetOut = true;
                    playOut = 0;
                }
                else
                {
                    // E.g. chain 3, a reset, then two play readings with no game start: the second
                    // drops the chain to 0 and logs, and later readings cannot log again while it
                    // stays 0.
                    if (sampled && !follows)
                    {
                        resetOut = true;
                        playOut = 0;
                    }
                    if (resetOut)
                    {
                        playOut++;
                        if (playOut >= 2 && chain > 0)
                        {
                            chain = 0;
                            log = "[2V2-GAME] play was read after a reset with no game start on this seat (" + s
                                + "): it missed a game start, so its physical-game ordinal is lost for this room (only a host's publish grounds it again)";
                        }
                    }
                }
                // Every readable value becomes the baseline for the next call, whichever branch
                // ran.
                sampled = true;
                lastScore = s;
                return log;
            }

            /// <summary>
            /// Closes the token, blocks tokens for the rest of this game and drops the ordinal,
            /// since a boundary was passed unseen.
            /// </summary>
            private string Missed(string why)
            {
                bool had = adopted.Length > 0;
                EndGameToken();
                boundaryMissed = true;
                bool lost = chain > 0;
                chain = 0;
                return "[2V2-GAME] " + why + ": "
                    + (had ? "its game token is dropped, and " : "")
                    + "its posts and a DC report carry no token"
                    + (lost ? "; its physical-game ordinal is lost for this room" : "");
            }

            /// <summary>
            /// Decides whether a token read from the room is taken as this game's. Tests run in
            /// order: new room, outside a game, token already adopted, withdrawn or missed
            /// boundary, unwitnessed start, later game, stale nonce, epoch and ordinal. noted keeps
            /// each refusal logged only once.
            /// </summary>
            internal string ObserveRoomToken(string room, string v)
            {
                room = room ?? "";
                string nonce;
                int ordinal;
                long epoch;
                // An unparseable value counts as no token; the parsed outputs go unused, since
                // every later use needs a non-empty v.
                if (!TryParseToken(v, out nonce, out ordinal, out epoch))
                {
                    v = "";
                }
                if (room.Length == 0)
                {
                    return null;
                }
                // The first read in a new room resets all token state; a token already there
                // predates any game start this seat saw, so it goes stale.
                if (!string.Equals(room, tokenRoom, StringComparison.Ordinal))
                {
                    ResetToken(room);
                    if (v.Length == 0)
                    {
                        return "[2V2-GAME] first read of the room's game token: none yet";
                    }
                    Stale(v);
                    return "[2V2-GAME] first read of the room's game token " + Describe(v)
                        + ": taken as an earlier game's (this seat did not see that game start)";
                }
                if (v.Length == 0)
                {
                    return null;
                }
                NoteEpoch(epoch);
                // Outside a game a token goes stale unless the game itself started a game in this
                // room that no seat start has matched, since the token may belong to the game
                // about to start.
                if (!inGame || overSeen)
                {
                    if (!string.Equals(room, gmRoom, StringComparison.Ordinal) || gmStarts <= gmSeen)
                    {
                        Stale(v);
                    }
                    return null;
                }
                // Every token read inside the game is kept so EndGameToken can stale it later.
                Remember(seen, v);
                if (adopted.Length > 0)
                {
                    if (v == adopted)
                    {
                        return null;
                    }
                    Withdraw();
                    noted = v;
                    return "[2V2-GAME] the room's game token changed to " + Describe(v)
                        + " inside this seat's game: its token is withdrawn, and its posts and a DC report carry none until its next game start";
                }
                if (withdrawn || boundaryMissed)
                {
                    return null;
                }
                if (!witnessed)
                {
                    if (v == noted)
                    {
                        return null;
                    }
                    noted = v;
                    return "[2V2-GAME] game token " + Describe(v)
                        + " not taken: the game itself did not report this seat's game start; its posts and a DC report carry none until its next game start";
                }
                int own = PhysicalOrdinal();
                // Before the ordinal is grounded, the frozen game number bounds it, e.g. game 3
                // refuses a token naming 4.
                int ending = own > 0 ? own : gameNumber;
                if (ending > 0 && ordinal > ending)
                {
                    withdrawn = true;
                    noted = v;
                    return "[2V2-GAME] the room's game token " + Describe(v) + " names a game after this seat's (game "
                        + Num(ending) + "): its posts and a DC report carry no token until its next game start";
                }
                // A nonce held as an earlier game's is refused without a log.
                if (stale.Contains(nonce))
                {
                    return null;
                }
                string refusal = epoch <= epochStale
                    ? "its epoch is not above " + epochStale.ToString(CultureInfo.InvariantCulture)
                        + ", the highest of a value this seat holds as an earlier game's"
                    : OrdinalRefusal(ordinal);
                if (refusal != null)
                {
                    if (v == noted)
                    {
                        return null;
                    }
                    noted = v;
                    return "[2V2-GAME] game token " + Describe(v) + " not taken: " + refusal
                        + "; its posts and a DC report carry none unless this game's own token arrives";
                }
                adopted = v;
                adoptedOrdinal = ordinal;
                took = true;
                // A grounded ordinal is kept; an ungrounded seat takes it from the token, whose
                // ordinal OrdinalRefusal already matched to the game number.
                if (chain > 0)
                {
                    return "[2V2-GAME] game token " + Describe(v) + " taken for this game";
                }
                chain = ordinal;
                // An ordinal-1 nonce becomes the series root; a later ordinal keeps the root only
                // if ChainNonce from it with this ordinal and epoch gives the same nonce.
                if (ordinal == 1)
                {
                    root = nonce;
                    rootSeries = chainSeries;
                }
                else if (ChainNonce(RootFor(chainSeries), ordinal, epoch) != nonce)
                {
                    root = "";
                    rootSeries = "";
                }
                return "[2V2-GAME] game token " + Describe(v)
                    + " taken for this game: this seat's physical-game ordinal is grounded on it (game " + Num(ordinal) + ")";
            }

            /// <summary>
            /// Null only when the ordinal equals the game number and, once grounded, the seat's
            /// ordinal too; e.g. own 3 and game 3 accept 3 and refuse 4.
            /// </summary>
            private string OrdinalRefusal(int ordinal)
            {
                int own = PhysicalOrdinal();
                if (own > 0 && ordinal != own)
                {
                    return "it names game " + Num(ordinal) + " and this seat is in physical game " + Num(own);
                }
                if (ordinal != gameNumber)
                {
                    return "it names game " + Num(ordinal) + " and this seat's posts name "
                        + (gameNumber > 0 ? "game " + Num(gameNumber) : "no game");
                }
                return null;
            }

            /// <summary>
            /// Allows handing out a token only on a readable, sampled, unfinished, non-reset
            /// reading that follows the last one; RoundsToWin of one or less is refused.
            /// </summary>
            private string ScoreRefusal(Score live)
            {
                if (!live.Read)
                {
                    return "this seat cannot read the score";
                }
                if (!sampled)
                {
                    return "this seat has no reading of the score in this game";
                }
                if (live.RoundsToWin <= 1)
                {
                    return "the rounds a game is won at are not known or one: a game's score cannot be told from the next game's";
                }
                if (live.Over)
                {
                    return "the score shows the game over (" + live + ")";
                }
                if (live.AllZero)
                {
                    return "the score reads 0-0 with no points (a game's reset)";
                }
                if (!Follows(lastScore, live))
                {
                    return "the score went down (" + lastScore + " then " + live + ")";
                }
                return null;
            }

            /// <summary>
            /// Ends the game as the token side reports it: the room's final token is staled if read
            /// in the token room and not naming a later game, then every game flag clears for the
            /// next start.
            /// </summary>
            internal string OnTokenGameOver(string room, string v)
            {
                string log = inGame && !took ? "[2V2-GAME] no game token was taken in this game: its posts carried none" : null;
                int ending = PhysicalOrdinal();
                if (string.Equals(room ?? "", tokenRoom, StringComparison.Ordinal) && !NamesLaterGame(v, ending))
                {
                    Stale(v);
                }
                EndGameToken();
                inGame = false;
                overSeen = false;
                boundaryMissed = false;
                resetOut = false;
                playOut = 0;
                return log;
            }

            /// <summary>
            /// Returns the adopted token only when TokenRefusal finds no reason, otherwise an empty
            /// string with the reason in why.
            /// </summary>
            internal string TokenFor(string seriesId, string room, string v, Score live, bool hooksLive, out string why)
            {
                why = TokenRefusal(seriesId, room, v, live, hooksLive);
                if (why != null)
                {
                    return "";
                }
                return adopted;
            }

            internal string TokenFor(string seriesId, string room, string v, Score live, bool hooksLive)
            {
                string why;
                return TokenFor(seriesId, room, v, live, hooksLive, out why);
            }

            /// <summary>
            /// Checks run in a fixed order and the first one failing is the reason: hooks, game
            /// state and ordinal, then the adopted token, series and room, the room's current token
            /// v, the ordinal and finally the score.
            /// </summary>
            private string TokenRefusal(string seriesId, string room, string v, Score live, bool hooksLive)
            {
                if (!hooksLive)
                {
                    return WhyNoHooks;
                }
                if (!inGame || overSeen)
                {
                    return WhyNoGame;
                }
                if (boundaryMissed)
                {
                    return WhyMissed;
                }
                if (PhysicalOrdinal() <= 0)
                {
                    return WhyNoOrdinal;
                }
                if (withdrawn)
                {
                    return "this game's token was withdrawn";
                }
                if (adopted.Length == 0)
                {
                    return "no game token was taken in this game";
                }
                if (string.IsNullOrEmpty(seriesId))
                {
                    return "no series";
                }
                room = room ?? "";
                if (!string.Equals(seriesId, gameSeries, StringComparison.Ordinal)
                    || !string.Equals(room, gameRoom, StringComparison.Ordinal)
                    || !string.Equals(room, tokenRoom, StringComparison.Ordinal))
                {
                    return "the series or the room is not the one the token was taken for";
                }
                if (!string.Equals(v ?? "", adopted, StringComparison.Ordinal))
                {
                    return "the room no longer holds this game's token";
                }
                string refusal = OrdinalRefusal(adoptedOrdinal);
                if (refusal != null)
                {
                    return refusal;
                }
                return ScoreRefusal(live);
            }

            /// <summary>
            /// Builds a new token for the host to publish in its game's first round when none was
            /// taken. Its nonce is derived from the series root, the ordinal and the next epoch;
            /// why names the first failed check.
            /// </summary>
            internal string TokenToPublish(bool isHost, bool firstRound, string current, out string why)
            {
                why = null;
                // E.g. epochRead 4 and epochPublished 6 give epoch 7.
                long epoch = Math.Max(epochRead, epochPublished) + 1;
                if (!inGame || overSeen) { why = WhyNoGame; }
                else if (boundaryMissed) { why = WhyMissed; }
                else if (PhysicalOrdinal() <= 0) { why = WhyNoOrdinal; }
                else if (adopted.Length > 0 || withdrawn) { why = WhyTaken; }
                else if (published) { why = WhyPublished; }
                else if (!firstRound) { why = WhyLate; }
                else if (!isHost) { why = WhyNotHost; }
                else if (epoch > MaxEpoch) { why = WhyEpoch; }
                else if (RootFor(chainSeries).Length == 0) { why = WhyNoAnchor; }
                if (why != null)
                {
                    return "";
                }
                string nonce = ChainNonce(RootFor(chainSeries), PhysicalOrdinal(), epoch);
                // The derived nonce must be new: not the current room token's nonce, not stale and
                // not among this game's seen tokens.
                if (nonce.Length == 0 || nonce == NonceOf(current) || stale.Contains(nonce) || SeenNonce(nonce))
                {
                    why = WhyChainTaken;
                    return "";
                }
                return MakeToken(nonce, PhysicalOrdinal(), epoch);
            }

            /// <summary>
            /// The root nonce only for the series it was taken in; otherwise empty.
            /// </summary>
            private string RootFor(string seriesId)
            {
                if (rootSeries.Length == 0 || !string.Equals(seriesId ?? "", rootSeries, StringComparison.Ordinal))
                {
                    return "";
                }
                return root;
            }

            /// <summary>
            /// Only while in a game and for a parseable token; epochPublished is not cleared by
            /// EndGameToken, so later publishes in this room use higher epochs.
            /// </summary>
            internal void ArmPublished(string token)
            {
                string nonce;
                int ordinal;
                long epoch;
                if (!inGame || !TryParseToken(token, out nonce, out ordinal, out epoch))
                {
                    return;
                }
                published = true;
                if (epoch > epochPublished)
                {
                    epochPublished = epoch;
                }
            }

            /// <summary>
            /// Highest total wins read per series, compared ordinally.
            /// </summary>
            private readonly Dictionary<string, int> recorded =
                new Dictionary<string, int>(StringComparer.Ordinal);

            private readonly HashSet<string> refused = new HashSet<string>(StringComparer.Ordinal);

            /// <summary>
            /// Series and room the current gameNumber was frozen for.
            /// </summary>
            private string gameSeries = "";
            private string gameRoom = "";

            /// <summary>
            /// Series and room the start count and ordinal belong to.
            /// </summary>
            private string chainSeries = "";
            private string chainRoom = "";
            /// <summary>
            /// Nonce of the series' ordinal-1 token and the series it came from; the base for
            /// deriving later nonces.
            /// </summary>
            private string root = "";
private string rootSeries = "";

            /// <summary>
            /// Room whose starts by the game itself are counted.
            /// </summary>
            private string gmRoom = "";

            /// <summary>
            /// stale holds nonces only; seen holds whole token values.
            /// </summary>
            private readonly List<string> stale = new List<string>();
            private readonly List<string> seen = new List<string>();
            /// <summary>
            /// Room the token state belongs to; a read in any other room resets it.
            /// </summary>
            private string tokenRoom = "";
            private string adopted = "";
            /// <summary>
            /// Last token value logged as refused or changed, so repeats of it stay silent.
            /// </summary>
            private string noted = "";
        }

        /// <summary>
        /// One way of naming a game from reads, starts and leaves, returning 0 for no name.
        /// </summary>
        private abstract class Rule
        {
            internal abstract void Read(string series, int recordedGames);
            internal abstract void Start(string series, string room);
            internal abstract void Leave();
            internal abstract int Name(string series, string room);
        }

        private sealed class TrackerRule : Rule
        {
            private readonly Tracker t = new Tracker();
            /// <summary>
            /// recordedGames is passed as team one's wins with team two at 0, so the tracker's
            /// total equals it.
            /// </summary>
            internal override void Read(string series, int recordedGames) { t.ObserveRead(series, true, recordedGames, 0); }
            internal override void Start(string series, string room) { string ignored; t.OnGameStart(series, room, Played, out ignored); }
            internal override void Leave() { t.Clear(); }
            internal override int Name(string series, string room) { return t.For(series, room); }
        }

        /// <summary>
        /// Names the game by counting starts in the current room, ignoring reads; a new room
        /// restarts the count at 1.
        /// </summary>
        private sealed class OwnCountRule : Rule
        {
            private string room = "";
            private int starts;
            internal override void Read(string series, int recordedGames) { }
            internal override void Start(string series, string r) { if (r != room) { room = r; starts = 0; } starts++; }
            internal override void Leave() { room = ""; starts = 0; }
            internal override int Name(string series, string r) { return r == room ? starts : 0; }
        }

        /// <summary>
        /// Names one past the highest recorded count read, -1 meaning none and giving 0; Leave
        /// clears only the room, so the read carries over.
        /// </summary>
        private sealed class SendTimeRule : Rule
        {
            private string room = "";
            private int last = -1;
            internal override void Read(string series, int recordedGames) { if (recordedGames > last) { last = recordedGames; } }
            internal override void Start(string series, string r) { room = r; }
            internal override void Leave() { room = ""; }
            internal override int Name(string series, string r) { return r != room || last < 0 ? 0 : last + 1; }
        }

        private sealed class NeverRule : Rule
        {
            internal override void Read(string series, int recordedGames) { }
            internal override void Start(string series, string r) { }
            internal override void Leave() { }
            internal override int Name(string series, string r) { return 0; }
        }

        /// <summary>
        /// Counts across runs: posts, posts filed, filed under the wrong game or room, and first
        /// posts with Clean set.
        /// </summary>
        private sealed class Tally
        {
            public int Timelines;
            public int Posts;
            public int Filed;
            public int Wrong;
            public int CleanFirst;
            public int CleanFirstFiled;
        }

        /// <summary>
        /// One series record: Recorded games and the Stored room, against which posts are filed
        /// into Tally.
        /// </summary>
        private sealed class Sim
        {
            public int Recorded;
            public string Stored;
            public bool Clean;
            public Tally Tally;

            public void Process(SentPost p)
            {
                Tally.Posts++;
                // A post files only as the next game in the stored room, e.g. Recorded 2 needs
                // Named 3.
                bool filed = p.Named >= 1 && p.Named == Recorded + 1 && p.Room == Stored;
                if (filed)
                {
                    Tally.Filed++;
                    // Filed but wrong when the game or room at the post's start differs, e.g.
                    // filed as 3 while GameAtStart is 4.
                    if (Recorded + 1 != p.GameAtStart || Stored != p.SittingAtStart)
                    {
                        Tally.Wrong++;
                    }
                }
                if (p.First && Clean)
                {
                    Tally.CleanFirst++;
                    if (filed)
                    {
                        Tally.CleanFirstFiled++;
                    }
                }
            }
        }

        /// <summary>
        /// Per room and token: the games and team counts seen with a token and overall, whether
        /// they conflict, and the room and token.
        /// </summary>
        private sealed class TokenRec
        {
            public bool Conflict;
            public readonly List<int> TokGames = new List<int>();
            public readonly List<int> AllGames = new List<int>();
            public int TokTeams;
            public int AllTeams;
            public string Room = "";
            public string Token = "";
        }

        private sealed partial class TokenServer
        {
            /// <summary>
            /// Switches choosing which checks the server applies.
            /// </summary>
            public bool ReadsTokens;
            public bool ReadsOrdinals;
            public bool ReadsSitting;
            public bool ReadsAnchor;
            /// <summary>
            /// Landed games; any above 0 blocks granting physical game 1.
            /// </summary>
            public int Recorded;
            public bool Relocked;
            public bool AnyTwo;
            public bool Unreachable;
            /// <summary>
            /// Physical game 1 was issued; once Voided, no grant, handout or anchor check follows.
            /// </summary>
            public bool Granted;
            public bool Voided;
            public bool AnyPost;
            public bool ReadsPrefix;
            public bool ReadsPrefixAnchor;

            private static string Key(int game, string room)
            {
                return Num(game) + "@" + room;
            }

            /// <summary>
            /// Moves the series to a room and marks it relocked, which GrantFirst refuses.
            /// </summary>
            public void Relock(string room)
            {
                Stored = room ?? "";
                Relocked = true;
            }

            /// <summary>
            /// Adds a session to its account's live set; an empty session is ignored and a null
            /// account counts as empty.
            /// </summary>
            public void Issue(string account, string session)
            {
                if (string.IsNullOrEmpty(session))
                {
                    return;
                }
                HashSet<string> live;
                if (!sessions.TryGetValue(account ?? "", out live))
                {
                    live = new HashSet<string>(StringComparer.Ordinal);
                    sessions[account ?? ""] = live;
                }
                live.Add(session);
            }

            /// <summary>
            /// True when the account holds any live session other than this one.
            /// </summary>
            private bool OtherSession(string account, string session)
            {
                HashSet<string> live;
                if (!sessions.TryGetValue(account ?? "", out live))
                {
                    return false;
                }
                foreach (string v in live)
                {
                    if (v != session)
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Grants physical game 1 at most once per series. Checks run in order and the first
            /// failure sets reason; the first three say no answer came at all.
            /// </summary>
            public bool GrantFirst(string room, bool reporter, bool born, string account, string session,
                out string nonce, out string reason)
            {
                nonce = "";
                reason = null;
                if (Unreachable) { reason = "no answer: the server cannot be reached"; }
                else if (!Issues) { reason = "no answer: no route issues the series' physical game 1"; }
                else if (string.IsNullOrEmpty(session)) { reason = "no answer: the ask carries no verified session"; }
                else if (!reporter) { reason = "the requester is not the series' reporter"; }
                else if (Recorded > 0) { reason = "a game of the series is recorded"; }
                else if (Relocked) { reason = "the series was relocked"; }
                else if (room != Stored) { reason = "the requester's room is not the series' stored room"; }
                else if (Voided) { reason = "physical game 1 of this series was voided"; }
                else if (Granted) { reason = "physical game 1 was already issued for this series"; }
                else if (ReadsSession && !born)
                {
                    reason = "the requester's session was not issued before the series was created";
                }
                else if (ReadsOthers && OtherSession(account, session))
                {
                    reason = "another session of the requester's account was live after the series was created";
                }
                else if (OtherRoom()) { reason = "the series has a game on record in another room"; }
                else if (ReadsAnyPost && AnyPost) { reason = "a live-points post is on the series' record"; }
                else if (!ReadsAnyPost && AnyTwo) { reason = "a pair of two points or more is on the series' record"; }
                else if (HandoutBinds && Bound.Length == 0)
                {
                    reason = "the series' room was never handed to its reporter's account by the queue poll";
                }
                else if (HandoutBinds && session != Bound)
                {
                    reason = "the requester's session is not the one the series' room was first handed to";
                }
                if (reason != null)
                {
                    return false;
                }
                // Success binds the grant: FirstSession prefers the session the room was first
                // handed to, falling back to the requester's.
                Granted = true;
                FirstNonce = DrawNonce();
            FirstSession = Bound.Length != 0 ? Bound : session;
                GrantedTo = session;
                nonce = FirstNonce;
                return true;
            }

            /// <summary>
            /// Returns "bound" when a reporter's first presented session binds the room, "void"
            /// when an absent or different session voids physical game 1, and "" otherwise, always
            /// "" once granted or voided.
            /// </summary>
            public string HandOut(bool reporter, string session)
            {
                if (!HandoutVoids && !HandoutBinds)
                {
                    return "";
                }
                if (!reporter || Granted || Voided)
                {
                    return "";
                }
                bool presented = !string.IsNullOrEmpty(session);
                if (presented && Bound.Length == 0)
                {
                    Bound = session;
                    return "bound";
                }
                if (presented && session == Bound)
                {
                    return "";
                }
                if (!HandoutVoids)
                {
                    return "";
                }
                Voided = true;
                return "void";
            }

            /// <summary>
            /// Counts every landed game, then voids a live grant when its anchor does not hold or,
            /// under ReadsIssued, it came from another session than FirstSession.
            /// </summary>
            public void Land(string anchor, string session)
            {
                Recorded++;
                if (!Granted || Voided)
                {
                    return;
                }
                if (!AnchorHolds(anchor))
                {
                    Voided = true;
                    return;
                }
                if (ReadsIssued && (session ?? "") != FirstSession)
                {
                    Voided = true;
                }
            }

            /// <summary>
            /// Prefix mode compares only the first eight characters and needs an anchor at least
            /// that long.
            /// </summary>
            private bool AnchorHolds(string anchor)
            {
                if (ReadsPrefixAnchor)
                {
                    return (anchor ?? "").Length >= 8 && anchor.Substring(0, 8) == FirstNonce.Substring(0, 8);
                }
                return (anchor ?? "") == FirstNonce;
            }

            /// <summary>
            /// Prefix mode compares only the first eight characters; otherwise the nonce must be
            /// ChainNonce from FirstNonce with this ordinal and epoch.
            /// </summary>
            private bool ChainHolds(string nonce, int ordinal, long epoch)
            {
                if (ReadsPrefix)
                {
                    return nonce.Substring(0, 8) == FirstNonce.Substring(0, 8);
                }
                return nonce == ChainNonce(FirstNonce, ordinal, epoch);
            }
        }
    }
}
