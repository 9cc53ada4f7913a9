/*
 * Runs scripted seating scenarios against a shared Model. Each scenario builds a room named ffa_2
 * and its seats, and sets seat flags such as Current, Spectator, NoMod or GameNumber. It then
 * joins or leaves seats and drives rounds through Model.Play with a script string. Where the plain
 * flow is not enough, an Opts object carries per-seat Order characters, SkipEdge seats and
 * callbacks keyed by a step number k (Entries, AfterEntries, AfterCycle, AfterResult, AfterPoint),
 * which insert leaves, joins, stalls, picks or ticks at that step. Paired entry points such as
 * W74/W74t and W79/W79t share one builder that differs only by a bool, and Bridge switches the
 * model's modes before the W8x scenarios create their rooms.
 */
namespace CompetitiveRounds
{
    internal static partial class FfaNumberingRules
    {
        internal static partial class SittingModel
        {
            private static partial class Walks
            {
                private static readonly string[] OrderNames = new string[] { "i", "ii", "iii" };

                /// <summary>
                /// Runs two rounds with a keeper seat Z. The first Play gives A the order '1'
                /// through With and also puts A in SkipEdge. Z and C then leave, C rejoins as
                /// ready, and the clock advances 1.0 before the second round. ord goes into Order
                /// for both B and C. skipB adds B to SkipEdge and picks the longer script variants.
                /// </summary>
                private static void W69(FfaNumberingRules.SittingModel.Model m, char ord, bool skipB)
                {
                    Room room = m.NewRoom("ffa_2");
                    Seat Keeper = m.NewSeat("Z");
                    Seat A = m.NewSeat("A");
                    Seat B = m.NewSeat("B");
                    Seat C = m.NewSeat("C");
                    m.JoinAll(room, Keeper, A, B, C);
                    Opts o1 = With(A, '1');
                    o1.SkipEdge.Add(A);
                    m.Play(room, "RG Z1 A- B1 C1; F A-; CAND A-", o1);
                    m.Leave(Keeper);
                    // Only C rejoins, so the rest of this scenario runs with A, B and C and
                    // without the keeper.
                    m.Leave(C);
                    m.Join(C, room, "ready");
                    m.Advance(1.0);
                    Opts opts = new Opts();
                    opts.Order[B] = ord;
                    opts.Order[C] = ord;
                    if (skipB)
                        opts.SkipEdge.Add(B);
                    // With skipB true the script carries per-seat RG and CAND entries, with B
                    // given a dash. Otherwise it uses a single CAND 1. Either way the same opts
                    // supply B and C's order character.
                    m.Play(room, skipB ? "RG A- B2 C-; CAND A1 B- C1; F -; CS 1" : "RG A- B2 C-; CAND 1; F -; CS 1", opts);
                    m.Play(room, skipB ? "N 2; RG A2 B- C2" : "N 2");
                    // The closing StartOnly step with N 3 exists only in the skipB variant, which
                    // also appended an RG list to the N 2 round above.
                    if (skipB)
                        m.StartOnly(room, "N 3");
                }

                /// <summary>
                /// Seats the four Abcd seats through S0 with no script. B, C and D then leave and
                /// rejoin as ready, and A is stalled against each of them for the length of one
                /// Play. The Entries hook acts only at k 1, returning true there and false for
                /// every other k. The stalls are lifted only after that Play, before the closing N
                /// 2 round.
                /// </summary>
                private static void W610(FfaNumberingRules.SittingModel.Model m)
                {
                    Room room = m.NewRoom("ffa_2");
                    Seat[] p = m.Abcd();
                    Seat A = p[0], B = p[1], C = p[2], D = p[3];
                    m.S0(room, null, p);
                    foreach (Seat c in new Seat[] { B, C, D })
                    {
                        m.Leave(c);
                        m.Join(c, room, "ready");
                    }
                    m.Advance(1.0);
                    // Each Stall here has a matching Unstall right after the Play, so all three
                    // stay in force through the whole scripted round, including the entry hook.
                    m.Stall(A, B);
                    m.Stall(A, C);
                    m.Stall(A, D);
                    Opts o = new Opts();
                    o.Entries = (k) =>
                    {
                        if (k != 1)
                            return false;
                        m.Enter(B);
                        m.Enter(C);
                        m.Enter(D);
                        m.Enter(A);
                        m.Tick();
                        // Inside the hook B, C and D enter before A. A enters last and leaves
                        // again only after a tick and a 9.5 clock advance, so A is gone before the
                        // script's later steps run.
                        m.Advance(9.5);
                        m.Leave(A);
                        return true;
                    };
                    m.Play(room, "RG A4 B- C- D-; CAND 1; F -; CS 1", o);
                    m.Unstall(A, B);
                    m.Unstall(A, C);
                    m.Unstall(A, D);
                    m.Play(room, "N 2");
                }

