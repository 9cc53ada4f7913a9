/*
 * Each test builds small inputs by hand and compares them with literal values, so the asserted
 * numbers also serve as worked examples of the rules. The queue tests round-trip lines and whole
 * files and then choose between two copies. The decision tests drive Decide through a local helper
 * with a fixed clock. The budget tests check both the kept entries and their omit counts. The
 * recorder tests feed stamps that sit exactly on each window edge and cap. The tests share no
 * state except the seat ids and the signature constant.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Xunit;
using S = CompetitiveRounds.SeatEvidenceCore;
using H = CompetitiveRounds.HitEvidenceCore;
using C = CompetitiveRounds.CardDrawEvidenceCore;

namespace CompetitiveRounds.Tests
{
    // The rules of the first-commit evidence cores that every evidence upload rests on: the queue
    // file, the answer parsing and retry/drop decisions, the record budget and envelope checks,
    // the recorders' caps, and the hit tallies and point/game outcome readers.
    public class EvidenceRuleTests
    {
        /// <summary>
        /// Two distinct seat ids of valid form. The envelope checks refuse a record whose two seats
        /// are equal, so tests that need a valid envelope use both.
        /// </summary>
        private const string Seat = "76561198000000001", Other = "76561198000000002";
        /// <summary>
        /// A 64-character signature, the length the envelope checks accept. A signature one
        /// character shorter is refused below.
        /// </summary>
        private static readonly string Sig = new string('a', 64);

        /// <summary>
        /// The default body has a tab inside it, so every round trip also shows that the line
        /// format keeps tabs in a body intact.
        /// </summary>
        private static S.Pending Item(string route, long first, int attempts = 0, string body = "b\tody") =>
            new S.Pending { Route = route, Body = body, FirstUnix = first, Attempts = attempts };

        [Fact]
        public void QueueFileRoundTripsAndRefusesDamagedLinesAndCopies()
        {
            // Every field holds a distinct value, so the six-field comparison below would catch
            // any two fields swapped by Line or ParseLine.
            var p = Item("e", 1000, 3); p.SessionRetries = 2; p.NotBeforeUnix = 1500;
            var back = S.ParseLine(S.Line(p));
            Assert.Equal(("e", "b\tody", 1000L, 3, 2, 1500L),
                (back.Route, back.Body, back.FirstUnix, back.Attempts, back.SessionRetries, back.NotBeforeUnix));
            // A v2 line has no not-before and may be tried at once.
            Assert.Equal(0L, S.ParseLine("se2\t5\t1\t0\tc\tbody").NotBeforeUnix);
            // Each refused line breaks one rule: an unknown route, an empty body, a non-numeric
            // field, a missing field, an unknown version prefix, and null. ParseLine returns null
            // for each rather than throwing.
            foreach (string bad in new[] { "se3\t5\t1\t0\t0\tz\tbody", "se3\t5\t1\t0\t0\te\t", "se3\tx\t1\t0\t0\te\tbody",
                                           "se3\t5\t1\t0\te\tbody", "se9\t5\t1\t0\t0\te\tbody", null })
                Assert.Null(S.ParseLine(bad));

            // Two items on different routes, written by QueueText with generation 7 in the
            // trailer.
            var items = new List<S.Pending> { Item("e", 1), Item("k", 2) };
            string text = S.QueueText(items, 7);
            // Windows line endings are accepted, and the trailer's generation is read back as 7.
            var whole = S.ParseQueue(text.Replace("\n", "\r\n"), false);
            Assert.True(whole.Whole); Assert.Equal(7, whole.Generation); Assert.Equal(2, whole.Items.Count);
            // An edited line breaks the trailer: the copy is not whole but its items are still read.
            var torn = S.ParseQueue(text.Replace("se3\t1\t", "se3\t9\t"), true);
            // A torn copy reports generation 0 whatever its trailer said.
            Assert.False(torn.Whole); Assert.Equal(0, torn.Generation); Assert.Equal(2, torn.Items.Count);
            // A legacy file is a single line with no trailer. The second ParseQueue argument
            // decides whether such a file counts as whole: true accepts it and false does not.
            string legacy = S.Line(Item("e", 1)) + "\n";
            Assert.True(S.ParseQueue(legacy, true).Whole);
            Assert.False(S.ParseQueue(legacy, false).Whole);

            // Builds a present, readable copy with the chosen wholeness, generation and item
            // count. ChooseCopy returns 1 for the first copy, 2 for the second, and 0 in the last
            // case, where the first is null and the second is torn and empty.
            S.QueueCopy Copy(bool whole_, long gen, int n)
            {
                var c = new S.QueueCopy { Present = true, Readable = true, Whole = whole_, Generation = gen };
                for (int i = 0; i < n; i++) c.Items.Add(Item("e", i));
                return c;
            }
            Assert.Equal(1, S.ChooseCopy(Copy(true, 5, 1), Copy(true, 5, 1)));   // a tie keeps the primary
            // Both copies are whole, so the higher generation wins: 6 over 5.
            Assert.Equal(2, S.ChooseCopy(Copy(true, 5, 1), Copy(true, 6, 1)));
            // A whole copy beats a torn one even when the torn copy holds more items, 3 against 0.
            Assert.Equal(2, S.ChooseCopy(Copy(false, 0, 3), Copy(true, 1, 0)));
            Assert.Equal(2, S.ChooseCopy(Copy(false, 0, 0), Copy(false, 0, 1))); // neither whole: keep the items
            Assert.Equal(0, S.ChooseCopy(null, Copy(false, 0, 0)));
        }

        [Fact]
        public void AnswersParseIntoStatusBodyAndRetryAfter()
        {
            // ParseAnswer turns the transport's success flag and raw text into a status code, a
            // body and a Retry-After in seconds.
            int status, ra; string body;
            // Success text carries no status line, so it reads as 200 with the whole text as the
            // body.
            S.ParseAnswer(true, "{\"status\":\"already_recorded\"}", out status, out body, out ra);
            Assert.Equal((200, "{\"status\":\"already_recorded\"}", 0), (status, body, ra));
            // Failure text of the form "HTTP code: body" yields the code and the text after the
            // colon.
            S.ParseAnswer(false, "HTTP 404: not here", out status, out body, out ra);
            Assert.Equal((404, "not here", 0), (status, body, ra));
            // A Retry-After header on the following line is split off the body and parsed, giving
            // 30 here.
            S.ParseAnswer(false, "HTTP 429: slow down\nRetry-After: 30", out status, out body, out ra);
            Assert.Equal((429, "slow down", 30), (status, body, ra));
            // An unreadable code becomes 0, the same status a transport failure gets, but the body
            // is still kept.
            S.ParseAnswer(false, "HTTP abc: x", out status, out body, out ra);
            Assert.Equal((0, "x"), (status, body));
            // Null text gives status 0 and an empty body, not a null one.
            S.ParseAnswer(false, null, out status, out body, out ra);
            Assert.Equal((0, ""), (status, body));
        }

        [Fact]
        public void DecideDropsRetriesOrHoldsByStatusExpiryAndAttempts()
        {
            // A fixed clock. An item first seen EXPIRY_S before it already counts as expired.
            const long now = 1_000_000;
            long delay; string reason;
            (S.Act, string, long) D(S.Pending p, int status, string body = "", int ra = 0)
            {
                // D runs Decide and returns the action together with the reason and delay that
                // Decide wrote out, so each case becomes one tuple comparison.
                var a = S.Decide(p, status, body, ra, now, out delay, out reason);
                return (a, reason, delay);
            }
            // Three items: one fresh, one exactly at the expiry age, and one at the attempt limit.
            var fresh = Item("e", now);
            var old = Item("e", now - S.EXPIRY_S);
            var spent = Item("e", now, S.MAX_ATTEMPTS);
            // Outcomes that always drop, even on an expired item.
            Assert.Equal((S.Act.Drop, "recorded", 0L), D(old, 201));
            // A 200 whose JSON status is already_recorded is dropped, with that status as the
            // reason.
            Assert.Equal((S.Act.Drop, "already_recorded", 0L), D(fresh, 200, "{\"status\":\"already_recorded\"}"));
            Assert.Equal((S.Act.Drop, "malformed", 0L), D(fresh, 400));
            Assert.Equal((S.Act.Drop, "signature", 0L), D(fresh, 403));
            Assert.Equal((S.Act.Drop, "budgeter_fault", 0L), D(fresh, 413));
            // A 422 takes its reason from the body's detail field, and uses "?" when the field is
            // absent.
            Assert.Equal((S.Act.Drop, "field:bad_rounds", 0L), D(fresh, 422, "{\"detail\":\"bad_rounds\"}"));
            Assert.Equal((S.Act.Drop, "field:?", 0L), D(fresh, 422, "{}"));
            // A 409 is final only when the body names a conflict. Any other 409 is retried after
            // 120 seconds as not_ready.
            Assert.Equal((S.Act.Drop, "conflict", 0L), D(fresh, 409, "{\"error\":\"conflict\"}"));
            Assert.Equal((S.Act.Retry, "not_ready", 120L), D(fresh, 409, "{}"));
            // Past expiry every other status drops.
            Assert.Equal((S.Act.Drop, "expired", 0L), D(old, 503));
            Assert.Equal((S.Act.Drop, "expired", 0L), D(old, 404));
            // 404 and 401 don't consume the attempt limit.
            Assert.Equal((S.Act.RetryNextLaunch, "no_route", 0L), D(spent, 404));
            // Each 401 asks for a session refresh and a retry after 30 seconds, and counts a
            // session retry on the item itself.
            for (int i = 0; i < S.MAX_SESSION_RETRIES; i++)
                Assert.Equal((S.Act.RefreshAndRetry, "session", 30L), D(spent, 401));
            Assert.Equal(S.MAX_SESSION_RETRIES, spent.SessionRetries);
            // Once MAX_SESSION_RETRIES have been counted, the next 401 drops the item.
            Assert.Equal((S.Act.Drop, "session_retries_spent", 0L), D(spent, 401));
            Assert.Equal((S.Act.Drop, "attempts_spent", 0L), D(spent, 503));
            // A 429 waits for the server's Retry-After when one is given (45 here) and 600 seconds
            // when not.
            Assert.Equal((S.Act.Retry, "rate", 45L), D(fresh, 429, "", 45));
            Assert.Equal((S.Act.Retry, "rate", 600L), D(fresh, 429));
            // A 503 waits the attempt backoff. At three attempts that is 480 seconds, twice the
            // 240 that Backoff gives for two attempts.
            Assert.Equal((S.Act.Retry, "unavailable", 480L), D(Item("e", now, 3), 503));
            // Any other 5xx retries after 120 seconds with the status in the reason. Status 0, the
            // transport failure, retries the same way.
            Assert.Equal((S.Act.Retry, "status_500", 120L), D(fresh, 500));
            Assert.Equal((S.Act.Retry, "transport", 120L), D(fresh, 0));

            // A 422 on a game a departure cut short is held for the next launch, within the bounds.
            string cut = CutEnvelope("left");
            // The held reason names the 422 detail field. The two cases below show that the hold
            // still gives way to the attempt limit and to expiry.
            Assert.Equal((S.Act.RetryNextLaunch, "cut_game_field:rounds", 0L), D(Item("e", now, 0, cut), 422, "{\"detail\":\"rounds\"}"));
            Assert.Equal((S.Act.Drop, "attempts_spent", 0L), D(Item("e", now, S.MAX_ATTEMPTS, cut), 422));
            Assert.Equal((S.Act.Drop, "expired", 0L), D(Item("e", now - S.EXPIRY_S, 0, cut), 422));
        }

        /// <summary>
        /// Builds a real budgeted envelope for a record with the given end kind, so cut detection
        /// is tested on the same text the queue would hold.
        /// </summary>
        private static string CutEnvelope(string end)
        {
            var rec = new S.Record { RoundsSelf = 3, RoundsOther = 4, End = end };
            return S.Envelope(Seat, Other, "g1", "g1_r0", S.Budget(rec.ToObj()), Sig);
        }

        [Fact]
        public void SendLimitsBackoffAndCutRecordDetection()
        {
            // The item is first seen at time 0, so the time passed in equals its age.
            var p = Item("e", 0, 0);
            // SendRefusal returns null when the item may still be sent. It may at age EXPIRY_S - 1
            // and is expired at EXPIRY_S.
            Assert.Null(S.SendRefusal(p, S.EXPIRY_S - 1));
            Assert.Equal("expired", S.SendRefusal(p, S.EXPIRY_S));
            Assert.Equal("attempts_spent", S.SendRefusal(Item("e", 0, S.MAX_ATTEMPTS), 10));
            // AfterTransmission returns a new item with the attempt counted and a not-before of
            // 500 plus the first backoff step of 120 seconds.
            var n = S.AfterTransmission(p, 500);
            Assert.Equal((0, 1, 620L), (p.Attempts, n.Attempts, n.NotBeforeUnix));   // the caller's item is untouched
            // Backoff by attempt count: 120 twice, then 240 at two and 1920 at five, capped at
            // 3600 from six on, even for very large counts.
            Assert.Equal(new long[] { 120, 120, 240, 1920, 3600, 3600 },
                new[] { 0, 1, 2, 5, 6, 1000 }.Select(S.Backoff).ToArray());

            // An envelope counts as a cut record only when its record has a known end kind. Route
            // c is not a cut route, and null is refused without throwing.
            Assert.True(S.IsCutRecord(Item("e", 0, 0, CutEnvelope("left"))));
            Assert.False(S.IsCutRecord(Item("e", 0, 0, CutEnvelope(null))));        // finished game: no end
            Assert.False(S.IsCutRecord(Item("e", 0, 0, CutEnvelope("bogus"))));     // unknown end kind is not written
            Assert.False(S.IsCutRecord(Item("c", 0, 0, CutEnvelope("left"))));
            Assert.False(S.IsCutRecord(null));
            // A card body whose record is a JSON string holding a schema, a game number and an
            // end. Route k reads it through the same check.
            string card = "{\"record\":\"{\\\"schema\\\":1,\\\"g\\\":12,\\\"end\\\":\\\"left\\\"}\"}";
            Assert.True(S.IsCutRecord(Item("k", 0, 0, card)));
            // Renaming the end key, or dropping the game number, makes the card body no longer
            // count as cut.
            Assert.False(S.IsCutCardBody(card.Replace("12,\\\"end", "12,\\\"ns")));
            Assert.False(S.IsCutCardBody(card.Replace("12", "")));
        }

        [Fact]
        public void BudgetCapsAndTrimsListsAndCountsWhatItOmits()
        {
            // One list gets 200 entries and another 10, and the first list already has an omit
            // count of 5.
            var rec = new S.Record();
            for (int i = 0; i < 200; i++) rec.BlkSent.Add(new long[] { i, 1, 2, 3 });
            for (int i = 0; i < 10; i++) rec.HitRecv.Add(new long[] { i });
            rec.Omit[0] = 5;
            var obj = rec.ToObj();
            using (var doc = JsonDocument.Parse(S.Budget(obj)))
            {
                var blk = doc.RootElement.GetProperty("blk_sent");
                // The hard cap keeps the head and adds to the omit count already there.
                Assert.Equal(S.LIST_CAP, blk.GetArrayLength());
                Assert.Equal(0, blk[0][0].GetInt64());
                Assert.Equal(5 + 40, doc.RootElement.GetProperty("omit").GetProperty("blk_sent").GetInt64());
                Assert.Equal(10, doc.RootElement.GetProperty("hit_recv").GetArrayLength());
            }
            Assert.Equal(200, ((List<long[]>)obj.Get("blk_sent")).Count);    // the caller's record is not trimmed

            // Over the byte limit the longest list loses its tail first; on a tie the earliest list.
            var even = new S.Record();
            // Two lists of equal length three, so a limit one byte below the full size forces a
            // tie.
            for (int i = 0; i < 3; i++) { even.BlkSent.Add(new long[] { 1 }); even.HitRecv.Add(new long[] { 1 }); }
            string full = S.Budget(even.ToObj());
            // One entry is enough to save the one byte. It comes off blk_sent, the earlier list,
            // whose omit count rises to 1.
            string trimmed = S.Budget(even.ToObj(), full.Length - 1);
            Assert.True(trimmed.Length <= full.Length - 1);
            using (var doc = JsonDocument.Parse(trimmed))
            {
                Assert.Equal(2, doc.RootElement.GetProperty("blk_sent").GetArrayLength());
                Assert.Equal(3, doc.RootElement.GetProperty("hit_recv").GetArrayLength());
                Assert.Equal(1, doc.RootElement.GetProperty("omit").GetProperty("blk_sent").GetInt64());
            }
            // With the 200-entry record and a 2000-byte limit, the lists shrink until the text
            // fits.
            string half = S.Budget(rec.ToObj(), 2000);
            Assert.True(half.Length <= 2000);
            // When even an empty record exceeds the limit, Budget throws InvalidOperationException
            // rather than return text over the limit.
            Assert.Throws<InvalidOperationException>(() => S.Budget(new S.Record().ToObj(), 100));
        }

        [Fact]
        public void ContractChecksRefuseBadEnvelopesAndCompatBodies()
        {
            // A budgeted empty record, which the envelope checks accept.
            string record = S.Budget(new S.Record().ToObj());
            string env = S.Envelope(Seat, Other, "g1", "g1_r12", record, Sig);
            using (var doc = JsonDocument.Parse(env))
            {
                // The envelope carries the contract number, and the record as a JSON string that
                // matches the budgeted text exactly.
                Assert.Equal(S.CONTRACT, doc.RootElement.GetProperty("contract").GetInt32());
                Assert.Equal(record, doc.RootElement.GetProperty("record").GetString());
            }
            // Envelope returns null for each broken rule: the same seat twice, a seat id of the
            // wrong length, round index 100, a round id not prefixed by its game id, a quote in
            // the game id, a non-ASCII record character, a record one byte over RECORD_MAX_BYTES
            // (exactly the maximum passes), an empty record, and a 63-character signature.
            Assert.Null(S.Envelope(Seat, Seat, "g1", "g1_r0", record, Sig));
            Assert.Null(S.Envelope("7656119800000", Other, "g1", "g1_r0", record, Sig));
            Assert.Null(S.Envelope(Seat, Other, "g1", "g1_r100", record, Sig));
            Assert.Null(S.Envelope(Seat, Other, "g1", "g2_r1", record, Sig));
            Assert.Null(S.Envelope(Seat, Other, "g\"1", "g\"1_r1", record, Sig));
            Assert.Null(S.Envelope(Seat, Other, "g1", "g1_r0", record + "\u00e9", Sig));
            Assert.Null(S.Envelope(Seat, Other, "g1", "g1_r0", new string('x', S.RECORD_MAX_BYTES + 1), Sig));
            Assert.NotNull(S.Envelope(Seat, Other, "g1", "g1_r0", new string('x', S.RECORD_MAX_BYTES), Sig));
            Assert.Null(S.Envelope(Seat, Other, "g1", "g1_r0", "", Sig));
            Assert.Null(S.Envelope(Seat, Other, "g1", "g1_r0", record, Sig.Substring(1)));

            // Of 22 names, the one containing a space and the null are dropped, the order is kept,
            // and the rest are cut to 16.
            var plugins = S.CompatPlugins(new[] { "ok.one", "bad guid", null }.Concat(Enumerable.Range(0, 20).Select(i => "p" + i)));
            Assert.Equal(16, plugins.Count);
            Assert.Equal("ok.one", plugins[0]);
            // CompatBody accepts the finding outcome and refuses pass. It also refuses a seat id
            // that is not a valid id.
            Assert.NotNull(S.CompatBody(Seat, "finding", plugins, Sig));
            Assert.Null(S.CompatBody(Seat, "pass", plugins, Sig));
            Assert.Null(S.CompatBody("abc", "not_run", plugins, Sig));

            // A false second argument means no consent, and a false first or third argument stops.
            // A false fourth argument asks for auth. With all four true it posts up to
            // COMPAT_SEND_LIMIT_MS inclusive and gives up one millisecond later.
            long lim = S.COMPAT_SEND_LIMIT_MS;
            Assert.Equal(S.SendStep.Auth, S.CompatSenderStep(true, true, true, false, lim));
            Assert.Equal(S.SendStep.Post, S.CompatSenderStep(true, true, true, true, lim));
            Assert.Equal(S.SendStep.GiveUp, S.CompatSenderStep(true, true, true, true, lim + 1));
            Assert.Equal(S.SendStep.NoConsent, S.CompatSenderStep(true, false, true, true, 0));
            Assert.Equal(S.SendStep.Stop, S.CompatSenderStep(true, true, false, true, 0));
            Assert.Equal(S.SendStep.Stop, S.CompatSenderStep(false, true, true, true, 0));
        }

        [Fact]
        public void RecordersCapWhatTheyKeepAndCombatReadFailsLive()
        {
            // An EventList keeps the first LIST_CAP entries and counts the rest in Omitted, 7
            // here.
            var list = new S.EventList();
            for (int i = 0; i < S.LIST_CAP + 7; i++) list.Add(new long[] { i });
            Assert.Equal((S.LIST_CAP, 7L), (list.Items.Count, list.Omitted));

            // A hit waits until a block whose stamp is within [-100, 900] ms of it, wrapping at int.
            var w = new S.HitWindow();
            // Offer returns false while no remembered block lies near the hit, so all four hits
            // wait as pending.
            foreach (int s in new[] { 999, 1000, 2000, 2001 }) Assert.False(w.Offer(new long[] { s }, s));
            // The block at 1100 takes the hits from 1000 (-100 relative) to 2000 (+900). It leaves
            // 999 and 2001, each one millisecond outside an edge.
            Assert.Equal(new long[] { 1000, 2000 }, w.Block(1100, 0).Select(h => h[0]));
            Assert.Equal(new long[] { 999, 2001 }, w.Pending.Select(h => h[0]));
            // A hit offered at 1150, 50 ms after the remembered block at 1100, matches at once.
            Assert.True(w.Offer(new long[] { 0 }, 1150));
            w.Clear();
            // The hit and block straddle the int wrap. The hit stamp minus the block stamp wraps
            // to +100, which is inside the window.
            w.Offer(new long[] { int.MinValue + 49 }, int.MinValue + 49);
            Assert.Single(w.Block(int.MaxValue - 50, 0));
            w.Clear();
            // Hits 100000 apart never match one another. One past PENDING_CAP drops the oldest, so
            // the first hit kept is 1.
            for (int i = 0; i < S.HitWindow.PENDING_CAP + 1; i++) w.Offer(new long[] { i }, 100000 * i);
            Assert.Equal((S.HitWindow.PENDING_CAP, 1L), (w.Pending.Count, w.Pending[0][0]));
            w.Clear();
            // RECENT_CAP + 1 blocks 10000 apart: the block at 0 is forgotten while the one at
            // 10000 is kept.
            for (int i = 0; i <= S.HitWindow.RECENT_CAP; i++) w.Block(10000 * i, 0);
            Assert.False(w.Offer(new long[] { 0 }, 50));       // the oldest block is forgotten
            Assert.True(w.Offer(new long[] { 0 }, 10050));

            var ord = new S.Ordinals();
            // Next counts calls per key from 0. After 300 more calls it saturates at 255.
            Assert.Equal(new[] { 0, 1, 2 }, Enumerable.Range(0, 3).Select(_ => ord.Next(1, 2, 3)));
            for (int i = 0; i < 300; i++) ord.Next(1, 2, 3);
            Assert.Equal(255, ord.Next(1, 2, 3));
            // KEEP - 1 new keys fill the store up to KEEP, with the first key still in it.
            for (int i = 0; i < S.Ordinals.KEEP - 1; i++) ord.Next(9, 9, i);
            ord.Next(9, 9, -1);                                  // one key past KEEP evicts the oldest
            // The evicted first key restarts at 0.
            Assert.Equal(0, ord.Next(1, 2, 3));

            // A map capped at two keys. Both Set and Admit refuse a third new key, and each
            // refusal is counted.
            var map = new S.CappedMap<int, string>(2);
            Assert.True(map.Set(1, "a") && map.Set(2, "b"));
            Assert.False(map.Set(3, "c"));
            Assert.True(map.Set(1, "a2"));                       // a known key still overwrites when full
            Assert.False(map.Admit(3));
            // TakeRefused returns the count and resets it, giving 2 and then 0.
            Assert.Equal((2, 0), (map.TakeRefused(), map.TakeRefused()));

            // When the first reader throws, the second decides. When the second throws, the answer
            // is UNKNOWN, and Live counts UNKNOWN as live, so a failed read ends up live.
            Func<bool> yes = () => true, no = () => false, boom = () => throw new InvalidOperationException();
            Assert.Equal(S.CombatRead.LIVE, S.CombatRead.Of(boom, yes));
            Assert.Equal(S.CombatRead.UNKNOWN, S.CombatRead.Of(no, boom));
            Assert.True(S.CombatRead.Live(S.CombatRead.UNKNOWN));
            Assert.False(S.CombatRead.Live(S.CombatRead.Of(no, no)));
        }

        [Fact]
        public void HitBucketsPairingAndTalliesWithTheirCaps()
        {
            // An unblocked point is bucketed without looking at the time, even a NaN one. A
            // blocked point is sorted by edges at 0.3 and 0.6 seconds, each edge going to the
            // later bucket, and a NaN time throws.
            Assert.Equal(H.BlockBucket.Never, H.Bucket(false, float.NaN));
            Assert.Equal(new[] { H.BlockBucket.Inside, H.BlockBucket.Near, H.BlockBucket.Near, H.BlockBucket.Later },
                new[] { 0.29f, 0.3f, 0.59f, 0.6f }.Select(s => H.Bucket(true, s)));
            Assert.Throws<ArgumentException>(() => H.Bucket(true, float.NaN));

            int p, d, f;
            // Within PAIR_WINDOW_S, 1.0 pairs with 1.1, 2.0 is left as a direct time and 3.0 as a
            // force time, giving one of each.
            H.Pair(new[] { 1.0f, 2.0f }, new[] { 1.1f, 3.0f }, H.PAIR_WINDOW_S, out p, out d, out f);
            Assert.Equal((1, 1, 1), (p, d, f));
            // 1.25 pairs with only one of the two direct times and leaves the other direct.
            H.Pair(new[] { 1.0f, 1.1f }, new[] { 1.25f }, H.PAIR_WINDOW_S, out p, out d, out f);
            Assert.Equal((1, 1, 0), (p, d, f));                  // each time pairs once; the edge is inclusive
            // Pair throws on unsorted or NaN times and on a NaN or negative window.
            Assert.Throws<ArgumentException>(() => H.Pair(new[] { 2f, 1f }, new float[0], 0.25f, out p, out d, out f));
            Assert.Throws<ArgumentException>(() => H.Pair(new[] { float.NaN }, new float[0], 0.25f, out p, out d, out f));
            Assert.Throws<ArgumentException>(() => H.Pair(new float[0], new float[0], float.NaN, out p, out d, out f));
            Assert.Throws<ArgumentException>(() => H.Pair(new float[0], new float[0], -1f, out p, out d, out f));

            var t = new H.PointTally();
            Assert.False(t.Any);
            // TIMES_CAP + 3 direct hits of 0.5, with the first one converted. The line below shows
            // direct=2051, so TIMES_CAP is 2048, and the 3 times past it appear as unchecked.
            for (int i = 0; i < H.TIMES_CAP + 3; i++) t.AddDirect(i, 0.5f, i == 0);
            t.AddForce(0f, 1f, true);
            var saved = CultureInfo.CurrentCulture;
            try
            {
                // Under de-DE the decimal separator would be a comma. The expected text uses
                // points, so the lines must be formatted independently of the current culture.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                string line = H.HitRecvLine(4, 2, t);
                // direct_sum is 2051 × 0.5 = 1025.50. Of the 2048 kept direct times, one pairs
                // with the force at time 0, leaving direct_no_force=2047.
                Assert.StartsWith("[HIT-RECV] point=4 from=a2 direct=2051 direct_sum=1025.50 converted=1 force=1 force_sum=1.00 force_inert=1 paired=1 direct_no_force=2047 force_no_direct=0", line);
                Assert.EndsWith(" unchecked=3", line);

                var g = new H.GameTally();
                Assert.False(g.Any);
                // A blocked ammo impact marks the tally as having data but is not added to the hit
                // set.
                g.AddImpact(7, true, true);
                Assert.True(g.Any);
                Assert.Empty(g.Hit);                                  // a blocked impact never enters the set
                // Impacts by id 7 twice and by a non-ammo id 8 once. Each id is counted once, so
                // distinct ammo and distinct other are both 1.
                g.AddImpact(7, false, true); g.AddImpact(7, false, true); g.AddImpact(8, false, false);
                Assert.Equal((3, 1, 1, 1), (g.Impacts, g.ImpactsBlocked, g.DistinctAmmo, g.DistinctOther));
                // With SpawnAmmo still 0 the hit percentage is na. With 3 spawned and 1 distinct
                // ammo hit it is 33.33.
                Assert.Contains("observed_hit_pct=na", H.ShotObsLine(1, 2, g));
                g.SpawnAmmo = 3;
                Assert.EndsWith("observed_hit_pct=33.33", H.ShotObsLine(1, 2, g));
                // PROJ_CAP more ids fill the set to PROJ_CAP, and the two that did not fit show as
                // overflow=2.
                for (int i = 0; i < H.PROJ_CAP; i++) g.AddImpact(100 + i, false, true);
                Assert.Equal(H.PROJ_CAP, g.Hit.Count);
                Assert.EndsWith(" overflow=2", H.ShotObsLine(1, 2, g));
                // Bucket counts print in the order inside, near and later, and then never under
                // the name never_blocked_point.
                g.Buckets[(int)H.BlockBucket.Near] = 5; g.Buckets[(int)H.BlockBucket.Never] = 6;
                Assert.EndsWith("inside_0.3=0 0.3_0.6=5 later=0 never_blocked_point=6", H.BlockMissLine(1, 2, g));
            }
            finally { CultureInfo.CurrentCulture = saved; }
        }

        [Fact]
        public void PointTakenAndGameDecided()
        {
            // A moved counter proves the point was taken whether or not the original ran.
            Assert.True(H.PointTaken(false, true, 1, 2, 0, 0));
            // A change in the second pair of counters is enough as well.
            Assert.True(H.PointTaken(false, true, 0, 0, 3, 4));
            // With no counter moved, the first flag alone counts as the point taken, unless the
            // second flag is also set.
            Assert.True(H.PointTaken(true, false, 0, 0, 0, 0));
            Assert.False(H.PointTaken(true, true, 0, 0, 0, 0));   // overlapped an end already under way
            Assert.False(H.PointTaken(false, false, 0, 0, 0, 0));

            Assert.False(H.GameDecided(true, false, 5, 5, 3));    // FFA reads only its own flag
            Assert.True(H.GameDecided(true, true, 0, 0, 3));
            // Outside FFA the flag is ignored, and either score reaching the target of 3 decides
            // the game. A 2 to 2 score does not.
            Assert.True(H.GameDecided(false, true, 1, 3, 3) && H.GameDecided(false, false, 4, 0, 3));
            Assert.False(H.GameDecided(false, true, 2, 2, 3));
        }
        [Fact]
        public void CardRecordBudgetKeepsEveryReferencedCardAndMarksCutGames()
        {
            // Builds the same small card game on every call, so each budgeting run starts from an
            // untrimmed record. The game has two spawned picks, one pick ended, and three applies
            // of card indices 4, 6 and 6.
            C.CardGame Game(int inc)
            {
                var g = new C.CardGame(3, 2, 2, 10, new string('d', 64), Enumerable.Range(0, 10).Select(i => "card" + i).ToArray(),
                    new int[10], null, new IList<int>[] { new[] { 1, 2 }, new[] { 3 } }) { Inc = inc };
                var f = new C.DealFacts(0, 1, 1);
                g.OpenPhase(0, 1, 0, 0, 0);
                g.Spawn(4, 1, f, 0); g.Spawn(5, 1, f, 0);
                g.EndPick(new long[] { 4, 5 }, 0, 7, 0, 0, 1, f, 0);
                g.DonePicking(0);
                foreach (int ix in new[] { 4, 6, 6 }) g.Apply(0, ix, 0, 7, C.APPLY_DONE);
                return g;
            }
            // The unlimited budget text sets the starting limit for the sweep below.
            string full = C.Budget(Game(0).Record(null, new C.Profile(), 0, 0, null));
            int trims = 0;
            // Lowers the limit one byte at a time until Budget throws, and checks the card rules
            // on every text that fits.
            for (int limit = full.Length - 1; ; limit--)
            {
                string text;
                try { text = C.Budget(Game(0).Record(null, new C.Profile(), 0, 0, null), limit); }
                catch (InvalidOperationException) { break; }
                Assert.True(text.Length <= limit);
                var r = JsonDocument.Parse(text).RootElement;
                var cards = r.GetProperty("cards").EnumerateArray().Select(c => c[0].GetInt64()).ToHashSet();
                var held = r.GetProperty("held0");
                // Card references come from both held0 streams, the second element of each ap
                // entry, and the seventh and ninth elements of each hd entry.
                var refs = held[0].EnumerateArray().Concat(held[1].EnumerateArray())
                    .Concat(r.GetProperty("ap").EnumerateArray().Select(a => a[1]))
                    .Concat(r.GetProperty("hd").EnumerateArray().SelectMany(h => h[6].EnumerateArray().Concat(h[8].EnumerateArray())));
                Assert.All(refs, ix => Assert.Contains(ix.GetInt64(), cards));     // a kept entry always resolves its card
                var omit = r.GetProperty("omit");
                // Trimming only moves entries into omit: kept plus omitted ap always adds up to 3,
                // and kept plus omitted cards always adds up to 6.
                Assert.Equal(3, r.GetProperty("ap").GetArrayLength() + omit.GetProperty("ap").GetInt64());
                Assert.Equal(6, cards.Count + omit.GetProperty("cards").GetInt64());
                if (held[0].GetArrayLength() < 2) Assert.Equal(0, held[1].GetArrayLength());   // stream 1 goes first
                if (limit == full.Length - 1)                                                  // a tie trims ap first
                    Assert.Equal((2, 3), (r.GetProperty("ap").GetArrayLength(), held[0].GetArrayLength() + held[1].GetArrayLength()));
                trims++;
            }
            // More than 20 fitting limits shows that the sweep crossed many trim steps, not just
            // one.
            Assert.True(trims > 20, "trims=" + trims);

            // With INC_FIRST the first held stream is null and only 3 cards are recorded.
            var first = JsonDocument.Parse(C.Budget(Game(C.INC_FIRST).Record(null, new C.Profile(), 0, 0, null))).RootElement;
            Assert.Equal(JsonValueKind.Null, first.GetProperty("held0")[0].ValueKind);
            Assert.Equal(3, first.GetProperty("cards").GetArrayLength());

            // The card record of a game cut short is what the queue holds for the next launch on a 422.
            string Env(string end) => C.Envelope(Seat, Other, "g1", "g1_r1", C.Budget(Game(0).Record(end, new C.Profile(), 0, 0, null)), Sig);
            // A card record with an end, on route k, counts as cut. One with no end does not.
            Assert.True(S.IsCutRecord(Item("k", 0, 0, Env("other_left"))));
            Assert.False(S.IsCutRecord(Item("k", 0, 0, Env(null))));
            // The card envelope returns null for the record text "{\t}".
            Assert.Null(C.Envelope(Seat, Other, "g1", "g1_r1", "{\t}", Sig));
        }
    }
}
