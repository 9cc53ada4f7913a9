using System;
using System.Collections.Generic;

namespace CompetitiveRounds
{
    // The read-gate intercept policy, kept apart from the Unity/Harmony
    // plumbing as pure decisions: path matching, advertised-mode tracking,
    // the 401 re-session, the 503 retries and the hold/fail verdict.
    internal sealed class ReadGateRules
    {
        internal const string ModeOff = "off";
        internal const string ModeLog = "log";
        internal const string ModeEnforce = "enforce";
        internal const string ModeUnknown = "unknown";

        // Terminal hold outcomes, delivered to the game as undecorated words.
        internal const string FailPendingWord = "read_session_pending";
        internal const string FailSecureRouteWord = "secure_route_required";

        // Hold polling: re-check at this cadence; beyond the hold limit,
        // fail cleanly instead of waiting on.
        internal const double HoldPollSeconds = 0.5;
        internal const double HoldLimitSeconds = 20.0;
        internal const double ModePollSeconds = 300.0;
        internal const double UnavailableRetrySeconds = 5.0;

        internal sealed class Attempts
        {
            internal int Resession;
            // Replication backoffs 1,2,4,8s, then pass through.
            internal int Replication;
            // The single read_gate_unavailable retry.
            internal int Unavailable;
        }

        internal enum Hold { Send, Wait, FailPending, FailSecureRoute }

        internal static readonly double[] ReplicationRetryDelays =
            new double[] { 1.0, 2.0, 4.0, 8.0 };

        internal static readonly ReadGateRules Current = new ReadGateRules();

        // 401 bodies that mean "re-mint and replay" — decided purely by the
        // words; the bare session_required word also needs the no-store marker.
        internal static string GateRefusal401(string body, string cacheControl)
        {
            if (string.IsNullOrEmpty(body)) return null;
            if (body.IndexOf("read_credential_required", StringComparison.Ordinal) >= 0)
                return "read_credential_required";
            if (body.IndexOf("player_session_required", StringComparison.Ordinal) >= 0)
                return "player_session_required";
            // Order matters here: player_session_required also contains session_required, so it is
            // tested first and needs no Cache-Control check. The bare word counts only when
            // Cache-Control carries no-store, compared case-insensitively.
            if (body.IndexOf("session_required", StringComparison.Ordinal) >= 0
                && cacheControl != null
                && cacheControl.IndexOf("no-store", StringComparison.OrdinalIgnoreCase) >= 0)
                return "session_required";
            return null;
        }

        internal enum Next { Deliver, ResessionRetry, DelayRetry }

        internal struct Verdict
        {
            internal Next Next;
            // For DelayRetry: the wait to sleep before re-sending.
            internal double Delay;
            // True for a gate 401: reject the pending session so the read
            // re-presents the refusal.
            internal bool PassToSessionReject;
            // The 503 replication counter, for the refusal receipt's logging.
            internal int ReplicationRetry;
            // "" for a non-gate refusal or the matched refusal name.
            internal string Refusal;
        }

        // The live mode: last advert wins, anything unrecognized leaves the
        // previous value in place.
        internal string AdvertisedMode { get { return _advertised; } }
        /// <summary>
        /// The initial state is off and unlatched, so nothing is held until an enforce advert or a
        /// gate 401 arrives.
        /// </summary>
        private string _advertised = ModeOff;
        internal bool EnforceLatched { get { return _enforceLatched; } }
        private bool _enforceLatched;
        internal bool Enforcing { get { return _enforceLatched; } }

        // Path templates that stay open while enforcing. Null until the first
        // advert carrying read_gate_open: then every /api/v1 read is gated.
        private List<string[]> _open;
        internal bool HasOpenList { get { return _open != null; } }

        // Latched once the fallback notice has been shown.
        private bool _fallbackNoticeTaken;

        private bool _pollRequested;

