/*
 * Runs a multi-game simulation in which four seats share one token server, and tallies how each
 * seat's start gets numbered. The m1 bits configure the server, and then every seat is issued,
 * entered and fetched. Each game the host starts first, the others follow, the reporter publishes,
 * and every seat reads, ticks and posts. Between games each seat ticks, lands any over value and
 * fetches again, while rejoin picks when the third seat's ledger is cleared. The result is whether
 * the mate's token settles on the server.
 */
namespace CompetitiveRounds
{
    // Four seats, two teams of two, share one token server in room R11 of series R11.
    // The first seat hosts the numbered start. The third seat is the one that drops
    // and rejoins.
    internal static partial class TeamGameNumber
    {
        // The m1 bits switch the server's reads and handout on or off; dcIn is the number
        // of games played; rejoin picks when and how the third seat loses its ledger.
        private static bool SimulateRouteA(int reporter, int m1, int dcIn, int rejoin, out bool wrong, out int starts,
                                           out int numbered, out int misnumbered, out int unnumbered, out int carrying,
                                           out bool issued, out string numbers)
        {
            // Bits 1, 2, 4 and 8 and M1HandoutBinds turn features on when set, but bit 32 is
            // inverted, so Issues stays on unless it is set; for example m1 = 5 turns on
            // ReadsOthers and ReadsIssued and keeps Issues on.
            TokenServer server = new TokenServer
            {
                ReadsTokens = true,
                ReadsOrdinals = true,
                ReadsSitting = true,
                ReadsAnchor = true,
                ReadsOthers = (m1 & 1) != 0,
                ReadsAnyPost = (m1 & 2) != 0,
                ReadsIssued = (m1 & 4) != 0,
                HandoutVoids = (m1 & 8) != 0,
                HandoutBinds = (m1 & M1HandoutBinds) != 0,
                Issues = (m1 & 32) == 0,
                Stored = "room-r11"
            };
            TokenSeat host = new TokenSeat { Team = 0, Srv = server };
            TokenSeat mate = new TokenSeat { Team = 0, Srv = server };
            TokenSeat rejoiner = new TokenSeat { Team = 1, Srv = server };
            TokenSeat opponent = new TokenSeat { Team = 1, Srv = server };
            // Order matters here: reporter indexes this array, so it must be 0 to 3, and index 2
            // is the seat the rejoin steps act on.
            TokenSeat[] seats = { host, mate, rejoiner, opponent };
            TokenSeat reporterSeat = seats[reporter];
            reporterSeat.Reporter = true;

            foreach (TokenSeat seat in seats)
            {
                server.Issue(seat.Account, seat.Session);
            }
            // All seats first enter with this empty token, and later entries use the token
            // threaded through the host start and reporter publish.
            string token = "";
            foreach (TokenSeat seat in seats)
            {
                seat.Enter("room-r11", token);
            }
            foreach (TokenSeat seat in seats)
            {
                // The opening fetch passes zero as the recorded count, while later fetches pass
                // server.Recorded.
                seat.Fetch("series-r11", 0, false, server.AnyTwo);
            }

            starts = 0;
            numbered = 0;
            misnumbered = 0;
            unnumbered = 0;
            numbers = "";
            // With dcIn of zero or less the loop never runs, so every tally stays zero and numbers
            // stays empty.
            for (int game = 1; game <= dcIn; game++)
            {
                Rematch("room-r11", seats);
                token = HostStart(host, "series-r11", "room-r11", token, true, false);
                foreach (TokenSeat seat in seats)
                {
                    if (!ReferenceEquals(seat, host))
                    {
                        SeatStart(seat, "series-r11", "room-r11");
                    }
                }
                token = ReporterPublish(reporterSeat, token, true);

                if (game > 1)
                {
                    numbers += ",";
                }
                // A seat counts as numbered when its number equals the game index and as
                // misnumbered when it differs and is nonzero; a zero counts as neither. In game 2,
                // numbers 2,2,0,1 give two numbered and one misnumbered.
                foreach (TokenSeat seat in seats)
                {
                    int number = seat.T.For("series-r11", "room-r11");
                    numbers += Num(number);
                    starts++;
                    if (number == game)
                    {
                        numbered++;
                    }
                    else if (number != 0)
                    {
                        misnumbered++;
                    }
                }

                // A rejoin from 2 up drops the ledger during game 2; 4 also restarts
                // the seat, and 3 rejoins without starting.
                if (game == 2 && rejoin >= 2)
                {
                    rejoiner.T.Clear();
                    if (rejoin == 4)
                    {
                        rejoiner.Restart();
                    }
                    rejoiner.Enter("room-r11", token);
                    rejoiner.Fetch("series-r11", server.Recorded, false, server.AnyTwo);
                    // Rejoin 3 skips the extra tick and start, so no plus entry is added for that
                    // game.
                    if (rejoin != 3)
                    {
                        rejoiner.Tick("room-r11", Played);
                        rejoiner.Start("series-r11", "room-r11");
                        int number = rejoiner.T.For("series-r11", "room-r11");
                        // This second start in game 2 follows the seat's regular entry in the
                        // trace, marked with a plus, and counts as an extra start.
                        numbers += "+" + Num(number);
                        starts++;
                        if (number == game)
                        {
                            numbered++;
                        }
                        else if (number != 0)
                        {
                            misnumbered++;
                        }
                    }
                }

                foreach (TokenSeat seat in seats)
                {
                    seat.Read("room-r11", token);
                    seat.Tick("room-r11", TwoEach);
                    // This is checked after the read and tick, so a seat can be unnumbered here
                    // even if its number was set earlier in the game.
                    if (seat.T.For("series-r11", "room-r11") == 0)
                    {
                        unnumbered++;
                    }
                    seat.Post(server, "series-r11", "room-r11", true, game);
                }

                // The last game stops after posting, so no ticking, landing or fetching follows
                // it.
                if (game == dcIn)
                {
                    break;
                }

                foreach (TokenSeat seat in seats)
                {
                    seat.Tick("room-r11", Later);
                    string over = seat.Over("room-r11");
                    if (over != null)
                    {
                        server.Land(over, seat.Session);
                    }
                }

                // A rejoin of 1 drops the ledger between games 1 and 2.
                if (game == 1 && rejoin == 1)
                {
                    // No fetch is done here because the loop just below fetches for every seat,
                    // including this one.
                    rejoiner.T.Clear();
                    rejoiner.Enter("room-r11", token);
                }

                foreach (TokenSeat seat in seats)
                {
                    seat.Fetch("series-r11", server.Recorded, false, server.AnyTwo);
                }
            }

            carrying = 0;
            foreach (TokenSeat seat in seats)
            {
                if (seat.Token("series-r11", "room-r11").Length != 0)
                {
                    carrying++;
                }
            }

            bool stale;
            bool settled = server.Settles(mate.Token("series-r11", "room-r11"), dcIn, mate.Reporter, mate.Session, out stale);
            // This is wrong only when the token settles but the recorded count is not dcIn minus
            // one, or the result is stale; with dcIn 3, Recorded must be 2.
            wrong = settled && (server.Recorded + 1 != dcIn || stale);
            issued = server.Granted;
            return settled;
        }
    }
}
