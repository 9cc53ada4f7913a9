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
            /// A fresh 16-digit nonce per grant; drawn from a counter so a run repeats.
            /// </summary>
            private static string DrawNonce()
            {
                ulong n = (ulong)Interlocked.Increment(ref draws);
                return (n * 0x9E3779B97F4A7C15UL).ToString("x16", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The game itself starts its next game in the room: each seat gets the start hook, then
        /// reads the reset score.
        /// </summary>
        private static void Rematch(string room, TokenSeat[] seats)
        {
            foreach (TokenSeat s in seats)
            {
                s.GmStart(room);
                s.Tick(room, Reset);
            }
        }

        /// <summary>
        /// The host's game start. With publish it puts out the first anchor it was just granted,
        /// else the token its tracker chains for this game; countSeed (a control) instead numbers
        /// the token by the host's recorded count when it holds the series' anchor. Returns the
        /// room's token after the start.
        /// </summary>
        private static string HostStart(TokenSeat h, string series, string room, string value, bool publish, bool countSeed)
        {
            h.Start(series, room);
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
            string anchor;
            if (countSeed && h.Anchors.TryGetValue(series, out anchor))
            {
                int named = h.T.For(series, room);
                long epoch = Math.Max(EpochOf(value), EpochOf(tok)) + 1;
                string seeded = MakeToken(ChainNonce(anchor, named, epoch), named, epoch);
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

        private static void SeatStart(TokenSeat s, string series, string room)
        {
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
            foreach (string anchor in h.Anchors.Values)
            {
                string tok = MakeToken(anchor, 1, EpochOf(value) + 1);
                h.Arm(tok);
                return tok;
            }
            return value;
        }

        /// <summary>
        /// Seat y (on the other team with pick) at the end of game 2, the last game the server
        /// recorded before it. Kinds 0 to 2 end game 2 and start game 3 while y gets only part of
        /// the boundary: the game-over hook (0), the next start hook (1) or both (2), and its own
        /// game start comes after it sends. last gives y a later reading of game 2 first; late
        /// holds the host's game 3 token back until after y sends; gap is how many of game 3's
        /// readings y missed (0 reads the reset, 2 reads nothing) and step the score it sends at
        /// (Played, TwoEach, Later). Kind 3 has no boundary: y stays in game 2, its room view is
        /// lost for gap readings while play goes on, and it sends at Continue (Later without
        /// last). Returns the token y sends.
        /// </summary>
        private static string SimulateF28(bool pick, int kind, int gap, bool late, int step, bool last, bool hooks, out bool settled, out bool fromAnother)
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

        private static string Counts(F28Tally r)
        {
            return "timelines=" + Num(r.Timelines) + " across=" + Num(r.Across) + " settledAcross=" + Num(r.SettledAcross)
                + " carried=" + Num(r.Carried) + "/" + Num(r.Carry) + " carriedGap=" + Num(r.CarriedGap) + "/" + Num(r.CarryGap);
        }

        private static string Counts(F29Tally r)
        {
            return "timelines=" + Num(r.Timelines) + " settled=" + Num(r.Settled) + " wrong=" + Num(r.Wrong)
                + " live=" + Num(r.LiveSettled) + "/" + Num(r.Live) + " carrying=" + Num(r.Carrying) + " reanchored=" + Num(r.ReanchoredCarrying);
        }

        private static string Counts(F30Tally r)
        {
            return "timelines=" + Num(r.Timelines) + " sent=" + Num(r.Sent) + " across=" + Num(r.Across) + " settled=" + Num(r.Settled)
                + " fromAnother=" + Num(r.FromAnother) + " fresh=" + Num(r.Fresh) + " freshMissed=" + Num(r.FreshMissed) + "/" + Num(r.FreshDue);
        }

        private static string Counts(F31Tally r)
        {
            return "timelines=" + Num(r.Timelines) + " settled=" + Num(r.Settled) + " wrong=" + Num(r.Wrong) + " issued=" + Num(r.Issued)
                + " issuedToLater=" + Num(r.IssuedToLater) + " carrying=" + Num(r.Carrying) + " named=" + Num(r.Named);
        }

        internal static string RunSentinel(out bool pass)
        {
            pass = true;
            StringBuilder report = new StringBuilder();

            F28Tally f28 = SweepF28(true);
            Line(report, ref pass, "F28 production", f28.Across == 0 && f28.Carried == f28.Carry && f28.CarriedGap == f28.CarryGap, Counts(f28));
            F28Tally f28c = SweepF28(false);
            Line(report, ref pass, "F28 control: no game hooks", f28c.Across > 0, Counts(f28c));

            F29Tally f29 = SweepF29(false, true, true);
            Line(report, ref pass, "F29 production", f29.Wrong == 0 && f29.LiveSettled == f29.Live, Counts(f29));
            F29Tally f29c = SweepF29(true, true, true);
            Line(report, ref pass, "F29 control: count seed", f29c.Wrong > 0, Counts(f29c));
            f29c = SweepF29(false, false, true);
            Line(report, ref pass, "F29 control: sitting unread", f29c.Wrong > 0, Counts(f29c));
            f29c = SweepF29(false, true, false);
            Line(report, ref pass, "F29 control: anchor unread", f29c.Wrong > 0, Counts(f29c));

            F30Tally f30 = SweepF30(true, true);
            Line(report, ref pass, "F30 production", f30.Across == 0 && f30.FromAnother == 0 && f30.FreshMissed == 0 && f30.FreshDue > 0, Counts(f30));
            F30Tally f30c = SweepF30(false, true);
            Line(report, ref pass, "F30 control: hooks dead but taken as live", f30c.Across > 0, Counts(f30c));
            f30c = SweepF30(false, false);
            Line(report, ref pass, "F30 control: hooks dead", f30c.Across > 0, Counts(f30c));

            F31Tally f31 = SweepF31(false, true, true, M1Production, 0);
            Line(report, ref pass, "F31 production", f31.Settled == 0 && f31.IssuedToLater == 0, Counts(f31));
            f31 = SweepF31(true, true, true, M1Production, 0);
            Line(report, ref pass, "F31 control: kept boot", f31.Wrong > 0, Counts(f31));
            f31 = SweepF31(false, false, true, M1Production, 0);
            Line(report, ref pass, "F31 control: anchor unread", f31.Wrong > 0, Counts(f31));
            f31 = SweepF31(false, true, false, M1Production, 0);
            Line(report, ref pass, "F31 control: session unread", f31.Wrong > 0 || f31.IssuedToLater > 0, Counts(f31));
            for (int bit = 1; bit <= 32; bit <<= 1)
            {
                f31 = SweepF31(false, true, true, M1Production ^ bit, 0);
                Line(report, ref pass, "F31 control: m1 bit " + Num(bit), f31.Wrong > 0 || f31.IssuedToLater > 0, Counts(f31));
            }
            for (int twin = 1; twin <= 4; twin++)
            {
                f31 = SweepF31(false, true, true, M1Production, twin);
                Line(report, ref pass, "F31 twin " + Num(twin), f31.Settled == 0 && f31.IssuedToLater == 0, Counts(f31));
                f31 = SweepF31(false, true, true, 0, twin);
                Line(report, ref pass, "F31 twin " + Num(twin) + " control: m1 0", f31.Wrong > 0 || f31.IssuedToLater > 0, Counts(f31));
            }

            report.Insert(0, SentinelTag + " " + (pass ? "PASS" : "FAIL"));
            return report.ToString();
        }
    }
}
