/*
 * Runs the result stage of one seat's phase, and the game and cycle loop that drives the simulated
 * room. ResultBody first tries to apply a result that has already been written. Failing that, a
 * master can re-adopt a later game:cycle backed by peer picks, and a non-master can follow the
 * published cycle field. It then collects picks, keeps the deadline, and writes a result once
 * every pick is in or the deadline has passed. Applied, AppliedLegacy and Closed each end in
 * Terminate, which marks the phase done and records what was applied under the phase serial. Play
 * calls BeginGame, then Cycle and PointAt once per point, then Edge. Each Cycle bumps _serial and
 * _label, which the replay checks compare against provenance. In checked rooms, violated rules go
 * through Fail and bookkeeping goes into _game and _trace.
 */
using System;
using System.Collections.Generic;

namespace CompetitiveRounds
{
    internal static partial class FfaNumberingRules
    {
        internal static partial class SittingModel
        {
            private sealed partial class Model
            {
                private void ResultBody(Seat s, Phase ph)
                {
                    // Current seats read the KRes room key directly. Other seats run the epoch
                    // checks and FfaNumberingRules.PhaseResult, which can also report that the
                    // result is in legacy form.
                    if (s.Current)
                    {
                        // The seat applies the parsed KRes value and stops only when keyed reads
                        // are allowed and ReadCycleResult finds a result for this game and cycle.
                        // Otherwise it falls through to the pick and deadline logic below.
                        if (FfaNumberingRules.KeyedReadsAllowed(ph.Gate, ph.Game) && ReadCycleResult(s, ph.Game, ph.Cycle))
                        {
                            // Provenance is taken from KRes so Applied can flag a result written
                            // under an earlier serial. The epoch is null because SourceCheck is
                            // skipped for current seats.
                            Applied(s, ph, ParseResult(Raw(s, KRes)), RoomProvOf(s, KRes), null);
                            return;
                        }
                    }
                    else
                    {
                        EpochMasterCheck(s, ph);
                        if (FfaNumberingRules.KeyedReadsAllowed(ph.Gate, ph.Game))
                        {
                            string epoch = EpochForUse(s, false);
                            bool legacy;
                            // PhaseResult gets both raw keys, the epoch, the master actor, the
                            // older-master state and the finalized set. A null return means there
                            // is no usable result yet, and the code below continues.
                            Dictionary<int, string> result = FfaNumberingRules.PhaseResult(ph.Gate, Raw(s, KRep), Raw(s, KRes), epoch, MasterActorOf(s), OlderMasterNow(s, ph), ph.SawOlder, s.Finalized, ph.Game, ph.Cycle, out legacy);
                            if (result != null)
                            {
                                // A legacy result is attributed through KRes provenance inside
                                // AppliedLegacy. A keyed result is attributed to KRep together
                                // with the epoch, so SourceCheck can compare its writer with the
                                // epoch issuer.
                                if (legacy)
                                {
                                    AppliedLegacy(s, ph, result);
                                    return;
                                }
                                Applied(s, ph, result, RoomProvOf(s, KRep), epoch);
                                return;
                            }
                        }
                    }
                    // now is read once so that every deadline comparison in this pass uses the
                    // same time.
                    double now = T;
                    // A master looks for a quorum of peer picks on a later game:cycle and
                    // re-adopts it as master. A non-master instead watches the KCyc field.
                    if (IsMaster(s))
                    {
                        Votes votes = DetectAhead(s, ph);
                        if (votes != null)
                        {
                            AdoptFromPicks(s, ph, votes);
                        }
                    }
                    else
                    {
                        if (!s.Current)
                        {
                            EpochChangeCheck(s, ph);
                        }
                        string raw = Raw(s, KCyc);
                        // The field is parsed only when its raw text differs from the baseline
                        // stored at result entry or at the last adoption. An unchanged field
                        // yields null and can never cause a re-adopt.
                        Cyc cyc = raw != ph.RawAtResultEntry ? SittingModel.ParseCyc(raw) : null;
                        if (s.Current)
                        {
                            // A current seat adopts the field only when Ahead accepts it against
                            // the phase's game and cycle.
                            if (Ahead(cyc, ph))
                            {
                                Adopt(s, ph, cyc.G, cyc.C, cyc.Ids, false, raw, " (field change)");
                            }
                        }
                        else
                        {
                            // Both follow and live are false when cyc is null, so the
                            // short-circuit keeps EvaluateFollow and LiveRegime from running
                            // without a parsed field.
                            bool follow = cyc != null && EvaluateFollow(s, ph.Gate, ph.RgNow);
                            bool live = cyc != null && FfaNumberingRules.LiveRegime(ph.Gate, ph.RgNow, follow, AcquiredHere(s));
                            // In the live regime the field is adopted whenever LiveNow accepts it,
                            // and acquisition of that game is recorded first. Outside the live
                            // regime, only a field that Ahead accepts is adopted.
                            if (live && LiveNow(s, cyc.G, cyc.C))
                            {
                                SetAcquired(s, cyc.G);
                                Adopt(s, ph, cyc.G, cyc.C, cyc.Ids, false, raw, " (field change)");
                            }
                            else if (cyc != null && !live && Ahead(cyc, ph))
                            {
                                Adopt(s, ph, cyc.G, cyc.C, cyc.Ids, false, raw, " (field change)");
                            }
                        }
                    }
                    // Picks are collected only when keyed reads are allowed and a manifest exists.
                    // Otherwise the empty map still flows into the close test, where
                    // CountStillPresent requires at least one pick.
                    Dictionary<int, string> got = FfaNumberingRules.KeyedReadsAllowed(ph.Gate, ph.Game) && ph.Manifest != null
                        ? CollectPicks(s, ph)
                        : new Dictionary<int, string>();
                    // Each rise in the pick count can extend the deadline to now plus RoundS,
                    // capped at Start plus 90. Math.Max means it never shrinks. Example: Start 0,
                    // now 80, RoundS 20 gives min(90, 100) = 90.
                    if (got.Count > ph.LastGot)
                    {
                        ph.LastGot = got.Count;
                        ph.Deadline = Math.Max(ph.Deadline, Math.Min(ph.Start + 90d, now + RoundS));
                    }
                    // The first pass on which this seat is master guarantees it at least RoundS of
                    // time. WasMaster keeps this extension to once per phase.
                    if (IsMaster(s) && !ph.WasMaster)
                    {
                        ph.WasMaster = true;
                        ph.Deadline = Math.Max(ph.Deadline, now + RoundS);
                        if (!s.Current && FfaNumberingRules.KeyedReadsAllowed(ph.Gate, ph.Game))
                        {
                            // A newly promoted non-current master with no result under either key
                            // reissues the cycle as master with its own pickers. If a result
                            // exists, it applies the legacy form when LegacyResultOf yields one,
                            // and otherwise terminates with an empty result.
                            if (!ResultPresentEitherKey(s, ph.Game, ph.Cycle))
                            {
                                Adopt(s, ph, ph.Game, ph.Cycle, null, true, null, " as master (promotion reissue)");
                            }
                            else
                            {
                                Dictionary<int, string> legacyResult = LegacyResultOf(s, ph, false);
                                if (legacyResult != null)
                                {
                                    AppliedLegacy(s, ph, legacyResult);
                                    return;
                                }
                                Terminate(s, ph, new Dictionary<int, string>());
                                return;
                            }
                        }
                    }
                    // Reopening clears the adoption time, pick count and published-deadline
                    // marker. It stores the reopened raw value as the new baseline for the
                    // field-change comparison above.
                    if (!s.Current && FfaNumberingRules.ReopensOnPromotion(ph.Gate, IsMaster(s), ph.Game))
                    {
                        string reopened = OpenOnPromotion(s, ph);
                        ph.AdoptedAt = T;
                        ph.LastGot = 0;
                        ph.LastPublishedDl = -1d;
                        ph.RawAtResultEntry = reopened;
                    }
                    ReopenCheck(s, ph);
                    // Masters publish their own deadline. Other seats replace theirs with any
                    // positive deadline read for this game and cycle, so a follower's local
                    // extensions are overwritten by the published value.
                    if (IsMaster(s))
                    {
                        PublishDeadline(s, ph);
                    }
                    else
                    {
                        double deadline;
                        if (FfaNumberingRules.KeyedReadsAllowed(ph.Gate, ph.Game) && TryReadDeadline(s, ph.Game, ph.Cycle, out deadline) && deadline > 0d)
                        {
                            ph.Deadline = deadline;
                        }
                    }
                    // Only a non-current master asks for a close epoch, passing true.
                    // AuthoritativeClose is then told whether one was obtained.
                    string closeEpoch = !s.Current && IsMaster(s) ? EpochForUse(s, true) : null;
                    // A current seat closes only as master. Every other seat leaves the decision
                    // to AuthoritativeClose, based on master status, manifest presence and the
                    // close epoch.
                    if (s.Current ? IsMaster(s) : FfaNumberingRules.AuthoritativeClose(IsMaster(s), ph.Manifest != null, closeEpoch != null))
                    {
                        if (ph.Manifest == null && s.R != null && s.R.Checked)
                        {
                            // In checked rooms, closing without a manifest is recorded as a
                            // CLOSE-SAFE failure, but the close still goes ahead.
                            Fail("CLOSE-SAFE g" + FfaNumberingRules.I(s.R.PhysGame) + " c" + FfaNumberingRules.I(_phaseN) + " " + s.Name + " close without a manifest");
                        }
                        // Example: with a manifest of 4 actors and one departed, CountStillPresent
                        // returns 3, so three picks count as all in.
                        bool allIn = got.Count >= CountStillPresent(s, ph.Manifest);
                        // Grace applies while picks are missing and less than RoundS has passed
                        // since adoption. Example: AdoptedAt 10, RoundS 20, now 25 is in grace, so
                        // the deadline becomes at least 30 and is republished.
                        bool grace = !allIn && now - ph.AdoptedAt < RoundS;
                        if (grace)
                        {
                            ph.Deadline = Math.Max(ph.Deadline, ph.AdoptedAt + RoundS);
                            PublishDeadline(s, ph);
                        }
                        // The && binds tighter than ||. The phase closes when every pick is in, or
                        // when the deadline has passed and grace does not apply.
                        if (allIn || now > ph.Deadline && !grace)
                        {
                            // The value is built from the collected picks before any write.
                            // LostChecks only runs for current seats and inspects the same map.
                            string value = ResValue(ph.Game, ph.Cycle, got);
                            if (s.Current)
                            {
                                LostChecks(s, ph, got);
                            }
                            // A current seat writes KRes straight to the room. Other seats go
                            // through WriteResult with the close epoch, which may be null.
                            if (s.Current)
                            {
                                WriteRoom(s, KRes, value);
                            }
                            else
                            {
                                WriteResult(s, value, closeEpoch);
                            }
                            // OnResultWritten runs before Closed, and Closed terminates the phase,
                            // so nothing in this pass runs after the write.
                            OnResultWritten(s, ph);
                            Closed(s, ph, got, closeEpoch);
                            return;
                        }
                    }
                    // This is the fallback exit when no result arrives. It fires once more than 15
                    // seconds past the deadline and more than RoundS after the start, and
                    // terminates with an empty map. Example: Start 0, RoundS 20, deadline 40 fires
                    // once now exceeds 55.
                    if (now > ph.Deadline + 15d && now - ph.Start > RoundS)
                    {
                        Terminate(s, ph, new Dictionary<int, string>());
                    }
                }

