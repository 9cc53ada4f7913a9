using System;
using System.Collections.Generic;
using System.Globalization;

namespace CompetitiveRounds
{
    internal static partial class FfaNumberingRules
    {
        internal static partial class SittingModel
        {
            private sealed partial class Model
            {
                private int _epochN;
                // The game each seat latches its card sequence to, fixed at its start.
                private readonly Dictionary<Seat, int> _latchWant = new Dictionary<Seat, int>();

                internal void Enter(Seat s)
                {
                    EnterPhase(s, _winnerNow);
                }

                internal void HoldPick(Seat s)
                {
                    s.HoldPick = true;
                }

                // Releases a held pick: it goes out now if the seat's phase is still open.
                internal void Pick(Seat s)
                {
                    s.HoldPick = false;
                    if (s.Ph != null && s.Ph.Stage != 3) PublishPick(s, s.Ph);
                }

                /// <summary>
                /// A game start: the seat latches its gate, takes its numbers for the game and
                /// stamps where it started, so the edge reads only this start.
                /// </summary>
                internal void StartSeat(Seat s)
                {
                    Room room = s.R;
                    if (room == null) return;
                    bool gate = DriftGateNow(s);
                    s.GateLatch = gate;
                    s.GateLatchRoom = s.Obj;
                    s.LastStartObj = s.Obj;
                    s.LastStartPhys = room.PhysGame;
                    // Whether the last game here ended with a freeze, before the snapshot re-arms.
                    bool froze = s.Snap.Candidate(s.Obj) >= 0;
                    s.Snap.Clear(s.Obj);
                    s.PinFrozen = -1;
                    s.HeldAtFreeze = false;
                    s.EdgeWitnesses = null;
                    s.CycleNumber = 0;
                    CardSeqReset(s);
                    if (s.Current)
                    {
                        s.GameNumber++;
                        s.LocalGameSeq++;
                    }
                    else
                    {
                        int published = PublishedGameNumber(s);
                        bool carryHere = s.Carry >= 1 && SameIncarnation(s.CarryRoom, s.Obj);
                        int rg, counter;
                        // Without a carry, a room game held from the last start here goes on, unless
                        // that game ended without a freeze.
                        StartNumbers(carryHere, s.Carry, s.HeldRGAtStart && RoomGameOf(s) >= 1, RoomGameOf(s), !froze,
                            !SameIncarnation(s.StartedInRoom, s.Obj), published < 1, published, gate,
                            s.GameNumber, out rg, out counter);
                        s.RoomGame = rg;
                        s.RoomGameRoom = rg >= 1 ? s.Obj : null;
                        s.HeldRGAtStart = rg >= 1;
                        s.GameNumber = counter;
                        s.LocalGameSeq++;
                        s.Carry = -1;
                        s.CarryRoom = null;
                        ClearTicket(s);
                        s.StartedInRoom = s.Obj;
                        WriteOwn(s, KGw, WitnessToPublish(RoomGameOf(s)));
                    }
                    // An older seat or one outside the gate latches its own counter; inside the gate
                    // the seat latches the game of the cycles it takes.
                    int game = s.Current || !gate ? s.GameNumber : -1;
                    _latchWant[s] = game;
                    int seed = game >= 1 ? game : RoomGameOf(s);
                    if (seed >= 1) MasterPublishSeed(s, seed);
                    if (game >= 1) LatchForGame(s, game);
                    if (room.Checked && _game != null && !_game.Starters.Contains(s))
                    {
                        // A game with older and newer seats is compared deck by deck.
                        bool older = false, newer = false;
                        foreach (Seat f in Fighters(room)) { if (f.Current) older = true; else newer = true; }
                        _game.Mixed = older && newer;
                        _game.Starters.Add(s);
                        _game.StartRG[s] = RoomGameOf(s);
                        _game.StartG[s] = gate;
                    }
                }

