/*
 * Decides, without touching the world, when a card print offers its discard verb, whether an
 * outcome code calls for read-backs and keeps the request key, and which prints of a pack page are
 * duplicates beyond one kept copy per face. SelfTest runs every case through Check, which tallies
 * passes and failures into one SelfTestResult report. Besides direct checks, the tests replay
 * small timelines on MeReadPath, a balance read path in miniature, and on PcShardFlight,
 * PcCacheFence, PcShardTombstones and PcReadDemand, setting each rule beside a contrasting rule
 * whose expected results differ. Several helpers enumerate every order of up to five or six steps,
 * decoded from a counter's digits, and check an invariant on each.
 */
using System;
using System.Collections.Generic;
using System.Text;
using StringComparer = System.StringComparer;

namespace CompetitiveRounds
{
    /// The pure half of the PC quick mode: the rules the world-side callers
    /// consult, and a self-test that needs nothing but a build of this mod.
    internal static class PcQuickShardRules
    {
        /// The name space a dismiss arm is for: one card's print id.
        internal static string ArmSet(string printId) => "one|" + printId;

        /// Whether a print offers its discard verb. On the quick surface a
        /// print the server named gone offers nothing, and selection never
        /// hides it; the binder keeps its own rule.
        internal static bool DiscardOffered(bool quickSurface, bool discarded, bool gone, bool selecting)
        {
            // On the quick surface gone wins and selecting is ignored, so (not discarded, not
            // gone, selecting) gives true here, while the binder branch with the same flags gives
            // false. The binder branch never reads gone, which BinderUnchanged checks over all
            // eight flag combinations.
            if (quickSurface)
            {
                return !discarded && !gone;
            }
            return !discarded && !selecting;
        }

        /// A rate limit, a missing session or a not-ready answer is a
        /// decision the server made before acting: nothing to read back.
        internal static bool ReadBackAfter(string code)
            => code != null && code != "rate_limited"
            && code != "session_required" && code != "not_ready";

        /// A success ends the key; key_reused forgets it.
        internal static bool KeepKeyAfter(string code)
            => code != null && code != "key_reused";

        /// The contract per outcome: 1 delivery, plus 2 read-backs after an
        /// uncertain outcome.
        internal static int RequestsFor(string code)
            => 1 + (ReadBackAfter(code) ? 2 : 0);

        /// <summary>
        /// Returns the print ids of a pack page to discard so that each face ends with one live
        /// copy. The page comes as two parallel lists (face key, print id), liveCountByFaceKey
        /// gives how many live copies of each face the player holds in all, and livePrintIds is the
        /// set the collection read still holds. The result follows page order; ready says whether
        /// the inputs could be judged at all.
        /// </summary>
        internal static List<string> DuplicateShardIds(IList<string> pageFaceKeys, IList<string> pagePrintIds, IDictionary<string, int> liveCountByFaceKey, ICollection<string> livePrintIds, out bool ready)
        {
            List<string> result = new List<string>();
            ready = false;
            // A null input or lists of unequal length leave ready false and return the empty list,
            // so a caller can tell "nothing to discard" (ready, empty) from "cannot judge" (not
            // ready). An empty page with every input present is ready and empty.
            if (pageFaceKeys == null || pagePrintIds == null
                || pageFaceKeys.Count != pagePrintIds.Count
                || liveCountByFaceKey == null || livePrintIds == null)
            {
                return result;
            }
            ready = true;

            // Each slot keeps its face key only when both face and id are present and the print is
            // live; any other slot becomes null and both passes skip it, so it is neither counted
            // nor taken. Example: faces (null, A), ids (gone, a1), live {a1} map to (null, A).
            string[] faces = new string[pageFaceKeys.Count];
            for (int i = 0; i < pageFaceKeys.Count; i++)
            {
                faces[i] = pageFaceKeys[i] != null && pagePrintIds[i] != null && livePrintIds.Contains(pagePrintIds[i])
                    ? pageFaceKeys[i] : null;
            }

            // packCount counts the distinct live prints of each face on the page; seen
            // deduplicates by print id, so an id listed twice counts once. Faces A, A, A, B, C
            // with distinct ids give A=3, B=1, C=1.
            Dictionary<string, int> packCount = new Dictionary<string, int>(StringComparer.Ordinal);
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < faces.Length; i++)
            {
                string face = faces[i];
                if (face == null || !seen.Add(pagePrintIds[i]))
                {
                    continue;
                }
                // TryGetValue leaves n at 0 for a face not yet counted, so its first copy stores
                // 1.
                packCount.TryGetValue(face, out int n);
                packCount[face] = n + 1;
            }

            // The player keeps one copy of each face: every same-face pack
            // copy beyond the first owned one is a duplicate.
            HashSet<string> seenFace = new HashSet<string>(StringComparer.Ordinal);
            // The same seen set is cleared and reused so the second pass, like the first, visits
            // each live print id once, in page order.
            seen.Clear();
            for (int i = 0; i < faces.Length; i++)
            {
                string face = faces[i];
                if (face == null || !seen.Add(pagePrintIds[i]))
                {
                    continue;
                }
                // A face missing from liveCountByFaceKey reads as 0 live copies.
                liveCountByFaceKey.TryGetValue(face, out int liveCount);
                // toTake is how many live copies of this face exist outside the page. Example: A=3
                // held in all with page copies a1 and a2 gives packCount 2 and toTake 1.
                int toTake = liveCount - packCount[face];

                // A negative toTake means the live count is smaller than the live copies on the
                // page, so the counts do not cover this page and no copy of that face is taken. A
                // face absent from the map with copies on the page lands here.
                if (toTake < 0)
                {
                    continue;
                }
                // With toTake 0 the page holds every live copy, so the first one in page order
                // stays: seenFace.Add succeeds only on that face's first print. The &&
                // short-circuit means seenFace is only touched when toTake is 0. Example: A=3 with
                // a1, a2, a3 on the page keeps a1.
                if (toTake == 0 && seenFace.Add(face))
                {
                    continue;
                }
                // Reached when a copy outside the page survives (toTake positive), so every page
                // copy of the face is taken, or when toTake is 0 and this is not the face's first
                // page copy. Example: A=3, page a1, a2, binder a0: both a1 and a2 are taken.
                result.Add(pagePrintIds[i]);
            }
            return result;
        }

        /// The surviving duplicates count.
        internal static bool DupesOffered(bool ready, int count, int cap)
            => ready && count > 0 && count <= cap;

        /// The final set, ordered by printId ordinal.
        internal static List<string> PackDupes(IList<string> pageFaceKeys, IList<string> pagePrintIds, IList<string> colFaceKeys, IList<string> colPrintIds, PcShardTombstones gone, out bool ready)
        {
            // ready starts false so every early return below reports not ready.
            ready = false;
            // Both pairs of lists must be present and equal in length, and gone must be present;
            // TombstoneCases checks that a null collection face list gives not ready and an empty
            // list.
            if (pageFaceKeys == null || pagePrintIds == null || pageFaceKeys.Count != pagePrintIds.Count
                || colFaceKeys == null || colPrintIds == null || colFaceKeys.Count != colPrintIds.Count
                || gone == null)
            {
                return new List<string>();
            }
            // A page print named in gone maps to a null face, which DuplicateShardIds treats as
            // not live: neither counted nor taken.
            string[] mapped = new string[pageFaceKeys.Count];
            for (int i = 0; i < pageFaceKeys.Count; i++)
            {
                mapped[i] = pageFaceKeys[i] != null && !gone.Contains(pagePrintIds[i]) ? pageFaceKeys[i] : null;
            }
            // seen gathers the distinct collection ids that are neither null nor gone and doubles
            // as the live set passed below; target counts them per face. Example: collection a1,
            // a2, b1 with a2 gone gives target A=1, B=1 and live {a1, b1}.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            Dictionary<string, int> target = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < colPrintIds.Count; i++)
            {
                string id = colPrintIds[i];
                string face = colFaceKeys[i];
                // A null id or face, a gone id or a repeated id is skipped before counting, so a
                // row listed twice in the read does not raise its face's count.
                if (id == null || face == null || gone.Contains(id) || !seen.Add(id))
                {
                    continue;
                }
                target.TryGetValue(face, out int n);
                target[face] = n + 1;
            }
            // Page prints absent from seen are dropped inside DuplicateShardIds too, since seen is
            // its live set. Every input is non-null here, so ready comes back true.
            List<string> result = DuplicateShardIds(mapped, pagePrintIds, target, seen, out ready);
            // The ordinal sort makes the result independent of page position, e.g. [a3, a2]
            // becomes [a2, a3].
            result.Sort(StringComparer.Ordinal);
            return result;
        }

        /// One dismiss step is current while its identity, its run and its
        /// run serial all still hold.
        internal static bool DiscardStepCurrent(bool sameIdentity, bool runOut, int sentSerial, int runSerial)
            => sameIdentity && runOut && sentSerial == runSerial;

        /// <summary>
        /// A comparison rule for the self-test: the binder's rule applied to the quick surface,
        /// which ignores gone. Two checks show it disagrees with DiscardOffered on a selecting
        /// print and on a gone print.
        /// </summary>
        private static bool OfferedAsTheBinder(bool discarded, bool gone, bool selecting)
            => !discarded && !selecting;

        /// <summary>
        /// A comparison cost for the self-test: any non-null code costs three requests, so a rate
        /// limit costs 3 where RequestsFor gives 1, while success (null) costs 1 under both.
        /// </summary>
        private static int RequestsWithAlwaysReadBack(string code)
            => code != null ? 3 : 1;

        /// <summary>
        /// A comparison set for the self-test: every page print that has a face, with no duplicate
        /// logic. On the pack A, A, A, B, C it takes all five ids.
        /// </summary>
        private static List<string> AllLivePrints(IList<string> pageFaceKeys, IList<string> pagePrintIds)
        {
            List<string> result = new List<string>();
            for (int i = 0; i < pageFaceKeys.Count; i++)
            {
                if (pageFaceKeys[i] != null)
                {
                    result.Add(pagePrintIds[i]);
                }
            }
            return result;
        }