                /// <summary>
                /// In checked rooms, a provenance serial that differs from _serial is a REPLAY
                /// failure, meaning the value was written in an earlier cycle. Non-current seats
                /// also run SourceCheck on the writer and epoch. Terminate always follows, even
                /// after a failure.
                /// </summary>
                private void Applied(Seat s, Phase ph, Dictionary<int, string> res, Prov prov, string ep)
                {
                    if (s.R != null && s.R.Checked)
                    {
                        if (prov != null && prov.Serial != _serial)
                        {
                            Fail("REPLAY " + s.Name + " applied " + FfaNumberingRules.I(ph.Game) + ":" + FfaNumberingRules.I(ph.Cycle) + " at " + _label + ", written at " + prov.Label);
                        }
                        if (!s.Current)
                        {
                            SourceCheck(s, ph, prov != null ? prov.Writer : null, ep);
                        }
                    }
                    Terminate(s, ph, res);
                }

                /// <summary>
                /// The same replay test as Applied, using KRes provenance. In place of a source
                /// check, it counts the application in _legacyReads.
                /// </summary>
                private void AppliedLegacy(Seat s, Phase ph, Dictionary<int, string> res)
                {
                    Prov prov = RoomProvOf(s, KRes);
                    if (s.R != null && s.R.Checked)
                    {
                        if (prov != null && prov.Serial != _serial)
                        {
                            Fail("REPLAY " + s.Name + " applied " + FfaNumberingRules.I(ph.Game) + ":" + FfaNumberingRules.I(ph.Cycle) + " at " + _label + ", written at " + prov.Label);
                        }
                        _legacyReads++;
                    }
                    Terminate(s, ph, res);
                }

