/*
 * Checks a simulated multi-seat game against expectations written as compact spec strings, and
 * reports each mismatch through Fail as a tagged message. ParseSpec turns a spec into a GameRec,
 * and Exp reads a seat's expected value from it, falling back to a default. StartChecks runs once
 * per record and sets G1, which later gates the CS-agreement and card checks in EdgeChecks and the
 * phase agreement in OnResultWritten. EdgeChecks compares each present seat's frozen, candidate,
 * CS, gate and advert values, then checks agreement, edge witnesses and provenance across seats.
 * Walks wraps scripts as named cases, and Ordered repeats a case once per ordering.
 */
using System;
using System.Collections.Generic;

namespace CompetitiveRounds
{
    internal static partial class FfaNumberingRules
    {
        internal static partial class SittingModel
        {
            private sealed partial class Model
            {
                /// <summary>
                /// Accepts only the next report in sequence: with GamesPlayed 2, k 3 is taken and k
                /// 2 or k 4 returns with no effect. In a checked room, a game not in stub.Locked
                /// raises SETTLE-LOCK, but GamesPlayed still moves to k, so later reports are
                /// judged from the new count.
                /// </summary>
                private void Report(Room room, int k)
                {
                    Stub stub = room.Stub;
                    if (k != stub.GamesPlayed + 1) return;
                    if (room.Checked && !stub.Locked.Contains(k))
                        Fail("SETTLE-LOCK g" + I(room.PhysGame) + " _r" + I(k)
                            + " accepted, game " + I(k) + " never locked");
                    stub.GamesPlayed = k;
                }

                private sealed class Votes
                {
                    internal Cyc Id;
                    internal List<Prov> From;
                }

                /// <summary>
                /// Seat names are single letters because ParseSpec keys each per-seat value by the
                /// first character of its token, and Exp matches that key against Seat.Name.
                /// </summary>
                internal Seat[] Abcd()
                {
                    return new Seat[] { NewSeat("A"), NewSeat("B"), NewSeat("C"), NewSeat("D") };
                }

                internal void Tick()
                {
                    TickOnce();
                }

                /// <summary>
                /// Joins every listed seat first, then hands the spec and a game count of 3 to
                /// Games, so each seat is present before any game is played.
                /// </summary>
                internal void S0(Room room, string spec, params Seat[] seats)
                {
                    JoinAll(room, seats);
                    Games(room, 3, spec);
                }

                /// <summary>
                /// Gives a seat prior games in a separate history room so it arrives elsewhere
                /// carrying state. One unit of time passes after joining and one after leaving. The
                /// casts on null choose which Play overload receives no spec and no options. When
                /// missedTeardown is set, FastLeave is used instead of Leave.
                /// </summary>
                internal void FoughtElsewhere(Seat s, string roomName, int games, bool missedTeardown)
                {
                    Room r = NewHistoryRoom(roomName);
                    Join(s, r, "ready", false);
                    Advance(1.0);
                    for (int i = 1; i <= games; i++) Play(r, (string)null, (Opts)null);
                    if (missedTeardown) FastLeave(s); else Leave(s);
                    Advance(1.0);
                }

                /// <summary>
                /// Splits the spec on ';', and each segment is a field name followed by tokens. "N
                /// v" replaces Key, which otherwise equals n, and an unparsable v leaves Key
                /// unchanged. A token starting with an upper-case letter sets a per-seat value; any
                /// other token sets the field's global value, and the last one wins. Example: "RG
                /// A3 B-; G 0" gives PerSeat["RG"] = {A:"3", B:"-"} and Global["G"] = "0".
                /// </summary>
                private static GameRec ParseSpec(int n, string spec)
                {
                    GameRec rec = new GameRec { N = n, Key = n };
                    if (string.IsNullOrEmpty(spec)) return rec;
                    foreach (string seg in spec.Split(';'))
                    {
                        string[] toks = seg.Trim().Split(new char[] { ' ' },
                            StringSplitOptions.RemoveEmptyEntries);
                        // Skips empty segments, such as one left by a trailing ';', and bare field
                        // names with no value.
                        if (toks.Length < 2) continue;
                        string f = toks[0];
                        if (f == "N") { bool ok; int v = ParseInt(toks[1], out ok); if (ok) rec.Key = v; continue; }
                        for (int i = 1; i < toks.Length; i++)
                        {
                            string tok = toks[i];
                            // tok[0] is always present because RemoveEmptyEntries drops
                            // zero-length tokens.
                            if (char.IsUpper(tok[0]))
                            {
                                Dictionary<string, string> m;
                                if (!rec.PerSeat.TryGetValue(f, out m))
                                { m = new Dictionary<string, string>(); rec.PerSeat[f] = m; }
                                // Only the first character names the seat, so "A12" sets seat A to
                                // "12".
                                m[tok.Substring(0, 1)] = tok.Substring(1);
                            }
                            else
                            {
                                rec.Global[f] = tok;
                            }
                        }
                    }
                    return rec;
                }