                /// <summary>
                /// Opens this cycle's pick phase on a seat: the master issues the cycle; the others take
                /// one issued before they entered, else pick for the cycle they expect and take the
                /// master's once the room's value changes.
                /// </summary>
                private void EnterPhase(Seat s, int winnerActor)
                {
                    Room room = s.R;
                    if (room == null || s.NoMod || s.Spectator) return;
                    // One phase per cycle: a second entry in the same cycle is ignored.
                    if (s.Ph != null && s.Ph.Serial == _serial) return;
                    Phase prev = s.Ph;
                    Phase ph = new Phase();
                    ph.Stage = 1;
                    ph.Serial = _serial;
                    ph.Start = T;
                    ph.Deadline = T + RoundS;
                    ph.AdoptedAt = T;
                    ph.LastPublishedDl = -1d;
                    ph.Game = -1;
                    ph.Nonce = room.Name;
                    ph.Gate = GateNow(s);
                    ph.RgNow = RoomGameOf(s);
                    ph.LastMaster = MasterActorOf(s);
                    ph.IPick = s.Actor != winnerActor;
                    ph.Pickers = new List<int>();
                    foreach (Seat f in Fighters(room))
                        if (f.Actor != winnerActor) ph.Pickers.Add(f.Actor);
                    foreach (Seat f in Fighters(room))
                        if (f.Current) ph.SawOlder = true;
                    ph.RawAtEntry = Raw(s, KCyc);
                    ph.RawAtResultEntry = ph.RawAtEntry;
                    s.Ph = ph;
                    s.PendingPick = null;
                    s.HeldPick = null;
                    Cyc seen = ParseCyc(ph.RawAtEntry);
                    if (IsMaster(s))
                    {
                        ph.WasMaster = true;
                        // The cycle after the last this master took in the game, so picks left from
                        // a cycle it already closed are never ahead of it.
                        Adopt(s, ph, OpenerGame(s), Math.Max(_phaseN, s.CycleNumber + 1), null, true, null,
                            " as master (open)");
                    }
                    else if (!s.Current && seen != null && (prev == null || prev.Game < 1 ? LiveNow(s, seen.G, seen.C)
                        : ph.Gate ? LiveNow(s, seen.G, seen.C) && (seen.G != prev.Game || seen.C != prev.Cycle)
                        : seen.G > prev.Game || seen.G == prev.Game && seen.C > prev.Cycle))
                    {
                        // A newer seat takes a cycle issued before it entered, with its epoch: inside
                        // the gate while it is live and not the last phase's, outside only when it is
                        // ahead of the last phase.
                        EpochChangeCheck(s, ph);
                        Adopt(s, ph, seen.G, seen.C, seen.Ids, false, null, " (entry)");
                    }
                    else if (s.GameNumber >= 1)
                    {
                        // Otherwise the seat picks for this cycle of the game it holds, which is the
                        // evidence a master behind it adopts from.
                        Adopt(s, ph, s.GameNumber, _phaseN, ph.Pickers, false, null, " (expected)");
                    }
                    LatchStep(s);
                }

                // The game a master issues: its counter, else the room game, else the first game.
                private static int OpenerGame(Seat s)
                {
                    int g = s.Current || s.GameNumber >= 1 ? s.GameNumber : RoomGameOf(s);
                    return g >= 1 ? g : 1;
                }

                // One beat of an open phase.
                private void StepPhase(Seat s)
                {
                    LatchStep(s);
                    ResultBody(s, s.Ph);
                }

                // Until the seat latched in this game, it retries the game fixed at its start, or
                // the game of the cycle it took.
                private void LatchStep(Seat s)
                {
                    if (s.FirstLatchPhys == s.R.PhysGame && ReferenceEquals(s.FirstLatchObj, s.Obj)) return;
                    bool started = s.LastStartPhys == s.R.PhysGame && ReferenceEquals(s.LastStartObj, s.Obj);
                    int want;
                    if (!started || !_latchWant.TryGetValue(s, out want) || want < 1)
                        want = s.Ph != null ? s.Ph.Game : -1;
                    if (want < 1) return;
                    if (Raw(s, KSeq) != I(want)) MasterPublishSeed(s, want);
                    LatchForGame(s, want);
                }

