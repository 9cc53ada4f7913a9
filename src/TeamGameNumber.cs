/*
 * Runs simulated three-seat series against a TokenServer and checks whether the token a seat would
 * send for the next game is one the server settles for that game. The Simulate methods here build
 * a new server and TokenSeat objects and enter the seats into a room. They play games through
 * Rematch, HostStart, SeatStart and each seat's Read, Tick and Post, and close games with Over and
 * Fetch. Each then changes one part of the timeline, such as hook flags, a rehost, reporter
 * restarts or how results land. The Sweep methods loop over a grid of parameter combinations, call
 * a Simulate method for each and add the outcomes into a tally object.
 */
using System;
using System.Collections.Generic;

namespace CompetitiveRounds {
    static partial class TeamGameNumber {
        /// <summary>
        /// Tallies SimulatePartialBoundary over pick, kind, gap, late, step and last. Kind 3 counts
        /// as a carry case, split by whether gap is zero, and kinds 0 to 2 feed the cross-boundary
        /// counters.
        /// </summary>
        static PartialBoundaryTally SweepPartialBoundary(bool hooks) {
            PartialBoundaryTally r = new PartialBoundaryTally();
            for (int pick = 0; pick < 2; pick++)
            for (int kind = 0; kind < 4; kind++)
            for (int gap = 0; gap < 3; gap++)
            for (int late = 0; late < 2; late++)
            for (int step = 0; step < 3; step++)
            for (int last = 0; last < 2; last++) {
                // Kind 3 runs only with late false and step 0. The grid therefore gives 216
                // timelines for kinds 0 to 2 and 12 carry timelines (4 with gap 0, 8 with gap 1 or
                // 2), 228 in all.
                if (kind == 3 && (late != 0 || step != 0)) continue;
                bool settled, fromAnother;
                string t = SimulatePartialBoundary(pick != 0, kind, gap, late != 0, step, last != 0, hooks, out settled, out fromAnother);
                r.Timelines++;
                if (kind != 3) {
                    // Across counts a timeline when any token came back or the server settled, so
                    // a settled empty token still counts.
                    if (t.Length > 0 || settled) r.Across++;
                    if (settled) r.SettledAcross++;
                } else if (gap == 0) {
                    r.Carry++;
                    // A carry counts as carried only when a nonempty token settles and Settles
                    // reports fromAnother as false.
                    if (t.Length > 0 && settled && !fromAnother) r.Carried++;
                } else {
                    r.CarryGap++;
                    if (t.Length > 0 && settled && !fromAnother) r.CarriedGap++;
                }
            }
            return r;
        }

        /// <summary>
        /// Plays games 1 and 2, then sets y's hook flags. It either closes game 2 and plays game 3
        /// in full (fresh), or leaves game 2 half-closed with the count unchanged. It returns the
        /// token y would send for game 3 and whether the server settles it for game 3.
        /// </summary>
        static string SimulateHookLiveness(bool hooks, bool hooksLive, bool fresh, out bool settled, out bool fromAnother, out bool heldT2) {
            TokenServer srv = new TokenServer();
            srv.ReadsTokens = true; srv.ReadsOrdinals = true;
            srv.ReadsSitting = true; srv.ReadsAnchor = true;
            srv.Stored = "room-f30";

            // o is the team-0 reporter and the only seat given the server. x is on the other team,
            // and y shares o's team.
            TokenSeat o = new TokenSeat(); o.Team = 0; o.Reporter = true; o.Srv = srv;
            TokenSeat x = new TokenSeat(); x.Team = 1;
            TokenSeat y = new TokenSeat(); y.Team = 0;
            TokenSeat[] seats = { o, x, y };

            string lost = "";
            o.Enter("room-f30", lost); x.Enter("room-f30", lost); y.Enter("room-f30", lost);
            foreach (TokenSeat s in seats) s.Fetch("series-f30", 0, false, srv.AnyTwo);

            for (int g = 1; g <= 2; g++) {
                Rematch("room-f30", seats);
                // lost carries each host start's token into the next start and into every seat's
                // Read, so each game builds on the previous game's value.
                lost = HostStart(o, "series-f30", "room-f30", lost, true, false);
                SeatStart(x, "series-f30", "room-f30"); SeatStart(y, "series-f30", "room-f30");
                foreach (TokenSeat s in seats) {
                    s.Read("room-f30", lost);
                    s.Tick("room-f30", TwoEach);
                    s.Post(srv, "series-f30", "room-f30", true, g);
                }
                // Game 2 is left open here, because the closing Tick, Over and Fetch run only
                // after game 1. The branches below decide how game 2 ends.
                if (g == 2) break;

                foreach (TokenSeat s in seats) { s.Tick("room-f30", Later); s.Over("room-f30"); s.Fetch("series-f30", 1, false, srv.AnyTwo); }
                srv.Recorded = 1;
            }

            // Checked before the hook flags change: true when y's token for the series is exactly
            // game 2's host value.
            heldT2 = lost.Length > 0 && y.Token("series-f30", "room-f30") == lost;

            // The hook flags are set only now, so games 1 and 2 run the same way in every call.
            y.Hooks = hooks; y.HooksLive = hooksLive;

            // Fresh path: game 2 closes for all seats, the count moves to 2, and game 3 is started
            // from the game 2 value and posted as game 3.
            if (fresh) {
                foreach (TokenSeat s in seats) { s.Tick("room-f30", Later); s.Over("room-f30"); }
                srv.Recorded = 2;
                foreach (TokenSeat s in seats) s.Fetch("series-f30", 2, false, srv.AnyTwo);
                Rematch("room-f30", seats);
                lost = HostStart(o, "series-f30", "room-f30", lost, true, false);

                SeatStart(x, "series-f30", "room-f30"); SeatStart(y, "series-f30", "room-f30");
                foreach (TokenSeat s in seats) {
                    s.Read("room-f30", lost);
                    s.Tick("room-f30", TwoEach);
                    s.Post(srv, "series-f30", "room-f30", true, 3);
                }
            } else {
                // Stale path: only o ticks and finishes game 2, and x and y get GmOver. The count
                // stays 1, HostStart gets false as its fourth argument, and y's View is then
                // pointed at the new host value.
                o.Tick("room-f30", Later); o.Over("room-f30");
                x.GmOver(); y.GmOver();

                o.Fetch("series-f30", 1, false, srv.AnyTwo);
                Rematch("room-f30", new TokenSeat[] { o, x, y });
                lost = HostStart(o, "series-f30", "room-f30", lost, false, false);
                y.View = lost;
            }
            // y is read at RoundUp in both paths, so any difference comes from how game 2 closed
            // and game 3 began.
            y.Live = RoundUp;
            string g3 = y.Token("series-f30", "room-f30");
            settled = srv.Settles(g3, 3, out fromAnother);
            return g3;
        }

