using System;
using System.Collections.Generic;
using System.Text;

namespace CompetitiveRounds
{
    internal static class RoomRulesStrip
    {
        // Which rules the room finished on, as one line. A fallen-back
        // sync does not add a third category; it paints amber instead
        // (see IsFallback).
        internal enum Line
        {
            None = 0,
            SameCards,
            SameCardsOff,
            FriendlyFireOff,
            FriendlyFireOffSameCards,
            FriendlyFireOffSameCardsOff
        }

        // Off is the default for the same-cards fact, so together with
        // friendly fire on a default room is silent.
        internal enum SameCards
        {
            Off = 0,
            On,
            FellBack
        }

        // Six lines, and the two fell-back ones name BOTH parts, so the
        // line itself is enough and no per-part amber is needed.
        internal static Line Choose(bool friendlyFireOff, SameCards sameCards)
        {
            switch (sameCards)
            {
                case SameCards.On:
                    return friendlyFireOff ? Line.FriendlyFireOffSameCards : Line.SameCards;
                case SameCards.FellBack:
                    return friendlyFireOff ? Line.FriendlyFireOffSameCardsOff : Line.SameCardsOff;
                default:
                    // The default branch covers Off and any value outside the enum, so an unknown
                    // same-cards state never paints unless friendly fire is off.
                    return friendlyFireOff ? Line.FriendlyFireOff : Line.None;
            }
        }

        // The cfg key. Hiding the strip can only ever mean the screen
        // says nothing - it cannot change who is on which cards.
        internal static bool Paints(bool enabled, Line line)
        {
            return enabled && line != Line.None;
        }

        /// <summary>
        /// Exactly the two lines produced from SameCards.FellBack are amber; Choose never yields
        /// either one from On or Off, so amber always means the dealer fell back.
        /// </summary>
        internal static bool IsFallback(Line line)
        {
            return line == Line.SameCardsOff ||
                line == Line.FriendlyFireOffSameCardsOff;
        }

