/*
 * Simulates seats in rooms that exchange properties over a queued, per-link transport, and runs
 * scripted checks of the game-numbering rules against that simulation. A script drives the model
 * through Join, Leave, Relaunch, Stall and Advance. Each write lands in the writer's own copy at
 * once and is queued to every present roommate. TickOnce moves the clock, delivers due messages
 * and steps unfinished pick phases. Each join gives the seat a fresh Obj, and stamped fields count
 * only while their stamp matches that Obj. Run executes one script and appends its trace and a
 * PASS or FAIL line to the shared report.
 */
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
                /// <summary>
                /// Executes one script against this model and scores it. If the script throws, the
                /// exception becomes a failure so the verdict line is still written. Expected
                /// failures are then removed from the failure list, the bridge requirements are
                /// checked, and a single verdict line goes to the report.
                /// </summary>
                internal void Run(Action<Model> script)
                {
                    try { script(this); }
                    catch (Exception e) { Fail("THREW " + e.GetType().Name + ": " + e.Message); }
                    // Trace lines are written before the verdict line, each tagged with the script
                    // id.
                    foreach (string t in _trace)
                        _r.Report.Append("TRACE ").Append(_id).Append(' ').Append(t).Append('\n');
                    // Each inherited row must appear among the failures. A match is removed so it
                    // does not fail the run, and is counted. For example, if _inherited holds "X"
                    // and _fails holds only "X", the run passes with INHERITED 1. A missing row
                    // becomes a failure of its own.
                    foreach (string row in _inherited)
                    {
                        if (_fails.Remove(row)) _inheritedSeen++;
                        else Fail("INHERITED absent: " + row);
                    }
                    // In bridge mode a run that never read a legacy result or never compared a
                    // deck fails, even if every explicit check held.
                    if (RequireBridge && _legacyReads == 0) Fail("BRIDGE no legacy result read");
                    if (RequireBridge && _deckChecks == 0) Fail("BRIDGE no deck compared");
                    bool pass = _fails.Count == 0;
                    if (pass) _r.Passed++; else _r.Failed++;
                    // The counter summary is shown only on a pass. A failing line lists the
                    // failure messages joined by "; " instead.
                    string counts = "LIVE-F " + string.Join(" ", _counts.ToArray()) +
                        " | CARDS " + (_cards.Count > 0 ? string.Join(" ", _cards.ToArray()) : "none") +
                        " | SOURCE " + I(_sourceChecks) +
                        " | USE " + I(_useChecks) + " | LEGACY " + I(_legacyPicks.Count) +
                        " | LEGACY-PUB " + I(_legacyPublishes) +
                        " | LEGACY-READ " + I(_legacyReads) +
                        " | DECK " + I(_deckChecks) +
                        " | HELD " + I(_lostHeld) +
                        " | INHERITED " + I(_inheritedSeen);
                    _r.Report.Append(pass ? "PASS " : "FAIL ").Append(_id)
                        .Append(" | ").Append(pass ? counts : string.Join("; ", _fails.ToArray()))
                        .Append('\n');
                }

                /// <summary>
                /// Deduplicates by exact text, so a check that fails on every tick yields one
                /// entry. First-seen order is kept.
                /// </summary>
                private void Fail(string msg)
                {
                    if (!_fails.Contains(msg)) _fails.Add(msg);
                }

                /// <summary>
                /// Assigns the next numeric steam id from a model-wide counter, formatted with the
                /// invariant culture. For example, a counter of 5 gives "5" and leaves the counter
                /// at 6.
                /// </summary>
                internal Seat NewSeat(string name)
                {
                    var s = new Seat(name, _nextSteam.ToString(CultureInfo.InvariantCulture));
                    _nextSteam++;
                    _seats.Add(s);
                    return s;
                }

                /// <summary>
                /// Uses the caller's steam id and leaves the automatic counter untouched.
                /// </summary>
                internal Seat NewSeat(string name, string steam)
                {
                    var s = new Seat(name, steam);
                    _seats.Add(s);
                    return s;
                }

                internal Room NewRoom(string name) { return new Room(name, true); }
                internal Room NewHistoryRoom(string name) { return new Room(name, false); }

                // ---------------------------------------------------------
                // Transport: a unicast to every current roommate, each
                // with its own latency.
                // ---------------------------------------------------------

                private static bool IsMaster(Seat s)
                {
                    // A seat outside any room is never master.
                    return s.R != null && ReferenceEquals(s.R.Master, s);
                }

                /// <summary>
                /// Queues one message per present seat, including the sender itself, whose echo
                /// later updates its own Local copy. ToObj records the recipient's incarnation at
                /// send time, and every message falls due at T + LatencyS.
                /// </summary>
                private void Send(Seat from, bool roomProp, string key, object val, Prov prov)
                {
                    foreach (Seat d in from.R.Present)
                    {
                        _queue.Add(new Msg
                        {
                            From = from,
                            To = d,
                            Owner = from,
                            ToObj = d.Obj,
                            Due = T + LatencyS,
                            RoomProp = roomProp,
                            Key = key,
                            Val = val,
                            Prov = prov,
                        });
                    }
                }

                /// <summary>
                /// Stamps a write with its writer and the model's current serial and label, so
                /// readers can trace a value back to the write that produced it.
                /// </summary>
                private Prov NewProv(Seat s)
                {
                    return new Prov { Writer = s, Serial = _serial, Label = _label };
                }

                /// <summary>
                /// Returns false and writes nothing outside a room. Otherwise it changes the room's
                /// stored properties and their provenance immediately, and roommates see the change
                /// only when their copies arrive. A null value deletes the key.
                /// </summary>
                private bool WriteRoom(Seat s, string key, string val)
                {
                    if (s.R == null) return false;
                    Prov p = NewProv(s);
                    if (val == null) s.R.Props.Remove(key);
                    else s.R.Props[key] = val;
                    MergeProv(s.R.PropProv, key, val, p);
                    Send(s, true, key, val, p);
                    return true;
                }

                /// <summary>
                /// Outside a room the write goes straight to Local, with nothing sent. Inside a
                /// room it updates Auth, the copy a newcomer receives at join. Local changes only
                /// when the sender's own echo is delivered.
                /// </summary>
                private void WriteOwn(Seat s, string key, object val)
                {
                    Prov p = NewProv(s);
                    if (s.R == null)
                    {
                        Merge(s.Local, key, val);
                        MergeProv(s.LocalProv, key, val, p);
                        return;
                    }
                    Merge(s.Auth, key, val);
                    MergeProv(s.AuthProv, key, val, p);
                    Send(s, false, key, val, p);
                }

                /// <summary>
                /// A null value deletes the key rather than storing null.
                /// </summary>
                private static void Merge(Dictionary<string, object> d, string key, object val)
                {
                    if (val == null) d.Remove(key);
                    else d[key] = val;
                }

                // The merge also moves the provenance, so the final reader
                // can check a value against its own writer.
                private static void MergeProv(Dictionary<string, Prov> d, string key,
                    object val, Prov prov)
                {
                    if (val == null) d.Remove(key);
                    else d[key] = prov;
                }

                /// <summary>
                /// Walks the queue in order and removes each message that is due and whose link is
                /// not stalled. Once one message on a link is held, every later message on that
                /// link is held for this pass too, so per-link order survives even when a later
                /// message is already due. The 1e-9 slack absorbs floating-point drift in T.
                /// </summary>
                private void Deliver()
                {
                    var blocked = new HashSet<string>();
                    int i = 0;
                    while (i < _queue.Count) {
                        Msg m = _queue[i];
                        string link = m.From.Name + ">" + m.To.Name;
                        if (m.Due > T + 1e-9 || _stalled.Contains(link) ||
                            blocked.Contains(link)) {
                            blocked.Add(link);
                            i++;
                            continue;
                        }
                        // Removing at i without advancing i makes the next message shift into slot
                        // i.
                        _queue.RemoveAt(i);
                        // Delivered only to the incarnation that was
                        // present when it went out.
                        if (m.To.Obj == null || m.To.Obj != m.ToObj) continue;
                        // Room properties are delivered to any current recipient without checking
                        // who sent them, so a room write sent just before its writer left still
                        // lands.
                        if (m.RoomProp) {
                            if (m.Val == null) m.To.RoomView.Remove(m.Key);
                            else m.To.RoomView[m.Key] = (string)m.Val;
                            MergeProv(m.To.RoomViewProv, m.Key, m.Val, m.Prov);
                        } else if (ReferenceEquals(m.Owner, m.To)) {
                            Merge(m.To.Local, m.Key, m.Val);
                            MergeProv(m.To.LocalProv, m.Key, m.Val, m.Prov);
                        } else {
                            // A peer's property lands only while the recipient still holds a view
                            // of that owner. Once the owner leaves, its late messages are
                            // discarded.
                            Dictionary<string, object> pv;
                            if (m.To.View.TryGetValue(m.Owner, out pv)) Merge(pv, m.Key, m.Val);
                            Dictionary<string, Prov> vp;
                            if (m.To.ViewProv.TryGetValue(m.Owner, out vp)) MergeProv(vp, m.Key, m.Val, m.Prov);
                        }
                    }
                }

                // ---------------------------------------------------------
                // Controls
                // ---------------------------------------------------------

                internal void Stall(Seat from, Seat to)
                {
                    // Links are keyed by seat names, so seats that share a name share the stall.
                    _stalled.Add(from.Name + ">" + to.Name);
                    Disturb();
                }

                internal void Unstall(Seat from, Seat to)
                {
                    // Lifting a stall does not mark the game disturbed. The held messages go out
                    // on the next Deliver pass once they are due.
                    _stalled.Remove(from.Name + ">" + to.Name);
                }

                internal void StallInbound(Seat to)
                {
                    // Covers every seat the model knows, not only the recipient's current
                    // roommates.
                    foreach (Seat o in _seats)
                        _stalled.Add(o.Name + ">" + to.Name);
                    Disturb();
                }

                internal void UnstallInbound(Seat to)
                {
                    foreach (Seat o in _seats)
                        _stalled.Remove(o.Name + ">" + to.Name);
                }

                private void Disturb()
                {
                    // Marks the running game as disturbed, but only while a game is being played.
                    if (_playing && _game != null) _game.Disturbed = true;
                }

                /// <summary>
                /// Overwrites the seat's game counter and sequence directly, bypassing the
                /// transport, and flags the next step through _injectNext.
                /// </summary>
                internal void Inject(Seat s, int counter, int seq)
                {
                    s.GameNumber = counter;
                    s.LocalGameSeq = seq;
                    _injectNext = true;
                    Disturb();
                }

                internal void Advance(double seconds)
                {
                    // The tick count is rounded, not truncated. If TickS were 0.25, Advance(1.0)
                    // would run 4 ticks and Advance(0.1) would run none.
                    int beats = (int)Math.Round(seconds / TickS);
                    for (int i = 0; i < beats; i++) TickOnce();
                }

                private void TickOnce()
                {
                    // Each tick first moves the clock, then delivers messages, then fires any
                    // pending after-result callback once, and only then steps the phases, so
                    // phases see messages due on this tick.
                    T += TickS;
                    Deliver();
                    if (_afterResultPending) {
                        _afterResultPending = false;
                        _afterResultFired = true;
                        _opts.AfterResult(_phaseN);
                    }
                    // Only seats in a room with an unfinished pick phase
                    // step on the clock.
                    for (int i = 0; i < _seats.Count; i++) {
                        Seat s = _seats[i];
                        if (s.R != null && s.Ph != null && s.Ph.Stage != 3) StepPhase(s);
                    }
                }

                // Script timing: carry a waiting game's picks to its
                // report.
                private void RunPhases()
                {
                    // Returns without ticking when no phase is running. After 1200 ticks with a
                    // phase still open it throws, and Run turns that into a failure.
                    for (int n = 0; n < 1200; n++)
                    {
                        bool any = false;
                        foreach (Seat s in _seats)
                            if (s.R != null && s.Ph != null && s.Ph.Stage != 3) any = true;
                        if (!any) return;
                        TickOnce();
                    }
                    throw new InvalidOperationException("a pick phase did not end");
                }

                /// <summary>
                /// A seat reads its own properties from Local, its echoed copy, rather than from
                /// Auth. For another seat it returns null when it holds no view of that seat.
                /// </summary>
                private static Dictionary<string, object> PropsOf(Seat s, Seat p)
                {
                    if (ReferenceEquals(p, s)) return s.Local;
                    Dictionary<string, object> v;
                    return s.View.TryGetValue(p, out v) ? v : null;
                }

                /// <summary>
                /// Returns -1 when the witness property is missing or not an int.
                /// </summary>
                private static int WitnessOf(Seat s, Seat p)
                {
                    Dictionary<string, object> pp = PropsOf(s, p);
                    object v;
                    return pp != null && pp.TryGetValue(KGw, out v) && v is int
                        ? (int)v : -1;
                }

                /// <summary>
                /// Returns null both when the key is absent and when its value is not a string.
                /// </summary>
                private static string StrProp(Seat s, Seat p, string key)
                {
                    Dictionary<string, object> pp = PropsOf(s, p);
                    object v;
                    return pp != null && pp.TryGetValue(key, out v) ? v as string : null;
                }

                /// <summary>
                /// Reads this seat's delayed view of the room, not the room's stored properties.
                /// </summary>
                private static string Raw(Seat s, string key)
                {
                    string v;
                    return s.RoomView.TryGetValue(key, out v) ? v : null;
                }

                /// <summary>
                /// Follows the same split as PropsOf: the seat's own LocalProv for itself, or the
                /// view provenance for a peer, null when there is none.
                /// </summary>
                private static Prov ProvOf(Seat s, Seat p, string key)
                {
                    Dictionary<string, Prov> pp;
                    if (ReferenceEquals(p, s)) pp = s.LocalProv;
                    else if (!s.ViewProv.TryGetValue(p, out pp)) return null;
                    Prov v;
                    return pp.TryGetValue(key, out v) ? v : null;
                }

                private static Prov RoomProvOf(Seat s, string key)
                {
                    Prov v;
                    return s.RoomViewProv.TryGetValue(key, out v) ? v : null;
                }

                // ---------------------------------------------------------
                // The numbering rules
                // ---------------------------------------------------------

                // The wire game number as this seat reads it from the room.
                private static int PublishedGameNumber(Seat s)
                {
                    // Returns -1 when the cycle key is absent or ParseCyc yields null.
                    Cyc c = ParseCyc(Raw(s, KCyc));
                    return c == null ? -1 : c.G;
                }

                /// <summary>
                /// Excludes spectators and unmodded seats and sorts by actor. Actors only grow
                /// within a room, so the result is in join order.
                /// </summary>
                private static List<Seat> Fighters(Room room)
                {
                    var fighters = new List<Seat>();
                    foreach (Seat s in room.Present)
                        if (!s.Spectator && !s.NoMod) fighters.Add(s);
                    fighters.Sort((a, b) => a.Actor.CompareTo(b.Actor));
                    return fighters;
                }

                /// <summary>
                /// Unlike Fighters, this keeps unmodded seats and the seat itself, and stays in
                /// presence order.
                /// </summary>
                private static List<Seat> ActiveFighters(Seat s)
                {
                    var fighters = new List<Seat>();
                    foreach (Seat p in s.R.Present) if (!p.Spectator) fighters.Add(p);
                    return fighters;
                }

                /// <summary>
                /// Returns null when no present seat holds that actor.
                /// </summary>
                private static Seat ByActor(Room room, int actor)
                {
                    foreach (Seat o in room.Present) if (o.Actor == actor) return o;
                    return null;
                }

                /// <summary>
                /// Enters a seat into a room. It decides the rule mode, stages numbering
                /// properties, gives the seat a fresh incarnation and swaps property snapshots with
                /// every present seat instantly, bypassing the queue.
                /// </summary>
                internal void Join(Seat s, Room room, string path, bool refuseStage)
                {
                    if (s.R != null) throw new InvalidOperationException(s.Name + " joins while in a room");

                    // The first modded fighter into a checked room decides
                    // whether it runs the current rules.
                    if (OldMasterMode && room.Checked && !s.OmDecided && !s.NoMod && !s.Spectator)
                    {
                        // Current ends up true only if no modded fighter is already present.
                        // OmDecided is never reset, even by Relaunch, so the decision sticks for
                        // the seat's lifetime.
                        bool omVal = true;
                        foreach (Seat o in room.Present)
                            if (!o.Spectator && !o.NoMod) omVal = false;
                        s.Current = omVal;
                        s.OmDecided = true;
                    }
                    if (!s.Current && !s.NoMod)
                    {
                        // Any path other than "ready" or "spectator" records no advert target and
                        // leaves TruthTarget as it was.
                        if (path == "ready") { RecordAdvertTarget(s, room.Name); s.TruthTarget = room.Name; }
                        else if (path == "spectator") { RecordAdvertTarget(s, SpectatorAdvertTarget(room.Name, room.Name)); s.TruthTarget = room.Name; }
                        if (!refuseStage)
                        {
                            // Staging runs while s.R is still null, so it writes into Local
                            // without sending anything.
                            StageJoinNumbering(s, room.Name);
                            // An advert is expected only when the truth target is this room;
                            // otherwise ExpAdvert is null.
                            s.ExpAdvert = s.TruthTarget == room.Name ? AdvertValue(RoomKey(room.Name)) : null;
                        }
                    }

                    s.R = room;
                    // A new Obj is what makes earlier stamps and in-flight messages stale.
                    s.Obj = new object();
                    s.Actor = room.NextActor++;
                    // A new incarnation starts from the room's stored
                    // properties.
                    s.Auth = new Dictionary<string, object>(s.Local);
                    s.AuthProv = new Dictionary<string, Prov>(s.LocalProv);
                    // The room view starts as an exact snapshot of the room's stored properties,
                    // with no latency.
                    s.RoomView = new Dictionary<string, string>(room.Props);
                    s.RoomViewProv = new Dictionary<string, Prov>(room.PropProv);
                    s.View.Clear();
                    s.ViewProv.Clear();
                    // A peer already in the room learns the newcomer's
                    // properties, and the newcomer learns each of theirs.
                    foreach (Seat p in room.Present) {
                        s.View[p] = new Dictionary<string, object>(p.Auth);
                        p.View[s] = new Dictionary<string, object>(s.Auth);
                        // Their provenance crosses in the same instant.
                        s.ViewProv[p] = new Dictionary<string, Prov>(p.AuthProv);
                        p.ViewProv[s] = new Dictionary<string, Prov>(s.AuthProv);
                    }
                    room.Present.Add(s);
                    // The first seat into a masterless room becomes master.
                    if (room.Master == null) room.Master = s;
                    Disturb();
                }

                internal void Join(Seat s, Room room, string path)
                {
                    Join(s, room, path, false);
                }

                internal void JoinAll(Room room, params Seat[] seats)
                {
                    // Every seat joins by the ready path, then one second of ticks lets the queued
                    // writes settle.
                    foreach (Seat s in seats)
                        Join(s, room, "ready", false);
                    Advance(1.0);
                }

                /// <summary>
                /// Removes the seat from the room. Peers drop their views of it, and its own views
                /// and room copies are emptied, so messages still in flight to or from it are
                /// discarded on delivery.
                /// </summary>
                private void RemoveFromRoom(Seat s)
                {
                    Disturb();
                    Room room = s.R;
                    room.Present.Remove(s);
                    foreach (Seat o in room.Present) { o.View.Remove(s); o.ViewProv.Remove(s); }
                    s.R = null;
                    s.Obj = null;
                    s.Ph = null;
                    s.View.Clear();
                    s.ViewProv.Clear();
                    s.RoomView = new Dictionary<string, string>();
                    s.RoomViewProv = new Dictionary<string, Prov>();
                    // Every remaining modded fighter stamps what it knows of
                    // a fighter that leaves during a game.
                    if (room.InGame && !s.Spectator && !s.NoMod) {
                        foreach (Seat o in room.Present)
                            if (!o.Spectator && !o.NoMod) RecordLeaver(o, s, room);
                    }
                    // The master is reassigned after the leaver stamps, so the stamps are taken
                    // before any ticket is cleared.
                    if (ReferenceEquals(room.Master, s)) SwitchMaster(room);
                }

                // Ownership moves to the lowest actor; a spectator hands it
                // on to the lowest modded fighter.
                private void SwitchMaster(Room room)
                {
                    // Picks the lowest actor present, or null in an empty room. If that seat is a
                    // spectator, ownership switches again to the lowest modded fighter, with a
                    // second notification. With no modded fighter left, the spectator keeps it.
                    Seat former = null;
                    foreach (Seat o in room.Present)
                        if (former == null || o.Actor < former.Actor) former = o;
                    room.Master = former;
                    NotifySwitch(room);

                    if (former != null && former.Spectator) {
                        Seat successor = null;
                        foreach (Seat o in room.Present)
                            if (!o.Spectator && !o.NoMod &&
                                (successor == null || o.Actor < successor.Actor)) successor = o;
                        if (successor != null) { room.Master = successor; NotifySwitch(room); }
                    }
                }

                private static void NotifySwitch(Room room)
                {
                    // A master switch voids the ticket of every non-current modded seat present.
                    foreach (Seat o in room.Present)
                        if (!o.Current && !o.NoMod) ClearTicket(o);
                }

                internal void Leave(Seat s)
                {
                    // Unlike FastLeave, this also clears the seat's game state through OnRoomLeft.
                    RemoveFromRoom(s);
                    OnRoomLeft(s);
                }

                internal void FastLeave(Seat s)
                {
                    RemoveFromRoom(s);
                }

                /// <summary>
                /// Resets a seat as if its process had restarted, leaving the room first if needed.
                /// Identity and mode fields such as Name, Steam, Current, OmDecided, Spectator,
                /// NoMod and the first-latch stamp are not reset.
                /// </summary>
                internal void Relaunch(Seat s)
                {
                    if (s.R != null) RemoveFromRoom(s);
                    s.Local = new Dictionary<string, object>();
                    s.Auth = new Dictionary<string, object>();
                    s.GameNumber = 0;
                    s.LocalGameSeq = 0;
                    s.CycleNumber = 0;
                    s.RoomGame = -1;
                    s.Carry = -1;
                    s.TicketGame = -1;
                    s.AcquiredGame = -1;
                    s.RoomGameRoom = null;
                    s.CarryRoom = null;
                    s.StartedInRoom = null;
                    s.LastGameRoom = null;
                    s.TicketRoom = null;
                    s.AcquiredRoom = null;
                    s.FollowedRoom = null;
                    s.GateLatchRoom = null;
                    s.LastGameRoomName = "";
                    s.HeldRGAtStart = false;
                    s.TicketAfterStart = false;
                    s.Followed = false;
                    s.GateLatch = false;
                    s.AdvertTarget = null;
                    s.AdvertKey = -1;
                    s.Snap = new FfaReportRules.GameKeySnapshot();
                    s.Leavers.Clear();
                    s.LatchedGame = -1;
                    s.LatchPendingSince = -1;
                    s.LatchActive = false;
                    s.PinFrozen = -1;
                    s.PendingPick = null;
                    s.OwnG = -1;
                    s.OwnC = 0;
                    s.OwnSeq = -1;
                    s.OwnObj = null;
                    s.TruthTarget = null;
                    s.ExpAdvert = null;
                    s.LocalProv = new Dictionary<string, Prov>();
                    s.AuthProv = new Dictionary<string, Prov>();
                    s.PE = null;
                    s.PEIssuer = -1;
                    s.Finalized = new HashSet<string>();
                    s.HoldPick = false;
                    s.HeldPick = null;
                    Disturb();
                }

                internal void Promote(Seat s)
                {
                    // Promotion does not change the rule mode already decided for the seat.
                    s.Spectator = false;
                    Disturb();
                }

                // A game number is valid under its own incarnation's
                // stamp; a number from a previous object draws nothing.
                private static int RoomGameOf(Seat s)
                {
                    return SameIncarnation(s.RoomGameRoom, s.Obj) ? s.RoomGame : -1;
                }

                /// <summary>
                /// Same rule as RoomGameOf: the acquired game counts only under the incarnation
                /// that stamped it.
                /// </summary>
                private static int AcquiredHere(Seat s)
                {
                    return SameIncarnation(s.AcquiredRoom, s.Obj) ? s.AcquiredGame : -1;
                }

                private static void SetAcquired(Seat s, int g)
                {
                    // The stamp is the seat's current Obj, which is null outside a room.
                    s.AcquiredGame = g;
                    s.AcquiredRoom = s.Obj;
                }

                // A claim only as current as the seat's latest apply:
                // a later one supersedes the name in every view.
                private static void RecordOwn(Seat s, int g, int c)
                {
                    // Seats on the current rules and game numbers below 1 record nothing.
                    if (s.Current || g < 1) return;
                    s.OwnG = g;
                    s.OwnC = c;
                    s.OwnObj = s.Obj;
                    s.OwnSeq = s.LocalGameSeq;
                }

                // A claim is offered only for this incarnation and the
                // game sequence it was recorded under.
                private static int OwnNow(Seat s, out int c)
                {
                    // For example, a claim recorded at sequence 4 yields -1 and c = 0 once the
                    // local sequence moves to 5, or after a rejoin.
                    bool named = s.OwnG >= 1 && s.OwnSeq == s.LocalGameSeq &&
                        SameIncarnation(s.OwnObj, s.Obj);
                    c = named ? s.OwnC : 0;
                    return named ? s.OwnG : -1;
                }

                private static void ClearTicket(Seat s)
                {
                    // Clears the game, its incarnation stamp and the after-start flag together.
                    s.TicketGame = -1;
                    s.TicketRoom = null;
                    s.TicketAfterStart = false;
                }

                private static void ArmTicket(Seat s, int g)
                {
                    // Binds the ticket to the current incarnation and marks it as taken after the
                    // start.
                    s.TicketGame = g;
                    s.TicketRoom = s.Obj;
                    s.TicketAfterStart = true;
                }

                private static int CandidateNow(Seat s, out bool byTicket)
                {
                    // The ticket counts only for a game of at least 1, armed after the start, in
                    // this incarnation. byTicket is true whenever the chosen game equals the
                    // ticket game.
                    bool live = s.TicketGame >= 1 && s.TicketAfterStart &&
                        SameIncarnation(s.TicketRoom, s.Obj);
                    int mg = Candidate(live, s.TicketGame, PublishedGameNumber(s));
                    byTicket = live && mg == s.TicketGame;
                    return mg;
                }

                private static int MasterGameNow(Seat s, out bool present)
                {
                    // The master reads its own stamped room game. Any other seat reads the
                    // master's witness from its view, and gets -1 with present false when the room
                    // has no master. This requires the seat to be in a room.
                    if (IsMaster(s)) { present = true; return RoomGameOf(s); }
                    Seat m = s.R.Master;
                    present = m != null;
                    return present ? WitnessOf(s, m) : -1;
                }

                private static bool HeldNow(Seat s, int candidate, out string verdict)
                {
                    bool mpresent;
                    int mgame = MasterGameNow(s, out mpresent);
                    // Only fighters whose KRg advert equals this room's advert value contribute.
                    // The seat uses its stamped room game for itself and each peer's witness as
                    // seen from here.
                    var values = new List<int>();
                    string va = AdvertValue(RoomKey(s.R.Name));
                    foreach (Seat o in ActiveFighters(s))
                    {
                        if (StrProp(s, o, KRg) != va) continue;
                        values.Add(ReferenceEquals(o, s) ? RoomGameOf(s) : WitnessOf(s, o));
                    }
                    return HeldByRoom(candidate, GateNow(s), mpresent, mgame, values, out verdict);
                }

                private static bool DriftGateNow(Seat s)
                {
                    var values = new List<string>();
                    // Collects every other active fighter's KRg advert as this seat sees it,
                    // including nulls for missing ones, and compares them with its own against the
                    // room key.
                    foreach (Seat o in ActiveFighters(s))
                        if (!ReferenceEquals(o, s)) values.Add(StrProp(s, o, KRg));
                    return DriftGate(StrProp(s, s, KRg), values, RoomKey(s.R.Name));
                }

                // The latch is stamped for one incarnation; without it the
                // gate is read live.
                private static bool GateNow(Seat s)
                {
                    if (!SameIncarnation(s.GateLatchRoom, s.Obj)) return DriftGateNow(s);
                    return s.GateLatch;
                }

                // Settles the frozen game into the carry after a game ends
                // and returns the freeze's log line.
                private static string TakeCarry(Seat s)
                {
                    // Reads the snapshot under the current incarnation and stores the result as
                    // the carry, stamped only when it is at least 1. The follow flag is consumed
                    // here whether or not it counted.
                    int frozen = s.Snap.Frozen(s.Obj);
                    int candidate = s.Snap.Candidate(s.Obj);
                    int published = PublishedGameNumber(s);
                    bool mpresent;
                    int mgame = MasterGameNow(s, out mpresent);
                    int carry = CarryAfterGameOver(frozen, candidate, published, mpresent, mgame, s.HeldRGAtStart);
                    s.Carry = carry;
                    s.CarryRoom = carry >= 1 ? s.Obj : null;
                    bool followed = s.Followed && SameIncarnation(s.FollowedRoom, s.Obj);
                    s.Followed = false;
                    s.FollowedRoom = null;
                    return FrozeLine(frozen, candidate, s.FreezeByTicket, s.HeldVerdict, GateNow(s),
                        carry, published, s.HeldRGAtStart, followed);
                }

                // Declares interest in an advertisement the seat may be about
                // to emit.
                private static void RecordAdvertTarget(Seat s, string target)
                {
                    // A null target is ignored, so any earlier target and key stay in place.
                    if (target == null) return;
                    s.AdvertTarget = target;
                    s.AdvertKey = StagedAdvertKey(target,
                        s.R != null ? s.R.Name : null);
                }

                // Seeds the seat's own numbering properties for the join
                // and clears its pick entries.
                private static void StageJoinNumbering(Seat s, string joinTarget)
                {
                    // Writes straight into Local, and Join then copies Local into Auth for the new
                    // incarnation. The two pick entries are emptied and lose their provenance, so
                    // they carry no writer.
                    string advertAtJoin = AdvertAtJoin(s.AdvertTarget, s.AdvertKey, joinTarget);
                    Merge(s.Local, KGw, WitnessAtJoin(WitnessOf(s, s)));
                    Merge(s.Local, KRg, advertAtJoin);
                    Merge(s.Local, "cr_ffa_pk", "");
                    Merge(s.Local, "cr_ffa_pe", "");
                    s.LocalProv.Remove("cr_ffa_pk");
                    s.LocalProv.Remove("cr_ffa_pe");
                }

                private bool EvaluateFollow(Seat s, bool gate, int rgNow)
                {
                    // With the gate shut the seat never follows and nothing is stamped. A positive
                    // decision is stamped for this incarnation until TakeCarry consumes it.
                    if (!gate) return false;
                    bool mpresent;
                    int mgame = MasterGameNow(s, out mpresent);
                    bool take = FollowsHost(IsMaster(s), mpresent, mgame, rgNow);
                    if (take) { s.Followed = true; s.FollowedRoom = s.Obj; }
                    return take;
                }

                private bool LiveNow(Seat s, int g, int c)
                {
                    // Game numbers below 1 are never live. Otherwise the result and deadline reads
                    // are combined, with both the deadline and the clock narrowed to float.
                    if (g < 1) return false;
                    bool resultSeen = ReadCycleResult(s, g, c);
                    double deadlineSeen;
                    bool deadlinePresent = TryReadDeadline(s, g, c, out deadlineSeen);
                    return LiveCycle(g, resultSeen, deadlinePresent, (float)deadlineSeen, (float)T);
                }

                private static void CardSeqReset(Seat s)
                {
                    // Clears the latched game, the pending wait and the active flag together.
                    s.LatchedGame = -1;
                    s.LatchPendingSince = -1;
                    s.LatchActive = false;
                }

                private void OnRoomLeft(Seat s)
                {
                    // The pick entry is cleared for every seat, but the other entry and most
                    // numbering state only for non-current seats. The game number, leavers, latch,
                    // phase and picks are always cleared.
                    Merge(s.Local, "cr_ffa_pk", "");
                    s.LocalProv.Remove("cr_ffa_pk");
                    if (!s.Current) {
                        Merge(s.Local, "cr_ffa_pe", "");
                        s.LocalProv.Remove("cr_ffa_pe");
                    }
                    s.GameNumber = 0;
                    if (!s.Current) {
                        s.LocalGameSeq = 0;
                        s.Carry = -1;
                        s.CarryRoom = null;
                        ClearTicket(s);
                        s.RoomGame = -1;
                        s.RoomGameRoom = null;
                        s.Followed = false;
                        s.FollowedRoom = null;
                        s.StartedInRoom = null;
                    }
                    s.Leavers.Clear();
                    CardSeqReset(s);
                    s.Ph = null;
                    s.PendingPick = null;
                    s.HeldPick = null;
                }

                // What a remaining fighter recorded of the leaver at close.
                private void RecordLeaver(Seat p, Seat leaver, Room room)
                {
                    // Current-rule seats stamp their game number; others take the stamp from
                    // LeaverStampSource. Entries are keyed by steam id, so a second leave under
                    // the same id overwrites the first, and both point fields take the field
                    // points at this moment.
                    int stamp = p.Current ? p.GameNumber
                        : LeaverStampSource(p.LocalGameSeq, p.GameNumber);
                    p.Leavers[leaver.Steam] = new Leaver {
                        Name = leaver.Name, Stamp = stamp, PointsAtLeave = room.FieldPoints,
                        TruthPoints = room.FieldPoints, TruthGame = room.PhysGame
                    };
                }

                // The master's seed write to the room (one unicast per
                // roommate, FIFO per key).
                private void MasterPublishSeed(Seat s, int game)
                {
                    // Only the master writes. The room's stored value changes at once, and each
                    // roommate sees it after its own message arrives.
                    if (!IsMaster(s)) return;
                    WriteRoom(s, KSeq, game.ToString(CultureInfo.InvariantCulture));
                }

                private void LatchForGame(Seat s, int game)
                {
                    // Calling again for an already latched game does nothing. Otherwise
                    // LatchActive reads false until a latch is set.
                    if (s.LatchedGame == game) return;
                    s.LatchActive = false;
                    bool ok = false;
                    string raw = Raw(s, KSeq);
                    int applied = raw != null ? ParseInt(raw, out ok) : -1;
                    // The latch goes active as soon as this seat's view of the seed equals the
                    // game.
                    if (raw != null && ok && applied == game) {
                        s.LatchPendingSince = -1;
                        SetLatch(s, game, true);
                        return;
                    }
                    // After 8 model seconds without a match, the game is latched inactive. For
                    // example, a wait starting at T = 10 still returns at 17.9 and latches at 18.
                    // A wait already running keeps its start time even if the requested game
                    // changes.
                    if (s.LatchPendingSince < 0) s.LatchPendingSince = T;
                    if (T - s.LatchPendingSince < 8) return;
                    s.LatchPendingSince = -1;
                    SetLatch(s, game, false);
                }

                private void SetLatch(Seat s, int game, bool active)
                {
                    s.LatchedGame = game;
                    s.LatchActive = active;
                    // The first latch is stamped once per physical game and
                    // incarnation.
                    int phys = s.R != null ? s.R.PhysGame : -1;
                    // The first latch is re-stamped only when the physical game or the incarnation
                    // differs; outside a room the physical game counts as -1.
                    if (s.FirstLatchPhys != phys || !ReferenceEquals(s.FirstLatchObj, s.Obj)) {
                        s.FirstLatchPhys = phys; s.FirstLatchObj = s.Obj; s.FirstLatchGame = game;
                    }
                }
            }
        }
    }
}