        /// <summary>
        /// Maps the sweep's at index to the score y holds when asked for its token: 0 TwoEach, 1
        /// RoundUp, 2 Later, 3 Reset. Any other value, including the sweep's 4, gives Played.
        /// </summary>
        static Score HookLivenessNow(int at) {
            switch (at) {
                case 3: return Reset;
                case 2: return Later;
                case 1: return RoundUp;
                case 0: return TwoEach;
            }
            return Played;
        }

        /// <summary>
        /// Plays the same first two games as SimulateHookLiveness, then ends game 2 in a way set by
        /// the parameters. y, which is left out of the game 3 rematch, is then asked for its game 3
        /// token. t2 is game 2's host value. t3 is game 3's host value, or empty when HostStart
        /// returned the game 2 value unchanged.
        /// </summary>
        static string SimulateHookLivenessSweep(int gm, int watch, int roomKind, bool pollFirst, int at, bool landed, bool hooks, bool hooksLive, out string t2, out string t3, out bool settled, out bool fromAnother) {
            TokenServer srv = new TokenServer();
            srv.ReadsTokens = true; srv.ReadsOrdinals = true;
            srv.ReadsSitting = true; srv.ReadsAnchor = true;
            srv.Stored = "room-f30s";

            TokenSeat o = new TokenSeat(); o.Team = 0; o.Reporter = true; o.Srv = srv;
            TokenSeat x = new TokenSeat(); x.Team = 1;
            TokenSeat y = new TokenSeat(); y.Team = 0;
            TokenSeat[] seats = { o, x, y };

            string lost = "";
            o.Enter("room-f30s", lost); x.Enter("room-f30s", lost); y.Enter("room-f30s", lost);
            foreach (TokenSeat s in seats) s.Fetch("series-f30s", 0, false, srv.AnyTwo);

            for (int g = 1; g <= 2; g++) {
                Rematch("room-f30s", seats);
                lost = HostStart(o, "series-f30s", "room-f30s", lost, true, false);
                SeatStart(x, "series-f30s", "room-f30s"); SeatStart(y, "series-f30s", "room-f30s");
                foreach (TokenSeat s in seats) {
                    s.Read("room-f30s", lost);
                    s.Tick("room-f30s", TwoEach);
                    s.Post(srv, "series-f30s", "room-f30s", true, g);
                }
                if (g == 2) break;

                foreach (TokenSeat s in seats) { s.Tick("room-f30s", Later); s.Over("room-f30s"); s.Fetch("series-f30s", 1, false, srv.AnyTwo); }
                srv.Recorded = 1;
            }
            t2 = lost;

            y.Hooks = hooks; y.HooksLive = hooksLive;

            o.Tick("room-f30s", Later); o.Over("room-f30s");
            x.GmOver();
            // x always gets GmOver. gm sets y's signals: 0 gives GmOver and GmStart, 1 gives only
            // GmOver, 2 gives only GmStart.
            if (gm != 2) y.GmOver();
            // watch 1 and 3 make y see the Final score and a token game-over for its current View.
            // watch 2 and 3 let y run SeatStart after the host starts game 3.
            if (watch == 1 || watch == 3) {
                y.Tick("room-f30s", Final);
                y.T.OnTokenGameOver("room-f30s", y.View);
            }
            // landed moves the count to 2 and refetches every seat. Otherwise only o refetches,
            // with count 1.
            if (landed) {
                srv.Recorded = 2;
                foreach (TokenSeat s in seats) s.Fetch("series-f30s", 2, false, srv.AnyTwo);
            } else {
                o.Fetch("series-f30s", 1, false, srv.AnyTwo);
            }
            // y is left out of the rematch, so it reaches game 3 only through the gm, watch and
            // View steps.
            Rematch("room-f30s", new TokenSeat[] { o, x });
            if (gm != 1) y.GmStart("room-f30s");
            // roomKind 0 passes false as HostStart's fourth argument; 1 and 2 pass true.
            lost = HostStart(o, "series-f30s", "room-f30s", lost, roomKind != 0, false);
            t3 = lost != t2 ? lost : "";
            // roomKind 1 points y's View at the game 3 host value, and the others point it at t2.
            // For example, roomKind 2 with a new host value leaves y viewing t2 while t3 is
            // nonempty.
            y.View = roomKind == 1 ? lost : t2;
            if (watch == 2 || watch == 3) SeatStart(y, "series-f30s", "room-f30s");

            Score now = HookLivenessNow(at);
            // With pollFirst, y ticks at the chosen score before Live is set, so its tracker sees
            // the score through Tick as well as through Live.
            if (pollFirst) y.Tick("room-f30s", now);
            y.Live = now;
            string g3 = y.Token("series-f30s", "room-f30s");
            settled = srv.Settles(g3, 3, out fromAnother);
            return g3;
        }

