/*
 * Talks to a match-hold HTTP service. It builds request paths and hand-written JSON bodies, sends
 * them through the pluggable Transport in Send, and reads replies with a small key scanner instead
 * of a full JSON parser. Call routes every request and reports a missing or throwing transport as
 * status 0. Bound adapts a sender that reports only success and text into the Transport shape, and
 * MapShared turns that text back into a status and body. The TryParse methods project replies into
 * small answer classes and reject or downgrade replies that lack the fields callers rely on.
 */
using System;
using System.Globalization;
using System.Text;

namespace CompetitiveRounds
{
    internal static class TeamHoldNet
    {
        /// <summary>
        /// The callback receives an HTTP-like status and body text; status 0 (NoTransport) means no
        /// server reply was obtained.
        /// </summary>
        internal delegate void Transport(string method, string path, string body, Action<int, string> done);
        /// <summary>
        /// Assigned from outside; Call copies it into a local once, so reassigning it mid-call
        /// cannot split the null check from the invocation.
        /// </summary>
        internal static Transport Send;
        internal delegate string Signer(string canonical);
        /// <summary>
        /// Optional; SignOrNull treats an unset signer the same as one that throws.
        /// </summary>
        internal static Signer Sign;

        /// <summary>
        /// Shared by Call, Bound and MapShared for every failure that has no real HTTP status.
        /// </summary>
        internal const int NoTransport = 0;
        /// <summary>
        /// MapShared puts this in the body for any 401 reply, so callers can test one fixed string
        /// rather than server text.
        /// </summary>
        internal const string SessionRequired = "session_required";

        internal const string PathGameStart = "/api/v1/match/game/start";
        internal const string PathBeat = "/api/v1/match/hold/beat";
        internal const string PathOpen = "/api/v1/match/hold/open";
        /// <summary>
        /// Null becomes an empty value, and the id is percent-escaped; for example "7 6" gives
        /// "/api/v1/match/hold/mine?steam_id=7%206".
        /// </summary>
        internal static string PathMineFor(string steamId)
        {
            return PathMine + "?steam_id=" + Uri.EscapeDataString(steamId ?? "");
        }
        internal const string PathMine = "/api/v1/match/hold/mine";
        /// <summary>
        /// Both ids are escaped, so a "/" in a hold id becomes %2F and cannot add a path segment.
        /// </summary>
        internal static string PathState(string holdId, string steamId)
        {
            return "/api/v1/match/hold/" + Uri.EscapeDataString(holdId ?? "")
                + "/state?steam_id=" + Uri.EscapeDataString(steamId ?? "");
        }
        internal static string PathEnd(string holdId)
        {
            return "/api/v1/match/hold/" + Uri.EscapeDataString(holdId ?? "") + "/end";
        }
        internal static string PathClaim(string holdId)
        {
            return "/api/v1/match/hold/" + Uri.EscapeDataString(holdId ?? "") + "/claim";
        }
        internal static string PathBind(string holdId)
        {
            return "/api/v1/match/hold/" + Uri.EscapeDataString(holdId ?? "") + "/bind";
        }
        internal static string PathEntered(string holdId)
        {
            return "/api/v1/match/hold/" + Uri.EscapeDataString(holdId ?? "") + "/entered";
        }
        /// <summary>
        /// Each of the three query values is escaped separately, and null yields an empty value
        /// rather than a missing parameter.
        /// </summary>
        internal static string PathByRoom(string room, string g, string steamId)
        {
            return "/api/v1/match/hold/by-room?room=" + Uri.EscapeDataString(room ?? "")
                + "&game_id=" + Uri.EscapeDataString(g ?? "")
                + "&steam_id=" + Uri.EscapeDataString(steamId ?? "");
        }

        /// <summary>
        /// Only exceptions thrown synchronously by the transport are caught and turned into status
        /// 0 "transport-threw"; errors raised later inside the transport's own callbacks are not
        /// seen here.
        /// </summary>
        internal static void Call(string method, string path, string body, Action<int, string> done)
        {
            Transport t = Send;
            if (t == null) { done(NoTransport, "no-transport"); return; }
            try { t(method, path, body, done); }
            catch { done(NoTransport, "transport-threw"); }
        }

        /// <summary>
        /// Reports only a success flag and text; Bound and MapShared recover a status from that
        /// text.
        /// </summary>
        internal delegate void SharedSend(string method, string path, string body, Action<bool, string> answer);