                /// <summary>
                /// A seat that closes the phase is its own writer for SourceCheck. It keeps a copy
                /// of the manifest under the phase serial. It marks AfterResult pending only if it
                /// has not fired yet this cycle; Cycle resets both flags and fires the callback
                /// after RunPhases.
                /// </summary>
                private void Closed(Seat s, Phase ph, Dictionary<int, string> got, string ep)
                {
                    if (s.R != null && s.R.Checked)
                    {
                        if (!s.Current)
                        {
                            SourceCheck(s, ph, s, ep);
                        }
                        if (_game != null && ph.Manifest != null)
                        {
                            _game.Manifest[ph.Serial] = new List<int>(ph.Manifest);
                        }
                        if (_opts != null && _opts.AfterResult != null && !_afterResultFired)
                        {
                            _afterResultPending = true;
                        }
                    }
                    Terminate(s, ph, got);
                }

                /// <summary>
                /// Every call increments _sourceChecks. The check passes only when the writer, the
                /// seat that issued the epoch, and the room master are the same object. A null or
                /// unknown epoch leaves issuer null, which fails.
                /// </summary>
                private void SourceCheck(Seat s, Phase ph, Seat writer, string ep)
                {
                    _sourceChecks++;
                    EpochRec rec;
                    Seat issuer = ep != null && _epochs.TryGetValue(ep, out rec) ? rec.Issuer : null;
                    if (writer == null || issuer == null || !ReferenceEquals(writer, issuer) || !ReferenceEquals(issuer, s.R.Master))
                    {
                        Fail("SOURCE " + _label + " " + s.Name + " applied " + FfaNumberingRules.I(ph.Game) + ":" + FfaNumberingRules.I(ph.Cycle) + " written by " + (writer != null ? writer.Name : "none") + ", epoch issued by " + (issuer != null ? issuer.Name : "none"));
                    }
                }