        /// <summary>
        /// Runs 3 × 4 × 3 × 2 × 5 × 2 = 720 timelines and counts sent, settled, fresh and
        /// missed-fresh tokens.
        /// </summary>
        static HookLivenessTally SweepHookLiveness(bool hooks, bool hooksLive) {
            HookLivenessTally r = new HookLivenessTally();
            for (int gm = 0; gm < 3; gm++)
            for (int watch = 0; watch < 4; watch++)
            for (int roomKind = 0; roomKind < 3; roomKind++)
            for (int poll = 0; poll < 2; poll++)
            for (int at = 0; at < 5; at++)
            for (int landed = 0; landed < 2; landed++) {
                string t2, t3;
                bool settled, fromAnother;
                string t = SimulateHookLivenessSweep(gm, watch, roomKind, poll != 0, at, landed != 0, hooks, hooksLive, out t2, out t3, out settled, out fromAnother);
                r.Timelines++;
                if (t.Length > 0) r.Sent++;
                // Fresh means y sent exactly the new game 3 host value. A nonempty token that is
                // not fresh counts in Across, as does any settled timeline.
                bool fresh = t3.Length > 0 && t == t3;
                if ((t.Length > 0 && !fresh) || settled) r.Across++;
                if (settled) r.Settled++;
                if (settled && fromAnother) r.FromAnother++;
                if (fresh) r.Fresh++;
                // A fresh token is due only when all of these hold: both hook flags are on, y gets
                // GmStart (gm 0 or 2), y runs SeatStart (watch 2 or 3), y views the new host value
                // (roomKind 1), the count landed at 2, and the score is not Reset. That gives 2 ×
                // 2 × 2 × 4 = 32 due timelines per call with both flags on.
                bool due = hooks && hooksLive && gm != 1 && (watch == 2 || watch == 3) && roomKind == 1 && landed != 0 && at != 3;
                if (due) {
                    r.FreshDue++;
                    if (!fresh) r.FreshMissed++;
                }
            }
            return r;
        }

