/*
 * Runs both sides of rejoining a held match: the returning player's claim and rejoin, and the
 * surviving master's token check and snapshot write. Discover and OfferFromPoll put a server offer
 * into one static slot, and DrawOffer shows it with a countdown. Claim turns the offer into a
 * ReturnRoute and posts the claim. From then on, each Tick acts on whichever stage the route
 * reports, using Photon state, server replies and the two seams. Fail and End abandon the route
 * and post an end reason, while Finish hands it off once the boundary is released. On survivors,
 * OnVerifiedBound publishes a snapshot digest per hold, and the master writes the snapshot room
 * property that the returner's Token and Snapshot stages read.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace CompetitiveRounds
{
    /// <summary>The returning side of a held match: discovers a rejoin offer, claims
    /// it, rejoins the room and restores the held state. Discover is advisory; Claim
    /// is the only gate.</summary>
    internal static class TeamHoldReturn
    {
        // Player property carrying a survivor's snapshot digest for the current hold.
        internal const string KEY_TBD = "cr_tbd";

        /// <summary>Admission seam: the local player is on the locked roster by its
        /// own SteamID and is not unauthorized.</summary>
        internal static Func<bool> AdmissionLatched = new Func<bool>(AdmissionNow);

        /// <summary>Registration seam: the local actor resolves to a body with a
        /// non-null GameObject and data, still listed in the player manager.</summary>
        internal static Func<bool> Registered = new Func<bool>(RegisteredNow);

        /// <summary>
        /// Reads the locked roster of the current room and admits the local player only by its own
        /// SteamID. It also has side effects: it freezes the fighter roster once there are at least
        /// two entries, and it releases covered latches for a rejected player. The Latch stage
        /// calls it through Seam on every Tick until it returns true.
        /// </summary>
        static bool AdmissionNow()
        {
            var lp = PhotonNetwork.LocalPlayer;
            if (lp == null) return false;
            var roster = TeamHoldRules.LockRoster(TeamHoldWriter.CurrentRoom(), null);
            if (roster == null) return false;
            // The local player must be on the roster by its own SteamID.
            var self = RoomActors.SteamIdOf(lp);
            if (string.IsNullOrEmpty(self) || !roster.Contains(self)) return false;
            // Freeze the fighter roster once the returner is a confirmed,
            // in-roster fighter and the roster holds at least two entries.
            if (!RoomActors.RosterFrozen && roster.Count >= 2) RoomActors.FreezeFighterRoster(roster);
            // A rejected local player releases the covered latches here.
            if (RoomActors.IsRejected(lp)) RoomActors.ReleaseCoveredLatches();
            // The result depends only on the unauthorized check; the rejected branch above only
            // acts as a side effect.
            return !RoomActors.IsUnauthorized(lp);
        }

        /// <summary>
        /// The body is looked up by the local actor number and must also still be in the players
        /// list. A body that resolves but has been removed from the list does not count, so the
        /// Register stage keeps waiting.
        /// </summary>
        static bool RegisteredNow()
        {
            var lp = PhotonNetwork.LocalPlayer;
            var pm = PlayerManager.instance;
            if (lp == null || pm == null || pm.players == null) return false;
            var body = pm.GetPlayerWithActorID(lp.ActorNumber);
            return body != null
                   && body.gameObject != null
                   && body.data != null
                   && pm.players.Contains(body);
        }

        // ------------------------------------------------------------------
        // Discovery and the offer
        // ------------------------------------------------------------------

        internal static string Message { get; private set; }
        /// <summary>
        /// Starts far in the past so that DrawOffer's six-second window is already closed at
        /// startup: 0 - (-1000) = 1000, which is not less than 6.
        /// </summary>
        internal static double MessageAt { get; private set; } = -1000;

        /// <summary>
        /// Every timestamp in this class uses this clock, so a changed time scale does not stretch
        /// the offer countdown or the bind retry interval.
        /// </summary>
        static double Now => Time.unscaledTime;
        static TeamHoldNet.MineAnswer _offer;
        static double _offerAt;

        /// <summary>
        /// Hides the stored offer while a route exists, so a discovery reply that lands after Claim
        /// cannot bring the prompt back mid-rejoin.
        /// </summary>
        internal static TeamHoldNet.MineAnswer Offer => _route == null ? _offer : null;
        /// <summary>
        /// Seconds left are HoldS minus the time since the offer was taken, clamped at zero. For
        /// example, with HoldS 60 taken at time 100 and now 130, this gives 30.
        /// </summary>
        internal static double OfferLeft => _offer == null ? 0 : Math.Max(0, _offer.HoldS - (Now - _offerAt));

        /// <summary>
        /// Latch for Tick's one-time menu discovery; no method in this class resets it.
        /// </summary>
        static bool _menuDone;

        /// <summary>
        /// Sends nothing without a session token, while in a room, or while a route exists.
        /// Otherwise it GETs the local player's mine answer. The reply replaces the offer only if
        /// DiscoveryShows accepts it, and a rejected reply clears any existing offer. Each accepted
        /// reply also restarts the offer clock.
        /// </summary>
        internal static void Discover(string why)
        {
            try
            {
                if (string.IsNullOrEmpty(SteamAuth.SessionToken) || PhotonNetwork.InRoom || _route != null) return;
                TeamHoldNet.Call("GET", TeamHoldNet.PathMineFor(MatchTracker.LocalSteamId), null,
                    (st, body) =>
                    {
                        TeamHoldNet.MineAnswer m;
                        TeamHoldNet.TryParseMine(st, body, out m);
                        // DiscoveryShows alone decides what happens here; the return value of
                        // TryParseMine is not consulted.
                        if (!TeamHoldRules.DiscoveryShows(m)) { _offer = null; return; }
                        _offer = m;
                        _offerAt = Now;
                    });
            }
            catch { }
        }

        // Takes a poll reply that carries a readmissible mine answer as the local
        // offer. Returns true whenever the reply has that shape, even when the
        // offer is not taken, so other reply shapes keep their fall-through.
        internal static bool OfferFromPoll(string body)
        {
            TeamHoldNet.MineAnswer m;
            if (!TeamHoldNet.PollReadmissible(body, out m)) return false;
            try
            {
                // One route only: never overwrite a held route or a fresh offer
                // for the hold it already names.
                if (string.IsNullOrEmpty(SteamAuth.SessionToken) || PhotonNetwork.InRoom
                    || _route != null) return true;
                // A repeated poll for the same hold keeps the original _offerAt, so each poll does
                // not restart the countdown.
                if (_offer != null && _offer.HoldId == m.HoldId) return true;
                // Unlike Discover, a rejected answer here leaves any existing offer in place.
                if (!TeamHoldRules.DiscoveryShows(m)) return true;
                _offer = m;
                _offerAt = Now;
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Clears only the local slot; no server call is made and any route is left alone.
        /// </summary>
        internal static void Dismiss()
        {
            // No ending cost; the offer reappears on the next discovery trigger.
            _offer = null;
        }

        // ------------------------------------------------------------------
        // The rejoin pipeline
        // ------------------------------------------------------------------

        static TeamHoldRules.ReturnRoute _route;
        /// <summary>
        /// The successful claim answer; Tick advances no stage past Claim until this is set.
        /// </summary>
        static TeamHoldNet.ClaimAnswer _claim;
        /// <summary>
        /// The offer that was claimed. End and Finish leave it set, so End can still post the end
        /// for this hold.
        /// </summary>
        static TeamHoldNet.MineAnswer _claimed;
        static string _token;
        /// <summary>
        /// Shared by the claim and bind requests, so Bind sends nothing while any of these requests
        /// is outstanding.
        /// </summary>
        static bool _callInFlight;
        /// <summary>
        /// One-shot per route so that the entered POST goes out at most once; Claim resets it.
        /// </summary>
        static bool _enteredPosted;
        /// <summary>
        /// The only replay handle. ActivateReplay creates it, and Claim, End and OnRoomLeft
        /// invalidate it.
        /// </summary>
        static ReplayWork _returnReplay;
        /// <summary>
        /// Incremented on each room exit so that replay work created in an earlier room no longer
        /// matches.
        /// </summary>
        static int _replayGeneration;
        static TeamHoldRules.Snapshot _snap;

        /// <summary>Work bound to one Photon room and one replay generation. Detached,
        /// failed, or identity-stale work is discarded without applying a stored result.</summary>
        internal sealed class ReplayWork { internal string HoldId; internal int Slot; internal int Generation; internal object Room; internal ReplayState State; internal Func<bool> Current; internal bool Valid = true; }
        /// <summary>
        /// A slot number with a copy of its deck names, taken when the replay was built.
        /// </summary>
        internal sealed class ReplaySlot { internal int Slot; internal List<string> Names; }
        /// <summary>
        /// Running is the first member, so new work starts as Running without being assigned a
        /// state.
        /// </summary>
        internal enum ReplayState { Running, Completed, Failed }

        /// <summary>
        /// Marks the work invalid and failed so that a running coroutine stops at its next currency
        /// check and ReplayReady can never succeed for it. Nulling the caller's reference lets
        /// ActivateReplay build fresh work.
        /// </summary>
        internal static void InvalidateReplay(ref ReplayWork work)
        {
            if (work != null) { work.Valid = false; work.State = ReplayState.Failed; }
            work = null;
        }
        /// <summary>
        /// The room is compared by reference, and the generation must match. After OnRoomLeft bumps
        /// the generation, old work fails this check even if Photon still returns the same room
        /// object.
        /// </summary>
        internal static bool ReplayIdentity(ReplayWork work, object room, int generation) => work != null && work.Valid && work.Generation == generation && work.Room == room;
        /// <summary>
        /// Requires the matching hold and slot, a Completed state, and a live re-check through
        /// Current, so work that completed earlier and went stale since is not ready.
        /// </summary>
        internal static bool ReplayReady(ReplayWork work, string holdId, int slot) => work != null && work.HoldId == holdId && work.Slot == slot && work.State == ReplayState.Completed && ReplayCurrent(work);
        /// <summary>
        /// An exception from the Current check counts as not current.
        /// </summary>
        static bool ReplayCurrent(ReplayWork work) { try { return work != null && work.Valid && work.Current != null && work.Current(); } catch { return false; } }

        /// <summary>
        /// Captures the bodies and a copy of each seat's deck names, builds a Current check over
        /// them, and starts a coroutine that reapplies each stored card. Any missing body or deck
        /// throws and leaves the work Failed. The work is returned at once, still Running if the
        /// coroutine was started.
        /// </summary>
        internal static ReplayWork Replay(bool returner, int heldSlot, string holdId, int boundActor)
        {
            var work = new ReplayWork { HoldId = holdId, Slot = heldSlot, Room = PhotonNetwork.CurrentRoom, Generation = _replayGeneration };
            try
            {
                var g = GM_ArmsRace.instance; var pm = PlayerManager.instance;
                // ActivateReplay passes actor 0 when there is no local player, and that case fails
                // here.
                if (g == null || pm == null || pm.players == null || work.Room == null || boundActor <= 0) throw new InvalidOperationException("replay body unavailable");
                var bodies = new Dictionary<int, Player>(); var slots = new List<ReplaySlot>();
                foreach (var b in new List<Player>(pm.players))
                {
                    // A returner collects every body; otherwise only the held slot's body is
                    // collected.
                    if (b == null || (!returner && b.PlayerID != heldSlot)) continue;
                    if (b.data == null || b.data.view == null || b.gameObject == null) throw new InvalidOperationException("replay body unavailable");
                    if (b.PlayerID == heldSlot && b.data.view.OwnerActorNr != boundActor) continue;
                    if (!SeatDeckLog.TryGetSeat(b.PlayerID, out var sd)) throw new InvalidOperationException("replay deck unavailable");
                    // The names are copied so that Current can detect any later change to the
                    // seat's deck.
                    bodies.Add(b.PlayerID, b); slots.Add(new ReplaySlot { Slot = b.PlayerID, Names = new List<string>(sd.Names) });
                }
                if (!bodies.ContainsKey(heldSlot)) throw new InvalidOperationException("replay body unavailable");
                // For a returner, every slot in the deck log needs a body. For example, if the log
                // has slots 0, 1 and 2 but only 0 and 1 have bodies, the work ends Failed.
                if (returner) foreach (var slot in SeatDeckLog.Slots()) if (!bodies.ContainsKey(slot)) throw new InvalidOperationException("replay body unavailable");
                work.Current = () =>
                {
                    // A replaced PlayerManager instance or a room exit also makes the work stale.
                    if (!PhotonNetwork.InRoom || !ReplayIdentity(work, PhotonNetwork.CurrentRoom, _replayGeneration) || PlayerManager.instance != pm) return false;
                    foreach (var slot in slots)
                    {
                        // Decks must match in count and, by ordinal comparison, at each index. A
                        // seat that grows from 3 names to 4 fails this check.
                        if (!SeatDeckLog.TryGetSeat(slot.Slot, out var now) || now.Names.Count != slot.Names.Count) return false;
                        for (int i = 0; i < now.Names.Count; i++) if (!string.Equals(now.Names[i], slot.Names[i], StringComparison.Ordinal)) return false;
                    }
                    foreach (var pair in bodies)
                    {
                        var b = pair.Value;
                        // Each body must still be registered and must map back to itself through
                        // its own view's owner actor.
                        if (b == null || b.gameObject == null || b.data == null || b.data.view == null
                            || b.PlayerID != pair.Key || !pm.players.Contains(b)
                            || pm.GetPlayerWithActorID(b.data.view.OwnerActorNr) != b) return false;
                        if (pair.Key == heldSlot && b.data.view.OwnerActorNr != boundActor) return false;
                    }
                    return true;
                };
                // The coroutine is hosted on the game mode instance. The apply step resolves each
                // stored name to a card and applies it to the captured body for that slot.
                g.StartCoroutine(ReplayRun(work, slots, (slot, name) =>
                {
                    var card = ResolveCard(name);
                    return card != null && FfaMode.SpectatorApplyCard(bodies[slot], card);
                }));
            }
            catch { work.State = ReplayState.Failed; }
            // Returned even when it failed; ActivateReplay reads the state on the next Tick.
            return work;
        }

        /// <summary>
        /// Applies one name per frame and re-checks currency before each apply. Any false or
        /// throwing apply stops the run while it is still Running, and the finally block then marks
        /// it Failed. For example, slots holding 3 and 2 names take five applies over five frames,
        /// and the work becomes Completed on the sixth resume.
        /// </summary>
        internal static System.Collections.IEnumerator ReplayRun(ReplayWork work, IList<ReplaySlot> slots, Func<int, string, bool> apply)
        {
            try
            {
                if (!ReplayCurrent(work) || slots == null || apply == null) yield break;
                foreach (var slot in slots)
                {
                    // A null slot or a slot with null names ends the run as Failed rather than
                    // being skipped.
                    if (slot == null || slot.Names == null) yield break;
                    foreach (var name in slot.Names)
                    {
                        if (!ReplayCurrent(work)) yield break;
                        bool ok;
                        try { ok = apply(slot.Slot, name); } catch { ok = false; }
                        if (!ok) yield break;
                        yield return null;
                    }
                }
                // This final check keeps work that was invalidated during the last frame from
                // being marked Completed.
                if (!ReplayCurrent(work)) yield break;
                work.State = ReplayState.Completed;
            }
            finally { if (work.State == ReplayState.Running) work.State = ReplayState.Failed; }
        }

        /// <summary>
        /// Scans the card list linearly and returns the first card whose canonical object name
        /// equals the given name by ordinal comparison. It returns null if there is no card list,
        /// no match, or any exception.
        /// </summary>
        static CardInfo ResolveCard(string name)
        {
            try
            {
                var cards = CardChoice.instance != null ? CardChoice.instance.cards : null;
                if (cards == null) return null;
                foreach (var c in cards)
                    if (c != null && CardRarityLookup.GetCanonicalName(c.gameObject.name) == name) return c;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Allows one route at a time. It moves the offer into a new route, clears the previous
        /// route's snapshot and replay state, and posts the claim. The callback compares the
        /// captured route with the current one, so a reply that arrives after End, Finish or a
        /// newer claim is dropped.
        /// </summary>
        internal static void Claim()
        {
            var m = _offer;
            if (m == null || _route != null) return;
            _offer = null;
            _route = new TeamHoldRules.ReturnRoute();
            _claimed = m;
            _snap = null;
            _enteredPosted = false;  // non-reentrancy: a new pipeline gets its own latch
            // Supersede prior-route replay work before the new Join can start any stored apply.
            InvalidateReplay(ref _returnReplay);
            _callInFlight = true;
            var route = _route;
            TeamHoldNet.Call("POST", TeamHoldNet.PathClaim(m.HoldId), TeamHoldNet.ClaimBody(MatchTracker.LocalSteamId),
                (st, body) =>
                {
                    // Cleared before the stale check so that a late reply still frees Bind to
                    // send.
                    _callInFlight = false;
                    if (!ReferenceEquals(route, _route)) return;
                    TeamHoldNet.ClaimAnswer a;
                    if (!TeamHoldNet.TryParseClaim(st, body, out a) || a == null || !a.Ok)
                    { Fail(TeamHoldRules.ReturnRoute.Stage.Claim, a != null ? a.Reason : "no_answer"); return; }
                    _claim = a;
                    _token = a.Token;
                    route.Slot = a.Slot;
                    // Staging runs before Done, so the player properties and the pending room are
                    // set before the route advances to its next stage.
                    Stage(m, a);
                    route.Done(TeamHoldRules.ReturnRoute.Stage.Claim, true, Now);
                });
        }

        /// <summary>
        /// Writes the claimed slot and team, the hold-tied token and the Steam ID as local player
        /// properties. It then pins the room and records the pending slot and room for the join.
        /// For example, hold h1 with token t9 gives cr_rdt "h1:t9", which TokenCheck on the master
        /// later reads.
        /// </summary>
        static void Stage(TeamHoldNet.MineAnswer m, TeamHoldNet.ClaimAnswer a)
        {
            var ph = new Hashtable();
            ph.Add(Player.VAR_PLAYERID, a.Slot);
            // A negative team from the server falls back to the team derived from the mode and
            // slot.
            ph.Add(Player.VAR_TEAMID, a.Team >= 0 ? a.Team : TeamHoldRules.SlotToTeam(m.Mode, a.Slot));
            ph.Add("cr_rdt", m.HoldId + ":" + a.Token);   // ties the token to THIS hold
            var steam = MatchTracker.LocalSteamId;
            if (!string.IsNullOrEmpty(steam) && steam != "unknown") ph["u_id"] = steam;
            if (PhotonNetwork.LocalPlayer != null) PhotonNetwork.LocalPlayer.SetCustomProperties(ph, null, null);
            TeamHoldRules.PinRoom(a.Room, a.Hold, m.Mode, a.SeriesId, a.Roster);
            // Only the mode "team" uses the 2v2 slot; every other mode uses the ovt slot.
            if (m.Mode == "team") Plugin.SetPending2v2Slot(a.Slot); else Plugin.SetPendingOvtSlot(a.Slot);
            Plugin.SetPendingRoom(a.Room, a.Region, false);
        }

        /// <summary>
        /// Records a failed Done on the route unless it has already ended, then ends with a server
        /// reason built from the stage name and the cause.
        /// </summary>
        static void Fail(TeamHoldRules.ReturnRoute.Stage stage, string why)
        {
            var r = _route;
            if (r != null && r.S != TeamHoldRules.ReturnRoute.Stage.Ended) r.Done(stage, false, Now, why);
            Plugin.Log.LogInfo("[HOLD] rejoin failed at " + stage + ": " + why);
            End(why, TeamHoldNet.ReturnEndReason(stage.ToString(), why));
        }

        /// <summary>
        /// Invalidates replay work, shows the failure message, and posts an end for the claimed
        /// hold, ignoring the reply. It then clears the route state. Pending room and slot settings
        /// are cleared only when outside a room.
        /// </summary>
        static void End(string why, string serverReason)
        {
            InvalidateReplay(ref _returnReplay);
            var m = _claimed;
            Message = I18n.Tr("Could not rejoin at this point");
            MessageAt = Now;
            if (m != null && !string.IsNullOrEmpty(m.HoldId))
                TeamHoldNet.Call("POST", TeamHoldNet.PathEnd(m.HoldId),
                    TeamHoldNet.EndBody(MatchTracker.LocalSteamId, serverReason), (st, b) => { });
            _route = null; _claim = null; _token = null; _snap = null;
            try
            {
                if (!PhotonNetwork.InRoom)
                {
                    Plugin.ClearPendingRoom(); Plugin.ClearPending2v2Slot(); Plugin.ClearPendingOvtSlot();
                }
            }
            catch { }
        }

        /// <summary>
        /// The route is read into a local variable and ticked first. An ended route goes through
        /// End, a released boundary goes through Finish, and otherwise the current stage is acted
        /// on. Any exception fails the route at its current stage.
        /// </summary>
        internal static void Tick()
        {
            try
            {
                // Discovery runs once from this cycle, outside a room and with a
                // session token.
                if (!_menuDone && !PhotonNetwork.InRoom && !string.IsNullOrEmpty(SteamAuth.SessionToken))
                {
                    _menuDone = true;
                    Discover("menu");
                }
                var r = _route;
                if (r == null) return;
                var now = Now;
                // The route's own tick can move it to Ended, which the next check handles before
                // any stage work runs.
                r.Tick(now);
                if (r.S == TeamHoldRules.ReturnRoute.Stage.Ended)
                {
                    Plugin.Log.LogInfo("[HOLD] rejoin ended: " + r.EndReason);
                    End(r.EndReason, TeamHoldNet.ReturnEndReason("Ended", r.EndReason)); return;
                }
                // Once the boundary is released the route is handed off.
                if (r.BoundaryReleased) { Finish(); return; }
                var claim = _claim;
                // The stages below need the claim's room, slot and window values, so nothing
                // advances until the claim reply has arrived.
                if (claim == null) return;
                switch (r.S)
                {
                    case TeamHoldRules.ReturnRoute.Stage.Join:
                        // Join is complete only when the current room's name equals the claimed
                        // room name by ordinal comparison.
                        if (PhotonNetwork.InRoom && string.Equals(TeamHoldWriter.CurrentRoom(), claim.Room, StringComparison.Ordinal))
                            r.Done(TeamHoldRules.ReturnRoute.Stage.Join, true, now);
                        break;
                    case TeamHoldRules.ReturnRoute.Stage.Bind:
                        Bind(now, r, claim);
                        break;
                    case TeamHoldRules.ReturnRoute.Stage.Token:
                        // The snapshot property is written by the master in OnVerifiedBound and
                        // must name the claimed hold.
                        if (TeamHoldRules.TryParseSnapshot(TeamHoldWriter.RoomProp("cr_tsn"), out var tsnap)
                            && tsnap.HoldId == _claimed.HoldId)
                            r.Done(TeamHoldRules.ReturnRoute.Stage.Token, true, now);
                        break;
                    case TeamHoldRules.ReturnRoute.Stage.Latch:
                        // The same admission seam the two-fighter controller hook reads.
                        if (Seam(AdmissionLatched)) r.Done(TeamHoldRules.ReturnRoute.Stage.Latch, true, now);
                        break;
                    case TeamHoldRules.ReturnRoute.Stage.Snapshot:
                        Gate(now, r, claim);
                        break;
                    case TeamHoldRules.ReturnRoute.Stage.Register:
                        // Done is reached only through Seam, so a throwing or unset seam keeps the
                        // stage waiting instead of failing it.
                        if (Seam(Registered)) r.Done(TeamHoldRules.ReturnRoute.Stage.Register, true, now);
                        break;
                    case TeamHoldRules.ReturnRoute.Stage.Activate:
                        ActivateReplay(r, claim, now);
                        break;
                    case TeamHoldRules.ReturnRoute.Stage.Entered:
                        PostEntered(r, claim);
                        break;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[HOLD] return error: " + ex.Message);
                // With no route, the stage passed is the default value of the Stage enum.
                Fail(_route != null ? _route.S : default(TeamHoldRules.ReturnRoute.Stage), "error");
            }
        }

        // Only once the game mode instance is active does this phase start one
        // stored-deck replay, and it completes only when that replay is ready.
        static void ActivateReplay(TeamHoldRules.ReturnRoute r, TeamHoldNet.ClaimAnswer c, double now)
        {
            if (!Activated()) return;
            // Created once and reused on later Ticks; a missing local player passes actor 0, which
            // makes Replay fail.
            if (_returnReplay == null) _returnReplay = Replay(true, c.Slot,
                _claimed.HoldId, PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 0);
            if (_returnReplay.State == ReplayState.Failed) { Fail(TeamHoldRules.ReturnRoute.Stage.Activate, "replay_failed"); return; }
            // ReplayReady re-checks Current, so a replay that went stale after completing does not
            // finish this stage.
            if (ReplayReady(_returnReplay, _claimed.HoldId, c.Slot)) r.Done(TeamHoldRules.ReturnRoute.Stage.Activate, true, now);
        }

        /// <summary>
        /// A null or throwing seam reads as not yet true.
        /// </summary>
        static bool Seam(Func<bool> f)
        {
            if (f == null) return false;
            try { return f(); } catch { return false; }
        }

        static bool Activated()
        {
            // Only an instance that is active in the hierarchy counts as activated.
            try { var g = GM_ArmsRace.instance; return g != null && g.gameObject.activeInHierarchy; } catch { return false; }
        }

        /// <summary>
        /// Starts far in the past so that the first Bind sends at once: now - (-1000) is at least
        /// 10.
        /// </summary>
        static double _lastBind = -1000;

        // The bind POST, addressed by the hold identity; retried at most every
        // ten seconds while unanswered or uncorroborated.
        static void Bind(double now, TeamHoldRules.ReturnRoute r, TeamHoldNet.ClaimAnswer c)
        {
            // No resend while a request is outstanding, even after ten seconds. For example, with
            // a send at 50 and an uncorroborated answer at 52, the next send goes out at 60 or
            // later.
            if (_callInFlight || now - _lastBind < 10) return;
            _lastBind = now;
            _callInFlight = true;
            var actor = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 0;
            TeamHoldNet.Call("POST", TeamHoldNet.PathBind(_claimed.HoldId),
                TeamHoldNet.BindBody(MatchTracker.LocalSteamId, actor, c.Region),
                (st, body) =>
                {
                    _callInFlight = false;
                    if (!ReferenceEquals(r, _route)) return;
                    bool bound; string reason;
                    // An unparseable reply leaves the stage in place for the next retry, because
                    // the in-flight flag is already cleared.
                    if (!TeamHoldNet.TryParseBind(st, body, out bound, out reason)) return;
                    if (bound) { r.Done(TeamHoldRules.ReturnRoute.Stage.Bind, true, Now); return; }
                    // uncorroborated is the only unbound reason that keeps retrying; any other
                    // reason fails the route.
                    if (reason != "uncorroborated") Fail(TeamHoldRules.ReturnRoute.Stage.Bind, reason);
                });
        }

        static void Gate(double now, TeamHoldRules.ReturnRoute r, TeamHoldNet.ClaimAnswer c)
        {
            // Collects the published digest of each other fighter, leaving out the local player,
            // the master and replicated spectators.
            var others = new List<string>();
            foreach (var pp in PhotonNetwork.PlayerList)
            {
                if (pp == null || pp.IsLocal || pp.IsMasterClient || RoomActors.IsSpectatorReplicated(pp)) continue;
                others.Add(TeamHoldWriter.PlayerProp(pp, KEY_TBD));   // null until that fighter binds
            }
            var need = _claimed.Mode == "team" ? 2 : 1;
            var g = GM_ArmsRace.instance;
            // Without the local game mode instance the round goal falls back to 2.
            var goal = g != null ? g.pointsToWinRound : 2;
            // The claim's window values win; the offer's fill in where the claim has none.
            int wx0 = c.W0 >= 0 ? c.W0 : _claimed.W0;
            // For example, a claim W1 of -1 with an offer W1 of 3 gives wx1 = 3.
            int wx1 = c.W1 >= 0 ? c.W1 : _claimed.W1;
            var reason = TeamHoldRules.CheckSnapshot(TeamHoldWriter.RoomProp("cr_tsn"),
                others, need, c.G, wx0, wx1, c.BoundaryDigest, c.Slot, goal, out var snap);
            if (reason == "digest missing") return; // still awaiting a digest — not a decline.
            if (reason != null) { Fail(TeamHoldRules.ReturnRoute.Stage.Snapshot, reason); return; }
            // The accepted snapshot is kept and seeded before the stage completes, so the Activate
            // replay later reads the restored decks.
            _snap = snap;
            Seed(snap, c.Slot);
            r.Done(TeamHoldRules.ReturnRoute.Stage.Snapshot, true, now);
        }

        // Restores the score, the per-slot decks and the seed plan from the snapshot.
        static void Seed(TeamHoldRules.Snapshot s, int slot)
        {
            var g = GM_ArmsRace.instance;
            // The score is written only when the game mode instance exists; decks and the seed
            // plan are restored either way.
            if (g != null)
            {
                g.p1Rounds = s.R0;
                g.p2Rounds = s.R1;
                g.p1Points = s.P0;
                g.p2Points = s.P1;
            }
            // These seeded decks are the ones that Replay later copies and reapplies.
            foreach (var ss in s.Slots) SeatDeckLog.Seed(ss.Slot, ss.Names, ss.Deaths);
            var plan = TeamHoldRules.PlanSeed(s, slot);
            if (plan != null)
            {
                // A negative draw index leaves the current draw index unchanged.
                if (plan.DrawIndex >= 0) FfaCardSequence.SetDrawIndex(slot, plan.DrawIndex);
                GameStateWatcher.SeedFromHold(plan.R0, plan.R1, plan.P0, plan.P1, plan.Names);
            }
            Plugin.Log.LogInfo("[HOLD] restored score " + s.R0 + "-" + s.R1 + " points " + s.P0 + "-" + s.P1);
        }

        static void PostEntered(TeamHoldRules.ReturnRoute r, TeamHoldNet.ClaimAnswer c)
        {
            // Waits for a ready replay and sends at most once per route. A failed reply ends the
            // route through Fail, so there is no resend.
            if (_enteredPosted || !ReplayReady(_returnReplay, _claimed.HoldId, c.Slot)) return;
            _enteredPosted = true;
            var actor = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 0;
            TeamHoldNet.Call("POST", TeamHoldNet.PathEntered(_claimed.HoldId),
                TeamHoldNet.EnteredBody(MatchTracker.LocalSteamId, c.G, actor),
                (st, body) =>
                {
                    if (!ReferenceEquals(r, _route)) return;
                    string reason;
                    if (TeamHoldNet.TryParseEntered(st, body, out reason)) r.Done(TeamHoldRules.ReturnRoute.Stage.Entered, true, Now);
                    else Fail(TeamHoldRules.ReturnRoute.Stage.Entered, reason);
                });
        }

        /// <summary>
        /// Clears the route, claim and token but keeps _claimed, _snap and the replay handle, which
        /// last until the next claim or room exit.
        /// </summary>
        static void Finish()
        {
            Message = I18n.Tr("You are back in the match");
            MessageAt = Now;
            _route = null; _claim = null; _token = null;
        }

        // ------------------------------------------------------------------
        // The survivor's token check and snapshot write
        // ------------------------------------------------------------------

        static string _snapWrittenFor;
        /// <summary>
        /// Called for a verified boundary. Publishes KEY_TBD once per hold; the
        /// master then checks the bound actor's token and, once per hold, either
        /// writes the snapshot to the room or ends the hold locally.
        /// </summary>
        internal static void OnVerifiedBound(TeamHoldRules.DropCut cut, TeamHoldRules.HoldKey k,
            TeamHoldNet.StateAnswer server)
        {
            // Any null input does nothing, including the digest publish.
            if (cut == null || k == null || server == null) return;
            // Built on every call, because both the digest and the room write need it.
            var snap = BuildSnapshot(cut, k.HoldId);
            // Published once per hold. If setting the property throws, for example with no local
            // player, the latch is already set and the publish is not retried for this hold.
            if (_tbdFor != k.HoldId)
            {
                _tbdFor = k.HoldId;
                try
                {
                    var lp = PhotonNetwork.LocalPlayer;
                    var ph = new Hashtable();
                    ph.Add(KEY_TBD, TeamHoldRules.SnapshotDigest(snap));
                    lp.SetCustomProperties(ph, null, null);
                }
                catch { }
            }
            // One survivor writes per hold: the master, once.
            if (!PhotonNetwork.IsMasterClient || _snapWrittenFor == k.HoldId) return;
            Photon.Realtime.Player bound = null;
            // If no player has the bound actor number, bound stays null and the token check
            // receives PlayerProp's result for null.
            foreach (var pp in PhotonNetwork.PlayerList) if (pp != null && pp.ActorNumber == k.BoundActor) bound = pp;
            // The rejoiner's own token must BE THIS token for THIS hold. Absent or
            // wrong → no snapshot; the hold ends locally.
            if (!TeamHoldRules.TokenCheck(TeamHoldWriter.PlayerProp(bound, "cr_rdt"),
                k.HoldId, server.Verifier, k.BoundActor))
            {
                // A refusal also sets the latch, so later calls for this hold neither check again
                // nor end the hold again.
                _snapWrittenFor = k.HoldId;
                TeamHoldLoop.EndLocal(Time.unscaledTime, k, "token_refused");
                return;
            }
            _snapWrittenFor = k.HoldId;
            var snapProps = new Hashtable();
            snapProps.Add("cr_tsn", snap.Format());
            TeamHoldWriter.CasRoomProps(snapProps, null, null);
        }

        /// <summary>
        /// Builds the snapshot: rounds and points from the local game mode instance
        /// when present, else from the cut; window values and digests from the cut;
        /// the ledger digest from the room; and the decks of every known slot in
        /// slot order.
        /// </summary>
        internal static TeamHoldRules.Snapshot BuildSnapshot(TeamHoldRules.DropCut cut, string holdId)
        {
            var g = GM_ArmsRace.instance;
            var s = new TeamHoldRules.Snapshot
            {
                HoldId = holdId ?? "",
                G = cut.G ?? "",
                R0 = g != null ? g.p1Rounds : cut.R0,
                R1 = g != null ? g.p2Rounds : cut.R1,
                P0 = g != null ? g.p1Points : cut.P0,
                P1 = g != null ? g.p2Points : cut.P1,
                W0 = cut.W0,
                W1 = cut.W1,
                // Digest of the room's sequence-ledger fact.
                Ledger = TeamHoldRules.Fnv64Hex(TeamHoldWriter.RoomProp("cr_toff") ?? ""),
                // The window digest, verbatim.
                BR0 = cut.BR0,
                BR1 = cut.BR1,
                BP0 = cut.BP0,
                BP1 = cut.BP1,
            };
            if (cut.BNames != null) s.BNames.AddRange(cut.BNames);
            s.BDeals = s.BNames.Count;
            // Sorted ascending so that Slots is always built in slot order; for example, {2,0,1}
            // becomes 0,1,2.
            var ds = new List<int>(SeatDeckLog.Slots());
            ds.Sort();
            foreach (var sl in ds)
            {
                SeatDeckLog.Seat e;
                // A slot that no longer has a seat when it is looked up is left out.
                if (SeatDeckLog.TryGetSeat(sl, out e))
                {
                    var sts = new TeamHoldRules.SlotState { Slot = sl, Deals = e.Deals, Deaths = e.Deaths };
                    sts.Names.AddRange(e.Names);
                    s.Slots.Add(sts);
                }
            }
            return s;
        }

        /// <summary>
        /// The hold whose digest this client last published; OnRoomLeft clears it.
        /// </summary>
        static string _tbdFor;

        // ------------------------------------------------------------------
        // The offer prompt and status message
        // ------------------------------------------------------------------

        static GUIStyle _style;

        /// <summary>
        /// IMGUI drawing; it returns when there is no current event. The message shows for six
        /// seconds after MessageAt, but only when there is no offer. The box is up to 520 wide with
        /// an 8-pixel margin on each side and sits 18% down the screen. For example, a 400-wide
        /// screen gives a box 384 wide at x 8.
        /// </summary>
        internal static void DrawOffer()
        {
            try
            {
                if (Event.current == null) return;
                // Present whenever an offer (or a recent status message) exists.
                var offer = Offer;
                var text = Now - MessageAt < 6 ? Message : null;
                if (offer == null && text == null) return;
                if (_style == null)
                {
                    _style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, fontSize = 16, wordWrap = true };
                    _style.normal.textColor = Color.white;
                }
                float w = Mathf.Min(520f, Screen.width - 16f);
                // The offer needs room for a label and a row of buttons; a plain message needs one
                // line.
                float h = offer != null ? 96f : 40f;
                var box = new Rect((Screen.width - w) / 2f, Screen.height * 0.18f, w, h);
                var prevColor = GUI.color;
                try
                {
                    GUI.color = new Color(0.08f, 0.12f, 0.22f, 0.92f);
                    GUI.DrawTexture(box, Texture2D.whiteTexture, ScaleMode.StretchToFill);
                    GUI.color = Color.white;
                    if (offer == null) { GUI.Label(box, text, _style); return; }
                    // Once the local hold clock runs out there is no prompt and
                    // no Claim to press.
                    var left = (int)Math.Ceiling(OfferLeft);
                    // Expiry is applied here, while drawing: the offer slot is cleared once the
                    // countdown reaches zero.
                    if (left <= 0) { _offer = null; return; }
                    GUI.Label(new Rect(box.x + 8, box.y + 6, box.width - 16, 44),
                        I18n.TrF("Your match is still running. Rejoin? {0}", left), _style);
                    if (GUI.Button(new Rect(box.x + box.width / 2 - 150, box.y + 54, 140, 32), I18n.Tr("Rejoin"))) Claim();
                    if (GUI.Button(new Rect(box.x + box.width / 2 + 10, box.y + 54, 140, 32), I18n.Tr("Not now"))) Dismiss();
                    // Consumes mouse-down events inside the box so that clicks on the prompt do
                    // not also reach whatever is drawn beneath it.
                    if (Event.current.type == EventType.MouseDown && box.Contains(Event.current.mousePosition))
                        Event.current.Use();
                }
                finally { GUI.color = prevColor; }
            }
            catch { }
        }

        /// <summary>
        /// Bumps the generation first so that every Current check from the old room fails. It then
        /// clears the per-hold latches so that a new room can publish and write again for the same
        /// hold. A released route is finished; any other route is ended with room_left.
        /// </summary>
        internal static void OnRoomLeft()
        {
            // Any room exit supersedes the old room's replay identity before a new handle can exist.
            _replayGeneration++;
            InvalidateReplay(ref _returnReplay); _snapWrittenFor = null; _tbdFor = null;
            if (_route != null)
            {
                if (_route.BoundaryReleased) { Finish(); return; }   // handed off, not abandoned
                End("room_left", TeamHoldNet.ReturnEndReason(_route.S.ToString(), "room_left"));
            }
        }
    }
}