                /// <summary>
                /// Stage 3 marks the phase as ended. For non-current seats, the phase serial goes
                /// into Terminated, and the seat's PE joins Finalized when FinalizesAtTermination
                /// accepts the applied count.
                /// </summary>
                private void Terminate(Seat s, Phase ph, Dictionary<int, string> applied)
                {
                    ph.Stage = 3;
                    if (!s.Current)
                    {
                        if (FfaNumberingRules.FinalizesAtTermination(s.PE, applied.Count))
                        {
                            s.Finalized.Add(s.PE);
                        }
                        s.Terminated.Add(ph.Serial);
                    }
                    // The applied map and a game:cycle identity are stored per serial and per
                    // seat. The identity is null when the game is below 1, so phases without a
                    // numbered game show no identity.
                    if (s.R != null && s.R.Checked && _game != null)
                    {
                        Dictionary<Seat, Dictionary<int, string>> bySeat;
                        if (!_game.Applied.TryGetValue(ph.Serial, out bySeat))
                        {
                            bySeat = new Dictionary<Seat, Dictionary<int, string>>();
                            _game.Applied[ph.Serial] = bySeat;
                        }
                        bySeat[s] = applied;
                        Dictionary<Seat, string> ident;
                        if (!_game.Ident.TryGetValue(ph.Serial, out ident))
                        {
                            ident = new Dictionary<Seat, string>();
                            _game.Ident[ph.Serial] = ident;
                        }
                        ident[s] = ph.Game >= 1 ? FfaNumberingRules.I(ph.Game) + ":" + FfaNumberingRules.I(ph.Cycle) : null;
                    }
                }

                // "G:I:cards" → fresh dictionary; malformed => empty
                private static Dictionary<int, string> ParseResult(string raw)
                {
                    Dictionary<int, string> result = new Dictionary<int, string>();
                    if (raw == null)
                    {
                        return result;
                    }
                    // The split is capped at 3 so the cards part may itself contain colons.
                    // Example: "3:2:5=a|7=b" gives {5: "a", 7: "b"}.
                    string[] parts = raw.Split(new char[] { ':' }, 3);
                    if (parts.Length != 3 || parts[2].Length == 0)
                    {
                        return result;
                    }
                    foreach (string entry in parts[2].Split('|'))
                    {
                        int eq = entry.IndexOf('=');
                        // eq > 0 skips entries that lack '=' or have an empty actor. An actor that
                        // appears twice keeps its later card.
                        if (eq > 0)
                        {
                            bool ok;
                            int actor = SittingModel.ParseInt(entry.Substring(0, eq), out ok);
                            if (ok)
                            {
                                result[actor] = entry.Substring(eq + 1);
                            }
                        }
                    }
                    return result;
                }

                /// <summary>
                /// Sets both the phase's and the seat's game and cycle. A given manifest is copied.
                /// asMaster replaces it with a copy of the pickers and publishes the cycle value:
                /// current seats write KCyc directly, and others write with an epoch, arming a
                /// ticket only if WriteCycle succeeds.
                /// </summary>
                private void Adopt(Seat s, Phase ph, int g, int c, List<int> manifest, bool asMaster, string observedRaw, string why)
                {
                    ph.Game = g;
                    ph.Cycle = c;
                    RecordOwn(s, g, c);
                    s.GameNumber = g;
                    s.CycleNumber = c;
                    if (manifest != null)
                    {
                        ph.Manifest = new List<int>(manifest);
                    }
                    if (asMaster)
                    {
                        ph.Manifest = new List<int>(ph.Pickers);
                        if (s.Current)
                        {
                            WriteRoom(s, KCyc, CycValue(g, c, ph.Pickers));
                        }
                        else
                        {
                            bool fresh;
                            string epoch = EpochForWrite(s, out fresh);
                            if (WriteCycle(s, CycValue(g, c, ph.Pickers), epoch))
                            {
                                ArmTicket(s, g);
                            }
                        }
                    }
                    // The per-adoption state is reset after Restamp. The raw baseline moves only
                    // when an observed value was passed in; master adoptions pass null and keep
                    // the old baseline.
                    Restamp(s, ph);
                    ph.AdoptedAt = T;
                    ph.LastGot = 0;
                    ph.LastPublishedDl = -1d;
                    if (observedRaw != null)
                    {
                        ph.RawAtResultEntry = observedRaw;
                    }
                    if (s.Current)
                    {
                        WriteOwn(s, KGw, s.GameNumber);
                    }
                    if (s.R != null && s.R.Checked)
                    {
                        _trace.Add("g" + FfaNumberingRules.I(s.R.PhysGame) + " " + s.Name + " adopt " + FfaNumberingRules.I(g) + ":" + FfaNumberingRules.I(c) + why);
                    }
                }

                /// <summary>
                /// Only the first foreign provenance is reported, because of the break, so there is
                /// at most one REPLAY per call. For gated non-current seats, jumping to another
                /// game or to another cycle of the same game is reported as a failure. The adoption
                /// happens regardless.
                /// </summary>
                private void AdoptFromPicks(Seat s, Phase ph, Votes v)
                {
                    if (s.R != null && s.R.Checked)
                    {
                        foreach (Prov prov in v.From)
                        {
                            if (prov != null && prov.Serial != _serial)
                            {
                                Fail("REPLAY " + s.Name + " adopted " + FfaNumberingRules.I(v.Id.G) + ":" + FfaNumberingRules.I(v.Id.C) + " at " + _label + " from picks written at " + prov.Label);
                                break;
                            }
                        }
                        if (!s.Current && ph.Gate)
                        {
                            string detail = " adopted " + FfaNumberingRules.I(v.Id.G) + ":" + FfaNumberingRules.I(v.Id.C) + " over " + FfaNumberingRules.I(ph.Game) + ":" + FfaNumberingRules.I(ph.Cycle);
                            if (v.Id.G != ph.Game)
                            {
                                Fail("SAME-GAME g" + FfaNumberingRules.I(s.R.PhysGame) + " " + s.Name + detail);
                            }
                            else if (v.Id.C != ph.Cycle)
                            {
                                Fail("SAME-CYCLE g" + FfaNumberingRules.I(s.R.PhysGame) + " " + s.Name + detail);
                            }
                        }
                    }
                    Adopt(s, ph, v.Id.G, v.Id.C, null, true, null, " as master (pick evidence)");
                }