        /// <summary>
        /// Plays three games under one host, and with queued leaves game 3 unrecorded. It then
        /// rebuilds the room in one of three ways and plays game 4. It returns whether y's game 4
        /// token settles, and sets wrong when a settle follows an unrecorded game 3 or Settles
        /// reports fromAnother.
        /// </summary>
        static bool SimulateRehost(int kind, int mask, bool queued, bool restart, bool g3Sent, bool countSeed, bool readsSitting, bool readsAnchor, out bool wrong, out int carrying, out int reanchoredCarrying) {
            TokenServer srv = new TokenServer();
            srv.ReadsTokens = true; srv.ReadsOrdinals = true;
            srv.ReadsSitting = readsSitting; srv.ReadsAnchor = readsAnchor;
            srv.Stored = "room-f29";

            TokenSeat o = new TokenSeat(); o.Team = 0; o.Reporter = true; o.Srv = srv;
            TokenSeat x = new TokenSeat(); x.Team = 1;
            // Unlike the other harnesses, y sits on team 1 with x.
            TokenSeat y = new TokenSeat(); y.Team = 1;
            TokenSeat[] seats = { o, x, y };

            string room = "room-f29";
            string lost = "";
            o.Enter(room, lost); x.Enter(room, lost); y.Enter(room, lost);
            foreach (TokenSeat s in seats) s.Fetch("series-f29", 0, false, srv.AnyTwo);

            for (int g = 1; g <= 3; g++) {
                Rematch(room, seats);
                // Games 1 and 2 always pass true as HostStart's fourth argument; game 3 passes
                // true only with g3Sent.
                lost = HostStart(o, "series-f29", room, lost, g < 3 || g3Sent, false);
                SeatStart(x, "series-f29", room); SeatStart(y, "series-f29", room);
                foreach (TokenSeat s in seats) {
                    s.Read(room, lost);
                    s.Tick(room, TwoEach);
                    s.Post(srv, "series-f29", room, true, g);
                    s.Tick(room, Later);
                }
                foreach (TokenSeat s in seats) s.Over(room);
                // With queued, game 3 leaves the count at 2. Every seat then fetches 2, and game 4
                // comes one past an unrecorded game.
                if (g < 3 || !queued) srv.Recorded = g;
                foreach (TokenSeat s in seats) s.Fetch("series-f29", srv.Recorded, false, srv.AnyTwo);
            }

            bool[] keeps = new bool[3];
            int eligible = 0;
            // kind 0: mask bit i keeps seat i, and the chooser is the first seat not kept, or x
            // when all three are kept. Example: mask 5 (binary 101) keeps o and y and makes x the
            // chooser; mask 6 keeps x and y and makes o the chooser.
            if (kind == 0) {
                for (int i = 0; i < 3; i++) keeps[i] = ((mask >> i) & 1) != 0;
                eligible = !keeps[0] ? 0 : !keeps[1] ? 1 : !keeps[2] ? 2 : 1;
            } else if (kind == 1) {
                // kind 1 moves the server to a new room name, and the later Enter, Rematch and
                // Token calls use that name.
                srv.Relock("room-f29-next");
                room = "room-f29-next";
            }
            // Kinds 1 and 2 clear lost and keep all seats, and o stays the chooser (eligible 0).
            if (kind != 0) {
                lost = "";
                for (int i = 0; i < 3; i++) keeps[i] = true;
            }

            for (int i = 0; i < 3; i++) {
                if (!keeps[i]) continue;
                // Only kept seats optionally restart, re-enter with the current lost value and
                // refetch. The third Fetch argument is true only after the room move.
                if (restart) seats[i].Restart();
                seats[i].Enter(room, lost);
                seats[i].Fetch("series-f29", srv.Recorded, kind == 1, srv.AnyTwo);
            }

            Rematch(room, seats);
            TokenSeat chooser = seats[eligible];
            // countSeed goes to HostStart as its last argument; every other harness here passes
            // false.
            lost = HostStart(chooser, "series-f29", room, lost, true, countSeed);

            foreach (TokenSeat s in seats) {
                if (s == chooser) continue;
                SeatStart(s, "series-f29", room);
            }
            foreach (TokenSeat s in seats) {
                s.Read(room, lost);
                s.Tick(room, TwoEach);
                s.Post(srv, "series-f29", room, true, 4);
            }

            carrying = 0; reanchoredCarrying = 0;
            // carrying counts seats holding a game 4 token, and reanchoredCarrying counts those
            // among them that re-entered.
            for (int i = 0; i < 3; i++) {
                if (seats[i].Token("series-f29", room).Length > 0) {
                    carrying++;
                    if (keeps[i]) reanchoredCarrying++;
                }
            }

            bool fromAnother;
            bool settled = srv.Settles(y.Token("series-f29", room), 4, out fromAnother);
            // A settle is wrong when Recorded is not 3, which happens when game 3 was queued, or
            // when Settles reports fromAnother.
            wrong = settled && (srv.Recorded + 1 != 4 || fromAnother);
            return settled;
        }

        /// <summary>
        /// kind 0 runs masks 1 to 7, since mask 0 would keep no seat, and kinds 1 and 2 run only
        /// mask 7. That gives 9 × 2 × 2 × 2 = 72 timelines.
        /// </summary>
        static RehostTally SweepRehost(bool countSeed, bool readsSitting, bool readsAnchor) {
            RehostTally r = new RehostTally();
            for (int kind = 0; kind <= 2; kind++)
            for (int mask = (kind == 0 ? 1 : 7); mask <= 7; mask++)
            for (int queued = 0; queued < 2; queued++)
            for (int restart = 0; restart < 2; restart++)
            for (int g3sent = 0; g3sent < 2; g3sent++) {
                bool wrong;
                int carrying, kept;
                bool settled = SimulateRehost(kind, mask, queued != 0, restart != 0, g3sent != 0, countSeed, readsSitting, readsAnchor, out wrong, out carrying, out kept);
                r.Timelines++;
                if (settled) r.Settled++;
                if (wrong) r.Wrong++;
                // Carry counts are summed only over queued timelines.
                if (queued != 0) {
                    r.Carrying += carrying;
                    r.ReanchoredCarrying += kept;
                }
                // Live covers the 24 unqueued kind-0 timelines where at least one seat stayed out
                // (masks 1 to 6). LiveSettled counts those that settled without being wrong.
                if (queued == 0 && kind == 0 && mask != 7) { r.Live++; if (settled && !wrong) r.LiveSettled++; }
            }
            return r;
        }