                /// <summary>
                /// Spectators and NoMod seats are not fighters. They get "-" defaults in EdgeChecks
                /// and never take global spec values.
                /// </summary>
                private static bool IsFighter(Seat s)
                {
                    return !s.Spectator && !s.NoMod;
                }

                /// <summary>
                /// A per-seat entry applies to any seat. A global entry applies only to fighters,
                /// so Global["G"]="0" leaves a spectator at its default of "-".
                /// </summary>
                private string Exp(Seat s, string field, string dflt)
                {
                    Dictionary<string, string> m;
                    string v;
                    if (_game.PerSeat.TryGetValue(field, out m) && m.TryGetValue(s.Name, out v)) return v;
                    if (IsFighter(s) && _game.Global.TryGetValue(field, out v)) return v;
                    return dflt;
                }

                /// <summary>
                /// Any value below 1 prints as "-", so 0 and -1 both compare equal to an
                /// expectation of "-" (none).
                /// </summary>
                private static string Num(int v) { return v < 1 ? "-" : I(v); }

                /// <summary>
                /// Sorts a copy by ordinal name so failure messages list seats in the same order
                /// whatever order the input came in.
                /// </summary>
                private static List<Seat> ByName(IEnumerable<Seat> seats)
                {
                    List<Seat> l = new List<Seat>(seats);
                    l.Sort(delegate(Seat a, Seat b) { return string.CompareOrdinal(a.Name, b.Name); });
                    return l;
                }

                // One failure per expected value, naming who held it, who should
                // have, and what was expected.
                private void Expected(string field, List<Miss> misses)
                {
                    // Groups misses by expected value in first-seen order. If every seat in a
                    // group observed "-", the message names them as holding none. Otherwise it
                    // lists each seat with its observation. Example: A obs "-" and B obs "3", both
                    // expecting "4", give one failure "RG{A-,B3} expected 4".
                    List<string> exps = new List<string>();
                    foreach (Miss mm in misses) if (!exps.Contains(mm.Exp)) exps.Add(mm.Exp);
                    foreach (string exp in exps)
                    {
                        List<string> names = new List<string>();
                        List<string> obs = new List<string>();
                        bool none = true;
                        foreach (Miss mm in misses)
                            if (mm.Exp == exp)
                            {
                                names.Add(mm.Seat);
                                obs.Add(mm.Seat + mm.Obs);
                                if (mm.Obs != "-") none = false;
                            }
                        // An expected "-" is spelled out as "none" in the message.
                        string ex = exp == "-" ? "none" : exp;
                        Fail(none
                            ? "EXPECTED g" + I(_game.N) + " " + field + " none, expected "
                                + ex + " on " + string.Join(",", names.ToArray())
                            : "EXPECTED g" + I(_game.N) + " " + field + "{" + string.Join(",", obs.ToArray())
                                + "} expected " + ex);
                    }
                }

                // Badge failures, one per distinct prop value holding them all.
                private void ExpectedAdvert(List<Miss> misses)
                {
                    // Groups by the observed and expected pair, so seats expecting the same advert
                    // but showing different values get separate failures.
                    List<string> keys = new List<string>();
                    foreach (Miss mm in misses)
                    {
                        string k = mm.Obs + "|" + mm.Exp;
                        if (!keys.Contains(k)) keys.Add(k);
                    }
                    foreach (string key in keys)
                    {
                        List<string> names = new List<string>();
                        string obs = null;
                        string exp = null;
                        foreach (Miss mm in misses)
                            if (mm.Obs + "|" + mm.Exp == key)
                            {
                                names.Add(mm.Seat);
                                // Every member of the group shares these two values, so the last
                                // match stands for the whole group.
                                obs = mm.Obs;
                                exp = mm.Exp;
                            }
                        Fail("EXPECTED g" + I(_game.N) + " advert{" + string.Join(",", names.ToArray())
                            + "} " + obs + " expected " + exp);
                    }
                }

