using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using UnityEngine;

namespace CompetitiveRounds
{
    // The mod's client of its web API. Every request runs as a coroutine on the plugin's host
    // object, so its answer is handled on the main thread. A refused answer reaches the caller as
    // "HTTP 409: {json}", the shape ServerTextRules reads.
    internal static class ApiClient
    {
        private const string SessionHeader = "X-Session-Token";
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        internal static string BaseUrl { get; private set; } = "";

        // Seats of an FFA lobby: ten until the server's queue says otherwise.
        internal static int FfaLobbyMaxPlayers { get; private set; } = 10;

        // Whether the lone player of a one-against-two room gets a second opening pick, as the
        // server sets it; off until it says so.
        internal static bool OvtSoloExtraPick { get; private set; }

        // Whether the server wants a join into the wrong region ended; its queue polls say.
        internal static bool ServerJoinRegionGuard { get; private set; }

        internal static string OvtQueueStatus = "";
        internal static string FfaQueueStatus = "";
        internal static string ActiveTeamSeriesId { get; private set; }
        internal static int QueueCount { get; private set; }
        internal static int TeamQueueCount { get; private set; }

        internal static bool IsAdmin { get; private set; }
        internal static string PlayerStats { get; private set; }
        internal static string MatchHistory { get; private set; }
        internal static List<string> BlockedPlayers { get; private set; } = new List<string>();
        internal static int ShopBalance { get; private set; }
        internal static List<ShopItemData> CachedShopItems { get; private set; }

        internal sealed class ShopItemData
        {
            internal string sku;
            internal int item_id;
            internal string name;
            internal int price;
            internal bool owned;
        }

        internal static void Initialize(string baseUrl)
        {
            BaseUrl = (baseUrl ?? "").Trim().TrimEnd('/');
            Plugin.Log.LogInfo("[API] server " + (BaseUrl.Length == 0 ? "(none set)" : BaseUrl));
            _nextModePollAt = 0f;
            SteamAuth.MaybeRefresh();
        }

        // === Transport ===

        private static readonly ReadGateRules Gate = ReadGateRules.Current;

        internal static void Get(string path, Action<long, string> done) => Send("GET", path, null, done, false);

        internal static void Post(string path, string body, Action<long, string> done) => Send("POST", path, body, done, false);

        // The same sender in the form the team hold's transport takes (TeamHoldNet.Bound): ok for a 2xx answer.
        internal static void SendShared(string method, string path, string body, Action<bool, string> answer) => Send(method, path, body, (status, text) => answer(status >= 200 && status < 300, text), false);

        // A durable write: when the server can't be reached it waits in the outbox.
        private static void PostDurable(string path, string body, Action<long, string> done = null) => Send("POST", path, body, done, true);

        private static void Send(string method, string path, string body, Action<long, string> done, bool durable)
        {
            if (Plugin.Instance == null) return;
            Plugin.Instance.StartCoroutine(Exchange(method, path, body, done, durable));
        }

        private static IEnumerator Exchange(string method, string path, string body, Action<long, string> done, bool durable)
        {
            string url = BaseUrl + path;
            var attempts = new ReadGateRules.Attempts();
            float heldSince = Time.realtimeSinceStartup;
            // A request made while the sign-in is out waits for its token.
            while (SteamAuth.Refreshing && path != SteamAuth.SessionPath) yield return null;
            while (true)
            {
                if (method == "GET")
                {
                    ReadGateRules.Hold hold = Gate.ShouldHold(url, url.StartsWith("https://", StringComparison.Ordinal),
                        !string.IsNullOrEmpty(SteamAuth.SessionToken), Time.realtimeSinceStartup - heldSince);
                    if (hold == ReadGateRules.Hold.Wait) { yield return new WaitForSecondsRealtime((float)ReadGateRules.HoldPollSeconds); continue; }
                    if (hold == ReadGateRules.Hold.FailPending) { done?.Invoke(0, ReadGateRules.FailPendingWord); yield break; }
                    if (hold == ReadGateRules.Hold.FailSecureRoute) { done?.Invoke(0, ReadGateRules.FailSecureRouteWord); yield break; }
                }
                var answer = new Answer();
                var task = Transfer(method, url, body, answer);
                while (!task.IsCompleted) yield return null;
                if (Gate.TakePollRequest()) _nextModePollAt = 0f;
                if (answer.Status == 0)
                {
                    if (durable) Outbox.Add(new Pending { Method = method, Path = path, Body = body, Done = done });
                    else done?.Invoke(0, answer.Text);
                    yield break;
                }
                ReadGateRules.Verdict v = Gate.OnRefusal(answer.Status, answer.Text, answer.CacheControl, attempts);
                if (v.PassToSessionReject) SteamAuth.Reject();
                if (v.Next == ReadGateRules.Next.ResessionRetry)
                {
                    Plugin.Log.LogInfo("[API] " + v.Refusal + " on " + path + ": new session, then again");
                    SteamAuth.MaybeRefresh();
                    float until = Time.realtimeSinceStartup + (float)ReadGateRules.HoldLimitSeconds;
                    while (SteamAuth.Refreshing && Time.realtimeSinceStartup < until) yield return null;
                    continue;
                }
                if (v.Next == ReadGateRules.Next.DelayRetry)
                {
                    yield return new WaitForSecondsRealtime((float)v.Delay);
                    continue;
                }
                bool ok = answer.Status >= 200 && answer.Status < 300;
                done?.Invoke(answer.Status, ok ? answer.Text : "HTTP " + answer.Status + ": " + answer.Text);
                yield break;
            }
        }

        private sealed class Answer
        {
            internal long Status;
            internal string Text = "";
            internal string CacheControl;
            internal string RetryAfter;
        }