        /// <summary>
        /// Runs every case and returns the tally with its report. Each Check adds one PASS or FAIL
        /// line, and the group helpers called at the end add theirs to the same result. A failing
        /// case is only recorded, so the caller reads Failed.
        /// </summary>
        internal static SelfTestResult SelfTest()
        {
            SelfTestResult r = new SelfTestResult();
            // The nine DiscardOffered checks walk both surfaces; the two comparison checks among
            // them show the binder's rule would hide a selecting print and offer a gone one on the
            // quick surface.
            Check(r, "strip: a live print offers Discard", DiscardOffered(true, false, false, false), "");
            Check(r, "strip: a discarded print does not", !DiscardOffered(true, true, false, false), "");
            Check(r, "strip: a print the server named gone does not", !DiscardOffered(true, false, true, false), "");
            Check(r, "strip: the binder's Select mode does not hide it", DiscardOffered(true, false, false, true), "");
            Check(r, "control: the binder's rule WOULD hide it in Select mode", OfferedAsTheBinder(false, false, true) != DiscardOffered(true, false, false, true), "");
            Check(r, "control: the binder's rule WOULD offer a gone print", OfferedAsTheBinder(false, true, false) != DiscardOffered(true, false, true, false), "");
            Check(r, "binder: a live print offers Discard", DiscardOffered(false, false, false, false), "");
            Check(r, "binder: Select mode hides it", !DiscardOffered(false, false, false, true), "");
            Check(r, "binder: a gone print keeps it (its own refusal refreshes)", DiscardOffered(false, false, true, false), "");
            Check(r, "binder: the refused set never changes its answer, on every input", BinderUnchanged(), "");
            // ArmSet checks: distinct cards give distinct names, and the name never starts with
            // the pack| or sel| prefixes.
            Check(r, "arm: one card's set names the card", ArmSet("abc-1") == "one|abc-1", ArmSet("abc-1"));
            Check(r, "arm: two cards never share a set", ArmSet("abc-1") != ArmSet("abc-2"), "");
            Check(r, "arm: never a pack or a selection set", !ArmSet("x").StartsWith("pack|", StringComparison.Ordinal) && !ArmSet("x").StartsWith("sel|", StringComparison.Ordinal), ArmSet("x"));
            // A null code stands for success in these checks: one delivery, no read-back.
            // rate_limited, session_required and not_ready cost 1; every other code, including an
            // unknown one such as http, costs 3.
            Check(r, "success: one request, no read", RequestsFor(null) == 1 && !ReadBackAfter(null), RequestsFor(null).ToString());
            Check(r, "rate_limited: one request, no read", RequestsFor("rate_limited") == 1, RequestsFor("rate_limited").ToString());
            Check(r, "session_required: no read", !ReadBackAfter("session_required"), "");
            Check(r, "transport: read back (unknown outcome)", ReadBackAfter("transport") && RequestsFor("transport") == 3, RequestsFor("transport").ToString());
            Check(r, "given_up: read back (unknown outcome)", ReadBackAfter("given_up"), "");
            Check(r, "not_owned: read back", ReadBackAfter("not_owned"), "");
            Check(r, "key_reused: read back", ReadBackAfter("key_reused"), "");
            Check(r, "an unknown code fails toward reading back", ReadBackAfter("http"), "");
            Check(r, "control: the always-read shape costs three on a rate limit", RequestsWithAlwaysReadBack("rate_limited") == 3 && RequestsWithAlwaysReadBack("rate_limited") != RequestsFor("rate_limited"), "");
            Check(r, "control: and agrees on success", RequestsWithAlwaysReadBack(null) == RequestsFor(null), "");
            // Key checks: success and key_reused end the key, while a lost answer (transport,
            // given_up) and a rate limit keep it.
            Check(r, "key: a success ends it", !KeepKeyAfter(null), "");
            Check(r, "key: kept after a lost answer (the retry is a replay)", KeepKeyAfter("transport") && KeepKeyAfter("given_up"), "");
            Check(r, "key: kept after a rate limit", KeepKeyAfter("rate_limited"), "");
            Check(r, "key: dropped after key_reused", !KeepKeyAfter("key_reused"), "");
            // Each group helper adds its own checks to r.
            FlightCases(r);
            DupesCases(r);
            RecoveryCases(r);
            TombstoneCases(r);
            DiscardLateCases(r);
            SettingsLateCases(r);
            MeDemandCases(r);
            DanceSelectCases(r);
            return r;
        }

        /// <summary>
        /// Timeline: a read flies and is served at 100, a commit of 15 reaches the server
        /// unanswered, and a second ask comes while the read flies. With the latch the first
        /// landing caches 100 and defers the demand, and the next frame sends a read that lands
        /// 115: two reads. Without it the second ask is lost: one read, 100 stays. afterOlder and
        /// deferred are sampled between the two landings.
        /// </summary>
        private static void MeOverlap(bool latch, bool olderOk, out int afterOlder, out bool deferred, out int balance, out int sent)
        {
            MeReadPath path = new MeReadPath(latch);
            path.Ask("me");
            path.Serve();
            path.CommitUnanswered(15);
            path.Ask("me");
            path.Land(olderOk);
            afterOlder = path.Cache;
            deferred = path.Deferred != null;
            path.Frame();
            path.Land(true);
            path.Frame();
            balance = path.Cache;
            sent = path.Sent;
        }

        /// <summary>
        /// The commit reaches the server before any read, so the ask dispatches at once and its
        /// landing serves 115: one read and no demand, the same with or without the latch.
        /// </summary>
        private static void MeNoFlight(bool latch, out int balance, out int sent, out bool opened)
        {
            MeReadPath path = new MeReadPath(latch);
            path.CommitUnanswered(15);
            path.Ask("me");
            opened = path.DemandOpen;
            path.Land(true);
            path.Frame();
            balance = path.Cache;
            sent = path.Sent;
        }

        /// <summary>
        /// Like MeOverlap, but a confirmed write of 20 (server 135, cache 135, fence moved) comes
        /// before the older read lands. That read's stamp predates the write, so its landing is
        /// dropped and marked owed and its closed demand is not deferred; the next frame sends the
        /// owed read, which lands 135. Two reads, one drop.
        /// </summary>
        private static void MeFenced(out int balance, out int sent, out int drops)
        {
            MeReadPath path = new MeReadPath(true);
            path.Ask("me");
            path.Serve();
            path.CommitUnanswered(15);
            path.Ask("me");
            path.ConfirmedWrite(20);
            path.Land(true);
            path.Frame();
            path.Land(true);
            path.Frame();
            balance = path.Cache;
            sent = path.Sent;
            drops = path.Drops;
        }

        /// <summary>
        /// The demand comes either before an identity edge (both asks as old) or after it (as new)
        /// while the old identity's read still flies. Before: the edge clears the demand, the stale
        /// landing defers nothing, one read in all. After: the stale landing defers the new demand
        /// under the current generation and the frame sends it, two reads.
        /// </summary>
        private static void MeEdge(bool askedAfterEdge, out string deferredFor, out int sent)
        {
            MeReadPath path = new MeReadPath(true);
            path.Ask("old");
            if (!askedAfterEdge)
            {
                path.Ask("old");
            }
            path.Edge();
            if (askedAfterEdge)
            {
                path.Ask("new");
            }
            path.Land(true);
            deferredFor = path.Deferred;
            path.Frame();
            path.Land(true);
            path.Frame();
            sent = path.Sent;
        }

        /// <summary>
        /// The older read lands and defers the demand, then a fresh ask dispatches a read before
        /// the frame. At the frame that read is on the wire, so the deferral sends nothing; the
        /// read lands 115 and two reads are sent in all.
        /// </summary>
        private static void MeDeferredMeetsRead(out int balance, out int sent)
        {
            MeReadPath path = new MeReadPath(true);
            path.Ask("me");
            path.Serve();
            path.CommitUnanswered(15);
            path.Ask("me");
            path.Land(true);
            path.Ask("me");
            path.Frame();
            path.Land(true);
            path.Frame();
            balance = path.Cache;
            sent = path.Sent;
        }