                /// <summary>
                /// RoomGame counts only if it was recorded for the room object the seat holds now.
                /// A null Obj or a stale recording gives -1.
                /// </summary>
                private static int TruthRG(Seat s)
                {
                    if (s.Obj == null || s.RoomGameRoom != s.Obj) return -1;
                    return s.RoomGame;
                }

                /// <summary>
                /// A ticket wins when it names a game, was taken after the start and belongs to the
                /// current object. Otherwise the published number is used if it is at least 1, and
                /// -1 means no candidate.
                /// </summary>
                private static int TruthCand(Seat s)
                {
                    if (s.TicketGame >= 1 && s.TicketAfterStart
                        && s.Obj != null && s.TicketRoom == s.Obj) return s.TicketGame;
                    int b = PublishedGameNumber(s);
                    return b >= 1 ? b : -1;
                }

                /// <summary>
                /// True only when the seat's last start happened on its current object and during
                /// this room's physical game.
                /// </summary>
                private static bool StartedHere(Seat s, Room room)
                {
                    return s.Obj != null && s.LastStartObj == s.Obj
                        && s.LastStartPhys == room.PhysGame;
                }

                /// <summary>
                /// The first latched game counts only if it was latched during this room's physical
                /// game on the current object; otherwise -1.
                /// </summary>
                private static int ObsCS(Seat s, Room room)
                {
                    if (s.FirstLatchPhys != room.PhysGame || s.Obj == null
                        || s.FirstLatchObj != s.Obj) return -1;
                    return s.FirstLatchGame;
                }

                /// <summary>
                /// StartChecked is set before any checking, so a second call for the same record
                /// does nothing. Starters that are Current or NoMod are skipped. Every other
                /// starter must have entries in both StartRG and StartG, since the dictionary
                /// indexer throws on a missing key.
                /// </summary>
                private void StartChecks(Room room)
                {
                    GameRec rec = _game;
                    if (!room.Checked || rec == null || rec.StartChecked) return;
                    rec.StartChecked = true;
                    string key = I(rec.Key);
                    List<Miss> eRg = new List<Miss>();
                    List<string> sRg = new List<string>();
                    List<string> sG = new List<string>();
                    HashSet<int> rgVals = new HashSet<int>();
                    HashSet<bool> gVals = new HashSet<bool>();
                    int armed = 0;
                    bool allArmed = true;
                    foreach (Seat st in ByName(rec.Starters))
                    {
                        if (st.Current || st.NoMod) continue;
                        int rgObs = rec.StartRG[st];
                        bool gObs = rec.StartG[st];
                        armed++;
                        if (!gObs) allArmed = false;
                        string expR = Exp(st, "RG", key);
                        if (Num(rgObs) != expR) eRg.Add(new Miss { Seat = st.Name, Obs = Num(rgObs), Exp = expR });
                        sRg.Add(st.Name + Num(rgObs));
                        sG.Add(st.Name + (gObs ? "1" : "0"));
                        if (rgObs >= 1) rgVals.Add(rgObs);
                        gVals.Add(gObs);
                    }
                    // G1 is true only when at least one starter was counted and every counted
                    // starter had G set. Starters A true and B false give false, and no counted
                    // starters also give false. It is set before the DeckOnly exit so later steps
                    // can still read it.
                    rec.G1 = armed > 0 && allArmed;
                    if (DeckOnly) return;   // the deck pass reads none of this
                    Expected("RG", eRg);
                    // Only values of 1 or more are collected. A3, B3, C- therefore pass, while A3,
                    // B4 fail as two numbers.
                    if (rgVals.Count > 1)
                        Fail("two numbers g" + I(rec.N) + " RG{" + string.Join(",", sRg.ToArray()) + "}");
                    // A global XG entry in the spec lets starters disagree on G without a failure.
                    if (gVals.Count > 1 && !rec.Global.ContainsKey("XG"))
                        Fail("AGREE-G g" + I(rec.N) + " G{" + string.Join(",", sG.ToArray()) + "}");
                }