                /// <summary>
                /// The pick must start with the prefix and continue as game:cycle:rest. Example:
                /// prefix "n:" with "n:4:2:x" returns 4, with cycle 2. Any mismatch returns -1.
                /// </summary>
                private static int PickGameOf(Seat s, Seat p, string prefix, out int cycle)
                {
                    cycle = 0;
                    string pick = StrProp(s, p, "cr_ffa_pk");
                    if (pick == null || !pick.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        return -1;
                    }
                    string[] parts = pick.Substring(prefix.Length).Split(new char[] { ':' }, 3);
                    if (parts.Length != 3)
                    {
                        return -1;
                    }
                    bool gameOk, cycleOk;
                    int game = SittingModel.ParseInt(parts[0], out gameOk);
                    cycle = SittingModel.ParseInt(parts[1], out cycleOk);
                    if (!(gameOk && cycleOk))
                    {
                        return -1;
                    }
                    return game;
                }

                /// <summary>
                /// Keys are appended to order only on first sight, so DetectAhead returns the
                /// earliest key to reach quorum rather than the highest one.
                /// </summary>
                private static void Vote(Dictionary<string, List<Prov>> counts, List<string> order, string key, Prov prov)
                {
                    List<Prov> list;
                    if (!counts.TryGetValue(key, out list))
                    {
                        list = new List<Prov>();
                        counts[key] = list;
                        order.Add(key);
                    }
                    list.Add(prov);
                }

                private Votes DetectAhead(Seat s, Phase ph)
                {
                    // Without a manifest there is no one to count votes from.
                    if (ph.Manifest == null)
                    {
                        return null;
                    }
                    Dictionary<string, List<Prov>> counts = new Dictionary<string, List<Prov>>();
                    List<string> order = new List<string>();
                    int quorum;
                    // Current seats count cr_ffa_pk picks under the phase nonce that are strictly
                    // ahead of the phase's game:cycle.
                    if (s.Current)
                    {
                        foreach (int actor in ph.Manifest)
                        {
                            Seat member = ByActor(s.R, actor);
                            if (member != null)
                            {
                                int cycle;
                                int game = PickGameOf(s, member, ph.Nonce + ":", out cycle);
                                if (game >= 0)
                                {
                                    if (game > ph.Game || game == ph.Game && cycle > ph.Cycle)
                                    {
                                        Vote(counts, order, FfaNumberingRules.I(game) + ":" + FfaNumberingRules.I(cycle), ProvOf(s, member, "cr_ffa_pk"));
                                    }
                                }
                            }
                        }
                        // Quorum is min(2, max(1, n - 1)) for a manifest of n. A manifest of 0 to
                        // 2 actors needs 1 vote, and 3 or more needs 2.
                        quorum = Math.Min(2, Math.Max(1, ph.Manifest.Count - 1));
                    }
                    else
                    {
                        string epoch = EpochForUse(s, false);
                        List<int> present = new List<int>();
                        // Departed actors are replaced by 0 rather than dropped, so present keeps
                        // the manifest's length and order for OthersOf and EvidenceQuorum. The
                        // zeros are skipped when voting.
                        foreach (int actor in ph.Manifest)
                        {
                            present.Add(ByActor(s.R, actor) != null ? actor : 0);
                        }
                        foreach (int actor in FfaNumberingRules.OthersOf(present, s.Actor))
                        {
                            if (actor != 0)
                            {
                                Seat member = ByActor(s.R, actor);
                                FfaNumberingRules.ParsedPick pick = FfaNumberingRules.ParsePick(StrProp(s, member, "cr_ffa_pe"), ph.Nonce);
                                if (pick != null)
                                {
                                    bool ahead = pick.Game > ph.Game || pick.Game == ph.Game && pick.Cycle > ph.Cycle;
                                    bool sameEpoch = FfaNumberingRules.SameEpoch(pick.Epoch, epoch);
                                    // Non-current seats count cr_ffa_pe picks that EpochEvidence
                                    // accepts, given the gate, whether the pick's epoch matches
                                    // this seat's, and whether it is ahead.
                                    if (FfaNumberingRules.EpochEvidence(ph.Gate, sameEpoch, pick.Game, pick.Cycle, ph.Game, ph.Cycle, ahead))
                                    {
                                        Vote(counts, order, FfaNumberingRules.I(pick.Game) + ":" + FfaNumberingRules.I(pick.Cycle), ProvOf(s, member, "cr_ffa_pe"));
                                    }
                                }
                            }
                        }
                        quorum = FfaNumberingRules.EvidenceQuorum(present, s.Actor);
                    }
                    foreach (string key in order)
                    {
                        if (counts[key].Count >= quorum)
                        {
                            // The winning key is appended with a colon and parsed back into a
                            // game:cycle identity. The provenances of its voters go along for
                            // AdoptFromPicks' replay check.
                            return new Votes { Id = SittingModel.ParseCyc(key + ":"), From = counts[key] };
                        }
                    }
                    return null;
                }