        // Status 0 stands for no answer (the server can't be reached); Text then says why.
        private static async System.Threading.Tasks.Task Transfer(string method, string url, string body, Answer answer, System.Threading.CancellationToken cancel = default, string clockHeader = null)
        {
            try
            {
                using (var req = new HttpRequestMessage(new HttpMethod(method), url))
                {
                    string token = SteamAuth.SessionToken;
                    if (!string.IsNullOrEmpty(token)) req.Headers.Add(SessionHeader, token);
                    if (clockHeader != null) req.Headers.TryAddWithoutValidation(ClockHeaderName, clockHeader);
                    if (body != null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
                    using (HttpResponseMessage res = await Http.SendAsync(req, cancel).ConfigureAwait(false))
                    {
                        answer.Text = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                        answer.CacheControl = res.Headers.CacheControl?.ToString();
                        answer.RetryAfter = res.Headers.RetryAfter?.Delta?.TotalSeconds.ToString(CultureInfo.InvariantCulture);
                        answer.Status = (long)res.StatusCode;
                    }
                }
            }
            catch (Exception ex)
            {
                answer.Status = 0;
                answer.Text = (ex.InnerException ?? ex).Message;
            }
        }

        // === Outbox ===

        private sealed class Pending
        {
            internal string Method;
            internal string Path;
            internal string Body;
            internal Action<long, string> Done;
        }

        private static readonly List<Pending> Outbox = new List<Pending>();
        private static bool _outboxSending;
        private static float _nextOutboxAt;
        private const float OutboxRetrySeconds = 5f;

        internal static int OutboxCount => Outbox.Count;

        // Writes that found no server wait here and go out in order once it answers again; a
        // missing session is signed for on the same beat.
        internal static void OutboxTick()
        {
            if (BaseUrl.Length == 0) return;
            if (string.IsNullOrEmpty(SteamAuth.SessionToken)) SteamAuth.MaybeRefresh();
            if (Outbox.Count == 0 || _outboxSending || Time.realtimeSinceStartup < _nextOutboxAt) return;
            Pending p = Outbox[0];
            _outboxSending = true;
            Send(p.Method, p.Path, p.Body, (status, text) =>
            {
                _outboxSending = false;
                if (status == 0)
                {
                    _nextOutboxAt = Time.realtimeSinceStartup + OutboxRetrySeconds;
                    return;
                }
                Outbox.Remove(p);
                Plugin.Log.LogInfo("[API] outbox sent " + p.Method + " " + p.Path + " -> " + status + " (" + Outbox.Count + " left)");
                p.Done?.Invoke(status, text);
            }, false);
        }

        // === Read gate mode and the secure route ===

        private static float _nextModePollAt;
        private static bool _modePollInFlight;
        private static bool _portalRequested;
        private static bool _secureInFlight;
        private const int SecureTimeoutSeconds = 10;

        // The settings row's press: the portal opens only over a secure connection.
        internal static void OpenPortal()
        {
            _portalRequested = true;
        }

        // The read gate's mode poll, and a portal press's secure-connection check.
        internal static void SecureRouteTick()
        {
            if (BaseUrl.Length == 0) return;
            if (!_modePollInFlight && Time.realtimeSinceStartup >= _nextModePollAt)
            {
                _modePollInFlight = true;
                _nextModePollAt = Time.realtimeSinceStartup + (float)ReadGateRules.ModePollSeconds;
                Get("/api/v1/mod-version", (status, body) =>
                {
                    _modePollInFlight = false;
                    if (status != 200) return;
                    string mode = Gate.OnModeAdvert(ExtractJsonString(body, "read_gate"), body);
                    Plugin.Log.LogInfo("[API] read gate " + mode + (Gate.Enforcing ? " (enforcing)" : ""));
                });
            }
            if (!_portalRequested || _secureInFlight) return;
            _portalRequested = false;
            if (!BaseUrl.StartsWith("https://", StringComparison.Ordinal))
            {
                Board(SecureRouteText.PlaintextOverride(BaseUrl));
                return;
            }
            _secureInFlight = true;
            Board(SecureRouteText.Checking());
            Plugin.Instance.StartCoroutine(SecureCheck());
        }

        private static IEnumerator SecureCheck()
        {
            var uri = new Uri(BaseUrl);
            string hostPort = uri.Host + ":" + uri.Port;
            Exception error = null;
            long code = 0;
            string text = null;
            var task = Http.GetAsync(BaseUrl + "/api/v1/mod-version");
            float until = Time.realtimeSinceStartup + SecureTimeoutSeconds;
            while (!task.IsCompleted && Time.realtimeSinceStartup < until) yield return null;
            if (!task.IsCompleted) error = new TimeoutException();
            else if (task.IsFaulted || task.IsCanceled) error = task.Exception?.InnerException ?? new TimeoutException();
            else
            {
                code = (long)task.Result.StatusCode;
                var read = task.Result.Content.ReadAsStringAsync();
                while (!read.IsCompleted) yield return null;
                text = read.IsFaulted ? null : read.Result;
            }
            _secureInFlight = false;
            SecureRouteRules.Outcome outcome = SecureRouteRules.Classify(error, code, ExtractJsonString(text, "version"));
            Plugin.Log.LogInfo("[PORTAL] secure check " + hostPort + ": " + outcome);
            if (outcome != SecureRouteRules.Outcome.Ok)
            {
                Board(SecureRouteText.Failure(outcome, hostPort, SecureTimeoutSeconds, code));
                yield break;
            }
            Board(SecureRouteText.RestoredOpeningPortal());
            Application.OpenURL(BaseUrl + "/translate");
        }

        private static void Board(string line)
        {
            Plugin.Log.LogInfo("[PORTAL] " + line);
            CompetitiveUI.ShowNotification(line, Color.white, 8f);
        }

        // === Queues ===

        private sealed class Queue
        {
            internal readonly string Mode;
            internal bool Polling;
            internal bool InFlight;
            internal float NextPollAt;
            internal float NextCountAt;
            internal Queue(string mode) { Mode = mode; }
            internal string Path => "/api/v1/queue/" + Mode;
        }

        private static readonly Queue Ranked = new Queue("ranked");
        private static readonly Queue Team = new Queue("team");
        private static readonly Queue Ovt = new Queue("ovt");
        private static readonly Queue Ffa = new Queue("ffa");
        private const float PollSeconds = 2f;
        private const float CountSeconds = 5f;

        internal static bool IsQueuePolling => Ranked.Polling;
        internal static bool IsTeamQueuePolling => Team.Polling;
        internal static bool IsOvtQueuePolling => Ovt.Polling;
        internal static bool IsFfaQueuePolling => Ffa.Polling;

        // Ranked is the player's standing entry in the 1v1 queue; it needs data consent.
        internal static void ToggleRanked(string steamId, bool enabled) => Enter(Ranked, steamId, enabled);

        // The team (2v2), one-against-two and FFA queues are joined as ranked is, under the same
        // consent rule; each is left through its own leave call. True when the join went out.
        internal static bool TeamJoinQueue(string steamId) => Enter(Team, steamId, true);
        internal static bool OvtJoinQueue(string steamId) => Enter(Ovt, steamId, true);

        // A new FFA queue releases the previous lobby's claim, so that lobby's readmission ends
        // and the next lobby's leave is offered its seat again.
        internal static bool FfaJoinQueue(string steamId)
        {
            if (!Enter(Ffa, steamId, true)) return false;
            FfaReadmit.Abandon(null, all: true);
            FfaAssembly.EndCandidacy();
            return true;
        }

        private static bool Enter(Queue q, string steamId, bool enabled)
        {
            if (enabled && !Plugin.DataConsentGranted)
            {
                Plugin.Log.LogInfo("[QUEUE] " + q.Mode + " stays off: data consent is not granted");
                enabled = false;
            }
            q.Polling = enabled;
            q.NextPollAt = Time.realtimeSinceStartup + PollSeconds;
            Plugin.Log.LogInfo("[QUEUE] " + q.Mode + " " + (enabled ? "on" : "off") + " for " + steamId);
            PostDurable(q.Path + (enabled ? "/join" : "/leave"), SteamBody(steamId, null));
            return enabled;
        }

        internal static void UpdateQueuePoll(string steamId) => Poll(Ranked, steamId, false);
        internal static void UpdateTeamQueuePoll(string steamId) => Poll(Team, steamId, false);
        internal static void UpdateOvtQueuePoll(bool force) => Poll(Ovt, MatchTracker.LocalSteamId, force);
        internal static void UpdateFfaQueuePoll(bool force) => Poll(Ffa, MatchTracker.LocalSteamId, force);

        private static void Poll(Queue q, string steamId, bool force)
        {
            if (q.InFlight || string.IsNullOrEmpty(steamId) || (!force && Time.realtimeSinceStartup < q.NextPollAt)) return;
            q.InFlight = true;
            q.NextPollAt = Time.realtimeSinceStartup + PollSeconds;
            Get(q.Path + "?steam_id=" + Uri.EscapeDataString(steamId), (status, body) =>
            {
                q.InFlight = false;
                OnPollAnswer(q, status, body);
            });
        }

        // An answer that comes back after its queue was left is dropped: it must not place the
        // player in a room.
        private static void OnPollAnswer(Queue q, long status, string body)
        {
            if (status != 200 || !q.Polling) return;
            ServerJoinRegionGuard = ExtractJsonBool(body, "region_guard");
            string state = ExtractJsonString(body, "status") ?? "";
            if (q == Ovt) { OvtQueueStatus = state; OvtSoloExtraPick = ExtractJsonBool(body, "extra_pick"); }
            if (q == Ffa) { FfaQueueStatus = state; FfaLobbyMaxPlayers = ExtractJsonInt(body, "max_players", FfaLobbyMaxPlayers); }
            if (q == Ffa) FfaPollReadmit(body, state);
            // A team or 1v2 answer for a player whose seat is held offers that seat back.
            if ((q == Team || q == Ovt) && TeamHoldReturn.OfferFromPoll(body)) return;
            if (state != "matched") return;
            string room = ExtractJsonString(body, "room");
            if (string.IsNullOrEmpty(room)) return;
            string region = ExtractJsonString(body, "region") ?? "";
            int slot = ExtractJsonInt(body, "slot", -1);
            q.Polling = false;
            NoteRegion(room, region);
            if (q == Team) { Plugin.Pending2v2Slot = slot; ActiveTeamSeriesId = ExtractJsonString(body, "series_id"); }
            if (q == Ovt) Plugin.PendingOvtSlot = slot;
            if (q == Ffa) { Plugin.PendingFfaSlot = slot; Plugin.PendingFfaCount = FfaLobbyMaxPlayers; }
            // A team room the server holds seats in is pinned before it is joined.
            if (q == Team || q == Ovt) TeamHoldNet.PinFromJoin(body, q.Mode, room, ExtractJsonString(body, "series_id"), TeamHoldNet.RosterIds(body));
            Plugin.SetPendingRoom(room, region, true);
            Plugin.Log.LogInfo("[QUEUE] " + q.Mode + " matched: room " + room + " region " + (region.Length == 0 ? "-" : region) + " slot " + slot);
            CompetitiveUI.ShowNotification(I18n.Tr("Match found!"), Color.green, 5f);
        }

        internal static void UpdateQueueCount() => Count(Ranked, n => QueueCount = n);
        internal static void UpdateTeamQueueCount() => Count(Team, n => TeamQueueCount = n);

        private static void Count(Queue q, Action<int> set)
        {
            if (Time.realtimeSinceStartup < q.NextCountAt) return;
            q.NextCountAt = Time.realtimeSinceStartup + CountSeconds;
            Get(q.Path + "/count", (status, body) =>
            {
                if (status == 200) set(ExtractJsonInt(body, "count", 0));
            });
        }

        // Once in the room, the player's queue entry goes; ranked itself stays on, and comes back
        // into the queue when the room is left (TickLeaveRecovery).
        internal static void LeaveQueue(string steamId)
        {
            _leftForRoom = Plugin.RankedEnabled.Value;
            Leave(Ranked, steamId, "joined");
            Leave(Team, steamId, "joined");
        }

        // An empty id leaves for the whole lobby this player was placed in.
        internal static void OvtLeaveQueue(string steamId)
        {
            OvtQueueStatus = "";
            Leave(Ovt, steamId, null);
        }

        internal static void FfaLeaveQueue(string steamId, string reason)
        {
            FfaQueueStatus = "";
            Leave(Ffa, steamId, reason);
        }

        // === FFA readmission ===

        // The server's readmit offer for this player: a held seat of an FFA lobby it left.
        internal static void FfaReadmitOffer(string steamId, Action<bool, string> done)
        {
            Get("/api/v1/ffa/readmit/offer?steam_id=" + Uri.EscapeDataString(steamId ?? ""), (status, body) => done(status == 200, body));
        }

        // One look at the player's FFA lobby: the seats held in it reseed the hold notices.
        internal static void FfaProbeServerState()
        {
            string sid = MatchTracker.LocalSteamId;
            if (string.IsNullOrEmpty(sid)) return;
            Get("/api/v1/ffa/state?steam_id=" + Uri.EscapeDataString(sid), (status, body) =>
            {
                if (status == 200) FfaReadmit.OnHoldsAnswer(ExtractJsonRaw(body, "holds"));
            });
        }

        // A claimed seat comes back through the FFA queue's poll: the server answers it matched
        // into the lobby's room.
        internal static void FfaStartReadmitPoll()
        {
            Ffa.Polling = true;
            Plugin.Log.LogInfo("[FFA-RDM] readmit poll on");
            UpdateFfaQueuePoll(true);
        }

        // The FFA queue poll's answer pins a matched lobby and delivers a readmit offer it names.
        private static void FfaPollReadmit(string body, string state)
        {
            string lobby = ExtractJsonString(body, "lobby_id");
            if (state == "matched" && !string.IsNullOrEmpty(lobby))
                FfaAssembly.Pin(lobby, ExtractJsonString(body, "room"), ExtractJsonInt(body, "assembly", 0), ExtractJsonInt(body, "readmit", 0));
            if (ExtractJsonInt(body, "readmissible", 0) == 1)
                FfaReadmit.OfferFromPoll(lobby, ExtractJsonInt(body, "slot", -1), ExtractJsonInt(body, "n", 0), ExtractJsonInt(body, "hold_s", 0));
        }

        // An assembly-lane post to a full URL: timed out after timeoutS seconds (the exchange
        // then fails), and handed to register, when given, to wrap on the host that runs it.
        internal static void AsmPost(string url, string body, Action<bool, string> done, int timeoutS,
                                     Func<object, IEnumerator, IEnumerator> register)
        {
            if (Plugin.Instance == null) return;
            IEnumerator request = AsmExchange(url, body, done, timeoutS);
            if (register != null) request = register(Plugin.Instance, request);
            Plugin.Instance.StartCoroutine(request);
        }

        private static IEnumerator AsmExchange(string url, string body, Action<bool, string> done, int timeoutS)
        {
            var answer = new Answer();
            using (var cancel = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(1, timeoutS))))
            {
                var task = Transfer("POST", url, body, answer, cancel.Token);
                while (!task.IsCompleted) yield return null;
            }
            bool ok = answer.Status >= 200 && answer.Status < 300;
            done?.Invoke(ok, ok || answer.Status == 0 ? answer.Text : "HTTP " + answer.Status + ": " + answer.Text);
        }