                /// <summary>
                /// Runs only for mixed records. In each phase that has both Applied and Ident data,
                /// seats are taken by name. Every later seat with a non-null identity is compared
                /// through D with the first seat that had the same identity. _deckChecks counts the
                /// phases where some identity was shared.
                /// </summary>
                private void DeckChecks()
                {
                    GameRec rec = _game;
                    if (rec == null || !rec.Mixed) return;
                    foreach (int phase in rec.Phases)
                    {
                        Dictionary<Seat, Dictionary<int, string>> applied;
                        Dictionary<Seat, string> ident;
                        if (!rec.Applied.TryGetValue(phase, out applied)
                            || !rec.Ident.TryGetValue(phase, out ident)) continue;
                        Dictionary<string, Seat> firstAt = new Dictionary<string, Seat>();
                        bool shared = false;
                        foreach (Seat st in ByName(applied.Keys))
                        {
                            string id;
                            if (!ident.TryGetValue(st, out id) || id == null) continue;
                            Seat first;
                            if (!firstAt.TryGetValue(id, out first))
                            {
                                firstAt[id] = st;
                                continue;
                            }
                            shared = true;
                            if (D(applied[first]) != D(applied[st]))
                                Fail("DECK " + rec.PhaseLabel[phase] + " at " + id + " " + first.Name
                                    + D(applied[first]) + " " + st.Name + D(applied[st]));
                        }
                        if (shared) _deckChecks++;
                    }
                }