                /// <summary>
                /// Round one mirrors W69 with five seats: A gets order '1' and is in SkipEdge, and
                /// Z sits as keeper. After that round Z leaves and D is relaunched rather than
                /// rejoined, so D comes back only through the entry hook. B and C carry order '1'
                /// in the second round, and D leaves before the closing N 2 round.
                /// </summary>
                private static void W611(FfaNumberingRules.SittingModel.Model m)
                {
                    Room room = m.NewRoom("ffa_2");
                    Seat Z = m.NewSeat("Z");
                    Seat A = m.NewSeat("A");
                    Seat B = m.NewSeat("B");
                    Seat C = m.NewSeat("C");
                    Seat D = m.NewSeat("D");
                    m.JoinAll(room, Z, A, B, C, D);
                    Opts oG0 = With(A, '1');
                    oG0.SkipEdge.Add(A);
                    m.Play(room, "RG Z1 A- B1 C1 D1; F A-; CAND A-", oG0);
                    m.Leave(Z);
                    // D is relaunched here but does not join again until the Entries hook runs at
                    // k 1.
                    m.Relaunch(D);
                    Opts opts = new Opts();
                    opts.Order[B] = '1';
                    opts.Order[C] = '1';
                    // Order inside the hook: D rejoins with refuseStage first, then A enters and one
                    // tick passes. B, C and D are started as seats before any of them enters.
                    opts.Entries = (k) =>
                    {
                        if (k != 1)
                            return false;
                        m.Join(D, room, "ready", refuseStage: true);
                        m.Enter(A);
                        m.Tick();
                        m.StartSeat(B);
                        m.StartSeat(C);
                        m.StartSeat(D);
                        m.Enter(B);
                        m.Enter(C);
                        m.Enter(D);
                        return true;
                    };
                    m.Play(room, "G A1 B0 C0 D0; RG A- B2 C2 D-; CAND 1; F -; CS A1 B2 C2 D1; XG 1", opts);
                    m.Leave(D);
                    m.Play(room, "N 2");
                }

                /// <summary>
                /// RefusedD is called with the room and all four seats before any hook is set up,
                /// and then one Play runs with two hooks. AfterPoint stalls C and D against B at k
                /// 2. At k 3 it makes A leave and sets B's GameNumber to 3 directly. Entries acts
                /// only at k 4 and returns false for every other step.
                /// </summary>
                private static void W612(FfaNumberingRules.SittingModel.Model m)
                {
                    Room room = m.NewRoom("ffa_2");
                    Seat[] p = m.Abcd();
                    Seat A = p[0], B = p[1], C = p[2], D = p[3];
                    RefusedD(m, room, p);
                    Opts p2B = new Opts();
                    p2B.AfterPoint = (k) =>
                    {
                        if (k == 2)
                        {
                            m.Stall(C, B);
                            m.Stall(D, B);
                        }
                        if (k == 3)
                        {
                            m.Leave(A);
                            // GameNumber is assigned on the seat object itself at point 3, the
                            // step before the entry hook acts at k 4.
                            B.GameNumber = 3;
                        }
                    };
                    p2B.Entries = (k) =>
                    {
                        if (k != 4)
                            return false;
                        m.Enter(B);
                        // Both stalls stay in force until B has entered, and they are lifted
                        // before C and D enter. Reordering these calls changes which seats are
                        // still stalled at B's entry.
                        m.Unstall(C, B);
                        m.Unstall(D, B);
                        m.Enter(C);
                        m.Enter(D);
                        return true;
                    };
                    m.Play(room, "G 0; F B4 C4 D4", p2B);
                    m.StartOnly(room, null);
                }