        private static void Leave(Queue q, string steamId, string reason)
        {
            q.Polling = false;
            PostDurable(q.Path + "/leave", SteamBody(steamId, reason));
        }

        private static bool _leftForRoom;
        private static bool _wasInRoom;

        // After a ranked room is left, ranked (still on) queues the player again.
        internal static void TickLeaveRecovery()
        {
            bool inRoom = Photon.Pun.PhotonNetwork.InRoom;
            bool left = _wasInRoom && !inRoom;
            _wasInRoom = inRoom;
            if (!left || !_leftForRoom) return;
            _leftForRoom = false;
            string sid = MatchTracker.LocalSteamId;
            if (Plugin.RankedEnabled.Value && !string.IsNullOrEmpty(sid))
            {
                Plugin.Log.LogInfo("[QUEUE] room left: back into the ranked queue");
                ToggleRanked(sid, true);
            }
        }

        internal static void SendTeamSpawnConfirm(string seriesId, string steamId)
        {
            PostDurable("/api/v1/team-series/" + Uri.EscapeDataString(seriesId) + "/spawn-confirm", SteamBody(steamId, null));
        }

        // === Team series: the assembly poll, the disconnect report, the room edges ===

        // The last series state the assembly poll got, and the series it was for.
        internal static string LastSeriesStateForId { get; private set; }
        internal static string LastSeriesStateStatus { get; private set; }
        internal static int LastSeriesStateConfirmations { get; private set; }