                private void PublishPick(Seat s, Phase ph)
                {
                    if (!ph.IPick || ph.Game < 1) return;
                    string card = "C" + s.Name + I(ph.Cycle);
                    if (s.HoldPick) { s.HeldPick = card; return; }
                    s.PendingPick = card;
                    // The legacy form is written only for an older master, the one reader of it.
                    ph.LegacyForm = OlderMasterNow(s, ph);
                    if (s.Current)
                    {
                        WriteOwn(s, KPick, ph.Nonce + ":" + I(ph.Game) + ":" + I(ph.Cycle) + ":" + card);
                        return;
                    }
                    string epoch = EpochForUse(s, false);
                    WriteOwn(s, KPick, LegacyPickValue(ph.Nonce, ph.Game, ph.Cycle, card, ph.LegacyForm));
                    WriteOwn(s, KPe, PickEpochValue(ph.Nonce, epoch, ph.Game, ph.Cycle, card, ph.LegacyForm) ?? "");
                    if (ph.LegacyForm && s.R != null && s.R.Checked) _legacyPublishes++;
                }

                // After an adoption the seat's pick is stamped with the adopted game and cycle.
                private void Restamp(Seat s, Phase ph)
                {
                    PublishPick(s, ph);
                }

                private static string CycValue(int g, int c, List<int> ids)
                {
                    List<string> parts = new List<string>();
                    foreach (int id in ids) parts.Add(I(id));
                    return I(g) + ":" + I(c) + ":" + string.Join(",", parts.ToArray());
                }

                private static string ResValue(int g, int c, Dictionary<int, string> got)
                {
                    List<int> actors = new List<int>(got.Keys);
                    actors.Sort();
                    List<string> parts = new List<string>();
                    foreach (int a in actors) parts.Add(I(a) + "=" + got[a]);
                    return I(g) + ":" + I(c) + ":" + string.Join("|", parts.ToArray());
                }

                private static bool Ahead(Cyc cyc, Phase ph)
                {
                    return cyc != null && (cyc.G > ph.Game || cyc.G == ph.Game && cyc.C > ph.Cycle);
                }

                private static bool ReadCycleResult(Seat s, int g, int c)
                {
                    return ResultFromLegacy(Raw(s, KRes), g, c) != null;
                }

                private static bool ResultPresentEitherKey(Seat s, int g, int c)
                {
                    if (ReadCycleResult(s, g, c)) return true;
                    string rep = Raw(s, KRep);
                    if (rep == null) return false;
                    string[] p = rep.Split(new[] { ':' }, 3);
                    bool ok;
                    int issuer = p.Length == 3 ? ParseInt(p[1], out ok) : -1;
                    return p.Length == 3 && ResultFromEnvelope(rep, p[0], issuer, g, c) != null;
                }

                // The deadline travels as "game:cycle:seconds".
                private static bool TryReadDeadline(Seat s, int g, int c, out double deadline)
                {
                    deadline = 0d;
                    string raw = Raw(s, KDl);
                    if (raw == null) return false;
                    string[] p = raw.Split(':');
                    bool a, b;
                    if (p.Length != 3 || ParseInt(p[0], out a) != g || ParseInt(p[1], out b) != c || !a || !b) return false;
                    return double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out deadline);
                }

                private void PublishDeadline(Seat s, Phase ph)
                {
                    if (ph.Game < 1 || ph.Deadline == ph.LastPublishedDl) return;
                    ph.LastPublishedDl = ph.Deadline;
                    WriteRoom(s, KDl, I(ph.Game) + ":" + I(ph.Cycle) + ":" +
                        ph.Deadline.ToString(CultureInfo.InvariantCulture));
                }