        internal void SetOpenTemplates(IEnumerable<string> templates)
        {
            var list = new List<string[]>();
            foreach (var t in templates)
            {
                // Only templates starting with '/' are kept, so their leading empty segment lines
                // up with the one from splitting a path.
                if (string.IsNullOrEmpty(t) || t[0] != '/') continue;
                list.Add(t.Split('/'));
            }
            // The whole list is replaced. An advert with an empty array leaves a non-null, empty
            // list: HasOpenList is true, yet every /api/v1 read is gated.
            _open = list;
        }

        // Strips an absolute URL's scheme-and-authority and the query or
        // fragment, leaving the path.
        internal static string PathOf(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            string path = url;
            int scheme = path.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0)
            {
                int slash = path.IndexOf('/', scheme + 3);
                path = slash < 0 ? "/" : path.Substring(slash);
            }
            int tail = path.IndexOfAny(new char[] { '?', '#' });
            if (tail >= 0) path = path.Substring(0, tail);
            return path;
        }

        internal Hold ShouldHold(string url, bool secureTransport,
            bool hasFreshSession, double waitedSeconds)
        {
            // Enforcing follows the latch, not the advertised mode. A gate 401 can therefore start
            // gating before any advert says enforce.
            if (!Enforcing || !IsGated(url)) return Hold.Send;
            // A plaintext URL fails before any session is touched.
            if (!secureTransport) return Hold.FailSecureRoute;
            if (hasFreshSession) return Hold.Send;
            // At the 0.5 s poll cadence, the 20 s limit allows about 40 re-checks before
            // FailPending.
            if (waitedSeconds >= HoldLimitSeconds) return Hold.FailPending;
            return Hold.Wait;
        }

        internal bool IsGated(string url)
        {
            string path = PathOf(url);
            if (path == null || !path.StartsWith("/api/v1/", StringComparison.Ordinal))
                return false;
            // The version bootstrap must stay reachable: the one path that
            // never gates.
            if (path == "/api/v1/mod-version") return false;

            // Exact templates only; no open list, nothing is open.
            if (_open == null) return true;
            string[] segs = path.Split('/');
            foreach (string[] tpl in _open)
                if (TemplateMatches(tpl, segs)) return false;
            return true;
        }

        // The one-segment wildcard: the segment counts must be equal, and a
        // literal segment with no brace matches exactly. A malformed brace
        // degrades to literal matching.
        internal static bool TemplateMatches(string[] template, string[] path)
        {
            // The split keeps empty segments, so a trailing slash adds one. "/api/v1/items/42/"
            // has six segments and cannot match a five-segment template.
            if (template.Length != path.Length) return false;
            for (int i = 0; i < template.Length; i++)
            {
                string t = template[i];
                string p = path[i];
                int open = t.IndexOf('{');
                if (open < 0)
                {
                    if (!String.Equals(t, p, StringComparison.Ordinal)) return false;
                    continue;
                }
                int close = t.IndexOf('}', open);
                if (close < 0)
                {
                    if (!String.Equals(t, p, StringComparison.Ordinal)) return false;
                    continue;
                }
                string pre = t.Substring(0, open);
                string post = t.Substring(close + 1);
                // The placeholder must cover at least one character. With template segment "{id}",
                // "42" matches but an empty segment fails, since 0 <= 0. So "/api/v1/items/" never
                // matches "/api/v1/items/{id}".
                if (p.Length <= pre.Length + post.Length) return false;
                if (!p.StartsWith(pre, StringComparison.Ordinal)) return false;
                if (!p.EndsWith(post, StringComparison.Ordinal)) return false;
            }
            return true;
        }

        // Object form: {"read_gate_open":[...]}. Anything else returns null,
        // meaning "no structured list in this response".
        internal static List<string> ParseOpenList(string body)
        {
            if (string.IsNullOrEmpty(body)) return null;
            int key = body.IndexOf("\"read_gate_open\"", StringComparison.Ordinal);
            if (key < 0) return null;
            int open = body.IndexOf('[', key);
            if (open < 0) return null;
            int close = body.IndexOf(']', open);
            if (close < 0) return null;
            var list = new List<string>();
            int p = open + 1;
            while (p < close)
            {
                // Commas and whitespace between strings are skipped. Only quoted runs before the
                // first ']' become entries.
                int q = body.IndexOf('"', p);
                if (q < 0 || q > close) break;
                int e = body.IndexOf('"', q + 1);
                // An unterminated string inside the brackets discards the whole list. The caller
                // then keeps the previous templates.
                if (e < 0 || e > close) return null;
                list.Add(body.Substring(q + 1, e - q - 1));
                p = e + 1;
            }
            return list;
        }