        // The series state while it assembles: status, the reason of a cancel and how many seats
        // confirmed their spawn. done hears every answer ("" for a failed one).
        internal static void PollTeamSeriesStateAssemblyOnly(string seriesId, Action<string, string, int> done)
        {
            Get("/api/v1/team-series/" + Uri.EscapeDataString(seriesId) + "/state?assembly_only=1", (status, body) =>
            {
                string state = "", reason = "";
                int conf = 0;
                if (status == 200)
                {
                    state = ExtractJsonString(body, "status") ?? "";
                    reason = ExtractJsonString(body, "reason") ?? "";
                    conf = ExtractJsonInt(body, "confirmations", 0);
                    LastSeriesStateForId = seriesId;
                    LastSeriesStateStatus = state;
                    LastSeriesStateConfirmations = conf;
                }
                done?.Invoke(state, reason, conf);
            });
        }

        private const int DcReportAttempts = 3;

        // The report of a 2v2 disconnect. The reporting seat publishes how its report went
        // (DcReportSync's outcome: sent, answered, refused on every answered attempt, or an
        // attempt unanswered) for the seats that watch it; the fallback's zero-total post is
        // watched by nobody and publishes nothing.
        internal static void ReportTeamSeriesDc(string seriesId, string reporterId, string dcSteamId, int t1Points, int t2Points,
            string observedRoom, bool fallback)
        {
            if (string.IsNullOrEmpty(seriesId)) return;
            string body = "{\"series_id\":\"" + JsonEscapeFull(seriesId) + "\",\"reporter_steam_id\":\"" + JsonEscapeFull(reporterId)
                + "\",\"dc_steam_id\":\"" + JsonEscapeFull(dcSteamId) + "\",\"t1_points\":" + t1Points.ToString(CultureInfo.InvariantCulture)
                + ",\"t2_points\":" + t2Points.ToString(CultureInfo.InvariantCulture) + ",\"observed_room\":\"" + JsonEscapeFull(observedRoom)
                + "\",\"fallback\":" + (fallback ? "true" : "false") + "}";
            if (!fallback) DcReportSync.PublishOutcome(seriesId, DcReportSync.OutcomeSent);
            SendDcReport("/api/v1/team-series/" + Uri.EscapeDataString(seriesId) + "/dc-report", body, seriesId, fallback, 1, false);
        }