                /// <summary>
                /// A and B join as ready and C joins with refuseStage. After a 1.0 advance a Games
                /// call with count 3 and script G 0 runs, then Inject(C, 4, 4) is applied. The next
                /// round's CS entry lists C with a different value from A and B, and a StartOnly
                /// with G 0 closes the scenario.
                /// </summary>
                private static void W613(FfaNumberingRules.SittingModel.Model m)
                {
                    Room room = m.NewRoom("ffa_2");
                    Seat A = m.NewSeat("A");
                    Seat B = m.NewSeat("B");
                    Seat C = m.NewSeat("C");
                    m.Join(A, room, "ready");
                    m.Join(B, room, "ready");
                    m.Join(C, room, "ready", refuseStage: true);
                    m.Advance(1.0);
                    // Inject is called only after this Games call, so the injected values for C
                    // land after those rounds rather than before them.
                    m.Games(room, 3, "G 0");
                    m.Inject(C, 4, 4);
                    m.Play(room, "G 0; F 4; CS A4 B4 C5");
                    m.StartOnly(room, "G 0");
                }

                /// <summary>
                /// Seats the four Abcd seats through S0. In the following Play, AfterEntries stalls
                /// A against C at k 2 and lifts the stall at k 3, so the stall spans from step 2's
                /// entries to step 3's. Both the Play and the StartOnly get a null script.
                /// </summary>
                private static void W614(FfaNumberingRules.SittingModel.Model m)
                {
                    Room room = m.NewRoom("ffa_2");
                    Seat[] p = m.Abcd();
                    Seat A = p[0];
                    Seat C = p[2];
                    m.S0(room, null, p);
                    Opts oD = new Opts();
                    oD.AfterEntries = (k) =>
                    {
                        if (k == 2)
                            m.Stall(A, C);
                        if (k == 3)
                            m.Unstall(A, C);
                    };
                    m.Play(room, null, oD);
                    m.StartOnly(room, null);
                }

                /// <summary>
                /// Creates a spectator seat S, and WithKeeper seats the four Abcd seats with S,
                /// false and no script. A is stalled against B before the round, C carries order
                /// '1', and A leaves after entries at k 3. The final Unstall of A and B comes after
                /// that Play, before the G 0; N 2 round.
                /// </summary>
                private static void W615(FfaNumberingRules.SittingModel.Model m)
                {
                    Room room = m.NewRoom("ffa_2");
                    Seat[] p = m.Abcd();
                    Seat S = m.NewSeat("S");
                    S.Spectator = true;
                    Seat A = p[0], B = p[1], C = p[2], D = p[3];
                    WithKeeper(m, room, p, S, false, null);
                    // A, B and C leave and rejoin, while D is relaunched instead. D rejoins with
                    // refuseStage only inside the entry hook.
                    foreach (Seat ca in new Seat[] { A, B, C })
                    {
                        m.Leave(ca);
                        m.Join(ca, room, "ready");
                    }
                    m.Relaunch(D);
                    m.Advance(1.0);
                    m.Stall(A, B);
                    Opts o = new Opts();
                    o.Order[C] = '1';
                    o.Entries = (k) =>
                    {
                        if (k != 1)
                            return false;
                        m.Join(D, room, "ready", refuseStage: true);
                        m.Enter(A);
                        m.Tick();
                        m.StartSeat(C);
                        m.StartSeat(D);
                        m.Enter(B);
                        m.Enter(C);
                        m.Enter(D);
                        return true;
                    };
                    // At cycle 1 the A/B stall is released for one 1.0 clock advance and then
                    // restored. It is therefore still in force for the rest of the Play and is
                    // cleared for good only after it.
                    o.AfterCycle = (k) =>
                    {
                        if (k != 1)
                            return;
                        m.Unstall(A, B);
                        m.Advance(1.0);
                        m.Stall(A, B);
                    };
                    // A's leave at step 3 falls after the cycle-1 toggle of the A/B stall and
                    // before the Unstall that follows the Play.
                    o.AfterEntries = (k) =>
                    {
                        if (k == 3)
                            m.Leave(A);
                    };
                    m.Play(room, "G B1 C0 D0; RG -; CAND 1; F -; CS 1; XG 1", o);
                    m.Unstall(A, B);
                    m.Play(room, "G 0; N 2");
                }

