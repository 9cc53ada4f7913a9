using System;

namespace CompetitiveRounds
{
    internal static partial class FfaNumberingRules
    {
        internal static partial class SittingModel
        {
            private static partial class Walks
            {
                /// <summary>
                /// Registers every walk with the SelfTestResult in a fixed sequence. Walks passed
                /// to Ordered take a Model and an order char. Walks passed to Case take only a
                /// Model, so any walk that needs a char, flag or variant number is wrapped in a
                /// lambda that fixes it. The D12 entries ending in "o" rerun the W7 walks through
                /// Om.
                /// </summary>
                internal static void Run(SelfTestResult r)
                {
                    Ordered(r, "walk-D3 W3.1", W31);
                    Ordered(r, "walk-D3 W3.2", W32);
                    Case(r, "walk-D3 W3.2m", W32m);
                    Ordered(r, "walk-D3 W3.3", W33);
                    Ordered(r, "walk-D3 W3.4", W34);
                    Ordered(r, "walk-D4 W4.1", W41);
                    Ordered(r, "walk-D4 W4.2", W42);
                    Case(r, "walk-D4 W4.3", W43);
                    Ordered(r, "walk-D4 W4.4", W41);
                    Case(r, "walk-D5 W5.1", W51);
                    Ordered(r, "walk-D5 W5.2", W52);
                    Case(r, "walk-D5 W5.2m", W52m);
                    // The same W52xf walk runs twice. With false, S has no earlier fight. With
                    // true, S first gets a FoughtElsewhere record in "ffa_1".
                    Case(r, "walk-D5 W5.2x", m => W52xf(m, false));
                    Case(r, "walk-D5 W5.2f", m => W52xf(m, true));
                    Ordered(r, "walk-D5 W5.3", W53);
                    Ordered(r, "walk-D5 W5.4", W54);
                    Ordered(r, "walk-D6 W6.1", W61);
                    Case(r, "walk-D6 W6.2", W62);
                    // The q label passes noQuorum = false and the n label passes true. That flag
                    // chooses both the spec and whether C and D get stalled.
                    Case(r, "walk-D6 W6.3q", m => W63(m, false));
                    Case(r, "walk-D6 W6.3n", m => W63(m, true));
                    Case(r, "walk-D6 W6.4", W64);
                    Ordered(r, "walk-D6 W6.5", W65);
                    // Variant 0 is the only W66 form that takes the order char from Ordered. The s
                    // and a forms pin it to '3' and pick variant 1 or 2.
                    Ordered(r, "walk-D6 W6.6", (m, o) => W66(m, o, 0));
                    Case(r, "walk-D6 W6.6s", m => W66(m, '3', 1));
                    Ordered(r, "walk-D6 W6.7", W67);
                    Case(r, "walk-D6 W6.7a", m => W66(m, '3', 2));
                    // The d label runs W68 with delayed = true. In that form the departure happens
                    // during the entry hook instead of after cycle 2.
                    Case(r, "walk-D6 W6.8", m => W68(m, false));
                    Case(r, "walk-D6 W6.8d", m => W68(m, true));
                    Ordered(r, "walk-D6 W6.9", (m, o) => W69(m, o, false));
                    Case(r, "walk-D6 W6.9p", m => W69(m, '1', true));
                    Case(r, "walk-D6 W6.10", W610);
                    Case(r, "walk-D6 W6.11", W611);
                    Case(r, "walk-D6 W6.12", W612);
                    Case(r, "walk-D6 W6.13", W613);
                    Case(r, "walk-D6 W6.14", W614);
                    Case(r, "walk-D6 W6.15", W615);
                    Case(r, "walk-D12 W7.1", W71);
                    Case(r, "walk-D12 W7.2", W72);
                    Case(r, "walk-D12 W7.3", W73);
                    Case(r, "walk-D12 W7.4", W74);
                    Case(r, "walk-D12 W7.4t", W74t);
                    Case(r, "walk-D12 W7.5", W75);
                    Case(r, "walk-D12 W7.6", W76);
                    Case(r, "walk-D12 W7.7", W77);
                    Case(r, "walk-D12 W7.8", W78);
                    Case(r, "walk-D12 W7.9", W79);
                    Case(r, "walk-D12 W7.9t", W79t);
                    Case(r, "walk-D12 W7.10", W710);
                    Case(r, "walk-D12 W7.11", W711);
                    Case(r, "walk-D12 W7.1o", Om(W71));
                    Case(r, "walk-D12 W7.2o", Om(W72));
                    Case(r, "walk-D12 W7.3o", Om(W73));
                    Case(r, "walk-D12 W7.4o", Om(W74));
                    Case(r, "walk-D12 W7.5o", Om(W75));
                    Case(r, "walk-D12 W7.6o", Om(W76));
                    Case(r, "walk-D12 W7.7o", Om(W77));
                    Case(r, "walk-D12 W7.8o", Om(W78));
                    Case(r, "walk-D12 W7.9o", Om(W79));
                    // W710Replay runs first on the model before Om turns on its two flags. W710
                    // then runs on that same model, so the replay's state carries into the
                    // old-master run.
                    Case(r, "walk-D12 W7.10o", m => { W710Replay(m); Om(W710)(m); });
                    Case(r, "walk-D12 W7.10ot", W710t);
                    Case(r, "walk-D12 W7.11o", Om(W711));
                    Case(r, "walk-D8 W8.1", W81);
                    Case(r, "walk-D8 W8.2", W82);
                    Case(r, "walk-D8 W8.3", W83);
                    Case(r, "walk-D8 W8.4", W84);
                    Case(r, "walk-D8 W8.5", W85);
                    Case(r, "walk-D8 W8.6", W86);
                }
                /// <summary>
                /// Wraps a walk so that OldMasterMode and DeckOnly are set on the model before the
                /// walk's first step. Room creation and seating inside the walk therefore already
                /// see both flags.
                /// </summary>
                private static Action<Model> Om(Action<Model> walk)
                {
                    return m => { m.OldMasterMode = true; m.DeckOnly = true; walk(m); };
                }
                private static void W31(Model m, char ord)
                {
                    // C (s[2]) is relaunched after S0 has seated all four seats. It then rejoins
                    // as "ready" before the only play, whose Opts come from With for C and the
                    // order char.
                    var r = m.NewRoom("ffa_2"); var s = m.Abcd();
                    m.S0(r, null, s);
                    m.Relaunch(s[2]);
                    m.Join(s[2], r, "ready");
                    m.Play(r, "RG A4 B4 C- D4", With(s[2], ord));
                    m.StartOnly(r, null);
                }
                private static void W32(Model m, char ord)
                {
                    // Unlike W31, the relaunch of C happens inside the first Play, through its
                    // AfterEntries hook. The rejoin waits until that play returns.
                    var r = m.NewRoom("ffa_2"); var s = m.Abcd(); var C = s[2];
                    m.S0(r, null, s);
                    var o = new Opts();
                    // The hook runs for each value of c it is given, but acts only when c is 2, so
                    // C is relaunched once.
                    o.AfterEntries = c => { if (c == 2) m.Relaunch(C); };
                    m.Play(r, null, o);
                    m.Join(C, r, "ready");
                    m.Play(r, "RG A5 B5 C- D5", With(C, ord));
                    m.StartOnly(r, null);
                }
                private static void W32m(Model m)
                {
                    var r = m.NewRoom("ffa_2"); var s = m.Abcd(); var C = s[2];
                    m.S0(r, null, s);
                    var o = new Opts();
                    o.AfterEntries = c => { if (c == 2) m.Relaunch(C); };
                    // Both the relaunch (AfterEntries at 2) and the rejoin (AfterCycle at 2)
                    // happen within the first play. The second play then fixes C's order to '1'
                    // instead of taking it from Ordered.
                    o.AfterCycle = c => { if (c == 2) m.Join(C, r, "ready"); };
                    m.Play(r, "F A4 B4 C- D4", o);
                    m.Play(r, "RG A5 B5 C- D5", With(C, '1'));
                    m.StartOnly(r, null);
                }
                private static void W33(Model m, char ord)
                {
                    var r = m.NewRoom("ffa_2");
                    var A = m.NewSeat("A"); var B = m.NewSeat("B");
                    // C is the only seat created here with a second argument, "1000". A, B and D
                    // use the one-argument form.
                    var C = m.NewSeat("C", "1000"); var D = m.NewSeat("D");
                    m.S0(r, null, A, B, C, D);
                    // LostReport names C for the first play only. The relaunch and rejoin of C
                    // come after that play returns.
                    var o = new Opts(); o.LostReport = C;
                    m.Play(r, null, o);
                    m.Relaunch(C);
                    m.Join(C, r, "ready");
                    m.Play(r, "RG A5 B5 C- D5", With(C, ord));
                    m.StartOnly(r, null);
                }
                private static void W34(Model m, char ord)
                {
                    var r = m.NewRoom("ffa_2"); var s = m.Abcd(); var A = s[0];
                    m.S0(r, null, s);
                    var o = new Opts();
                    // Here it is A, not C, that is relaunched, at cycle 2 of the first play. The
                    // first spec lists only B, C and D, and A rejoins between the two plays.
                    o.AfterCycle = c => { if (c == 2) m.Relaunch(A); };
                    m.Play(r, "F B4 C4 D4", o);
                    m.Join(A, r, "ready");
                    m.Play(r, "RG A- B5 C5 D5", With(A, ord));
                    m.StartOnly(r, null);
                }
                private static void W41(Model m, char ord)
                {
                    var r = m.NewRoom("ffa_2"); var s = m.Abcd(); var C = s[2];
                    m.S0(r, null, s);
                    // Leave takes the place of Relaunch used in W31. The rest of the sequence is
                    // the same: rejoin ready, then one play with C's order.
                    m.Leave(C);
                    m.Join(C, r, "ready");
                    m.Play(r, "RG A4 B4 C- D4", With(C, ord));
                    m.StartOnly(r, null);
                }
                private static void W42(Model m, char ord)
                {
                    var r = m.NewRoom("ffa_2"); var s = m.Abcd(); var C = s[2];
                    m.S0(r, null, s);
                    m.Leave(C);
                    var o = new Opts();
                    // C rejoins at cycle 1 of the first play, which is earlier than W32m's cycle
                    // 2. The second play then uses the order passed in.
                    o.AfterCycle = c => { if (c == 1) m.Join(C, r, "ready"); };
                    m.Play(r, "F A4 B4 C- D4", o);
                    m.Play(r, "RG A5 B5 C- D5", With(C, ord));
                    m.StartOnly(r, null);
                }
                private static void W43(Model m)
                {
                    var r = m.NewRoom("ffa_2"); var s = m.Abcd();
                    // Seats join through JoinAll instead of S0, and the order char '1' applies to
                    // B, whose slot in the spec is "B-".
                    m.JoinAll(r, s);
                    m.Play(r, "RG A1 B- C1 D1", With(s[1], '1'));
                    m.StartOnly(r, null);
                }
                /// <summary>
                /// Runs three plays with the same spec. Only the middle play carries Opts. At its
                /// cycle 1 it joins S as "spectator" and passes refuse through to Join. The first
                /// and third plays get null Opts. Every caller shown passes a null spec.
                /// </summary>
                private static void WithKeeper(Model m, Room r, Seat[] s, Seat S,
                    bool refuse, string spec)
                {
                    m.JoinAll(r, s);
                    m.Play(r, spec, null);
                    var o = new Opts();
                    o.AfterCycle = c => { if (c == 1) m.Join(S, r, "spectator", refuse); };
                    m.Play(r, spec, o);
                    m.Play(r, spec, null);
                }
                private static void W51(Model m)
                {
                    var r = m.NewRoom("ffa_2"); var s = m.Abcd(); var S = m.NewSeat("S");
                    // Spectator is set on S before WithKeeper, so S already carries the flag when
                    // the middle play joins it.
                    S.Spectator = true;
                    WithKeeper(m, r, s, S, false, null);
                }
                private static void W52(Model m, char ord)
                {
                    var r = m.NewRoom("ffa_2"); var s = m.Abcd(); var S = m.NewSeat("S");
                    S.Spectator = true;
                    WithKeeper(m, r, s, S, false, null);
                    // After the keeper sequence, S is promoted, and the next play orders S with
                    // the given char.
                    m.Promote(S);
                    m.Play(r, "RG A4 B4 C4 D4 S-", With(S, ord));
                    m.StartOnly(r, null);
                }
                private static void W52m(Model m)
                {
                    var r = m.NewRoom("ffa_2"); var s = m.Abcd(); var S = m.NewSeat("S");
                    // S gets a fight in "ffa_1" (6, false) before the spectator flag is set. The
                    // promotion then happens inside the first play, at cycle 1, instead of between
                    // plays.
                    m.FoughtElsewhere(S, "ffa_1", 6, false); S.Spectator = true;
                    WithKeeper(m, r, s, S, false, null);
                    var o = new Opts();
                    o.AfterCycle = c => { if (c == 1) m.Promote(S); };
                    m.Play(r, "F A4 B4 C4 D4 S-", o);
                    m.Play(r, "RG A5 B5 C5 D5 S-", With(S, '1'));
                    m.StartOnly(r, null);
                }
                private static void W52xf(Model m, bool foreign)
                {
                    var r = m.NewRoom("ffa_2"); var s = m.Abcd(); var S = m.NewSeat("S");
                    // Only the foreign form records the earlier fight, with 2 where W52m uses 6.
                    if (foreign) m.FoughtElsewhere(S, "ffa_1", 2, false);
                    S.Spectator = true;
                    // Here refuse is true, so the spectator join in the middle keeper play is made
                    // with refusal, unlike W51 and W52.
                    WithKeeper(m, r, s, S, true, null);
                    m.Promote(S);
                    // One play with a three-part, semicolon-separated spec orders S with '1',
                    // right after the promotion.
                    m.Play(r, "G 0; RG A4 B4 C4 D4 S-; CS A4 B4 C4 D4 S1", With(S, '1'));
                    m.StartOnly(r, null);
                }
                private static void W53(Model m, char ord)
                {
                    var r = m.NewRoom("ffa_2");
                    var A = m.NewSeat("A"); var B = m.NewSeat("B"); var D = m.NewSeat("D");
                    var X = m.NewSeat("X");
                    // X gets a fight in "ffa_1" with true as its last argument. S0 seats only A, B
                    // and D, so X enters this room only through the later Join.
                    m.FoughtElsewhere(X, "ffa_1", 6, true);
                    m.S0(r, null, A, B, D);
                    m.Join(X, r, "ready");
                    m.Play(r, "RG A4 B4 D4 X-", With(X, ord));
                    m.StartOnly(r, null);
                }
                private static void W54(Model m, char ord)
                {
                    var r = m.NewRoom("ffa_2");
                    var A = m.NewSeat("A"); var B = m.NewSeat("B"); var D = m.NewSeat("D");
                    var X = m.NewSeat("X");
                    m.FoughtElsewhere(X, "ffa_1", 6, true);
                    m.S0(r, null, A, B, D);
                    var o = new Opts();
                    // W54 differs from W53 only in timing: X joins at cycle 1 of the first play
                    // instead of before any play.
                    o.AfterCycle = c => { if (c == 1) m.Join(X, r, "ready"); };
                    m.Play(r, "F A4 B4 D4 X-", o);
                    m.Play(r, "RG A5 B5 D5 X-", With(X, ord));
                    m.StartOnly(r, null);
                }
                private static void W61(Model m, char ord)
                {
                    var r = m.NewRoom("ffa_2"); var s = m.Abcd(); var C = s[2];
                    m.S0(r, null, s);
                    var o = new Opts();
                    // One hook handles two steps: C leaves at cycle 2 and rejoins as "pending" at
                    // cycle 3. The else-if makes each step fire only on its own cycle.
                    o.AfterCycle = c =>
                    {
                        if (c == 2) m.Leave(C);
                        else if (c == 3) m.Join(C, r, "pending");
                    };
                    m.Play(r, "F A4 B4 C- D4", o);
                    m.Play(r, "RG A5 B5 C- D5", With(C, ord));
                    m.StartOnly(r, null);
                }
                private static void W62(Model m)
                {
                    var r = m.NewRoom("ffa_2"); var s = m.Abcd();
                    m.S0(r, null, s);
                    var o = new Opts();
                    // The hook returns false for every c except 4. At 4 it enters B, C and D, then
                    // has A leave, and returns true. That is why the spec lists only B, C and D.
                    o.Entries = c =>
                    {
                        if (c != 4) return false;
                        m.Enter(s[1]); m.Enter(s[2]); m.Enter(s[3]); m.Leave(s[0]); return true;
                    };
                    m.Play(r, "F B4 C4 D4", o);
                    m.StartOnly(r, null);
                }
                /// <summary>
                /// A, B and C join ready, while D joins with refuseStage set. The model advances by
                /// 1.0 before Games is called for three with "G 0". Both W63 and W64 start from
                /// this state.
                /// </summary>
                private static void RefusedD(Model m, Room r, Seat[] s)
                {
                    m.Join(s[0], r, "ready"); m.Join(s[1], r, "ready"); m.Join(s[2], r, "ready");
                    m.Join(s[3], r, "ready", refuseStage: true);
                    m.Advance(1.0);
                    m.Games(r, 3, "G 0");
                }
                private static void W63(Model m, bool noQuorum)
                {
                    var r = m.NewRoom("ffa_2"); var s = m.Abcd(); var A = s[0]; var B = s[1]; var D = s[3];
                    RefusedD(m, r, s);
                    var o = new Opts();
                    var C = s[2];
                    // AfterPoint is keyed by p. With noQuorum, C is stalled against B at point 1
                    // and D at point 2. In both forms, point 3 makes A leave and sets B's
                    // GameNumber to 3.
                    o.AfterPoint = p =>
                    {
                        if (noQuorum && p == 1) m.Stall(C, B);
                        if (noQuorum && p == 2) m.Stall(D, B);
                        if (p == 3) { m.Leave(A); B.GameNumber = 3; }
                    };
                    // Only the noQuorum form unstalls C and D from B, at cycle 4. The other form
                    // never stalls them.
                    if (noQuorum) o.AfterCycle = c => { if (c == 4) { m.Unstall(C, B); m.Unstall(D, B); } };
                    m.Play(r, noQuorum ? "G 0; F -; CAND 3" : "G 0; F B4 C4 D4", o);
                    m.StartOnly(r, null);
                }
                private static void W64(Model m)
                {
                    var r = m.NewRoom("ffa_2"); var s = m.Abcd(); var A = s[0]; var B = s[1]; var C = s[2]; var D = s[3];
                    RefusedD(m, r, s);
                    var o = new Opts();
                    // At point 3, A leaves, B's GameNumber becomes 5, and B's inbound side is
                    // stalled. The Entries hook at c == 4 enters C and B, ticks once, then enters
                    // D.
                    o.AfterPoint = p => { if (p == 3) { m.Leave(A); B.GameNumber = 5; m.StallInbound(B); } };
                    o.Entries = c => { if (c != 4) return false; m.Enter(C); m.Enter(B); m.Tick(); m.Enter(D); return true; };
                    m.Play(r, "G 0; F -; CAND 5", o);
                    // B's inbound stall is lifted only after the play returns, followed by a 1.0
                    // advance. StartOnly therefore runs after both.
                    m.UnstallInbound(B);
                    m.Advance(1.0);
                    m.StartOnly(r, null);
                }
                private static void W65(Model m, char ord)
                {
                    var r = m.NewRoom("ffa_2"); var s = m.Abcd(); var C = s[2];
                    m.S0(r, null, s);
                    m.Leave(C);
                    var o = new Opts();
                    // C leaves before the play starts, not at cycle 2 as in W61. Its pending
                    // rejoin still comes at cycle 3.
                    o.AfterCycle = c => { if (c == 3) m.Join(C, r, "pending"); };
                    m.Play(r, "F A4 B4 C- D4", o);
                    m.Play(r, "RG A5 B5 C- D5", With(C, ord));
                    m.StartOnly(r, null);
                }
                /// <summary>
                /// After the keeper sequence, every seat in s leaves and rejoins, then the model
                /// advances 1.0. Variant 2 uses FastLeave and a "pending" rejoin, while 0 and 1 use
                /// Leave and "ready". Variant 0 sets the order char for B, C and D but not A.
                /// Variant 1 enters A first and stalls its inbound side, ticks, then enters the
                /// rest. A last play with "N 2" and null Opts follows.
                /// </summary>
                private static void W66(Model m, char ord, int variant)
                {
                    var r = m.NewRoom("ffa_2"); var s = m.Abcd(); var S = m.NewSeat("S");
                    S.Spectator = true;
                    var A = s[0]; var B = s[1]; var C = s[2]; var D = s[3];
                    WithKeeper(m, r, s, S, false, null);
                    foreach (var u in s)
                    {
                        if (variant == 2) { m.FastLeave(u); m.Join(u, r, "pending"); }
                        else { m.Leave(u); m.Join(u, r, "ready"); }
                    }
                    m.Advance(1.0);
                    var o = new Opts();
                    if (variant == 0) { o.Order[B] = ord; o.Order[C] = ord; o.Order[D] = ord; }
                    if (variant == 1) o.Entries = c =>
                    {
                        if (c != 1) return false;
                        m.Enter(A); m.StallInbound(A); m.Tick();
                        m.Enter(B); m.Enter(C); m.Enter(D);
                        return true;
                    };
                    m.Play(r, "RG -; CAND 1; F -; CS 1", o);
                    // For variant 1, A's inbound stall set during the entry hook is lifted only
                    // here, after the play, before the model advances 1.0 and the "N 2" play runs.
                    if (variant == 1) { m.UnstallInbound(A); m.Advance(1.0); }
                    m.Play(r, "N 2", null);
                }
                private static void W67(Model m, char ord)
                {
                    var r = m.NewRoom("ffa_2"); var s = m.Abcd(); var C = s[2];
                    m.S0(r, null, s);
                    // FastLeave is used, and C comes back as "pending" rather than "ready", before
                    // the single ordered play.
                    m.FastLeave(C);
                    m.Join(C, r, "pending");
                    m.Play(r, "RG A4 B4 C- D4", With(C, ord));
                    m.StartOnly(r, null);
                }
                private static void W68(Model m, bool delayed)
                {
                    var r = m.NewRoom("ffa_2"); var s = m.Abcd(); var A = s[0]; var B = s[1];
                    var C = s[2]; var D = s[3]; m.JoinAll(r, s);
                    // B's order is fixed to '1' through With. The two forms differ only in when A
                    // leaves and whether C and D are stalled against B.
                    var o = With(B, '1');
                    if (delayed)
                    {
                        // The stalls are set before the play, and A leaves during entry at c == 1.
                        // C and D are unstalled and the model advances 1.0 only after the play,
                        // ahead of StartOnly.
                        m.Stall(C, B); m.Stall(D, B);
                        o.AfterEntries = c => { if (c == 1) m.Leave(A); };
                        m.Play(r, "RG B-; F B- C1 D1", o);
                        m.Unstall(C, B); m.Unstall(D, B); m.Advance(1.0);
                    }
                    else { o.AfterCycle = c => { if (c == 2) m.Leave(A); };
                        m.Play(r, "RG A1 B- C1 D1; F B1 C1 D1", o); }
                    m.StartOnly(r, null);
                }
            }
        }
    }
}
