using System;
using System.Collections.Generic;
using System.Globalization;

namespace CompetitiveRounds
{
    /// <summary>
    /// E2 avatar section. The portrait faces the local player's ReadyPanel shows are chosen here.
    /// The verdict (Census, then Evaluate) names the portrait slot to apply and the home slot to keep.
    /// </summary>
    internal class AvatarRules
    {
        /// <summary>The stored value of a preset or home slot that is not set.</summary>
        internal const int DefaultNotSet = -1;

        /// <summary>
        /// An unreadable state counts as live, so Census locks instead of acting on unknown data.
        /// With no manager, only a local body makes the game live.
        /// </summary>
        internal virtual bool Live(AvatarLivenessIn l)
        {
            if (l.Unreadable)
            {
                return true;
            }
            if (!l.ManagerExists)
            {
                return l.LocalBodyExists;
            }
            return l.IsPlaying || l.BattleOngoing;
        }

        /// <param name="keys">A fighter's Custom Properties as key names. Null means unreadable.</param>
        /// <param name="faceKey">The portrait key itself, which is not evidence a mod is loaded.</param>
        internal virtual bool CarriesModSignature(IList<string> keys, string faceKey)
        {
            if (keys == null)
            {
                return false;
            }

            foreach (string key in keys)
            {
                if (key == null)
                {
                    continue;
                }
                // Any key with the cr_ prefix other than the portrait key counts as the signature.
                // Null keys are skipped instead of failing the check.
                if (key != faceKey && key.StartsWith("cr_", StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <param name="others">One entry per remote fighter: its readable key names, null for one the runtime would not read.</param>
        internal virtual bool EveryOtherFighterIsModded(
            IList<IList<string>> others, string faceKey)
        {
            // An empty list is vacuously all-modded. FacingOf rejects the empty case before
            // calling this, so the result is Undecided there.
            foreach (IList<string> fighter in others)
            {
                if (!CarriesModSignature(fighter, faceKey))
                {
                    return false;
                }
            }
            return true;
        }

        internal virtual AvatarFacing FacingOf(AvatarFacingIn f)
        {
            // Offline or outside a room, the result is Undecided even when the room read is
            // unreadable.
            if (!f.InRoom || f.OfflineMode)
            {
                return AvatarFacing.Undecided;
            }

            // The room's players cannot be read now: treat the room as vanilla.
            if (f.Unreadable)
            {
                return AvatarFacing.Vanilla;
            }

            // A spectator's facing is not decided.
            if (f.LocalIsSpectator)
            {
                return AvatarFacing.Undecided;
            }

            // With no open room instance there is no panel the write could change.
            if (!f.RoomExists)
            {
                return AvatarFacing.Undecided;
            }

            IList<IList<string>> others = f.OtherFighterKeys;

            // No other fighter is reachable this instant: the facing is still being established.
            if (others == null || others.Count == 0)
            {
                return AvatarFacing.Undecided;
            }

            // A single other fighter without the mod's signature makes the facing vanilla.
            if (!EveryOtherFighterIsModded(others, f.FaceKey))
            {
                return AvatarFacing.Vanilla;
            }
            return AvatarFacing.Modded;
        }

        /// <summary>
        /// The census: outside a readable room, the facing alone; otherwise Locked while the game is live,
        /// the facing when it is not.
        /// </summary>
        internal virtual AvatarFacing Census(AvatarLivenessIn l, AvatarFacingIn f)
        {
            // Confirmed outside any room, liveness is ignored, so the verdict is never Locked. An
            // unreadable room still goes through the live check.
            if (!f.InRoom && !f.Unreadable)
            {
                return FacingOf(f);
            }
            return Live(l) ? AvatarFacing.Locked : FacingOf(f);
        }

        internal virtual bool ResolvesOnABaseSeat(int id, bool[] arr)
        {
            // An id is usable only when it is in range and flagged true in a non-null array. Null
            // arrays and negative ids give false.
            return arr != null && id >= 0 && id < arr.Length && arr[id];
        }

        internal virtual bool VanillaClean(AvatarFaceIds fc, AvatarLoaderView l)
        {
            if (l == null)
            {
                return false;
            }

            return ResolvesOnABaseSeat(fc.Eye, l.Eyes)
                && ResolvesOnABaseSeat(fc.Mouth, l.Mouths)
                && ResolvesOnABaseSeat(fc.Detail, l.Accessories)
                && ResolvesOnABaseSeat(fc.Detail2, l.Accessories);
        }

        internal virtual AvatarUnusable WhyUnusable(int slot, AvatarFacing facing,
            AvatarFaceIds[] faces, AvatarLoaderView l)
        {
            if (faces == null || slot < 0 || slot >= faces.Length)
            {
                return AvatarUnusable.Unauthored;
            }

            AvatarFaceIds fc = faces[slot];
            if (!fc.Present)
            {
                return AvatarUnusable.Unauthored;
            }

            // An all-zero face counts the same as an absent one.
            if (fc.AllZero)
            {
                return AvatarUnusable.Unauthored;
            }

            // The base-seat check applies only under a Vanilla facing. A Modded or Undecided
            // facing accepts any authored face.
            if (facing == AvatarFacing.Vanilla && !VanillaClean(fc, l))
            {
                return AvatarUnusable.NotClean;
            }

            return AvatarUnusable.None;
        }

        /// <summary>True exactly when the slot is assignable; a bad slot returns false rather than throwing.</summary>
        internal virtual bool Usable(int slot, AvatarFacing facing,
            AvatarFaceIds[] faces, AvatarLoaderView l)
        {
            if (slot < 0)
            {
                return false;
            }
            return WhyUnusable(slot, facing, faces, l) == AvatarUnusable.None;
        }

        internal virtual int HomeOrEmpty(int home, int faceCount)
        {
            return home >= 0 && home < faceCount ? home : -1;
        }

        internal virtual bool BothPresetsSet(AvatarSetting s)
        {
            return s.Modded >= 0 && s.Vanilla >= 0;
        }

        internal virtual int F(AvatarFacing c, AvatarSetting s, int own,
            AvatarFaceIds[] faces, AvatarLoaderView l)
        {
            // Census must be gated before F is called. SwapPermitted relies on this exception and
            // turns it into false.
            if (c == AvatarFacing.Locked)
            {
                throw new ArgumentException(
                    "f is not defined on a Locked census (the evaluator gates on it)");
            }

            // Every fallback returns the caller's own baseline: Auto off, either preset unset, an
            // undecided facing, or an unusable preset.
            if (!s.Auto)
            {
                return own;
            }

            if (!BothPresetsSet(s))
            {
                return own;
            }

            if (c == AvatarFacing.Undecided)
            {
                return own;
            }

            int preset = c == AvatarFacing.Modded ? s.Modded : s.Vanilla;
            if (!Usable(preset, c, faces, l))
            {
                return own;
            }
            return preset;
        }

        internal virtual bool Gate(AvatarFacing c)
        {
            return c == AvatarFacing.Locked;
        }

        /// <summary>
        /// A live slot that differs from home is taken as the new home only when it is neither
        /// preset. This means a hand-picked face is adopted, while one this mod set is not.
        /// </summary>
        internal virtual int Rebase(int home, int live, AvatarSetting s)
        {
            if (home < 0 || live == home)
            {
                return home;
            }
            if (live == s.Modded || live == s.Vanilla)
            {
                return home;
            }
            return live;
        }

        internal virtual AvatarDecision Evaluate(AvatarEvalIn x)
        {
            var d = new AvatarDecision
            {
                Apply = -1,
                Nominee = -1,
                Want = -1,
                NewHome = x.Home,
            };

            AvatarFacing c = Census(x.Liveness, x.Facing);
            d.Facing = c;

            if (Gate(c))
            {
                d.Gated = true;
                return d;
            }

            int nominee = c == AvatarFacing.Modded ? x.Setting.Modded
                : c == AvatarFacing.Vanilla ? x.Setting.Vanilla : -1;
            d.Nominee = nominee;

            // When there is nothing to read, the home is left untouched. Restoration is only owed
            // when it is confirmed that there is no room.
            if (x.Faces == null || x.Live < 0)
            {
                d.NothingToRead = true;
                d.RestorationDeferred = RestorationOwed(
                    x.Home, !x.Facing.InRoom && !x.Facing.Unreadable);
                return d;
            }

            int live = x.Live;
            AvatarSetting s = x.Setting;

            int home = HomeOrEmpty(x.Home, x.Faces.Length);
            home = Rebase(home, live, s);

            // With no valid home, the current live slot is the baseline, so an undecided facing
            // keeps what is shown.
            int ownBaseline = home >= 0 ? home : live;

            int want = F(c, s, ownBaseline, x.Faces, x.Loader);
            d.Want = want;

            // The reason for rejection is reported only when Auto is on with both presets set and
            // the facing named a nominee.
            if (s.Auto && BothPresetsSet(s) && nominee >= 0)
            {
                d.Unusable = WhyUnusable(nominee, c, x.Faces, x.Loader);
            }

            if (want == live)
            {
                // Arriving back on home means no home needs to be held any more, so it is emptied,
                // which marks a change when one was held.
                if (want == home)
                {
                    home = -1;
                }
                Finish(ref d, x.Home, home);
                return d;
            }

            // Before applying a different face, the live slot is saved as home so that it can be
            // restored later.
            if (home < 0)
            {
                home = live;
            }

            d.Apply = want;
            // Publish is always set when a face is applied. Switched is recorded only when the
            // applied face is not a return to home.
            bool returnsHome = want == home;
            if (want == home)
            {
                home = -1;
            }

            d.Publish = true;
            if (!returnsHome)
            {
                d.Switched = c == AvatarFacing.Vanilla ? AvatarSwitched.ToVanilla
                    : c == AvatarFacing.Modded ? AvatarSwitched.ToModded
                    : AvatarSwitched.None;
            }
            Finish(ref d, x.Home, home);
            return d;
        }

        private static void Finish(ref AvatarDecision d, int homeBefore, int homeAfter)
        {
            d.NewHome = homeAfter;
            d.HomeChanged = homeBefore != homeAfter;
        }

        internal virtual bool RestorationOwed(int home, bool confirmedNoRoom)
        {
            return home >= 0 && confirmedNoRoom;
        }

        internal virtual int HomeBeforeApply(int homeBefore, AvatarDecision d)
        {
            // When the decision sets a new non-empty home, it is held before the write. Emptying
            // the home waits for HomeAfterApply.
            return d.HomeChanged && d.NewHome >= 0 ? d.NewHome : homeBefore;
        }

        internal virtual int HomeAfterApply(int homeHeld, AvatarDecision d, int liveAfter)
        {
            // The home is emptied only once the read-back after the write matches the slot that
            // was applied. Otherwise the held home is kept so that the write can be retried.
            if (!d.HomeChanged || d.NewHome >= 0)
            {
                return homeHeld;
            }

            int applied = d.Apply >= 0 ? d.Apply : d.Want;
            return liveAfter == applied ? d.NewHome : homeHeld;
        }

        /// <summary>The faceIndex a Ready popup shows a player's portrait by.</summary>
        internal virtual string PopupFace(bool pickerIsLocal, FaceCarrierAction published,
            string publishedValue, Func<string> remoteForThisPick)
        {
            if (pickerIsLocal)
            {
                // The local picker shows only what it published. Keep or Clear gives null, which
                // means vanilla.
                return published == FaceCarrierAction.Publish ? publishedValue : null;
            }
            return remoteForThisPick == null ? null : remoteForThisPick();
        }

        /// <summary>
        /// The identity of the card-pick popup about to open on this seat, from what this seat has seen: how many
        /// games have started since it arrived in the current room, and how many rounds were already played.
        /// A seat that has seen no game start gets no pick.
        /// </summary>
        internal virtual string PopupPick(int game, int rounds)
        {
            // Games count from 1 on this seat. Game 2 with 3 rounds played gives "pick2.3", the
            // same form TryParsePick accepts.
            return game <= 0 || rounds < 0
                ? null
                : PopupCarrierLedger.PickPrefix
                + game.ToString(CultureInfo.InvariantCulture) + "."
                + rounds.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads a Custom Property value as this mod writes it: a face followed by "|pick", or "clear|pick".
        /// Anything that does not parse as a pick fails here, so an unbound carrier binds to no popup.
        /// </summary>
        internal virtual bool PickBinding(string value, out string pick, out bool clear)
        {
            return PopupCarrierLedger.TryReadBinding(value, out pick, out clear);
        }

        /// <summary>True when a carrier belongs to the popup opening now.</summary>
        internal virtual bool BoundToPopup(string pick, string popupPick)
        {
            // A null popup pick never matches, even when the carrier's pick is also null.
            return popupPick != null && pick == popupPick;
        }

        /// <summary>A confirmed owned Select outcome must not decide another setting before its publish binds.</summary>
        internal virtual bool DefersSelectEdge(int ownedApplyDepth)
        {
            return ownedApplyDepth > 0;
        }

        /// <summary>The only selection evidence this mod counts: exactly one slot moved and that slot holds the applied face.</summary>
        internal virtual bool SelectsThroughPortrait(int hits, bool portraitHoldsSlotFace)
        {
            return hits == 1 && portraitHoldsSlotFace;
        }

        /// <summary>The one bound on a deferred popup face: DeferralBoundSeconds after it was deferred.</summary>
        internal virtual bool OwedWithin(double deferredSince, double now)
        {
            // The bound is inclusive: deferred at 5.0 s, the face is still owed at 15.0 s and
            // lapses after that.
            return now - deferredSince <= PopupCarrierLedger.DeferralBoundSeconds;
        }

        /// <summary>
        /// What the table's single Face publication does to the carrier: kept until the handler and the local
        /// player are ready and this seat is not a spectator, cleared when there is no usable first face,
        /// published otherwise.
        /// </summary>
        internal virtual FaceCarrierAction CarrierAction(bool spectator, bool handlerReady,
            bool localPlayerReady, bool facesListed, AvatarFaceIds face0)
        {
            // Keep outranks Clear: until the seat is ready and not spectating, the carrier is not
            // touched even when there is no face.
            if (spectator || !handlerReady || !localPlayerReady)
            {
                return FaceCarrierAction.Keep;
            }
            return !facesListed || !face0.Present || face0.AllZero
                ? FaceCarrierAction.Clear
                : FaceCarrierAction.Publish;
        }

        /// <summary>The tags whose decisions are logged as a classification line.</summary>
        internal virtual bool LogsClassification(string tag)
        {
            if (tag == null)
            {
                return false;
            }
            return tag.StartsWith("E2-", StringComparison.Ordinal)
                || tag.StartsWith("E3-", StringComparison.Ordinal)
                || tag.StartsWith("E6-", StringComparison.Ordinal)
                || tag.StartsWith("E7-", StringComparison.Ordinal)
                || tag.StartsWith("E11-", StringComparison.Ordinal);
        }

        internal virtual string ClassificationLine(string tag, AvatarDecision d, int otherFighters,
            bool issuedRoom, int was, int homeBefore)
        {
            string act = d.Apply < 0 ? " kept slot " + was : " applied slot " + d.Apply;
            return "[AVATAR] " + tag + act
                + " (facing " + d.Facing + ", nominee " + d.Nominee
                + ", other fighters " + otherFighters
                + ", issued room " + (issuedRoom ? "yes" : "no")
                + ", want " + d.Want + ", was " + was
                + ", home " + homeBefore + "->" + d.NewHome + ")";
        }

        /// <summary>The one line a reading that surfaced nothing can add without changing what success logs.</summary>
        internal virtual string MissingDataNote(AvatarDecision d, string missing, int home)
        {
            if (!d.NothingToRead)
            {
                return "";
            }
            string why = string.IsNullOrEmpty(missing) ? "character data unreadable" : missing;
            if (!d.RestorationDeferred)
            {
                return ": nothing applied (" + why + ")";
            }
            return ": restoration deferred (" + why + "), home " + home + " kept, the E13 tick repays it once the character data reads";
        }

        /// <summary>The wording for a write that was found not to have reached the panel.</summary>
        internal virtual string NotCommittedLine(string tag, int slot, int readBack,
            int homeHeld, string why)
        {
            return "[AVATAR] " + tag + " slot " + slot + " not committed (the selection reads "
                + readBack + (why != null ? "; " + why : "") + "): home " + homeHeld
                + " kept, a later E6, E7 or E13 retries it";
        }

        /// <summary>The raise Ready uses: a new face announces, the same face does not restart its own linger.</summary>
        internal virtual bool ShouldRaise(string msg, string showingText, float timerLeft)
        {
            // The same text while its timer is still running is not raised again. Once the timer
            // reaches zero, the same message raises anew.
            return !string.IsNullOrEmpty(msg) && !(timerLeft > 0f && showingText == msg);
        }

        /// <summary>
        /// The open-battle E4 swap: whether to run it, for one evaluation's census, settings and slots. It is
        /// permitted only when the census is not Locked, there are faces to read, and the evaluator would keep
        /// the own baseline slot.
        /// </summary>
        internal virtual bool SwapPermitted(AvatarEvalIn x)
        {
            AvatarFacing c = Census(x.Liveness, x.Facing);
            if (Gate(c))
            {
                return false;
            }

            if (x.Faces == null || x.Live < 0)
            {
                return false;
            }

            // The baseline here mirrors Evaluate without the Rebase step.
            int ownBaseline = HomeOrEmpty(x.Home, x.Faces.Length) is int home && home >= 0 ? home : x.Live;

            try
            {
                return F(c, x.Setting, ownBaseline, x.Faces, x.Loader) == ownBaseline;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>The single slot an E4 swap selects: the other preset than the one the live panel carries.</summary>
        internal virtual int SwapTarget(int live, AvatarSetting s,
            AvatarFaceIds[] faces, AvatarLoaderView l)
        {
            // Only the preset other than the one on the live panel is offered. If live is on
            // neither, the target is the Modded preset, checked as a Modded facing.
            bool onModded = live == s.Modded;
            int target = onModded ? s.Vanilla : s.Modded;
            AvatarFacing keep = onModded ? AvatarFacing.Vanilla : AvatarFacing.Modded;
            return Usable(target, keep, faces, l) ? target : -1;
        }
    }

    /// <summary>
    /// The card-pick popup face by fighter. The popup and the property change can land in either order, so this
    /// holds the fighters' read carriers per player and what the local popup has shown, so whichever of the two
    /// comes second resolves the popup from what the first left.
    /// </summary>
    /// <remarks>
    /// The value held is bound to the pick it was announced for. Only a carrier bound to the pick of the popup
    /// actually on screen may paint it; an older pick is stale and never applied.
    /// </remarks>
    internal sealed class PopupCarrierLedger
    {
        /// <summary>The one bound that ends a deferral when nothing lifts it earlier.</summary>
        internal const double DeferralBoundSeconds = 10;

        /// <summary>First token of a pick identity.</summary>
        internal const string PickPrefix = "pick";

        /// <summary>The first token of a bound clear.</summary>
        internal const string ClearMark = "clear";

        private readonly AvatarRules rules;

        private object room;

        private int game;

        private readonly Dictionary<int, Entry> entries = new Dictionary<int, Entry>();

        private int shown = -1;

        private string shownPick;

        private string note;

        internal PopupCarrierLedger(AvatarRules rules)
        {
            // A null rules argument falls back to a default AvatarRules, so rules is never null.
            this.rules = rules ?? new AvatarRules();
        }

        /// <summary>The actor whose popup is open on this seat now, or -1.</summary>
        internal int Shown
        {
            get { return shown; }
        }

        /// <summary>The sentences the last call left for the log, or null.</summary>
        internal string Note
        {
            get { return note; }
        }

        /// <summary>The bound form of a face: a popup's pick rides inside the property's own value.</summary>
        internal static string BoundFace(string face, string pick)
        {
            return face + "|" + pick;
        }

        internal static string BoundClear(string pick)
        {
            return ClearMark + "|" + pick;
        }

        /// <summary>
        /// A carrier read from a fighter's properties: the pick it is bound to and whether it is a set or the
        /// removal. Unbound, or naming anything other than a pick, is not one of this mod's carriers.
        /// </summary>
        internal static bool TryReadBinding(string value, out string pick, out bool clear)
        {
            pick = null;
            clear = false;
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            const char sep = '|';
            string[] parts = value.Split(sep);
            string p;
            bool c;
            // A bound face has twelve '|'-separated tokens before its pick, so thirteen parts; a
            // bound clear has exactly two with ClearMark first. Any other shape, including a face
            // with a different token count, is rejected.
            if (parts.Length == 13)
            {
                p = parts[12];
                c = false;
            }
            else if (parts.Length == 2 && parts[0] == ClearMark)
            {
                p = parts[1];
                c = true;
            }
            else
            {
                return false;
            }

            int game;
            int rounds;
            if (!TryParsePick(p, out game, out rounds))
            {
                return false;
            }
            pick = p;
            clear = c;
            return true;
        }

        private static bool TryParsePick(string s, out int game, out int rounds)
        {
            game = -1;
            rounds = -1;
            if (s == null || !s.StartsWith(PickPrefix, StringComparison.Ordinal))
            {
                return false;
            }
            string rest = s.Substring(PickPrefix.Length);
            int dot = rest.IndexOf('.');
            // The game digits must be non-empty and the rounds digits must follow the dot, so
            // "pick.3" and "pick3." both fail.
            if (dot <= 0 || dot == rest.Length - 1)
            {
                return false;
            }
            // NumberStyles.None rejects signs, spaces and separators, so a parsed game or rounds
            // value is never negative.
            const NumberStyles noSign = NumberStyles.None;
            if (!int.TryParse(rest.Substring(0, dot), noSign, CultureInfo.InvariantCulture, out game))
            {
                return false;
            }
            return int.TryParse(rest.Substring(dot + 1), noSign, CultureInfo.InvariantCulture, out rounds);
        }

        private static int ComparePicks(string a, string b)
        {
            int ag, ar, bg, br;
            // Parse failures leave game and rounds at -1, so an unparseable pick sorts before
            // every valid one. Games compare first, then rounds: pick3.0 sorts after pick2.9.
            TryParsePick(a, out ag, out ar);
            TryParsePick(b, out bg, out br);
            return ag == bg ? ar.CompareTo(br) : ag.CompareTo(bg);
        }

        private void Say(string s)
        {
            // Notes collect within a single call, because each public entry point resets note
            // first.
            note = note == null ? s : note + "; " + s;
        }

        private Entry Get(int actor)
        {
            Entry e;
            if (!entries.TryGetValue(actor, out e))
            {
                e = new Entry();
                entries[actor] = e;
            }
            return e;
        }

        private void BindRoom(object currentRoom)
        {
            if (currentRoom == room)
            {
                return;
            }
            // The deferral is only reported here. Clearing the entries below drops it together
            // with every held carrier, because picks restart at game 1 in a new room.
            Entry stranded;
            if (shown >= 0 && entries.TryGetValue(shown, out stranded) && stranded.DeferredSince >= 0)
            {
                Say("actor " + shown + "'s popup face is no longer owed: the room changed before its carrier arrived");
            }
            entries.Clear();
            shown = -1;
            shownPick = null;
            // The game count restarts per room, so a pick identity only has meaning within the
            // room it was counted in.
            game = 0;
            room = currentRoom;
        }

        private void EndShown()
        {
            if (shown < 0)
            {
                return;
            }
            Entry e = Get(shown);
            if (e.DeferredSince >= 0)
            {
                Say("actor " + shown + "'s popup of " + shownPick + " ended before a carrier bound to it arrived: vanilla's face stood");
            }
            e.DeferredSince = -1;
            shown = -1;
            shownPick = null;
        }

        /// <summary>A game started on this seat.</summary>
        internal void GameStarted(object currentRoom)
        {
            note = null;
            BindRoom(currentRoom);
            EndShown();
            ++game;
            Say("game " + game + " started in this room on this seat: its card-pick popups are bound to pick" + game + ".<rounds completed>");
        }

        /// <summary>The identity the popup about to open will carry, or null when this seat has no game start to count from.</summary>
        internal string PopupPick(object currentRoom, int rounds)
        {
            note = null;
            BindRoom(currentRoom);
            return rules.PopupPick(game, rounds);
        }

        /// <summary>The ready-popup resolution under a pick: the fighter's own held carrier for that pick, vanilla (null) otherwise.</summary>
        internal string Show(object currentRoom, int actor, string popupPick, double now)
        {
            note = null;
            BindRoom(currentRoom);

            Entry e = Get(actor);
            // A popup is fresh when either the actor or the pick changes. The same fighter in a
            // new round therefore ends the old deferral and starts over.
            bool fresh = shown != actor || shownPick != popupPick;
            if (fresh)
            {
                // A switch ends the previous fighter's deferral without error; the new one resolves now.
                EndShown();
                shown = actor;
                shownPick = popupPick;
            }

            if (popupPick == null)
            {
                if (fresh)
                {
                    Say("actor " + actor + "'s popup has no pick identity on this seat (no game start seen in this room): no carrier can be bound to it, vanilla's face stands");
                }
                return null;
            }

            // A held value bound to an older or newer pick does not count. It falls through to
            // deferral and is named in the note.
            if (e.Value != null && rules.BoundToPopup(e.Pick, popupPick))
            {
                if (e.Clear)
                {
                    if (fresh)
                    {
                        Say("actor " + actor + " cleared its carrier for " + popupPick + ": nothing is applied, vanilla's face stands");
                    }
                    return null;
                }
                return e.Value;
            }

            // No carrier bound to this pick has arrived yet: the face is owed until one does or the bound runs out.
            if (e.DeferredSince < 0)
            {
                e.DeferredSince = now;
                Say("actor " + actor + "'s popup face for " + popupPick + " deferred: no carrier bound to that pick has arrived" + (e.Value != null ? " (the value held is bound to " + e.Pick + ")" : "") + ", so none is applied until it does");
            }
            return null;
        }

        /// <summary>The commit signal, reported by the caller that applied the face.</summary>
        internal void Applied(int actor, bool committed, double now)
        {
            note = null;
            Entry e = Get(actor);
            if (committed)
            {
                if (e.DeferredSince >= 0)
                {
                    Say("actor " + actor + "'s owed popup face applied (bound to " + e.Pick + ")");
                }
                e.DeferredSince = -1;
                return;
            }
            // A failed apply is owed only for the fighter on screen. If a deferral is already
            // running, its original start time is kept.
            if (actor == shown && e.DeferredSince < 0)
            {
                e.DeferredSince = now;
                Say("actor " + actor + "'s popup face did not apply (no visualizer to equip, or the equip failed): still owed, the tick retries it");
            }
        }

        /// <summary>A carrier arrived on a fighter's table; returns its value when it can be painted now.</summary>
        internal string Arrived(object currentRoom, int actor, string value, string currentPick, double now)
        {
            note = null;
            BindRoom(currentRoom);

            string pick;
            bool clear;
            if (!rules.PickBinding(value, out pick, out clear))
            {
                // An unparseable value or a removal leaves the held and owed state unchanged.
                Say((value == null ? "actor " + actor + " removed its carrier" : "an unbound carrier arrived from actor " + actor) + " (a 1.40.3 client's publish, or one made outside a pick): bound to no pick, stale, never applied to a popup; nothing held or owed changes");
                return null;
            }

            Entry e = Get(actor);
            // Only a carrier bound to the pick on screen is painted at once. A clear for that pick
            // also ends any deferral.
            if (actor == shown && rules.BoundToPopup(pick, shownPick))
            {
                e.Pick = pick;
                e.Value = value;
                e.Clear = clear;
                if (clear)
                {
                    Say("actor " + actor + " cleared its carrier for " + pick + (e.DeferredSince >= 0 ? ": no longer owed" : "") + ", vanilla's face stands");
                    e.DeferredSince = -1;
                    return null;
                }
                return value;
            }

            // Not about the popup on screen: held, laid by pick so a later popup of the game in progress can
            // take it, and by no face write. The value held carries its own pick, so replaying it cannot paint a
            // face unbound from the pick it was announced for.
            if (currentPick == null)
            {
                Say("a carrier bound to " + pick + " arrived from actor " + actor + ", and this seat has seen no game start in this room: none of its popups is bound to a pick, so it is never applied and not held");
                return null;
            }
            // The floor for a stale check is the later of the pick already held and the seat's
            // current pick. With current pick2.3 and pick2.5 held, a carrier for pick2.4 is
            // refused.
            string floor = e.Value != null && ComparePicks(e.Pick, currentPick) > 0
                ? e.Pick
                : currentPick;
            // Equal picks pass, so a repeated announcement for the same pick replaces the held
            // value and clear flag.
            if (ComparePicks(pick, floor) < 0)
            {
                Say("a carrier bound to " + pick + " arrived from actor " + actor + " after this seat reached " + floor + ": stale, never applied; nothing held or owed changes");
                return null;
            }
            e.Pick = pick;
            e.Value = value;
            e.Clear = clear;
            return null;
        }

        /// <summary>The game ended on this seat: no popup of it will open, so nothing more may be owed.</summary>
        internal void EndSession(object currentRoom)
        {
            note = null;
            BindRoom(currentRoom);
            EndShown();
        }

        /// <summary>The tick: closes a deferral whose bounded time ran out, and returns anything a late carrier owes the popup now.</summary>
        internal string Tick(object currentRoom, double now)
        {
            note = null;
            BindRoom(currentRoom);
            if (shown < 0)
            {
                return null;
            }
            Entry e = Get(shown);
            if (e.DeferredSince < 0)
            {
                return null;
            }
            if (!rules.OwedWithin(e.DeferredSince, now))
            {
                e.DeferredSince = -1;
                Say("actor " + shown + "'s popup face for " + shownPick + " is no longer owed: nothing bound to that pick completed within " + DeferralBoundSeconds.ToString(CultureInfo.InvariantCulture) + " s, vanilla's face stands");
                return null;
            }
            // A late carrier may still lift it while the deadline runs; a cleared pick is a decision against the face.
            if (e.Value == null || e.Clear || !rules.BoundToPopup(e.Pick, shownPick))
            {
                return null;
            }
            return e.Value;
        }

        private sealed class Entry
        {
            internal string Pick;
            internal string Value;
            internal bool Clear;
            internal double DeferredSince = -1;
        }
    }
}