        // An unanswered attempt or a server error is tried again, up to DcReportAttempts.
        private static void SendDcReport(string path, string body, string seriesId, bool fallback, int attempt, bool unanswered)
        {
            Post(path, body, (status, text) =>
            {
                bool ok = status >= 200 && status < 300;
                unanswered |= status == 0;
                if (!ok && (status == 0 || status >= 500) && attempt < DcReportAttempts)
                {
                    SendDcReport(path, body, seriesId, fallback, attempt + 1, unanswered);
                    return;
                }
                Plugin.Log.LogInfo("[2v2-DC] report " + (fallback ? "(fallback) " : "") + "series=" + seriesId + " attempt " + attempt + ": "
                    + (ok ? ExtractJsonString(text, "status") ?? "ok" : text));
                if (!fallback)
                    DcReportSync.PublishOutcome(seriesId, ok ? DcReportSync.OutcomeAnswered : unanswered ? DcReportSync.OutcomeUnknown : DcReportSync.OutcomeFailed);
            });
        }

        // The master's check of the room's actors with the server when a spectator enters.
        internal static void SpectateValidateActors()
        {
            if (!Photon.Pun.PhotonNetwork.InRoom) return;
            var actors = new StringBuilder();
            foreach (Photon.Realtime.Player p in Photon.Pun.PhotonNetwork.PlayerList)
                actors.Append(actors.Length == 0 ? "" : ",").Append("{\"actor\":").Append(p.ActorNumber.ToString(CultureInfo.InvariantCulture))
                    .Append(",\"steam_id\":\"").Append(JsonEscapeFull(RoomActors.SteamIdOf(p) ?? "")).Append("\",\"spectator\":")
                    .Append(RoomActors.IsSpectator(p) ? "true" : "false").Append('}');
            string room = Photon.Pun.PhotonNetwork.CurrentRoom.Name;
            Post("/api/v1/spectate/validate", "{\"room\":\"" + JsonEscapeFull(room) + "\",\"actors\":[" + actors + "]}", (status, text) =>
                Plugin.Log.LogInfo("[SPECTATE] actors of " + room + " validated: " + (status == 200 ? ExtractJsonRaw(text, "unknown") + " unknown" : text)));
        }

        // The room callbacks' edges: a join marks the room entered and the leave runs the requeue
        // at once, so a leave and a join between two frames still bring ranked back.
        internal static void OnRoomJoined(string room, bool hadRoom)
        {
            if (hadRoom) _wasInRoom = true;
        }

        internal static void OnRoomLeftReliableEdge()
        {
            _wasInRoom = true;
            TickLeaveRecovery();
        }

        internal static string LiveOnlineRegion()
        {
            try { return Photon.Pun.PhotonNetwork.CloudRegion ?? ""; } catch { return ""; }
        }

        // The regions the queue named for its rooms; the last one stands for the tournament when
        // a room has none and the fallback is allowed.
        private static readonly Dictionary<string, string> RoomRegions = new Dictionary<string, string>(StringComparer.Ordinal);
        private static string _lastRegion;

        internal static string TournamentRegionForRoom(string room, bool allowTournamentFallback)
        {
            if (room != null && RoomRegions.TryGetValue(room, out string region)) return region;
            return allowTournamentFallback ? _lastRegion : null;
        }

        internal static void RepollTournamentRegion()
        {
            string sid = MatchTracker.LocalSteamId;
            if (string.IsNullOrEmpty(sid)) return;
            Get(Ranked.Path + "?steam_id=" + Uri.EscapeDataString(sid), (status, body) =>
            {
                if (status == 200) NoteRegion(ExtractJsonString(body, "room"), ExtractJsonString(body, "region"));
            });
        }

        private static void NoteRegion(string room, string region)
        {
            if (string.IsNullOrEmpty(region)) return;
            _lastRegion = region;
            if (!string.IsNullOrEmpty(room)) RoomRegions[room] = region;
        }

        // === Test levers (the behaviour's open-tab tick runs them, on the broadcast identity) ===

        private static string _lastQueueReport;
        private static string _lastStaleToken;

        // A new lever value logs the queues' state once; the value at startup is only recorded.
        internal static void TickTestQueueReport()
        {
            if (!LeverChanged(Plugin.BroadcastTestQueueReport, ref _lastQueueReport)) return;
            Plugin.Log.LogInfo("[QUEUE] report: ranked=" + Ranked.Polling + " team=" + Team.Polling + " ovt=" + Ovt.Polling + "/" + OvtQueueStatus
                + " ffa=" + Ffa.Polling + "/" + FfaQueueStatus + " counts=" + QueueCount + "/" + TeamQueueCount
                + " pending=" + (Plugin.PendingRankedRoom ?? "-") + " outbox=" + Outbox.Count);
        }