        internal static SelfTestResult SelfTest()
        {
            SelfTestResult r = new SelfTestResult();
            // Listed by hand rather than through Enum.GetValues, so a new SameCards member is not
            // tested until it is added here.
            SameCards[] all = { SameCards.Off, SameCards.On, SameCards.FellBack };

            Check(r, "default rules paint nothing", Choose(false, SameCards.Off) == Line.None,
                Choose(false, SameCards.Off).ToString());
            Check(r, "same cards alone names same cards",
                Choose(false, SameCards.On) == Line.SameCards,
                Choose(false, SameCards.On).ToString());
            Check(r, "a fell-back dealer alone says same cards is off",
                Choose(false, SameCards.FellBack) == Line.SameCardsOff,
                Choose(false, SameCards.FellBack).ToString());
            Check(r, "friendly fire off alone names friendly fire",
                Choose(true, SameCards.Off) == Line.FriendlyFireOff,
                Choose(true, SameCards.Off).ToString());
            Check(r, "friendly fire off with same cards names both",
                Choose(true, SameCards.On) == Line.FriendlyFireOffSameCards,
                Choose(true, SameCards.On).ToString());
            Check(r, "friendly fire off with a fell-back dealer names both",
                Choose(true, SameCards.FellBack) == Line.FriendlyFireOffSameCardsOff,
                Choose(true, SameCards.FellBack).ToString());

            // Every line the room can finish on has its own words, and no
            // two share: a player reading the strip has to tell the rooms
            // apart by it.
            HashSet<Line> lines = new HashSet<Line>();
            int pairs = 0;
            foreach (bool ff in new[] { false, true })
            {
                foreach (SameCards same in all)
                {
                    // The default pair is skipped here because it alone must map to None, which
                    // the first check already covers.
                    if (!ff && same == SameCards.Off)
                        continue;
                    // Counts only the five non-default pairs, skipping (false, Off); if a new enum
                    // member is added, the literal 5 below must change with it.
                    pairs++;
                    lines.Add(Choose(ff, same));
                }
            }
            // Five pairs mapping to five distinct lines, none of them None, proves Choose is
            // one-to-one over every room that has something to say.
            Check(r, "every non-default pair has its own line",
                pairs == 5 && lines.Count == 5 && !lines.Contains(Line.None),
                "pairs=" + pairs + " distinct=" + lines.Count);

            // Friendly fire appears EXACTLY for the ff:off pairs.
            bool ffOk = true;
            foreach (bool ff in new[] { false, true })
            {
                foreach (SameCards same in all)
                {
                    // All six pairs are walked here, including the default one, because the
                    // default pair must also not name friendly fire.
                    Line line = Choose(ff, same);
                    bool says = line == Line.FriendlyFireOff ||
                        line == Line.FriendlyFireOffSameCards ||
                        line == Line.FriendlyFireOffSameCardsOff;
                    if (says != ff)
                        ffOk = false;
                }
            }
            Check(r, "friendly fire is named exactly when it is off", ffOk, ffOk.ToString());

            // The paint rule: a key off is silence, a key on paints
            // everything the room has to say.
            bool offSilent = true;
            bool onPaints = true;
            foreach (bool ff in new[] { false, true })
            {
                foreach (SameCards same in all)
                {
                    Line line = Choose(ff, same);
                    if (Paints(false, line))
                        offSilent = false;
                    // With the key on, a line paints exactly when it is not None, so the only
                    // silent room is the default one.
                    if (Paints(true, line) != (line != Line.None))
                        onPaints = false;
                }
            }
            Check(r, "the cfg key off hides every line", offSilent, offSilent.ToString());
            Check(r, "the cfg key on paints every line but None", onPaints, onPaints.ToString());

            // Exactly the two fell-back lines go amber, the other four
            // stay neutral.
            Check(r, "only the fell-back lines are amber",
                IsFallback(Line.SameCardsOff) && IsFallback(Line.FriendlyFireOffSameCardsOff) &&
                !IsFallback(Line.SameCards) && !IsFallback(Line.FriendlyFireOff) &&
                !IsFallback(Line.FriendlyFireOffSameCards) && !IsFallback(Line.None),
                "SameCardsOff=" + IsFallback(Line.SameCardsOff) +
                " FriendlyFireOffSameCardsOff=" + IsFallback(Line.FriendlyFireOffSameCardsOff));

            // Control: on the same-cards-only chooser, a friendly-fire-off
            // room said NOTHING about its rules.
            Line twoLine = ChooseSameCardsOnly(true, SameCards.Off);
            // This passes only while the control chooser stays blind to friendly fire; if it ever
            // changes, this case stops showing what the friendly-fire lines add.
            Check(r, "the same-cards-only chooser says nothing for a friendly-fire-off room (control)",
                twoLine == Line.None && Choose(true, SameCards.Off) != twoLine,
                "old=" + twoLine + " new=" + Choose(true, SameCards.Off));

            return r;
        }

        // The control chooser, so the friendly-fire case above is provably
        // the thing that was added. Ignores friendly fire entirely.
        private static Line ChooseSameCardsOnly(bool friendlyFireOff, SameCards sameCards)
        {
            if (sameCards == SameCards.On)
                return Line.SameCards;
            if (sameCards == SameCards.FellBack)
                return Line.SameCardsOff;
            return Line.None;
        }

        /// <summary>
        /// Filled by Check in call order; Report holds one newline-terminated line per case.
        /// </summary>
        internal sealed class SelfTestResult
        {
            internal int Passed;
            internal int Failed;
            internal readonly StringBuilder Report = new StringBuilder();
        }

        private static void Check(SelfTestResult r, string name, bool ok, string got)
        {
            // Every check lands in exactly one counter, so Passed + Failed is the number of Check
            // calls, eleven as written.
            if (ok) r.Passed++; else r.Failed++;
            r.Report.Append(ok ? "PASS" : "FAIL")
                .Append(" | case=").Append(name)
                .Append(" | got=").Append(got ?? "(null)").Append('\n');
        }
    }
}