        // Trimmed, then exact match against the defined modes: enforce
        // latches enforcement, off/log release it. The open list rides the
        // same body. Returns the parsed mode for logging.
        internal string OnModeAdvert(string mode, string body)
        {
            string parsed = string.IsNullOrEmpty(mode) ? null
                : mode.Trim();
            // Only enforce, log and off move the latch. "unknown" is recorded as the advertised
            // mode but leaves enforcement as it was.
            if (parsed == ModeEnforce) _enforceLatched = true;
            else if (parsed == ModeLog || parsed == ModeOff) _enforceLatched = false;
            if (parsed == ModeOff || parsed == ModeLog ||
                parsed == ModeEnforce || parsed == ModeUnknown)
                _advertised = parsed;
            var list = ParseOpenList(body);
            // A body without a parsable list, including a null body, keeps the current open list.
            if (list != null) SetOpenTemplates(list);
            return parsed ?? "(absent)";
        }

        /// <summary>
        /// The caller owns attempts and must pass the same instance on every retry of one read. A
        /// fresh instance would reset each bound.
        /// </summary>
        internal Verdict OnRefusal(long code, string body, string cacheControl,
            Attempts attempts)
        {
            // Refusal starts as "" so non-gate outcomes never carry null.
            var v = new Verdict { Next = Next.Deliver, Refusal = "" };
            if (code == 401)
            {
                // A gate 401 latches enforcement, asks for a mode poll and
                // re-sessions exactly once; later 401s pass through.
                string refusal = GateRefusal401(body, cacheControl);
                if (refusal == null) return v;
                v.Refusal = refusal;
                v.PassToSessionReject = true;
                _enforceLatched = true;
                _pollRequested = true;
                if (attempts.Resession < 1)
                {
                    attempts.Resession++;
                    v.Next = Next.ResessionRetry;
                }
                return v;
            }
            // A 503 with a null body, or with neither marker, is delivered unchanged.
            if (code == 503 && body != null)
            {
                // A read replica that has not yet seen the session: bounded
                // backoffs, then the 503 passes through.
                if (body.IndexOf("session_replication_pending",
                        StringComparison.Ordinal) >= 0)
                {
                    v.Refusal = "session_replication_pending";
                    _pollRequested = true;
                    // Successive 503s wait 1, 2, 4 and 8 s, 15 s in all. ReplicationRetry then
                    // reads 1 to 4, and the fifth 503 is delivered.
                    if (attempts.Replication < ReplicationRetryDelays.Length)
                    {
                        v.Delay = ReplicationRetryDelays[attempts.Replication];
                        attempts.Replication++;
                        v.ReplicationRetry = attempts.Replication;
                        v.Next = Next.DelayRetry;
                    }
                    return v;
                }
                // The gate's outage 503: one delayed retry.
                if (body.IndexOf("read_gate_unavailable",
                        StringComparison.Ordinal) >= 0)
                {
                    v.Refusal = "read_gate_unavailable";
                    _pollRequested = true;
                    // The first outage 503 waits 5 s and re-sends. The second is delivered.
                    if (attempts.Unavailable < 1)
                    {
                        attempts.Unavailable++;
                        v.Delay = UnavailableRetrySeconds;
                        v.Next = Next.DelayRetry;
                    }
                    return v;
                }
            }
            return v;
        }

        internal bool TakePollRequest()
        {
            // The request is read and cleared, so several refusals before the next check collapse
            // into one mode poll.
            bool requested = _pollRequested;
            _pollRequested = false;
            return requested;
        }

        // One-shot local notice, latched per session.
        internal bool TakeFallbackNotice()
        {
            if (_fallbackNoticeTaken) return false;
            _fallbackNoticeTaken = true;
            return true;
        }
    }
}
