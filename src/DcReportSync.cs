/*
 * Advertises two protocol capabilities on the local Photon player before it joins a room, lets
 * callers test whether seats advertise them, and publishes and reads a per-series outcome string
 * in player custom properties. StageCapability returns without latching while the verdict is
 * pending or the client is mid-transition, so repeated calls retry until it stages or fails
 * permanently. ArmFallback starts a watch on one elected actor, and NoteActorProps and
 * NoteActorLeft feed that actor's later property changes and departure into Evaluate. Evaluate
 * settles the watch at most once and may call Fire, which sends a zero-total report through
 * ApiClient. All state is static: the staging flags last for the process, while ResetForRoomChange
 * clears the watch fields.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace CompetitiveRounds
{
    using Player = Photon.Realtime.Player;

    // The client half of the one report per series after a disconnect.
    //
    // cr_dc2 advertises the report protocol and cr_dc3 the outcome protocol. Both are written together,
    // pre-join, in one SetCustomProperties call, so a seat that carries cr_dc3 also carries cr_dc2.
    // Staging waits for the session's compatibility verdict, and a seat with the mod disabled never writes at all.
    internal static class DcReportSync
    {
        /// <summary>
        /// Advertised with the value 1. RevokeCapability overwrites it with 0, and CapableOf needs
        /// an exact match, so a revoked seat reads as not capable.
        /// </summary>
        internal const string CapabilityProp = "cr_dc2";
        internal const int CapabilityValue = 1;

        // The outcome protocol: a seat reads its next move from the elected seat's published outcome
        // instead of assuming it.
        internal const string OutcomeCapabilityProp = "cr_dc3";
        internal const int OutcomeCapabilityValue = 1;

        /// <summary>
        /// True only after a pre-join write went out. RevokeCapability uses it to decide whether
        /// there is anything to withdraw.
        /// </summary>
        private static bool _staged;
        /// <summary>
        /// Latches staging off for the rest of the process. It is set when the mod is disabled,
        /// when staging throws, and on revoke, and no shown code clears it.
        /// </summary>
        private static bool _stageFailedPermanently;
        /// <summary>
        /// Keeps the deferral message to a single log line, however many calls arrive before the
        /// verdict. It is never reset.
        /// </summary>
        private static bool _deferLogged;

        /// <summary>
        /// The value has the form "&lt;tag&gt;:&lt;outcome&gt;", where the tag comes from
        /// Tag(seriesId). For example, series " AB12 " with OutcomeFailed is published as
        /// "ab12:no".
        /// </summary>
        internal const string OutcomeProp = "cr_dcr";
        internal const string OutcomeSent = "send";
        internal const string OutcomeAnswered = "ok";
        internal const string OutcomeFailed = "no";
        internal const string OutcomeUnknown = "unk";

        /// <summary>
        /// Gates run in order: already done, mod disabled, verdict pending, in room, unstable
        /// client state, no local player. Only the first two end staging for good, so every other
        /// early return leaves a later call free to stage.
        /// </summary>
        internal static void StageCapability(string source)
        {
            try
            {
                // Once either flag is set, every later call returns here at once. That makes a
                // per-tick call cheap.
                if (_staged || _stageFailedPermanently)
                    return;

                // A disabled-mod seat writes nothing: from the room's side it is a vanilla client.
                if (Plugin.modDisabled)
                {
                    // Latched rather than returned from, so a verdict arriving later cannot make a
                    // disabled seat start advertising.
                    _stageFailedPermanently = true;
                    return;
                }

                // Nothing is staged until the compatibility verdict is in.
                if (!Plugin.compatCheckComplete)
                {
                    if (!_deferLogged)
                    {
                        _deferLogged = true;
                        Plugin.Log.LogInfo("[2v2-DC] deferred staging " + CapabilityProp + " (" + source
                            + ") — the compatibility verdict is not in yet; a room joined before it plays the floor election, and the tick stages this once the verdict clears");
                    }
                    return;
                }
                // Returns without latching, so after leaving the room a later call can still stage
                // before the next join.
                if (PhotonNetwork.InRoom)
                {
                    Plugin.Log.LogError("[2v2-DC] refusing to stage " + CapabilityProp + " while in a room (" + source
                        + ") — an in-room write is the racy path this protocol forbids");
                    return;
                }

                ClientState state = PhotonNetwork.NetworkClientState;
                // Only these four states are treated as stable and outside a room. Joining,
                // leaving and other transitional states return here and are retried on the next
                // call.
                if (state != ClientState.Disconnected && state != ClientState.PeerCreated
                    && state != ClientState.ConnectedToMasterServer && state != ClientState.JoinedLobby)
                {
                    return; // transient state; the next tick retries
                }

                Player local = PhotonNetwork.LocalPlayer;
                if (local == null)
                    return;

                // Both keys go into one Hashtable and one SetCustomProperties call. That is what
                // lets a seat carrying cr_dc3 be assumed to carry cr_dc2 as well.
                var props = new Hashtable();
                props.Add(CapabilityProp, CapabilityValue);
                props.Add(OutcomeCapabilityProp, OutcomeCapabilityValue);
                local.SetCustomProperties(props);
                // Set as soon as the call returns, without checking its result. Because of this, a
                // later revoke will always try to withdraw.
                _staged = true;
                Plugin.Log.LogInfo("[2v2-DC] staged " + CapabilityProp + "=" + CapabilityValue + " "
                    + OutcomeCapabilityProp + "=" + OutcomeCapabilityValue + " pre-join (" + source + ", state=" + state
                    + ")");
            }
            catch (Exception ex)
            {
                // Any exception ends staging for the session, and the seat stays on the floor
                // election.
                _stageFailedPermanently = true;
                Plugin.Log.LogWarning("[2v2-DC] staging " + CapabilityProp + " failed; this seat elects with the floor rule for the session: " + ex.Message);
            }
        }

        // Withdraws both capabilities (they ride one write) and stops any further staging for the session.
        internal static void RevokeCapability()
        {
            try
            {
                // Nothing is latched on this path, so a later StageCapability call can still stage
                // for a seat that was never staged.
                if (!_staged)
                    return; // never staged: nothing to revoke
                _staged = false;
                // Latched before the write, so StageCapability cannot re-advertise the
                // capabilities even if the write below throws.
                _stageFailedPermanently = true;

                Player local = PhotonNetwork.LocalPlayer;
                if (local == null)
                    return;
                var props = new Hashtable();
                // Writes 0 rather than removing the keys. Since CapableOf needs the exact value 1,
                // 0 counts as not capable.
                props.Add(CapabilityProp, 0);
                props.Add(OutcomeCapabilityProp, 0);
                local.SetCustomProperties(props);
                Plugin.Log.LogWarning("[2v2-DC] revoked " + CapabilityProp + " and " + OutcomeCapabilityProp
                    + " — mod disabled, floor election everywhere and no fallback watch");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[2v2-DC] revoke failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true only when the property exists and holds a boxed int equal to value. A null
        /// actor, an empty key, a missing table, a missing key or any exception all give false.
        /// </summary>
        internal static bool CapableOf(Player actor, string prop, int value)
        {
            try
            {
                if (actor == null || string.IsNullOrEmpty(prop))
                    return false;
                Hashtable props = actor.CustomProperties;
                if (props == null)
                    return false;
                if (!props.TryGetValue(prop, out object raw))
                    return false;
                // The pattern needs an int. A long 1 or the string "1" fails, and so does 0
                // written by a revoke.
                return raw is int v && v == value;
            }
            catch { return false; }
        }

        // Capable iff the actor advertises the value.
        internal static bool Capable(Player actor) => CapableOf(actor, CapabilityProp, CapabilityValue);

        internal static bool OutcomeCapable(Player actor) => CapableOf(actor, OutcomeCapabilityProp, OutcomeCapabilityValue);

        /// <summary>
        /// Returns true only if every seat is non-null and capable; a null or empty list gives
        /// false. The loop visits every seat, and missingActor records the first non-null seat that
        /// fails. For actors 3 (capable), null, 7 and 9 (not), the result is false with
        /// missingActor 7. If only null seats fail, it stays -1.
        /// </summary>
        internal static bool AllCapableOf(List<Player> seats, string prop, int value, out int missingActor)
        {
            missingActor = -1;
            if (seats == null || seats.Count == 0)
                return false;
            bool all = true;
            for (int i = 0; i < seats.Count; i++)
            {
                Player p = seats[i];
                if (p == null) { all = false; continue; }
                if (!CapableOf(p, prop, value))
                {
                    all = false;
                    if (missingActor < 0)
                        missingActor = p.ActorNumber;
                }
            }
            return all;
        }

        internal static bool AllCapable(List<Player> survivors, out int missingActor) => AllCapableOf(survivors, CapabilityProp, CapabilityValue, out missingActor);

        internal static bool AllOutcomeCapable(List<Player> seats, out int missingActor) => AllCapableOf(seats, OutcomeCapabilityProp, OutcomeCapabilityValue, out missingActor);

        /// <summary>
        /// Normalises a series id by trimming and lower-casing it, so " AB12 " becomes "ab12".
        /// Null, empty or whitespace-only input gives "", which every caller treats as unusable.
        /// </summary>
        private static string Tag(string seriesId)
        {
            if (string.IsNullOrEmpty(seriesId)) return "";
            return seriesId.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Writes only while in a room and only with a non-empty tag and outcome. The outcome word
        /// is not checked here; OutcomeOf discards unrecognised words on read.
        /// </summary>
        internal static void PublishOutcome(string seriesId, string outcome)
        {
            try
            {
                string tag = Tag(seriesId);
                if (tag.Length == 0 || string.IsNullOrEmpty(outcome))
                    return;
                Player local = PhotonNetwork.LocalPlayer;
                if (local == null || !PhotonNetwork.InRoom)
                    return;
                var props = new Hashtable();
                props.Add(OutcomeProp, tag + ":" + outcome);
                local.SetCustomProperties(props);
                Plugin.Log.LogInfo("[2v2-DC] published " + OutcomeProp + "=" + tag + ":" + outcome
                    + " — the seats behind this report read their next move from it");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[2v2-DC] publishing " + OutcomeProp + " failed: " + ex.Message); }
        }

        /// <summary>
        /// Returns "" unless the actor publishes a string whose series part equals the normalised
        /// tag and whose outcome is one of the four known words. Otherwise it returns that word.
        /// </summary>
        internal static string OutcomeOf(Player actor, string seriesId)
        {
            try
            {
                string tag = Tag(seriesId);
                if (actor == null || tag.Length == 0)
                    return "";
                Hashtable props = actor.CustomProperties;
                if (props == null)
                    return "";
                if (!props.TryGetValue(OutcomeProp, out object raw))
                    return "";
                string s = raw as string;
                if (string.IsNullOrEmpty(s))
                    return "";
                // Splits at the last colon, so a series id that itself contains colons still
                // parses: "ab:12:ok" with tag "ab:12" yields "ok". A colon at index 0 means an
                // empty series part, and a trailing colon means an empty outcome; both are
                // rejected.
                int colon = s.LastIndexOf(':');
                if (colon <= 0 || colon + 1 >= s.Length)
                    return "";
                // series id AND outcome, never the value alone: the actor is the
                // same on the next match of the series.
                if (!string.Equals(s.Substring(0, colon), tag, StringComparison.Ordinal))
                    return "";
                string outcome = s.Substring(colon + 1);
                // An unrecognised word reads as "", exactly like nothing published, so it can
                // neither fire nor stand down the watch.
                return outcome == OutcomeSent || outcome == OutcomeAnswered || outcome == OutcomeFailed || outcome == OutcomeUnknown ? outcome : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// The elected actor being watched. -1 matches no real actor, so the Note callbacks ignore
        /// everyone while nothing is armed.
        /// </summary>
        private static int _watchActor = -1;
        /// <summary>
        /// The latest recognised outcome for the watched series. It is only ever overwritten with
        /// non-empty values after arming.
        /// </summary>
        private static string _watchOutcome = "";

        /// <summary>
        /// Validates the report fields, refuses unless every fighter seat advertises the outcome
        /// protocol, then replaces any earlier watch in full and evaluates at once. Arming again
        /// clears the settled and logged flags, so a new series starts fresh.
        /// </summary>
        internal static void ArmFallback(string seriesId, Player elected, string reporterSteamId,
            string dcSteamId, string observedRoom, List<Player> fighterSeats)
        {
            try
            {
                if (string.IsNullOrEmpty(seriesId) || elected == null || string.IsNullOrEmpty(reporterSteamId)
                    || string.IsNullOrEmpty(dcSteamId))
                {
                    Plugin.Log.LogWarning("[2v2-DC] fallback NOT armed — the elected seat or the report's own fields could not be resolved; this seat posts nothing");
                    return;
                }
                // A room where some fighter seat does not advertise the outcome protocol runs more than one
                // protocol, so its published outcomes cannot be trusted: arm nothing.
                if (!AllOutcomeCapable(fighterSeats, out int missingActor))
                {
                    Plugin.Log.LogInfo("[2v2-DC] fallback NOT armed — " + (missingActor >= 0 ? "actor " + missingActor + " does not advertise " + OutcomeCapabilityProp : "a fighter seat does not advertise " + OutcomeCapabilityProp)
                        + ", so this room is running more than one outcome protocol and a " + OutcomeProp + " value from it would not mean what this build reads it as. This seat posts NOTHING for this series and publishes " + OutcomeProp + " as usual — a property no released build parses at all, so publishing it can mislead nobody");
                    return;
                }
                // A non-null _watchSeries is what marks the watch as armed for Evaluate and the
                // Note callbacks. It is set only after all the checks have passed.
                _watchSeries = seriesId;
                _watchActor = elected.ActorNumber;
                _watchReporter = reporterSteamId;
                _watchDc = dcSteamId;
                _watchRoom = observedRoom ?? "";
                // The elected seat may already have published its answer: arm against what the room
                // already knows, not only against what arrives next.
                _watchOutcome = OutcomeOf(elected, seriesId);
                _watchGone = false;
                _watchSettled = false;
                _watchHeldLogged = false;
                _watchWaitLogged = false;
                Plugin.Log.LogInfo("[2v2-DC] fallback armed on actor " + _watchActor + " — no timer: it fires on ONE signal only, "
                    + OutcomeProp + "=" + OutcomeFailed + " (every attempt of that seat's report answered and refused, "
                    + "or nothing ever left its process), and then only in the zero-total form. WHAT THAT FORM IS RECORDED AS depends on the box that answers and is read out of the answer, never assumed. On the route this client is built against the park is ONE ANSWER AMONG SEVERAL, not a property of the route: three exits are reached before any total is read and NONE of them parks anything — a row already settled, a report naming a room this series does not own, and a roomless report inside the post-resume window — and each of those three says so with ignored=true beside deferred=false. Past all three the route marks the row and answers deferred=true before any total is read, leaving the series open for a real-totals report. A box predating that field answers a 200 with no deferred key, and what it did with the report is not carried in a missing key. " + OutcomeProp + "=" + OutcomeUnknown
                    + ", that seat leaving, and that seat staying silent all post NOTHING");
                // Evaluating at once means an outcome of "ok" or "no" that was already published
                // decides the watch now, instead of waiting for a property change that may never
                // come.
                Evaluate("armed");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[2v2-DC] arming the fallback failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Ignores actors other than the elected one and any outcome that does not parse for the
        /// watched series. A value left over from an earlier series therefore cannot replace the
        /// current one.
        /// </summary>
        internal static void NoteActorProps(Player actor)
        {
            try
            {
                if (_watchSeries == null || actor == null || actor.ActorNumber != _watchActor)
                    return;
                string outcome = OutcomeOf(actor, _watchSeries);
                if (outcome.Length == 0)
                    return;
                _watchOutcome = outcome;
                Evaluate("outcome " + outcome);
            }
            catch { }
        }

        internal static void NoteActorLeft(Player actor)
        {
            try
            {
                if (_watchSeries == null || actor == null || actor.ActorNumber != _watchActor)
                    return;
                // Read the property BEFORE the departure is acted on: the room may still hold the value.
                string outcome = OutcomeOf(actor, _watchSeries);
                // Keeps the last known outcome when the departing actor's property no longer
                // parses, rather than blanking it.
                if (outcome.Length > 0)
                    _watchOutcome = outcome;
                _watchGone = true;
                Evaluate("the elected seat left the room");
            }
            catch { }
        }

        /// <summary>
        /// Disarms by nulling _watchSeries and clears every watch field. The staging flags are left
        /// alone.
        /// </summary>
        internal static void ResetForRoomChange()
        {
            _watchSeries = null;
            _watchActor = -1;
            _watchReporter = null;
            _watchDc = null;
            _watchRoom = null;
            _watchOutcome = "";
            _watchGone = false;
            _watchSettled = false;
            _watchHeldLogged = false;
            _watchWaitLogged = false;
        }

        /// <summary>
        /// The series id used for tag matching. The reporter, disconnected id and room below are
        /// only handed on to Fire.
        /// </summary>
        private static string _watchSeries;
        private static string _watchReporter;
        private static string _watchDc;
        private static string _watchRoom;
        private static bool _watchGone;
        /// <summary>
        /// Set on each terminal branch of Evaluate (answered, departed, failed), so a later signal
        /// cannot post a second time.
        /// </summary>
        private static bool _watchSettled;
        private static bool _watchHeldLogged;
        private static bool _watchWaitLogged;

        /// <summary>
        /// Checks run in priority order: answered, departed, failed, unknown, then waiting. Only
        /// the first three settle the watch. Trace: the seat publishes "no" and leaves before any
        /// property event arrives; NoteActorLeft reads "no" and sets gone, and because gone is
        /// checked first the watch stands down rather than posting.
        /// </summary>
        private static void Evaluate(string why)
        {
            if (_watchSeries == null || _watchSettled) // one evaluation per series, whichever signal lands first
                return;

            if (_watchOutcome == OutcomeAnswered)
            {
                // The elected seat's report was answered: a second one changes nothing.
                _watchSettled = true;
                Plugin.Log.LogInfo("[2v2-DC] fallback stood down (" + why + ") — the elected seat's report was ANSWERED by the server; the series is settled or the server has refused both seats' reports alike, and a second one changes nothing");
                return;
            }
            if (_watchGone)
            {
                // The elected seat left: its departure is a new disconnect, so a zero-total post beside the
                // next real report would decide the outcome by arrival order.
                _watchSettled = true;
                Plugin.Log.LogInfo("[2v2-DC] fallback STOOD DOWN (" + why + ") — the elected seat left with " + OutcomeProp + "="
                    + (_watchOutcome.Length == 0 ? "<nothing published>" : _watchOutcome)
                    + ". Its departure is a new disconnect in this same series and the election runs again for it, so a real-totals report is the thing that closes the series now; a zero-total post beside it would decide the outcome by arrival order");
                return;
            }
            if (_watchOutcome == OutcomeFailed)
            {
                // Every attempt was answered and refused, and the elected seat is still here.
                _watchSettled = true;
                // _watchSettled is already true when Fire runs, so a signal arriving while it
                // posts returns early instead of posting again.
                Fire("the elected seat's report failed on every attempt with every attempt ANSWERED (" + OutcomeProp
                    + "=" + OutcomeFailed + "), and that seat is still in the room, so its departure has not opened a second report path for this series");
                return;
            }
            if (_watchOutcome == OutcomeUnknown)
            {
                // Logged once but not settled. A later "ok", "no" or departure still decides the
                // watch.
                if (_watchHeldLogged)
                    return;
                _watchHeldLogged = true;
                Plugin.Log.LogInfo("[2v2-DC] fallback WITHHELD (" + why + ") — the elected seat published " + OutcomeProp + "="
                    + OutcomeUnknown + ": an attempt of its report went UNANSWERED, so a handler may still be running "
                    + "server-side and may still commit. Its client-side timeout abandoned the connection, it did not "
                    + "cancel the transaction. This seat posts nothing");
                return;
            }
            // The waiting state is logged once only, and the watch stays open for later signals.
            if (_watchWaitLogged)
                return;
            _watchWaitLogged = true;
            Plugin.Log.LogInfo("[2v2-DC] fallback WAITING (" + why + ") — the elected seat is still in the room with "
                + OutcomeProp + "=" + (_watchOutcome.Length == 0 ? "<nothing published>" : _watchOutcome)
                + ". No terminal outcome is known, so this seat posts nothing and keeps watching. If that seat never speaks, the "
                + "series closes on the server's lease expiry and the admin path rather than on a report this seat guessed at");
        }

        // The zero-total post this fallback exists to make. No status pre-check is done: the report endpoint
        // ignores a settled series itself.
        private static void Fire(string reason)
        {
            // Copies the watch fields into locals before the call so the report gets one
            // consistent set of values.
            string series = _watchSeries, reporter = _watchReporter, dc = _watchDc, room = _watchRoom;
            Plugin.Log.LogInfo("[2v2-DC] fallback POSTING — " + reason
                + ". ZERO point totals, which is the only form the deployed endpoint can record as dc_incomplete and can never "
                + "turn into a rated completion. No status pre-check: the report endpoint re-reads the row FOR NO KEY UPDATE and ignores a settled series itself, and the state endpoint that looks like a read CANCELS series");
            // The two zeros are the point totals the log describes. Exceptions are logged and not
            // retried, and because the watch is already settled, nothing else posts for this
            // series.
            try { ApiClient.ReportTeamSeriesDc(series, reporter, dc, 0, 0, room, true); }
            catch (Exception ex) { Plugin.Log.LogWarning("[2v2-DC] fallback dispatch failed: " + ex.Message); }
        }
    }
}