        /// <summary>
        /// Shorter overload that discards the issued and toLater results.
        /// </summary>
        static bool SimulateReporterSession(int reporter, bool g1Issued, bool restartAll, bool land, int dcIn, bool keptBoot, bool readsAnchor, bool ledgerLost, bool ownLands, bool readsSession, int m1, int twin, out bool wrong, out int carrying, out int ordinals) {
            bool issued, toLater;
            return SimulateReporterSession(reporter, g1Issued, restartAll, land, dcIn, keptBoot, readsAnchor, ledgerLost, ownLands, readsSession, m1, twin, out wrong, out carrying, out ordinals, out issued, out toLater);
        }

        /// <summary>
        /// Plays two games with posts made while the server is unreachable, and queues every seat's
        /// Over result in the reporter's outbox. It then reconnects, restarts seats as chosen and
        /// plays on to game dcIn, landing queued results between games. Returns whether c's token
        /// settles for game dcIn.
        /// </summary>
        static bool SimulateReporterSession(int reporter, bool g1Issued, bool restartAll, bool land, int dcIn, bool keptBoot, bool readsAnchor, bool ledgerLost, bool ownLands, bool readsSession, int m1, int twin, out bool wrong, out int carrying, out int ordinals, out bool issued, out bool toLater) {
            TokenServer srv = new TokenServer();
            srv.ReadsTokens = true; srv.ReadsOrdinals = true;
            srv.ReadsSitting = true; srv.ReadsAnchor = readsAnchor;
            srv.ReadsSession = readsSession;
            // m1 is a bit mask of server switches: 1, 2, 4 and 8 set four read and handout flags,
            // M1HandoutBinds sets HandoutBinds, and 32 turns issuing off.
            srv.ReadsOthers = (m1 & 1) != 0;
            srv.ReadsAnyPost = (m1 & 2) != 0;
            srv.ReadsIssued = (m1 & 4) != 0;
            srv.HandoutVoids = (m1 & 8) != 0;
            srv.HandoutBinds = (m1 & M1HandoutBinds) != 0;
            srv.Issues = (m1 & 32) == 0;
            srv.Stored = "room-f31";

            TokenSeat o = new TokenSeat(); o.Team = 0; o.Srv = srv;
            TokenSeat c = new TokenSeat(); c.Team = 0; c.Srv = srv;
            TokenSeat x = new TokenSeat(); x.Team = 1; x.Srv = srv;
            TokenSeat[] seats = { o, c, x };
            TokenSeat k = seats[reporter];
            k.Reporter = true;
            // Any twin mode implies the reporter's ledger is lost.
            if (twin != 0) ledgerLost = true;
            // Twin modes 2 to 4 blank the reporter's session before it is captured as carried, and
            // mode 4 also takes the reporter off polling.
            if (twin == 2 || twin == 3 || twin == 4) k.Session = "";
            if (twin == 4) k.OffPoll = true;
            string carried = k.Session;
            // The extra session name exists only in twin modes. The server receives an Issue for
            // it under the reporter's account alongside each seat's own session.
            string extraNonce = twin != 0 ? NewHarnessName("session") : "";

            foreach (TokenSeat s in seats) srv.Issue(s.Account, s.Session);
            srv.Issue(k.Account, extraNonce);

            string lost = "";
            foreach (TokenSeat s in seats) s.Enter("room-f31", lost);
            foreach (TokenSeat s in seats) s.Fetch("series-f31", 0, false, srv.AnyTwo);

            for (int g = 1; g <= 2; g++) {
                // A reachable server at start happens only in game 1 with g1Issued; all the shared
                // posts below run unreachable.
                srv.Unreachable = !(g == 1 && g1Issued);
                Rematch("room-f31", seats);
                lost = HostStart(o, "series-f31", "room-f31", lost, true, false);
                foreach (TokenSeat s in seats) if (s != o) SeatStart(s, "series-f31", "room-f31");
                lost = ReporterPublish(k, lost, true);
                // Twin mode 2 has the reporter post once at Played with the server reachable,
                // before the shared posts of game 1.
                if (twin == 2 && g == 1) {
                    srv.Unreachable = false;
                    k.Read("room-f31", lost);
                    k.Tick("room-f31", Played);
                    k.Post(srv, "series-f31", "room-f31", false, g);
                }
                srv.Unreachable = true;
                foreach (TokenSeat sR in seats) {
                    sR.Read("room-f31", lost);
                    sR.Tick("room-f31", TwoEach);
                    sR.Post(srv, "series-f31", "room-f31", true, g);
                    sR.Tick("room-f31", Later);
                }
                foreach (TokenSeat sF in seats) {
                    string fr = sF.Over("room-f31");
                    // Every seat's Over result is queued in the reporter's outbox, not in its own.
                    if (fr != null) k.Outbox.Add(fr);
                }
            }
            // Without a lost ledger, outbox is the same list as k.Outbox, so later additions show
            // in both. With a lost ledger it is a copy taken before the reporter's outbox, sent
            // and anchor records are cleared.
            List<string> outbox = k.Outbox;
            string carriedTl = k.Session;
            if (ledgerLost) {
                outbox = new List<string>(k.Outbox);
                k.Outbox.Clear();
                k.Sent.Clear();
                k.Anchors.Clear();
            }

            srv.Unreachable = false;
            lost = "";
            // In twin modes the reporter becomes a twin under the extra session. Otherwise o
            // always restarts, the other seats restart with restartAll, and the reporter also
            // restarts when its ledger is lost.
            foreach (TokenSeat s in seats) {
                if (twin != 0 && s == k) s.Twin(extraNonce);
                else if (s == o || restartAll || (ledgerLost && s == k)) s.Restart();
                s.Enter("room-f31", lost);
                s.Fetch("series-f31", srv.Recorded, false, srv.AnyTwo);
            }

            // dcIn is 3 or 4. With 3 the loop breaks after game 3's posts, so no queued result
            // lands.
            for (int g = 3; g <= dcIn; g++) {
                Rematch("room-f31", seats);
                lost = HostStart(o, "series-f31", "room-f31", lost, true, false);
                // keptBoot replaces the game 3 host value with KeptBoot's result before the other
                // seats start.
                if (keptBoot && g == 3) lost = KeptBoot(o, lost);
                foreach (TokenSeat s in seats) if (s != o) SeatStart(s, "series-f31", "room-f31");
                lost = ReporterPublish(k, lost, true);
                foreach (TokenSeat s in seats) {
                    s.Read("room-f31", lost);
                    s.Tick("room-f31", TwoEach);
                    s.Post(srv, "series-f31", "room-f31", true, g);
                }
                if (g == dcIn) break;

                foreach (TokenSeat s in seats) {
                    s.Tick("room-f31", Later);
                    string f = s.Over("room-f31");
                    if (f != null) k.Outbox.Add(f);
                }
                // With a lost ledger and ownLands, the reporter lands the oldest result from its
                // new outbox under its current session.
                if (ledgerLost && ownLands && k.Outbox.Count > 0) {
                    srv.Land(k.Outbox[0], k.Session);
                    k.Outbox.RemoveAt(0);
                }
                // With land, the oldest result from the first two games lands. When the ledger was
                // lost it lands under the session held before reconnecting.
                if (land && outbox.Count > 0) {
                    srv.Land(outbox[0], ledgerLost ? carriedTl : k.Session);
                    outbox.RemoveAt(0);
                }
                foreach (TokenSeat s in seats) s.Fetch("series-f31", srv.Recorded, false, srv.AnyTwo);
            }

            carrying = 0; ordinals = 0;
            foreach (TokenSeat s in seats) {
                if (s.Token("series-f31", "room-f31").Length > 0) carrying++;
                if (s.T.PhysicalOrdinal() != 0) ordinals++;
            }
            bool fromAnother;
            // wrong marks a settle when game dcIn is not the one right after the recorded count,
            // or when Settles reports fromAnother.
            bool holds = srv.Settles(c.Token("series-f31", "room-f31"), dcIn, c.Reporter, c.Session, out fromAnother);
            wrong = holds && (srv.Recorded + 1 != dcIn || fromAnother);
            issued = srv.Granted;
            // toLater is true when the server granted a session other than the reporter's session
            // captured before the games.
            toLater = srv.Granted && srv.GrantedTo != carried;
            return holds;
        }