                // The cycle goes out with its epoch, "epoch:game", beside it.
                private bool WriteCycle(Seat s, string value, string epoch)
                {
                    if (epoch == null) return false;
                    Cyc cyc = ParseCyc(value);
                    WriteRoom(s, KEp, epoch + ":" + I(cyc.G));
                    return WriteRoom(s, KCyc, value);
                }

                // The envelope for this epoch, and the legacy result for older readers.
                private void WriteResult(Seat s, string value, string epoch)
                {
                    WriteRoom(s, KRep, epoch + ":" + I(s.Actor) + ":" + value);
                    WriteRoom(s, KRes, value);
                }

                private static int MasterActorOf(Seat s)
                {
                    return s.R != null && s.R.Master != null ? s.R.Master.Actor : -1;
                }

                private static bool OlderMasterNow(Seat s, Phase ph)
                {
                    return s.R != null && s.R.Master != null && s.R.Master.Current;
                }

                private Dictionary<int, string> LegacyResultOf(Seat s, Phase ph, bool epochOnly)
                {
                    return LegacyResult(ph.Gate, epochOnly, OlderMasterNow(s, ph), ph.SawOlder, Raw(s, KRep),
                        Raw(s, KRes), s.Finalized, ph.Game, ph.Cycle);
                }

                /// <summary>
                /// A master mints a fresh epoch for each cycle it issues, since an epoch is
                /// finalized when its phase ends.
                /// </summary>
                private string EpochForWrite(Seat s, out bool fresh)
                {
                    fresh = s.PE == null || s.PEIssuer != s.Actor || s.Finalized.Contains(s.PE);
                    if (fresh)
                    {
                        _epochN++;
                        string label = "e" + I(_epochN);
                        _epochs[label] = new EpochRec { Issuer = s, Serial = _serial, Label = _label };
                        s.PE = label;
                        s.PEIssuer = s.Actor;
                    }
                    return s.PE;
                }

                // The epoch held for keyed reads; a close uses only an epoch this seat issued.
                private string EpochForUse(Seat s, bool close)
                {
                    if (close) return s.PE != null && s.PEIssuer == s.Actor && IsMaster(s) ? s.PE : null;
                    return HeldEpoch(null, s.PE);
                }

                // A follower takes a new live epoch from the room.
                private void EpochChangeCheck(Seat s, Phase ph)
                {
                    string raw = Raw(s, KEp);
                    if (raw == null || raw == ph.RawEpSeen) return;
                    string e = LiveEpoch(raw, PublishedGameNumber(s), s.PE, s.Finalized);
                    if (e == null) return;
                    ph.RawEpSeen = raw;
                    EpochRec rec;
                    s.PE = e;
                    s.PEIssuer = _epochs.TryGetValue(e, out rec) && rec.Issuer.R == s.R ? rec.Issuer.Actor : -1;
                    // A pick already out goes again under the new epoch.
                    if (s.PendingPick != null) PublishPick(s, ph);
                }

                // An epoch from a master that is gone is dropped before it is used.
                private void EpochMasterCheck(Seat s, Phase ph)
                {
                    int master = MasterActorOf(s);
                    if (master == ph.LastMaster) return;
                    ph.LastMaster = master;
                    if (s.PE != null && s.PEIssuer != master) { s.PE = null; s.PEIssuer = -1; }
                    EpochChangeCheck(s, ph);
                    // A pick already out goes again in the form the new master reads.
                    if (s.PendingPick != null) PublishPick(s, ph);
                }

                // A master promoted into a phase it never opened issues it afresh.
                private string OpenOnPromotion(Seat s, Phase ph)
                {
                    int g = OpenerGame(s);
                    int c = ph.Cycle >= 1 ? ph.Cycle : _phaseN;
                    Adopt(s, ph, g, c, null, true, null, " as master (promotion reopen)");
                    return CycValue(g, c, ph.Pickers);
                }

                // A pick held back by the script waits; one released late goes out now.
                private void ReopenCheck(Seat s, Phase ph)
                {
                    if (!s.HoldPick && s.HeldPick != null) PublishPick(s, ph);
                }
            }
        }
    }
}