        /// <summary>
        /// Enumerates every sequence of 1 to 6 steps over five operations, 5^length per length
        /// (19,530 in all), each order decoded from its counter as base-5 digits, lowest first.
        /// Example: order 7 at length 2 has digits 2 then 1, an unanswered commit followed by a
        /// serve.
        /// </summary>
        private static bool MeDemandOnEveryOrder(bool latch)
        {
            for (int length = 1; length <= 6; length++)
            {
                int orders = 1;
                for (int n = 0; n < length; n++)
                {
                    orders *= 5;
                }
                for (int order = 0; order < orders; order++)
                {
                    MeReadPath path = new MeReadPath(latch);
                    int code = order;
                    int asks = 0;
                    int lastAsk = -1;
                    for (int step = 0; step < length; step++, code /= 5)
                    {
                        switch (code % 5)
                        {
                            case 0:
                                path.Ask("me");
                                asks++;
                                // lastAsk keeps the clock right after the latest ask, for the
                                // freshness check below.
                                lastAsk = path.Clock;
                                break;
                            case 1:
                                path.Serve();
                                break;
                            case 2:
                                path.CommitUnanswered(1);
                                break;
                            case 3:
                                path.Land(true);
                                break;
                            default:
                                path.Frame();
                                break;
                        }
                    }
                    // Drains pending work with up to eight land-and-frame rounds, stopping once
                    // nothing flies, nothing is deferred and nothing is owed.
                    for (int k = 0; k < 8 && (path.InFlight || path.Deferred != null || path.Owed); k++)
                    {
                        path.Land(true);
                        path.Frame();
                    }
                    // The path must end quiet with the demand closed.
                    if (path.InFlight || path.Deferred != null || path.Owed || path.DemandOpen)
                    {
                        return false;
                    }
                    // Each read traces to an ask or to the demand an ask opened, so more reads
                    // than asks means an extra read.
                    if (path.Sent > asks)
                    {
                        return false;
                    }
                    // CacheAt is the serve time of the snapshot that filled the cache; it must
                    // fall after the latest ask, so the cache never ends on a snapshot the latest
                    // ask could not see.
                    if (asks > 0 && path.CacheAt <= lastAsk)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Runs the timelines above with and without the latch, then drives one PcReadDemand
        /// directly. The direct checks expect reads numbered 1, 2, ... at dispatch, a null or empty
        /// identity to open nothing, repeated asks in one flight to merge, and Clear or another
        /// generation to drop the demand.
        /// </summary>
        private static void MeDemandCases(SelfTestResult r)
        {
            MeOverlap(true, true, out int afterOlder, out bool deferred, out int balance, out int sent);
            Check(r, "me overlap: a balance read-back asked while the 30 s read flies is sent once that read lands, and the committed balance is cached", balance == 115, balance.ToString());
            Check(r, "me overlap: the older read never answers it: it lands its balance from before the commit, and a fresh read is scheduled", afterOlder == 100 && deferred, afterOlder.ToString() + " " + deferred.ToString());
            Check(r, "me overlap: two reads in all, the 30 s one and the demand's own", sent == 2, sent.ToString());
            MeOverlap(true, false, out afterOlder, out deferred, out balance, out sent);
            Check(r, "me overlap: the same when the older read fails", balance == 115 && sent == 2 && deferred, balance.ToString() + " " + sent.ToString() + " " + deferred.ToString());
            MeOverlap(false, true, out afterOlder, out deferred, out balance, out sent);
            Check(r, "control: without the latch (59fcf3f6's FetchPcMe) the read-back asked while the 30 s read flies is lost", !deferred && sent == 1, deferred.ToString() + " " + sent.ToString());
            Check(r, "control: and the balance from before the commit stays cached", balance == 100, balance.ToString());

            MeNoFlight(true, out balance, out sent, out bool opened);
            MeNoFlight(false, out int bareBalance, out int bareSent, out bool bareOpened);
            Check(r, "me demand: a read-back asked with no read on the wire is sent at once: one read, the committed balance, no demand", balance == 115 && sent == 1 && !opened, balance.ToString() + " " + sent.ToString() + " " + opened.ToString());
            Check(r, "me demand: exactly as 59fcf3f6 sent it", balance == bareBalance && sent == bareSent && opened == bareOpened, bareBalance.ToString() + " " + bareSent.ToString() + " " + bareOpened.ToString());

            MeFenced(out balance, out sent, out int drops);
            Check(r, "me demand: when the fence drops the older read, its owed read answers the demand: one more read, not two", sent == 2 && drops == 1, sent.ToString() + " " + drops.ToString());
            Check(r, "me demand: and the newest balance is cached", balance == 135, balance.ToString());

            MeEdge(false, out string deferredFor, out sent);
            Check(r, "me demand: an identity change releases a demand made before it: no read for the previous identity", deferredFor == null && sent == 1, (deferredFor ?? "(null)") + " " + sent.ToString());
            MeEdge(true, out deferredFor, out sent);
            Check(r, "me demand: a demand the new identity makes while the previous identity's read flies is sent for it once that read lands", deferredFor == "new" && sent == 2, (deferredFor ?? "(null)") + " " + sent.ToString());

            MeDeferredMeetsRead(out balance, out sent);
            Check(r, "me demand: a read sent after the older read landed answers the demand: the deferred re-read sends nothing more", sent == 2 && balance == 115, sent.ToString() + " " + balance.ToString());

            PcReadDemand demand = new PcReadDemand();
            int first = demand.Dispatched();
            int second = demand.Dispatched();
            Check(r, "me demand: reads are numbered at dispatch", first == 1 && second == 2, first.ToString() + " " + second.ToString());
            demand.Demand(null, 1, null);
            demand.Demand("", 1, null);
            Check(r, "me demand: an ask with no identity is not a demand", !demand.Open, "");
            demand.Demand("me", 1, null);
            demand.Demand("me", 1, null);
            // Landed for the read that was on the wire at the ask hands back the identity for the
            // caller to defer and closes the demand; a second Landed for the same read returns
            // null.
            Check(r, "me demand: asks while the same read flies are one demand, and the read on the wire never answers it", demand.Landed(second, 1) == "me" && !demand.Open && demand.Landed(second, 1) == null, "");
            demand.Demand("me", 1, null);
            int third = demand.Dispatched();
            // A read dispatched after the demand answers it, so Landed returns null, as there is
            // nothing to defer, and still closes it.
            Check(r, "me demand: a read dispatched after the demand answers it", demand.Landed(third, 1) == null && !demand.Open, "");
            demand.Demand("me", 1, null);
            Check(r, "me demand: a demand of another generation is dropped", demand.Landed(third, 2) == null && !demand.Open, "");
            demand.Demand("me", 2, null);
            demand.Clear();
            Check(r, "me demand: an identity change releases it", !demand.Open && demand.Landed(third, 2) == null, "");
            // The sweep must hold with the latch and fail somewhere without it, which shows it
            // reaches an order where the latch matters.
            Check(r, "me demand: on every order of up to six asks, serves, unanswered commits, landings and frames, the cache ends on a snapshot served after the latest ask, the demand closed, and never more reads than asks", MeDemandOnEveryOrder(true), "");
            Check(r, "control: without the latch some order ends on a snapshot served before the latest ask", !MeDemandOnEveryOrder(false), "");
        }

        /// <summary>
        /// A dance selection while a periodic read flies: ask, serve with an empty sku, select
        /// dance_a, then the probe asks with its callback. With retain the callback waits in the
        /// demand; the older landing caches the pre-selection answer and answers nobody, the frame
        /// sends the demand's read, and its landing (ok or failed per postOk) delivers the callback
        /// once. A later ask and landing show it is not heard again.
        /// </summary>
        private static DanceRun DanceOverlap(bool retain, bool armOnlyOnOk, bool postOk)
        {
            DanceRun run = new DanceRun { Path = new MeReadPath(true, retain), Check = new PictureCheck() };
            MeReadPath path = run.Path;
            PictureCheck check = run.Check;
            run.Probe = new SelectionProbe(path, check, armOnlyOnOk);
            path.Ask("me");
            // check.Tick after each step stands in for the per-frame picture check, so an armed
            // check runs at the first step with a cached balance.
            check.Tick(path);
            path.Serve();
            check.Tick(path);
            path.SelectDance("dance_a");
            check.Tick(path);
            run.Probe.Ask();
            check.Tick(path);
            // WaitingAtAsk is 1 when the callback was retained and 0 when it was answered at once.
            run.WaitingAtAsk = path.Waiting;
            path.Land(true);
            check.Tick(path);
            // Samples taken right after the older read lands, before the frame sends the demand's
            // read.
            run.RunsAtOlder = check.Runs;
            run.SkuAtOlder = path.CacheSku;
            run.HeardAtOlder = run.Probe.Heard;
            path.Frame();
            check.Tick(path);
            path.Land(postOk);
            check.Tick(path);
            // Sent is sampled after the demand's read landed and before the follow-up ask, which
            // raises it to 3.
            run.SentAtPost = path.Sent;
            path.Frame();
            check.Tick(path);
            path.Ask("me");
            check.Tick(path);
            path.Land(true);
            check.Tick(path);
            path.Frame();
            check.Tick(path);
            return run;
        }

        /// <summary>
        /// A selection and ask with nothing in flight: the probe's callback rides the read itself
        /// as flyCb and is delivered by its landing, with ok choosing success or failure. retain
        /// and armOnlyOnOk both false give the comparison run.
        /// </summary>
        private static DanceRun DanceNoFlight(bool retain, bool armOnlyOnOk, bool ok)
        {
            DanceRun run = new DanceRun { Path = new MeReadPath(true, retain), Check = new PictureCheck() };
            MeReadPath path = run.Path;
            PictureCheck check = run.Check;
            run.Probe = new SelectionProbe(path, check, armOnlyOnOk);
            path.SelectDance("dance_a");
            check.Tick(path);
            run.Probe.Ask();
            check.Tick(path);
            run.WaitingAtAsk = path.Waiting;
            path.Land(ok);
            check.Tick(path);
            path.Frame();
            check.Tick(path);
            return run;
        }

        /// <summary>
        /// With askedAfterEdge false the probe asks before the edge, so Edge clears its waiting
        /// callback and it is never delivered. With true, the probe is built after the edge under
        /// the new generation and asks for dance_b while the old read flies; the stale landing
        /// defers the demand, the frame sends a read for it, and that landing delivers the
        /// callback.
        /// </summary>
        private static DanceRun DanceEdge(bool askedAfterEdge)
        {
            DanceRun run = new DanceRun { Path = new MeReadPath(true, true), Check = new PictureCheck() };
            MeReadPath path = run.Path;
            PictureCheck check = run.Check;
            path.Ask("me");
            check.Tick(path);
            path.Serve();
            check.Tick(path);
            path.SelectDance("dance_a");
            check.Tick(path);
            if (!askedAfterEdge)
            {
                run.Probe = new SelectionProbe(path, check, true);
                run.Probe.Ask();
                check.Tick(path);
            }
            run.WaitingAtAsk = path.Waiting;
            path.Edge();
            check.Tick(path);
            run.WaitingAfterEdge = path.Waiting;
            if (askedAfterEdge)
            {
                path.SelectDance("dance_b");
                check.Tick(path);
                run.Probe = new SelectionProbe(path, check, true);
                run.Probe.Ask();
                check.Tick(path);
            }
            path.Land(true);
            check.Tick(path);
            path.Frame();
            check.Tick(path);
            path.Land(true);
            check.Tick(path);
            path.Frame();
            check.Tick(path);
            // A last ask and landing show that no further delivery reaches the probe.
            path.Ask("me");
            check.Tick(path);
            path.Land(true);
            check.Tick(path);
            path.Frame();
            check.Tick(path);
            return run;
        }

        /// <summary>
        /// The frame dispatches the demand's read, then a confirmed write of 20 moves the fence
        /// before it lands. Its landing is dropped and owed, so the callback still waits
        /// (HeardAtOlder 0); the next frame sends the owed read, dispatched after the ask, whose
        /// landing delivers the callback with dance_a. Three reads in all.
        /// </summary>
        private static DanceRun DanceFenced()
        {
            DanceRun run = new DanceRun { Path = new MeReadPath(true, true), Check = new PictureCheck() };
            MeReadPath path = run.Path;
            PictureCheck check = run.Check;
            run.Probe = new SelectionProbe(path, check, true);
            path.Ask("me");
            path.Serve();
            path.SelectDance("dance_a");
            check.Tick(path);
            run.Probe.Ask();
            check.Tick(path);
            path.Land(true);
            check.Tick(path);
            path.Frame();
            check.Tick(path);
            path.ConfirmedWrite(20);
            check.Tick(path);
            path.Land(true);
            check.Tick(path);
            run.HeardAtOlder = run.Probe.Heard;
            path.Frame();
            check.Tick(path);
            path.Land(true);
            check.Tick(path);
            path.Frame();
            check.Tick(path);
            return run;
        }

        /// <summary>
        /// The read sent by the second ask, after the older landing, is dispatched after the
        /// probe's ask, so its landing answers the callback and the deferred frame sends nothing.
        /// </summary>
        private static DanceRun DanceDeferredMeetsRead()
        {
            DanceRun run = new DanceRun { Path = new MeReadPath(true, true), Check = new PictureCheck() };
            MeReadPath path = run.Path;
            PictureCheck check = run.Check;
            run.Probe = new SelectionProbe(path, check, true);
            path.Ask("me");
            path.Serve();
            path.SelectDance("dance_a");
            check.Tick(path);
            run.Probe.Ask();
            check.Tick(path);
            path.Land(true);
            check.Tick(path);
            path.Ask("me");
            check.Tick(path);
            path.Frame();
            check.Tick(path);
            path.Land(true);
            check.Tick(path);
            path.Frame();
            check.Tick(path);
            return run;
        }

        /// <summary>
        /// Enumerates 6^length sequences for lengths 1 to 6 (55,986 in all) over six operations
        /// decoded as base-6 digits. After draining, the path must be quiet with no callback
        /// waiting, and every probe delivered and heard exactly once, with success, after the cache
        /// was filled later than its ask.
        /// </summary>
        private static bool DanceCallbacksOnEveryOrder(bool retain)
        {
            for (int length = 1; length <= 6; length++)
            {
                int orders = 1;
                for (int n = 0; n < length; n++)
                {
                    orders *= 6;
                }
                for (int order = 0; order < orders; order++)
                {
                    MeReadPath path = new MeReadPath(true, retain);
                    List<SelectionProbe> probes = new List<SelectionProbe>();
                    int code = order;
                    int selections = 0;
                    for (int step = 0; step < length; step++, code /= 6)
                    {
                        switch (code % 6)
                        {
                            case 0:
                                // Probes here get no picture check, so only their delivery
                                // counters are tested.
                                SelectionProbe probe = new SelectionProbe(path, null, true);
                                probes.Add(probe);
                                probe.Ask();
                                break;
                            case 1:
                                path.Serve();
                                break;
                            case 2:
                                selections++;
                                // Each selection gets its own numbered sku.
                                path.SelectDance("dance_" + selections.ToString());
                                break;
                            case 3:
                                path.Land(true);
                                break;
                            case 4:
                                path.Frame();
                                break;
                            default:
                                path.ConfirmedWrite(1);
                                break;
                        }
                    }
                    for (int k = 0; k < 8 && (path.InFlight || path.Deferred != null || path.Owed); k++)
                    {
                        path.Land(true);
                        path.Frame();
                    }
                    // Waiting must also be 0: a callback left in the demand after draining would
                    // never be heard.
                    if (path.InFlight || path.Deferred != null || path.Owed || path.DemandOpen || path.Waiting != 0)
                    {
                        return false;
                    }
                    foreach (SelectionProbe probe in probes)
                    {
                        // HeardCacheAt greater than AskAt means the cache the callback saw was
                        // filled by a serve or confirmed write after its ask.
                        if (probe.Delivered != 1 || probe.Heard != 1 || !probe.HeardOk || probe.HeardCacheAt <= probe.AskAt)
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Formats one run's probe, check and path counters for a report's got field; a null sku
        /// reads as (null), a check never run as (none).
        /// </summary>
        private static string Said(DanceRun run)
        {
            return "heard=" + run.Probe.Heard.ToString()
                + " delivered=" + run.Probe.Delivered.ToString()
                + " ok=" + run.Probe.HeardOk.ToString()
                + " sku=[" + (run.Probe.HeardSku ?? "(null)") + "]"
                + " runs=" + run.Check.Runs.ToString()
                + " ran_on=[" + (run.Check.RanOn ?? "(none)") + "]"
                + " base=" + run.Check.BaseStarts.ToString()
                + " sent=" + run.Path.Sent.ToString()
                + " waiting=" + run.Path.Waiting.ToString();
        }

        /// <summary>
        /// Runs the dance timelines with the retaining path and the comparison settings, then
        /// drives one PcReadDemand with a counting callback. Those checks expect a retained
        /// callback to outlive the closing of its demand, to be returned by Answered only for the
        /// first read dispatched after the ask and only once, and to be dropped for another
        /// generation or on Clear.
        /// </summary>
        private static void DanceSelectCases(SelfTestResult r)
        {
            DanceRun overlap = DanceOverlap(true, true, true);
            Check(r, "dance overlap: the selection's read, asked while the 30 s read flies, waits: the older read lands the pre-selection answer, unheard, and the picture check has not run", overlap.WaitingAtAsk == 1 && overlap.HeardAtOlder == 0 && overlap.RunsAtOlder == 0 && overlap.SkuAtOlder == "", overlap.WaitingAtAsk.ToString() + " " + overlap.HeardAtOlder.ToString() + " " + overlap.RunsAtOlder.ToString() + " [" + overlap.SkuAtOlder + "]");
            Check(r, "dance overlap: the callback is heard once, from the read sent after the selection, after its answer is cached", overlap.Probe.Heard == 1 && overlap.Probe.Delivered == 1 && overlap.Probe.HeardOk && overlap.Probe.HeardSku == "dance_a", Said(overlap));
            Check(r, "dance overlap: the picture check runs once, against the post-selection dance, and the base path never starts", overlap.Check.Runs == 1 && overlap.Check.RanOn == "dance_a" && overlap.Check.BaseStarts == 0, Said(overlap));
            Check(r, "dance overlap: two reads, the 30 s one and the demand's own, then the next 30 s read never hears the callback again", overlap.SentAtPost == 2 && overlap.Path.Sent == 3 && overlap.Probe.Delivered == 1 && overlap.Path.Waiting == 0, overlap.SentAtPost.ToString() + " " + Said(overlap));

            DanceRun bare = DanceOverlap(false, false, true);
            // Without retention the callback is answered at once with failure; armOnlyOnOk false
            // lets it arm the check anyway, which runs on the empty pre-selection sku and starts
            // the base path.
            Check(r, "control: cdac2efd's FetchPcMe answers the selection's read in-flight at once, so the check runs on the cache from before the selection and the base path starts", bare.Probe.Heard == 1 && !bare.Probe.HeardOk && bare.RunsAtOlder == 1 && bare.Check.RanOn == "" && bare.Check.BaseStarts == 1, Said(bare));

            DanceRun failed = DanceOverlap(true, true, false);
            Check(r, "dance overlap: when the post-selection read fails, the callback is heard once, failed, and arms no check: the base path never starts", failed.Probe.Heard == 1 && failed.Probe.Delivered == 1 && !failed.Probe.HeardOk && failed.Check.Runs == 0 && failed.Check.BaseStarts == 0, Said(failed));

            DanceRun armsOnFailure = DanceOverlap(true, false, false);
            Check(r, "control: a callback that arms the check on a failed answer (cdac2efd's MaybeSendDance) runs it on the cache from before the selection", armsOnFailure.Check.Runs == 1 && armsOnFailure.Check.RanOn == "" && armsOnFailure.Check.BaseStarts == 1, Said(armsOnFailure));

            DanceRun noFlight = DanceNoFlight(true, true, true);
            DanceRun bareNoFlight = DanceNoFlight(false, false, true);
            Check(r, "dance no overlap: the selection's read is sent at once and heard once, and the check runs against the post-selection dance", noFlight.WaitingAtAsk == 0 && noFlight.Path.Sent == 1 && noFlight.Probe.Heard == 1 && noFlight.Probe.HeardOk && noFlight.Check.Runs == 1 && noFlight.Check.RanOn == "dance_a" && noFlight.Check.BaseStarts == 0, Said(noFlight));
            Check(r, "dance no overlap: exactly as cdac2efd: the same reads, the same callback and the same check", noFlight.Path.Sent == bareNoFlight.Path.Sent && noFlight.Probe.Heard == bareNoFlight.Probe.Heard && noFlight.Probe.HeardOk == bareNoFlight.Probe.HeardOk && noFlight.Check.Runs == bareNoFlight.Check.Runs && noFlight.Check.RanOn == bareNoFlight.Check.RanOn && noFlight.Check.BaseStarts == bareNoFlight.Check.BaseStarts, Said(bareNoFlight));

            DanceRun noFlightFailed = DanceNoFlight(true, true, false);
            DanceRun bareNoFlightFailed = DanceNoFlight(false, false, false);
            Check(r, "dance no overlap: a selection whose read fails arms no check, where cdac2efd ran it on the cache from before the selection", noFlightFailed.Probe.Heard == 1 && noFlightFailed.Check.Runs == 0 && bareNoFlightFailed.Check.Runs == 1 && bareNoFlightFailed.Check.BaseStarts == 1, Said(noFlightFailed) + " | " + Said(bareNoFlightFailed));

            DanceRun edgeBefore = DanceEdge(false);
            Check(r, "dance edge: an identity or consent edge drops the waiting callback: never heard, no check, nothing left waiting", edgeBefore.WaitingAtAsk == 1 && edgeBefore.WaitingAfterEdge == 0 && edgeBefore.Probe.Delivered == 0 && edgeBefore.Check.Runs == 0 && edgeBefore.Path.Waiting == 0, edgeBefore.WaitingAtAsk.ToString() + " " + edgeBefore.WaitingAfterEdge.ToString() + " " + Said(edgeBefore));
            DanceRun edgeAfter = DanceEdge(true);
            Check(r, "dance edge: the new identity's selection, asked while the previous identity's read flies, is heard once from the read sent for it", edgeAfter.Probe.Heard == 1 && edgeAfter.Probe.Delivered == 1 && edgeAfter.Probe.HeardSku == "dance_b" && edgeAfter.Check.Runs == 1 && edgeAfter.Check.RanOn == "dance_b" && edgeAfter.Check.BaseStarts == 0, Said(edgeAfter));

            DanceRun fenced = DanceFenced();
            Check(r, "dance fenced: when the fence drops the post-selection read, the callback waits for the owed read and is heard once, after its answer", fenced.HeardAtOlder == 0 && fenced.Probe.Heard == 1 && fenced.Probe.HeardSku == "dance_a" && fenced.Check.Runs == 1 && fenced.Check.RanOn == "dance_a" && fenced.Check.BaseStarts == 0 && fenced.Path.Sent == 3, fenced.HeardAtOlder.ToString() + " " + Said(fenced));

            DanceRun meets = DanceDeferredMeetsRead();
            Check(r, "dance demand: a read sent after the older read landed, on the wire at the deferred frame, answers the callback: heard once, no third read", meets.Probe.Heard == 1 && meets.Probe.HeardSku == "dance_a" && meets.Path.Sent == 2 && meets.Check.RanOn == "dance_a" && meets.Check.BaseStarts == 0, Said(meets));

            PcReadDemand waiting = new PcReadDemand();
            int calls = 0;
            // counted only counts its calls, so calls measures deliveries.
            System.Action<bool, string> counted = (ok, s) => calls++;
            int read = waiting.Dispatched();
            waiting.Demand("me", 1, counted);
            Check(r, "waiting callback: a forced ask's callback is retained with its demand", waiting.Open && waiting.Waiting == 1, waiting.Waiting.ToString());
            string closed = waiting.Landed(read, 1);
            // Answered for the read on the wire at the ask is expected to return null: the
            // callback waits for a later read.
            List<System.Action<bool, string>> early = waiting.Answered(read, 1);
            Check(r, "waiting callback: the read on the wire at the ask never answers it, and closing the demand keeps it", closed == "me" && !waiting.Open && early == null && waiting.Waiting == 1, (closed ?? "(null)") + " " + waiting.Waiting.ToString());
            int next = waiting.Dispatched();
            List<System.Action<bool, string>> answered = waiting.Answered(next, 1);
            if (answered != null)
            {
                foreach (System.Action<bool, string> cb in answered)
                {
                    cb(true, "me");
                }
            }
            // Answering yet another dispatched read must return null, so the callback was handed
            // out once.
            List<System.Action<bool, string>> again = waiting.Answered(waiting.Dispatched(), 1);
            Check(r, "waiting callback: the first read dispatched after the ask answers it, exactly once", answered != null && answered.Count == 1 && calls == 1 && waiting.Waiting == 0 && again == null, calls.ToString() + " " + waiting.Waiting.ToString());
            waiting.Demand("me", 1, counted);
            List<System.Action<bool, string>> otherGen = waiting.Answered(waiting.Dispatched(), 2);
            Check(r, "waiting callback: a callback of another generation is dropped unheard", otherGen == null && waiting.Waiting == 0, waiting.Waiting.ToString());
            waiting.Demand("me", 2, counted);
            waiting.Demand("me", 2, counted);
            waiting.Clear();
            Check(r, "waiting callback: an identity or consent edge drops every waiting callback unheard", !waiting.Open && waiting.Waiting == 0 && waiting.Answered(waiting.Dispatched(), 2) == null, waiting.Waiting.ToString());
            waiting.Demand("me", 2, null);
            Check(r, "waiting callback: an ask without a callback waits for nothing", waiting.Open && waiting.Waiting == 0, waiting.Waiting.ToString());
            Check(r, "dance demand: on every order of up to six asks with callbacks, serves, selections, landings, frames and fence moves, each callback is heard exactly once, with a cached answer served after its ask, and none is left waiting", DanceCallbacksOnEveryOrder(true), "");
            Check(r, "control: cdac2efd's FetchPcMe hears some callback at once, before any answer newer than its ask", !DanceCallbacksOnEveryOrder(false), "");
        }

        /// <summary>
        /// Models a settings answer whose row carries a shard balance captured at 100, while a
        /// shard request moves the server to 115 and, being current, installs 115 and moves the
        /// fence. The row then applies its announce flag and revision 5 to 6; applyBalance decides
        /// whether the row's older balance overwrites the cache.
        /// </summary>
        private static void SettingsLate(bool applyBalance, out int balance, out int revision, out bool announce, out int fenceWrites)
        {
            PcCacheFence fence = new PcCacheFence();
            PcShardFlight flight = new PcShardFlight();
            int cache = 100;
            int currentRevision = 5;
            int server = 100;
            int rowRevision = 5;
            bool announced = false;
            int newRevision = rowRevision + 1;
            int rowShards = server;
            bool rowAnnounce = true;
            // The serial Begin returns is what IsCurrent tests; Admits takes that test as a
            // delegate.
            int serial = flight.Begin(1f, null, "s1", null);
            server += 15;
            if (PcShardFlight.Admits(() => flight.IsCurrent(serial)))
            {
                cache = server;
                fence.Wrote();
            }
            flight.Settle(serial, null);
            announced = rowAnnounce;
            currentRevision = newRevision;
            if (applyBalance)
            {
                cache = rowShards;
            }
            balance = cache;
            revision = currentRevision;
            announce = announced;
            fenceWrites = fence.Writes;
        }

        private static void SettingsLateCases(SelfTestResult r)
        {
            SettingsLate(false, out int balance, out int revision, out bool announce, out int writes);
            Check(r, "settings late: a settings answer landing after a newer shard balance keeps the newer balance", balance == 115, balance.ToString());
            Check(r, "settings late: and applies the settings and the revision", announce && revision == 6, announce.ToString() + " " + revision.ToString());
            Check(r, "settings late: the shard's answer installed its balance and moved the fence first", writes == 1, writes.ToString());
            SettingsLate(true, out balance, out revision, out announce, out writes);
            Check(r, "control: applying the row's shards puts the older balance back", balance == 100, balance.ToString());
            Check(r, "control: with the same settings and revision applied", announce && revision == 6, announce.ToString() + " " + revision.ToString());
        }

        /// <summary>
        /// Two discard runs: run A (serial 1) succeeds at 110 but its answer comes late. A is then
        /// retired, a fenced read caches 110, and run B (serial 3) writes 130 and moves the fence.
        /// A's late success is applied only if stepA still passes (with honourRun); bStillOut
        /// decides whether B still has a step out at that time.
        /// </summary>
        private static void DiscardLate(bool honourRun, bool bStillOut, out int balance, out int writesBefore, out int writesAfter)
        {
            PcCacheFence fence = new PcCacheFence();
            int cache = 100;
            int server = 100;
            int runSerial = 0;
            runSerial++;
            int serialA = runSerial;
            bool runOut = true;
            server += 10;
            int balanceA = server;
            // The lambda captures runOut and runSerial as variables, so it is judged against the
            // state at the late landing: serial 1 against runSerial 3 fails whatever runOut is.
            Func<bool> stepA = () => DiscardStepCurrent(true, runOut, serialA, runSerial);
            runSerial++;
            runOut = false;
            // The read is stamped and judged with no write between, so it is admitted and caches
            // 110.
            int stamp = fence.Stamp();
            int read = server;
            if (fence.Admits(stamp))
            {
                cache = read;
            }
            runSerial++;
            int serialB = runSerial;
            runOut = true;
            server += 20;
            if (PcShardFlight.Admits(() => DiscardStepCurrent(true, runOut, serialB, runSerial)))
            {
                cache = server;
                fence.Wrote();
            }
            if (!bStillOut)
            {
                runOut = false;
            }
            writesBefore = fence.Writes;
            // Without honourRun the late answer writes 110 and moves the fence again, seen as
            // writesAfter = writesBefore + 1.
            if (!honourRun || PcShardFlight.Admits(stepA))
            {
                cache = balanceA;
                fence.Wrote();
            }
            writesAfter = fence.Writes;
            balance = cache;
        }

        private static void DiscardLateCases(SelfTestResult r)
        {
            DiscardLate(true, false, out int balance, out int before, out int after);
            Check(r, "discard late: a retired run's success landing after a newer run's keeps the newer run's balance", balance == 130, balance.ToString());
            Check(r, "discard late: and leaves the answer fence where the newer run put it", after == before, before.ToString() + "->" + after.ToString());
            DiscardLate(true, true, out balance, out before, out after);
            Check(r, "discard late: the same while the newer run still has a step out", balance == 130 && after == before, balance.ToString() + " " + before.ToString() + "->" + after.ToString());
            DiscardLate(false, false, out balance, out before, out after);
            Check(r, "control: without the run's predicate the late success writes the retired run's balance", balance == 110, balance.ToString());
            Check(r, "control: and moves the fence", after == before + 1, before.ToString() + "->" + after.ToString());
            Check(r, "discard step: the current run's step is current", DiscardStepCurrent(true, true, 3, 3), "");
            Check(r, "discard step: a step of a run given up is not (the serial moved on)", !DiscardStepCurrent(true, true, 1, 3) && !DiscardStepCurrent(true, false, 1, 2), "");
            Check(r, "discard step: a step sent under another identity is not", !DiscardStepCurrent(false, true, 3, 3), "");
            Check(r, "discard step: a step of a run that has ended is not", !DiscardStepCurrent(true, false, 3, 3), "");
        }

        /// <summary>
        /// A fixed pack page for the tombstone cases: faces A, A, B with ids a1, a2, b1.
        /// </summary>
        private static readonly string[] TombFaces = { "A", "A", "B" };
        private static readonly string[] TombIds = { "a1", "a2", "b1" };

        /// <summary>
        /// Derives each held print's face from the first letter of its id, upper-cased (a2 gives
        /// A), runs PackDupes against the fixed page, and reports whether the set is offered under
        /// a cap of 40; returns the set as [..].
        /// </summary>
        private static string TombDupes(PcShardTombstones gone, string[] held, out bool offered)
        {
            List<string> faces = new List<string>();
            List<string> ids = new List<string>();
            foreach (string id in held)
            {
                ids.Add(id);
                faces.Add(id.Substring(0, 1).ToUpperInvariant());
            }
            List<string> dupes = PackDupes(TombFaces, TombIds, faces, ids, gone, out bool ready);
            offered = DupesOffered(ready, dupes.Count, 40);
            return Ids(dupes);
        }

        /// <summary>
        /// Four snapshots along one story: before any refusal, right after a2 is tombstoned, after
        /// a refresh lacking a2, and after a refresh holding a2 again. Each refresh dispatches a
        /// read token first, and reconcile decides whether its read is fed to Reconcile. Index i of
        /// dupes, offered and tomb holds snapshot i.
        /// </summary>
        private static void TombstonePath(bool reconcile, string[] dupes, bool[] offered, bool[] tomb)
        {
            PcShardTombstones tombs = new PcShardTombstones();
            string[] held = { "a1", "a2", "b1" };
            int firstRead = tombs.Dispatched();
            if (reconcile)
            {
                tombs.Reconcile(held, firstRead);
            }
            // With nothing tombstoned, page A, A, B against held a1, a2, b1 gives A=2 and toTake
            // 0, so a1 stays and [a2] is offered.
            dupes[0] = TombDupes(tombs, held, out offered[0]);
            tomb[0] = tombs.Contains("a2");
            tombs.Add("a2");
            // Once a2 is tombstoned it drops from both the page and the collection: A=1, toTake 0,
            // a1 kept, nothing taken.
            dupes[1] = TombDupes(tombs, held, out offered[1]);
            tomb[1] = tombs.Contains("a2");
            string[] traded = { "a1", "b1" };
            int tradedRead = tombs.Dispatched();
            if (reconcile)
            {
                tombs.Reconcile(traded, tradedRead);
            }
            dupes[2] = TombDupes(tombs, traded, out offered[2]);
            tomb[2] = tombs.Contains("a2");
            // This read is dispatched after the refusal and holds a2, so reconciling it is
            // expected to lift the tombstone.
            int heldRead = tombs.Dispatched();
            if (reconcile)
            {
                tombs.Reconcile(held, heldRead);
            }
            dupes[3] = TombDupes(tombs, held, out offered[3]);
            tomb[3] = tombs.Contains("a2");
        }

        /// <summary>
        /// Enumerates 3^length sequences for lengths 1 to 6 over dispatching, refusing p and
        /// landing a read that always holds p. Each read remembers the refusal count at its
        /// dispatch and reads land in dispatch order. After every step p must be out from a refusal
        /// until a read dispatched after the latest refusal lands.
        /// </summary>
        private static bool TombstoneOnEveryOrder()
        {
            for (int length = 1; length <= 6; length++)
            {
                int orders = 1;
                for (int n = 0; n < length; n++)
                {
                    orders *= 3;
                }
                for (int order = 0; order < orders; order++)
                {
                    PcShardTombstones tombs = new PcShardTombstones();
                    Queue<KeyValuePair<int, int>> flying = new Queue<KeyValuePair<int, int>>();
                    int refusals = 0;
                    int code = order;
                    bool expectedOut = false;
                    for (int step = 0; step < length; step++, code /= 3)
                    {
                        int kind = code % 3;
                        if (kind == 0)
                        {
                            flying.Enqueue(new KeyValuePair<int, int>(tombs.Dispatched(), refusals));
                        }
                        else if (kind == 1)
                        {
                            tombs.Add("p");
                            refusals++;
                            expectedOut = true;
                        }
                        else if (flying.Count > 0)
                        {
                            KeyValuePair<int, int> landed = flying.Dequeue();
                            tombs.Reconcile(new[] { "p" }, landed.Key);
                            // landed.Value equal to refusals means no refusal came after this
                            // read's dispatch, so the read lifts the tombstone.
                            if (refusals > 0 && landed.Value == refusals)
                            {
                                expectedOut = false;
                            }
                        }
                        if (tombs.Contains("p") != expectedOut)
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Runs TombstonePath with and without reconciling, then drives one PcShardTombstones
        /// through reconcile before and after a refusal, a partial lift, re-adding, Clear, and null
        /// or empty ids.
        /// </summary>
        private static void TombstoneCases(SelfTestResult r)
        {
            string[] dupes = new string[4];
            bool[] offered = new bool[4];
            bool[] tomb = new bool[4];
            TombstonePath(true, dupes, offered, tomb);
            Check(r, "tombstone path: before the refusal the pack's duplicate a2 is offered", dupes[0] == "[a2]" && offered[0] && !tomb[0], dupes[0]);
            Check(r, "tombstone path: a print the server named not_owned leaves both walks at once (the cached read still holds it)", tomb[1] && dupes[1] == "[]" && !offered[1], dupes[1]);
            Check(r, "tombstone path: a refresh that lacks the print keeps it excluded", tomb[2] && dupes[2] == "[]", dupes[2]);
            Check(r, "tombstone path: and the button state is unchanged by that refresh", offered[2] == offered[1], offered[2].ToString());
            Check(r, "tombstone path: a refresh that holds the print again lifts its tombstone", !tomb[3], tomb[3].ToString());
            Check(r, "tombstone path: the reacquired print is included", dupes[3] == "[a2]", dupes[3]);
            Check(r, "tombstone path: and the button shows, the reacquired print being the pack's only duplicate", offered[3], offered[3].ToString());
            Check(r, "tombstone path: the strip's Discard on the reacquired print is offered again", DiscardOffered(true, false, tomb[3], false), tomb[3].ToString());

            string[] bareDupes = new string[4];
            bool[] bareOffered = new bool[4];
            bool[] bareTomb = new bool[4];
            TombstonePath(false, bareDupes, bareOffered, bareTomb);
            Check(r, "control: without the reconcile (8fb4ea4b's permanent tombstone) the reacquired print stays excluded", bareTomb[3] && bareDupes[3] == "[]" && bareDupes[3] != dupes[3], bareDupes[3]);
            Check(r, "control: and the button stays hidden", !bareOffered[3] && bareOffered[3] != offered[3], bareOffered[3].ToString());

            PcShardTombstones tombs = new PcShardTombstones();
            int before = tombs.Dispatched();
            tombs.Add("a2");
            tombs.Reconcile(new[] { "a1", "a2", "b1" }, before);
            Check(r, "tombstone: a read dispatched before the refusal does not lift it, though it holds the print", tombs.Contains("a2"), "");
            int after = tombs.Dispatched();
            tombs.Reconcile(new[] { "a1", "a2", "b1" }, after);
            Check(r, "tombstone: a read dispatched after the refusal that holds the print lifts it", !tombs.Contains("a2"), "");
            tombs.Add("x");
            tombs.Add("y");
            int partial = tombs.Dispatched();
            tombs.Reconcile(new[] { "x" }, partial);
            Check(r, "tombstone: a read lifts only the prints it holds", !tombs.Contains("x") && tombs.Contains("y") && tombs.Count == 1, tombs.Count.ToString());
            tombs.Add("x");
            Check(r, "tombstone: a print named again after it was lifted is out again", tombs.Contains("x"), "");
            tombs.Clear();
            Check(r, "tombstone: an identity change clears every tombstone", tombs.Count == 0 && !tombs.Contains("y"), tombs.Count.ToString());
            tombs.Add(null);
            tombs.Add("");
            Check(r, "tombstone: no id is never a tombstone", tombs.Count == 0 && !tombs.Contains(null), tombs.Count.ToString());
            Check(r, "tombstone: on every order of up to six dispatches, refusals and landings, a print is out exactly while no read dispatched after the latest refusal has landed holding it", TombstoneOnEveryOrder(), "");
            // A null collection face list makes PackDupes return before DuplicateShardIds, leaving
            // ready false.
            List<string> missing = PackDupes(TombFaces, TombIds, null, new List<string>(), new PcShardTombstones(), out bool ready);
            Check(r, "pack dupes: a missing input is not ready and takes nothing", !ready && missing.Count == 0, Ids(missing));
        }

        /// <summary>
        /// Run A is given up, and read-backs of the balance and card list are stamped and captured
        /// then (100; a and b). Run B then discards card b and adds 40: the server reaches 140
        /// without b, and B's current answer writes both, moving the fence twice. With the fence
        /// honoured each read-back fails its stamp and is sent once more, landing 140 and [a];
        /// otherwise both overwrite with the captured values.
        /// </summary>
        private static void RecoveryRead(bool honourFence, out int balance, out bool cardRestored, out int rereads)
        {
            PcShardFlight flight = new PcShardFlight();
            PcCacheFence fence = new PcCacheFence();
            int minted = 0;
            Func<string> mint = () =>
            {
                minted++;
                return "nonce" + minted.ToString();
            };
            int cache = 100;
            int server = 100;
            List<string> cards = new List<string> { "a", "b" };
            List<string> serverCards = new List<string> { "a", "b" };
            flight.KeyFor(ArmSet("a"), mint);
            flight.Begin(0f, null, "a", null);
            // GiveUp is called past its bound after the Begin at 0; its out value is unused here.
            flight.GiveUp(26f, 25f, out _);
            int balanceStamp = fence.Stamp();
            int cardsStamp = fence.Stamp();
            int readBalance = server;
            List<string> readCards = new List<string>(serverCards);
            flight.KeyFor(ArmSet("b"), mint);
            int serialB = flight.Begin(30f, null, "b", null);
            server += 40;
            serverCards.Remove("b");
            if (PcShardFlight.Admits(() => flight.IsCurrent(serialB)))
            {
                cache = server;
                fence.Wrote();
            }
            if (flight.Settle(serialB, null))
            {
                cards.Remove("b");
                fence.Wrote();
            }
            // If the flight still counted as in flight after Settle, the sentinel -1 values make
            // the recovery checks fail instead of applying the read-backs.
            if (flight.InFlight)
            {
                balance = -1;
                cardRestored = true;
                rereads = -1;
                return;
            }
            rereads = 0;
            if (!honourFence || fence.Admits(balanceStamp))
            {
                cache = readBalance;
            }
            else
            {
                rereads++;
                // The re-read is stamped after both writes, so it is admitted and reads the
                // current server state.
                int again = fence.Stamp();
                if (fence.Admits(again))
                {
                    cache = server;
                }
            }
            if (!honourFence || fence.Admits(cardsStamp))
            {
                cards = readCards;
            }
            else
            {
                rereads++;
                int again = fence.Stamp();
                if (fence.Admits(again))
                {
                    cards = new List<string>(serverCards);
                }
            }
            balance = cache;
            cardRestored = cards.Contains("b");
        }

        /// <summary>
        /// Enumerates 3^length sequences for lengths 1 to 5 over stamp, write and land, with at
        /// most one read outstanding: a new stamp replaces it and resets wrote. A landing must be
        /// admitted exactly when no write came since its stamp, and consumes the stamp; a landing
        /// with none outstanding is skipped.
        /// </summary>
        private static bool FenceOnEveryOrder()
        {
            for (int length = 1; length <= 5; length++)
            {
                int orders = 1;
                for (int n = 0; n < length; n++)
                {
                    orders *= 3;
                }
                for (int order = 0; order < orders; order++)
                {
                    PcCacheFence fence = new PcCacheFence();
                    int code = order;
                    int stamp = -1;
                    bool wrote = false;
                    for (int step = 0; step < length; step++, code /= 3)
                    {
                        int kind = code % 3;
                        if (kind == 0)
                        {
                            stamp = fence.Stamp();
                            wrote = false;
                        }
                        else if (kind == 1)
                        {
                            fence.Wrote();
                            wrote = true;
                        }
                        else if (stamp >= 0)
                        {
                            if (fence.Admits(stamp) != !wrote)
                            {
                                return false;
                            }
                            stamp = -1;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Runs RecoveryRead with and without the fence, then checks single PcCacheFence stamps
        /// against zero, one and two writes and the full order sweep.
        /// </summary>
        private static void RecoveryCases(SelfTestResult r)
        {
            RecoveryRead(true, out int balance, out bool restored, out int rereads);
            Check(r, "recovery: a retired shard's balance read-back landing after a newer shard keeps the newer balance", balance == 140, balance.ToString());
            Check(r, "recovery: a retired shard's collection read-back landing after a newer shard keeps the newer shard's card discarded", !restored, restored.ToString());
            Check(r, "recovery: each dropped read-back is sent again once, stamped after the newer write", rereads == 2, rereads.ToString());
            RecoveryRead(false, out balance, out restored, out rereads);
            Check(r, "control: without the fence the late read-back restores the newer shard's old balance", balance == 100, balance.ToString());
            Check(r, "control: without the fence the late read-back restores the newer shard's discarded card", restored, restored.ToString());
            PcCacheFence fence = new PcCacheFence();
            int early = fence.Stamp();
            Check(r, "fence: a read with no confirmed write while it flew lands", fence.Admits(early), "");
            fence.Wrote();
            Check(r, "fence: a read dispatched before a confirmed write is dropped", !fence.Admits(early), "");
            int late = fence.Stamp();
            Check(r, "fence: a read dispatched after the write lands", fence.Admits(late), "");
            fence.Wrote();
            fence.Wrote();
            Check(r, "fence: two writes while it flew: still dropped", !fence.Admits(late), "");
            Check(r, "fence: on every order of dispatch, write and landing, a read lands exactly when no write happened in between", FenceOnEveryOrder(), "");
        }

        /// <summary>
        /// Test adapter: counts is a comma list such as "A=3,B=1" parsed into per-face live counts
        /// (an empty string gives none), and live defaults to the page's own ids, making every page
        /// print live unless a list is given.
        /// </summary>
        private static List<string> Dupes(string[] faces, string[] ids, string counts, string[] live, out bool ready)
        {
            Dictionary<string, int> countByFace = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (string pair in counts.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split('=', StringSplitOptions.None);
                countByFace[parts[0]] = int.Parse(parts[1]);
            }
            return DuplicateShardIds(faces, ids, countByFace, new HashSet<string>(live ?? ids, StringComparer.Ordinal), out ready);
        }

        /// <summary>
        /// Formats a list as [a,b] with no spaces, or (null), so expected sets compare as strings.
        /// </summary>
        private static string Ids(List<string> list)
        {
            if (list != null)
            {
                return "[" + string.Join(",", list.ToArray()) + "]";
            }
            return "(null)";
        }

        /// <summary>
        /// Table cases for DuplicateShardIds; each expected set follows from the per-face toTake
        /// rule.
        /// </summary>
        private static void DupesCases(SelfTestResult r)
        {
            string[] faces = { "A", "A", "A", "B", "C" };
            string[] ids = { "a1", "a2", "a3", "b1", "c1" };
            // A=3 with three A copies on the page gives toTake 0: a1 stays, a2 and a3 go; B and C
            // each have one copy and toTake 0, so they stay.
            List<string> dupes = Dupes(faces, ids, "A=3,B=1,C=1", null, out bool ready);
            Check(r, "dupes: a pack of A, A, A, B, C (C the last copy) yields exactly the two later A prints", ready && Ids(dupes) == "[a2,a3]", Ids(dupes));
            Check(r, "dupes: never B, never C", !dupes.Contains("b1") && !dupes.Contains("c1"), Ids(dupes));
            List<string> all = AllLivePrints(faces, ids);
            Check(r, "control: the all-prints set (Shard pack's) takes all five, B and C included", all.Count == 5 && all.Contains("b1") && all.Contains("c1") && Ids(all) != Ids(dupes), Ids(all));
            // Five faces with one live copy each give packCount 1 and toTake 0 for every face, so
            // each first copy stays and nothing is taken.
            dupes = Dupes(new[] { "A", "B", "C", "D", "E" }, new[] { "a", "b", "c", "d", "e" }, "A=1,B=1,C=1,D=1,E=1", null, out ready);
            Check(r, "dupes: five faces, one live copy each: nothing", ready && dupes.Count == 0, Ids(dupes));
            // A=3 with two page copies leaves toTake 1 for the binder's a0, so both page copies
            // are taken.
            dupes = Dupes(new[] { "A", "A" }, new[] { "a1", "a2" }, "A=3", new[] { "a1", "a2", "a0" }, out ready);
            Check(r, "dupes: a face the binder already holds has both pack copies taken (the binder's survives)", ready && Ids(dupes) == "[a1,a2]", Ids(dupes));
            // a2 is not live and maps to null; packCount A=1 equals A=1, so a1 stays.
            dupes = Dupes(new[] { "A", "A", "B" }, new[] { "a1", "a2", "b1" }, "A=1,B=1", new[] { "a1", "b1" }, out ready);
            Check(r, "dupes: a pack print absent from the collection read is not the player's: ready, neither taken nor counted", ready && dupes.Count == 0, Ids(dupes));
            dupes = Dupes(new[] { "A", "A", "B" }, new[] { "a1", "a2", "b1" }, "A=2,B=1", null, out ready);
            Check(r, "dupes: a collection read holding every pack print: ready", ready && Ids(dupes) == "[a2]", Ids(dupes));
            // Face keys compare ordinally as whole strings, so A|foil and A|plain are separate
            // faces with one copy each.
            dupes = Dupes(new[] { "A|foil", "A|plain" }, new[] { "f", "p" }, "A|foil=1,A|plain=1", null, out ready);
            Check(r, "dupes: a foil and a plain copy are different faces: nothing", ready && dupes.Count == 0, Ids(dupes));
            // A null face slot maps to null whatever its id, so gone is neither counted nor taken.
            dupes = Dupes(new[] { null, "A" }, new[] { "gone", "a1" }, "A=1", new[] { "a1" }, out ready);
            Check(r, "dupes: a print not live (discarded or gone) is neither taken nor counted", ready && dupes.Count == 0, Ids(dupes));
            dupes = Dupes(new[] { "A", "A" }, new[] { "a1", "a2" }, "A=2", null, out ready);
            Check(r, "dupes: the first copy in display order survives", ready && Ids(dupes) == "[a2]", Ids(dupes));
            dupes = Dupes(new string[0], new string[0], "", null, out ready);
            Check(r, "dupes: an empty pack: ready, nothing", ready && dupes != null && dupes.Count == 0, Ids(dupes));
            // A null live-count map alone makes the call not ready.
            dupes = DuplicateShardIds(faces, ids, null, new HashSet<string>(ids), out ready);
            Check(r, "dupes: a missing input is not ready and takes nothing", !ready && dupes.Count == 0, Ids(dupes));
            Check(r, "dupes: on every pack of up to five A/B prints over every binder count, each face keeps a live copy", EveryFaceKeepsOne(), "");
            OwnershipCases(r);
        }

        /// <summary>
        /// Comparison readiness: ready only if every page print with a face is in the live set. On
        /// the traded-away ownership case it returns false, hiding a button the main rule offers.
        /// </summary>
        private static bool ReadyOnlyWhenAllLive(IList<string> pageFaceKeys, IList<string> pagePrintIds, ICollection<string> livePrintIds)
        {
            for (int i = 0; i < pageFaceKeys.Count; i++)
            {
                if (pageFaceKeys[i] != null && (pagePrintIds[i] == null || !livePrintIds.Contains(pagePrintIds[i])))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Cases with prints traded away before the collection read, plus the offer cap of 40.
        /// </summary>
        private static void OwnershipCases(SelfTestResult r)
        {
            string[] faces = { "A", "A", "A", "B" };
            string[] ids = { "a1", "a2", "a3", "b1" };
            string[] live = { "a1", "a3", "b1" };
            // a2 is traded away, so it is not live and not counted: packCount A=2 (a1, a3) equals
            // A=2, toTake 0, a1 stays and a3 is taken.
            List<string> dupes = Dupes(faces, ids, "A=2,B=1", live, out bool ready);
            Check(r, "ownership: a traded-away pack print with other owned duplicates: ready, the other duplicate taken", ready && Ids(dupes) == "[a3]", Ids(dupes));
            Check(r, "ownership: the traded-away print is never in the set", !dupes.Contains("a2"), Ids(dupes));
            Check(r, "ownership: and the button shows", DupesOffered(ready, dupes.Count, 40), "");
            bool allLiveReady = ReadyOnlyWhenAllLive(faces, ids, new HashSet<string>(live, StringComparer.Ordinal));
            Check(r, "control: fix pass 1's readiness is not ready there, so its button stays hidden", !allLiveReady && !DupesOffered(allLiveReady, allLiveReady ? dupes.Count : 0, 40), allLiveReady.ToString());
            // With a2 held again A=3 counts all three page copies, toTake 0, so a1 stays and a2,
            // a3 are taken.
            dupes = Dupes(faces, ids, "A=3,B=1", new[] { "a1", "a2", "a3", "b1" }, out ready);
            Check(r, "ownership: a reacquired print is included", ready && Ids(dupes) == "[a2,a3]", Ids(dupes));
            dupes = Dupes(new[] { "A", "A", "B" }, new[] { "a1", "a2", "b1" }, "A=1,B=1", new[] { "a1", "b1" }, out ready);
            Check(r, "ownership: no owned duplicates: nothing, and the button is hidden", ready && dupes.Count == 0 && !DupesOffered(ready, dupes.Count, 40), Ids(dupes));
            // Neither page print is live, so both map to null and a0's count of 1 is never
            // compared.
            dupes = Dupes(new[] { "A", "A" }, new[] { "a1", "a2" }, "A=1", new[] { "a0" }, out ready);
            Check(r, "ownership: a collection read from before the pack takes nothing (no pack print is counted)", ready && dupes.Count == 0, Ids(dupes));
            Check(r, "offered: not ready hides it", !DupesOffered(false, 3, 40), "");
            Check(r, "offered: over one batch hides it", !DupesOffered(true, 41, 40) && DupesOffered(true, 40, 40), "");
            Check(r, "ownership: on every pack of up to five A/B prints with any of them traded away, over every binder count, no traded print is taken and each owned face keeps exactly one copy", EveryOwnedFaceKeepsOne(), "");
        }

        /// <summary>
        /// Sweeps every page of 1 to 5 prints, each A or B (faceBits) and each kept or traded away
        /// (tradedBits), with 0 or 1 extra binder copy per face (xA, xB). counts adds the binder
        /// copy and each kept page copy, matching the live set exactly. Each result must be ready,
        /// hold only live ids, and leave every held face with exactly one copy.
        /// </summary>
        private static bool EveryOwnedFaceKeepsOne()
        {
            for (int length = 1; length <= 5; length++)
            {
                for (int faceBits = 0; faceBits < 1 << length; faceBits++)
                {
                    for (int tradedBits = 0; tradedBits < 1 << length; tradedBits++)
                    {
                        for (int heldA = 0; heldA <= 1; heldA++)
                        {
                            for (int heldB = 0; heldB <= 1; heldB++)
                            {
                                List<string> faces = new List<string>();
                                List<string> ids = new List<string>();
                                HashSet<string> live = new HashSet<string>(StringComparer.Ordinal);
                                // The map starts at the binder copy count, and the loop below adds
                                // one per kept page copy.
                                Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.Ordinal) { { "A", heldA }, { "B", heldB } };
                                if (heldA == 1)
                                {
                                    live.Add("xA");
                                }
                                if (heldB == 1)
                                {
                                    live.Add("xB");
                                }
                                for (int i = 0; i < length; i++)
                                {
                                    string face = ((faceBits >> i) & 1) == 1 ? "B" : "A";
                                    faces.Add(face);
                                    ids.Add(face + i.ToString());
                                    if (((tradedBits >> i) & 1) == 0)
                                    {
                                        live.Add(face + i.ToString());
                                        counts[face]++;
                                    }
                                }
                                List<string> dupes = DuplicateShardIds(faces, ids, counts, live, out bool ready);
                                if (!ready)
                                {
                                    return false;
                                }
                                foreach (string id in dupes)
                                {
                                    if (!live.Contains(id))
                                    {
                                        return false;
                                    }
                                }
                                foreach (string face in new[] { "A", "B" })
                                {
                                    int taken = 0;
                                    foreach (string id in dupes)
                                    {
                                        // Taken ids are counted per face by their leading letter;
                                        // binder ids start with x and never count.
                                        if (id.StartsWith(face, StringComparison.Ordinal))
                                        {
                                            taken++;
                                        }
                                    }
                                    // counts minus taken is the copies left; a face with no live
                                    // copy is not checked.
                                    if (counts[face] > 0 && counts[face] - taken != 1)
                                    {
                                        return false;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The same sweep with nothing traded: every page print is live and counted.
        /// </summary>
        private static bool EveryFaceKeepsOne()
        {
            for (int length = 1; length <= 5; length++)
            {
                for (int faceBits = 0; faceBits < 1 << length; faceBits++)
                {
                    for (int heldA = 0; heldA <= 1; heldA++)
                    {
                        for (int heldB = 0; heldB <= 1; heldB++)
                        {
                            List<string> faces = new List<string>();
                            List<string> ids = new List<string>();
                            HashSet<string> live = new HashSet<string>(StringComparer.Ordinal);
                            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.Ordinal) { { "A", heldA }, { "B", heldB } };
                            for (int i = 0; i < length; i++)
                            {
                                string face = ((faceBits >> i) & 1) == 1 ? "B" : "A";
                                faces.Add(face);
                                ids.Add(face + i.ToString());
                                live.Add(face + i.ToString());
                                counts[face]++;
                            }
                            List<string> dupes = DuplicateShardIds(faces, ids, counts, live, out bool ready);
                            if (!ready)
                            {
                                return false;
                            }
                            foreach (string face in new[] { "A", "B" })
                            {
                                int taken = 0;
                                foreach (string id in dupes)
                                {
                                    if (id.StartsWith(face, StringComparison.Ordinal))
                                    {
                                        taken++;
                                    }
                                }
                                if (counts[face] > 0 && counts[face] - taken != 1)
                                {
                                    return false;
                                }
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Request A is begun and given up, then B is keyed and begun, and A's answer arrives late.
        /// honourSerial gates the balance write of 250 on A's serial and settles by serial;
        /// otherwise the write goes through and SettleIgnoringSerial settles whatever flies. The
        /// outputs say whether B's latch, B's key and the balance 100 survived.
        /// </summary>
        private static void LateAnswer(bool honourSerial, out bool settled, out bool latchKept, out bool keyKept, out bool balanceKept)
        {
            PcShardFlight flight = new PcShardFlight();
            int minted = 0;
            // mint counts its calls and returns a new string each time, so a test can tell whether
            // KeyFor minted or reused a key.
            Func<string> mint = () =>
            {
                minted++;
                return "nonce" + minted.ToString();
            };
            int cache = 100;
            flight.KeyFor(ArmSet("A"), mint);
            int serialA = flight.Begin(0f, null, "A", null);
            flight.GiveUp(26f, 25f, out _);
            string keyB = flight.KeyFor(ArmSet("B"), mint);
            int serialB = flight.Begin(30f, null, "B", null);
            Func<bool> currentA = () => flight.IsCurrent(serialA);
            if (!honourSerial || PcShardFlight.Admits(currentA))
            {
                cache = 250;
            }
            settled = honourSerial ? flight.Settle(serialA, null) : flight.SettleIgnoringSerial(true, null);
            latchKept = flight.InFlight && flight.QuickId == "B" && flight.Serial == serialB;
            keyKept = flight.QuickKey == keyB && flight.QuickKeyFor == ArmSet("B");
            balanceKept = cache == 100;
        }

        /// <summary>
        /// Runs LateAnswer both ways, then drives single PcShardFlight instances through key reuse,
        /// give-up bounds, late and repeated settles, strip and pack keys, and Reset.
        /// </summary>
        private static void FlightCases(SelfTestResult r)
        {
            LateAnswer(true, out bool settled, out bool latchKept, out bool keyKept, out bool balanceKept);
            Check(r, "late answer: a retired generation settles nothing", !settled, settled.ToString());
            Check(r, "late answer: the newer request's latch is unchanged", latchKept, latchKept.ToString());
            Check(r, "late answer: the newer request's nonce is unchanged", keyKept, keyKept.ToString());
            Check(r, "late answer: the cached balance is unchanged", balanceKept, balanceKept.ToString());
            LateAnswer(false, out settled, out latchKept, out keyKept, out balanceKept);
            Check(r, "control: without the generation the late answer clears the newer latch", !latchKept, latchKept.ToString());
            Check(r, "control: without the generation the late answer drops the newer nonce", !keyKept, keyKept.ToString());
            Check(r, "control: without the generation the late answer overwrites the balance", !balanceKept, balanceKept.ToString());

            PcShardFlight flight = new PcShardFlight();
            int minted = 0;
            Func<string> mint = () =>
            {
                minted++;
                return "n" + minted.ToString();
            };
            string firstKey = flight.KeyFor(ArmSet("A"), mint);
            string secondKey = flight.KeyFor(ArmSet("A"), mint);
            Check(r, "key: the same card keeps its nonce until an answer", firstKey == secondKey && minted == 1, firstKey + "/" + secondKey);
            int packSerial = flight.Begin(0f, "P", null, null);
            bool readBack;
            // The test expects GiveUp(25, 25) to refuse and GiveUp(25.5, 25) to release the
            // flight, retire its serial and report no read-back for it.
            Check(r, "give-up: not before its bound", !flight.GiveUp(25f, 25f, out readBack) && flight.IsCurrent(packSerial), "");
            Check(r, "give-up: past its bound it releases the latch and retires the generation", flight.GiveUp(25.5f, 25f, out readBack) && !readBack && !flight.InFlight && !flight.IsCurrent(packSerial) && flight.PackId == null, "");
            int selectionSerial = flight.Begin(30f, null, null, null);
            Check(r, "late pack answer after a newer selection: nothing settles, the selection stays in flight", !flight.Settle(packSerial, "transport") && flight.IsCurrent(selectionSerial) && flight.PackId == null, "");
            Check(r, "the current answer settles once", flight.Settle(selectionSerial, null) && !flight.InFlight, "");
            Check(r, "the same answer delivered twice settles nothing the second time", !flight.Settle(selectionSerial, null), "");

            PcShardFlight strip = new PcShardFlight();
            string stripKey = strip.KeyFor(ArmSet("C"), mint);
            int stripSerial = strip.Begin(0f, null, "C", null);
            // These checks expect settling to follow KeepKeyAfter: transport keeps the key, while
            // success and key_reused end it.
            Check(r, "a current strip refusal keeps the card's nonce (the retry is a replay)", strip.Settle(stripSerial, "transport") && strip.QuickKey == stripKey, strip.QuickKey);
            stripSerial = strip.Begin(1f, null, "C", null);
            Check(r, "a current strip success ends the card's nonce", strip.Settle(stripSerial, null) && strip.QuickKey == null && strip.QuickKeyFor == null, strip.QuickKey);
            strip.KeyFor(ArmSet("C"), mint);
            stripSerial = strip.Begin(2f, null, "C", null);
            Check(r, "a current key_reused drops the card's nonce", strip.Settle(stripSerial, "key_reused") && strip.QuickKey == null, strip.QuickKey);
            strip.KeyFor(ArmSet("C"), mint);
            stripSerial = strip.Begin(3f, null, "C", null);
            strip.Reset();
            Check(r, "an identity reset retires the flight and its nonce", !strip.IsCurrent(stripSerial) && !strip.Settle(stripSerial, null) && !strip.InFlight && strip.QuickKey == null, "");
            Check(r, "the cache write fails closed without a generation check", !PcShardFlight.Admits(null), "");

            PcShardFlight pack = new PcShardFlight();
            string packKey = pack.KeyFor("dupes|P|a2,a3", mint);
            pack.Begin(0f, null, null, "P");
            bool packReadBack;
            // Unlike the pack give-up above, a given-up dupes request is expected to report a
            // read-back and keep its key.
            Check(r, "a Shard dupes given up is read back and keeps its nonce", pack.GiveUp(26f, 25f, out packReadBack) && packReadBack && pack.QuickKey == packKey && pack.DupesOf == null, pack.QuickKey);
            int dupesSerial = pack.Begin(30f, null, null, "P");
            Check(r, "a Shard dupes success ends its nonce", pack.Settle(dupesSerial, null) && pack.QuickKey == null && pack.DupesOf == null, pack.QuickKey);
        }

        /// <summary>
        /// Checks all eight flag combinations on the binder surface: putting false in place of gone
        /// never changes the answer.
        /// </summary>
        private static bool BinderUnchanged()
        {
            foreach (bool discarded in new[] { false, true })
            {
                foreach (bool gone in new[] { false, true })
                {
                    foreach (bool selecting in new[] { false, true })
                    {
                        if (DiscardOffered(false, discarded, gone, selecting) != DiscardOffered(false, discarded, false, selecting))
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Tallies one case and appends "PASS | case=... | got=..." and a newline; got is the
        /// observed value shown for diagnosis, (null) when null.
        /// </summary>
        private static void Check(SelfTestResult r, string name, bool ok, string got)
        {
            if (ok)
            {
                r.Passed++;
            }
            else
            {
                r.Failed++;
            }
            r.Report.Append(ok ? "PASS" : "FAIL").Append(" | case=").Append(name).Append(" | got=").Append(got ?? "(null)").Append('\n');
        }

        /// <summary>
        /// Pass and fail counts with the report lines Check accumulates.
        /// </summary>
        internal sealed class SelfTestResult
        {
            internal int Passed;
            internal int Failed;
            internal readonly StringBuilder Report = new StringBuilder();
        }

        /// The balance read path in miniature: the last balance and its
        /// snapshot, one flight, a demand that stays open across the
        /// flight, the flight's own generation, and a fence stamp per
        /// dispatch.
        private sealed class MeReadPath
        {
            private readonly PcCacheFence fence = new PcCacheFence();
            private readonly bool latch;
            private readonly bool retain;

            /// <summary>
            /// The one-argument form ties retain to latch: callbacks are retained exactly when asks
            /// are latched.
            /// </summary>
            internal MeReadPath(bool latch) : this(latch, latch)
            {
            }

            internal MeReadPath(bool latch, bool retain)
            {
                this.latch = latch;
                this.retain = retain;
            }

            /// <summary>
            /// Server is the balance on the server and Cache the balance the client holds; both
            /// start at 100.
            /// </summary>
            internal int Server = 100;
            internal int Cache = 100;
            /// <summary>
            /// CacheAt is the Clock of the serve or write that last filled Cache, read by the
            /// freshness checks.
            /// </summary>
            internal int CacheAt;
            /// <summary>
            /// Clock advances by one on every operation, so each ask, serve and write gets its own
            /// time.
            /// </summary>
            internal int Clock;
            /// <summary>
            /// Sent counts dispatched reads; Drops counts landings the fence discarded.
            /// </summary>
            internal int Sent, Drops;
            internal int Gen = 1;          // the name space asking; bumps on identity/consent edges
            internal bool HasCache = true; // false after the edge
            internal bool InFlight;
            internal bool Owed;            // the fence dropped its landing, with the latch
            internal string Deferred;      // the demand a landing left for the next frame
            private readonly PcReadDemand demand = new PcReadDemand();
            private int deferredGen;
            private int flyRead, flyStamp;  // the read's token and its fence stamp, at dispatch
            private int flyGen;             // the name space the read asked under
            private int snap, snapAt;       // Server as the serve saw it, and when
            /// <summary>
            /// Whether the current flight has taken its snapshot; reset at each dispatch.
            /// </summary>
            private bool served;
            private System.Action<bool, string> flyCb, owedCb; // the asking caller's callback
            internal string ServerSku = "", CacheSku = "";
            private string snapSku = "";

            internal bool DemandOpen => demand.Open;
            internal int Waiting => demand.Waiting;

            internal void Ask(string who) => Ask(who, null);

            /// One read in flight at a time; an ask while one flies becomes
            /// a demand (with the latch), its callback retained (with
            /// retain) or answered at once.
            internal void Ask(string who, System.Action<bool, string> cb)
            {
                // The clock moves even when the ask becomes a demand, so every ask has its own
                // time.
                Clock++;
                if (InFlight)
                {
                    // Latch with retain: the callback waits inside the demand for a later read.
                    // Latch alone: the demand is recorded but the callback is answered at once
                    // with failure. Without the latch the ask only answers its callback, if any.
                    if (latch && retain)
                    {
                        demand.Demand(who, Gen, cb);
                        return;
                    }
                    if (latch)
                    {
                        demand.Demand(who, Gen, null);
                    }
                    if (cb != null)
                    {
                        cb(false, "in-flight");
                    }
                    return;
                }
                InFlight = true;
                served = false;
                Sent++;
                flyGen = Gen;
                // The fence stamp and the demand's dispatch number are both taken at dispatch, so
                // a later write or demand can tell this read is older.
                flyStamp = fence.Stamp();
                flyRead = demand.Dispatched();
                flyCb = cb;
            }

            /// The server takes its snapshot for the read in flight.
            internal void Serve()
            {
                Clock++;
                // Only the first Serve of a flight counts; with nothing in flight only the clock
                // moves.
                if (InFlight && !served)
                {
                    served = true;
                    snap = Server;
                    snapSku = ServerSku;
                    snapAt = Clock;
                }
            }

            /// <summary>
            /// A change that reaches the server with no answer to the client: cache and fence stay
            /// put, so only a later read can see it.
            /// </summary>
            internal void CommitUnanswered(int delta)
            {
                Clock++;
                Server += delta;
            }

            internal void SelectDance(string sku)
            {
                Clock++;
                ServerSku = sku ?? "";
            }

            /// <summary>
            /// A write whose answer the client applied: the cache takes the new balance at once and
            /// the fence moves, so any read stamped earlier is refused when it lands.
            /// </summary>
            internal void ConfirmedWrite(int delta)
            {
                Clock++;
                Server += delta;
                Cache = Server;
                CacheAt = Clock;
                fence.Wrote();
            }

            internal void Land(bool ok)
            {
                // A landing with nothing in flight changes nothing, which lets the sweeps land
                // freely.
                if (!InFlight)
                {
                    return;
                }
                // A read never served explicitly is served at landing, so its snapshot is the
                // server as it is now.
                if (!served)
                {
                    Serve();
                }
                Clock++;
                InFlight = false;
                System.Action<bool, string> done = flyCb;
                flyCb = null;
                // The demand is closed before any branch; Landed returns the waiting identity only
                // when this read was on the wire at the ask, for deferral to the next frame.
                string closed = demand.Landed(flyRead, Gen);
                // A read sent under an earlier generation never touches the cache: its direct
                // callback hears stale-identity, and retained callbacks keep waiting for a read of
                // the current generation.
                if (flyGen != Gen)
                {
                    Defer(closed);
                    if (done != null)
                    {
                        done(false, "stale-identity");
                    }
                    return;
                }
                // A successful read stamped before a confirmed write is dropped. The closed demand
                // is not deferred: the owed read sent at the next frame is dispatched after every
                // waiting ask and answers them, and the direct callback joins owedCb to ride it. A
                // failed landing skips this, as it writes nothing.
                if (ok && !fence.Admits(flyStamp))
                {
                    Owed = true;
                    Drops++;
                    if (done != null)
                    {
                        owedCb += done;
                    }
                    return;
                }
                Defer(closed);
                if (ok)
                {
                    // Cache, CacheAt and CacheSku move together from one snapshot, so a callback
                    // reading them sees one answer.
                    Cache = snap;
                    CacheAt = snapAt;
                    CacheSku = snapSku;
                    HasCache = true;
                }
                string resp = ok ? "me" : "failed";
                // The direct callback runs after the cache update and before the retained ones,
                // which hear the same result.
                if (done != null)
                {
                    done(ok, resp);
                }
                // Without retain no callback was kept in the demand, so there is nothing more to
                // answer.
                if (!retain)
                {
                    return;
                }
                // Answered hands back the callbacks asked before this read was dispatched, under
                // this generation.
                List<System.Action<bool, string>> asking = demand.Answered(flyRead, Gen);
                if (asking != null)
                {
                    foreach (System.Action<bool, string> cb in asking)
                    {
                        cb(ok, resp);
                    }
                }
            }

            /// <summary>
            /// Records the identity with the current generation; a null identity leaves an earlier
            /// deferral in place.
            /// </summary>
            private void Defer(string who)
            {
                if (who != null)
                {
                    Deferred = who;
                    deferredGen = Gen;
                }
            }

            /// The next frame: a deferred demand becomes one read, then an
            /// owed read carries the callbacks its dropped landing held.
            internal void Frame()
            {
                Clock++;
                if (Deferred != null)
                {
                    string who = Deferred;
                    Deferred = null;
                    // The deferral is dropped without a read when the generation changed since, or
                    // when a read is already flying: that read was dispatched after the demand and
                    // answers it.
                    if (deferredGen == Gen && !InFlight)
                    {
                        Ask(who);
                    }
                }
                // The owed read goes out after any deferred one; if the deferred read just took
                // the wire, Owed stays set for a later frame.
                if (Owed && !InFlight)
                {
                    Owed = false;
                    System.Action<bool, string> serve = owedCb;
                    owedCb = null;
                    // Dispatched after the drop, it answers every callback still waiting in the
                    // demand, and owedCb rides along as its direct callback.
                    Ask("me", serve);
                }
            }

            /// An identity edge: a new generation, the demand and the owed
            /// read released, and the cache cleared.
            internal void Edge()
            {
                Clock++;
                Gen++;
                demand.Clear();
                Owed = false;
                owedCb = null;
                // HasCache false holds the picture check until a read of the new generation lands.
                Cache = 0; CacheAt = Clock; HasCache = false;
                CacheSku = "";
            }
        }

        /// The picture check in miniature: armed by a selection's answer,
        /// runs once against the cached sku when a balance is cached.
        private sealed class PictureCheck
        {
            internal bool Pending;
            internal int Runs;
            internal int BaseStarts;
            internal string RanOn; // the cached sku the check evaluated at
            internal void Arm() { Pending = true; }
            /// <summary>
            /// Runs the armed check at most once per arming and only while a balance is cached; an
            /// empty sku counts as starting the base path.
            /// </summary>
            internal void Tick(MeReadPath m)
            {
                if (!Pending || !m.HasCache)
                {
                    return;
                }
                Pending = false;
                Runs++;
                RanOn = m.CacheSku ?? "";
                if (RanOn.Length == 0)
                {
                    BaseStarts++;
                }
            }
        }

        private sealed class SelectionProbe
        {
            private readonly MeReadPath m;
            private readonly PictureCheck check;
            private readonly bool armOnlyOnOk;
            private readonly int gen;        // the name space the callback asked under
            internal int Delivered;          // times the callback ran
            internal int Heard;              // deliveries under the same name space
            internal int AskAt;
            internal bool HeardOk;
            internal string HeardSku;
            internal int HeardCacheAt = -1;

            internal SelectionProbe(MeReadPath m, PictureCheck check, bool armOnlyOnOk)
            {
                this.m = m;
                this.check = check;
                this.armOnlyOnOk = armOnlyOnOk;
                // The generation is fixed at construction, so a probe built before an edge ignores
                // deliveries made after it.
                gen = m.Gen;
            }

            /// One select event: ask the balance and settle on the answer.
            internal void Ask()
            {
                m.Ask("me", On);
                // AskAt is read after m.Ask, whose clock step makes it the ask's own time.
                AskAt = m.Clock;
            }

            /// <summary>
            /// Delivered counts every run; Heard and the recorded state count only while the
            /// generation still matches. The check is armed on success, or on any answer when
            /// armOnlyOnOk is false.
            /// </summary>
            internal void On(bool ok, string resp)
            {
                Delivered++;
                if (gen != m.Gen)
                {
                    return; // the name space it asked under has gone
                }
                Heard++;
                HeardOk = ok;
                HeardSku = m.CacheSku;
                HeardCacheAt = m.CacheAt;
                if (check != null && (ok || !armOnlyOnOk))
                {
                    check.Arm();
                }
            }
        }

        /// <summary>
        /// Bundles one dance timeline's path, check and probe with the samples taken partway
        /// through the run.
        /// </summary>
        private sealed class DanceRun
        {
            internal MeReadPath Path;
            internal PictureCheck Check;
            internal SelectionProbe Probe;
            internal int RunsAtOlder;
            internal int HeardAtOlder;
            internal int SentAtPost;
            internal int WaitingAtAsk;
            internal int WaitingAfterEdge;
            internal string SkuAtOlder;
        }
    }
}