                private Dictionary<int, string> CollectPicks(Seat s, Phase ph)
                {
                    Dictionary<int, string> got = new Dictionary<int, string>();
                    string key = "cr_ffa_pk";
                    string prefix = ph.Nonce + ":" + FfaNumberingRules.I(ph.Game) + ":" + FfaNumberingRules.I(ph.Cycle) + ":";
                    // Non-current seats with no usable epoch collect nothing. Otherwise collection
                    // is left to CollectPicksFrom, and each call of the callback records
                    // serial:actor in _legacyPicks.
                    if (!s.Current)
                    {
                        string epoch = EpochForUse(s, false);
                        if (epoch == null)
                        {
                            return got;
                        }
                        return FfaNumberingRules.CollectPicksFrom(ph.Manifest, pid =>
                        {
                            Seat member = ByActor(s.R, pid);
                            if (member == null)
                            {
                                return null;
                            }
                            return PropsOf(s, member);
                        }, ph.Nonce, epoch, ph.Game, ph.Cycle, (pid, card) =>
                        {
                            _legacyPicks.Add(FfaNumberingRules.I(ph.Serial) + ":" + FfaNumberingRules.I(pid));
                        });
                    }
                    foreach (int actor in ph.Manifest)
                    {
                        Seat member = ByActor(s.R, actor);
                        if (member != null)
                        {
                            string pick = StrProp(s, member, key);
                            // The pick must match the nonce:game:cycle: prefix and carry a
                            // non-empty card. Example: prefix "n:3:2:" with "n:3:2:x" stores "x"
                            // for that actor.
                            if (pick != null && pick.StartsWith(prefix, StringComparison.Ordinal) && pick.Length > prefix.Length)
                            {
                                got[actor] = pick.Substring(prefix.Length);
                            }
                        }
                    }
                    return got;
                }

                private void LostChecks(Seat s, Phase ph, Dictionary<int, string> got)
                {
                    // Runs only in deck-only mode, in checked rooms, when this seat is the actual
                    // room master and the phase has a manifest.
                    if (!DeckOnly || s.R == null || !s.R.Checked || !ReferenceEquals(s.R.Master, s) || ph.Manifest == null)
                    {
                        return;
                    }
                    foreach (int actor in ph.Manifest)
                    {
                        Seat p = ByActor(s.R, actor);
                        // Only other fighters are checked, and only those that are non-current,
                        // modded and not spectating. A pick the master holds counts toward
                        // _lostHeld.
                        if (p != null && !ReferenceEquals(p, s) && !p.Current && !p.NoMod && !p.Spectator)
                        {
                            if (got.ContainsKey(actor))
                            {
                                _lostHeld++;
                            }
                            else
                            {
                                Phase pph = p.Ph;
                                // A missing pick is a LOST failure only when the player has a
                                // pending pick for this exact nonce, game and cycle, its link to
                                // the master is not stalled, and no non-room-prop message from it
                                // to the master is still queued.
                                if (pph != null && p.PendingPick != null && pph.Nonce == ph.Nonce && pph.Game == ph.Game && pph.Cycle == ph.Cycle
                                    && !_stalled.Contains(p.Name + ">" + s.Name)
                                    && !_queue.Exists(q => ReferenceEquals(q.From, p) && ReferenceEquals(q.To, s) && !q.RoomProp))
                                {
                                    Fail("LOST " + p.Name + " picked " + FfaNumberingRules.I(ph.Game) + ":" + FfaNumberingRules.I(ph.Cycle) + " at " + _label + ", absent from older master " + s.Name + "'s collect (pk=" + FfaNumberingRules.S(StrProp(s, p, "cr_ffa_pk")) + " pe=" + FfaNumberingRules.S(StrProp(s, p, "cr_ffa_pe")) + " form=" + FfaNumberingRules.B(pph.LegacyForm) + ")");
                                }
                            }
                        }
                    }
                }

                private static int CountStillPresent(Seat s, List<int> manifest)
                {
                    int count = 0;
                    foreach (int actor in manifest ?? new List<int>())
                    {
                        if (ByActor(s.R, actor) != null)
                        {
                            count++;
                        }
                    }
                    // The floor of 1 means an empty or fully departed manifest still needs one
                    // pick. Without it, 0 >= 0 would make allIn true immediately.
                    return Math.Max(1, count);
                }

                /// <summary>
                /// '3' is the default when there are no options or the seat has no entry.
                /// </summary>
                private static char Ord(Opts o, Seat s)
                {
                    char order;
                    if (o == null || !o.Order.TryGetValue(s, out order))
                    {
                        return '3';
                    }
                    return order;
                }

                /// <summary>
                /// The room master wins when it plays and is modded. Otherwise the first fighter
                /// wins, and the result is null when there are no fighters.
                /// </summary>
                private static Seat WinnerOf(Room room)
                {
                    Seat master = room.Master;
                    if (master != null && !master.Spectator && !master.NoMod)
                    {
                        return master;
                    }
                    List<Seat> fighters = Fighters(room);
                    if (fighters.Count <= 0)
                    {
                        return null;
                    }
                    return fighters[0];
                }