                /// <summary>
                /// Only B (p[1]) is marked Current before the four seats are seated with script G
                /// 0. No further round is played.
                /// </summary>
                private static void W71(FfaNumberingRules.SittingModel.Model m)
                {
                    Room room = m.NewRoom("ffa_2");
                    Seat[] p = m.Abcd();
                    p[1].Current = true;
                    m.S0(room, "G 0", p);
                }

                /// <summary>
                /// B and C are marked Current and seated with G 0, and then both get GameNumber 4
                /// directly before the next Play. That Play's CS entry lists B and C with 5 while A
                /// and D show 4.
                /// </summary>
                private static void W72(FfaNumberingRules.SittingModel.Model m)
                {
                    Room room = m.NewRoom("ffa_2");
                    Seat[] p = m.Abcd();
                    p[1].Current = true;
                    p[2].Current = true;
                    m.S0(room, "G 0", p);
                    p[1].GameNumber = 4;
                    p[2].GameNumber = 4;
                    m.Play(room, "G 0; F 4; CAND 4; CS A4 B5 C5 D4");
                    m.StartOnly(room, null);
                }

                /// <summary>
                /// A fifth seat N with NoMod set is seated alongside the four Abcd seats in one S0
                /// call with G 0.
                /// </summary>
                private static void W73(FfaNumberingRules.SittingModel.Model m)
                {
                    Room room = m.NewRoom("ffa_2");
                    Seat[] p = m.Abcd();
                    Seat N = m.NewSeat("N");
                    N.NoMod = true;
                    m.S0(room, "G 0", new Seat[] { p[0], p[1], p[2], p[3], N });
                }

                /// <summary>
                /// W74 runs the shared builder with allOlder false, so only Z is Current. W74t
                /// passes true, which also marks X, P and Q Current.
                /// </summary>
                private static void W74(FfaNumberingRules.SittingModel.Model m) { W74Room(m, false); }

                private static void W74t(FfaNumberingRules.SittingModel.Model m) { W74Room(m, true); }