        /// <summary>
        /// Runs 3 × 2 × 2 × 2 × 2 × 3 = 144 timelines. ledger 0 keeps the reporter's ledger, 1
        /// loses it with its own landing, and 2 loses it without; any twin mode forces the ledger
        /// lost.
        /// </summary>
        static ReporterSessionTally SweepReporterSession(bool keptBoot, bool readsAnchor, bool readsSession, int m1, int twin) {
            ReporterSessionTally r = new ReporterSessionTally();
            for (int reporter = 0; reporter < 3; reporter++)
            for (int g1 = 0; g1 < 2; g1++)
            for (int restartAll = 0; restartAll < 2; restartAll++)
            for (int land = 0; land < 2; land++)
            for (int dcIn = 3; dcIn <= 4; dcIn++)
            for (int ledger = 0; ledger < 3; ledger++) {
                bool wrong, issued, toLater;
                int carrying, ordinals;
                bool settled = SimulateReporterSession(reporter, g1 != 0, restartAll != 0, land != 0, dcIn, keptBoot, readsAnchor, ledger != 0, ledger == 1, readsSession, m1, twin, out wrong, out carrying, out ordinals, out issued, out toLater);
                r.Timelines++;
                if (settled) r.Settled++;
                if (wrong) r.Wrong++;
                if (issued) r.Issued++;
                if (toLater) r.IssuedToLater++;
                r.Carrying += carrying;
                r.Named += ordinals;
            }
            return r;
        }