        /// <summary>
        /// Returns null if any argument is null, which Call then treats as no transport. The token
        /// and the per-path carries check run again on every request; if either fails or throws,
        /// the request ends with status 0 "no-session" and shared is never called.
        /// </summary>
        internal static Transport Bound(
            Func<string> token, Func<string, bool> carries, SharedSend shared)
        {
            if (token == null || carries == null || shared == null) return null;
            return delegate (string method, string path, string body, Action<int, string> done)
            {
                bool ready;
                try { ready = !String.IsNullOrEmpty(token()) && carries(path); }
                catch { ready = false; }
                if (!ready) { done(NoTransport, "no-session"); return; }
                // Local to one request: if shared answers more than once, only the first answer
                // reaches done.
                bool answered = false;
                shared(method, path, body, delegate (bool ok, string text)
                {
                    if (answered) return;
                    answered = true;
                    int status;
                    string mapped;
                    MapShared(ok, text, out status, out mapped);
                    done(status, mapped);
                });
            };
        }

        /// <summary>
        /// On success the status is 200 and the body is the text. Failure text of the form "HTTP
        /// &lt;code&gt;: &lt;body&gt;" yields that code, with any Retry-After trailer cut off. For
        /// example, "HTTP 429: busy\nRetry-After: 5" gives 429 and "busy". Any other failure text
        /// keeps status 0 and the raw text.
        /// </summary>
        internal static void MapShared(bool ok, string text, out int status, out string body)
        {
            if (ok) { status = 200; body = text ?? ""; return; }
            status = 0; body = text ?? "";
            if (String.IsNullOrEmpty(text) || !text.StartsWith("HTTP ", StringComparison.Ordinal)) return;
            // Searches from index 5, just past "HTTP ", so colon <= 5 means no digits came before
            // the colon.
            int colon = text.IndexOf(':', 5);
            int code;
            if (colon <= 5
                || !int.TryParse(text.Substring(5, colon - 5).Trim(),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out code)) return;
            // Returns before status is assigned, so a 401 surfaces as status 0 with
            // SessionRequired as the body.
            if (code == 401) { body = SessionRequired; return; }
            string rest = text.Substring(colon + 1).TrimStart();
            int cut = rest.IndexOf("\nRetry-After:", StringComparison.Ordinal);
            status = code;
            body = cut >= 0 ? rest.Substring(0, cut) : rest;
        }

        /// <summary>
        /// The "hold" flag is read from the top-level projection, so a nested "hold" key inside
        /// some sub-object cannot set it.
        /// </summary>
        internal static void PinFromJoin(
            string answer, string mode, string room, string seriesId,
            System.Collections.Generic.IEnumerable<string> roster)
        {
            TeamHoldRules.PinRoom(room, BoolField(TopLevel(answer), "hold"), mode, seriesId, roster);
        }

        /// <summary>
        /// Joins the fields with colons after a "hold-open:" prefix, with numbers in invariant
        /// form. OpenBody carries the same values next to the signature in its hmac field.
        /// </summary>
        internal static string HoldOpenCanonical(
            string mode, string room, string g, string heldSteam, int slot, int team, string openerSteam)
        {
            return "hold-open:" + mode + ":" + room + ":" + g + ":" + heldSteam + ":"
                + I(slot) + ":" + I(team) + ":" + openerSteam;
        }

        /// <summary>
        /// Null means no signature; OpenBody then writes a JSON null for hmac.
        /// </summary>
        internal static string SignOrNull(string canonical)
        {
            Signer s = Sign;
            if (s == null) return null;
            try { return s(canonical); } catch { return null; }
        }