                /// <summary>
                /// _game is rebuilt only for checked rooms. It is marked Disturbed when an
                /// injection was pending or any link is stalled. _injectNext is cleared either way.
                /// </summary>
                private void BeginGame(Room room, string spec)
                {
                    room.PhysGame++;
                    room.InGame = true;
                    room.FieldPoints = 0;
                    if (room.Checked)
                    {
                        _game = ParseSpec(room.PhysGame, spec);
                        _game.Disturbed = _injectNext || _stalled.Count > 0;
                    }
                    _injectNext = false;
                    _playing = room.Checked;
                }

                /// <summary>
                /// Seats ordered '1' are not started here; Cycle starts them in cycle 1 after the
                /// first tick. Points default to 4. Cycle 1 gets winner -1, and each later cycle
                /// gets the winner chosen after the previous one.
                /// </summary>
                internal void Play(Room room, string spec, Opts o)
                {
                    BeginGame(room, spec);
                    foreach (Seat seat in Fighters(room))
                    {
                        if (Ord(o, seat) != '1')
                        {
                            StartSeat(seat);
                        }
                    }
                    int points = o != null ? o.Points : 4;
                    int winnerActor = -1;
                    for (int c = 1; c <= points; c++)
                    {
                        Cycle(room, c, winnerActor, o);
                        if (o != null && o.AfterCycle != null)
                        {
                            o.AfterCycle(c);
                        }
                        Seat winner = WinnerOf(room);
                        winnerActor = winner != null ? winner.Actor : -1;
                        PointAt(room);
                        if (o != null && o.AfterPoint != null)
                        {
                            o.AfterPoint(c);
                        }
                    }
                    Edge(room, o);
                    Advance(BetweenGamesS);
                }

                internal void Play(Room room, string spec)
                {
                    Play(room, spec, null);
                }

                internal void Games(Room room, int count, string spec)
                {
                    for (int i = 0; i < count; i++)
                    {
                        Play(room, spec, null);
                    }
                }

                /// <summary>
                /// Starts every fighter and runs the start checks, then marks the room out of game
                /// without playing any cycle.
                /// </summary>
                internal void StartOnly(Room room, string spec)
                {
                    BeginGame(room, spec);
                    foreach (Seat seat in Fighters(room))
                    {
                        StartSeat(seat);
                    }
                    StartChecks(room);
                    room.InGame = false;
                    _playing = false;
                }

                /// <summary>
                /// Each cycle bumps _serial. Provenance serials are compared against it, so a value
                /// written in an earlier cycle reads as a replay.
                /// </summary>
                private void Cycle(Room room, int c, int winnerActor, Opts o)
                {
                    _winnerNow = winnerActor;
                    _serial++;
                    _phaseN = c;
                    _label = "g" + FfaNumberingRules.I(room.PhysGame) + "." + FfaNumberingRules.I(c);
                    _opts = o;
                    _afterResultPending = false;
                    _afterResultFired = false;
                    if (room.Checked && _game != null)
                    {
                        _game.Phases.Add(_serial);
                        _game.PhaseLabel[_serial] = _label;
                    }
                    // When a scripted Entries callback returns true, the default entry order below
                    // is skipped entirely.
                    bool scripted = o != null && o.Entries != null && o.Entries(c);
                    if (!scripted)
                    {
                        HashSet<Seat> entered = new HashSet<Seat>();
                        // The default entry order in cycle 1 is: '2' seats first, then the master,
                        // one tick, then '1' seats are started, and finally all remaining fighters
                        // enter. Later cycles start with the master.
                        if (c == 1)
                        {
                            foreach (Seat seat in Fighters(room))
                            {
                                if (Ord(o, seat) == '2')
                                {
                                    EnterPhase(seat, winnerActor);
                                    entered.Add(seat);
                                }
                            }
                        }
                        Seat master = room.Master;
                        if (master != null && !master.Spectator && !master.NoMod && !entered.Contains(master))
                        {
                            EnterPhase(master, winnerActor);
                            entered.Add(master);
                        }
                        TickOnce();
                        if (c == 1)
                        {
                            foreach (Seat seat in Fighters(room))
                            {
                                if (Ord(o, seat) == '1')
                                {
                                    StartSeat(seat);
                                }
                            }
                        }
                        foreach (Seat seat in Fighters(room))
                        {
                            if (!entered.Contains(seat))
                            {
                                EnterPhase(seat, winnerActor);
                                entered.Add(seat);
                            }
                        }
                    }
                    if (c == 1)
                    {
                        StartChecks(room);
                    }
                    if (o != null && o.AfterEntries != null)
                    {
                        o.AfterEntries(c);
                    }
                    RunPhases();
                    // AfterResult fires at most once per cycle and only after RunPhases. o is
                    // non-null here, because the pending flag is set only when _opts.AfterResult
                    // exists.
                    if (_afterResultPending)
                    {
                        _afterResultPending = false;
                        _afterResultFired = true;
                        o.AfterResult(c);
                    }
                }