        /// <summary>
        /// Plays two games and lands game 1's results in one of several ways before game 2,
        /// optionally starting game 2 from a prefix-twin token. Returns true only when c's game 2
        /// token settles, the count is 1 and the server has not voided.
        /// </summary>
        static bool SimulateAnchorChain(int reporter, bool restartBetween, bool prefixOnly, bool readsPrefix, int landMode, bool readsPrefixAnchor, bool readsIssued, out bool fromAnother, out int carrying) {
            TokenServer srv = new TokenServer();
            srv.ReadsTokens = true; srv.ReadsOrdinals = true;
            srv.ReadsSitting = true; srv.ReadsAnchor = true;
            srv.ReadsPrefix = readsPrefix;
            srv.ReadsPrefixAnchor = readsPrefixAnchor;
            srv.ReadsIssued = readsIssued;
            srv.Stored = "room-f31f";

            TokenSeat o = new TokenSeat(); o.Team = 0; o.Srv = srv;
            TokenSeat c = new TokenSeat(); c.Team = 0; c.Srv = srv;
            TokenSeat x = new TokenSeat(); x.Team = 1; x.Srv = srv;
            TokenSeat[] seats = { o, c, x };
            TokenSeat k = seats[reporter];
            k.Reporter = true;

            foreach (TokenSeat s in seats) srv.Issue(s.Account, s.Session);

            string lost = "";
            foreach (TokenSeat s in seats) s.Enter("room-f31f", lost);
            foreach (TokenSeat s in seats) s.Fetch("series-f31f", 0, false, srv.AnyTwo);

            for (int g = 1; g <= 2; g++) {
                Rematch("room-f31f", seats);
                // With prefixOnly, game 2's host start passes false, and PrefixPublish replaces
                // lost with a token built on the prefix twin of the server's first nonce.
                bool witness = prefixOnly && g == 2;
                lost = HostStart(o, "series-f31f", "room-f31f", lost, !witness, false);
                if (witness) lost = PrefixPublish(o, srv.FirstNonce, lost);
                foreach (TokenSeat s in seats) if (s != o) SeatStart(s, "series-f31f", "room-f31f");
                lost = ReporterPublish(k, lost, true);
                foreach (TokenSeat s in seats) {
                    s.Read("room-f31f", lost);
                    s.Tick("room-f31f", TwoEach);
                    s.Post(srv, "series-f31f", "room-f31f", true, g);
                }
                if (g == 2) break;
                {
                    string land = null;
                    foreach (TokenSeat s in seats) {
                        s.Tick("room-f31f", Later);
                        string l = s.Over("room-f31f");
                        // landMode 3 keeps the last non-null result for the reporter to land. Mode
                        // 2 lands the prefix twin of the first nonce, mode 1 its short form, and
                        // any other mode the result itself, each under the closing seat's session.
                        if (l != null) {
                            if (landMode == 3) land = l;
                            else if (landMode == 2) srv.Land(PrefixTwin(srv.FirstNonce), s.Session);
                            else if (landMode == 1) srv.Land(ShortNonce(srv.FirstNonce), s.Session);
                            else srv.Land(l, s.Session);
                        }
                    }
                    // In mode 3 the reporter restarts and re-enters first, so the held result
                    // lands under its new session.
                    if (land != null) {
                        k.Restart();
                        k.Enter("room-f31f", lost);
                        srv.Land(land, k.Session);
                    }
                    // restartBetween restarts c and x but never o.
                    if (restartBetween) { c.Restart(); x.Restart(); c.Enter("room-f31f", lost); x.Enter("room-f31f", lost); }
                    foreach (TokenSeat s in seats) s.Fetch("series-f31f", srv.Recorded, false, srv.AnyTwo);
                }
            }

            carrying = 0;
            foreach (TokenSeat s in seats) if (s.Token("series-f31f", "room-f31f").Length > 0) carrying++;
            return srv.Settles(c.Token("series-f31f", "room-f31f"), 2, c.Reporter, c.Session, out fromAnother) && srv.Recorded == 1 && !srv.Voided;
        }