        // A new lever value swaps the session for one the server never gave, so the next request
        // takes the refused-session path.
        internal static void TickTestStaleToken()
        {
            if (!LeverChanged(Plugin.BroadcastTestStaleToken, ref _lastStaleToken)) return;
            SteamAuth.DevStaleToken();
            Plugin.Log.LogInfo("[API] test lever: session token made stale");
        }

        internal static bool LeverChanged(BepInEx.Configuration.ConfigEntry<string> lever, ref string last)
        {
            if (lever == null) return false;
            string v = (lever.Value ?? "").Trim();
            if (last == null) { last = v; return false; }
            if (v == last) return false;
            last = v;
            return v.Length > 0;
        }

        // Sentinel: a ranked poll answer arriving after the queue was left is dropped, and the
        // same answer while polling is taken; the pending state is put back afterwards.
        internal static void DevHeartbeatAbortSentinelTest()
        {
            string room = Plugin.PendingRankedRoom, region = Plugin.PendingRankedRegion;
            bool polling = Ranked.Polling;
            const string answer = "{\"status\":\"matched\",\"room\":\"sentinel_room\",\"region\":\"eu\",\"slot\":0}";
            Ranked.Polling = false;
            OnPollAnswer(Ranked, 200, answer);
            bool dropped = Plugin.PendingRankedRoom == room;
            Ranked.Polling = true;
            OnPollAnswer(Ranked, 200, answer);
            bool taken = Plugin.PendingRankedRoom == "sentinel_room";
            Ranked.Polling = polling;
            RoomRegions.Remove("sentinel_room");
            if (room == null) Plugin.ClearPendingRoom();
            else Plugin.SetPendingRoom(room, region, false);
            Plugin.Log.LogInfo("[HEARTBEAT-ABORT-SENTINEL] " + (dropped && taken ? "PASS" : "FAIL") + " left-answer dropped=" + dropped + " live-answer taken=" + taken);
        }

        // === Player data ===

        internal static void FetchPlayerStats(string steamId)
        {
            Get(PlayerPath(steamId, "stats"), (status, body) => { if (status == 200) PlayerStats = body; });
        }

        internal static void FetchMatchHistory(string steamId)
        {
            Get(PlayerPath(steamId, "matches"), (status, body) => { if (status == 200) MatchHistory = body; });
        }

        internal static void FetchBlockedPlayers(string steamId)
        {
            Get(PlayerPath(steamId, "blocked"), (status, body) =>
            {
                if (status != 200) return;
                var ids = new List<string>();
                foreach (string item in JsonArrayItems(body, "blocked"))
                    ids.Add(SessionReportRules.Str(item));
                BlockedPlayers = ids;
            });
        }

        internal static void CheckAdminStatus(string steamId)
        {
            Get(PlayerPath(steamId, "admin"), (status, body) => { if (status == 200) IsAdmin = ExtractJsonBool(body, "admin"); });
        }

        private static string PlayerPath(string steamId, string what) => "/api/v1/players/" + Uri.EscapeDataString(steamId ?? "") + "/" + what;

        // === Shop ===

        internal static void FetchShopItems(string steamId)
        {
            Get("/api/v1/items?steam_id=" + Uri.EscapeDataString(steamId ?? ""), (status, body) =>
            {
                if (status != 200) return;
                var items = new List<ShopItemData>();
                foreach (string o in JsonArrayItems(body, "items"))
                    items.Add(new ShopItemData
                    {
                        sku = ExtractJsonString(o, "sku"),
                        item_id = ExtractJsonInt(o, "item_id", 0),
                        name = ExtractJsonString(o, "name"),
                        price = ExtractJsonInt(o, "price", 0),
                        owned = ExtractJsonBool(o, "owned"),
                    });
                CachedShopItems = items;
                ShopBalance = ExtractJsonInt(body, "balance", 0);
                CustomCosmetics.SetOwned(items.FindAll(i => i.owned && i.item_id >= CustomCosmetics.FirstId).ConvertAll(i => i.item_id));
                Plugin.Log.LogInfo("[SHOP] " + items.Count + " items, balance " + ShopBalance);
                NativeUI.MarkDirty();
            });
        }

        // The buy names the price the player saw, so a changed price is refused as
        // "price_changed" instead of charged; any other refusal also goes to the shop's line.
        internal static void PurchaseItem(string steamId, string sku, Action<bool, string> done)
        {
            ShopItemData seen = CachedShopItems?.Find(i => i != null && i.sku == sku);
            string body = "{\"steam_id\":\"" + JsonEscapeFull(steamId) + "\"" + (seen != null ? ",\"price\":" + seen.price : "") + "}";
            Post("/api/v1/items/" + Uri.EscapeDataString(sku ?? "") + "/purchase", body, (status, resp) =>
            {
                bool ok = status >= 200 && status < 300;
                if (ok) FetchShopItems(steamId);
                else if (ServerTextRules.Read(resp)?.Error == "price_changed") resp = "price_changed";
                else NativeUI.SetShopStatus(NativeUI.TrShopRefusal(resp) ?? resp);
                Plugin.Log.LogInfo("[SHOP] purchase " + sku + (ok ? " done" : " refused: " + resp));
                done?.Invoke(ok, resp);
            });
        }

        // === Title ladders ===

        // The player's ladders as the server last answered, and why there is none: null while
        // the answer is awaited, "route" (the server lacks the route), "empty" (no ladder),
        // "parse" (the answer did not read), anything else for no answer.
        internal static TitleLadders CachedTitleLadders { get; private set; }
        internal static string TitleLaddersError { get; private set; }

        // A shop reopened soon after reads the board it has; a buy or an equip asks again at once.
        private const float TitleLaddersCooldown = 30f;
        private static float _titleLaddersAt = float.NegativeInfinity;
        private static bool _titleLaddersPending;

        internal sealed class TitleLadders
        {
            internal List<TitleLadderLine> lines = new List<TitleLadderLine>();
        }