                /// <summary>
                /// DeckChecks runs before the DeckOnly exit, so a deck-only pass still gets deck
                /// checks. The later stages check per-seat expectations, F agreement, edge
                /// witnesses, provenance, CS agreement and card application, and the last two run
                /// only under G1. Seats absent from ran are checked against expectations but take
                /// no part in the agreement stages.
                /// </summary>
                private void EdgeChecks(Room room, List<Seat> ran)
                {
                    GameRec rec = _game;
                    if (rec == null) return;
                    DeckChecks();
                    if (DeckOnly) return;
                    string gn = I(rec.N);
                    string key = I(rec.Key);
                    List<Seat> present = ByName(room.Present);
                    HashSet<Seat> ranSet = new HashSet<Seat>(ran);
                    List<Miss> eF = new List<Miss>();
                    List<Miss> eCand = new List<Miss>();
                    List<Miss> eCs = new List<Miss>();
                    List<Miss> eG = new List<Miss>();
                    List<Miss> eAdvert = new List<Miss>();
                    Dictionary<Seat, int> held = new Dictionary<Seat, int>();
                    List<string> liveMissing = new List<string>();
                    int count = 0;
                    bool expectsF = false;
                    foreach (Seat st in present)
                    {
                        bool fighter = IsFighter(st);
                        bool didRun = ranSet.Contains(st);
                        // A Current seat reports its pinned value for both frozen and candidate;
                        // other seats that ran read both from Snap for their object. Seats that
                        // did not run get -1.
                        int pinned = st.PinFrozen >= 1 ? st.PinFrozen : -1;
                        int frozen = !didRun ? -1 : st.Current ? pinned : st.Snap.Frozen(st.Obj);
                        int cand = !didRun ? -1 : st.Current ? pinned : st.Snap.Candidate(st.Obj);
                        int cs = ObsCS(st, room);
                        // Non-fighters show "-", and Current seats always show "0" whatever
                        // GateNow would say.
                        string gate = !fighter ? "-" : st.Current ? "0" : GateNow(st) ? "1" : "0";
                        string advert = StrProp(st, st, KRg) ?? "none";
                        bool started = fighter && didRun && StartedHere(st, room);
                        // F and CAND default to the key only for fighters that ran and started
                        // here. CS and G default to the key and "1" for every fighter, whether or
                        // not it ran.
                        string expF = Exp(st, "F", started ? key : "-");
                        string expCand = Exp(st, "CAND", started ? key : "-");
                        string expCs = Exp(st, "CS", fighter ? key : "-");
                        string expG = Exp(st, "G", fighter ? "1" : "-");
                        string expAdvert = st.ExpAdvert ?? "none";
                        if (Num(frozen) != expF) eF.Add(new Miss { Seat = st.Name, Obs = Num(frozen), Exp = expF });
                        if (Num(cand) != expCand) eCand.Add(new Miss { Seat = st.Name, Obs = Num(cand), Exp = expCand });
                        if (Num(cs) != expCs) eCs.Add(new Miss { Seat = st.Name, Obs = Num(cs), Exp = expCs });
                        if (gate != expG) eG.Add(new Miss { Seat = st.Name, Obs = gate, Exp = expG });
                        if (advert != expAdvert) eAdvert.Add(new Miss { Seat = st.Name, Obs = advert, Exp = expAdvert });
                        if (!didRun) continue;
                        held[st] = frozen;
                        if (frozen >= 1) count++;
                        if (expF != "-") expectsF = true;
                        // Flags a non-current seat that started here and was holding at freeze
                        // time but froze no number.
                        if (!st.Current && StartedHere(st, room) && st.HeldAtFreeze && frozen < 1)
                            liveMissing.Add(st.Name);
                    }
                    Expected("F", eF);
                    Expected("cand", eCand);
                    Expected("CS", eCs);
                    Expected("G", eG);
                    ExpectedAdvert(eAdvert);
                    if (liveMissing.Count > 0)
                        Fail("LIVE-F g" + gn + " F none on " + string.Join(",", liveMissing.ToArray()));
                    // _counts gets one entry per game, pairing the game number with how many seats
                    // froze a number.
                    _counts.Add("g" + gn + ":" + I(count));
                    // Fails when some seat was expected to freeze a number but none did.
                    if (expectsF && count == 0)
                        Fail("LIVE-F g" + gn + " count 0");

                    HashSet<int> fVals = new HashSet<int>();
                    List<string> fList = new List<string>();
                    foreach (Seat st in present)
                    {
                        if (!held.ContainsKey(st)) continue;
                        fList.Add(st.Name + Num(held[st]));
                        if (held[st] >= 1) fVals.Add(held[st]);
                    }
                    if (fVals.Count > 1)
                        Fail("two numbers g" + gn + " F{" + string.Join(",", fList.ToArray()) + "}");

                    // Each non-current seat holding a number turns its witness list into a key by
                    // sorting it ordinally and joining with commas. Seats are grouped by that key
                    // in first-seen order, and the group's value comes from its first seat. More
                    // than one key fails AGREE-E.
                    List<string> edgeKeys = new List<string>();
                    Dictionary<string, List<string>> edgeSeats = new Dictionary<string, List<string>>();
                    Dictionary<string, int> edgeValue = new Dictionary<string, int>();
                    foreach (Seat st in present)
                    {
                        if (!held.ContainsKey(st) || st.Current || held[st] < 1 || st.EdgeWitnesses == null) continue;
                        List<string> edges = new List<string>(st.EdgeWitnesses);
                        edges.Sort(string.CompareOrdinal);
                        string ek = string.Join(",", edges.ToArray());
                        if (!edgeSeats.ContainsKey(ek))
                        {
                            edgeSeats[ek] = new List<string>();
                            edgeKeys.Add(ek);
                            edgeValue[ek] = held[st];
                        }
                        edgeSeats[ek].Add(st.Name);
                    }
                    if (edgeKeys.Count > 1)
                    {
                        List<string> parts = new List<string>();
                        foreach (string ek in edgeKeys)
                            parts.Add("E{" + ek + "} on " + string.Join(",", edgeSeats[ek].ToArray()));
                        Fail("AGREE-E g" + gn + " " + string.Join("; ", parts.ToArray()));
                    }
                    foreach (string ek in edgeKeys)
                    {
                        List<string> wrong = new List<string>();
                        foreach (string name in ek.Split(','))
                        {
                            // An empty witness list joins to "", which splits back into one empty
                            // name, so that name is skipped.
                            if (name.Length == 0) continue;
                            Seat who = null;
                            foreach (Seat p in room.Present) if (p.Name == name) who = p;
                            // A witness not present counts as holding -1. A Current witness is
                            // read through WitnessOf, and any other through TruthRG.
                            int holds = who == null ? -1 : who.Current ? WitnessOf(who, who) : TruthRG(who);
                            if (holds != edgeValue[ek]) wrong.Add(name + " holds " + N(holds));
                        }
                        if (wrong.Count > 0)
                            Fail("AGREE-E g" + gn + " E{" + ek + "} on " + string.Join(",", edgeSeats[ek].ToArray())
                                + ": " + string.Join(", ", wrong.ToArray()));
                    }

                    // A held number is sourced if it matches the master's value (when the master
                    // is a fighter) or the TruthRG of a non-current fighter whose KRg prop equals
                    // the room's advertised value. Any non-current held number of 1 or more
                    // outside that set fails provenance.
                    HashSet<int> sources = new HashSet<int>();
                    Seat master = room.Master;
                    if (master != null && IsFighter(master))
                        sources.Add(master.Current ? WitnessOf(master, master) : TruthRG(master));
                    string advertised = AdvertValue(RoomKey(room.Name));
                    foreach (Seat st in present)
                        if (IsFighter(st) && !st.Current && StrProp(st, st, KRg) == advertised)
                            sources.Add(TruthRG(st));
                    List<string> heldList = new List<string>();
                    bool unsourced = false;
                    foreach (Seat st in present)
                    {
                        if (!held.ContainsKey(st) || st.Current || held[st] < 1) continue;
                        heldList.Add(st.Name + I(held[st]));
                        if (!sources.Contains(held[st])) unsourced = true;
                    }
                    if (unsourced)
                        Fail("provenance g" + gn + " F{" + string.Join(",", heldList.ToArray()) + "}");

                    if (rec.G1)
                    {
                        // When the master has no CS or is not a fighter, the room's KSeq prop
                        // stands in for it, and an unparsable prop leaves -1. With -1 as the
                        // reference, any fighter showing a CS of 1 or more counts as disagreeing;
                        // fighters showing none never do.
                        int masterCs = master != null && IsFighter(master) ? ObsCS(master, room) : -1;
                        string seqProp;
                        if (masterCs < 1 && room.Props.TryGetValue(KSeq, out seqProp))
                        {
                            bool ok;
                            int v = ParseInt(seqProp, out ok);
                            if (ok) masterCs = v;
                        }
                        bool csDisagree = false;
                        List<string> csList = new List<string>();
                        foreach (Seat st in present)
                        {
                            if (!IsFighter(st)) continue;
                            int obs = ObsCS(st, room);
                            csList.Add(st.Name + Num(obs));
                            if (obs >= 1 && obs != masterCs) csDisagree = true;
                        }
                        if (csDisagree)
                            Fail("AGREE-CS g" + gn + " CS{" + string.Join(",", csList.ToArray()) + "}");
                    }

                    // Runs only when the master is a non-current fighter and the record is not
                    // disturbed. Every phase needs a Manifest entry. Each fighter must then have
                    // every pick as a key in its applied map for that phase, and a phase with no
                    // Applied data counts as zero hits.
                    if (rec.G1 && !rec.Disturbed && master != null && IsFighter(master) && !master.Current)
                    {
                        int appliedTotal = 0;
                        int pickTotal = 0;
                        foreach (int phase in rec.Phases)
                        {
                            string label = rec.PhaseLabel[phase];
                            List<int> picks;
                            if (!rec.Manifest.TryGetValue(phase, out picks))
                            {
                                Fail("CARDS " + label + " no result written");
                                continue;
                            }
                            Dictionary<Seat, Dictionary<int, string>> bySeat;
                            rec.Applied.TryGetValue(phase, out bySeat);
                            foreach (Seat f in Fighters(room))
                            {
                                Dictionary<int, string> got = null;
                                if (bySeat != null) bySeat.TryGetValue(f, out got);
                                int hit = 0;
                                foreach (int pick in picks)
                                    if (got != null && got.ContainsKey(pick)) hit++;
                                appliedTotal += hit;
                                // Totals add up over fighters: two fighters with three picks each
                                // give a denominator of 6 in _cards.
                                pickTotal += picks.Count;
                                if (hit != picks.Count)
                                    Fail("CARDS " + label + " " + f.Name + " applied " + I(hit)
                                        + " of " + I(picks.Count) + " picks");
                            }
                        }
                        _cards.Add("g" + gn + ":" + I(appliedTotal) + "/" + I(pickTotal));
                    }
                }