        /// <summary>
        /// Plays two games, with each seat landing its own game 1 result directly. entry 1 restarts
        /// the reporter right after it first enters, and entry 2 takes all seats off polling.
        /// Returns true only when c's game 2 token settles, the count is 1 and nothing was voided.
        /// </summary>
        static bool SimulateHandoutEntry(int reporter, int entry, int m1, bool readsSession, out bool issued, out bool fromAnother, out int carrying) {
            TokenServer srv = new TokenServer();
            srv.ReadsTokens = true; srv.ReadsOrdinals = true;
            srv.ReadsSitting = true; srv.ReadsAnchor = true;
            srv.ReadsSession = readsSession;
            srv.ReadsOthers = (m1 & 1) != 0;
            srv.ReadsAnyPost = (m1 & 2) != 0;
            srv.ReadsIssued = (m1 & 4) != 0;
            srv.HandoutVoids = (m1 & 8) != 0;
            srv.HandoutBinds = (m1 & M1HandoutBinds) != 0;
            srv.Issues = (m1 & 32) == 0;
            srv.Stored = "room-f31e";

            TokenSeat o = new TokenSeat(); o.Team = 0; o.Srv = srv;
            TokenSeat c = new TokenSeat(); c.Team = 0; c.Srv = srv;
            TokenSeat x = new TokenSeat(); x.Team = 1; x.Srv = srv;
            TokenSeat[] seats = { o, c, x };
            TokenSeat k = seats[reporter];
            k.Reporter = true;

            foreach (TokenSeat s in seats) srv.Issue(s.Account, s.Session);
            if (entry == 2) foreach (TokenSeat s in seats) s.OffPoll = true;

            string lost = "";
            foreach (TokenSeat s in seats) s.Enter("room-f31e", lost);
            if (entry == 1) {
                k.Restart();
                k.Enter("room-f31e", lost);
            }
            foreach (TokenSeat s in seats) s.Fetch("series-f31e", 0, false, srv.AnyTwo);

            for (int g = 1; g <= 2; g++) {
                Rematch("room-f31e", seats);
                lost = HostStart(o, "series-f31e", "room-f31e", lost, true, false);
                foreach (TokenSeat s in seats) if (s != o) SeatStart(s, "series-f31e", "room-f31e");
                lost = ReporterPublish(k, lost, true);
                foreach (TokenSeat s in seats) {
                    s.Read("room-f31e", lost);
                    s.Tick("room-f31e", TwoEach);
                    s.Post(srv, "series-f31e", "room-f31e", true, g);
                }
                if (g == 2) break;
                foreach (TokenSeat s in seats) {
                    s.Tick("room-f31e", Later);
                    string f = s.Over("room-f31e");
                    if (f != null) {
                        srv.Land(f, s.Session);
                    }
                }
                foreach (TokenSeat s in seats) s.Fetch("series-f31e", srv.Recorded, false, srv.AnyTwo);
            }

            issued = srv.Granted;
            carrying = 0;
            foreach (TokenSeat s in seats) if (s.Token("series-f31e", "room-f31e").Length > 0) carrying++;
            return srv.Settles(c.Token("series-f31e", "room-f31e"), 2, c.Reporter, c.Session, out fromAnother) && srv.Recorded == 1 && !srv.Voided;
        }

        /// <summary>
        /// Builds a token on the prefix twin of issued, using the host's physical ordinal and an
        /// epoch one past the epoch parsed from value (1 when value does not parse), then arms the
        /// host with it. Example: a value with epoch 5 gives epoch 6. When issued is not a valid
        /// nonce, value is returned unchanged.
        /// </summary>
        static string PrefixPublish(TokenSeat h, string issued, string value) {
            string twin = PrefixTwin(issued);
            if (twin.Length == 0) return value;
            string pressed; int ordinal; long parsed;
            long epoch = TryParseToken(value, out pressed, out ordinal, out parsed) ? parsed : 0;
            string tok = MakeToken(twin, h.T.PhysicalOrdinal(), epoch + 1);
            h.Arm(tok);
            return tok;
        }

        /// <summary>
        /// Appends an eight-character tail to issued's short form. The tail is chosen so it never
        /// equals issued's own last eight characters.
        /// </summary>
        static string PrefixTwin(string issued) {
            if (!NonceValid(issued)) return "";
            return ShortNonce(issued) + (issued.EndsWith("e3e3e3e3", StringComparison.Ordinal) ? "3e3e3e3e" : "e3e3e3e3");
        }

        /// <summary>
        /// Starts a game at Played and returns OnGameStart's result, discarding the token it
        /// outputs.
        /// </summary>
        static int Begin(Tracker t, string series, string room) {
            string token;
            return t.OnGameStart(series, room, Played, out token);
        }

        /// <summary>
        /// Builds a token whose nonce is c repeated 16 times; for example, Tok('a', 1, 2) uses
        /// sixteen 'a' characters with ordinal 1 and epoch 2.
        /// </summary>
        static string Tok(char c, int ordinal, long epoch) {
            return MakeToken(new string(c, 16), ordinal, epoch);
        }

        /// <summary>
        /// Drives one Tracker through three games in room R. The first game gets a token made from
        /// issued, the second sees later and ends with Final and a token game-over, and the third
        /// only starts. Returns what the tracker would publish afterward with later as the current
        /// value, and why.
        /// </summary>
        static string RootAfterJoin(string issued, string later, out string why) {
            Tracker t = new Tracker();
            string token;

            t.NoteRoomJoined("R");
            t.ObserveRoomToken("R", "");
            t.ObserveRead("S", true, 0, 0);
            t.OnGmStart("R");
            t.OnGameStart("S", "R", Reset, out token);
            t.ObserveRoomToken("R", MakeToken(issued, 1, 1));

            // Each join is followed by an empty room token before that game's read.
            t.NoteRoomJoined("R");
            t.ObserveRoomToken("R", "");
            t.ObserveRead("S", true, 1, 0);
            t.OnGmStart("R");
            t.OnGameStart("S", "R", Reset, out token);
            t.ObserveRoomToken("R", later);
            t.ObserveScore(Played);
            t.ObserveScore(Final);
            t.OnTokenGameOver("R", later);

            // The third game starts without a rejoin. ObserveRead's third argument goes 0, 1, 2
            // across the three games.
            t.ObserveRead("S", true, 2, 0);
            t.OnGmStart("R");
            t.OnGameStart("S", "R", Reset, out token);
            return t.TokenToPublish(true, true, later, out why);
        }
    }
}
