/*
 * Uploads a scrubbed match-log bundle after the player leaves a room where a battle ran. Tick is
 * the main-thread driver: it first hands any finished background result to Dispatch, then samples
 * the current room, mode, opponent and series into static fields. OnRoomLeft snapshots and clears
 * those fields, runs its gates, captures the bundle inputs and starts the background job. The send
 * callback later updates the in-flight flag, debounce time, last hash and endpoint flag that those
 * gates read. EnsureStartup and RunConsentSentinel are development checks of the scrub and of the
 * consent wiring.
 */
using System;
using System.Diagnostics;
using System.Text;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace CompetitiveRounds
{
    // Automatic upload of the match-log bundle. When the player leaves a room in
    // which a game actually ran, the mod captures the bundle inputs on the main
    // thread, composes and scrubs the bundle on a background job, and then hands
    // the body to ApiClient.SubmitAutoLogBody.
    //
    // Two switches gate this and BOTH must be on: the automatic-upload setting
    // and data consent. Both are sampled live at room exit, again when the
    // finished bundle is dispatched, and throughout the transfer through the
    // abort predicate, so turning either off mid-transfer cancels the upload.
    // A locally cancelled transfer writes neither the debounce timestamp nor the
    // uploaded-bundle hash. Any other outcome advances the debounce; only a
    // confirmed success records the hash. Failures are logged and never retried;
    // the next match tries again. A 404 turns automatic uploads off for the session.
    internal static class AutoLogUpload
    {
        // One upload per 5 minutes. A same-content guard alone would let a player who
        // leaves and re-queues repeatedly — or a host whose room cycles — fire one upload
        // per room exit. The hash guard catches byte-identical repeats; this gap
        // bounds the remaining case (genuinely different bundles back to back).
        private const float MIN_UPLOAD_GAP_SECONDS = 300f;

        /// <summary>
        /// Prefix of the one-line result that RunConsentSentinel returns and DevConsentSentinelTest
        /// logs, so pass and fail lines are easy to find in the log.
        /// </summary>
        internal const string ConsentSentinelTag = "[AUTO-LOG-CONSENT-SENTINEL]";
        // Values the consent sentinel writes into the debounce timestamp and the
        // uploaded-bundle hash before each pass; if either changes, the cancelled
        // transfer wrote state it must not write.
        private const float SentinelDebounceProbe = -12345f;
        private const int SentinelHashProbe = 386161;

        // --- session state (main thread) ---
        private static string _roomName = "";
        /// <summary>
        /// _mode, _opponentSteamId and _seriesId are per-room values filled by Tick and read once
        /// by OnRoomLeft, which then blanks them.
        /// </summary>
        private static string _mode = "";
        private static string _opponentSteamId = "";
        private static string _seriesId = "";
        /// <summary>
        /// Room name Tick last saw, used only to detect a room change; OnRoomLeft clears it so
        /// re-entering the same room counts as a new room.
        /// </summary>
        private static string _tickRoom = "";
        /// <summary>
        /// Starts far in the past so the first upload passes the 300 s gap check: any
        /// realtimeSinceStartup t gives t + 99999, which is well over 300.
        /// </summary>
        private static float _lastUploadAt = -99999f;
        /// <summary>
        /// Same trick for NoteSkip's 30 s throttle, so the first skip reason gets logged.
        /// </summary>
        private static float _skipLoggedAt = -99999f;
        /// <summary>
        /// Latches true once a battle is seen ongoing in the current room; it is reset on a room
        /// change and at room exit.
        /// </summary>
        private static bool _gameRan;
        /// <summary>
        /// Hash of the scrubbed bundle text of the last confirmed successful upload; only the
        /// success branch of the send callback writes it.
        /// </summary>
        private static int _lastUploadedHash;
        /// <summary>
        /// Set only by a 404 answer and cleared only by the sentinel, so both OnRoomLeft and
        /// Dispatch return silently for the rest of the session.
        /// </summary>
        private static bool _endpointAbsent;
        /// <summary>
        /// True from just before _send until its callback runs or Dispatch throws; while set, no
        /// second transfer starts.
        /// </summary>
        private static bool _inFlight;
        private static bool _startupDone;
        private static ConfigEntry<bool> _selfTestLever;

        // Builds the bundle off the main thread; the finished result is collected in Tick.
        private static readonly LogBundleCore.OffMainJob<BundleResult> _job = new LogBundleCore.OffMainJob<BundleResult>();

        // THE transport seam. Production points it at ApiClient.SubmitAutoLogBody;
        // the consent sentinel swaps it for a stub that captures the abortIf
        // predicate and withholds its answer, so each live switch can be dropped
        // mid-transfer and the predicate observed to cancel it.
        private delegate void AutoLogSender(byte[] body, Action<bool, long, string> done, Func<bool> abortIf);
        private static AutoLogSender _send =
            delegate(byte[] body, Action<bool, long, string> done, Func<bool> abortIf)
            {
                ApiClient.SubmitAutoLogBody(body, done, abortIf);
            };

        // The two LIVE consent reads every decision point goes through — the
        // dev sentinel swaps exactly these to prove both switches are sampled
        // at each call rather than only at the entry gate.
        private static Func<bool> _enabledNow = delegate { return Enabled; };
        private static Func<bool> _consentNow = delegate { return Plugin.DataConsentGranted; };

        /// <summary>
        /// Outcome of one background build, handed from the job to Dispatch. Either Failure is set,
        /// or Body, Hash and Chars are filled; the timing and thread fields feed the thread log
        /// line.
        /// </summary>
        private sealed class BundleResult
        {
            internal byte[] Body;
            internal int Hash;
            internal int Chars;
            /// <summary>
            /// Count of strings the scrub removed; a negative value means the scrub did not finish,
            /// which Dispatch logs as an error.
            /// </summary>
            internal int Scrubbed;
            internal string Mode;
            internal string Diagnostic;
            internal string Failure;
            /// <summary>
            /// Left at zero in the error-factory result, which makes PumpFinishedBundle skip the
            /// timing line.
            /// </summary>
            internal int ComposeThreadId;
            internal double CaptureMs;
            internal double BuildMs;
        }

        /// <summary>
        /// Writes the config entry; does nothing while the entry is null.
        /// </summary>
        internal static void SetEnabled(bool on)
        {
            if (Plugin.AutoLogUploadEnabled == null)
            {
                return;
            }
            Plugin.AutoLogUploadEnabled.Value = on;
        }

        /// <summary>
        /// A missing entry and a throwing read both count as off.
        /// </summary>
        internal static bool Enabled
        {
            get
            {
                try
                {
                    return Plugin.AutoLogUploadEnabled != null && Plugin.AutoLogUploadEnabled.Value;
                }
                catch
                {
                    return false;
                }
            }
        }

        internal static void Tick()
        {
            EnsureStartup();
            // The pump runs before the room sampling, so a finished result is dispatched even on
            // calls where the player is not in a room.
            PumpFinishedBundle();
            try
            {
                // Outside a room only the change marker is cleared; the per-room snapshot fields
                // are left for OnRoomLeft to read.
                if (!PhotonNetwork.InRoom)
                {
                    _tickRoom = "";
                    return;
                }
                string room = "";
                try
                {
                    room = PhotonNetwork.CurrentRoom == null ? "" : (PhotonNetwork.CurrentRoom.Name ?? "");
                }
                catch
                {
                }
                // A new room name starts a fresh record: the mode is derived once from the name,
                // and the opponent, series and battle flag are reset.
                if (room != _tickRoom)
                {
                    _tickRoom = room;
                    _roomName = room;
                    _mode = ModeLabel(room);
                    _opponentSteamId = "";
                    _seriesId = "";
                    _gameRan = false;
                }
                // Once the flag is true, battleOngoing is no longer polled, so a battle that ended
                // before the exit still counts.
                if (!_gameRan)
                {
                    try
                    {
                        _gameRan = GameManager.instance != null && GameManager.instance.battleOngoing;
                    }
                    catch
                    {
                    }
                }
                try
                {
                    string opponent = GameStateWatcher.OpponentSteamId;
                    // Only a real id overwrites the stored one, so a later empty or "unknown"
                    // reading keeps the last known opponent.
                    if (!string.IsNullOrEmpty(opponent) && opponent != "unknown")
                    {
                        _opponentSteamId = opponent;
                    }
                }
                catch
                {
                }
                try
                {
                    string series = ApiClient.SeriesIdForThisRoom();
                    // The same rule applies here: an empty series id never erases one already seen
                    // in this room.
                    if (!string.IsNullOrEmpty(series))
                    {
                        _seriesId = series;
                    }
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Maps a room name to a mode label by ordinal prefix, and offline mode wins over any name.
        /// Example: "team_x" gives "2v2", a name with no listed prefix gives "private", and an
        /// empty name or a throw gives "unknown".
        /// </summary>
        private static string ModeLabel(string room)
        {
            try
            {
                if (PhotonNetwork.OfflineMode)
                {
                    return "offline";
                }
                if (string.IsNullOrEmpty(room))
                {
                    return "unknown";
                }
                if (room.StartsWith("ranked_", StringComparison.Ordinal))
                {
                    return "1v1";
                }
                if (room.StartsWith("team_", StringComparison.Ordinal))
                {
                    return "2v2";
                }
                if (room.StartsWith("ovt_", StringComparison.Ordinal))
                {
                    return "1v2";
                }
                if (room.StartsWith("ffa_", StringComparison.Ordinal))
                {
                    return "ffa";
                }
                if (room.StartsWith("sct-", StringComparison.Ordinal))
                {
                    return "tournament";
                }
                return "private";
            }
            catch
            {
                return "unknown";
            }
        }

        /// <summary>
        /// Snapshots the per-room fields and clears them before any gate, so the next room starts
        /// blank whether or not this exit uploads.
        /// </summary>
        internal static void OnRoomLeft()
        {
            bool gameRan = _gameRan;
            string mode = _mode;
            string room = _roomName;
            string opponent = _opponentSteamId;
            string series = _seriesId;
            _gameRan = false;
            _tickRoom = "";
            _roomName = "";
            _mode = "";
            _opponentSteamId = "";
            _seriesId = "";
            try
            {
                // The endpoint and in-flight exits bypass NoteSkip, so they leave no log line.
                if (_endpointAbsent)
                {
                    return;
                }
                if (_inFlight)
                {
                    return;
                }
                // Only one build runs at a time; an exit while a build is running is dropped, not
                // queued.
                if (_job.Busy)
                {
                    NoteSkip("the previous room's bundle is still being built");
                    return;
                }
                if (!_enabledNow())
                {
                    NoteSkip("the setting is off");
                    return;
                }
                if (!_consentNow())
                {
                    NoteSkip("data reporting is not consented");
                    return;
                }
                if (!gameRan)
                {
                    NoteSkip("no game ran in that room");
                    return;
                }
                if (string.IsNullOrEmpty(SteamAuth.SessionToken))
                {
                    NoteSkip("no Steam session on this client");
                    return;
                }
                // Debounce: with _lastUploadAt at 100 s, an exit at 350 s is skipped (250 < 300)
                // and one at 400 s proceeds. Failed uploads also set _lastUploadAt, so they start
                // the gap too.
                if (Time.realtimeSinceStartup - _lastUploadAt < MIN_UPLOAD_GAP_SECONDS)
                {
                    NoteSkip("within " + ((int)MIN_UPLOAD_GAP_SECONDS).ToString() + "s of the previous upload");
                    return;
                }
                string steamId = MatchTracker.LocalSteamId;
                string name = MatchTracker.LocalDisplayName ?? "";
                if (string.IsNullOrEmpty(steamId) || steamId == "unknown")
                {
                    NoteSkip("no local Steam id");
                    return;
                }
                // Input capture runs here on the main thread and is timed; the heavier compose and
                // scrub go to the background job.
                Stopwatch captureWatch = Stopwatch.StartNew();
                CompetitiveUI.LogBundleInputs inputs = CompetitiveUI.CaptureLogBundleInputs();
                string modVersion = "1.41.0";
                string gameVersion = ApiClient.SafeApplicationVersion();
                double captureMs = captureWatch.Elapsed.TotalMilliseconds;
                StartBundleWorker(inputs, steamId, name, modVersion, gameVersion, mode, room, opponent, series, captureMs);
            }
            catch (Exception ex)
            {
                _inFlight = false;
                Plugin.Log.LogWarning("[AUTO-LOG] room-exit handling failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The lambda runs on the job's thread and uses only its captured parameters, so it reads
        /// no session field.
        /// </summary>
        private static void StartBundleWorker(CompetitiveUI.LogBundleInputs inputs, string steamId, string name, string modVersion, string gameVersion, string mode, string room, string opp, string series, double captureMs)
        {
            bool started = _job.Start("SCR-AutoLogBundle",
                () =>
                {
                    BundleResult result = new BundleResult { Mode = mode, CaptureMs = captureMs };
                    Stopwatch buildWatch = Stopwatch.StartNew();
                    LogBundleCore.ComposeInfo info = new LogBundleCore.ComposeInfo();
                    string bundle = CompetitiveUI.ComposeLogBundle(inputs, info);
                    result.Diagnostic = info.Diagnostic;
                    result.Scrubbed = info.Scrubbed;
                    result.ComposeThreadId = info.ThreadId;
                    // An empty bundle or a negative scrub count is treated as a failed scrub; no
                    // body is built, so nothing can be sent.
                    if (string.IsNullOrEmpty(bundle) || info.Scrubbed < 0)
                    {
                        result.Failure = "the log scrub did not complete";
                    }
                    else
                    {
                        result.Chars = bundle.Length;
                        // The hash covers the scrubbed bundle text before the metadata is wrapped
                        // around it, so the same log from a different room or mode still matches
                        // the last uploaded hash.
                        result.Hash = StableHash(bundle);
                        string body = ApiClient.BuildAutoLogBody(steamId, name, modVersion, gameVersion, mode, room, opp, series, bundle);
                        result.Body = Encoding.UTF8.GetBytes(body);
                    }
                    result.BuildMs = buildWatch.Elapsed.TotalMilliseconds;
                    return result;
                },
                ex => new BundleResult
                {
                    Mode = mode,
                    CaptureMs = captureMs,
                    Failure = "the bundle could not be built (" + ex.GetType().Name + ")"
                });
            // If the job does not start, no result ever arrives, and this exit ends without an
            // upload.
            if (!started)
            {
                Plugin.Log.LogWarning("[AUTO-LOG] could not start the bundle thread");
            }
        }

        /// <summary>
        /// Collects the job's result and returns at once when there is none; waitMs comes from the
        /// job and is only passed on to the timing line.
        /// </summary>
        private static void PumpFinishedBundle()
        {
            int waitMs;
            BundleResult result = _job.TakeFinished(out waitMs);
            if (result == null)
            {
                return;
            }
            Stopwatch dispatchWatch = Stopwatch.StartNew();
            Dispatch(result);
            if (result.ComposeThreadId != 0)
            {
                CompetitiveUI.LogBundleThreadLine("auto-log", result.ComposeThreadId, waitMs, result.CaptureMs, result.BuildMs, dispatchWatch.Elapsed.TotalMilliseconds, result.Body?.Length ?? 0);
            }
        }

        /// <summary>
        /// Runs on the main thread through Tick. It logs the build diagnostic, then applies the
        /// gates again because the switches may have changed while the bundle was built, and only
        /// then starts the transfer.
        /// </summary>
        private static void Dispatch(BundleResult r)
        {
            try
            {
                if (!string.IsNullOrEmpty(r.Diagnostic))
                {
                    if (r.Scrubbed < 0)
                    {
                        Plugin.Log.LogError(r.Diagnostic);
                    }
                    else
                    {
                        Plugin.Log.LogInfo(r.Diagnostic);
                    }
                }
                // Failed builds are logged as warnings and never reach the sender.
                if (r.Failure != null || r.Body == null)
                {
                    Plugin.Log.LogWarning("[AUTO-LOG] not uploading: " + (r.Failure ?? "no body was produced"));
                    return;
                }
                if (!_enabledNow())
                {
                    NoteSkip("the setting was turned off while the bundle was being built");
                    return;
                }
                if (!_consentNow())
                {
                    NoteSkip("data reporting is not consented");
                    return;
                }
                if (_endpointAbsent || _inFlight)
                {
                    return;
                }
                // Byte-identical guard: a bundle whose hash equals that of the last successful
                // upload is dropped, and the skip does not move the debounce.
                if (r.Hash == _lastUploadedHash)
                {
                    NoteSkip("the log is byte-identical to the one already uploaded");
                    return;
                }
                // Copied into locals so the callback, which runs after the transfer, reports this
                // bundle's values.
                int chars = r.Chars;
                int scrubbed = r.Scrubbed;
                int hash = r.Hash;
                string mode = r.Mode;
                // Set before _send because a sender that answers synchronously runs the callback
                // inside the call; setting the flag afterwards would leave it stuck true.
                _inFlight = true;
                _send(r.Body,
                    (ok, code, resp) =>
                    {
                        _inFlight = false;
                        // A local cancel returns before touching the debounce or the hash, so it
                        // does not hold back the next match.
                        if (!ok && resp == "cancelled-locally")
                        {
                            Plugin.Log.LogInfo("[AUTO-LOG] upload cancelled — " + (_enabledNow() ? "data consent was revoked" : "the setting was turned off") + " mid-transfer");
                            return;
                        }
                        // Every other outcome, success or failure, starts the 300 s gap.
                        _lastUploadAt = Time.realtimeSinceStartup;
                        if (ok)
                        {
                            _lastUploadedHash = hash;
                            int storedBytes = ApiClient.ExtractJsonIntPublic(resp ?? "", "log_bytes");
                            int bugNumber = ApiClient.ExtractJsonIntPublic(resp ?? "", "bug_number");
                            Plugin.Log.LogInfo(string.Format("[AUTO-LOG] uploaded: {0:N0} bytes stored from {1:N0} scrubbed chars, ", storedBytes, chars)
                                + string.Format("scrub removed {0} local-identity string(s), mode={1}, filed #{2}", scrubbed, mode, bugNumber));
                            return;
                        }
                        // A 404 marks the route as missing for the session; other failures leave
                        // the flag alone.
                        if (code == 404L)
                        {
                            _endpointAbsent = true;
                            Plugin.Log.LogInfo("[AUTO-LOG] this server has no automatic-log route (404) — automatic uploads are off for this session");
                            return;
                        }
                        // These codes are logged as server refusals, and like any failure they are
                        // not retried.
                        if (code == 429L || code == 409L || code == 413L)
                        {
                            Plugin.Log.LogInfo(string.Format("[AUTO-LOG] server refused this upload (HTTP {0}) — ", code) + "terminal, not retried");
                            return;
                        }
                        Plugin.Log.LogWarning("[AUTO-LOG] upload failed (" + (code > 0L ? "HTTP " + code.ToString() : "no response") + ") — not retried; the next match tries again");
                    },
                    () => !_enabledNow() || !_consentNow());
            }
            catch (Exception ex)
            {
                // A throw from the sender clears the flag so that later exits are not blocked.
                _inFlight = false;
                Plugin.Log.LogWarning("[AUTO-LOG] handing the finished bundle over failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Throttles skip logging to one line per 30 s; reasons that arrive inside that window are
        /// dropped, not queued.
        /// </summary>
        private static void NoteSkip(string why)
        {
            try
            {
                if (Time.realtimeSinceStartup - _skipLoggedAt < 30f)
                {
                    return;
                }
                _skipLoggedAt = Time.realtimeSinceStartup;
                Plugin.Log.LogInfo("[AUTO-LOG] no upload for that room: " + why);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 32-bit FNV-1a over the string's UTF-16 chars, relying on unchecked wraparound of the
        /// multiply. The result is reinterpreted as int and may be negative: the empty string
        /// yields 2166136261, which as an int is -2128831035.
        /// </summary>
        private static int StableHash(string s)
        {
            uint hash = 2166136261u;
            for (int i = 0; i < s.Length; i++)
            {
                hash ^= s[i];
                hash *= 16777619u;
            }
            return (int)hash;
        }

        /// <summary>
        /// Runs its body on the first Tick only; the flag is set first, so a throw during binding
        /// or the self-test does not make it run again.
        /// </summary>
        private static void EnsureStartup()
        {
            if (_startupDone)
            {
                return;
            }
            _startupDone = true;
            try
            {
                ConfigFile config = Plugin.ConfigFileForLevers;
                if (config != null)
                {
                    // Binds the debug lever, off by default; a null config leaves the lever
                    // unbound and the self-test off.
                    _selfTestLever = config.Bind<bool>("Debug", "AutoLogScrubSelfTest", false, "Development only: once at startup, run the log scrub over canned inputs (local paths in four separator spellings, a second account's path, a bare account name, and two inputs that must come back untouched) and log one [LOG-SCRUB] line per case plus a summary. Nothing is sent, shown or persisted.");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[LOG-SCRUB] self-test bind failed: " + ex.Message);
            }
            bool run = false;
            try
            {
                run = _selfTestLever != null && _selfTestLever.Value;
            }
            catch
            {
            }
            if (!run)
            {
                return;
            }
            try
            {
                LogScrub.SelfTestResult result = LogScrub.SelfTest();
                // The report is split into lines and each non-empty line is logged with the
                // prefix, so a trailing newline adds no empty entry.
                foreach (string line in result.Report.ToString().Split('\n', StringSplitOptions.None))
                {
                    if (line.Length > 0)
                    {
                        Plugin.Log?.LogInfo("[LOG-SCRUB] selftest " + line);
                    }
                }
                Plugin.Log?.LogInfo(string.Format("[LOG-SCRUB] selftest summary: {0} passed, {1} failed", result.Passed, result.Failed));
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged here.
                Plugin.Log?.LogWarning("[LOG-SCRUB] self-test failed to run: " + ex.GetType().Name);
            }
        }

        // Drives Dispatch with a stub sender and stubbed switches: for each switch,
        // drops it mid-transfer and checks that the abort predicate fires at that
        // moment and that the cancelled answer writes neither debounce nor hash;
        // finally checks that nothing is dispatched without consent. All state is
        // restored afterward.
        internal static string RunConsentSentinel(out bool pass)
        {
            pass = true;
            int checks = 0;
            string findings = "";
            // Every field this run overwrites is saved here and put back in the finally block,
            // even after a throw.
            AutoLogSender savedSend = _send;
            Func<bool> savedEnabled = _enabledNow;
            Func<bool> savedConsent = _consentNow;
            bool savedInFlight = _inFlight;
            bool savedEndpointAbsent = _endpointAbsent;
            float savedLastUploadAt = _lastUploadAt;
            float savedSkipLoggedAt = _skipLoggedAt;
            int savedHash = _lastUploadedHash;
            try
            {
                checks++;
                // First check: the production switch delegates must agree with the values they
                // wrap.
                if (savedEnabled() != Enabled || savedConsent() != Plugin.DataConsentGranted)
                {
                    pass = false;
                    findings += " live-switches:disagree";
                }
                int sends = 0;
                Func<bool> abortIf = null;
                Action<bool, long, string> answer = null;
                // Stub sender: it counts calls and keeps the callback and predicate without
                // answering, which leaves the transfer open for polling.
                _send = delegate(byte[] body, Action<bool, long, string> done, Func<bool> predicate)
                {
                    sends++;
                    answer = done;
                    abortIf = predicate;
                };
                bool setting = true;
                bool consent = true;
                // The switch delegates read locals that the test can flip between polls.
                _enabledNow = () => setting;
                _consentNow = () => consent;
                foreach (string which in new string[] { "consent", "setting" })
                {
                    setting = true;
                    consent = true;
                    sends = 0;
                    abortIf = null;
                    answer = null;
                    _inFlight = false;
                    _endpointAbsent = false;
                    // Probe values that the cancelled answer must leave unchanged.
                    _lastUploadAt = SentinelDebounceProbe;
                    _lastUploadedHash = SentinelHashProbe;
                    Dispatch(SentinelBundle());
                    checks++;
                    // Dispatch must call the sender exactly once and leave _inFlight set.
                    if (sends != 1 || abortIf == null || answer == null || !_inFlight)
                    {
                        pass = false;
                        findings = findings + " " + which + ":not-dispatched";
                        continue;
                    }
                    int abortedAt = -1;
                    // Polls six times and drops the switch at poll 3, so a correct predicate first
                    // returns true at poll 3. An abort at 0 to 2 means it fired with both switches
                    // on, and -1 means it never fired.
                    for (int poll = 0; poll < 6 && abortedAt < 0; poll++)
                    {
                        if (poll == 3)
                        {
                            if (which == "consent")
                            {
                                consent = false;
                            }
                            else
                            {
                                setting = false;
                            }
                        }
                        bool abort = false;
                        try
                        {
                            abort = abortIf();
                        }
                        catch
                        {
                        }
                        if (abort)
                        {
                            abortedAt = poll;
                        }
                    }
                    checks++;
                    if (abortedAt != 3)
                    {
                        pass = false;
                        findings = findings + " " + which + ":aborted-at-" + abortedAt.ToString();
                        continue;
                    }
                    // Answers the way a sender reports a local cancel, then checks that in-flight
                    // has cleared and that the debounce and hash still hold their probes.
                    answer(false, 0L, "cancelled-locally");
                    checks++;
                    if (_inFlight)
                    {
                        pass = false;
                        findings = findings + " " + which + ":still-in-flight";
                    }
                    checks++;
                    if (_lastUploadAt != SentinelDebounceProbe)
                    {
                        pass = false;
                        findings = findings + " " + which + ":debounce-written";
                    }
                    checks++;
                    if (_lastUploadedHash != SentinelHashProbe)
                    {
                        pass = false;
                        findings = findings + " " + which + ":hash-written";
                    }
                }
                setting = true;
                consent = false;
                sends = 0;
                _inFlight = false;
                // Starts the NoteSkip throttle window so the expected consent skip writes no log
                // line.
                _skipLoggedAt = Time.realtimeSinceStartup;
                Dispatch(SentinelBundle());
                checks++;
                // Without consent, Dispatch must neither call the sender nor set in-flight. When
                // every check is reached the count is 12: one at the start, five per switch, and
                // this one.
                if (sends != 0 || _inFlight)
                {
                    pass = false;
                    findings += " gate:dispatched-without-consent";
                }
            }
            catch (Exception ex)
            {
                pass = false;
                findings = findings + " threw:" + ex.GetType().Name;
            }
            finally
            {
                _enabledNow = savedEnabled;
                _consentNow = savedConsent;
                _inFlight = savedInFlight;
                _endpointAbsent = savedEndpointAbsent;
                _lastUploadAt = savedLastUploadAt;
                _skipLoggedAt = savedSkipLoggedAt;
                _lastUploadedHash = savedHash;
                _send = savedSend;
            }
            // Line shape: the tag, PASS or FAIL, the number of checks reached, then each finding
            // as a space-led token.
            return ConsentSentinelTag + " " + (pass ? "PASS" : "FAIL") + ": " + checks.ToString() + " checks" + findings;
        }

        /// <summary>
        /// Minimal successful result: Failure and Diagnostic stay null so Dispatch goes straight to
        /// its gates, and Hash differs from SentinelHashProbe so the identical-bundle guard does
        /// not fire.
        /// </summary>
        private static BundleResult SentinelBundle()
        {
            BundleResult result = new BundleResult();
            result.Body = new byte[] { 123, 125 };
            result.Hash = 386162;
            result.Chars = 2;
            result.Scrubbed = 0;
            result.Mode = "sentinel";
            return result;
        }

        /// <summary>
        /// Runs the sentinel and logs its line as info on a pass and as a warning on a fail.
        /// </summary>
        internal static void DevConsentSentinelTest()
        {
            try
            {
                bool pass;
                string line = RunConsentSentinel(out pass);
                if (pass)
                {
                    Plugin.Log.LogInfo(line);
                }
                else
                {
                    Plugin.Log.LogWarning(line);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(ConsentSentinelTag + " FAIL: threw " + ex.Message);
            }
        }
    }
}