        // Bodies.
        private static string I(int v)
        {
            // Invariant culture keeps digits and the minus sign in plain ASCII whatever the thread
            // locale is; for example -5 stays "-5".
            return v.ToString(CultureInfo.InvariantCulture);
        }
        internal static string Q(string s)
        {
            if (s == null) return "null";
            StringBuilder sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') { sb.Append('\\').Append(c); }
                else if (c < 0x20) { sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture)); }
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// Every value goes through Q, so a null prevG is sent as JSON null rather than an empty
        /// string.
        /// </summary>
        internal static string GameStartBody(string steamId, string mode, string seriesId, string room, string prevG)
        {
            return "{\"steam_id\":" + Q(steamId) + ",\"mode\":" + Q(mode)
                + ",\"series_id\":" + Q(seriesId) + ",\"room\":" + Q(room) + ",\"prev_game\":" + Q(prevG) + "}";
        }
        /// <summary>
        /// Each seen pair becomes {"actor":key,"u_id":value}. For example, [(3,"a")] gives
        /// "seen":[{"actor":3,"u_id":"a"}], and a null or empty list gives "seen":[].
        /// </summary>
        internal static string BeatBody(
            string steamId, string mode, string seriesId, string room, int actor,
            System.Collections.Generic.IList<System.Collections.Generic.KeyValuePair<int, string>> seen,
            string boundaryDigest)
        {
            StringBuilder b = new StringBuilder("{\"steam_id\":").Append(Q(steamId))
                .Append(",\"mode\":").Append(Q(mode)).Append(",\"series_id\":").Append(Q(seriesId))
                .Append(",\"room\":").Append(Q(room)).Append(",\"actor\":").Append(I(actor))
                .Append(",\"seen\":[");
            for (int i = 0; seen != null && i < seen.Count; i++)
            {
                if (i > 0) b.Append(',');
                b.Append("{\"actor\":").Append(I(seen[i].Key))
                 .Append(",\"u_id\":").Append(Q(seen[i].Value)).Append('}');
            }
            return b.Append("],\"boundary_digest\":").Append(Q(boundaryDigest)).Append('}').ToString();
        }

        // POST hold/open.
        internal static string OpenBody(
            string requestId, string mode, string room, string g, string heldSteam, int slot, int team,
            string openerSteam, int t1Points, int t2Points, string sig)
        {
            // request_id, both point totals and the signature travel only in this body, not in the
            // canonical string that was signed.
            return "{\"request_id\":" + Q(requestId) + ",\"opener_steam_id\":" + Q(openerSteam)
                + ",\"mode\":" + Q(mode) + ",\"room\":" + Q(room) + ",\"game_id\":" + Q(g)
                + ",\"held_steam_id\":" + Q(heldSteam) + ",\"slot\":" + I(slot) + ",\"team\":" + I(team)
                + ",\"t1_points\":" + I(t1Points) + ",\"t2_points\":" + I(t2Points)
                + ",\"hmac\":" + Q(sig) + "}";
        }
        /// <summary>
        /// The reason values EndBody may send; EndReasonFor maps anything outside this list to
        /// "refused".
        /// </summary>
        internal static readonly string[] EndReasons = {
            "refused", "no_answer", "second_departure", "ceiling", "survivor_leave",
            "token_refused", "snapshot_failed", "registration_refused", "activation_timeout",
            "entry_refused", "bind_timeout",
        };
        /// <summary>
        /// Accepts an exact entry or an entry followed by ":detail". For example, "ceiling:12"
        /// gives "ceiling", while "oops:1", ":x" and null give "refused".
        /// </summary>
        internal static string EndReasonFor(string local)
        {
            if (String.IsNullOrEmpty(local)) return "refused";
            if (Array.IndexOf(EndReasons, local) >= 0) return local;
            int colon = local.IndexOf(':');
            if (colon > 0 && Array.IndexOf(EndReasons, local.Substring(0, colon)) >= 0)
                return local.Substring(0, colon);
            return "refused";
        }
        internal static string EndBody(string steamId, string reason)
        {
            return "{\"steam_id\":" + Q(steamId) + ",\"reason\":" + Q(EndReasonFor(reason)) + "}";
        }
        /// <summary>
        /// Maps a stage name to an end reason; every result is one of EndReasons, and a null or
        /// unknown stage falls to "entry_refused".
        /// </summary>
        internal static string ReturnEndReason(string stage, string why)
        {
            switch (stage)
            {
                case "Token": return "token_refused";
                case "Snapshot": return "snapshot_failed";
                case "Register": return "registration_refused";
                case "Activate":
                case "Ended": return "activation_timeout";
                // Only a Bind stage whose why is exactly "timeout" yields bind_timeout; any other
                // Bind failure counts as an entry refusal.
                case "Bind": return why == "timeout" ? "bind_timeout" : "entry_refused";
                default: return "entry_refused";
            }
        }
        internal static string ClaimBody(string steamId)
        {
            return "{\"steam_id\":" + Q(steamId) + "}";
        }
        /// <summary>
        /// A null region is sent as JSON null.
        /// </summary>
        internal static string BindBody(string steamId, int actor, string region)
        {
            return "{\"steam_id\":" + Q(steamId)
                + ",\"actor\":" + I(actor) + ",\"region\":" + Q(region) + "}";
        }
        internal static string EnteredBody(string steamId, string g, int actor)
        {
            return "{\"steam_id\":" + Q(steamId)
                + ",\"game_id\":" + Q(g) + ",\"actor\":" + I(actor) + "}";
        }

