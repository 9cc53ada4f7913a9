/*
 * Turns a session report's JSON envelope into typed players and games, then works out the set-wide
 * and per-player numbers the report shows, along with the layout, paging, playback and address
 * rules around it. Parse walks the text with Members and Elements, which hand back raw value text,
 * and Str and Num convert that text at the leaves; ParsePlayer, ParseGame and ParseSummary fill
 * one Envelope. Derive then reads that Envelope against a roster, replays each duel game's score
 * series through Replay1v1 and Scorer, and fills a Derived holding one SetLine, one PlayerLine per
 * roster player and one Momentum slot per game. Every other static method is a pure function of
 * its arguments, sharing only the constants and the read-only metric lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;

namespace CompetitiveRounds
{
    // The session report's model side, kept free of UnityEngine. It parses the stream's
    // envelope, rebuilds the per-round timelines, and turns the match log into the
    // report's numbers.
    internal static class SessionReportRules
    {
        /// <summary>
        /// Score points per round in the duel score stream: Replay1v1 splits a score of 5 into
        /// round 5 / 2 = 2 and point 5 % 2 = 1, and RaceDivisor hands this value to RoundsSeries to
        /// turn a score series into rounds.
        /// </summary>
        internal const int POINTS_PER_ROUND = 2;
        /// <summary>
        /// Win target for every kind except "ffa", which instead uses the game's own score_target
        /// through WinTarget.
        /// </summary>
        internal const int ROUNDS_TO_WIN = 5;
        /// <summary>
        /// WinTarget returns this for an "ffa" game with no positive score_target; RaceTop counts
        /// such games in its unknown output instead of widening the axis with them.
        /// </summary>
        internal const int TARGET_UNKNOWN = 0;
        /// <summary>
        /// Dwell per broadcast page when the configured value is NaN, infinite or not positive; any
        /// other value is clamped between the min and max below.
        /// </summary>
        internal const float BROADCAST_PAGE_SECONDS = 12f;
        internal const float BROADCAST_PAGE_MIN_SECONDS = 3f;
        internal const float BROADCAST_PAGE_MAX_SECONDS = 300f;
        /// <summary>
        /// Results of PlaybackAfterFetch: defer while playback may not start, the report when a
        /// model is present, the screens otherwise.
        /// </summary>
        internal const int PLAYBACK_DEFER = 0;
        internal const int PLAYBACK_REPORT = 1;
        internal const int PLAYBACK_SCREENS = 2;
        /// <summary>
        /// Metric names as they appear in timelines, totals and the per-mode CARRIES lists that
        /// ModeCarries searches; Derive reads the score series with MET_SCORE and the per-game
        /// counters with MET_DAMAGE and MET_KILLS.
        /// </summary>
        internal const string MET_DAMAGE = "damage";
        internal const string MET_SCORE = "score";
        internal const string MET_HIT = "hit";
        internal const string MET_BLOCK = "block";
        internal const string MET_PING = "ping";
        internal const string MET_FPS = "fps";
        internal const string MET_DAMAGE_TOTAL = "damage_total";
        internal const string MET_KILLS = "kills";
        internal const string MET_XP = "xp";
        internal const string MET_COMBAT = "combat";
        internal const string MET_GOLD = "gold";
        internal const string MET_PLAY = "play";
        internal const string MET_DURATION = "duration";
        /// <summary>
        /// Codes from MissingReason: MISSING_SET when the mode's list carries the metric,
        /// MISSING_MODE when it doesn't.
        /// </summary>
        internal const int MISSING_SET = 1;
        internal const int MISSING_MODE = 2;

        // A small reader over the envelope's JSON. Objects yield their members' raw value
        // text in document order (a dictionary would lose that order); arrays their
        // elements' raw text with the separators stripped. Every Num below takes that
        // text. Strings come back unescaped.
        internal static Envelope Parse(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            // Only the first '{' and its balancing '}' are read; text before or after that object
            // is ignored, and an unbalanced object yields null rather than a partial envelope.
            int open = json.IndexOf('{');
            if (open < 0)
            {
                return null;
            }
            int close = MatchBrace(json, open);
            if (close < 0)
            {
                return null;
            }

            Envelope env = new Envelope();
            // Unknown keys fall through the switch and are ignored; a repeated "players" or
            // "games" key appends again, while a repeated scalar keeps the last value.
            foreach (KeyValuePair<string, string> m in Members(json, open, close))
            {
                switch (m.Key)
                {
                    // Num turns a missing or non-numeric v into 0, and the cast truncates, so 2.9
                    // becomes 2.
                    case "v": env.V = (int)Num(m.Value, 0f); break;
                    case "kind": env.Kind = Str(m.Value); break;
                    // Scalar raw text is already trimmed by ValueEnd, so only the bare literal
                    // true sets the flag; a quoted "true" or the number 1 leaves it false.
                    case "truncated": env.Truncated = m.Value == "true"; break;
                    // A negative count is clamped to 0.
                    case "games_omitted": env.GamesOmitted = Math.Max(0, (int)Num(m.Value, 0f)); break;
                    case "players":
                        foreach (string po in Elements(m.Value))
                        {
                            // Entries ParsePlayer rejects are dropped, so Players can be shorter
                            // than the JSON array.
                            Player p = ParsePlayer(po);
                            if (p != null)
                            {
                                env.Players.Add(p);
                            }
                        }
                        break;
                    case "games":
                        foreach (string go in Elements(m.Value))
                        {
                            Game g = ParseGame(go);
                            if (g != null)
                            {
                                env.Games.Add(g);
                            }
                        }
                        break;
                    // set_summary writes straight into the envelope's rating, gold and totals
                    // maps.
                    case "set_summary": ParseSummary(m.Value, env); break;
                }
            }
            return env;
        }

        /// <summary>
        /// A team that is absent stays 0; CountWins only counts teams 1 and 2, and OpponentPoints
        /// never takes a team-0 player as an opponent.
        /// </summary>
        private static Player ParsePlayer(string obj)
        {
            Player p = new Player();
            foreach (KeyValuePair<string, string> m in Members(obj))
            {
                switch (m.Key)
                {
                    case "id": p.Id = Str(m.Value); break;
                    case "name": p.Name = Str(m.Value); break;
                    case "color": p.ColorHex = Str(m.Value); break;
                    case "team": p.Team = (int)Num(m.Value, 0f); break;
                }
            }
            // A player without an id is rejected, since every per-game lookup in Derive is keyed
            // by id.
            return string.IsNullOrEmpty(p.Id) ? null : p;
        }

        /// <summary>
        /// Each per-player map (scores, points, timelines, end_build, end_stats, gold, xp, totals)
        /// is keyed by the member names inside its object.
        /// </summary>
        private static Game ParseGame(string obj)
        {
            Game g = new Game();
            foreach (KeyValuePair<string, string> m in Members(obj))
            {
                switch (m.Key)
                {
                    case "match_id": g.MatchId = Str(m.Value); break;
                    case "started_at": g.StartedAt = Str(m.Value); break;
                    case "duration_s": g.DurationS = Num(m.Value, 0f); break;
                    case "scores":
                        foreach (KeyValuePair<string, string> s in Members(m.Value))
                        {
                            // A null or non-numeric score is stored as 0 rather than skipped, so
                            // the player still counts as having played: Derive and CountWins test
                            // presence with ContainsKey or TryGetValue.
                            g.Scores[s.Key] = (int)Num(s.Value, 0f);
                        }
                        break;
                    case "points":
                        foreach (KeyValuePair<string, string> pt in Members(m.Value))
                        {
                            g.Points[pt.Key] = (int)Num(pt.Value, 0f);
                        }
                        break;
                    case "available":
                        foreach (string av in Elements(m.Value))
                        {
                            string name = Str(av);
                            if (name.Length > 0)
                            {
                                g.Available.Add(name);
                            }
                        }
                        break;
                    case "timelines":
                        foreach (KeyValuePair<string, string> t in Members(m.Value))
                        {
                            // timelines nests player, then metric, then an array of [x, y] pairs;
                            // each player's metric map is stored even when every one of its series
                            // came out empty.
                            Dictionary<string, List<Pt>> byMetric = new Dictionary<string, List<Pt>>();
                            foreach (KeyValuePair<string, string> se in Members(t.Value))
                            {
                                List<Pt> series = new List<Pt>();
                                foreach (string pb in Elements(se.Value))
                                {
                                    // Each pair is itself an array; Elements gives its raw
                                    // numbers, e.g. "[12.5, 3]" gives "12.5" and "3".
                                    List<string> pair = Elements(pb);
                                    if (pair.Count < 2)
                                    {
                                        continue;
                                    }
                                    // The NaN fallback lets a null or text coordinate drop the
                                    // whole point instead of turning it into 0.
                                    float x = Num(pair[0], float.NaN);
                                    float y = Num(pair[1], float.NaN);
                                    if (!float.IsNaN(x) && !float.IsNaN(y))
                                    {
                                        series.Add(new Pt(x, y));
                                    }
                                }
                                // Empty series are not stored, so Stream returns null for them
                                // just as for an unrecorded metric.
                                if (series.Count > 0)
                                {
                                    byMetric[se.Key] = series;
                                }
                            }
                            g.Timelines[t.Key] = byMetric;
                        }
                        break;
                    case "picks":
                        foreach (string pk in Elements(m.Value))
                        {
                            Pick pick = new Pick();
                            foreach (KeyValuePair<string, string> pm in Members(pk))
                            {
                                if (pm.Key == "id") pick.Id = Str(pm.Value);
                                else if (pm.Key == "card") pick.Card = Str(pm.Value);
                                else if (pm.Key == "rolled") pick.Rolled = pm.Value == "true";
                            }
                            // A pick needs both an id and a card; rolled stays false when absent.
                            if (pick.Id.Length > 0 && pick.Card.Length > 0)
                            {
                                g.Picks.Add(pick);
                            }
                        }
                        break;
                    case "picks_capped": g.PicksCapped = m.Value == "true"; break;
                    case "deaths":
                        foreach (string dth in Elements(m.Value))
                        {
                            // T starts as NaN so a death without a numeric t fails the check below
                            // and is dropped.
                            Death d = new Death { T = float.NaN };
                            foreach (KeyValuePair<string, string> dm in Members(dth))
                            {
                                if (dm.Key == "id") d.Id = Str(dm.Value);
                                else if (dm.Key == "t") d.T = Num(dm.Value, float.NaN);
                            }
                            if (d.Id.Length > 0 && !float.IsNaN(d.T))
                            {
                                g.Deaths.Add(d);
                            }
                        }
                        break;
                    case "end_build":
                        foreach (KeyValuePair<string, string> eb in Members(m.Value))
                        {
                            List<string> cards = new List<string>();
                            foreach (string ec in Elements(eb.Value))
                            {
                                string card = Str(ec);
                                if (card.Length > 0)
                                {
                                    cards.Add(card);
                                }
                            }
                            // A player's card list is stored even if every entry in it was empty.
                            g.EndBuild[eb.Key] = cards;
                        }
                        break;
                    case "end_stats":
                        foreach (KeyValuePair<string, string> es in Members(m.Value))
                        {
                            // Only string values count; a number or null gives "" and is skipped.
                            string kind = Str(es.Value);
                            if (kind.Length > 0)
                            {
                                g.EndStats[es.Key] = kind;
                            }
                        }
                        break;
                    // gold and xp go through Ints, which truncates values and skips non-numbers.
                    case "gold": Ints(m.Value, g.Gold); break;
                    case "xp": Ints(m.Value, g.Xp); break;
                    case "settings":
                        foreach (KeyValuePair<string, string> st in Members(m.Value))
                        {
                            if (st.Key == "score_target")
                            {
                                // A negative target becomes 0, which WinTarget reads as unknown.
                                g.ScoreTarget = Math.Max(0, (int)Num(st.Value, 0f));
                            }
                        }
                        break;
                    case "totals":
                        foreach (KeyValuePair<string, string> tp in Members(m.Value))
                        {
                            // Only numeric counters are kept; a null counter is absent rather than
                            // 0, so Derive's TryGetValue treats it as not carried.
                            Dictionary<string, float> counters = new Dictionary<string, float>();
                            foreach (KeyValuePair<string, string> cm in Members(tp.Value))
                            {
                                float v = Num(cm.Value, float.NaN);
                                if (!float.IsNaN(v))
                                {
                                    counters[cm.Key] = v;
                                }
                            }
                            g.Totals[tp.Key] = counters;
                        }
                        break;
                }
            }
            // A game without match_id is dropped, so Games can be shorter than the JSON array and
            // every game index in Derive refers to this filtered list.
            return string.IsNullOrEmpty(g.MatchId) ? null : g;
        }

        /// <summary>
        /// Seeing either gold_total or xp_total sets HasTotals, even when the object is empty,
        /// which makes Derive read set gold and xp from those maps instead of gold.
        /// </summary>
        private static void ParseSummary(string obj, Envelope env)
        {
            foreach (KeyValuePair<string, string> m in Members(obj))
            {
                if (m.Key == "rating")
                {
                    foreach (KeyValuePair<string, string> r in Members(m.Value))
                    {
                        RatingEntry e = new RatingEntry();
                        foreach (KeyValuePair<string, string> f in Members(r.Value))
                        {
                            // Before and After become null when the value isn't numeric, while
                            // Delta keeps its default 0 instead.
                            float v = Num(f.Value, float.NaN);
                            if (f.Key == "before") e.Before = float.IsNaN(v) ? (float?)null : v;
                            else if (f.Key == "after") e.After = float.IsNaN(v) ? (float?)null : v;
                            else if (f.Key == "delta" && !float.IsNaN(v)) e.Delta = v;
                        }
                        // A repeated rating key replaces the earlier entry.
                        env.Rating[r.Key] = e;
                    }
                }
                else if (m.Key == "gold")
                {
                    Ints(m.Value, env.Gold);
                }
                else if (m.Key == "gold_total")
                {
                    env.HasTotals = true;
                    Ints(m.Value, env.GoldTotal);
                }
                else if (m.Key == "xp_total")
                {
                    env.HasTotals = true;
                    Ints(m.Value, env.XpTotal);
                }
            }
        }

        /// <summary>
        /// Copies an object's numeric members into the dictionary, truncating toward zero (3.7
        /// becomes 3, -3.7 becomes -3); non-numeric members are skipped and existing keys are
        /// overwritten.
        /// </summary>
        private static void Ints(string obj, Dictionary<string, int> into)
        {
            foreach (KeyValuePair<string, string> kv in Members(obj))
            {
                float v = Num(kv.Value, float.NaN);
                if (!float.IsNaN(v))
                {
                    into[kv.Key] = (int)v;
                }
            }
        }

        // The index of the bracket balancing s[openPos], skipping brackets inside strings.
        internal static int MatchBracket(string s, int openPos)
        {
            return Match(s, openPos, '[', ']');
        }
        internal static int MatchBrace(string s, int openPos)
        {
            return Match(s, openPos, '{', '}');
        }
        /// <summary>
        /// Counts depth for this bracket kind only, so braces inside an array don't disturb a
        /// bracket match; a bad start or text ending before balance gives -1.
        /// </summary>
        private static int Match(string s, int openPos, char open, char close)
        {
            if (s == null || openPos < 0 || openPos >= s.Length)
            {
                return -1;
            }
            int depth = 0;
            bool inStr = false;
            for (int i = openPos; i < s.Length; i++)
            {
                char ch = s[i];
                if (inStr)
                {
                    // Inside a string a backslash skips the next character, so an escaped quote
                    // doesn't end the string early.
                    if (ch == '\\')
                    {
                        i++;
                    }
                    else if (ch == '"')
                    {
                        inStr = false;
                    }
                }
                else if (ch == '"')
                {
                    inStr = true;
                }
                else if (ch == open)
                {
                    depth++;
                }
                else if (ch == close && --depth == 0)
                {
                    return i;
                }
            }
            return -1;
        }

        // {"key": raw, ...} between ob+1 and oe: each key with its value's raw text (an
        // object, array, string with its quotes, or scalar).
        internal static List<KeyValuePair<string, string>> Members(string s, int ob, int oe)
        {
            List<KeyValuePair<string, string>> members = new List<KeyValuePair<string, string>>();
            // MatchBrace gives -1 for an unbalanced object, which fails oe <= ob here and yields
            // an empty list.
            if (s == null || ob < 0 || oe <= ob || oe >= s.Length)
            {
                return members;
            }
            int i = ob + 1;
            while (i < oe)
            {
                // Commas and whitespace are skipped together, so stray or repeated commas are
                // tolerated.
                while (i < oe && (s[i] == ',' || char.IsWhiteSpace(s[i])))
                {
                    i++;
                }
                // Anything other than a quoted key ends the scan, returning the members read so
                // far.
                if (i >= oe || s[i] != '"')
                {
                    break;
                }
                int keyEnd = StringEnd(s, i);
                if (keyEnd < 0 || keyEnd >= oe)
                {
                    break;
                }
                string key = Unquote(s, i, keyEnd);
                i = keyEnd + 1;
                // Skips the colon and the spaces around it; a run of several colons is accepted
                // too.
                while (i < oe && (s[i] == ':' || char.IsWhiteSpace(s[i])))
                {
                    i++;
                }
                if (i >= oe)
                {
                    break;
                }
                // ValueEnd returns less than i when the value is missing (a comma right after the
                // colon) or its string, object or array doesn't close before oe; either case stops
                // the scan.
                int valueEnd = ValueEnd(s, i, oe);
                if (valueEnd < i)
                {
                    break;
                }
                // The raw text keeps quotes and nesting: "kind": "team" gives key kind with value
                // text "team" still inside its quotes, which Str removes later.
                members.Add(new KeyValuePair<string, string>(key, s.Substring(i, valueEnd - i + 1)));
                i = valueEnd + 1;
            }
            return members;
        }

        /// <summary>
        /// Reads the first object found in raw value text; text holding no '{', such as a number or
        /// an array of scalars, gives an empty list.
        /// </summary>
        internal static List<KeyValuePair<string, string>> Members(string obj)
        {
            if (string.IsNullOrEmpty(obj))
            {
                return new List<KeyValuePair<string, string>>();
            }
            int open = obj.IndexOf('{');
            if (open < 0)
            {
                return new List<KeyValuePair<string, string>>();
            }
            int close = MatchBrace(obj, open);
            return Members(obj, open, close);
        }

        /// <summary>
        /// Works like Members for the first array in arr. Example: [1, "a", [2,3]] gives the texts
        /// 1, "a" with its quotes, and [2,3]; unbalanced or bracket-free text gives an empty list.
        /// </summary>
        internal static List<string> Elements(string arr)
        {
            List<string> elements = new List<string>();
            if (string.IsNullOrEmpty(arr))
            {
                return elements;
            }
            int open = arr.IndexOf('[');
            if (open < 0)
            {
                return elements;
            }
            int close = MatchBracket(arr, open);
            if (close < 0)
            {
                return elements;
            }
            int i = open + 1;
            while (i < close)
            {
                while (i < close && (arr[i] == ',' || char.IsWhiteSpace(arr[i])))
                {
                    i++;
                }
                if (i >= close)
                {
                    break;
                }
                int end = ValueEnd(arr, i, close);
                if (end < i)
                {
                    break;
                }
                elements.Add(arr.Substring(i, end - i + 1));
                i = end + 1;
            }
            return elements;
        }

        // The closing quote of the string opening at i, skipping escapes; -1 if unterminated.
        private static int StringEnd(string s, int i)
        {
            for (int k = i + 1; k < s.Length; k++)
            {
                if (s[k] == '\\')
                {
                    k++;
                }
                else if (s[k] == '"')
                {
                    return k;
                }
            }
            return -1;
        }

        // The last character of the value starting at i and ending at the first
        // comma/close/brace the nesting allows; for scalars that is the value's own last
        // character once trailing spaces are dropped, which stops before the next key.
        private static int ValueEnd(string s, int i, int limit)
        {
            if (i >= limit)
            {
                return -1;
            }
            char c = s[i];
            if (c == '"')
            {
                int end = StringEnd(s, i);
                // A string, object or array must close before limit; one running past it returns
                // -1 so the caller stops instead of reading into the enclosing scope.
                return end < limit ? end : -1;
            }
            if (c == '{')
            {
                int end = MatchBrace(s, i);
                return end < limit ? end : -1;
            }
            if (c == '[')
            {
                int end = MatchBracket(s, i);
                return end < limit ? end : -1;
            }
            int stop = i;
            // Scalars have no quotes to track, so the scan stops at the first comma or closing
            // character; in {"v": 3 } starting at the 3, stop reaches the brace and the loop below
            // walks back over the space to the 3.
            while (stop < limit && s[stop] != ',' && s[stop] != '}' && s[stop] != ']')
            {
                stop++;
            }
            int last = stop - 1;
            // For an empty scalar stop equals i, so last is i - 1, below i, which callers treat as
            // no value.
            while (last > i && char.IsWhiteSpace(s[last]))
            {
                last--;
            }
            return last;
        }

        /// <summary>
        /// Numbers, literals, objects, arrays and unterminated strings all give "", never null,
        /// which the Length checks in ParseGame rely on.
        /// </summary>
        internal static string Str(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return "";
            }
            int a = 0;
            while (a < raw.Length && char.IsWhiteSpace(raw[a]))
            {
                a++;
            }
            if (a >= raw.Length || raw[a] != '"')
            {
                return "";
            }
            int k = StringEnd(raw, a);
            return k < 0 ? "" : Unquote(raw, a, k);
        }

        private static string Unquote(string s, int openQuote, int closeQuote)
        {
            StringBuilder sb = new StringBuilder(Math.Max(0, closeQuote - openQuote));
            for (int i = openQuote + 1; i < closeQuote; i++)
            {
                char c = s[i];
                // A backslash that is the last character before the closing quote has nothing to
                // escape and is copied as it is.
                if (c != '\\' || i + 1 >= closeQuote)
                {
                    sb.Append(c);
                    continue;
                }
                char e = s[++i];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        int code;
                        // Needs four hex characters before the closing quote; otherwise nothing is
                        // appended for the backslash and u, and the characters after them are
                        // copied as plain text.
                        if (i + 4 < closeQuote && int.TryParse(s.Substring(i + 1, 4),
                                NumberStyles.HexNumber, INV, out code))
                        {
                            sb.Append((char)code);
                            // Steps over the four hex digits; the loop's i++ then moves past the
                            // last of them.
                            i += 4;
                        }
                        break;
                    default: sb.Append(e); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Missing, empty or null text gives fallback, true and false give 1 and 0, and numbers
        /// parse with the invariant culture so a decimal point reads the same in every locale; a
        /// quoted number fails to parse and also gives fallback. Callers pass NaN as fallback where
        /// a missing value must differ from 0.
        /// </summary>
        internal static float Num(string raw, float fallback)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return fallback;
            }
            string t = raw.Trim();
            if (t == "null" || t.Length == 0)
            {
                return fallback;
            }
            if (t == "true") return 1f;
            if (t == "false") return 0f;
            float v;
            return float.TryParse(t, NumberStyles.Float, INV, out v) ? v : fallback;
        }

        // ----- Presentation rules -----

        internal static bool PageElementMayDraw(bool pageOpen, bool onItsSurface, bool reportOpen)
        {
            // True only when the page is open, the element is on its surface and the report is
            // closed; & evaluates both operands but on bools gives the same result as &&.
            return pageOpen & onItsSurface && !reportOpen;
        }

        // The first item index of each page, filling pages up to the usable height.
        internal static List<int> PackPages(IList<float> heights, float usable)
        {
            // The first page always starts at 0, even with no items, so the list is never empty.
            List<int> starts = new List<int> { 0 };
            float used = 0f;
            for (int i = 0; i < heights.Count; i++)
            {
                // Negative heights count as 0.
                float h = Math.Max(0f, heights[i]);
                // A new page starts only once something is on the current one, so an item taller
                // than usable still gets a page to itself. Example: heights 40, 50, 30 with usable
                // 100 give starts 0 and 2, since 90 + 30 exceeds 100.
                if (used > 0f && used + h > usable)
                {
                    starts.Add(i);
                    used = 0f;
                }
                used += h;
            }
            return starts;
        }

        // Each chip's x offset and row, wrapping to a new row when the line is full.
        internal static List<Pt> FlowChips(IList<float> widths, float lineW, float gap, out int rows)
        {
            List<Pt> spots = new List<Pt>(widths.Count);
            float x = 0f;
            int row = 0;
            for (int i = 0; i < widths.Count; i++)
            {
                float w = Math.Max(0f, widths[i]);
                if (x > 0f && x + w > lineW)
                {
                    row++;
                    x = 0f;
                }
                // Pt holds the x offset and the row number here, not a series point.
                spots.Add(new Pt(x, row));
                x += w + gap;
            }
            // rows counts the rows used, 0 when there are no chips.
            rows = widths.Count == 0 ? 0 : row + 1;
            return spots;
        }

        // Replays two score series point by point. The result is Exact only when every
        // step is a single point for one side and the series end on the given rounds.
        internal static Momentum Replay1v1(List<Pt> a, List<Pt> b, int roundsA, int roundsB, float durationS)
        {
            // Any failure returns a fresh Momentum whose Exact is false; Derive then drops lead
            // changes and all momentum numbers for the whole set.
            if (a == null || b == null || a.Count == 0 || a.Count != b.Count)
            {
                return new Momentum();
            }
            Momentum mo = new Momentum();
            int roundA = 0, roundB = 0, pointA = 0, pointB = 0;
            int streak = 0;
            int lastScorer = -1;
            int leader = -1;
            int lastLeader = -1;
            float lastT = 0f;
            // Both round series start at (0, 0), and each later point is added only when a round
            // total changes.
            mo.Rounds[0].Add(new Pt(0f, 0f));
            mo.Rounds[1].Add(new Pt(0f, 0f));
            for (int i = 0; i < a.Count; i++)
            {
                int scoreA = (int)Math.Round(a[i].Y);
                int scoreB = (int)Math.Round(b[i].Y);
                float t = a[i].X;
                // A negative score, a time earlier than the previous step, or a b sample more than
                // 0.05 away from a's time makes the replay inexact; scores are rounded to the
                // nearest whole number first.
                if (scoreA < 0 || scoreB < 0 || t < lastT || Math.Abs(b[i].X - t) > 0.05f)
                {
                    return new Momentum();
                }
                // Splits each cumulative score into rounds and the point within the current round:
                // at 2 points per round, a score of 5 is round 2, point 1.
                int nextRoundA = scoreA / POINTS_PER_ROUND;
                int nextPointA = scoreA % POINTS_PER_ROUND;
                int nextRoundB = scoreB / POINTS_PER_ROUND;
                int nextPointB = scoreB % POINTS_PER_ROUND;
                // Each sample must be exactly one point for one side; an unchanged sample or a
                // jump of two makes Scorer return -1 and the replay inexact.
                int scorer = Scorer(roundA, pointA, roundB, pointB, nextRoundA, nextPointA, nextRoundB, nextPointB);
                if (scorer < 0)
                {
                    return new Momentum();
                }
                if (mo.FirstScorer < 0)
                {
                    mo.FirstScorer = scorer;
                }
                // Counts consecutive steps by the same side: scorers 0, 0, 1, 0, 0, 0 give side 0
                // a longest streak of 3 and side 1 a streak of 1.
                streak = scorer == lastScorer ? streak + 1 : 1;
                lastScorer = scorer;
                if (streak > mo.LongestStreak[scorer])
                {
                    mo.LongestStreak[scorer] = streak;
                }
                // Time since the previous step goes to whoever led in rounds during it; while
                // rounds are level nobody gains lead time.
                if (leader >= 0)
                {
                    mo.LeadS[leader] += t - lastT;
                }
                lastT = t;
                bool roundChanged = nextRoundA != roundA || nextRoundB != roundB;
                roundA = nextRoundA;
                pointA = nextPointA;
                roundB = nextRoundB;
                pointB = nextPointB;
                if (roundChanged)
                {
                    mo.Rounds[0].Add(new Pt(t, roundA));
                    mo.Rounds[1].Add(new Pt(t, roundB));
                    // The leader is updated only when rounds change, and level rounds set it to
                    // -1.
                    leader = roundA > roundB ? 0 : roundB > roundA ? 1 : -1;
                    // lastLeader keeps the last side that led, so a lead passing through a tie
                    // still counts: A ahead, level, then B ahead is one lead change, while A
                    // ahead, level, then A ahead again is none.
                    if (leader >= 0 && lastLeader >= 0 && leader != lastLeader)
                    {
                        mo.LeadChanges++;
                    }
                    if (leader >= 0)
                    {
                        lastLeader = leader;
                    }
                    // Deficits are taken in rounds at round changes: side 0's worst deficit is the
                    // most rounds it ever trailed by.
                    mo.WorstDeficit[0] = Math.Max(mo.WorstDeficit[0], roundB - roundA);
                    mo.WorstDeficit[1] = Math.Max(mo.WorstDeficit[1], roundA - roundB);
                }
            }
            // Final rounds must equal roundsA and roundsB, which Derive takes from the game's
            // Scores entries; any mismatch discards the replay.
            if (roundA != roundsA || roundB != roundsB)
            {
                return new Momentum();
            }
            // Time after the last step up to the game's duration goes to the final leader; a
            // duration at or before the last step adds nothing.
            if (leader >= 0 && durationS > lastT)
            {
                mo.LeadS[leader] += durationS - lastT;
            }
            mo.Exact = true;
            return mo;
        }

        // Which side scored the step from (ra, pa | rb, pb) to (na, npa | nb, npb); -1 if
        // the step isn't a single point.
        private static int Scorer(int ra, int pa, int rb, int pb, int na, int npa, int nb, int npb)
        {
            if (na == ra && nb == rb && npa == pa + 1 && npb == pb)
            {
                return 0;
            }
            if (na == ra && nb == rb && npb == pb + 1 && npa == pa)
            {
                return 1;
            }
            // A round win: the scorer's point was 1, its round rises by one and both in-round
            // points end at 0. Example: A goes 1 to 2 while B goes 3 to 2, so A moves from round 0
            // point 1 to round 1 point 0 and B from round 1 point 1 to round 1 point 0, and side 0
            // scored.
            if (na == ra + 1 && nb == rb && npa == 0 && npb == 0 && pa == 1)
            {
                return 0;
            }
            if (nb == rb + 1 && na == ra && npa == 0 && npb == 0 && pb == 1)
            {
                return 1;
            }
            return -1;
        }

        /// <summary>
        /// "team" and "ovt" are scored side against side by Team; every other kind, "ffa" included,
        /// is scored per player.
        /// </summary>
        internal static bool IsTwoSided(string kind)
        {
            return kind == "team" || kind == "ovt";
        }

        // Percentages the server didn't send are worked once, for both screens: hits/shots
        // and blocks_ok/blocks over the game's final counters.
        internal static Derived Derive(Envelope env, IList<Player> players)
        {
            Derived derived = new Derived();
            int count = players.Count;
            string kind = env.Kind ?? "";
            // A duel is exactly two roster players in a kind that is neither two-sided nor "ffa";
            // only duels get a replay.
            bool duel = count == 2 && !IsTwoSided(kind) && kind != "ffa";
            SetLine set = derived.Set;
            set.Games = env.Games.Count;
            set.Wins = new int[count];
            // ShortestS starts at MaxValue so the first timed game sets it, and is put back to 0
            // when no game had a duration, leaving both game indexes at -1.
            set.ShortestS = float.MaxValue;
            for (int gi = 0; gi < env.Games.Count; gi++)
            {
                Game g = env.Games[gi];
                // A game with zero or negative duration counts toward Games but not Timed, the
                // total or the shortest and longest.
                if (g.DurationS > 0f)
                {
                    set.Timed++;
                    set.TotalS += g.DurationS;
                    if (g.DurationS < set.ShortestS)
                    {
                        set.ShortestS = g.DurationS;
                        set.ShortestGame = gi;
                    }
                    if (g.DurationS > set.LongestS)
                    {
                        set.LongestS = g.DurationS;
                        set.LongestGame = gi;
                    }
                }
                // Wins are counted for every game, whether timed or not.
                CountWins(kind, g, players, set.Wins);
            }
            if (set.Timed > 0)
            {
                set.AverageS = set.TotalS / set.Timed;
            }
            else
            {
                set.ShortestS = 0f;
            }

            // exact holds only if every game's replay is exact; one failing game removes lead
            // changes and every player's momentum numbers for the set.
            bool exact = duel && env.Games.Count > 0;
            foreach (Game g in env.Games)
            {
                Momentum mo = null;
                if (duel)
                {
                    mo = Replay1v1(Stream(g, players[0].Id, MET_SCORE), Stream(g, players[1].Id, MET_SCORE),
                        Score(g, players[0].Id), Score(g, players[1].Id), g.DurationS);
                    if (!mo.Exact)
                    {
                        exact = false;
                    }
                }
                // Moments gets one entry per game, null outside duels, so its indexes line up with
                // env.Games.
                derived.Moments.Add(mo);
            }
            if (exact)
            {
                // LeadChanges stays -1 unless every replay was exact; then it is the sum over all
                // games.
                set.LeadChanges = 0;
                foreach (Momentum mo in derived.Moments)
                {
                    set.LeadChanges += mo.LeadChanges;
                }
            }

            for (int pi = 0; pi < count; pi++)
            {
                string id = players[pi].Id;
                PlayerLine line = new PlayerLine();
                bool haveKills = false;
                bool haveRivalDeaths = false;
                bool picksCapped = false;
                float kills = 0f;
                float rivalDeaths = 0f;
                int picked = 0;
                int won = 0;
                int lost = 0;
                bool havePoints = false;
                bool lostKnown = kind != "ffa";
                foreach (Game g in env.Games)
                {
                    // A game counts as played only if the player has a scores entry, even a zero
                    // one.
                    bool played = g.Scores.ContainsKey(id);
                    Dictionary<string, float> totals;
                    g.Totals.TryGetValue(id, out totals);
                    float? gameKills = null;
                    float? damage = null;
                    float? hitPct = null;
                    float? blockPct = null;
                    if (played)
                    {
                        line.Games++;
                        if (totals != null)
                        {
                            // Sum adds each counter across the games the player played, so Total
                            // gives set-wide values: damage 120 and 80 gives 200.
                            foreach (KeyValuePair<string, float> kv in totals)
                            {
                                float sum;
                                line.Sum.TryGetValue(kv.Key, out sum);
                                line.Sum[kv.Key] = sum + kv.Value;
                            }
                            float v, shots, hits, blocks, blocksOk;
                            if (totals.TryGetValue(MET_DAMAGE, out v))
                            {
                                damage = v;
                            }
                            if (totals.TryGetValue(MET_KILLS, out v))
                            {
                                gameKills = v;
                                kills += v;
                                haveKills = true;
                            }
                            // Percentages need a positive denominator: 30 hits on 40 shots gives
                            // 75, while 0 shots leaves that game's value null.
                            if (totals.TryGetValue("shots", out shots) && totals.TryGetValue("hits", out hits) && shots > 0f)
                            {
                                hitPct = 100f * hits / shots;
                            }
                            if (totals.TryGetValue("blocks", out blocks) && totals.TryGetValue("blocks_ok", out blocksOk) && blocks > 0f)
                            {
                                blockPct = 100f * blocksOk / blocks;
                            }
                        }
                        Dictionary<string, float> rival;
                        float deaths;
                        // In a duel, a game without a kills counter takes the rival's deaths
                        // counter as the player's kills; players[1 - pi] is the other of the two.
                        if (duel && !gameKills.HasValue && g.Totals.TryGetValue(players[1 - pi].Id, out rival)
                            && rival != null && rival.TryGetValue("deaths", out deaths))
                        {
                            gameKills = deaths;
                            rivalDeaths += deaths;
                            haveRivalDeaths = true;
                        }
                        foreach (Pick pick in g.Picks)
                        {
                            if (pick.Id == id)
                            {
                                picked++;
                            }
                        }
                        if (g.PicksCapped)
                        {
                            picksCapped = true;
                        }
                        // won sums the player's points; PointsWon stays null unless at least one
                        // played game carried them.
                        int points;
                        if (g.Points.TryGetValue(id, out points))
                        {
                            won += points;
                            havePoints = true;
                        }
                        // lost needs the opponent's points in every played game: one game without
                        // them sets lostKnown false for good and PointsLost stays null. It starts
                        // false for "ffa", which has no single opponent.
                        if (lostKnown)
                        {
                            int opponent = OpponentPoints(kind, g, players, pi);
                            if (opponent < 0)
                            {
                                lostKnown = false;
                            }
                            else
                            {
                                lost += opponent;
                            }
                        }
                    }
                    // Each by-game list gets an entry for every envelope game, null where the
                    // player didn't play or the value wasn't carried, so index gi matches
                    // env.Games[gi].
                    line.DamageByGame.Add(damage);
                    line.KillsByGame.Add(gameKills);
                    line.HitPctByGame.Add(hitPct);
                    line.BlockPctByGame.Add(blockPct);
                    int amount;
                    // Gold and xp per game are null unless the player played and the game's map
                    // holds them; the int is widened to float.
                    line.GoldByGame.Add(played && g.Gold.TryGetValue(id, out amount) ? amount : (float?)null);
                    line.XpByGame.Add(played && g.Xp.TryGetValue(id, out amount) ? amount : (float?)null);
                }
                // Once any game has a kills counter, the set total uses only those counters; rival
                // deaths count only when no game had one.
                if (haveKills)
                {
                    line.Kills = kills;
                }
                else if (haveRivalDeaths)
                {
                    line.Kills = rivalDeaths;
                }
                // CardsPicked stays null if any game's picks were capped or the player played no
                // game.
                if (line.Games > 0 && !picksCapped)
                {
                    line.CardsPicked = picked;
                }
                if (havePoints)
                {
                    line.PointsWon = won;
                }
                if (lostKnown && line.Games > 0)
                {
                    line.PointsLost = lost;
                }
                // Momentum numbers need every replay exact, so Moments then has no nulls, and pi
                // is 0 or 1 because a duel has two players.
                if (exact)
                {
                    int firsts = 0;
                    int streak = 0;
                    int comeback = 0;
                    float lead = 0f;
                    for (int gi = 0; gi < derived.Moments.Count; gi++)
                    {
                        Momentum mo = derived.Moments[gi];
                        if (mo.FirstScorer == pi)
                        {
                            firsts++;
                        }
                        streak = Math.Max(streak, mo.LongestStreak[pi]);
                        lead += mo.LeadS[pi];
                        Game g = env.Games[gi];
                        // A comeback counts only in games the player won on score, measured as the
                        // most rounds they trailed by at a round change.
                        if (Score(g, id) > Score(g, players[1 - pi].Id))
                        {
                            comeback = Math.Max(comeback, mo.WorstDeficit[pi]);
                        }
                    }
                    line.FirstBloods = firsts;
                    line.LongestStreak = streak;
                    line.BiggestComeback = comeback;
                    line.LeadS = lead;
                }
                int total;
                // With gold_total or xp_total present, Gold and Xp come from those maps; otherwise
                // Gold comes from the summary's gold map and Xp stays null.
                if (env.HasTotals)
                {
                    if (env.GoldTotal.TryGetValue(id, out total))
                    {
                        line.Gold = total;
                    }
                    if (env.XpTotal.TryGetValue(id, out total))
                    {
                        line.Xp = total;
                    }
                }
                else if (env.Gold.TryGetValue(id, out total))
                {
                    line.Gold = total;
                }
                derived.Players.Add(line);
            }
            return derived;
        }

        /// <summary>
        /// Two-sided kinds read only the first scored player of team 1 and of team 2; a tie or a
        /// missing side gives no win, and every scored member of the winning team gets one.
        /// </summary>
        private static void CountWins(string kind, Game g, IList<Player> players, int[] wins)
        {
            int count = players.Count;
            if (IsTwoSided(kind))
            {
                int scoreOne = -1;
                int scoreTwo = -1;
                for (int i = 0; i < count; i++)
                {
                    int score;
                    if (g.Scores.TryGetValue(players[i].Id, out score))
                    {
                        if (players[i].Team == 1 && scoreOne < 0)
                        {
                            scoreOne = score;
                        }
                        else if (players[i].Team == 2 && scoreTwo < 0)
                        {
                            scoreTwo = score;
                        }
                    }
                }
                if (scoreOne < 0 || scoreTwo < 0 || scoreOne == scoreTwo)
                {
                    return;
                }
                int winner = scoreOne > scoreTwo ? 1 : 2;
                for (int i = 0; i < count; i++)
                {
                    if (players[i].Team == winner && g.Scores.ContainsKey(players[i].Id))
                    {
                        wins[i]++;
                    }
                }
                return;
            }
            // Otherwise the single top score wins and a tie at the top gives no one a win: 7, 9, 9
            // gives no win, while 9, 9, 11 gives the third player one because a higher score
            // clears the tie.
            int best = int.MinValue;
            int bestAt = -1;
            bool tied = false;
            for (int i = 0; i < count; i++)
            {
                int score;
                if (g.Scores.TryGetValue(players[i].Id, out score))
                {
                    if (score > best)
                    {
                        best = score;
                        bestAt = i;
                        tied = false;
                    }
                    else if (score == best)
                    {
                        tied = true;
                    }
                }
            }
            if (bestAt >= 0 && !tied)
            {
                wins[bestAt]++;
            }
        }

        /// <summary>
        /// Returns -1 when unknown, which makes Derive leave PointsLost null. Two-sided kinds take
        /// the first roster player on a different, positive team who has a points entry; other
        /// kinds need exactly two roster players and read the other one's points.
        /// </summary>
        private static int OpponentPoints(string kind, Game g, IList<Player> players, int pi)
        {
            if (kind == "ffa")
            {
                return -1;
            }
            if (IsTwoSided(kind))
            {
                int team = players[pi].Team;
                for (int i = 0; i < players.Count; i++)
                {
                    int points;
                    if (players[i].Team != team && players[i].Team > 0 && g.Points.TryGetValue(players[i].Id, out points))
                    {
                        return points;
                    }
                }
                return -1;
            }
            if (players.Count != 2)
            {
                return -1;
            }
            int rival;
            return g.Points.TryGetValue(players[1 - pi].Id, out rival) ? rival : -1;
        }

        /// <summary>
        /// A missing score reads as 0, so this can't tell an absent player from a scoreless one.
        /// </summary>
        internal static int Score(Game g, string id)
        {
            int score;
            return g.Scores.TryGetValue(id, out score) ? score : 0;
        }

        // Roster indexes of the players in the game, best score first, roster order on ties.
        internal static List<int> Standings(Game g, IList<Player> players)
        {
            List<int> order = new List<int>();
            if (g == null || players == null)
            {
                return order;
            }
            for (int i = 0; i < players.Count; i++)
            {
                if (g.Scores.ContainsKey(players[i].Id))
                {
                    order.Add(i);
                }
            }
            // The comparator puts y before x for descending scores and falls back to index order,
            // because List.Sort is not stable.
            order.Sort((x, y) =>
            {
                int cmp = g.Scores[players[y].Id].CompareTo(g.Scores[players[x].Id]);
                return cmp == 0 ? x.CompareTo(y) : cmp;
            });
            return order;
        }

        /// <summary>
        /// Returns the score of the first roster player on team who has a score in g, with that
        /// player's index in at; -1 with at -1 when none is found or an argument is null.
        /// </summary>
        internal static int SideScore(Game g, IList<Player> players, int team, out int at)
        {
            at = -1;
            if (g == null || players == null)
            {
                return -1;
            }
            for (int i = 0; i < players.Count; i++)
            {
                int score;
                if (players[i].Team == team && g.Scores.TryGetValue(players[i].Id, out score))
                {
                    at = i;
                    return score;
                }
            }
            return -1;
        }

        /// <summary>
        /// True only for a two-player roster where both have scores in g; a and b are their scores
        /// in roster order, and any failed lookup leaves them 0.
        /// </summary>
        internal static bool PairScores(Game g, IList<Player> players, out int a, out int b)
        {
            a = b = 0;
            return g != null && players != null && players.Count == 2
                && g.Scores.TryGetValue(players[0].Id, out a) && g.Scores.TryGetValue(players[1].Id, out b);
        }

        /// <summary>
        /// For "ffa" the game's score_target, or TARGET_UNKNOWN when it is 0 or the game is null;
        /// every other kind, even with a null game, gets the fixed rounds to win.
        /// </summary>
        internal static int WinTarget(string kind, Game g)
        {
            if (kind == "ffa")
            {
                if (g == null || g.ScoreTarget <= 0)
                {
                    return TARGET_UNKNOWN;
                }
                return g.ScoreTarget;
            }
            return ROUNDS_TO_WIN;
        }

        /// <summary>
        /// The axis top is at least 1, at least every known target and the recorded top, rounded
        /// up: targets 5 and 5 with recordedTop 6.5 give 7, and a NaN recordedTop is ignored.
        /// </summary>
        internal static float RaceTop(string kind, IList<Game> games, float recordedTop, out int unknown)
        {
            unknown = 0;
            float top = 1f;
            if (games != null)
            {
                foreach (Game g in games)
                {
                    int target = WinTarget(kind, g);
                    if (target == TARGET_UNKNOWN)
                    {
                        unknown++;
                    }
                    else
                    {
                        top = Math.Max(top, target);
                    }
                }
            }
            if (!float.IsNaN(recordedTop))
            {
                top = Math.Max(top, recordedTop);
            }
            return (float)Math.Ceiling(top);
        }

        /// <summary>
        /// 1 keeps "ffa" scores as they are, 2 turns duel scores into rounds, and 0 for two-sided
        /// kinds makes RoundsSeries return an empty list.
        /// </summary>
        internal static float RaceDivisor(string kind)
        {
            if (kind == "ffa")
            {
                return 1f;
            }
            if (!IsTwoSided(kind))
            {
                return POINTS_PER_ROUND;
            }
            return 0f;
        }

        /// <summary>
        /// Maps each score to score / per, with negatives counting as 0: score 5 at per 2 gives 2.5
        /// with progress, else floor gives 2. The 0.0001 keeps a quotient a hair under a whole
        /// number, such as 2.9999998, from flooring to one less.
        /// </summary>
        internal static List<Pt> RoundsSeries(List<Pt> s, float per, bool progress)
        {
            List<Pt> rounds = new List<Pt>(s == null ? 0 : s.Count);
            if (s == null || per <= 0f)
            {
                return rounds;
            }
            foreach (Pt p in s)
            {
                float r = Math.Max(0f, p.Y) / per;
                rounds.Add(new Pt(p.X, progress ? r : (float)Math.Floor(r + 0.0001f)));
            }
            return rounds;
        }

        /// <summary>
        /// Example: 1 becomes 3, 60 stays 60 and 1000 becomes 300.
        /// </summary>
        internal static float BroadcastPageDwell(float configured)
        {
            if (float.IsNaN(configured) || float.IsInfinity(configured) || configured <= 0f)
            {
                return BROADCAST_PAGE_SECONDS;
            }
            return Math.Min(BROADCAST_PAGE_MAX_SECONDS, Math.Max(BROADCAST_PAGE_MIN_SECONDS, configured));
        }

        /// <summary>
        /// Returns the next page or -1 to stop, without wrapping: with 3 pages, page 1 gives 2 and
        /// page 2 gives -1; a negative page also gives -1.
        /// </summary>
        internal static int BroadcastNextPage(int page, int pages)
        {
            int next = page + 1;
            if (next < 1 || next >= pages)
            {
                return -1;
            }
            return next;
        }

        /// <summary>
        /// A dev entry may always start; otherwise the streamLive callback decides, and a null
        /// callback or one that throws counts as not live.
        /// </summary>
        internal static bool PlaybackMayStart(Func<bool> streamLive, bool devEntry)
        {
            if (devEntry)
            {
                return true;
            }
            try
            {
                return streamLive != null && streamLive();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The start rule is checked first, so a model that arrived while the stream isn't live
        /// still defers.
        /// </summary>
        internal static int PlaybackAfterFetch(bool haveModel, Func<bool> streamLive, bool devEntry)
        {
            if (!PlaybackMayStart(streamLive, devEntry))
            {
                return PLAYBACK_DEFER;
            }
            return haveModel ? PLAYBACK_REPORT : PLAYBACK_SCREENS;
        }

        /// <summary>
        /// A kind not listed, "" included, counts as carrying every metric; "ranked" and "casual"
        /// share the duel list.
        /// </summary>
        internal static bool ModeCarries(string kind, string metric)
        {
            string[] carried;
            switch (kind)
            {
                case "ranked":
                case "casual":
                    carried = CARRIES_1V1;
                    break;
                case "team":
                    carried = CARRIES_TEAM;
                    break;
                case "ovt":
                    carried = CARRIES_OVT;
                    break;
                case "ffa":
                    carried = CARRIES_FFA;
                    break;
                default:
                    return true;
            }
            return Array.IndexOf(carried, metric) >= 0;
        }

        internal static int MissingReason(string kind, string metric)
        {
            return ModeCarries(kind, metric) ? MISSING_SET : MISSING_MODE;
        }

        // Only plain http(s) to localhost or a loopback address, without user info.
        internal static bool DevLeverApiAllowed(string baseUrl, out string host)
        {
            host = "";
            Uri uri;
            if (string.IsNullOrEmpty(baseUrl) || !Uri.TryCreate(baseUrl.Trim(), UriKind.Absolute, out uri))
            {
                return false;
            }
            // host is filled as soon as the URL parses, so callers get it even when a later check
            // fails.
            host = uri.Host ?? "";
            if (!string.IsNullOrEmpty(uri.UserInfo))
            {
                return false;
            }
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                return false;
            }
            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            IPAddress address;
            // Uri.Host wraps IPv6 addresses in brackets, so they are trimmed before parsing; the
            // IPv6 loopback ::1 passes, as does any 127.x.x.x address.
            return IPAddress.TryParse(host.Trim('[', ']'), out address) && IPAddress.IsLoopback(address);
        }

        /// <summary>
        /// Mode is trimmed and lowercased; ids are trimmed and empty ones skipped, a repeated id
        /// rejects the whole roster, at least two are needed and 1v1 needs exactly two. Example: "
        /// 2V2 " with "a, b,,c" gives mode 2v2 and ids a, b, c; on failure the outputs stay empty.
        /// </summary>
        internal static bool StatusTarget(string mode, string rosterCsv, out string playMode, out string[] ids)
        {
            playMode = "";
            ids = new string[0];
            string m = (mode ?? "").Trim().ToLowerInvariant();
            if (m != "1v1" && m != "2v2" && m != "ffa")
            {
                return false;
            }
            List<string> roster = new List<string>();
            foreach (string part in (rosterCsv ?? "").Split(','))
            {
                string id = part.Trim();
                if (id.Length == 0)
                {
                    continue;
                }
                if (roster.Contains(id))
                {
                    return false;
                }
                roster.Add(id);
            }
            if (roster.Count < 2 || (m == "1v1" && roster.Count != 2))
            {
                return false;
            }
            playMode = m;
            ids = roster.ToArray();
            return true;
        }

        // The newest game ending within [lo, hi] with a GUID id, and the viewer who played
        // it: the preferred id first, else the first roster id found among its players.
        internal static AnchorGame NewestAnchor(IList<AnchorGame> games, DateTime lo, DateTime hi, string preferred,
            IList<string> roster, out string viewer)
        {
            viewer = null;
            AnchorGame newest = null;
            if (games == null)
            {
                return null;
            }
            foreach (AnchorGame g in games)
            {
                // Both bounds are inclusive, and null entries are skipped.
                if (g == null || g.End < lo || g.End > hi)
                {
                    continue;
                }
                Guid guid;
                // Ids that don't parse as a GUID are skipped; on equal end times the first game in
                // the list is kept.
                if (Guid.TryParse(g.Id ?? "", out guid) && (newest == null || g.End > newest.End))
                {
                    newest = g;
                }
            }
            if (newest == null)
            {
                return null;
            }
            if (!string.IsNullOrEmpty(preferred) && newest.Played.Contains(preferred))
            {
                viewer = preferred;
                return newest;
            }
            if (roster != null)
            {
                foreach (string id in roster)
                {
                    if (!string.IsNullOrEmpty(id) && newest.Played.Contains(id))
                    {
                        viewer = id;
                        return newest;
                    }
                }
            }
            // When neither the preferred id nor any roster id played the newest game, the result
            // is null even though a game was in range; older games are not tried.
            return null;
        }

        // The series' value at x, interpolated linearly from the origin through its points.
        internal static float At(List<Pt> s, float x)
        {
            if (s == null || s.Count == 0 || x <= 0f)
            {
                return 0f;
            }
            float prevX = 0f;
            float prevY = 0f;
            for (int i = 0; i < s.Count; i++)
            {
                // Example: points (10, 4) and (20, 10) give 2 at x 5, 7 at x 15 and 10 past x 20.
                if (x <= s[i].X)
                {
                    float span = s[i].X - prevX;
                    // A point at the same x as the one before, or at x 0, returns its own value
                    // instead of dividing by zero.
                    if (span <= 0f)
                    {
                        return s[i].Y;
                    }
                    return prevY + (s[i].Y - prevY) * ((x - prevX) / span);
                }
                prevX = s[i].X;
                prevY = s[i].Y;
            }
            return s[s.Count - 1].Y;
        }

        // The per-second rate of a cumulative series over the trailing window.
        internal static List<Pt> Rolling(List<Pt> cum, float window)
        {
            List<Pt> rates = new List<Pt>();
            if (cum == null || cum.Count < 2 || window <= 0f)
            {
                return rates;
            }
            for (int i = 0; i < cum.Count; i++)
            {
                float x = cum[i].X;
                // The growth since x - window is read through At, so a window start between
                // samples is interpolated and one before 0 reads 0.
                float gained = cum[i].Y - At(cum, x - window);
                // Early points divide by elapsed time, at least 1, rather than the full window:
                // with window 10, a point (4, 8) gives 8 / 4 = 2, and (30, 50) with 30 at x 20
                // gives 20 / 10 = 2; a drop clamps to 0.
                float span = Math.Min(window, Math.Max(x, 1f));
                rates.Add(new Pt(x, Math.Max(0f, gained / span)));
            }
            return rates;
        }

        // The percentage num/den over the trailing window, where den grew by at least minDen.
        internal static List<Pt> RollingRatio(List<Pt> num, List<Pt> den, float window, float minDen)
        {
            List<Pt> ratios = new List<Pt>();
            if (num == null || den == null || den.Count < 2 || window <= 0f)
            {
                return ratios;
            }
            for (int i = 0; i < den.Count; i++)
            {
                float x = den[i].X;
                float d = den[i].Y - At(den, x - window);
                // Points where the denominator grew by less than minDen are left out, so the
                // result can have gaps and fewer points than den.
                if (d < minDen)
                {
                    continue;
                }
                float n = At(num, x) - At(num, x - window);
                // Example: 6 hits on 8 shots within the window gives 75; the result is clamped to
                // 0 through 100.
                ratios.Add(new Pt(x, Math.Max(0f, Math.Min(100f, 100f * n / d))));
            }
            return ratios;
        }

        private static readonly CultureInfo INV = CultureInfo.InvariantCulture;
        /// <summary>
        /// Metric names each kind carries, read only by ModeCarries; the duel and "ffa" lists hold
        /// the same thirteen names.
        /// </summary>
        private static readonly string[] CARRIES_1V1 = { "damage", "score", "hit", "block", "ping", "fps", "damage_total", "kills", "xp", "combat", "gold", "play", "duration" };
        private static readonly string[] CARRIES_TEAM = { "damage", "score", "hit", "block", "ping", "fps", "combat", "gold", "play", "duration" };
        private static readonly string[] CARRIES_OVT = { "damage", "score", "gold", "play", "duration" };
        private static readonly string[] CARRIES_FFA = { "damage", "score", "hit", "block", "ping", "fps", "damage_total", "kills", "xp", "combat", "gold", "play", "duration" };

        /// <summary>
        /// An immutable pair of floats: a series point's x and y, or a chip's x offset and row in
        /// FlowChips.
        /// </summary>
        internal struct Pt
        {
            public readonly float X;
            public readonly float Y;
            public Pt(float x, float y) { X = x; Y = y; }
        }

        internal sealed class Player
        {
            public string Id = "", Name = "", ColorHex = "";
            public int Team;
        }

        internal sealed class Pick
        {
            public string Id = "", Card = "";
            public bool Rolled;
        }

        internal sealed class Death
        {
            public string Id = "";
            public float T;
        }

        /// <summary>
        /// ScoreTarget 0 means no target; Timelines is keyed the way Stream reads it, by id and
        /// then by metric name.
        /// </summary>
        internal sealed class Game
        {
            public string MatchId = "", StartedAt = "";
            public float DurationS;
            public readonly Dictionary<string, int> Scores = new Dictionary<string, int>();
            public readonly Dictionary<string, int> Points = new Dictionary<string, int>();
            public readonly Dictionary<string, Dictionary<string, List<Pt>>> Timelines =
                new Dictionary<string, Dictionary<string, List<Pt>>>();
            public readonly HashSet<string> Available = new HashSet<string>();
            public readonly List<Pick> Picks = new List<Pick>();
            public bool PicksCapped;
            public readonly List<Death> Deaths = new List<Death>();
            public readonly Dictionary<string, List<string>> EndBuild = new Dictionary<string, List<string>>();
            public readonly Dictionary<string, string> EndStats = new Dictionary<string, string>();
            public readonly Dictionary<string, Dictionary<string, float>> Totals =
                new Dictionary<string, Dictionary<string, float>>();
            public readonly Dictionary<string, int> Gold = new Dictionary<string, int>();
            public readonly Dictionary<string, int> Xp = new Dictionary<string, int>();
            public int ScoreTarget;
        }

        // The envelope's set line: ratings before any game was played, after the last,
        // and the delta.
        internal sealed class RatingEntry
        {
            /// <summary>
            /// Null when the summary gave no numeric value, while Delta stays 0 in that case.
            /// </summary>
            public float? Before, After;
            public float Delta;
        }

        /// <summary>
        /// HasTotals switches Derive's set gold and xp to GoldTotal and XpTotal.
        /// </summary>
        internal sealed class Envelope
        {
            public int V;
            public string Kind = "";
            public bool Truncated;
            public int GamesOmitted;
            public readonly List<Player> Players = new List<Player>();
            public readonly List<Game> Games = new List<Game>();
            public readonly Dictionary<string, RatingEntry> Rating = new Dictionary<string, RatingEntry>();
            public readonly Dictionary<string, int> Gold = new Dictionary<string, int>();
            public readonly Dictionary<string, int> GoldTotal = new Dictionary<string, int>();
            public readonly Dictionary<string, int> XpTotal = new Dictionary<string, int>();
            public bool HasTotals;
        }

        // One game's replayed score flow, per side (0 and 1).
        internal sealed class Momentum
        {
            /// <summary>
            /// A Momentum from a failed replay has Exact false and every other field at its
            /// default.
            /// </summary>
            public bool Exact;
            public int LeadChanges;
            public int FirstScorer = -1;
            public readonly int[] LongestStreak = new int[2];
            public readonly int[] WorstDeficit = new int[2];
            public readonly float[] LeadS = new float[2];
            public readonly List<Pt>[] Rounds = { new List<Pt>(), new List<Pt>() };
        }

        // The worked set line: the envelope's facts plus the client-derived numbers.
        // The game indexes and LeadChanges are -1 where they can't be derived.
        internal sealed class SetLine
        {
            public int Games;            // envelope games
            public int[] Wins = new int[0]; // per roster index
            public int Timed;            // games with a duration
            public float TotalS, ShortestS, LongestS, AverageS;
            public int ShortestGame = -1, LongestGame = -1;
            public int LeadChanges = -1; // 1v1 only; <0 when not derivable
        }

        // One row per roster player, every client deriving the same numbers.
        // Null where the envelope doesn't carry the fact.
        internal sealed class PlayerLine
        {
            public readonly Dictionary<string, float> Sum = new Dictionary<string, float>();
            public int Games;            // games the player appears in
            public readonly List<float?> DamageByGame = new List<float?>();
            public readonly List<float?> KillsByGame = new List<float?>();
            public readonly List<float?> HitPctByGame = new List<float?>();
            public readonly List<float?> BlockPctByGame = new List<float?>();
            public readonly List<float?> GoldByGame = new List<float?>();
            public readonly List<float?> XpByGame = new List<float?>();
            public float? Kills;         // Σ kills counter; in 1v1 without it, deaths of the rival
            public int? CardsPicked;     // cards they picked; null when picks were capped
            public int? PointsWon, PointsLost;
            public int? FirstBloods, LongestStreak, BiggestComeback;
            public float? LeadS;
            public int? Gold, Xp;        // whole set, from the envelope's totals when carried

            /// <summary>
            /// Null when the counter was absent from the totals of every game the player played.
            /// </summary>
            internal float? Total(string counter)
            {
                float v;
                return Sum.TryGetValue(counter, out v) ? (float?)v : null;
            }
        }

        /// <summary>
        /// Moments lines up with the envelope's games, and Players with the roster passed to
        /// Derive.
        /// </summary>
        internal sealed class Derived
        {
            public readonly SetLine Set = new SetLine();
            public readonly List<PlayerLine> Players = new List<PlayerLine>();
            public readonly List<Momentum> Moments = new List<Momentum>();
        }

        // A player's series for one metric in the game, or null if it wasn't recorded.
        internal static List<Pt> Stream(Game g, string id, string name)
        {
            Dictionary<string, List<Pt>> metrics;
            List<Pt> s;
            return g.Timelines.TryGetValue(id, out metrics) && metrics != null && metrics.TryGetValue(name, out s) ? s : null;
        }

        // A played game: its id, when it ended, and who played it.
        internal sealed class AnchorGame
        {
            public readonly List<string> Played = new List<string>();
            public string Id = "";
            public DateTime End;
        }
    }
}