        internal sealed class TitleLadderLine
        {
            internal string line;
            internal string name;
            internal string unit;
            internal string condition;
            internal int max_tier;
            internal int games;
            internal bool has_streak;
            internal int streak;
            internal List<TitleLadderRung> rungs = new List<TitleLadderRung>();
        }

        internal sealed class TitleLadderRung
        {
            internal string sku;
            internal int item_id;
            internal string name;
            internal int tier;
            internal int price;
            internal int threshold;
            internal string preview_color;
            internal bool owned;
            internal bool active;
        }

        internal static void FetchTitleLadders(string steamId, bool bypassCooldown = false)
        {
            if (!bypassCooldown && (_titleLaddersPending || Time.realtimeSinceStartup - _titleLaddersAt < TitleLaddersCooldown)) return;
            _titleLaddersPending = true;
            _titleLaddersAt = Time.realtimeSinceStartup;
            if (CachedTitleLadders == null) TitleLaddersError = null;
            Get("/api/v1/title-ladders?steam_id=" + Uri.EscapeDataString(steamId ?? ""), (status, body) =>
            {
                _titleLaddersPending = false;
                TitleLadders board = status == 200 ? ParseTitleLadders(body) : null;
                if (board != null && board.lines.Count > 0) { CachedTitleLadders = board; TitleLaddersError = null; }
                else
                {
                    TitleLaddersError = status == 404 ? "route" : status != 200 ? "unreachable" : board == null ? "parse" : "empty";
                    // An answer that reads drops the old board; no answer keeps it.
                    if (status == 200) CachedTitleLadders = null;
                }
                Plugin.Log.LogInfo("[LADDER] board: " + (TitleLaddersError ?? CachedTitleLadders.lines.Count + " lines"));
                NativeUI.MarkDirty();
            });
        }

        // The board from the server's answer; null when it has no list of lines.
        internal static TitleLadders ParseTitleLadders(string json)
        {
            string raw = ExtractJsonRaw(json, "lines");
            if (raw == null || !raw.TrimStart().StartsWith("[", StringComparison.Ordinal)) return null;
            var board = new TitleLadders();
            foreach (string l in SessionReportRules.Elements(raw))
            {
                var line = new TitleLadderLine
                {
                    line = ExtractJsonString(l, "line"),
                    name = ExtractJsonString(l, "name"),
                    unit = ExtractJsonString(l, "unit"),
                    condition = ExtractJsonString(l, "condition"),
                    max_tier = ExtractJsonInt(l, "max_tier", 0),
                    games = ExtractJsonInt(l, "games", 0),
                    has_streak = ExtractJsonRaw(l, "streak") != null,
                    streak = ExtractJsonInt(l, "streak", 0),
                };
                foreach (string r in JsonArrayItems(l, "rungs"))
                    line.rungs.Add(new TitleLadderRung
                    {
                        sku = ExtractJsonString(r, "sku"),
                        item_id = ExtractJsonInt(r, "item_id", 0),
                        name = ExtractJsonString(r, "name"),
                        tier = ExtractJsonInt(r, "tier", 0),
                        price = ExtractJsonInt(r, "price", 0),
                        threshold = ExtractJsonInt(r, "threshold", 0),
                        preview_color = ExtractJsonString(r, "preview_color"),
                        owned = ExtractJsonBool(r, "owned"),
                        active = ExtractJsonBool(r, "active"),
                    });
                board.lines.Add(line);
            }
            return board;
        }

        // Wears an owned title; the server keeps which one is worn.
        internal static void SetActiveTitle(string steamId, int itemId, Action<bool, string> done)
        {
            string body = "{\"steam_id\":\"" + JsonEscapeFull(steamId) + "\",\"item_id\":" + itemId.ToString(CultureInfo.InvariantCulture) + "}";
            Post("/api/v1/titles/active", body, (status, resp) =>
            {
                bool ok = status >= 200 && status < 300;
                Plugin.Log.LogInfo("[LADDER] set active " + itemId + (ok ? " done" : " refused: " + resp));
                done?.Invoke(ok, resp);
            });
        }

        // === Language packs ===

        // The server's texts for the current language join its catalogue.
        internal static void FetchI18nPack()
        {
            string locale = I18n.Locale;
            if (locale == "en" || BaseUrl.Length == 0) return;
            Get("/api/v1/i18n/" + Uri.EscapeDataString(locale), (status, body) =>
            {
                if (status != 200) return;
                int n = I18n.MergeCatalogue(locale, JsonStringMembers(body));
                Plugin.Log.LogInfo("[I18N] pack " + locale + ": " + n + " texts");
                // An open menu is rebuilt in the pack's words.
                NativeUI.MarkDirty();
            });
        }

        internal static string SafeApplicationVersion()
        {
            try { return Application.version ?? "unknown"; } catch { return "unknown"; }
        }

        // === Automatic log upload (AutoLogUpload) ===

        internal const string AutoLogPath = "/api/v1/logs/auto";

        // The team series the current room plays, "" outside a team room.
        internal static string SeriesIdForThisRoom()
        {
            string room = Photon.Pun.PhotonNetwork.CurrentRoom?.Name ?? "";
            return room.StartsWith("team_", StringComparison.Ordinal) ? ActiveTeamSeriesId ?? "" : "";
        }

        // Built on the bundle's worker thread, so it reads nothing but its arguments.
        internal static string BuildAutoLogBody(string steamId, string name, string modVersion, string gameVersion,
            string mode, string room, string opponent, string series, string bundle)
        {
            string[] keys = { "steam_id", "name", "mod_version", "game_version", "mode", "room", "opponent_steam_id", "series_id", "log" };
            string[] values = { steamId, name, modVersion, gameVersion, mode, room, opponent, series, bundle };
            var sb = new StringBuilder((bundle ?? "").Length + 512).Append('{');
            for (int i = 0; i < keys.Length; i++)
                sb.Append(i == 0 ? "\"" : ",\"").Append(keys[i]).Append("\":\"").Append(JsonEscapeFull(values[i])).Append('"');
            return sb.Append('}').ToString();
        }