        // Flat, unescaped, unambiguous keys only.
        internal static string Field(string json, string key)
        {
            if (String.IsNullOrEmpty(json) || String.IsNullOrEmpty(key)) return null;
            string needle = "\"" + key + "\"";
            int from = 0, at, value;
            while (true)
            {
                at = json.IndexOf(needle, from, StringComparison.Ordinal);
                if (at < 0) return null;
                value = at + needle.Length;
                while (value < json.Length && Char.IsWhiteSpace(json[value])) value++;
                if (value < json.Length && json[value] == ':') break;
                // A match not followed by a colon, such as the key's text appearing as a string
                // value, is skipped, and the search resumes one character later.
                from = at + 1;
            }
            value++;
            while (value < json.Length && Char.IsWhiteSpace(json[value])) value++;
            if (value >= json.Length) return null;
            if (json[value] == '"')
            {
                StringBuilder sb = new StringBuilder();
                for (int i = value + 1; i < json.Length; i++)
                {
                    char c = json[i];
                    if (c == '\\' && i + 1 < json.Length)
                    {
                        char e = json[++i];
                        if (e == 'n') sb.Append('\n');
                        else if (e == 't') sb.Append('\t');
                        else if (e == 'u' && i + 4 < json.Length)
                        {
                            int code;
                            if (int.TryParse(json.Substring(i + 1, 4), NumberStyles.HexNumber,
                                CultureInfo.InvariantCulture, out code)) sb.Append((char)code);
                            // The four hex digits are skipped whether or not they parsed; a failed
                            // parse simply drops the escape.
                            i += 4;
                        }
                        else sb.Append(e);
                    }
                    else if (c == '"') return sb.ToString();
                    else sb.Append(c);
                }
                return null;
            }
            int end = value;
            while (end < json.Length && json[end] != ',' && json[end] != '}' && json[end] != ']'
                && !Char.IsWhiteSpace(json[end])) end++;
            string raw = json.Substring(value, end - value);
            return raw == "null" ? null : raw;
        }