                /// <summary>
                /// Only for a checked room whose game has G1. Present seats whose phase is not at
                /// stage 3 and whose game is 1 or more must match the written phase's Game and
                /// Cycle; seats without a phase are left out.
                /// </summary>
                private void OnResultWritten(Seat s, Phase ph)
                {
                    Room room = s.R;
                    if (room == null || !room.Checked || _game == null || !_game.G1) return;
                    bool disagree = false;
                    List<string> items = new List<string>();
                    foreach (Seat m in ByName(room.Present))
                    {
                        if (m.Ph == null || m.Ph.Stage == 3 || m.Ph.Game < 1) continue;
                        items.Add(m.Name + I(m.Ph.Game) + ":" + I(m.Ph.Cycle));
                        if (m.Ph.Game != ph.Game || m.Ph.Cycle != ph.Cycle) disagree = true;
                    }
                    if (disagree)
                        Fail("AGREE-P g" + I(_game.N) + " P{" + string.Join(",", items.ToArray()) + "}");
                }

                /// <summary>
                /// An lp below 1 means the seat declined. A true RG takes priority, then the
                /// candidate, and with neither the seat must decline. Example: RG -1, candidate 5,
                /// lp 0 gives "declined with candidate 5".
                /// </summary>
                private void CheckLivePoints(Room room, Seat m, int lp)
                {
                    string head = "LIVE-POINTS g" + I(room.PhysGame) + " " + m.Name + " ";
                    int rg = TruthRG(m);
                    int cand = TruthCand(m);
                    if (rg >= 1)
                    {
                        if (lp != rg)
                            Fail(head + (lp >= 1 ? "sent " + I(lp) : "declined") + ", expected RG " + I(rg));
                    }
                    else if (cand >= 1)
                    {
                        if (lp != cand)
                            Fail(lp >= 1
                                ? head + "sent " + I(lp) + ", expected the candidate " + I(cand)
                                : head + "declined with candidate " + I(cand));
                    }
                    else if (lp >= 1)
                    {
                        Fail(head + "sent " + I(lp) + ", expected a decline");
                    }
                }