                /// <summary>
                /// Z is always Current, while X, P and Q follow allOlder. Inherited loads four
                /// REPLAY lines before S0 seats the room. Z, P and Q then get GameNumber 1, and P
                /// and Q also get LocalGameSeq 1, before three scripted rounds. X is the one seat
                /// left without these assignments. Z leaves after the third round.
                /// </summary>
                private static void W74Room(FfaNumberingRules.SittingModel.Model m, bool allOlder)
                {
                    Room room = m.NewRoom("ffa_2");
                    Seat Z = m.NewSeat("Z", "1000");
                    Seat X = m.NewSeat("X");
                    Seat P = m.NewSeat("P");
                    Seat Q = m.NewSeat("Q");
                    Z.Current = true;
                    X.Current = allOlder;
                    P.Current = allOlder;
                    Q.Current = allOlder;
                    m.Inherited("REPLAY Z adopted 3:4 at g4.1 from picks written at g3.4", "REPLAY Z applied 3:4 at g4.1, written at g3.4", "REPLAY P applied 3:4 at g4.1, written at g3.4", "REPLAY Q applied 3:4 at g4.1, written at g3.4");
                    m.S0(room, "G 0", new Seat[] { Z, X, P, Q });
                    Z.GameNumber = 1;
                    P.GameNumber = 1;
                    P.LocalGameSeq = 1;
                    Q.GameNumber = 1;
                    Q.LocalGameSeq = 1;
                    m.Play(room, "G 0; RG 4; F 3; CAND 3; CS Z2 X4 P2 Q2");
                    m.Play(room, "G 0; RG 4; F 4; CAND 4; CS Z4 X5 P4 Q4");
                    m.Play(room, "G 0; RG 5; F 5; CAND 5; CS Z5 X6 P5 Q5");
                    m.Leave(Z);
                    Opts o = new Opts();
                    o.AfterCycle = (k) =>
                    {
                        if (k == 2)
                            m.Leave(P);
                    };
                    // P leaves after cycle 2 of this round. The allOlder branch scripts start with
                    // G 0, add a CS entry for Q, and run one number higher than the false branch:
                    // N 7 then N 8, against N 6 then N 7.
                    m.Play(room, allOlder ? "G 0; N 7; CS Q6" : "N 6", o);
                    m.Play(room, allOlder ? "G 0; N 8; CS Q7" : "N 7");
                }

                /// <summary>
                /// Z is Current and S is a spectator, and WithKeeper seats A, B, C and Z with S and
                /// G 0. All four then leave and rejoin as ready and the clock advances 1.0. In the
                /// next round the RG and F lists give A, B and C a dash and Z the number 1,
                /// followed by a G 0; N 2 round.
                /// </summary>
                private static void W75(FfaNumberingRules.SittingModel.Model m)
                {
                    Room room = m.NewRoom("ffa_2");
                    Seat A = m.NewSeat("A");
                    Seat B = m.NewSeat("B");
                    Seat C = m.NewSeat("C");
                    Seat Z = m.NewSeat("Z");
                    Seat Spect = m.NewSeat("S");
                    Z.Current = true;
                    Spect.Spectator = true;
                    Seat[] Full = new Seat[] { A, B, C, Z };
                    WithKeeper(m, room, Full, Spect, false, "G 0");
                    foreach (Seat s in Full)
                    {
                        m.Leave(s);
                        m.Join(s, room, "ready");
                    }
                    m.Advance(1.0);
                    m.Play(room, "G 0; RG A- B- C-; F A- B- C- Z1; CAND 1; CS 1");
                    m.Play(room, "G 0; N 2");
                }

                /// <summary>
                /// All four Abcd seats join, and only B (p[1]) refuses the stage. After a 1.0
                /// advance, a Games call with count 3 and script G 0 runs.
                /// </summary>
                private static void W76(FfaNumberingRules.SittingModel.Model m)
                {
                    Room room = m.NewRoom("ffa_2");
                    Seat[] p = m.Abcd();
                    m.Join(p[0], room, "ready");
                    m.Join(p[1], room, "ready", refuseStage: true);
                    m.Join(p[2], room, "ready");
                    m.Join(p[3], room, "ready");
                    m.Advance(1.0);
                    m.Games(room, 3, "G 0");
                }

                /// <summary>
                /// Same flow as W76, except that D is the seat joining with refuseStage.
                /// FoughtElsewhere is called for D with ffa_1, 2 and false before anyone joins.
                /// </summary>
                private static void W77(FfaNumberingRules.SittingModel.Model m)
                {
                    Room room = m.NewRoom("ffa_2");
                    Seat[] p = m.Abcd();
                    m.FoughtElsewhere(p[3], "ffa_1", 2, false);
                    m.Join(p[0], room, "ready");
                    m.Join(p[1], room, "ready");
                    m.Join(p[2], room, "ready");
                    m.Join(p[3], room, "ready", refuseStage: true);
                    m.Advance(1.0);
                    m.Games(room, 3, "G 0");
                }