        /// <summary>
        /// Falls back to dflt when the key is missing, is null, or is not a plain integer such as
        /// "4.5".
        /// </summary>
        internal static int IntField(string json, string key, int dflt)
        {
            int v;
            string raw = Field(json, key);
            return raw != null && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)
                ? v : dflt;
        }

        /// <summary>
        /// Only "true" or "1" count; because Field unescapes strings, a quoted "true" also counts,
        /// and a missing key is false.
        /// </summary>
        internal static bool BoolField(string json, string key)
        {
            string raw = Field(json, key);
            return raw == "true" || raw == "1";
        }

        /// <summary>
        /// Reads the first occurrence of the key anywhere in the text, which must be followed by a
        /// two-element array up to the first ']'. For example, "series_tally":[2,1] sets 2 and 1
        /// and returns true, while [2] returns false with both outputs left at -1. Each element is
        /// parsed by TeamHoldRules.ParseInt with a fallback of -1, and true requires both to be
        /// non-negative.
        /// </summary>
        internal static bool IntPairField(string json, string key, out int a, out int b)
        {
            a = -1; b = -1;
            if (String.IsNullOrEmpty(json)) return false;
            string needle = "\"" + key + "\"";
            int at = json.IndexOf(needle, StringComparison.Ordinal);
            if (at < 0) return false;
            int value = at + needle.Length;
            while (value < json.Length && Char.IsWhiteSpace(json[value])) value++;
            if (value >= json.Length || json[value] != ':') return false;
            value++;
            while (value < json.Length && Char.IsWhiteSpace(json[value])) value++;
            if (value >= json.Length || json[value] != '[') return false;
            int close = json.IndexOf(']', value);
            if (close < 0) return false;
            string[] parts = json.Substring(value + 1, close - value - 1).Split(',');
            if (parts.Length != 2) return false;
            a = TeamHoldRules.ParseInt(parts[0].Trim(), -1);
            b = TeamHoldRules.ParseInt(parts[1].Trim(), -1);
            return a >= 0 && b >= 0;
        }

        // Depth<=1 projection: every value NESTED inside a top-level object/
        // array is dropped (so Field never sees them); nested openers emit "null"
        // (keeps the key's slot); depth<=1 is verbatim, commas/colons included.
        internal static string TopLevel(string json)
        {
            // For example, {"a":{"b":1},"c":2} becomes {"a":null,"c":2}. Escaped characters inside
            // strings are copied in pairs so an escaped quote does not end the string, and text
            // outside any object or array is copied as is.
            if (String.IsNullOrEmpty(json)) return json;
            StringBuilder sb = new StringBuilder(json.Length);
            int depth = 0;
            bool inString = false;
            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                if (inString)
                {
                    if (depth <= 1) sb.Append(c);
                    if (c == '\\' && i + 1 < json.Length)
                    {
                        i++;
                        if (depth <= 1) sb.Append(json[i]);
                    }
                    else if (c == '"') inString = false;
                }
                else if (c == '"')
                {
                    inString = true;
                    if (depth <= 1) sb.Append(c);
                }
                else if (c == '{' || c == '[')
                {
                    depth++;
                    if (depth == 1) sb.Append(c);
                    else if (depth == 2) sb.Append("null");
                }
                else if (c == '}' || c == ']')
                {
                    if (depth == 1) sb.Append(c);
                    depth--;
                }
                else if (depth <= 1) sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the index of the bracket that balances the opener at open, counting braces and
        /// brackets together and ignoring any inside strings; -1 if the text ends first.
        /// </summary>
        private static int CloseOf(string json, int open)
        {
            int depth = 0;
            bool inString = false;
            for (int i = open; i < json.Length; i++)
            {
                char c = json[i];
                if (inString)
                {
                    if (c == '\\') { i++; continue; }
                    if (c == '"') inString = false;
                    continue;
                }
                if (c == '"') { inString = true; continue; }
                if (c == '{' || c == '[') depth++;
                else if (c == '}' || c == ']')
                {
                    depth--;
                    if (depth == 0) return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Finds the first "roster" key anywhere, requires an array value, and collects steam_id
        /// from each object element by running Field on that object's own text. Objects without a
        /// steam_id are skipped, and an empty array gives an empty list. A missing key, a non-array
        /// value or unbalanced brackets give null.
        /// </summary>
        internal static System.Collections.Generic.List<string> RosterIds(string json)
        {
            if (String.IsNullOrEmpty(json)) return null;
            string needle = "\"roster\"";
            int at = json.IndexOf(needle, StringComparison.Ordinal);
            if (at < 0) return null;
            int brak = at + needle.Length;
            while (brak < json.Length && Char.IsWhiteSpace(json[brak])) brak++;
            if (brak >= json.Length || json[brak] != ':') return null;
            brak++;
            while (brak < json.Length && Char.IsWhiteSpace(json[brak])) brak++;
            if (brak >= json.Length || json[brak] != '[') return null;
            int close = CloseOf(json, brak);
            if (close < 0) return null;
            System.Collections.Generic.List<string> ids = new System.Collections.Generic.List<string>();
            for (int i = brak + 1; i < close; i++)
            {
                if (json[i] != '{') continue;
                int objClose = CloseOf(json, i);
                if (objClose < 0 || objClose > close) return null;
                string id = Field(json.Substring(i, objClose - i + 1), "steam_id");
                if (!string.IsNullOrEmpty(id)) ids.Add(id);
                // Jumps past the whole object so braces nested inside it are not taken as further
                // roster elements.
                i = objClose;
            }
            return ids;
        }

        /// <summary>
        /// The caller appends the result to a path; the parameter is present only when allAttached
        /// is true.
        /// </summary>
        internal static string PollQuery(bool allAttached)
        {
            return allAttached ? "?rdm=1" : "";
        }
        /// <summary>
        /// Requires a top-level status of "readmissible" before the full parse. TryParseMine then
        /// runs with a forced 200, and the result is true only if its field checks kept
        /// Readmissible set.
        /// </summary>
        internal static bool PollReadmissible(string body, out MineAnswer a)
        {
            a = null;
            if (String.IsNullOrEmpty(body) || Field(TopLevel(body), "status") != "readmissible")
                return false;
            TryParseMine(200, body, out a);
            return a != null && a.Readmissible;
        }

        /// <summary>
        /// An "opened" reply must carry a hold_id, seq &gt;= 0 and hold_s &gt; 0, or the method
        /// returns false while still handing out the partly filled answer. A "refused" reply
        /// returns true with Opened false and the reason, or empty. Any other reply leaves a null.
        /// </summary>
        internal static bool TryParseOpen(int status, string body, out OpenAnswer a)
        {
            a = null;
            if (status != 200 || String.IsNullOrEmpty(body)) return false;
            string kind = Field(body, "status");
            if (kind == "opened")
            {
                a = new OpenAnswer
                {
                    Opened = true, HoldId = Field(body, "hold_id"),
                    Seq = IntField(body, "seq", -1), HoldS = IntField(body, "hold_s", 0),
                };
                return !String.IsNullOrEmpty(a.HoldId) && a.Seq >= 0 && a.HoldS > 0;
            }
            if (kind == "refused")
            {
                a = new OpenAnswer { Opened = false, Reason = Field(body, "reason") ?? "" };
                return true;
            }
            return false;
        }

        internal sealed class OpenAnswer
        {
            internal bool Opened;
            internal string HoldId;
            internal int Seq;
            internal int HoldS;
            internal string Reason;
        }

        /// <summary>
        /// Maps the state word to one character: o, c, b, e, or x for closed. An unknown state
        /// returns false with a null. A "closed" state also needs a non-null closed_at, and every
        /// accepted answer needs a hold_id and seq &gt;= 0.
        /// </summary>
        internal static bool TryParseState(int status, string body, out StateAnswer a)
        {
            a = null;
            if (status != 200 || String.IsNullOrEmpty(body)) return false;
            string state = Field(body, "state");
            char c;
            switch (state)
            {
                case "opened": c = 'o'; break;
                case "claimed": c = 'c'; break;
                case "bound": c = 'b'; break;
                case "entered": c = 'e'; break;
                case "closed": c = 'x'; break;
                default: return false;
            }
            a = new StateAnswer
            {
                HoldId = Field(body, "hold_id"), G = Field(body, "game_id"), State = c,
                Seq = IntField(body, "seq", -1), DeadlineS = IntField(body, "deadline_s", 0),
                BoundActor = IntField(body, "bound_actor", 0),
                Closed = Field(body, "closed_at") != null, ClosedReason = Field(body, "closed_reason"),
                Verifier = Field(body, "verifier"),
            };
            if (c == 'x' && !a.Closed) return false;
            return !String.IsNullOrEmpty(a.HoldId) && a.Seq >= 0;
        }

        internal sealed class StateAnswer
        {
            internal string HoldId;
            internal string G;
            internal char State;
            internal int Seq;
            internal int DeadlineS;
            internal int BoundActor;
            internal bool Closed;
            internal string ClosedReason;
            internal string Verifier;
        }

        /// <summary>
        /// Returns true for any non-empty 200 body; the validity of the hold shows in Readmissible
        /// instead. It is cleared when the flag is absent, when hold_id, room_name, slot or team is
        /// missing, when mode is neither "team" nor "ovt", or when series_tally is not a pair of
        /// non-negative numbers.
        /// </summary>
        internal static bool TryParseMine(int status, string body, out MineAnswer a)
        {
            a = null;
            if (status != 200 || String.IsNullOrEmpty(body)) return false;
            a = new MineAnswer { Readmissible = BoolField(body, "readmissible") };
            // A non-readmissible answer keeps every other field at its default.
            if (!a.Readmissible) return true;
            a.HoldId = Field(body, "hold_id");
            a.N = IntField(body, "n", 0);
            a.Mode = Field(body, "mode");
            a.Room = Field(body, "room_name");
            a.Region = Field(body, "room_region");
            a.Slot = IntField(body, "slot", -1);
            a.Team = IntField(body, "team", -1);
            a.HoldS = IntField(body, "hold_s", 0);
            IntPairField(body, "series_tally", out a.W0, out a.W1);
            if (String.IsNullOrEmpty(a.HoldId) || String.IsNullOrEmpty(a.Room) || a.Slot < 0 || a.Team < 0
                || (a.Mode != "team" && a.Mode != "ovt") || a.W0 < 0 || a.W1 < 0)
                a.Readmissible = false;
            return true;
        }

        internal sealed class MineAnswer
        {
            internal bool Readmissible;
            internal string HoldId;
            internal int N;
            internal string Mode;
            internal string Room;
            internal string Region;
            /// <summary>
            /// Default -1 so an answer whose seat was never filled reads as having no slot or team.
            /// </summary>
            internal int Slot = -1;
            internal int Team = -1;
            internal int HoldS;
            internal int W0;
            internal int W1;
        }

        /// <summary>
        /// Returns false only for an empty body; any other failure is reported through Ok and
        /// Reason. For example, a 503 without a reason gives "http_503". Scalar fields come from
        /// the TopLevel copy so nested keys cannot shadow them. Roster and series_tally are read
        /// from the raw text because TopLevel replaces top-level arrays with null.
        /// </summary>
        internal static bool TryParseClaim(int status, string body, out ClaimAnswer a)
        {
            a = null;
            if (String.IsNullOrEmpty(body)) return false;
            string raw = body;
            body = TopLevel(body);
            if (status != 200 || Field(body, "status") != "claimed")
            {
                a = new ClaimAnswer { Ok = false, Reason = Field(body, "reason") ?? ("http_" + status.ToString(CultureInfo.InvariantCulture)) };
                return true;
            }
            a = new ClaimAnswer
            {
                Ok = true, Token = Field(body, "token"), Room = Field(body, "room_name"),
                Region = Field(body, "room_region"),
                Slot = IntField(body, "slot", -1), Team = IntField(body, "team", -1),
                G = Field(body, "game_id"), Hold = BoolField(body, "hold"),
                BoundaryDigest = Field(body, "boundary_digest"), SeriesId = Field(body, "series_id"),
                Roster = RosterIds(raw),
            };
            IntPairField(raw, "series_tally", out a.W0, out a.W1);
            // Token, room, slot and game id are required; team, region, digest and series id may
            // be absent without failing the claim.
            if (String.IsNullOrEmpty(a.Token) || String.IsNullOrEmpty(a.Room) || a.Slot < 0
                || String.IsNullOrEmpty(a.G))
            { a.Ok = false; a.Reason = "malformed"; }
            if (a.Ok)
                SeatDeckLog.Emit("[HOLD] claimed slot=" + a.Slot.ToString(CultureInfo.InvariantCulture) + " g=" + a.G);
            return true;
        }

        internal sealed class ClaimAnswer
        {
            internal bool Ok;
            internal string Reason;
            internal string Token;
            internal string Room;
            internal string Region;
            internal int Slot = -1;
            internal int Team = -1;
            internal string G;
            internal bool Hold;
            internal string BoundaryDigest;
            internal string SeriesId;
            /// <summary>
            /// Stays -1 unless series_tally parses; a partly parsed tally can leave one side set
            /// and the other -1.
            /// </summary>
            internal int W0 = -1;
            internal int W1 = -1;
            internal System.Collections.Generic.List<string> Roster;
        }

        /// <summary>
        /// Returns false only for an empty body. Otherwise bound is set on a 200 "bound" reply, and
        /// any other reply gives the body's reason or "http_&lt;status&gt;", for example
        /// "http_409".
        /// </summary>
        internal static bool TryParseBind(int status, string body, out bool bound, out string reason)
        {
            bound = false;
            reason = null;
            if (String.IsNullOrEmpty(body)) return false;
            if (status == 200 && Field(body, "status") == "bound")
            {
                bound = true;
                SeatDeckLog.Emit("[HOLD] bound");
                return true;
            }
            reason = Field(body, "reason") ?? ("http_" + status.ToString(CultureInfo.InvariantCulture));
            return true;
        }

        /// <summary>
        /// Unlike the other parsers, the return value is the outcome itself. A failure gives the
        /// body's reason or "entered_&lt;status&gt;", so an empty body with status 0 gives
        /// "entered_0".
        /// </summary>
        internal static bool TryParseEntered(int status, string body, out string reason)
        {
            reason = null;
            if (status == 200 && Field(body, "status") == "entered") return true;
            reason = Field(body, "reason") ?? ("entered_" + status.ToString(CultureInfo.InvariantCulture));
            return false;
        }

        /// <summary>
        /// The game id is rejected if it contains ':' or ';'; a colon in it would blur the
        /// colon-separated canonical string that HoldOpenCanonical builds from it.
        /// </summary>
        internal static bool TryParseGameStart(int status, string body, out string g)
        {
            g = null;
            if (status != 200 || String.IsNullOrEmpty(body)) return false;
            g = Field(body, "game_id");
            return !String.IsNullOrEmpty(g) && g.IndexOf(':') < 0 && g.IndexOf(';') < 0;
        }
    }
}