                /// <summary>
                /// Advances time by RoundS and counts a field point. A master that is missing,
                /// spectating or unmodded skips the numbering and lock steps.
                /// </summary>
                private void PointAt(Room room)
                {
                    Advance(RoundS);
                    room.FieldPoints++;
                    Seat master = room.Master;
                    if (master == null || master.Spectator || master.NoMod)
                    {
                        return;
                    }
                    int game = master.Current ? master.GameNumber : LivePointsGameNow(master);
                    if (room.Checked && !master.Current)
                    {
                        CheckLivePoints(room, master, game);
                    }
                    // A numbered game with at least 2 field points locks the next stub game.
                    // Example: GamesPlayed 5 locks 6.
                    if (game >= 1 && room.FieldPoints >= 2)
                    {
                        room.Stub.Locked.Add(room.Stub.GamesPlayed + 1);
                    }
                }

                /// <summary>
                /// FfaNumberingRules.LivePointsGame chooses among the room game, the held candidate
                /// and the seat's own game number, under the current gate.
                /// </summary>
                private static int LivePointsGameNow(Seat m)
                {
                    int roomGame = RoomGameOf(m);
                    bool byTicket;
                    int candidate = CandidateNow(m, out byTicket);
                    string verdict;
                    bool held = HeldNow(m, candidate, out verdict);
                    return FfaNumberingRules.LivePointsGame(GateNow(m), roomGame, candidate, held, m.GameNumber);
                }

                private void Edge(Room room, Opts o)
                {
                    // Seats in SkipEdge are neither edged nor passed to EdgeChecks.
                    List<Seat> edged = new List<Seat>();
                    foreach (Seat seat in Fighters(room))
                    {
                        if (o == null || !o.SkipEdge.Contains(seat))
                        {
                            if (seat.Current)
                            {
                                EdgeCurrent(room, seat, o);
                            }
                            else
                            {
                                EdgeNew(room, seat, o);
                            }
                            edged.Add(seat);
                        }
                    }
                    room.InGame = false;
                    if (room.Checked)
                    {
                        EdgeChecks(room, edged);
                    }
                    _playing = false;
                }

                private void EdgeNew(Room room, Seat s, Opts o)
                {
                    bool byTicket;
                    int candidate = CandidateNow(s, out byTicket);
                    s.FreezeByTicket = byTicket;
                    string verdict;
                    bool held = HeldNow(s, candidate, out verdict);
                    s.HeldVerdict = verdict;
                    s.HeldAtFreeze = held;
                    // The held candidate is frozen, or -1 when it is not held. The held verdict
                    // and whether it came by ticket are kept on the seat.
                    s.Snap.Freeze(held ? candidate : -1, candidate, s.Obj);
                    string carry = TakeCarry(s);
                    if (room.Checked)
                    {
                        _trace.Add("g" + FfaNumberingRules.I(room.PhysGame) + " " + s.Name + " " + carry);
                    }
                    int frozen = s.Snap.Frozen(s.Obj);
                    List<string> all = new List<string>();
                    List<string> witnesses = new List<string>();
                    s.EdgeWitnesses = new List<string>();
                    bool tie;
                    string key;
                    foreach (Seat seat in Fighters(room))
                    {
                        all.Add(seat.Steam);
                        // A fighter is a witness when IsWitness accepts its witnessed value
                        // against the frozen number.
                        if (FfaNumberingRules.IsWitness(WitnessOf(s, seat), frozen))
                        {
                            witnesses.Add(seat.Steam);
                            s.EdgeWitnesses.Add(seat.Name);
                        }
                    }
                    string reporter = FfaReportRules.ElectReporter(all, witnesses, out tie);
                    key = s.Snap.Key(room.Name, s.Obj);
                    // This seat reports only if it is the elected reporter, has a snapshot key and
                    // a frozen number of at least 1, and is not the option's LostReport seat.
                    if (reporter == s.Steam && key != null && frozen >= 1)
                    {
                        if (o == null || !ReferenceEquals(o.LostReport, s))
                        {
                            Report(room, frozen);
                        }
                    }
                    if (room.Checked && frozen >= 1)
                    {
                        CheckLeavers(room, s);
                    }
                }

                private void EdgeCurrent(Room room, Seat s, Opts o)
                {
                    // A negative PinFrozen means not yet pinned, so the published game number is
                    // taken once and reused on later edges. Values below 1 become -1 and prevent a
                    // report.
                    if (s.PinFrozen < 0)
                    {
                        s.PinFrozen = PublishedGameNumber(s);
                    }
                    int frozen = s.PinFrozen >= 1 ? s.PinFrozen : -1;
                    List<string> all = new List<string>();
                    List<string> witnesses = new List<string>();
                    bool tie;
                    foreach (Seat seat in Fighters(room))
                    {
                        all.Add(seat.Steam);
                        // For current seats, a witness is any fighter whose witnessed value
                        // reaches this seat's game number.
                        if (WitnessOf(s, seat) >= s.GameNumber)
                        {
                            witnesses.Add(seat.Steam);
                        }
                    }
                    if (FfaReportRules.ElectReporter(all, witnesses, out tie) == s.Steam && frozen >= 1)
                    {
                        if (o == null || !ReferenceEquals(o.LostReport, s))
                        {
                            Report(room, frozen);
                        }
                    }
                    if (room.Checked)
                    {
                        _trace.Add("g" + FfaNumberingRules.I(room.PhysGame) + " " + s.Name + " [pin] froze F=" + FfaNumberingRules.N(frozen));
                    }
                }
            }
        }
    }
}