                /// <summary>
                /// B is Current and the four seats are seated with G 0. In the next Play, C leaves
                /// after cycle 2 and rejoins as pending after cycle 3. The F list gives C a dash,
                /// and the round after passes With(p[2], '1') for C before a closing StartOnly.
                /// </summary>
                private static void W78(FfaNumberingRules.SittingModel.Model m)
                {
                    Room room = m.NewRoom("ffa_2");
                    Seat[] p = m.Abcd();
                    p[1].Current = true; m.S0(room, "G 0", p);
                    Opts o = new Opts();
                    o.AfterCycle = (k) =>
                    {
                        if (k == 2) { m.Leave(p[2]); }
                        else if (k == 3) { m.Join(p[2], room, "pending"); }
                    };
                    o.Entries = (k) =>
                    {
                        // Only step 4 is customised. C, the seat that rejoined as pending, enters
                        // first, then A, and after a tick B and D enter.
                        if (k != 4) { return false; }
                        m.Enter(p[2]); m.Enter(p[0]); m.Tick();
                        m.Enter(p[1]); m.Enter(p[3]);
                        return true;
                    };
                    m.Play(room, "G 0; F A4 B4 C- D4; CS 4", o);
                    m.Play(room, "G 0; RG A5 C- D5; F 5; CS 5", With(p[2], '1'));
                    m.StartOnly(room, "G 0");
                }

                /// <summary>
                /// W79 delegates with allOlder false and loads no replay lines. W79t loads three
                /// REPLAY lines through Inherited first and then delegates with true.
                /// </summary>
                private static void W79(FfaNumberingRules.SittingModel.Model m) { W79Room(m, false); }

                private static void W79t(FfaNumberingRules.SittingModel.Model m)
                {
                    m.Inherited("REPLAY Z adopted 3:4 at g4.1 from picks written at g3.4", "REPLAY Z applied 3:4 at g4.1, written at g3.4", "REPLAY Z adopted 4:1 at g4.2 from picks written at g4.1");
                    W79Room(m, true);
                }

                /// <summary>
                /// Z is always Current, while P and Q follow allOlder. After two G 0 rounds, a
                /// third round stalls P and Q against Z after cycle 4. X then leaves and Z gets
                /// Inject(1, 1). The next round's script lists P and Q with 4 and Z with 2, and
                /// StartOnly then names N 5.
                /// </summary>
                private static void W79Room(FfaNumberingRules.SittingModel.Model m, bool allOlder)
                {
                    Room room = m.NewRoom("ffa_2");
                    Seat X = m.NewSeat("X");
                    Seat Z = m.NewSeat("Z");
                    Seat P = m.NewSeat("P");
                    Seat Q = m.NewSeat("Q");
                    Z.Current = true;
                    P.Current = allOlder;
                    Q.Current = allOlder;
                    m.JoinAll(room, X, Z, P, Q);
                    m.Play(room, "G 0");
                    m.Play(room, "G 0");
                    Opts o = new Opts();
                    o.AfterCycle = (k) =>
                    {
                        if (k == 4)
                        {
                            m.Stall(P, Z);
                            m.Stall(Q, Z);
                        }
                    };
                    m.Play(room, "G 0", o);
                    m.Leave(X);
                    // Inject runs while P and Q are still stalled against Z. Those stalls are
                    // released only in the next Play's AfterEntries at k 1.
                    m.Inject(Z, 1, 1);
                    Opts o2 = new Opts();
                    o2.AfterEntries = (k) =>
                    {
                        if (k != 1)
                            return;
                        m.Unstall(P, Z);
                        m.Unstall(Q, Z);
                    };
                    m.Play(room, "G 0; N 4; RG P4 Q4; F 4; CS Z2 P4 Q4", o2);
                    m.StartOnly(room, "G 0; N 5");
                }

