/*
 * Self-test cases for the free-for-all numbering rules. RunUnits calls each rule method with fixed
 * inputs and records a pass/fail line through Unit, with the actual value formatted as detail,
 * then hands off to RunRoundTwoUnits. RunLegacyBridgeUnits covers publishing and reading picks
 * under both the legacy pick key and the epoch pick key. It uses BridgePublish to build one seat's
 * property table and OlderCollect to read seats back through the legacy key alone. S, L and D turn
 * nulls, lists and dictionaries into stable text, so expected and actual values can be compared as
 * strings.
 */
using System;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace CompetitiveRounds
{
internal static partial class FfaNumberingRules
{
  private static void RunUnits(SelfTestResult r)
  {
    // With true the first value wins and with false the second; U-CAND-4 shows the true branch
    // keeps 1 even though 3 is larger, so this is a choice, not a maximum.
    Unit(r, "U-CAND-1", Candidate(true, 5, 4) == 5, I(Candidate(true, 5, 4)));
    Unit(r, "U-CAND-2", Candidate(false, 5, 4) == 4, I(Candidate(false, 5, 4)));
    Unit(r, "U-CAND-3", Candidate(false, -1, -1) == -1, I(Candidate(false, -1, -1)));
    Unit(r, "U-CAND-4", Candidate(true, 1, 3) == 1, I(Candidate(true, 1, 3)));

    // Case 6 reuses i5 for its out detail, which is harmless because case 5 has already been
    // recorded by then.
    string i1, i2, i3, i4, i5;
    // Held cases: 4 with room 4 and seats {4,4}, and 1 with room -1 and seats {1}, both hold; 3
    // against room 4, and -1 anywhere, do not.
    bool h1 = HeldByRoom(4, true, true, 4, new int[] { 4, 4 }, out i1);
    Unit(r, "U-HELD-1", h1, B(h1) + " " + i1);
    bool h2 = HeldByRoom(1, true, true, -1, new int[] { 1 }, out i2);
    Unit(r, "U-HELD-2", h2, B(h2) + " " + i2);
    bool h3 = HeldByRoom(3, true, true, 4, new int[] { 4 }, out i3);
    Unit(r, "U-HELD-3", !h3, B(h3) + " " + i3);
    bool h4 = HeldByRoom(-1, true, true, -1, new int[] { -1 }, out i4);
    Unit(r, "U-HELD-4", !h4, B(h4) + " " + i4);
    bool h5 = HeldByRoom(1, true, false, -1, new int[] { 1 }, out i5);
    Unit(r, "U-HELD-5", h5, B(h5) + " " + i5);
    bool h6 = HeldByRoom(3, false, true, 4, new int[] { 4 }, out i5);
    Unit(r, "U-HELD-6", !h6, B(h6) + " " + i5);

    // The passing cases return one more than a game number (4 gives 5, 1 gives 2); a false fourth
    // flag (case 3) or room 4 against games 3,3 (case 6) gives -1.
    int c1 = CarryAfterGameOver(4, 4, 4, true, 4, true);
    Unit(r, "U-CARRY-1", c1 == 5, I(c1));
    int c2 = CarryAfterGameOver(-1, 1, 1, true, -1, false);
    Unit(r, "U-CARRY-2", c2 == 2, I(c2));
    int c3 = CarryAfterGameOver(-1, 1, 1, false, -1, false);
    Unit(r, "U-CARRY-3", c3 == -1, I(c3));
    int c4 = CarryAfterGameOver(-1, 1, 1, true, -1, true);
    Unit(r, "U-CARRY-4", c4 == 2, I(c4));
    int c5 = CarryAfterGameOver(-1, 1, 3, true, -1, false);
    Unit(r, "U-CARRY-5", c5 == 2, I(c5));
    int c6 = CarryAfterGameOver(-1, 3, 3, true, 4, false);
    Unit(r, "U-CARRY-6", c6 == -1, I(c6));

    int gnA, ctrA;
    // U-START-1 expects game and counter both 5. U-START-7 changes only the ninth argument to
    // false and the tenth to 2, and expects the game to stay 5 while the counter becomes 3.
    StartNumbers(true, 5, false, -1, false, false, false, 4, true, 4, out gnA, out ctrA);
    Unit(r, "U-START-1", gnA == 5 && ctrA == 5, "RG=" + I(gnA) + " counter=" + I(ctrA));

    int gnB, ctrB;
    // These cases check only the game number: -1 where no number may be assigned, and 1 for case
    // C, where the seventh flag is set and every number input is -1.
    StartNumbers(false, 5, false, -1, false, true, false, 3, true, 0, out gnB, out ctrB);
    Unit(r, "U-START-2", gnB == -1, "RG=" + I(gnB));
    int gnC, ctrC;
    StartNumbers(false, -1, false, -1, false, true, true, -1, true, 0, out gnC, out ctrC);
    Unit(r, "U-START-3", gnC == 1, "RG=" + I(gnC));
    int gnD, ctrD;
    StartNumbers(false, -1, false, -1, false, true, false, 3, true, 0, out gnD, out ctrD);
    Unit(r, "U-START-4", gnD == -1, "RG=" + I(gnD));
    int gnE, ctrE;
    StartNumbers(false, -1, true, 4, false, false, false, 4, true, 4, out gnE, out ctrE);
    Unit(r, "U-START-5", gnE == 5, "RG=" + I(gnE));
    int gnF, ctrF;
    StartNumbers(false, -1, true, -1, false, false, false, 3, true, 1, out gnF, out ctrF);
    Unit(r, "U-START-6", gnF == -1, "RG=" + I(gnF));
    int gnG, ctrG;
    StartNumbers(true, 5, false, -1, false, false, false, 4, false, 2, out gnG, out ctrG);
    Unit(r, "U-START-7", gnG == 5 && ctrG == 3, "RG=" + I(gnG) + " counter=" + I(ctrG));
    int gnH, ctrH;
    StartNumbers(false, -1, true, 2, true, false, false, 1, true, 2, out gnH, out ctrH);
    Unit(r, "U-START-8", gnH == -1, "RG=" + I(gnH));

    // Two distinct objects stand in for two room incarnations; only reference identity matters,
    // and two nulls are never the same incarnation.
    object inc1 = new object();
    object inc2 = new object();
    Unit(r, "U-INC-1", SameIncarnation(inc1, inc1), B(SameIncarnation(inc1, inc1)));
    Unit(r, "U-INC-2", !SameIncarnation(inc1, inc2), B(SameIncarnation(inc1, inc2)));
    Unit(r, "U-INC-3", !SameIncarnation(null, null), B(SameIncarnation(null, null)));

    // Arming needs a non-null first argument that is the same reference as the second.
    Unit(r, "U-ARM-1", SnapshotArmed(inc1, inc1), B(SnapshotArmed(inc1, inc1)));
    Unit(r, "U-ARM-2", !SnapshotArmed(inc1, inc2), B(SnapshotArmed(inc1, inc2)));
    Unit(r, "U-ARM-3", !SnapshotArmed(null, inc1), B(SnapshotArmed(null, inc1)));

    // A different reference counts as a change even when the names match (U-ROOM-2), and a null
    // previous object with an empty name also counts.
    bool f61 = RoomObjectChanged(inc1, inc1, "ffa_2", "ffa_2");
    Unit(r, "U-ROOM-1", !f61, B(f61));
    bool f62 = RoomObjectChanged(inc1, inc2, "ffa_2", "ffa_2");
    Unit(r, "U-ROOM-2", f62, B(f62));
    bool f63 = RoomObjectChanged(inc1, inc2, "ffa_1", "ffa_2");
    Unit(r, "U-ROOM-3", f63, B(f63));
    bool f64 = RoomObjectChanged(null, inc1, "", "ffa_2");
    Unit(r, "U-ROOM-4", f64, B(f64));

    // WitnessToPublish returns its input unchanged, while WitnessAtJoin(4) gives -1. IsWitness
    // holds only for equal values that are not -1.
    Unit(r, "U-WIT-1", WitnessToPublish(-1) == -1, I(WitnessToPublish(-1)));
    Unit(r, "U-WIT-2", WitnessToPublish(4) == 4, I(WitnessToPublish(4)));
    Unit(r, "U-WIT-3", WitnessAtJoin(4) == -1, I(WitnessAtJoin(4)));
    Unit(r, "U-ISW-1", IsWitness(5, 5), B(IsWitness(5, 5)));
    Unit(r, "U-ISW-2", !IsWitness(4, 5), B(IsWitness(4, 5)));
    Unit(r, "U-ISW-3", !IsWitness(6, 5), B(IsWitness(6, 5)));
    Unit(r, "U-ISW-4", !IsWitness(-1, -1), B(IsWitness(-1, -1)));

    // With the flag set, the second argument is used and -1 falls back to 1; without it, the third
    // argument is used.
    Unit(r, "U-SPAWN-1", SpawnSeedGame(true, 4, 3) == 4, I(SpawnSeedGame(true, 4, 3)));
    Unit(r, "U-SPAWN-2", SpawnSeedGame(true, -1, 3) == 1, I(SpawnSeedGame(true, -1, 3)));
    Unit(r, "U-SPAWN-3", SpawnSeedGame(false, 4, 3) == 3, I(SpawnSeedGame(false, 4, 3)));

    // The two adverts are built from the keys that U-KEY-2 and U-KEY-3 pin for "ffa_1" and
    // "ffa_2". The gate passes only when the local advert and every array entry equal the advert
    // for the given key; a null or mismatched entry anywhere fails it.
    string advertW = AdvertValue(987561);
    string advertX = AdvertValue(654704);
    bool g51 = DriftGate(advertW, new string[] { advertW, advertW }, 987561);
    Unit(r, "U-GATE-1", g51, B(g51));
    bool g52 = DriftGate(null, new string[] { advertW, advertW }, 987561);
    Unit(r, "U-GATE-2", !g52, B(g52));
    bool g53 = DriftGate(advertW, new string[] { advertW, null }, 987561);
    Unit(r, "U-GATE-3", !g53, B(g53));
    bool g54 = DriftGate(advertW, new string[] { advertW, advertX }, 987561);
    Unit(r, "U-GATE-4", !g54, B(g54));
    bool g55 = DriftGate(advertX, new string[] { advertW, advertW }, 987561);
    Unit(r, "U-GATE-5", !g55, B(g55));

    // The key values are pinned as literals, so any change to the key function shows up here. A
    // staged key with an empty second argument equals the room key of the first.
    Unit(r, "U-KEY-1", RoomKey("") == 136261, I(RoomKey("")));
    Unit(r, "U-KEY-2", RoomKey("ffa_1") == 654704, I(RoomKey("ffa_1")));
    Unit(r, "U-KEY-3", RoomKey("ffa_2") == 987561, I(RoomKey("ffa_2")));
    Unit(r, "U-KEY-4", StagedAdvertKey("ffa_2", "") == 987561, I(StagedAdvertKey("ffa_2", "")));

    // An advert of "1:" plus the key comes back only when name, key and target all agree. A
    // different room, a null name or a null target yields null.
    string adv1 = AdvertAtJoin("ffa_2", 987561, "ffa_2");
    Unit(r, "U-ADV-1", adv1 == "1:987561", adv1);
    string adv2 = AdvertAtJoin("ffa_1", 654704, "ffa_2");
    Unit(r, "U-ADV-2", adv2 == null, adv2);
    string adv3 = AdvertAtJoin(null, -1, "ffa_2");
    Unit(r, "U-ADV-3", adv3 == null, adv3);
    string adv4 = AdvertAtJoin("ffa_2", 987561, null);
    Unit(r, "U-ADV-4", adv4 == null, adv4);
    // The spectator target is returned only when both names are equal.
    string spec1 = SpectatorAdvertTarget("ffa_2", "ffa_2");
    Unit(r, "U-SPEC-1", spec1 == "ffa_2", spec1);
    string spec2 = SpectatorAdvertTarget("ffa_2", "ffa_3");
    Unit(r, "U-SPEC-2", spec2 == null, spec2);

    // Cycle 0 and a set second flag are never live. With the third flag set, 84 of 100 fails and
    // 86 passes, so the cutoff lies between those two.
    Unit(r, "U-LIVE-1", LiveCycle(4, false, false, 0f, 100f), B(LiveCycle(4, false, false, 0f, 100f)));
    Unit(r, "U-LIVE-2", !LiveCycle(4, true, false, 0f, 100f), B(LiveCycle(4, true, false, 0f, 100f)));
    Unit(r, "U-LIVE-3", !LiveCycle(4, false, true, 84f, 100f), B(LiveCycle(4, false, true, 84f, 100f)));
    Unit(r, "U-LIVE-4", LiveCycle(4, false, true, 86f, 100f), B(LiveCycle(4, false, true, 86f, 100f)));
    Unit(r, "U-LIVE-5", !LiveCycle(0, false, false, 0f, 100f), B(LiveCycle(0, false, false, 0f, 100f)));

    // With the first flag false, the last argument wins. Otherwise the first non-negative of the
    // second, fourth and fifth arguments is taken in that order. A set third flag skips the second
    // argument, so only the fifth can supply the result (1 or -1).
    Unit(r, "U-PICK-1", PickIdentitySource(false, 4, false, 5, 6, 3) == 3, I(PickIdentitySource(false, 4, false, 5, 6, 3)));
    Unit(r, "U-PICK-2", PickIdentitySource(true, 4, false, -1, -1, 3) == 4, I(PickIdentitySource(true, 4, false, -1, -1, 3)));
    Unit(r, "U-PICK-3", PickIdentitySource(true, -1, false, 5, -1, 3) == 5, I(PickIdentitySource(true, -1, false, 5, -1, 3)));
    Unit(r, "U-PICK-4", PickIdentitySource(true, -1, false, -1, 6, 3) == 6, I(PickIdentitySource(true, -1, false, -1, 6, 3)));
    Unit(r, "U-PICK-5", PickIdentitySource(true, -1, false, -1, -1, 3) == -1, I(PickIdentitySource(true, -1, false, -1, -1, 3)));
    Unit(r, "U-PICK-6", PickIdentitySource(true, 4, true, -1, 1, 3) == 1, I(PickIdentitySource(true, 4, true, -1, 1, 3)));
    Unit(r, "U-PICK-7", PickIdentitySource(true, 4, true, -1, -1, 3) == -1, I(PickIdentitySource(true, 4, true, -1, -1, 3)));

    // Following the host needs the first flag false, the second true, the third -1 and a
    // non-negative fourth; changing any one of these breaks it.
    Unit(r, "U-FOL-1", FollowsHost(false, true, -1, 2), B(FollowsHost(false, true, -1, 2)));
    Unit(r, "U-FOL-2", !FollowsHost(false, true, 2, 2), B(FollowsHost(false, true, 2, 2)));
    Unit(r, "U-FOL-3", !FollowsHost(false, false, -1, 2), B(FollowsHost(false, false, -1, 2)));
    Unit(r, "U-FOL-4", !FollowsHost(true, true, -1, 2), B(FollowsHost(true, true, -1, 2)));
    Unit(r, "U-FOL-5", !FollowsHost(false, true, -1, -1), B(FollowsHost(false, true, -1, -1)));

    int openGame;
    // openGame is shared across the four cases but is read right after each call. Case 4 shows the
    // return value (1) and the out game (2) can differ.
    int open1 = MasterOpenerGame(true, 2, 3, 4, 3, out openGame);
    Unit(r, "U-OPEN-1", open1 == 1 && openGame == 1, I(open1) + ":" + I(openGame));
    int open2 = MasterOpenerGame(false, -1, 0, 4, 3, out openGame);
    Unit(r, "U-OPEN-2", open2 == 4 && openGame == 4, I(open2) + ":" + I(openGame));
    int open3 = MasterOpenerGame(false, -1, 0, -1, -1, out openGame);
    Unit(r, "U-OPEN-3", open3 == 1 && openGame == 1, I(open3) + ":" + I(openGame));
    int open4 = MasterOpenerGame(false, 1, 1, 3, 4, out openGame);
    Unit(r, "U-OPEN-4", open4 == 1 && openGame == 2, I(open4) + ":" + I(openGame));

    // With the flag set, 4 is used; -1 falls back to the third argument whatever the fourth flag
    // is; -1 everywhere stays -1.
    Unit(r, "U-LP-1", LivePointsGame(true, 4, 1, true, 3) == 4, I(LivePointsGame(true, 4, 1, true, 3)));
    Unit(r, "U-LP-2", LivePointsGame(true, -1, 1, true, 3) == 1, I(LivePointsGame(true, -1, 1, true, 3)));
    Unit(r, "U-LP-3", LivePointsGame(false, -1, 1, false, 3) == 1, I(LivePointsGame(false, -1, 1, false, 3)));
    Unit(r, "U-LP-4", LivePointsGame(true, -1, 1, false, 3) == 1, I(LivePointsGame(true, -1, 1, false, 3)));
    Unit(r, "U-LP-5", LivePointsGame(true, -1, -1, false, 3) == -1, I(LivePointsGame(true, -1, -1, false, 3)));

    // Unlike SpawnSeedGame, a -1 second argument with the flag set stays -1 instead of falling
    // back to 1.
    Unit(r, "U-SEED-1", StartSeedGame(false, 4, 3) == 3, I(StartSeedGame(false, 4, 3)));
    Unit(r, "U-SEED-2", StartSeedGame(true, 4, 3) == 4, I(StartSeedGame(true, 4, 3)));
    Unit(r, "U-SEED-3", StartSeedGame(true, -1, 3) == -1, I(StartSeedGame(true, -1, 3)));

    // The stamp takes the first argument (7 over 5), and LeftInGame holds only when both values
    // are equal.
    Unit(r, "U-LB-1", LeaverStampSource(7, 5) == 7, I(LeaverStampSource(7, 5)));
    Unit(r, "U-LB-2", LeaverStampSource(6, 6) == 6, I(LeaverStampSource(6, 6)));
    Unit(r, "U-LEFT-1", LeftInGame(7, 7), B(LeftInGame(7, 7)));
    Unit(r, "U-LEFT-2", !LeftInGame(5, 7), B(LeftInGame(5, 7)));

    // Round-two cases are appended to the same result after all of these.
    RunRoundTwoUnits(r);
  }

  /// <summary>
  /// Keeps detail strings printable when a rule returns null.
  /// </summary>
  private static string S(string s) { return s ?? "(null)"; }

  /// <summary>
  /// Writes "{a,b}" with each element through I; null gives "(null)" and an empty list gives "{}".
  /// </summary>
  private static string L(List<int> l)
  {
    if (l == null) return "(null)";
    System.Text.StringBuilder b = new System.Text.StringBuilder("{");
    for (int i = 0; i < l.Count; i++) { if (i > 0) b.Append(','); b.Append(I(l[i])); }
    return b.Append('}').ToString();
  }

  /// <summary>
  /// Keys are sorted before writing "key:value" pairs, so a comparison such as "{2:Decay,3:Leach}"
  /// never depends on insertion order.
  /// </summary>
  private static string D(Dictionary<int, string> d)
  {
    if (d == null) return "(null)";
    List<int> ks = new List<int>(d.Keys);
    ks.Sort();
    System.Text.StringBuilder b = new System.Text.StringBuilder("{");
    for (int i = 0; i < ks.Count; i++) { if (i > 0) b.Append(','); b.Append(I(ks[i])).Append(':').Append(d[ks[i]]); }
    return b.Append('}').ToString();
  }

  /// <summary>
  /// Needs the same count and the same order; a null list fails, and calling with no expected
  /// values matches only an empty list.
  /// </summary>
  private static bool SameList(List<int> l, params int[] expected)
  {
    if (l == null || l.Count != expected.Length) return false;
    for (int i = 0; i < expected.Length; i++) { if (l[i] != expected[i]) return false; }
    return true;
  }

  /// <summary>
  /// The legacy key is always written, even when its value is "" (U-BRIDGE-5). The epoch key is
  /// written only when PickEpochValue is non-null, so with a null epoch it holds "" in legacy form
  /// and is absent otherwise.
  /// </summary>
  private static Hashtable BridgePublish(string nonce, string epoch, int game, int cycle, string card, bool legacyForm)
  {
    Hashtable props = new Hashtable();
    props[LegacyPickKey] = LegacyPickValue(nonce, game, cycle, card, legacyForm);
    string pe = PickEpochValue(nonce, epoch, game, cycle, card, legacyForm);
    if (pe != null) props[PickEpochKey] = pe;
    return props;
  }

  /// <summary>
  /// Only the legacy key is read; a missing or non-string value reaches LegacyPickCard as null
  /// through the as cast, and seats whose card comes back null are left out of the map.
  /// </summary>
  private static Dictionary<int, string> OlderCollect(Dictionary<int, Hashtable> seats, string nonce, int game, int cycle)
  {
    Dictionary<int, string> picks = new Dictionary<int, string>();
    foreach (KeyValuePair<int, Hashtable> seat in seats)
    {
      string card = LegacyPickCard(seat.Value[LegacyPickKey] as string, nonce, game, cycle);
      if (card != null) picks[seat.Key] = card;
    }
    return picks;
  }

  private static void RunLegacyBridgeUnits(SelfTestResult r)
  {
    // Only the first combination gives the legacy form; changing the first flag, the second value
    // (to 2 or -1), or using 4 with the last flag set turns it off.
    Unit(r, "U-FORM-1", LegacyPickForm(false, 1, 2, false), B(LegacyPickForm(false, 1, 2, false)));
    Unit(r, "U-FORM-2", !LegacyPickForm(false, 4, 2, true), B(LegacyPickForm(false, 4, 2, true)));
    Unit(r, "U-FORM-3", !LegacyPickForm(true, 1, 2, false), B(LegacyPickForm(true, 1, 2, false)));
    Unit(r, "U-FORM-4", !LegacyPickForm(false, 2, 2, false), B(LegacyPickForm(false, 2, 2, false)));
    Unit(r, "U-FORM-5", !LegacyPickForm(false, -1, 2, false), B(LegacyPickForm(false, -1, 2, false)));

    // The epoch value joins nonce, epoch, game, cycle and card with colons; a null epoch gives ""
    // in legacy form and null otherwise.
    string pev1 = PickEpochValue("ffa_r", "e1", 4, 3, "Decay", true);
    Unit(r, "U-PEV-1", pev1 == "ffa_r:e1:4:3:Decay", S(pev1));
    string pev2 = PickEpochValue("ffa_r", null, 4, 3, "Decay", true);
    Unit(r, "U-PEV-2", pev2 == "", S(pev2));
    string pev3 = PickEpochValue("ffa_r", null, 4, 3, "Decay", false);
    Unit(r, "U-PEV-3", pev3 == null, S(pev3));

    // The legacy string is "game:cycle:seat=card|...". A matching 4:3 gives the map; an empty list
    // gives an empty non-null map. A wrong cycle, an epoch-prefixed string or null input gives
    // null.
    Dictionary<int, string> r1 = ResultFromLegacy("4:3:2=Decay|3=Leach", 4, 3);
    Unit(r, "U-RFL-1", D(r1) == "{2:Decay,3:Leach}", D(r1));
    Dictionary<int, string> r2 = ResultFromLegacy("4:3:", 4, 3);
    Unit(r, "U-RFL-2", r2 != null && r2.Count == 0, D(r2));
    Dictionary<int, string> r3 = ResultFromLegacy("4:2:2=Decay", 4, 3);
    Unit(r, "U-RFL-3", r3 == null, D(r3));
    Dictionary<int, string> r4 = ResultFromLegacy("e1:1:4:3:2=Decay", 4, 3);
    Unit(r, "U-RFL-4", r4 == null, D(r4));
    Dictionary<int, string> r5 = ResultFromLegacy(null, 4, 3);
    Unit(r, "U-RFL-5", r5 == null, D(r5));

    // burnt marks epoch "e1" so cases can check that its epoch string is set aside.
    HashSet<string> empty = new HashSet<string>();
    HashSet<string> burnt = new HashSet<string> { "e1" };
    // A set first or second flag gives null. With the third and fourth flags clear, lr4 and lr11
    // differ only in whether the "e1" string lists both seats, and only lr4 returns a map. A burnt
    // epoch (lr5) gives null unless the fourth flag is set.
    Dictionary<int, string> lr1 = LegacyResult(false, false, true, true, null, "4:3:2=Decay|3=Leach", empty, 4, 3);
    Unit(r, "U-LRES-1", D(lr1) == "{2:Decay,3:Leach}", D(lr1));
    Dictionary<int, string> lr2 = LegacyResult(true, false, true, true, null, "4:3:2=Decay|3=Leach", empty, 4, 3);
    Unit(r, "U-LRES-2", lr2 == null, D(lr2));
    Dictionary<int, string> lr3 = LegacyResult(false, true, false, false, "e1:4:4:3:2=Decay|3=Leach", "4:3:2=Decay|3=Leach", empty, 4, 3);
    Unit(r, "U-LRES-3", lr3 == null, D(lr3));
    Dictionary<int, string> lr4 = LegacyResult(false, false, false, false, "e1:4:4:3:2=Decay|3=Leach", "4:3:2=Decay|3=Leach", empty, 4, 3);
    Unit(r, "U-LRES-4", D(lr4) == "{2:Decay,3:Leach}", D(lr4));
    Dictionary<int, string> lr5 = LegacyResult(false, false, false, false, "e1:4:4:3:2=Decay|3=Leach", "4:3:2=Decay|3=Leach", burnt, 4, 3);
    Unit(r, "U-LRES-5", lr5 == null, D(lr5));
    Dictionary<int, string> lr6 = LegacyResult(false, false, false, true, null, "4:3:2=Decay|3=Leach", empty, 4, 3);
    Unit(r, "U-LRES-6", D(lr6) == "{2:Decay,3:Leach}", D(lr6));
    Dictionary<int, string> lr7 = LegacyResult(false, false, false, false, null, "4:3:2=Decay|3=Leach", empty, 4, 3);
    Unit(r, "U-LRES-7", lr7 == null, D(lr7));
    Dictionary<int, string> lr8 = LegacyResult(false, false, true, true, "e1:4:4:3:2=Decay|3=Leach", "4:3:2=Decay|3=Leach", burnt, 4, 3);
    Unit(r, "U-LRES-8", D(lr8) == "{2:Decay,3:Leach}", D(lr8));
    Dictionary<int, string> lr9 = LegacyResult(false, true, false, true, null, "4:3:2=Decay|3=Leach", empty, 4, 3);
    Unit(r, "U-LRES-9", lr9 == null, D(lr9));
    Dictionary<int, string> lr10 = LegacyResult(false, false, false, true, "e1:4:4:3:2=Decay", "4:3:2=Decay|3=Leach", burnt, 4, 3);
    Unit(r, "U-LRES-10", D(lr10) == "{2:Decay,3:Leach}", D(lr10));
    Dictionary<int, string> lr11 = LegacyResult(false, false, false, false, "e1:4:4:3:2=Decay", "4:3:2=Decay|3=Leach", empty, 4, 3);
    Unit(r, "U-LRES-11", lr11 == null, D(lr11));

    // In legacy form with no epoch, the legacy key carries "nonce:game:cycle:card" verbatim and
    // the epoch key is "".
    bool bform = LegacyPickForm(false, 1, 2, false);
    Hashtable bpub = BridgePublish("ffa_r", null, 4, 3, "Decay", bform);
    string bverbatim = string.Format(CultureInfo.InvariantCulture, "{0}:{1}:{2}:{3}", "ffa_r", 4, 3, "Decay");
    Unit(r, "U-BRIDGE-1", bform && bpub[LegacyPickKey] as string == bverbatim && bpub[PickEpochKey] as string == "",
      "form=" + B(bform) + " pk=" + S(bpub[LegacyPickKey] as string) + " pe=" + S(bpub[PickEpochKey] as string));

    // Seat 2 comes from BridgePublish and seat 3 is written by hand, so a legacy-key reader must
    // return both picks.
    Dictionary<int, Hashtable> seats = new Dictionary<int, Hashtable>
      { { 2, bpub }, { 3, new Hashtable { { LegacyPickKey, "ffa_r:4:3:Leach" } } } };
    Dictionary<int, string> got = OlderCollect(seats, "ffa_r", 4, 3);
    Unit(r, "U-BRIDGE-2", D(got) == "{2:Decay,3:Leach}", D(got));

    bool cform;
    // With no epoch data, the phase result must equal the plain legacy parse and report that the
    // legacy form was used.
    Dictionary<int, string> cres = PhaseResult(false, null, "4:3:2=Decay|3=Leach", null, 1, true, true, empty, 4, 3, out cform);
    Dictionary<int, string> old = ResultFromLegacy("4:3:2=Decay|3=Leach", 4, 3);
    Unit(r, "U-BRIDGE-3", cform && cres != null && D(cres) == D(old) && D(old) == "{2:Decay,3:Leach}",
      D(cres) + " vs " + D(old) + " legacy=" + B(cform));

    bool ecur, ecur2;
    // Under epoch "e1" only the epoch string's seat 2 is seen. Swapping in the EpochAtUse result
    // (null, see U-BRIDGE-7) switches to the legacy string with both seats.
    Dictionary<int, string> seen = PhaseResult(false, "e1:4:4:3:2=Decay", "4:3:2=Decay|3=Leach", "e1", 4, false, true, empty, 4, 3, out ecur);
    Dictionary<int, string> seen2 = PhaseResult(false, "e1:4:4:3:2=Decay", "4:3:2=Decay|3=Leach", EpochAtUse("e1", 4, 1), 1, true, true, empty, 4, 3, out ecur2);
    Unit(r, "U-BRIDGE-4", !ecur && D(seen) == "{2:Decay}" && ecur2 && D(seen2) == "{2:Decay,3:Leach}",
      D(seen) + " legacy=" + B(ecur) + "; " + D(seen2) + " legacy=" + B(ecur2));

    // Outside legacy form the legacy key is "", and a seat still holding the older legacy-form
    // table yields no pick and no callback under epoch "e1".
    bool dform = LegacyPickForm(false, 4, 2, true);
    Hashtable dpub = BridgePublish("ffa_r", "e1", 4, 3, "Decay", dform);
    Dictionary<int, Hashtable> stale = new Dictionary<int, Hashtable> { { 2, bpub } };
    List<int> heard5 = new List<int>();
    Dictionary<int, string> miss = CollectPicksFrom(new List<int> { 2 },
      delegate (int pid) { return stale[pid]; }, "ffa_r", "e1", 4, 3, delegate (int p, string c) { heard5.Add(p); });
    Unit(r, "U-BRIDGE-5", !dform && (dpub[LegacyPickKey] as string) == "" && miss.Count == 0 && heard5.Count == 0,
      "form=" + B(dform) + " pk=" + S(dpub[LegacyPickKey] as string) + " got=" + D(miss) + " heard=" + I(heard5.Count));
    // Seat 2 now has the epoch-form table while seat 3 has only a legacy key; the callback is
    // expected only for seat 3, yet both picks are collected.
    seats[2] = dpub;
    List<int> heard6 = new List<int>();
    Dictionary<int, string> both = CollectPicksFrom(new List<int> { 2, 3 },
      delegate (int pid) { return seats[pid]; }, "ffa_r", "e1", 4, 3, delegate (int p, string c) { heard6.Add(p); });
    Unit(r, "U-BRIDGE-6", D(both) == "{2:Decay,3:Leach}" && heard6.Count == 1 && heard6[0] == 3, D(both) + " heard=" + L(heard6));

    // EpochAtUse gives null here, so the published epoch key is "" and the legacy reader still
    // sees both seats.
    string pre = EpochAtUse("e1", 4, 1);
    seats[2] = BridgePublish("ffa_r", pre, 4, 3, "Decay", LegacyPickForm(false, 1, 2, false));
    Dictionary<int, string> sep = OlderCollect(seats, "ffa_r", 4, 3);
    Unit(r, "U-BRIDGE-7", pre == null && D(sep) == "{2:Decay,3:Leach}" && (seats[2][PickEpochKey] as string) == "", "ep=" + S(pre) + " got=" + D(sep));

    // A legacy string that omits seat 2 must produce a map without seat 2, matching the plain
    // parse.
    Dictionary<int, string> cor = LegacyResult(false, false, true, true, null, "4:3:3=Leach", empty, 4, 3);
    Unit(r, "U-BRIDGE-8", cor != null && D(cor) == D(ResultFromLegacy("4:3:3=Leach", 4, 3)) && !cor.ContainsKey(2), D(cor));

    // With the third flag set, or the fourth set with an epoch string for another game and cycle,
    // the legacy map is still returned.
    Dictionary<int, string> mix = LegacyResult(false, false, true, false, "e1:4:4:3:2=Decay|3=Leach", "4:3:2=Decay|3=Leach", empty, 4, 3);
    Unit(r, "U-BRIDGE-9", mix != null && D(mix) == D(ResultFromLegacy("4:3:2=Decay|3=Leach", 4, 3)), D(mix));
    Dictionary<int, string> mix2 = LegacyResult(false, false, false, true, "e0:4:4:2:2=Gamble", "4:3:2=Decay|3=Leach", empty, 4, 3);
    Unit(r, "U-BRIDGE-10", mix2 != null && D(mix2) == D(ResultFromLegacy("4:3:2=Decay|3=Leach", 4, 3)), D(mix2));
  }
}
}