                /// <summary>
                /// Leavers are keyed by the same value as Seat.Steam, and one still present is
                /// skipped. A Current seat counts a leaver as listed in the game when the stamp
                /// equals its GameNumber; other seats use LeftInGame against LocalGameSeq. Points
                /// are compared only when both the listing and the truth agree the leaver left in
                /// this game.
                /// </summary>
                private void CheckLeavers(Room room, Seat s)
                {
                    foreach (KeyValuePair<string, Leaver> kv in s.Leavers)
                    {
                        Leaver lv = kv.Value;
                        bool stillHere = false;
                        foreach (Seat p in room.Present) if (p.Steam == kv.Key) stillHere = true;
                        if (stillHere) continue;
                        bool listedInGame = s.Current
                            ? lv.Stamp == s.GameNumber
                            : LeftInGame(lv.Stamp, s.LocalGameSeq);
                        bool leftInGame = lv.TruthGame == room.PhysGame;
                        string head = "LEAVER g" + I(room.PhysGame) + " body lists " + lv.Name + " ";
                        if (leftInGame && !listedInGame)
                            Fail(head + "absent (left in g" + I(lv.TruthGame) + ")");
                        else if (!leftInGame && listedInGame)
                            Fail(head + "left in game (left in g" + I(lv.TruthGame) + ")");
                        else if (leftInGame && lv.PointsAtLeave != lv.TruthPoints)
                            Fail(head + "with " + I(lv.PointsAtLeave) + " points (left at " + I(lv.TruthPoints) + ")");
                    }
                }

                /// <summary>
                /// One mismatch, with observed and expected values kept as strings and "-" meaning
                /// none, so Expected and ExpectedAdvert can group them.
                /// </summary>
                private sealed class Miss
                {
                    internal string Seat;
                    internal string Obs;
                    internal string Exp;
                }
            }
            private static partial class Walks
            {
                // One named case, run from a clean host.
                private static void Case(SelfTestResult r, string id, Action<Model> script)
                {
                    new Model(r, id).Run(script);
                }

                // Every case affected by processing order runs under all three
                // orders, each under its own case name; the body receives the
                // order character.
                private static void Ordered(SelfTestResult r, string id, Action<Model, char> script)
                {
                    // Runs the case three times with order characters '1', '2' and '3', so
                    // OrderNames must hold at least three names.
                    for (int o = 0; o < 3; o++)
                    {
                        // ord is declared inside the loop so each delegate captures its own value.
                        // Capturing the for variable o would share one variable across all
                        // iterations.
                        char ord = (char)('1' + o);
                        Case(r, id + "(" + OrderNames[o] + ")", delegate (Model m)
                        {
                            script(m, ord);
                        });
                    }
                }

                // Per-seat options with one ordering character assigned.
                private static Opts With(Seat s, char ord)
                {
                    // The nested initializer assigns through the indexer of the Order collection
                    // Opts already holds, rather than replacing it, so Order must exist once Opts
                    // is constructed.
                    return new Opts { Order = { [s] = ord } };
                }
            }
        }
    }
}
