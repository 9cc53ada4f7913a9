/*
 * Self-test cases for the round-two pick numbering rules. RunRoundTwoUnits calls each rule helper
 * with fixed inputs and passes Unit a case id, the expected outcome as a bool and a detail string,
 * all against the one SelfTestResult it receives. The cases follow a pick through its life: epoch
 * matching, reading v1 legacy and v2 epoch-keyed pick values, collecting picks per player,
 * choosing the live or held epoch, parsing the result envelope, and the close, reopen and
 * counter-reset predicates. Some cases share state: le1 is reused across LiveEpoch calls, and the
 * receive cases change rcvSeats between two collections.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Text;

namespace CompetitiveRounds
{
    internal static partial class FfaNumberingRules
    {
        /// <summary>
        /// Runs the cases in a fixed order and calls RunLegacyBridgeUnits partway through. Each
        /// case id is unique, so each failing expectation can be told apart from the others.
        /// </summary>
        private static void RunRoundTwoUnits(SelfTestResult r)
        {
            // ---- Epoch evidence: present equal or divergent; absent v1-owned dies. ----
            Unit(r, "U-EP-1", SameEpoch("e1", "e1"), B(SameEpoch("e1", "e1")));
            // Two non-null epochs that differ must not match.
            Unit(r, "U-EP-2", !SameEpoch("e1", "e2"), B(SameEpoch("e1", "e2")));
            // Two nulls do not count as the same epoch: missing evidence never matches, not even
            // itself.
            Unit(r, "U-EP-3", !SameEpoch(null, null), B(SameEpoch(null, null)));
            // A single missing side is enough to fail the match.
            Unit(r, "U-EP-4", !SameEpoch("e1", null), B(SameEpoch("e1", null)));

            // ---- Legacy pick key: only sender-owned v1(f,1,1). ----
            string lx = LegacyPickCard("ffa_r:1:1:Poison bullets", "ffa_r", 1, 1);
            // The v1 shape is prefix:game:cycle:card. Here the prefix, game 1 and cycle 1 all
            // match, so the card text after the last field, "Poison bullets", comes back.
            Unit(r, "U-LEG-1", lx == "Poison bullets", lx ?? "null");
            string lw = LegacyPickCard("ffa_r:1:1:Decay", "ffa_r", 1, 2);
            // Asking for cycle 2 against a value written for cycle 1 must yield null.
            Unit(r, "U-LEG-2", lw == null, lw ?? "null");
            string lf = LegacyPickCard("ffa_old:1:1:Decay", "ffa_r", 1, 1);
            // A value under another prefix (ffa_old against ffa_r) must yield null even when game
            // and cycle match.
            Unit(r, "U-LEG-3", lf == null, lf ?? "null");
            string le = LegacyPickCard("ffa_r:1:1:", "ffa_r", 1, 1);
            // An empty card after the final colon yields null, not an empty string.
            Unit(r, "U-LEG-4", le == null, le ?? "null");
            string lv2 = LegacyPickCard(LegacyPickValue("ffa_r", 1, 1, "Decay", false), "ffa_r", 1, 1);
            // With false as its last argument, LegacyPickValue produces "" (see U-LEGACY-1), so
            // the legacy reader is handed an empty value and must return null.
            Unit(r, "U-LEG-5", lv2 == null, lv2 ?? "null");
            // v2 PickValue("ffa_r","e1",1,1,...) = "ffa_r:e1:1:1:Decay": the v2 value never opens v1.
            string lv2k = LegacyPickCard(PickValue("ffa_r", "e1", 1, 1, "Decay"), "ffa_r", 1, 1);
            // The v2 value carries an extra epoch field, so the expectation is null.
            Unit(r, "U-LEG-6", lv2k == null, lv2k ?? "null");
            string ltri = LegacyPickCard("ffa_r:1:12:Decay", "ffa_r", 1, 1);
            // A cycle field of "12" must not pass for cycle 1.
            Unit(r, "U-LEG-7", ltri == null, ltri ?? "null");

            // ---- Collection: v2 owns whenever pickEpoch is present. ----
            bool used;
            // The arguments are the v2 value, the legacy value, the prefix, the live epoch, the
            // game and the cycle. Across these cases, used is expected to be true only when the
            // card came from the legacy value.
            string cv2 = CollectedPickCard("ffa_r:e1:1:1:Decay", "",
                "ffa_r", "e1", 1, 1, out used);
            Unit(r, "U-COL-1", cv2 == "Decay" && !used, S(cv2) + " legacy=" + B(used));
            string clg = CollectedPickCard(null, "ffa_r:1:1:Poison bullets",
                "ffa_r", "e1", 1, 1, out used);
            // No v2 value and a matching legacy value: the legacy card is returned and used is
            // true.
            Unit(r, "U-COL-2", clg == "Poison bullets" && used, S(clg) + " legacy=" + B(used));
            // present-but-empty pickEpoch is present: v2 only, legacy never fallback.
            string ce = CollectedPickCard("", "ffa_r:1:1:Decay",
                "ffa_r", "e1", 1, 1, out used);
            Unit(r, "U-COL-3", ce == null && !used, S(ce) + " legacy=" + B(used));
            string cb = CollectedPickCard("ffa_r:e1:1:1:Decay", "ffa_r:1:1:Leach",
                "ffa_r", "e1", 1, 1, out used);
            // Both values are present, so the v2 card wins and the legacy "Leach" is ignored.
            Unit(r, "U-COL-4", cb == "Decay" && !used, S(cb) + " legacy=" + B(used));
            string cm = CollectedPickCard("ffa_r:e0:1:1:Decay", "ffa_r:1:1:Decay",
                "ffa_r", "e1", 1, 1, out used);
            // The v2 value carries e0 while the live epoch is e1, so the result is null. The valid
            // legacy value is not used either: a v2 value that is present blocks the fallback.
            Unit(r, "U-COL-5", cm == null && !used, S(cm) + " legacy=" + B(used));
            // Unknown live epoch: no legacy keys read at all.
            string cu = CollectedPickCard(null, "ffa_r:1:1:Decay",
                "ffa_r", null, 1, 1, out used);
            Unit(r, "U-COL-6", cu == null && !used, S(cu) + " legacy=" + B(used));
            string cuv2 = CollectedPickCard(null,
                LegacyPickValue("ffa_r", 1, 1, "Decay", false),
                "ffa_r", "e1", 1, 1, out used);
            // A legacy value built with the unknown flag is empty, so no card is found and the
            // legacy path is not credited.
            Unit(r, "U-COL-7", cuv2 == null && !used, S(cuv2) + " legacy=" + B(used));

            // Seat tables keyed by player id. Seat 2 has a v2 value plus an empty legacy value,
            // seat 3 has only a legacy value, and seat 4 has an empty legacy value. Player 5 has
            // no seat at all.
            System.Collections.Generic.Dictionary<int, Hashtable> rcvSeats =
                new System.Collections.Generic.Dictionary<int, Hashtable>
                {
                    { 2, new Hashtable { { PickEpochKey, "ffa_r:e1:1:1:Decay" }, { LegacyPickKey, "" } } },
                    { 3, new Hashtable { { LegacyPickKey, "ffa_r:1:1:Poison bullets" } } },
                    { 4, new Hashtable { { LegacyPickKey, "" } } }
                };
            System.Collections.Generic.List<int> rcvIds = new System.Collections.Generic.List<int> { 2, 3, 4, 5 };
            System.Collections.Generic.List<int> rcvHeard = new System.Collections.Generic.List<int>();
            // Returns null for ids without a seat, which is how player 5 reaches the collector.
            Func<int, System.Collections.IDictionary> rcvSeat = pid =>
            {
                Hashtable h;
                return rcvSeats.TryGetValue(pid, out h) ? (System.Collections.IDictionary)h : null;
            };
            // The last argument is called for picks that came through the legacy path. The checks
            // below expect exactly one call, for player 3.
            System.Collections.Generic.Dictionary<int, string> picks = CollectPicksFrom(
                rcvIds, rcvSeat, "ffa_r", "e1", 1, 1,
                (pid, card) => rcvHeard.Add(pid));
            System.Collections.Generic.List<int> pkeys =
                new System.Collections.Generic.List<int>(picks.Keys);
            // Sorting the keys gives the joined string a fixed order, whatever order the
            // dictionary enumerates in.
            pkeys.Sort();
            System.Collections.Generic.List<string> pout = new System.Collections.Generic.List<string>();
            for (int i = 0; i < pkeys.Count; i++) pout.Add(I(pkeys[i]) + "=" + picks[pkeys[i]]);
            string pjoin = string.Join(",", pout.ToArray());
            // Expected "2=Decay,3=Poison bullets": seat 4's empty legacy value and player 5's
            // missing seat add no entry.
            Unit(r, "U-RCV-1", pjoin == "2=Decay,3=Poison bullets" && rcvHeard.Count == 1 && rcvHeard[0] == 3,
                pjoin + " legacy heard=" + (rcvHeard.Count > 0 ? I(rcvHeard[0]) : "none") + " of " + I(rcvHeard.Count));
            // Copy of the first collection, taken before seat 4 is changed.
            System.Collections.Generic.Dictionary<int, string> rcvClosed =
                new System.Collections.Generic.Dictionary<int, string>(picks);
            // Seat 4 gets a valid legacy pick only after the first collection has run.
            rcvSeats[4][LegacyPickKey] = "ffa_r:1:1:Leach";
            // The copy still has 2 entries and no player 4: a later seat write does not reach
            // picks already collected.
            Unit(r, "U-RCV-2", !rcvClosed.ContainsKey(4) && rcvClosed.Count == 2,
                "closed " + I(rcvClosed.Count) + " has4=" + B(rcvClosed.ContainsKey(4)));
            // A fresh collection sees the new value, giving 3 entries with 4=Leach. A null
            // callback is accepted here.
            System.Collections.Generic.Dictionary<int, string> rcvFresh = CollectPicksFrom(
                rcvIds, rcvSeat, "ffa_r", "e1", 1, 1, null);
            Unit(r, "U-RCV-3", rcvFresh.Count == 3 && rcvFresh.ContainsKey(4) && rcvFresh[4] == "Leach",
                I(rcvFresh.Count) + " 4=" + (rcvFresh.ContainsKey(4) ? rcvFresh[4] : "absent"));
            // No live epoch: the whole collection is empty.
            System.Collections.Generic.Dictionary<int, string> rcvNone =
                CollectPicksFrom(rcvIds, rcvSeat, "ffa_r", null, 1, 1, null);
            Unit(r, "U-RCV-4", rcvNone.Count == 0, I(rcvNone.Count));

            // ---- Epoch evidence acquisition contract ----
            bool e01 = EpochEvidence(true, true, 4, 1, 4, 1, true);
            Unit(r, "U-EVID-1", e01, B(e01));
            bool e02 = EpochEvidence(true, true, 2, 1, 1, 1, true);
            Unit(r, "U-EVID-2", !e02, B(e02));
            // With the first argument false, the inputs that fail in U-EVID-2 and U-EVID-6 are
            // expected to pass.
            bool e03 = EpochEvidence(false, true, 2, 1, 1, 1, true);
            Unit(r, "U-EVID-3", e03, B(e03));
            bool e04 = EpochEvidence(true, false, 4, 1, 4, 1, true);
            Unit(r, "U-EVID-4", !e04, B(e04));
            bool e05 = EpochEvidence(true, true, 4, 1, 4, 1, false);
            Unit(r, "U-EVID-5", !e05, B(e05));
            bool e06 = EpochEvidence(true, true, 1, 3, 1, 2, true);
            Unit(r, "U-EVID-6", !e06, B(e06));
            bool e07 = EpochEvidence(false, true, 1, 3, 1, 2, true);
            Unit(r, "U-EVID-7", e07, B(e07));

            // Self-excluded heard sets: only remote peers are counted.
            System.Collections.Generic.List<int> oth1 =
                OthersOf(new System.Collections.Generic.List<int> { 1, 2, 3 }, 1);
            Unit(r, "U-OTH-1", SameList(oth1, new int[] { 2, 3 }), L(oth1));
            System.Collections.Generic.List<int> oth2 =
                OthersOf(new System.Collections.Generic.List<int> { 2, 3 }, 1);
            Unit(r, "U-OTH-2", SameList(oth2, new int[] { 2, 3 }), L(oth2));
            System.Collections.Generic.List<int> oth3 =
                OthersOf(new System.Collections.Generic.List<int> { 1 }, 1);
            Unit(r, "U-OTH-3", SameList(oth3, new int[] { }), L(oth3));
            System.Collections.Generic.List<int> oth4 =
                OthersOf(new System.Collections.Generic.List<int> { 3, 1, 2 }, 1);
            Unit(r, "U-OTH-4", SameList(oth4, new int[] { 3, 2 }), L(oth4));
            // Worked quorums: {1} gives 1, {1,2} gives 1, {1,2,3} gives 2, and six ids give 2.
            // {2,3} differs from {1,2} only by not listing id 1, yet it expects 2 instead of 1.
            int mq1 = EvidenceQuorum(new System.Collections.Generic.List<int> { 1 }, 1);
            Unit(r, "U-QUORUM-1", mq1 == 1, I(mq1));
            int mq2 = EvidenceQuorum(new System.Collections.Generic.List<int> { 1, 2 }, 1);
            Unit(r, "U-QUORUM-2", mq2 == 1, I(mq2));
            int mq3 = EvidenceQuorum(new System.Collections.Generic.List<int> { 1, 2, 3 }, 1);
            Unit(r, "U-QUORUM-3", mq3 == 2, I(mq3));
            int mq4 = EvidenceQuorum(new System.Collections.Generic.List<int> { 1, 2, 3, 4, 5, 6 }, 1);
            Unit(r, "U-QUORUM-4", mq4 == 2, I(mq4));
            int mq5 = EvidenceQuorum(new System.Collections.Generic.List<int> { 2, 3 }, 1);
            Unit(r, "U-QUORUM-5", mq5 == 2, I(mq5));

            // le1 stays empty and is shared across the calls. "e1:3" with 3 gives e1. The result
            // is null when the number differs (4), when the third argument already equals e1, when
            // the set holds e1, when the input is null, or when the ":number" part is missing.
            System.Collections.Generic.HashSet<string> le1 = new System.Collections.Generic.HashSet<string>();
            string liveEp1 = LiveEpoch("e1:3", 3, "e0", le1);
            Unit(r, "U-LEP-1", liveEp1 == "e1", S(liveEp1));
            string liveEp2 = LiveEpoch("e1:3", 4, "e0", le1);
            Unit(r, "U-LEP-2", liveEp2 == null, S(liveEp2));
            string liveEp3 = LiveEpoch("e1:3", 3, "e1", le1);
            Unit(r, "U-LEP-3", liveEp3 == null, S(liveEp3));
            string liveEp4 = LiveEpoch("e1:3", 3, "e0",
                new System.Collections.Generic.HashSet<string>(new string[] { "e1" }));
            Unit(r, "U-LEP-4", liveEp4 == null, S(liveEp4));
            string liveEp5 = LiveEpoch(null, 3, "e0", le1);
            Unit(r, "U-LEP-5", liveEp5 == null, S(liveEp5));
            string liveEp6 = LiveEpoch("e1", 3, "e0", le1);
            Unit(r, "U-LEP-6", liveEp6 == null, S(liveEp6));

            // Only the second argument decides the result: when it is null the result is null even
            // if the first is e1, and otherwise it is returned as is.
            string holdNone = HeldEpoch(null, null);
            Unit(r, "U-HE-1", holdNone == null, S(holdNone));
            string holdFollowOnly = HeldEpoch("e1", null);
            Unit(r, "U-HE-2", holdFollowOnly == null, S(holdFollowOnly));
            string holdBoth = HeldEpoch("e1", "e2");
            Unit(r, "U-HE-3", holdBoth == "e2", S(holdBoth));
            string holdOwn = HeldEpoch(null, "e1");
            Unit(r, "U-HE-4", holdOwn == "e1", S(holdOwn));

            // Exact use boundary on the yield side: keyed reads use the snapshot
            // epoch, and only while the live prefix still matches it.
            string uOk = EpochAtUse("e1", 3, 3);
            Unit(r, "U-USE-1", uOk == "e1", S(uOk));
            string uMix = EpochAtUse("e1", 3, 4);
            Unit(r, "U-USE-2", uMix == null, S(uMix));
            string uNoA = EpochAtUse("e1", 3, -1);
            Unit(r, "U-USE-3", uNoA == null, S(uNoA));
            string uNoS = EpochAtUse(null, -1, 3);
            Unit(r, "U-USE-4", uNoS == null, S(uNoS));

            // Result envelope: strict epoch-first parse; never -1 fallback.
            System.Collections.Generic.Dictionary<int, string> envOk =
                ResultFromEnvelope("e1:3:4:1:3=Leach", "e1", 3, 4, 1);
            Unit(r, "U-ENV-1", envOk != null && envOk.Count == 1 && envOk.ContainsKey(3) && envOk[3] == "Leach",
                D(envOk));
            System.Collections.Generic.Dictionary<int, string> envOtherEp =
                ResultFromEnvelope("e1:3:4:1:3=Leach", "e2", 3, 4, 1);
            Unit(r, "U-ENV-2", envOtherEp == null, D(envOtherEp));
            System.Collections.Generic.Dictionary<int, string> envWG =
                ResultFromEnvelope("e1:3:4:1:3=Leach", "e1", 4, 4, 1);
            Unit(r, "U-ENV-3", envWG == null, D(envWG));
            System.Collections.Generic.Dictionary<int, string> envG =
                ResultFromEnvelope("e1:3:3:1:3=Leach", "e1", 3, 4, 1);
            Unit(r, "U-ENV-4", envG == null, D(envG));
            System.Collections.Generic.Dictionary<int, string> envNoEpoch =
                ResultFromEnvelope("4:1:3=Leach", "e1", 3, 4, 1);
            Unit(r, "U-ENV-5", envNoEpoch == null, D(envNoEpoch));
            System.Collections.Generic.Dictionary<int, string> envNoA =
                ResultFromEnvelope("e1:3:4:1:3=Leach", null, 3, 4, 1);
            Unit(r, "U-ENV-6", envNoA == null, D(envNoA));
            // An envelope with an empty entry list gives an empty dictionary rather than null, so
            // "no entries" stays distinct from "rejected".
            System.Collections.Generic.Dictionary<int, string> envEmpty =
                ResultFromEnvelope("e1:3:4:1:", "e1", 3, 4, 1);
            Unit(r, "U-ENV-7", envEmpty != null && envEmpty.Count == 0, D(envEmpty));

            // ---- Termination truth table. ----
            Unit(r, "U-FIN-1", FinalizesAtTermination("e1", 1), B(FinalizesAtTermination("e1", 1)));
            Unit(r, "U-FIN-2", FinalizesAtTermination("e1", 0), B(FinalizesAtTermination("e1", 0)));
            Unit(r, "U-FIN-3", !FinalizesAtTermination(null, 0), B(FinalizesAtTermination(null, 0)));

            // ---- Legacy host value: absent when unknown, never fabricated. ----
            string pvLegacy = LegacyPickValue("ffa_2", 4, 3, "Leach", false);
            Unit(r, "U-LEGACY-1", pvLegacy == "", "\"" + S(pvLegacy) + "\"");
            string pvBadG = LegacyPickValue("ffa_2", -1, 0, "", false);
            Unit(r, "U-LEGACY-2", pvBadG == "", "\"" + S(pvBadG) + "\"");
            string pvKnown = LegacyPickValue("ffa_2", 4, 3, "Leach", true);
            Unit(r, "U-LEGACY-3", pvKnown == "ffa_2:4:3:Leach", "\"" + S(pvKnown) + "\"");
            string pvKnownEmpty = LegacyPickValue("ffa_2", 4, 3, "", true);
            Unit(r, "U-LEGACY-4", pvKnownEmpty == "", "\"" + S(pvKnownEmpty) + "\"");

            // The bridge cases run here, between the legacy value checks and the v2 publication
            // checks.
            RunLegacyBridgeUnits(r);

            // v2 publication: ffa_<mode>:<epoch>:<game>:<cycle>:<card>.
            string pv = PickValue("ffa_2", "e1", 4, 3, "Leach");
            Unit(r, "U-PV-1", pv == "ffa_2:e1:4:3:Leach", S(pv));
            // ParsePick splits a v2 value under the given prefix into epoch, game, cycle and card.
            // The old three-field shape and the empty string both give null.
            ParsedPick pp = ParsePick("ffa_2:e1:4:3:Leach", "ffa_2");
            Unit(r, "U-PV-2", pp != null && pp.Epoch == "e1" && pp.Game == 4 && pp.Cycle == 3 &&
                pp.Card == "Leach",
                pp == null ? "(null)" : pp.Epoch + "," + I(pp.Game) + "," + I(pp.Cycle) + "," + pp.Card);
            ParsedPick ppLegacy = ParsePick("ffa_2:4:3:Leach", "ffa_2"); // old shape
            Unit(r, "U-PV-3", ppLegacy == null, ppLegacy == null ? "(null)" : ppLegacy.Epoch);
            ParsedPick ppEmpty = ParsePick("", "ffa_2");
            Unit(r, "U-PV-4", ppEmpty == null, ppEmpty == null ? "(null)" : ppEmpty.Epoch);
            // A promoted offline master reopens picks: winner unknown (-1) reopens,
            // a known decisive winner stays closed.
            bool rpUnknown = ReopensOnPromotion(true, true, -1);
            Unit(r, "U-PROM-1", rpUnknown, B(rpUnknown));
            bool rpFresh = ReopensOnPromotion(false, true, -1);
            Unit(r, "U-PROM-2", !rpFresh, B(rpFresh));
            bool rpNotMaster = ReopensOnPromotion(true, false, -1);
            Unit(r, "U-PROM-3", !rpNotMaster, B(rpNotMaster));
            bool rpDecided = ReopensOnPromotion(true, true, 1);
            Unit(r, "U-PROM-4", !rpDecided, B(rpDecided));

            // ---- Authoritative close predicate ----
            bool rp1 = AuthoritativeClose(true, true, true);
            Unit(r, "U-CLOSE-1", rp1, B(rp1));
            bool rp2 = AuthoritativeClose(true, false, true);
            Unit(r, "U-CLOSE-2", !rp2, B(rp2));
            bool rp3 = AuthoritativeClose(false, true, true);
            Unit(r, "U-CLOSE-3", !rp3, B(rp3));
            bool rp4 = AuthoritativeClose(false, false, true);
            Unit(r, "U-CLOSE-4", !rp4, B(rp4));
            bool rp5 = AuthoritativeClose(true, true, false);
            Unit(r, "U-CLOSE-5", !rp5, B(rp5));

            // Keyed reads demand a known game.
            bool kg1 = KeyedReadsAllowed(true, 4);
            Unit(r, "U-KEYED-1", kg1, B(kg1));
            bool kg2 = KeyedReadsAllowed(true, -1);
            Unit(r, "U-KEYED-2", !kg2, B(kg2));
            bool kg3 = KeyedReadsAllowed(false, 0);
            Unit(r, "U-KEYED-3", kg3, B(kg3));

            // ---- Cross-room counter reset ----
            int rg1 = CounterAfterRoomChange(true, "ffa_1", "ffa_1", 4);
            Unit(r, "U-RESETG-1", rg1 == 0, I(rg1));
            int rg2 = CounterAfterRoomChange(false, "ffa_1", "ffa_1", 4);
            Unit(r, "U-RESETG-2", rg2 == 4, I(rg2));
            int rg3 = CounterAfterRoomChange(false, "ffa_1", "ffa_2", 4);
            Unit(r, "U-RESETG-3", rg3 == 0, I(rg3));
        }

        /// <summary>
        /// Holds the fields ParsePick reads from a v2 value. For example, "ffa_2:e1:4:3:Leach"
        /// becomes Epoch e1, Game 4, Cycle 3, Card Leach.
        /// </summary>
        internal sealed class ParsedPick
        {
            internal string Epoch;
            internal int Game;
            internal int Cycle;
            internal string Card;
        }

        /// <summary>
        /// Holds pass and fail counts and a report builder for one self-test run. Report is
        /// readonly, so the builder cannot be replaced after construction.
        /// </summary>
        internal sealed class SelfTestResult
        {
            internal int Passed;
            internal int Failed;
            internal readonly StringBuilder Report = new StringBuilder();
        }
    }
}