        // One POST, never queued or retried. abortIf is read every frame while the transfer is out:
        // true cancels it and answers "cancelled-locally".
        internal static void SubmitAutoLogBody(byte[] body, Action<bool, long, string> done, Func<bool> abortIf)
        {
            if (Plugin.Instance == null || BaseUrl.Length == 0) { done(false, 0L, "no server"); return; }
            Plugin.Instance.StartCoroutine(AutoLogExchange(Encoding.UTF8.GetString(body), done, abortIf));
        }

        private static IEnumerator AutoLogExchange(string body, Action<bool, long, string> done, Func<bool> abortIf)
        {
            var answer = new Answer();
            var cancel = new System.Threading.CancellationTokenSource();
            var task = abortIf() ? null : Transfer("POST", BaseUrl + AutoLogPath, body, answer, cancel.Token);
            while (task != null && !task.IsCompleted && !abortIf()) yield return null;
            if (task == null || !task.IsCompleted)
            {
                cancel.Cancel();
                done(false, 0L, "cancelled-locally");
                yield break;
            }
            bool ok = answer.Status >= 200 && answer.Status < 300;
            done(ok, answer.Status, ok ? answer.Text : "HTTP " + answer.Status + ": " + answer.Text);
        }

        // === Match evidence (SeatEvidence's upload queue) ===

        private const string ClockHeaderName = "X-Identity-Clock";
        // The evidence sender's base: rebound while the mod is disabled, the client's otherwise.
        private static string _evidenceBase = "";

        internal static void SeatEvidenceCompatBase(string baseUrl) => _evidenceBase = (baseUrl ?? "").Trim().TrimEnd('/');

        private static string EvidenceBase => _evidenceBase.Length > 0 ? _evidenceBase : BaseUrl;

        internal static bool SeatEvidenceReady => Plugin.Instance != null && EvidenceBase.Length > 0 && !string.IsNullOrEmpty(SteamAuth.SessionToken);

        // HMAC-SHA256 of the canonical text, keyed by the account's evidence key from the server;
        // null before the server has given one.
        internal static string SeatEvidenceSig(string canonical)
        {
            string key = SteamAuth.EvidenceKey;
            return string.IsNullOrEmpty(key) ? null : SeatEvidenceCore.Hmac(Encoding.UTF8.GetBytes(key), canonical);
        }

        // One POST, never retried here: the queue decides from the answer. beforeSend counts the
        // attempt just before the request leaves, and refusing it sends nothing. The answer says
        // whether the request left, whether it was taken, the text ("HTTP nnn: body", with a
        // Retry-After line last), and whether the status was carried by the API's own reply.
        internal static bool SeatEvidencePost(string path, string body, Func<bool> beforeSend, Func<string> clockHeader,
            Action<bool, bool, string, bool> answer)
        {
            if (!SeatEvidenceReady) return false;
            Plugin.Instance.StartCoroutine(EvidenceExchange(path, body, beforeSend, clockHeader, answer));
            return true;
        }

        private static IEnumerator EvidenceExchange(string path, string body, Func<bool> beforeSend, Func<string> clockHeader,
            Action<bool, bool, string, bool> done)
        {
            if (!beforeSend()) { done(false, false, "not sent", false); yield break; }
            var answer = new Answer();
            var task = Transfer("POST", EvidenceBase + path, body, answer, default, clockHeader?.Invoke());
            while (!task.IsCompleted) yield return null;
            bool ok = answer.Status >= 200 && answer.Status < 300;
            string text = ok || answer.Status == 0 ? answer.Text
                : "HTTP " + answer.Status + ": " + answer.Text + (answer.RetryAfter != null ? "\nRetry-After: " + answer.RetryAfter : "");
            done(true, ok, text, answer.Status != 0 && answer.Text.TrimStart().StartsWith("{", StringComparison.Ordinal));
        }

        // === JSON ===

        internal static string JsonEscapeFullPublic(string s) => JsonEscapeFull(s);

        internal static int ExtractJsonIntPublic(string json, string key) => ExtractJsonInt(json, key, 0);

        private static string SteamBody(string steamId, string reason)
        {
            return "{\"steam_id\":\"" + JsonEscapeFull(steamId) + "\"" + (reason != null ? ",\"reason\":\"" + JsonEscapeFull(reason) + "\"" : "") + "}";
        }

        // The escaping the evidence records use, without the quotes around it.
        internal static string JsonEscapeFull(string s)
        {
            var sb = new StringBuilder();
            SeatEvidenceCore.WriteString(sb, s ?? "");
            return sb.ToString(1, sb.Length - 2);
        }

        // JSON is read with the session report's reader: a top-level member's raw text, or null.
        internal static string ExtractJsonRaw(string json, string key)
        {
            foreach (var kv in SessionReportRules.Members(json))
                if (kv.Key == key) return kv.Value;
            return null;
        }

        internal static string ExtractJsonString(string json, string key)
        {
            string raw = ExtractJsonRaw(json, key);
            return raw != null && raw.StartsWith("\"", StringComparison.Ordinal) ? SessionReportRules.Str(raw) : null;
        }

        internal static int ExtractJsonInt(string json, string key, int fallback)
        {
            string raw = ExtractJsonRaw(json, key);
            return raw != null && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : fallback;
        }

        internal static bool ExtractJsonBool(string json, string key) => ExtractJsonRaw(json, key) == "true";

        // The raw items of a top-level array member.
        internal static List<string> JsonArrayItems(string json, string key) => SessionReportRules.Elements(ExtractJsonRaw(json, key));

        // The string-valued members of an object, as a table.
        internal static Dictionary<string, string> JsonStringMembers(string json)
        {
            var table = new Dictionary<string, string>();
            foreach (var kv in SessionReportRules.Members(json))
                if (kv.Value.StartsWith("\"", StringComparison.Ordinal)) table[kv.Key] = SessionReportRules.Str(kv.Value);
            return table;
        }
    }
}