                /// <summary>
                /// A, Z and P are seated with only Z Current, and A receives Inject(2, 2). A then
                /// leaves after the first result of the next round, whose F list names only Z and
                /// P.
                /// </summary>
                private static void W710(FfaNumberingRules.SittingModel.Model m)
                {
                    Room room = m.NewRoom("ffa_2");
                    Seat A = m.NewSeat("A");
                    Seat Z = m.NewSeat("Z");
                    Seat P = m.NewSeat("P");
                    Z.Current = true;
                    m.S0(room, "G 0", new Seat[] { A, Z, P });
                    m.Inject(A, 2, 2);
                    Opts o = new Opts();
                    o.AfterResult = (k) => { if (k == 1) { m.Leave(A); } };
                    m.Play(room, "G 0; F Z4 P4", o);
                    m.StartOnly(room, "G 0");
                }

                private static void W710Replay(FfaNumberingRules.SittingModel.Model m)
                {
                    m.Inherited("REPLAY A adopted 3:4 at g4.1 from picks written at g3.4", "REPLAY A applied 3:4 at g4.1, written at g3.4", "REPLAY A adopted 4:1 at g4.2 from picks written at g4.1");
                }

                /// <summary>
                /// Same steps as W710, but DeckOnly is set and the replay lines are loaded before
                /// the room exists. All three seats, A included, are Current.
                /// </summary>
                private static void W710t(FfaNumberingRules.SittingModel.Model m)
                {
                    m.DeckOnly = true;
                    W710Replay(m);
                    Room room = m.NewRoom("ffa_2");
                    Seat A = m.NewSeat("A");
                    Seat Z = m.NewSeat("Z");
                    Seat P = m.NewSeat("P");
                    A.Current = true;
                    Z.Current = true;
                    P.Current = true;
                    m.S0(room, "G 0", new Seat[] { A, Z, P });
                    m.Inject(A, 2, 2);
                    Opts o = new Opts();
                    o.AfterResult = (k) => { if (k == 1) { m.Leave(A); } };
                    m.Play(room, "G 0; F Z4 P4", o);
                    m.StartOnly(room, "G 0");
                }

                /// <summary>
                /// Like W710 without Inject. A leaves after the first entries rather than after a
                /// result, and P's pick is made in that same hook.
                /// </summary>
                private static void W711(FfaNumberingRules.SittingModel.Model m)
                {
                    Room room = m.NewRoom("ffa_2");
                    Seat A = m.NewSeat("A");
                    Seat Z = m.NewSeat("Z");
                    Seat P = m.NewSeat("P");
                    Z.Current = true;
                    m.S0(room, "G 0", new Seat[] { A, Z, P });
                    Opts o = new Opts();
                    o.AfterEntries = (k) =>
                    {
                        if (k != 1)
                            return;
                        m.Leave(A);
                        m.Pick(P);
                    };
                    // HoldPick on P comes before the Play, and the matching Pick(P) runs inside
                    // the k 1 hook right after A leaves.
                    m.HoldPick(P);
                    m.Play(room, "G 0; F Z4 P4", o);
                    m.StartOnly(room, "G 0");
                }

                /// <summary>
                /// Sets DeckOnly and RequireBridge on the model and returns the same instance. The
                /// W8x scenarios call it first, before NewRoom, and ignore the return value.
                /// </summary>
                private static FfaNumberingRules.SittingModel.Model Bridge(FfaNumberingRules.SittingModel.Model m)
                {
                    m.DeckOnly = true;
                    m.RequireBridge = true;
                    return m;
                }

                /// <summary>
                /// In bridge mode, Z and O are Current and A and P are not. The four seats are
                /// seated with G 0 and nothing more runs.
                /// </summary>
                private static void W81(FfaNumberingRules.SittingModel.Model m)
                {
                    Bridge(m);
                    Room room = m.NewRoom("ffa_2");
                    Seat Z = m.NewSeat("Z");
                    Seat A = m.NewSeat("A");
                    Seat P = m.NewSeat("P");
                    Seat O = m.NewSeat("O");
                    Z.Current = true;
                    O.Current = true;
                    m.S0(room, "G 0", new Seat[] { Z, A, P, O });
                }

