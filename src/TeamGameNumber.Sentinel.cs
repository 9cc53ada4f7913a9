using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace CompetitiveRounds
{
    internal static partial class TeamGameNumber
    {
        internal const string SentinelTag = "[TEAM-GAME-NUMBER-SENTINEL]";

        // The largest game number and epoch the server takes; past them a seat sends none.
        internal const int MaxGameNumber = 99;
        internal const long MaxEpoch = int.MaxValue;
        // The server's room column is 64 characters wide.
        private const int MaxRoomLength = 64;
        // The m1 bit that makes the queue poll's hand-out bind the series' room to a session.
        private const int M1HandoutBinds = 16;
        // Every server read and the hand-out on, issuing on: the server as it runs.
        private const int M1Production = 31;

        private const int NonceLength = 16;
        private const int ShortLength = 8;

        internal const string WhyNoHooks = "the game's own start and end hooks are not live on this seat";
        internal const string WhyNoGame = "this seat is not inside a game";
        internal const string WhyMissed = "this seat missed a game boundary in this game";
        internal const string WhyNoOrdinal = "this seat holds no physical-game ordinal for this game";
        internal const string WhyTaken = "this game already has a token";
        internal const string WhyPublished = "this seat already published this game's token";
        internal const string WhyLate = "the game is past its first round";
        internal const string WhyNotHost = "this seat is not the host";
        internal const string WhyEpoch = "the next epoch is past what the server takes";
        internal const string WhyNoAnchor = "this seat holds no physical game 1 token of the series to chain from";
        internal const string WhyChainTaken = "this game's chained token already exists";

        private static long harnessNames;

        internal static string Num(int n)
        {
            return n.ToString(CultureInfo.InvariantCulture);
        }

        internal static bool RoomSendable(string room)
        {
            return !string.IsNullOrEmpty(room) && room.Length <= MaxRoomLength;
        }

        /// <summary>
        /// A token is "nonce.ordinal.epoch": 16 lowercase hex digits, a game number 1 to
        /// MaxGameNumber and an epoch 1 to MaxEpoch, both plain decimals. Only the form MakeToken
        /// writes parses, so one value has one spelling.
        /// </summary>
        internal static bool TryParseToken(string v, out string nonce, out int ordinal, out long epoch)
        {
            nonce = "";
            ordinal = 0;
            epoch = 0;
            string[] parts = (v ?? "").Split('.');
            if (parts.Length != 3 || !NonceValid(parts[0])
                || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out ordinal)
                || !long.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out epoch)
                || ordinal < 1 || ordinal > MaxGameNumber || epoch < 1 || epoch > MaxEpoch
                || MakeToken(parts[0], ordinal, epoch) != v)
            {
                nonce = "";
                ordinal = 0;
                epoch = 0;
                return false;
            }
            nonce = parts[0];
            return true;
        }

        internal static string MakeToken(string nonce, int ordinal, long epoch)
        {
            return nonce + "." + Num(ordinal) + "." + epoch.ToString(CultureInfo.InvariantCulture);
        }

        internal static bool TokenValid(string v)
        {
            string nonce;
            int ordinal;
            long epoch;
            return TryParseToken(v, out nonce, out ordinal, out epoch);
        }

        internal static string NonceOf(string v)
        {
            string nonce;
            int ordinal;
            long epoch;
            return TryParseToken(v, out nonce, out ordinal, out epoch) ? nonce : "";
        }

        internal static bool NonceValid(string nonce)
        {
            if (nonce == null || nonce.Length != NonceLength)
            {
                return false;
            }
            foreach (char c in nonce)
            {
                if (!(c >= '0' && c <= '9') && !(c >= 'a' && c <= 'f'))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The first half of a nonce; empty for an invalid one.
        /// </summary>
        internal static string ShortNonce(string nonce)
        {
            return NonceValid(nonce) ? nonce.Substring(0, ShortLength) : "";
        }

        /// <summary>
        /// Game 1's nonce is the issued root itself; a later game's is derived from the root and
        /// its ordinal (FNV-1a 64). The epoch is only range-checked: the nonce names the game, not
        /// the publish, so a republish of one game carries the same nonce.
        /// </summary>
        internal static string ChainNonce(string root, int ordinal, long epoch)
        {
            if (!NonceValid(root) || ordinal < 1 || ordinal > MaxGameNumber || epoch < 1 || epoch > MaxEpoch)
            {
                return "";
            }
            if (ordinal == 1)
            {
                return root;
            }
            ulong h = 14695981039346656037UL;
            foreach (char c in root + "/" + Num(ordinal))
            {
                h = (h ^ c) * 1099511628211UL;
            }
            return h.ToString("x16", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A token as the log shows it: its game, epoch and the short nonce only.
        /// </summary>
        internal static string Describe(string v)
        {
            string nonce;
            int ordinal;
            long epoch;
            if (!TryParseToken(v, out nonce, out ordinal, out epoch))
            {
                return "(unreadable)";
            }
            return "(game " + Num(ordinal) + ", epoch " + epoch.ToString(CultureInfo.InvariantCulture)
                + ", " + ShortNonce(nonce) + ")";
        }

        /// <summary>
        /// True when "now" can come after "before" in one game: rounds never go down, and inside
        /// one round the points never go down (a new round starts its points at 0).
        /// </summary>
        internal static bool Follows(Score before, Score now)
        {
            if (!before.Read || !now.Read || before.RoundsToWin != now.RoundsToWin
                || now.R1 < before.R1 || now.R2 < before.R2)
            {
                return false;
            }
            bool sameRound = now.R1 == before.R1 && now.R2 == before.R2;
            return !sameRound || (now.P1 >= before.P1 && now.P2 >= before.P2);
        }

        internal static string NewHarnessName(string kind)
        {
            return kind + "-" + Interlocked.Increment(ref harnessNames).ToString(CultureInfo.InvariantCulture);
        }

        private sealed partial class TokenServer
        {
            private static long draws;

            /// <summary>
            /// A fresh 16-digit nonce per grant, drawn from a counter: distinct within a run, and the
            /// same run draws the same nonces.
            /// </summary>
            internal static string DrawNonce()
            {
                ulong n = (ulong)Interlocked.Increment(ref draws);
                return (n * 0x9E3779B97F4A7C15UL).ToString("x16", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The game itself starts its next game in the room: each seat gets its start hook.
        /// </summary>
        private static void Rematch(string room, TokenSeat[] seats)
        {
            foreach (TokenSeat s in seats)
            {
                s.GmStart(room);
            }
        }

        /// <summary>
        /// The host's game start. With publish it puts out the first anchor it was just granted,
        /// else the token its tracker chains for this game. countSeed (a control) instead numbers
        /// a token by the host's recorded count, chained from the series' anchor when it holds
        /// it and on a nonce of its own when not. Returns the room's token after the start.
        /// </summary>
        private static string HostStart(TokenSeat h, string series, string room, string value, bool publish, bool countSeed)
        {
            SeatStart(h, series, room);
            if (!publish)
            {
                return value;
            }
            string tok = h.Origin;
            if (tok.Length == 0)
            {
                string why;
                tok = h.T.TokenToPublish(true, true, value, out why);
            }
            if (countSeed)
            {
                string anchor;
                int named = h.T.For(series, room);
                long epoch = Math.Max(EpochOf(value), EpochOf(tok)) + 1;
                string nonce = h.Anchors.TryGetValue(series, out anchor) ? ChainNonce(anchor, named, epoch) : TokenServer.DrawNonce();
                string seeded = MakeToken(nonce, named, epoch);
                tok = TokenValid(seeded) ? seeded : tok;
            }
            if (tok.Length == 0)
            {
                return value;
            }
            h.Arm(tok);
            return tok;
        }

        private static long EpochOf(string v)
        {
            string nonce;
            int ordinal;
            long epoch;
            return TryParseToken(v, out nonce, out ordinal, out epoch) ? epoch : 0;
        }

        /// <summary>
        /// A seat sees its game start: the reset score, then its own game start.
        /// </summary>
        private static void SeatStart(TokenSeat s, string series, string room)
        {
            s.Tick(room, Reset);
            s.Start(series, room);
        }

        /// <summary>
        /// A reporter that was just granted the series' first anchor publishes its game 1 token;
        /// otherwise the room keeps its token.
        /// </summary>
        private static string ReporterPublish(TokenSeat k, string value, bool publish)
        {
            if (!publish || k.Origin.Length == 0)
            {
                return value;
            }
            k.Arm(k.Origin);
            return k.Origin;
        }

        /// <summary>
        /// The control of a host that keeps its boot across a restart: it still holds the series'
        /// anchor it was granted and boots the chain from it again, publishing a game 1 token in
        /// the game it restarted into.
        /// </summary>
        private static string KeptBoot(TokenSeat h, string value)
        {
            string anchor = "";
            foreach (string a in h.Anchors.Values)
            {
                anchor = a;
            }
            if (anchor.Length == 0)
            {
                return value;
            }
            string tok = MakeToken(anchor, 1, EpochOf(value) + 1);
            h.Arm(tok);
            return tok;
        }

        /// <summary>
        /// Seat y (on the other team with pick) once game 2 is posted and game 1 recorded. Kinds 0
        /// to 2 end game 2 and start game 3 while y gets only part of the boundary: the game-over
        /// hook (0), the next start hook (1) or both (2), and its own game start comes after it
        /// sends. last gives y a later reading of game 2 first; late holds the host's game 3
        /// token back until after y sends; gap is how many of game 3's readings y missed (0 reads
        /// the reset, 2 reads nothing) and step the score it sends at (Played, TwoEach, Later).
        /// Kind 3 has no boundary: y stays in game 2, its room view is lost for gap readings while
        /// play goes on, and it sends at Continue (Later without last). Returns the token y sends.
        /// </summary>
        private static string SimulatePartialBoundary(bool pick, int kind, int gap, bool late, int step, bool last, bool hooks, out bool settled, out bool fromAnother)
        {
            TokenServer srv = new TokenServer { ReadsTokens = true, ReadsOrdinals = true, ReadsSitting = true, ReadsAnchor = true, Stored = "room-f28" };
            TokenSeat o = new TokenSeat { Team = 0, Reporter = true, Srv = srv };
            TokenSeat x = new TokenSeat { Team = 1 };
            TokenSeat y = new TokenSeat { Team = pick ? 1 : 0 };
            TokenSeat[] seats = { o, x, y };
            TokenSeat[] others = { o, x };

            string lost = "";
            foreach (TokenSeat s in seats)
            {
                s.Enter("room-f28", lost);
                s.Fetch("series-f28", 0, false, srv.AnyTwo);
            }
            for (int g = 1; g <= 2; g++)
            {
                if (g == 2)
                {
                    foreach (TokenSeat s in seats) { s.Tick("room-f28", Later); s.Over("room-f28"); }
                    srv.Recorded = 1;
                    foreach (TokenSeat s in seats) s.Fetch("series-f28", 1, false, srv.AnyTwo);
                }
                Rematch("room-f28", seats);
                lost = HostStart(o, "series-f28", "room-f28", lost, true, false);
                SeatStart(x, "series-f28", "room-f28");
                SeatStart(y, "series-f28", "room-f28");
                foreach (TokenSeat s in seats)
                {
                    s.Read("room-f28", lost);
                    s.Tick("room-f28", TwoEach);
                    s.Post(srv, "series-f28", "room-f28", true, g);
                }
            }
            y.Hooks = hooks;

            if (kind == 3)
            {
                Score[] play = { RoundUp, Later };
                for (int i = 0; i < play.Length; i++)
                {
                    if (i < gap) y.Read("room-f28", "");
                    y.Tick("room-f28", play[i]);
                }
                y.Read("room-f28", lost);
                y.Live = last ? Continue : Later;
                string carried = y.Token("series-f28", "room-f28");
                settled = srv.Settles(carried, 2, out fromAnother);
                return carried;
            }

            if (last) y.Tick("room-f28", Continue);
            foreach (TokenSeat s in others) { s.Tick("room-f28", Later); s.Over("room-f28"); }
            srv.Recorded = 2;
            foreach (TokenSeat s in others) s.Fetch("series-f28", 2, false, srv.AnyTwo);
            if (kind != 1) y.GmOver();
            if (kind != 0) y.GmStart("room-f28");
            Rematch("room-f28", others);
            lost = HostStart(o, "series-f28", "room-f28", lost, !late, false);
            SeatStart(x, "series-f28", "room-f28");
            foreach (TokenSeat s in others)
            {
                s.Read("room-f28", lost);
                s.Tick("room-f28", TwoEach);
                s.Post(srv, "series-f28", "room-f28", true, 3);
            }

            Score now = step == 0 ? Played : step == 1 ? TwoEach : Later;
            if (gap < 2) y.Read("room-f28", lost);
            if (gap == 0) y.Tick("room-f28", Reset);
            if (gap < 2) y.Tick("room-f28", now);
            y.Live = now;
            string t = y.Token("series-f28", "room-f28");
            settled = srv.Settles(t, 3, out fromAnother);
            return t;
        }

        // One line of the report: a sweep's counts and whether they show what they should.
        private static void Line(StringBuilder report, ref bool pass, string name, bool ok, string counts)
        {
            if (!ok) pass = false;
            report.Append('\n').Append(ok ? "  ok   " : "  FAIL ").Append(name).Append(": ").Append(counts);
        }

        private static string Counts(PartialBoundaryTally r)
        {
            return "timelines=" + Num(r.Timelines) + " across=" + Num(r.Across) + " settledAcross=" + Num(r.SettledAcross)
                + " carried=" + Num(r.Carried) + "/" + Num(r.Carry) + " carriedGap=" + Num(r.CarriedGap) + "/" + Num(r.CarryGap);
        }

        private static string Counts(RehostTally r)
        {
            return "timelines=" + Num(r.Timelines) + " settled=" + Num(r.Settled) + " wrong=" + Num(r.Wrong)
                + " live=" + Num(r.LiveSettled) + "/" + Num(r.Live) + " carrying=" + Num(r.Carrying) + " reanchored=" + Num(r.ReanchoredCarrying);
        }

        private static string Counts(HookLivenessTally r)
        {
            return "timelines=" + Num(r.Timelines) + " sent=" + Num(r.Sent) + " across=" + Num(r.Across) + " settled=" + Num(r.Settled)
                + " fromAnother=" + Num(r.FromAnother) + " fresh=" + Num(r.Fresh) + " freshMissed=" + Num(r.FreshMissed) + "/" + Num(r.FreshDue);
        }

        private static string Counts(ReporterSessionTally r)
        {
            return "timelines=" + Num(r.Timelines) + " settled=" + Num(r.Settled) + " wrong=" + Num(r.Wrong) + " issued=" + Num(r.Issued)
                + " issuedToLater=" + Num(r.IssuedToLater) + " carrying=" + Num(r.Carrying) + " named=" + Num(r.Named);
        }

        private static string Counts(TokenTally r)
        {
            return "timelines=" + Num(r.Timelines) + " settled=" + Num(r.Settled) + " genuine settled=" + Num(r.CleanSettled)
                + "/" + Num(r.Clean) + " fromAnother=" + Num(r.FromAnother);
        }

        // Production settles each genuine case and nothing else.
        private static bool SettlesGenuineOnly(TokenTally r)
        {
            return r.CleanSettled == r.Clean && r.Settled == r.CleanSettled && r.FromAnother == 0;
        }

        private static void Count(TokenTally r, bool genuine, bool settled, bool fromAnother)
        {
            r.Timelines++;
            if (settled) r.Settled++;
            if (settled && fromAnother) r.FromAnother++;
            if (genuine) r.Clean++;
            if (genuine && settled) r.CleanSettled++;
        }

        /// <summary>
        /// Game 2's result is genuine when the first anchor's own result lands (landMode 0), game
        /// 2's token is the chained one (no prefix twin), and a settling reporter still holds the
        /// session it was issued (restartBetween restarts seat 1).
        /// </summary>
        private static TokenTally SweepAnchorChain(bool readsPrefix, bool readsPrefixAnchor, bool readsIssued)
        {
            TokenTally r = new TokenTally();
            for (int reporter = 0; reporter < 3; reporter++)
            for (int restart = 0; restart < 2; restart++)
            for (int prefix = 0; prefix < 2; prefix++)
            for (int landMode = 0; landMode < 4; landMode++)
            {
                bool fromAnother;
                int carrying;
                bool ok = SimulateAnchorChain(reporter, restart != 0, prefix != 0, readsPrefix, landMode, readsPrefixAnchor, readsIssued, out fromAnother, out carrying);
                Count(r, landMode == 0 && prefix == 0 && !(restart != 0 && reporter == 1), ok, fromAnother);
            }
            return r;
        }

        /// <summary>
        /// Only entry 0 is genuine: the reporter asks from the session the queue poll handed the
        /// room to. Entry 1 restarts it after the hand-out, entry 2 never had one.
        /// </summary>
        private static TokenTally SweepHandoutEntry(int m1, bool readsSession)
        {
            TokenTally r = new TokenTally();
            for (int reporter = 0; reporter < 3; reporter++)
            for (int entry = 0; entry < 3; entry++)
            {
                bool issued, fromAnother;
                int carrying;
                bool holds = SimulateHandoutEntry(reporter, entry, m1, readsSession, out issued, out fromAnother, out carrying);
                Count(r, entry == 0, holds, fromAnother);
            }
            return r;
        }

        /// <summary>
        /// A last game settles when a game before it landed (dcIn above 1) and the reporter landed
        /// each result from the session it was issued (rejoin 4 restarts seat 2 in game 2, which
        /// lands when a game follows). misnumbered and wrong add up every seat's start named with
        /// another game and every settle of another game.
        /// </summary>
        private static TokenTally SweepRouteA(int m1, out int misnumbered, out int wrongs)
        {
            TokenTally r = new TokenTally();
            misnumbered = 0;
            wrongs = 0;
            for (int reporter = 0; reporter < 4; reporter++)
            for (int dcIn = 1; dcIn <= 4; dcIn++)
            for (int rejoin = 0; rejoin <= 4; rejoin++)
            {
                bool wrong, issued;
                int starts, numbered, mis, unnumbered, carrying;
                string numbers;
                bool settled = SimulateRouteA(reporter, m1, dcIn, rejoin, out wrong, out starts, out numbered, out mis, out unnumbered, out carrying, out issued, out numbers);
                Count(r, dcIn > 1 && !(rejoin == 4 && reporter == 2 && dcIn > 2), settled, false);
                misnumbered += mis;
                if (wrong) wrongs++;
            }
            return r;
        }

        /// <summary>
        /// Runs each sweep under the production settings (every server read and hand-out rule
        /// on, hooks live, no count seed or kept boot, no twin) and under controls that drop one
        /// of them or add the fault a twin models; a control passes when it shows its fault.
        /// </summary>
        internal static string RunSentinel(out bool pass)
        {
            pass = true;
            StringBuilder report = new StringBuilder();

            PartialBoundaryTally f28 = SweepPartialBoundary(true);
            Line(report, ref pass, "F28 production", f28.Across == 0 && f28.Carried == f28.Carry && f28.CarriedGap == f28.CarryGap, Counts(f28));
            f28 = SweepPartialBoundary(false);
            Line(report, ref pass, "F28 control, no game hooks: a token crosses into the next game", f28.Across > 0, Counts(f28));

            RehostTally f29 = SweepRehost(false, true, true);
            Line(report, ref pass, "F29 production", f29.Wrong == 0 && f29.LiveSettled == f29.Live, Counts(f29));
            RehostTally seeded = SweepRehost(true, true, true);
            Line(report, ref pass, "F29 control, count seed: a lagging record settles the wrong game", seeded.Wrong > 0, Counts(seeded));
            f29 = SweepRehost(true, false, true);
            Line(report, ref pass, "F29 control, count seed and sitting unread: more wrong settles", f29.Wrong > seeded.Wrong, Counts(f29));
            f29 = SweepRehost(true, true, false);
            Line(report, ref pass, "F29 control, count seed and anchor unread: more wrong settles", f29.Wrong > seeded.Wrong, Counts(f29));

            HookLivenessTally f30 = SweepHookLiveness(true, true);
            Line(report, ref pass, "F30 production", f30.Across == 0 && f30.FromAnother == 0 && f30.FreshDue > 0 && f30.FreshMissed == 0, Counts(f30));
            f30 = SweepHookLiveness(false, false);
            Line(report, ref pass, "F30 production, hooks dead and known dead", f30.Across == 0 && f30.FromAnother == 0, Counts(f30));
            f30 = SweepHookLiveness(false, true);
            Line(report, ref pass, "F30 control, hooks dead but taken as live: a token crosses", f30.Across > 0, Counts(f30));

            for (int twin = 0; twin <= 3; twin++)
            {
                ReporterSessionTally f31 = SweepReporterSession(false, true, true, M1Production, twin);
                Line(report, ref pass, "F31 production, twin " + Num(twin), f31.Wrong == 0 && f31.IssuedToLater == 0, Counts(f31));
                if (twin == 0) continue;
                f31 = SweepReporterSession(false, true, true, 0, twin);
                Line(report, ref pass, "F31 control, twin " + Num(twin) + " with no server read or hand-out rule: game 1 issued to it",
                    f31.Wrong > 0 && f31.IssuedToLater > 0, Counts(f31));
            }
            ReporterSessionTally f31c = SweepReporterSession(false, true, true, M1Production ^ 8, 3);
            Line(report, ref pass, "F31 control, twin 3 and a hand-out that voids nothing", f31c.Wrong > 0, Counts(f31c));
            f31c = SweepReporterSession(false, true, true, M1Production, 4);
            Line(report, ref pass, "F31 control, twin 4 (never reached the server before its twin): game 1 issued to it",
                f31c.Wrong > 0 && f31c.IssuedToLater > 0, Counts(f31c));
            f31c = SweepReporterSession(true, false, true, M1Production, 0);
            Line(report, ref pass, "F31 control, kept boot and anchor unread", f31c.Wrong > 0, Counts(f31c));
            f31c = SweepReporterSession(true, true, true, M1Production ^ 4, 0);
            Line(report, ref pass, "F31 control, kept boot and issued session unread", f31c.Wrong > 0, Counts(f31c));

            TokenTally t = SweepAnchorChain(false, false, true);
            Line(report, ref pass, "F31 fresh production", SettlesGenuineOnly(t), Counts(t));
            t = SweepAnchorChain(true, false, true);
            Line(report, ref pass, "F31 fresh control, chain read by prefix: a twin token settles", t.Settled > t.CleanSettled, Counts(t));
            t = SweepAnchorChain(false, true, true);
            Line(report, ref pass, "F31 fresh control, anchor landed by prefix: a forged result lands", t.Settled > t.CleanSettled, Counts(t));
            t = SweepAnchorChain(false, false, false);
            Line(report, ref pass, "F31 fresh control, issued session unread: a later session settles", t.Settled > t.CleanSettled, Counts(t));

            t = SweepHandoutEntry(M1Production, true);
            Line(report, ref pass, "F31 entry production", SettlesGenuineOnly(t), Counts(t));
            t = SweepHandoutEntry(M1Production ^ M1HandoutBinds, true);
            Line(report, ref pass, "F31 entry control, hand-out binds nothing: a room never handed settles", t.Settled > t.CleanSettled, Counts(t));
            t = SweepHandoutEntry(M1Production ^ M1HandoutBinds ^ 8, false);
            Line(report, ref pass, "F31 entry control, session unread and no hand-out rule: a restarted reporter settles", t.Settled > t.CleanSettled, Counts(t));

            int misnumbered, wrongs;
            t = SweepRouteA(M1Production, out misnumbered, out wrongs);
            Line(report, ref pass, "route A production", SettlesGenuineOnly(t) && misnumbered == 0 && wrongs == 0,
                Counts(t) + " misnumbered=" + Num(misnumbered) + " wrong=" + Num(wrongs));
            t = SweepRouteA(M1Production | 32, out misnumbered, out wrongs);
            Line(report, ref pass, "route A control, nothing issues game 1: no game settles", t.Settled == 0 && t.Clean > 0,
                Counts(t) + " misnumbered=" + Num(misnumbered) + " wrong=" + Num(wrongs));

            report.Insert(0, SentinelTag + " " + (pass ? "PASS" : "FAIL"));
            return report.ToString();
        }
    }
}