                /// <summary>
                /// A heads the seat list and leaves after the first result of the first round, and
                /// a second G 0 round follows.
                /// </summary>
                private static void W82(FfaNumberingRules.SittingModel.Model m)
                {
                    Bridge(m);
                    Room room = m.NewRoom("ffa_2");
                    Seat A = m.NewSeat("A");
                    Seat Z = m.NewSeat("Z");
                    Seat P = m.NewSeat("P");
                    Seat O = m.NewSeat("O");
                    Z.Current = true;
                    O.Current = true;
                    m.S0(room, "G 0", new Seat[] { A, Z, P, O });
                    Opts o = new Opts();
                    o.AfterResult = (k) => { if (k == 1) { m.Leave(A); } };
                    m.Play(room, "G 0", o);
                    m.Play(room, "G 0");
                }

                /// <summary>
                /// Same seating as W81, but Z leaves after the first entries of the first round.
                /// </summary>
                private static void W83(FfaNumberingRules.SittingModel.Model m)
                {
                    Bridge(m);
                    Room room = m.NewRoom("ffa_2");
                    Seat Z = m.NewSeat("Z");
                    Seat A = m.NewSeat("A");
                    Seat P = m.NewSeat("P");
                    Seat O = m.NewSeat("O");
                    Z.Current = true;
                    O.Current = true;
                    m.S0(room, "G 0", new Seat[] { Z, A, P, O });
                    Opts o = new Opts();
                    o.AfterEntries = (k) => { if (k == 1) { m.Leave(Z); } };
                    m.Play(room, "G 0", o);
                    m.Play(room, "G 0");
                }

                /// <summary>
                /// Same seating as W83, but Z leaves after the first result instead of after
                /// entries.
                /// </summary>
                private static void W84(FfaNumberingRules.SittingModel.Model m)
                {
                    Bridge(m);
                    Room room = m.NewRoom("ffa_2");
                    Seat Z = m.NewSeat("Z");
                    Seat A = m.NewSeat("A");
                    Seat P = m.NewSeat("P");
                    Seat O = m.NewSeat("O");
                    Z.Current = true;
                    O.Current = true;
                    m.S0(room, "G 0", new Seat[] { Z, A, P, O });
                    Opts o = new Opts();
                    o.AfterResult = (k) => { if (k == 1) { m.Leave(Z); } };
                    m.Play(room, "G 0", o);
                    m.Play(room, "G 0");
                }

                /// <summary>
                /// No Z seat here: only O is Current, and A leaves after the first result.
                /// </summary>
                private static void W85(FfaNumberingRules.SittingModel.Model m)
                {
                    Bridge(m);
                    Room room = m.NewRoom("ffa_2");
                    Seat A = m.NewSeat("A");
                    Seat B = m.NewSeat("B");
                    Seat O = m.NewSeat("O");
                    Seat P = m.NewSeat("P");
                    O.Current = true;
                    m.S0(room, "G 0", new Seat[] { A, B, O, P });
                    Opts o = new Opts();
                    o.AfterResult = (k) => { if (k == 1) { m.Leave(A); } };
                    m.Play(room, "G 0", o);
                    m.Play(room, "G 0");
                }

                /// <summary>
                /// Five seats with Z and O Current, and A leaves after the first entries of the
                /// first round.
                /// </summary>
                private static void W86(FfaNumberingRules.SittingModel.Model m)
                {
                    Bridge(m);
                    Room room = m.NewRoom("ffa_2");
                    Seat A = m.NewSeat("A");
                    Seat Z = m.NewSeat("Z");
                    Seat B = m.NewSeat("B");
                    Seat P = m.NewSeat("P");
                    Seat O = m.NewSeat("O");
                    Z.Current = true;
                    O.Current = true;
                    m.S0(room, "G 0", new Seat[] { A, Z, B, P, O });
                    Opts o = new Opts();
                    o.AfterEntries = (k) => { if (k == 1) { m.Leave(A); } };
                    m.Play(room, "G 0", o);
                    m.Play(room, "G 0");
                }
            }
        }
    }
}
