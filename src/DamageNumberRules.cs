using System;
using System.Collections.Generic;

namespace CompetitiveRounds
{
    // Damage / heal popups: the amounts one player takes are summed over a short window
    // and shown as one signed number per window.
    internal static class DamageNumberRules
    {
        internal enum Kind { Damage, Heal }
        // Off hides both popups; Me shows the local fighter only (everyone on a spectator
        // seat); Everyone shows every fighter.
        internal enum Mode { Off, Me, Everyone }

        // One indicator per affected player - both kinds share the subject, so a heal and a
        // damage due in the same emission tick come out damage first.
        internal const float WindowDamage = 0.25f;
        internal const float WindowHeal = 0.75f;
        // A carry that never reaches the shown minimum is dropped after this long.
        internal const float CarryMax = 3f;
        // The fence's stale cutoff.
        internal const float FenceLife = 0.5f;

        // The lobby's max players plus two (at least one player), capped at SubjectCeiling.
        internal static int SubjectCapFor(int ffaLobbyMaxPlayers)
        {
            // A lobby size below 1 counts as 1. For example, 10 gives 12, 40 gives 16 (capped at
            // the ceiling) and 0 gives 3.
            return Math.Min((ffaLobbyMaxPlayers < 1 ? 1 : ffaLobbyMaxPlayers) + 2, SubjectCeiling);
        }
        internal const int SubjectCeiling = 16;
        internal const int MaxLive = 24;
        internal const float Life = 0.9f;
        internal const int SpectatorSentinel = -1;

        // Scratch list for the anchors CapAnchors evicts.
        private static readonly List<int> _staleAnchors = new List<int>();

        // The anchor map's bound: at the cap, only anchors with nothing left to draw are evicted.
        internal const int AnchorCap = 32;

        internal static int FormatDigits(string fmt)
        {
            // Only "F" or "f" followed by one character is accepted. Anything else, including null
            // and the empty string, gives 0 digits.
            if (fmt == null || fmt.Length != 2 || (fmt[0] != 'F' && fmt[0] != 'f')) return 0;
            int f = fmt[1] - '0';
            // A non-digit second character gives 0, and digits above 2 are capped, so "F5" yields
            // 2.
            return f < 0 || f > 9 ? 0 : Math.Min(f, 2);
        }
        // One decimal displays "16.2", so under F1 a sub-0.1 tick is indistinguishable from
        // zero. The floor is where a number first differs from 0.0/nothing.
        internal static double MinShowFromFormat(string fmt)
        {
            // The digit count maps to a floor of 1, 0.1 or 0.01. An unparsable format therefore
            // gets the coarsest floor of 1.
            return Math.Pow(10d, -FormatDigits(fmt));
        }

        internal static string Compose(Kind kind, float magnitude, string fmt)
        {
            int digits = FormatDigits(fmt);
            // The caller's string is kept only when its digit equals the capped count. Otherwise
            // an "F<n>" is rebuilt, so "F5" renders as F2 and "junk" renders as F0.
            string canon = (fmt != null && fmt.Length == 2 && (fmt[0] == 'F' || fmt[0] == 'f') && fmt[1] - '0' == digits) ? fmt : "F" + digits;
            // CurrentCulture decides the decimal separator, so "16.2" may render as "16,2".
            return (kind == Kind.Damage ? "-" : "+") + magnitude.ToString(canon, System.Globalization.CultureInfo.CurrentCulture);
        }

        internal static bool ShouldShow(Mode mode, int subjectViewId, int localViewId)
        {
            if (mode == Mode.Off) return false;
            // Under Me, a local id equal to SpectatorSentinel shows every subject, and otherwise
            // only the local fighter is shown.
            return mode != Mode.Me || localViewId == SpectatorSentinel || subjectViewId == localViewId;
        }

        // --- testable core ---

        // Only the observed drop may become a number; a rise or no change gives 0.
        internal static float AppliedDrop(float pre, float post)
        {
            float d = pre - post;
            return d > 0f ? d : 0f;
        }

        // At the cap, an incoming subject not yet in the map evicts every anchor whose
        // subject the engine no longer tracks (no open window); anchors still in use stay.
        internal static void CapAnchors<T>(Dictionary<int, T> anchors, int incoming, Engine engine)
        {
            // Nothing is evicted below the cap or when the incoming id already has an anchor. A
            // re-stamp never shrinks the map.
            if (anchors == null || anchors.Count < AnchorCap || anchors.ContainsKey(incoming)) return;
            // One static scratch list is shared by every call, so calls must not overlap.
            _staleAnchors.Clear();
            foreach (int id in anchors.Keys)
                if (engine == null || engine.Find(id) == null) _staleAnchors.Add(id);
            // Removal happens after the enumeration finishes, because changing a Dictionary while
            // enumerating its keys throws.
            for (int i = 0; i < _staleAnchors.Count; i++) anchors.Remove(_staleAnchors[i]);
            _staleAnchors.Clear();
        }

        // --- the live instance ---

        internal static readonly Engine Shared = new Engine();
        internal static void SetFormat(string fmt) { _fmt = fmt; }

        internal static Emission[] Tick(float now)
        {
            // With no format set, _fmt is null and the output uses F0 with a floor of 1.
            return Shared.Tick(now, _fmt);
        }

        // --- self test: the claim, its mutant, the control ---

        private struct Ev { internal float T; internal int S; internal Kind K; internal float M; internal Ev(float t, int s, Kind k, float m) { T = t; S = s; K = k; M = m; } }

        private static List<Emission> Sim(Engine e, Ev[] evs, float until, string fmt, int cap)
        {
            List<Emission> all = new List<Emission>();
            int idx = 0;
            // Ticks are 0.05 s apart. The 1e-4 slack stops float multiples such as 20*0.05 from
            // missing their intended tick.
            for (int tick = 0; tick * 0.05f <= until + 1e-4f; tick++)
            {
                float now = tick * 0.05f;
                // An event is noted in the first tick at or after its time, and that same tick is
                // flushed immediately after.
                while (idx < evs.Length && evs[idx].T <= now + 1e-4f)
                {
                    e.Note(evs[idx].S, evs[idx].K, evs[idx].M, evs[idx].T, cap);
                    idx++;
                }
                all.AddRange(e.Tick(now, fmt));
            }
            return all;
        }

        private static string Show(List<Emission> em)
        {
            var sb = new System.Text.StringBuilder("[");
            for (int i = 0; i < em.Count; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(em[i].Subject.ToString(System.Globalization.CultureInfo.InvariantCulture))
                  .Append(':').Append(em[i].Signed.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            }
            return sb.Append(']').ToString();
        }

        /// <summary>
        /// Sums of float amounts are compared with a 1e-3 tolerance, not by exact equality.
        /// </summary>
        private static bool Near(float a, float b) { return Math.Abs(a - b) < 1e-3f; }

        internal sealed class SelfTestResult
        {
            internal int Passed;
            internal int Failed;
            internal readonly System.Text.StringBuilder Report = new System.Text.StringBuilder();
        }

        // Mutants: each overrides one decision, so the test that guards it must go red.
        private sealed class ZeroWindowMutant : Engine   { internal override float Window(Kind kind) { return 0f; } }
        private sealed class ResetOnSuppressMutant : Engine { internal override void OnSuppressed(Acc a) { a.Clear(); } }
        private sealed class NoCarryMaxMutant : Engine   { internal override bool CarryExpired(float age) { return false; } }
        private sealed class SignedOneAccMutant : Engine { internal override Acc Slot(Subj s, Kind kind) { return s.Dmg; } }
        /// <summary>
        /// Every lookup returns the first tracked subject, so different ids share one accumulator.
        /// </summary>
        private sealed class KindOnlyKeyMutant : Engine  { internal override Subj Find(int subject) { return Subjects.Count > 0 ? Subjects[0] : null; } }
        private sealed class SilentRefusalMutant : Engine { internal override bool Refuse() { return true; } }
        /// <summary>
        /// Picks the latest birth time, so the freshest label is the one overwritten.
        /// </summary>
        private sealed class NewestFirstRing : Ring      { internal override int Victim() { int v = 0; for (int i = 1; i < MaxLive; i++) if (Born[i] > Born[v]) v = i; return v; } }
        private sealed class NoIncrementFence : Fence    { internal override int Increment(int d) { return d; } }
        private sealed class NeverStaleFence : Fence     { internal override bool Stale(float age) { return false; } }
        private sealed class NoFloorFence : Fence        { internal override int Decrement(int d) { return d - 1; } }
        private sealed class DrawGatedMutant : Engine    { internal override bool MayEmit() { return false; } }
        private sealed class NullTextMutant : Engine     { internal override string Text(Kind kind, float magnitude, string fmt) { return null; } }
        private sealed class HealFirstMutant : Engine    { internal override bool HealFirst(Subj s) { return true; } }

        internal static DamageNumberRules.SelfTestResult SelfTest()
        {
            DamageNumberRules.SelfTestResult result = new DamageNumberRules.SelfTestResult();

            // A1: a burst of damage inside one window is ONE indicator, one label.
            {
                Ev[] evs = {
                    new Ev(0.000f, 1, Kind.Damage, 11f),
                    new Ev(0.100f, 1, Kind.Damage, 11f),
                    new Ev(0.200f, 1, Kind.Damage, 11f),
                };
                List<Emission> prod = Sim(new Engine(), evs, 1.0f, "F0", 12);
                List<Emission> mut  = Sim(new ZeroWindowMutant(), evs, 1.0f, "F0", 12);
                List<Emission> ctrl = Sim(new Engine(), new Ev[] {
                    new Ev(0.0f, 1, Kind.Damage, 11f), new Ev(0.4f, 1, Kind.Damage, 11f), new Ev(0.8f, 1, Kind.Damage, 11f),
                }, 1.5f, "F0", 12);
                Check(result, "A1", "three damages inside WindowDamage are one entry of 33",
                    prod.Count == 1 && Near(prod[0].Signed, -33f), mut.Count != 1 || !Near(mut[0].Signed, -33f),
                    ctrl.Count == 3, "prod=" + Show(prod) + " mutant(window 0)=" + Show(mut) + " control(0.4 s apart)=" + Show(ctrl));
            }

            // A2: sub-threshold ticks carry until they cross MinShow; the mutant resets the
            //     carry on every suppressed tick.
            {
                Ev[] drip = {
                    new Ev(0.000f, 1, Kind.Damage, 0.4f), new Ev(0.500f, 1, Kind.Damage, 0.4f), new Ev(0.700f, 1, Kind.Damage, 0.4f),
                };
                List<Emission> prod = Sim(new Engine(), drip, 1.5f, "F0", 12);
                List<Emission> mut  = Sim(new ResetOnSuppressMutant(), drip, 1.5f, "F0", 12);
                // F2 shows two decimals, so 0.4 clears its 0.01 floor and emits at once.
                Engine f2 = new Engine();
                f2.Note(1, Kind.Damage, 0.4f, 0.000f, 12);
                List<Emission> ctrlF2 = new List<Emission>(f2.Tick(0.300f, "F2"));
                Check(result, "A2", "sub-threshold ticks carry until they cross MinShow",
                    prod.Count == 1 && Near(prod[0].Signed, -1.2f), mut.Count == 0,
                    ctrlF2.Count == 1 && Near(ctrlF2[0].Signed, -0.4f),
                    "prod=" + Show(prod) + " mutant(reset on suppress)=" + Show(mut) + " control(F2, first window)=" + Show(ctrlF2));
            }

            // A3: a trickle must NOT become one label seconds late.
            //     A lone 0.4 is dropped at CarryMax; a real hit still emits.
            {
                Ev[] tiny = { new Ev(0.000f, 1, Kind.Damage, 0.4f), new Ev(3.300f, 1, Kind.Damage, 0.7f) };
                List<Emission> prod = Sim(new Engine(), tiny, 3.7f, "F0", 12);
                List<Emission> mut  = Sim(new NoCarryMaxMutant(), tiny, 3.7f, "F0", 12);
                List<Emission> ctrl = Sim(new Engine(), new Ev[] { new Ev(0.000f, 1, Kind.Damage, 0.4f), new Ev(2.900f, 1, Kind.Damage, 0.7f) }, 3.5f, "F0", 12);
                Check(result, "A3", "a lone 0.4 is dropped at CarryMax and never emitted late",
                    prod.Count == 0, mut.Count != 0, ctrl.Count == 1 && Near(ctrl[0].Signed, -1.1f),
                    "prod=" + Show(prod) + " mutant(no CarryMax)=" + Show(mut) + " control(0.7 at CarryMax-0.1)=" + Show(ctrl));
            }

            // A4: damage and heal are not netted - without signs the -20/+20 cancel to 0.
            {
                Ev[] both = { new Ev(0.000f, 1, Kind.Damage, 20f), new Ev(0.050f, 1, Kind.Heal, 20f) };
                List<Emission> prod = Sim(new Engine(), both, 1.0f, "F0", 12);
                List<Emission> mut  = Sim(new SignedOneAccMutant(), both, 1.0f, "F0", 12);
                List<Emission> ctrl = Sim(new Engine(), new Ev[] { new Ev(0.000f, 1, Kind.Damage, 20f) }, 1.0f, "F0", 12);
                Check(result, "A4", "-20 and +20 in one window emit two entries",
                    prod.Count == 2 && Near(prod[0].Signed, -20f) && Near(prod[1].Signed, 20f), mut.Count != 2,
                    ctrl.Count == 1, "prod=" + Show(prod) + " mutant(one signed accumulator)=" + Show(mut) + " control(damage only)=" + Show(ctrl));
            }

            // A5: damage AND heal on TWO different subjects. A kind-only key folds them together.
            {
                Ev[] dmg = { new Ev(0.000f, 1, Kind.Damage, 11f), new Ev(0.050f, 2, Kind.Damage, 7f) };
                Ev[] mix = { new Ev(0.000f, 1, Kind.Damage, 11f), new Ev(0.050f, 1, Kind.Heal, 7f) };
                List<Emission> prod = Sim(new Engine(), dmg, 1.0f, "F0", 12);
                List<Emission> prodMix = Sim(new Engine(), mix, 1.0f, "F0", 12);
                List<Emission> mut = Sim(new KindOnlyKeyMutant(), dmg, 1.0f, "F0", 12);
                List<Emission> mutK = Sim(new SignedOneAccMutant(), mix, 1.0f, "F0", 12);
                bool pOk = prod.Count == 2 && prod[0].Subject == 1 && Near(prod[0].Signed, -11f) && prod[1].Subject == 2 && Near(prod[1].Signed, -7f);
                bool pkOk = prodMix.Count == 2 && Near(prodMix[0].Signed, -11f) && Near(prodMix[1].Signed, 7f);
                bool msubjRed = mut.Count != 2 || !Near(mut[0].Signed, -11f) || !Near(mut[1].Signed, -7f);
                bool mkindRed = mutK.Count != 2 || !Near(mutK[0].Signed, -11f) || !Near(mutK[1].Signed, 7f);
                List<Emission> ctrl = Sim(new Engine(), new Ev[] { new Ev(0.000f, 1, Kind.Damage, 11f), new Ev(0.050f, 1, Kind.Damage, 7f) }, 1.0f, "F0", 12);
                Check(result, "A5", "the accumulators are keyed by (subject, kind), each dimension separately",
                    pOk && pkOk, msubjRed && mkindRed, ctrl.Count == 1 && Near(ctrl[0].Signed, -18f),
                    "subject: prod=" + Show(prod) + " mutant(key on kind alone)=" + Show(mut)
                    + "; kind: prod=" + Show(prodMix) + " mutant(key on subject alone)=" + Show(mutK) + "; control(two damages, one subject)=" + Show(ctrl));
            }

            // A6: a subject past the cap is refused, and the refusal is counted.
            {
                Func<Engine, string> build = delegate (Engine e)
                {
                    bool inSecond = true;
                    for (int i = 1; i <= 12; i++) inSecond &= e.Note(i, Kind.Damage, 5f, 0f, 12);
                    int refusBefore = e.Refusals;
                    bool thirteenth = e.Note(13, Kind.Damage, 5f, 0f, 12);
                    bool again = e.Note(1, Kind.Damage, 5f, 0.01f, 12);
                    return (inSecond ? "12in" : "12out") + "|" + refusBefore + "|" + (thirteenth ? "13in" : "13out") + "|" + e.Refusals + "|" + (again ? "1on" : "1off");
                };
                string prod = build(new Engine());
                string mut = build(new SilentRefusalMutant());
                Engine ctrlEngine = new Engine();
                for (int i = 1; i <= 11; i++) ctrlEngine.Note(i, Kind.Damage, 5f, 0f, 12);
                bool twelfth = ctrlEngine.Note(12, Kind.Damage, 5f, 0f, 12);
                string want = "12in|0|13out|1|1on";
                Check(result, "A6", "a subject past SubjectCap is refused and counted; the first 12 keep accumulating",
                    prod == want, mut != want, twelfth && ctrlEngine.Refusals == 0,
                    "prod=" + prod + " mutant(silent refusal)=" + mut + " control(12th admitted)=" + twelfth + "/refusals " + ctrlEngine.Refusals);
            }

            // A7: the cap is FfaLobbyMaxPlayers + 2, ceilinged at 16.
            {
                Func<int, int> hard = delegate (int n) { return n + 2; };
                int a = SubjectCapFor(40), b = hard(40), c = SubjectCapFor(10);
                Check(result, "A7", "SubjectCap is FfaLobbyMaxPlayers+2, ceilinged at 16",
                    a == SubjectCeiling, b != SubjectCeiling, c == 12,
                    "prod(40)=" + a + " mutant(no ceiling)(40)=" + b + " control(10)=" + c);
            }

            // A8: at MaxLive a new entry retires the OLDEST, not the newest.
            {
                Func<Ring, string> build = delegate (Ring ring)
                {
                    for (int i = 0; i < MaxLive; i++) ring.Place(i * 0.001f);
                    float now = 0.024f;
                    int slot = ring.Place(now);
                    bool newestLive = ring.IsLive(23, now) && Near(ring.Born[23], 0.023f);
                    return slot + "|" + (newestLive ? "newest-live" : "newest-gone");
                };
                string prod = build(new Ring());
                string mut = build(new NewestFirstRing());
                Ring ringE = new Ring();
                for (int i = 0; i < 23; i++) ringE.Place(i * 0.001f);
                int ctrl = ringE.Place(0.5f);
                Check(result, "A8", "at MaxLive a new entry retires the oldest, never the newest",
                    prod == "0|newest-live", mut != "0|newest-live",
                    ctrl == 23 && ringE.Evictions == 0 && ringE.LiveCount(0.5f) == MaxLive,
                    "prod=" + prod + " mutant(newest first)=" + mut + " control(one free slot)=slot " + ctrl + " evictions " + ringE.Evictions);
            }

            // A9: a nested Enter is NOT outermost.
            {
                Func<Fence, bool> build = delegate (Fence fe)
                {
                    fe.Enter(7, 0f);
                    return fe.Enter(7, 0.001f).Outermost;
                };
                bool prod = build(new Fence());
                bool mut = build(new NoIncrementFence());
                bool ctrl = new Fence().Enter(8, 0f).Outermost;
                Check(result, "A9", "a nested Enter returns Outermost=false",
                    !prod, mut, ctrl, "prod inner outermost=" + prod + " mutant(no increment)=" + mut + " control(first Enter)=" + ctrl);
            }

            // A10: a fence entry whose Exit never arrives must not out-live FenceLife.
            {
                // The first Enter at 0 is stamped, the second at 0.001 restamps it, and the third
                // at 0.511 is 0.51 s later, just past FenceLife.
                Func<Fence, FenceResult> build = delegate (Fence fe)
                {
                    fe.Enter(7, 0f);                       // this Exit never arrives
                    fe.Enter(7, 0.001f);
                    return fe.Enter(7, 0.511f);            // past FenceLife
                };
                FenceResult prod = build(new Fence());
                FenceResult mut = build(new NeverStaleFence());
                Fence f = new Fence();
                f.Enter(7, 0f);
                bool ctrlOutermost = f.Enter(7, 0.010f).Outermost;   // the same calls, paired
                f.Exit(7);
                f.Exit(7);
                bool closed = !ctrlOutermost && f.Depth(7) == 0;
                Check(result, "A10", "a stranded fence entry expires: Outermost=true and Expired=true",
                    prod.Outermost && prod.Expired, !mut.Outermost || !mut.Expired, closed,
                    "prod=" + prod.Outermost + "/" + prod.Expired + " mutant(never stale)=" + mut.Outermost + "/" + mut.Expired + " control(paired inner)=" + ctrlOutermost + " depth " + f.Depth(7));
            }

            // A11: an unmatched Exit must not drive depth negative, or the next NESTED Enter comes
            //      back Outermost=true.
            {
                Func<Fence, string> build = delegate (Fence fe)
                {
                    fe.Enter(7, 0f);
                    fe.Exit(7);
                    fe.Exit(7);                             // unmatched
                    bool reopen = fe.Enter(7, 0.010f).Outermost;
                    bool nested = fe.Enter(7, 0.020f).Outermost;
                    return reopen + "|" + nested;
                };
                string prod = build(new Fence());
                string mut = build(new NoFloorFence());
                Fence f = new Fence();
                f.Enter(9, 0f);
                f.Exit(9);
                Check(result, "A11", "an unmatched Exit cannot drive depth negative",
                    prod == "True|False", mut != "True|False", f.Depth(9) == 0,
                    "prod=" + prod + " mutant(no floor)=" + mut + " control(matched pair) depth " + f.Depth(9));
            }

            // A12: the minimum shown magnitude comes from the format string, not a constant.
            {
                Func<string, double> hard = delegate (string s) { return 1d; };
                double f0 = MinShowFromFormat("F0"), f1 = MinShowFromFormat("F1"), f2 = MinShowFromFormat("F2");
                bool prod = Math.Abs(f0 - 1d) < 1e-9 && Math.Abs(f1 - 0.1) < 1e-9 && Math.Abs(f2 - 0.01) < 1e-9;
                bool mut = !(Math.Abs(hard("F0") - 1d) < 1e-9) || !(Math.Abs(hard("F1") - 0.1) < 1e-9) || !(Math.Abs(hard("F2") - 0.01) < 1e-9);
                Check(result, "A12", "MinShowFromFormat derives 1 / 0.1 / 0.01 from F0 / F1 / F2",
                    prod, mut, Math.Abs(f1 - 0.1) < 1e-9 && Math.Abs(f2 - 0.01) < 1e-9,
                    "prod=" + f0 + "/" + f1 + "/" + f2 + " mutant(constant)=" + hard("F0") + "/" + hard("F1") + "/" + hard("F2"));
            }

            // A13: a format string that cannot be parsed yields MinShow 1, not a 0.01 fallback.
            {
                Func<string, double> fallback01 = delegate (string s) { return s == "F1" ? 0.1 : s == "F2" ? 0.01 : s == "F0" ? 1d : 0.01; };
                double junk = MinShowFromFormat("junk"), nul = MinShowFromFormat(null), empty = MinShowFromFormat("");
                double mut = fallback01("junk");
                Check(result, "A13", "a junk format string yields MinShow 1",
                    Math.Abs(junk - 1d) < 1e-9 && Math.Abs(nul - 1d) < 1e-9 && Math.Abs(empty - 1d) < 1e-9,
                    !(Math.Abs(mut - 1d) < 1e-9), Math.Abs(MinShowFromFormat("F2") - 0.01) < 1e-9,
                    "prod(junk/null/empty)=" + junk + "/" + nul + "/" + empty + " mutant(fallback 0.01)=" + mut + " control(F2)=" + MinShowFromFormat("F2"));
            }

            // A14: a lone damage is emitted by the tick once its window passes, with nothing after it.
            {
                Ev[] lone = { new Ev(0.000f, 1, Kind.Damage, 12f) };
                List<Emission> prod = Sim(new Engine(), lone, 1.0f, "F0", 12);
                List<Emission> mut = Sim(new DrawGatedMutant(), lone, 1.0f, "F0", 12);
                Engine ctrlEngine = new Engine();
                ctrlEngine.Note(1, Kind.Damage, 12f, 0f, 12);
                int inWindow = ctrlEngine.Tick(0.1f, "F0").Length;
                Check(result, "A14", "a lone damage with nothing after it is emitted once WindowDamage passes",
                    prod.Count == 1 && Near(prod[0].Signed, -12f), mut.Count == 0, inWindow == 0,
                    "prod=" + Show(prod) + " mutant(emit only after a draw)=" + Show(mut) + " control(inside the window)=" + inWindow + " emitted");
            }

            // A15: the TEXT is rendered by the tick, so a draw only reads the emission.
            {
                Ev[] two = { new Ev(0.000f, 1, Kind.Damage, 12f), new Ev(0.000f, 2, Kind.Heal, 8f) };
                List<Emission> prod = Sim(new Engine(), two, 1.0f, "F0", 12);
                List<Emission> mut = Sim(new NullTextMutant(), two, 1.0f, "F0", 12);
                Func<List<Emission>, bool> ok = delegate (List<Emission> l)
                {
                    return l.Count == 2 && l[0].Text == "-12" && l[1].Text == "+8";
                };
                Engine ctrlEngine = new Engine();
                ctrlEngine.Note(1, Kind.Damage, 12f, 0f, 12);
                Emission[] fresh = ctrlEngine.Tick(0.05f, "F0");
                Check(result, "A15", "Tick returns render-ready text: -12 and +8",
                    ok(prod), !ok(mut), fresh.Length == 0,
                    "prod=" + (prod.Count > 0 ? prod[0].Text : "none") + "," + (prod.Count > 1 ? prod[1].Text : "none") + " mutant(text left for Draw)=" + (mut.Count > 0 ? (mut[0].Text ?? "null") : "none") + " control(unflushed)=" + fresh.Length + " entries");
            }

            // A16: when a heal and a damage come due in ONE tick, damage emits first,
            //      whatever order they were noted in.
            {
                Func<Engine, bool, string> build = delegate (Engine e, bool healNotedFirst)
                {
                    if (healNotedFirst) { e.Note(1, Kind.Heal, 5f, 0f, 12); e.Note(1, Kind.Damage, 10f, 0f, 12); }
                    else { e.Note(1, Kind.Damage, 10f, 0f, 12); e.Note(1, Kind.Heal, 5f, 0f, 12); }
                    return Show(new List<Emission>(e.Tick(1.0f, "F0")));
                };
                string want = "[1:-10 1:5]";                                // damage first, as -x : +y
                string prod = build(new Engine(), false);
                string mut = build(new HealFirstMutant(), false);
                string ctrl = build(new Engine(), true);                    // heal noted first
                Check(result, "A16", "a heal and a damage due in one tick emit damage first",
                    prod == want, mut != want, ctrl == want,
                    "prod=" + prod + " mutant(heal first)=" + mut + " control(input order reversed)=" + ctrl);
            }

            // A17: the visibility matrix, with its boundaries.
            {
                Func<Func<Mode, int, int, bool>, string> matrix = delegate (Func<Mode, int, int, bool> f)
                {
                    return "off:" + (!f(Mode.Off, 5, 5) && !f(Mode.Off, 6, 5))
                        + " me:" + (f(Mode.Me, 5, 5) && !f(Mode.Me, 6, 5) && f(Mode.Me, 6, SpectatorSentinel))
                        + " all:" + (f(Mode.Everyone, 6, 5) && f(Mode.Everyone, 5, 5));
                };
                Func<Mode, int, int, bool> prod = ShouldShow;
                Func<Mode, int, int, bool> mutOff = delegate (Mode mo, int s, int l) { return mo == Mode.Off ? s == l : ShouldShow(mo, s, l); };
                Func<Mode, int, int, bool> mutMe = delegate (Mode mo, int s, int l) { return mo != Mode.Me ? ShouldShow(mo, s, l) : s == l; };
                string want = "off:True me:True all:True";
                string got = matrix(prod), mOff = matrix(mutOff), mMe = matrix(mutMe);
                bool ctrl = prod(Mode.Everyone, 6, SpectatorSentinel) && mutMe(Mode.Everyone, 6, SpectatorSentinel);
                Check(result, "A17", "ShouldShow: Off never, Me the local fighter (everyone on a spectator seat), Everyone always",
                    got == want, mOff == "off:False me:True all:True" && mMe != want, ctrl,
                    "prod=" + got + " mutant(a Off shows local)=" + mOff + " mutant(b Me without the spectator degrade)=" + mMe + " control(Everyone, spectator)=" + ctrl);
            }

            // A18: the observed drop, not the slice size, and not a silence.
            {
                Func<Func<float, float, float, float>, string> eng = delegate (Func<float, float, float, float> bridge)
                {
                    Engine e = new Engine();
                    float[] pres = { 50f, 5f, 1f, 0.6f };
                    float[] slices = { 12f, 12f, 12f, 3f };
                    // The corrector: health falls by the slice, floored at 1 (or at itself below 1).
                    Func<float, float, float> correct = delegate (float pre, float slice)
                    {
                        float post = pre < 1f ? pre : 1f;
                        float damp = pre - slice;
                        return damp < post ? post : damp;
                    };
                    for (int i = 0; i < pres.Length; i++)
                    {
                        float post = correct(pres[i], slices[i]);
                        float drop = bridge(pres[i], post, slices[i]);
                        if (drop > 0f) e.Note(i + 1, Kind.Damage, drop, 0f, 12);
                    }
                    return Show(new List<Emission>(e.Tick(1.0f, "F0")));
                };
                // 50 -> 38, 5 -> 1 (floor), 1 -> 1 (borderline nothing), 0.6 -> 0.6 (nothing).
                string want = "[1:-12 2:-4]";
                // Worked numbers: 50 less a 12 slice gives 38, a drop of 12. 5 is floored to 1, a
                // drop of 4. 1 and 0.6 are already at their floor, so they drop nothing.
                string prod = eng(delegate (float pre, float post, float slice) { return AppliedDrop(pre, post); });
                string mutSlice = eng(delegate (float pre, float post, float slice) { return slice; });                    // emit the slice on every correction
                string mutSilent = eng(delegate (float pre, float post, float slice) { return 0f; });                      // emit nothing
                // the three shapes on their own: a rise and no change give 0, a drop gives itself
                bool four = AppliedDrop(10f, 12f) == 0f && AppliedDrop(10f, 10f) == 0f && Near(AppliedDrop(10f, 7.5f), 2.5f);
                Check(result, "A18", "a correction that lowers health emits its observed applied drop (floor taken), and one that lowers nothing emits nothing",
                    prod == want, mutSlice != want && mutSilent != want, four, "prod=" + prod
                        + " mutant(a slice magnitude)=" + mutSlice + " mutant(b silent correction)=" + mutSilent
                        + " control(rise and no-drop give 0, 10->7.5 gives 2.5)=" + four);
            }

            // A19: the anchor map's bound. A cap that empties the map loses anchors for
            //      labels still pending; the ratchet drops only entries the engine no
            //      longer tracks.
            {
                // Engine + map together: every stamp passes the cap, then notes the engine.
                Func<Action<Dictionary<int, int>, int, Engine>, string> turn = delegate (Action<Dictionary<int, int>, int, Engine> cap)
                {
                    Engine eng = new Engine();
                    Dictionary<int, int> map = new Dictionary<int, int>();
                    Action<int, float, float> stamp = delegate (int sid, float mag, float at)
                    {
                        cap(map, sid, eng);
                        map[sid] = sid;                                               // the anchor, by value
                        eng.Note(sid, Kind.Damage, mag, at, SubjectCeiling);          // WindowDamage 0.25
                    };
                    // Each of the 31 subjects is flushed half a second after its note, so all of
                    // them are stale by the time ids 100 and 200 arrive. The first of those fills
                    // the map to 32, and the second triggers the eviction.
                    for (int s = 1; s <= 31; s++) { stamp(s, 5f, s); eng.Tick(s + 0.5f, "F0"); }
                    stamp(100, 7f, 40f); stamp(200, 3f, 40.1f);
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    foreach (Emission em in eng.Tick(40.5f, "F0"))                    // both windows are past
                    {
                        sb.Append(em.Subject.ToString(System.Globalization.CultureInfo.InvariantCulture))
                          .Append(map.ContainsKey(em.Subject) ? ":kept " : ":LOST ");
                    }
                    return sb.Append("size=").Append(map.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToString();
                };
                string want = "100:kept 200:kept size=2";
                string got = turn(delegate (Dictionary<int, int> d, int sid, Engine eng) { CapAnchors(d, sid, eng); });
                // mutant: clear the whole map at the cap
                string cleared = turn(delegate (Dictionary<int, int> d, int sid, Engine eng) { if (d.Count >= AnchorCap && !d.ContainsKey(sid)) d.Clear(); });
                // the bound across a lobby that never repeats an id, mid-window
                int peak = 0, evictions = 0, held = 0;
                Dictionary<int, int> m = new Dictionary<int, int>();
                Engine floodEngine = new Engine();
                List<int> pend = new List<int>();
                for (int i = 0; i < 200; i++)
                {
                    float t = i * 0.1f;
                    floodEngine.Tick(t, "F0");
                    int incoming = 1000 + i;
                    pend.Clear();
                    foreach (int sid in m.Keys) if (floodEngine.Find(sid) != null) pend.Add(sid);
                    int before = m.Count;
                    CapAnchors(m, incoming, floodEngine);
                    if (m.Count < before) evictions++;
                    for (int p = 0; p < pend.Count; p++) if (!m.ContainsKey(pend[p])) held++;
                    m[incoming] = incoming;
                    floodEngine.Note(incoming, Kind.Damage, 1f, t, SubjectCeiling);
                    if (m.Count > peak) peak = m.Count;
                }
                // At the cap, a re-stamp of a subject already in the map evicts nothing.
                Dictionary<int, int> full = new Dictionary<int, int>();
                for (int i = 0; i < AnchorCap; i++) full[i] = i;
                CapAnchors(full, 5, new Engine());
                bool suppressed = full.Count == AnchorCap;
                bool restamps = true;
                Check(result, "A19", "at the anchor cap a new subject evicts only stale anchors: a pending label keeps its anchor and the map stays bounded",
                    got == want, cleared != want, peak <= AnchorCap && evictions > 1 && held == 0 && suppressed && restamps,
                    "prod=" + got + " mutant(the map cleared at the cap)=" + cleared
                        + " control(flood max=" + peak + " evictions=" + evictions + " held lost=" + held + " re-stamp at cap kept=" + suppressed + " cap=2*ceiling=" + restamps + ")");
            }

            return result;
        }

        private static void Check(DamageNumberRules.SelfTestResult r, string id, string claim, bool claimOk, bool mutantRed, bool controlOk, string got)
        {
            // A rule passes only when its claim holds, its mutant is caught, and its control
            // holds. A mutant that stays green fails the rule even if the claim is green.
            bool all = claimOk && mutantRed && controlOk;
            if (all) r.Passed++; else r.Failed++;
            r.Report.Append(all ? "PASS " : "FAIL ").Append(id).Append(' ').Append(claim)
                .Append(" | claim=").Append(claimOk ? "green" : "RED")
                .Append(" mutation=").Append(mutantRed ? "red" : "STAYED-GREEN")
                .Append(" control=").Append(controlOk ? "green" : "RED")
                .Append(" | got=").Append(got).Append('\n');
        }

        // One per subject; Dmg and Hl are its two accumulators.
        internal sealed class Subj
        {
            internal int Id;
            internal readonly Acc Dmg = new Acc();
            internal readonly Acc Hl = new Acc();
        }

        // OpenedAt == -1 is the closed state: the window opens at the first Note and
        // closes when the accumulator is cleared.
        internal sealed class Acc
        {
            /// <summary>
            /// Any negative OpenedAt means closed, so a window opened at time 0 counts as open.
            /// </summary>
            internal float OpenedAt = -1f;
            internal float Mag;
            internal bool Open { get { return OpenedAt >= 0f; } }
            internal void Clear() { OpenedAt = -1f; Mag = 0f; }
        }

        internal class Engine
        {
            internal readonly List<Subj> Subjects = new List<Subj>();
            internal readonly Ring Ring;
            internal int Refusals;
            private readonly List<Emission> _out = new List<Emission>();
            internal Engine() : this(new Ring()) {}
            internal Engine(Ring ring) { Ring = ring ?? new Ring(); }

            // A non-positive or infinite magnitude is ignored; a refused registration
            // returns false and is counted.
            internal bool Note(int subject, Kind kind, float magnitude, float now, int subjectCap)
            {
                // NaN fails the > 0 test too, so zero, negative, NaN and infinite amounts are all
                // skipped. They return true so they never count as refusals.
                if (!(magnitude > 0f) || float.IsInfinity(magnitude)) return true;   // not a refusal
                Subj s = Find(subject);
                if (s == null)
                {
                    // The cap is checked only for subjects not yet tracked. A subject already
                    // inside keeps accumulating even while the engine is full and refusing others.
                    if (Subjects.Count >= subjectCap) return Refuse();
                    s = new Subj { Id = subject };
                    Subjects.Add(s);
                }
                Acc a = Slot(s, kind);
                // Damage is stored negative and heal positive, so Signed carries the sign straight
                // through to the emission.
                a.Mag += kind == Kind.Heal ? magnitude : -magnitude;
                // Only the first Note opens the window; adding to an open window leaves its start
                // time alone.
                if (!a.Open) a.OpenedAt = now;
                return true;
            }

            internal virtual Subj Find(int subject)
            {
                for (int i = 0; i < Subjects.Count; i++)
                    if (Subjects[i].Id == subject) return Subjects[i];
                return null;
            }
            internal virtual Acc Slot(Subj s, Kind kind) { return kind == Kind.Heal ? s.Hl : s.Dmg; }
            internal virtual bool Refuse() { Refusals++; return false; }

            internal virtual float Window(Kind kind) { return kind == Kind.Heal ? WindowHeal : WindowDamage; }
            internal virtual bool CarryExpired(float age) { return age >= CarryMax; }
            internal virtual void OnSuppressed(Acc a) { }   // carry: stay open, stay accumulating

            internal virtual bool MayEmit() { return true; }
            internal virtual bool HealFirst(Subj s) { return false; }
            internal virtual string Text(Kind kind, float magnitude, string fmt) { return Compose(kind, magnitude, fmt); }

            internal Emission[] Tick(float now, string fmt)
            {
                // With no subjects there is nothing to flush, so the format is not even parsed.
                if (Subjects.Count == 0) return None;
                double minShow = MinShowFromFormat(fmt);
                _out.Clear();
                for (int i = 0; i < Subjects.Count; i++)
                {
                    Subj s = Subjects[i];
                    // Within one subject damage flushes before heal unless overridden. Subjects
                    // are visited in the order they were first noted.
                    if (HealFirst(s))
                    {
                        FlushOne(s, s.Hl, Kind.Heal, now, minShow, fmt);
                        FlushOne(s, s.Dmg, Kind.Damage, now, minShow, fmt);
                    }
                    else
                    {
                        FlushOne(s, s.Dmg, Kind.Damage, now, minShow, fmt);
                        FlushOne(s, s.Hl, Kind.Heal, now, minShow, fmt);
                    }
                }
                // A subject with both windows closed is dropped, which frees its place under the
                // subject cap. The loop runs backwards so RemoveAt does not shift the entries
                // still to be visited.
                for (int i = Subjects.Count - 1; i >= 0; i--)
                    if (!Subjects[i].Dmg.Open && !Subjects[i].Hl.Open) Subjects.RemoveAt(i);
                // _out is reused on every call, so the result is copied. With nothing due, the
                // shared empty None array is returned and nothing is allocated.
                return _out.Count > 0 ? _out.ToArray() : None;
            }

            private void FlushOne(Subj s, Acc a, Kind slotKind, float now, double minShow, string fmt)
            {
                if (!a.Open) return;
                // Age counts from the first Note of the window, since OpenedAt is set only while
                // closed. Later notes never push the flush back: notes at 0, 0.1 and 0.2 s all
                // flush together at the 0.25 s tick as one -33.
                float age = now - a.OpenedAt;
                if (age < Window(slotKind)) return;                 // this slot's window is still open

                float mag = Math.Abs(a.Mag);
                // The 1e-6 slack lets a float sum that lands just under the floor still show;
                // three 0.4 ticks under F0 sum to about 1.2 and clear the floor of 1. MayEmit is
                // checked here rather than earlier so a gated emission falls through to the carry
                // or expiry branches instead of being lost.
                if (mag + 1e-6 >= minShow && MayEmit())
                {
                    // The sign of the accumulated value picks the kind, so the label always agrees
                    // with Signed even if one slot held both signs.
                    Kind outKind = a.Mag < 0f ? Kind.Damage : Kind.Heal;
                    // Text is rendered here so a consumer only reads the emission. The magnitude
                    // passed in is the absolute value and Compose adds the sign.
                    _out.Add(new Emission { Subject = s.Id, Kind = outKind, Signed = a.Mag, Text = Text(outKind, mag, fmt), Slot = Ring.Place(now) });
                    a.Clear();
                }
                else if (CarryExpired(age))
                {
                    a.Clear();                                      // the trickle ended: drop it, do not splash
                }
                else
                {
                    OnSuppressed(a);                                // carry until it shows or expires
                }
            }
        }

        // Tracks nested entries per subject: only the first entry of a stack is outermost,
        // and an entry left open past FenceLife expires.
        internal class Fence
        {
            internal int Expirations;
            private struct F { internal int Depth; internal float StampedAt; }
            private readonly Dictionary<int, F> _m = new Dictionary<int, F>();

            internal FenceResult Enter(int subject, float now)
            {
                F f;
                bool expired = false;
                // A leftover past FenceLife is a stranded entry - an Exit that never
                // arrived - not a live stack.
                if (_m.TryGetValue(subject, out f) && f.Depth != 0 && Stale(now - f.StampedAt))
                {
                    f.Depth = 0;
                    expired = true;
                    Expirations++;
                }
                // The depth before this push decides Outermost. After an expiry it is 0, so the
                // entry that recovers the stack counts as outermost.
                int nest = f.Depth;
                f.Depth = Increment(nest);
                f.StampedAt = now;
                _m[subject] = f;
                // Past 64 subjects, every entry whose last Enter is older than FenceLife is
                // removed, whatever its depth. The one just written survives because its age is 0.
                if (_m.Count > 64) Prune(now);
                // Outermost is the FIRST entry of THIS fence's stack (depth was 0), not
                // "its stack is now 1" - after an expiry the new outermost itself pushes to 1.
                return new FenceResult { Outermost = nest == 0, Expired = expired };
            }

            internal void Exit(int subject)
            {
                F f;
                // An Exit for a subject with no entry is ignored rather than creating one.
                if (!_m.TryGetValue(subject, out f)) return;
                f.Depth = Decrement(f.Depth);
                _m[subject] = f;
            }

            internal int Depth(int subject) { F f; return _m.TryGetValue(subject, out f) ? f.Depth : 0; }
            internal int Count { get { return _m.Count; } }

            internal virtual int Increment(int d) { return d + 1; }
            /// <summary>
            /// Depth is floored at 0, so a surplus Exit cannot make a later nested Enter look
            /// outermost.
            /// </summary>
            internal virtual int Decrement(int d) { return d <= 0 ? 0 : d - 1; }
            /// <summary>
            /// The comparison is strict: an age of exactly FenceLife still counts as live.
            /// </summary>
            internal virtual bool Stale(float age) { return age > FenceLife; }

            private void Prune(float now)
            {
                var dead = new List<int>();
                foreach (KeyValuePair<int, F> kv in _m)
                    if (Stale(now - kv.Value.StampedAt)) dead.Add(kv.Key);
                foreach (int k in dead) _m.Remove(k);
            }
        }

        internal struct FenceResult
        {
            internal bool Outermost;
            internal bool Expired;
        }

        // Up to MaxLive on-screen labels; when full, a new entry takes a slot whose label
        // has already expired (Life), falling back to the OLDEST. Evictions counts those
        // overwrites.
        internal class Ring
        {
            internal int Evictions;
            /// <summary>
            /// The array length must match MaxLive; Place and Victim index up to MaxLive.
            /// </summary>
            internal readonly float[] Born = new float[MaxLive];
            internal readonly bool[] Used = new bool[MaxLive];
            internal bool IsLive(int i, float now) { return Used[i] && (now - Born[i]) < Life; }
            internal int Place(float now)
            {
                // The lowest-index slot whose label has passed Life, or was never used, is reused
                // first; an eviction happens only when all MaxLive labels are still live.
                for (int i = 0; i < MaxLive; i++)
                {
                    if (!IsLive(i, now))
                    {
                        Used[i] = true;
                        Born[i] = now;
                        return i;
                    }
                }
                // Every slot still draws: recycle the oldest label's slot.
                int v = Victim();
                Evictions++;
                Used[v] = true;
                Born[v] = now;
                return v;
            }
            internal virtual int Victim()
            {
                int oldest = 0;
                // The strict < keeps the lowest index when birth times tie.
                for (int i = 1; i < MaxLive; i++) if (Born[i] < Born[oldest]) oldest = i;
                return oldest;
            }
            internal int LiveCount(float now)
            {
                int c = 0;
                for (int i = 0; i < MaxLive; i++) if (IsLive(i, now)) c++;
                return c;
            }
        }

        internal struct Emission
        {
            internal int Subject;
            internal Kind Kind;
            internal float Signed;
            internal string Text;
            internal int Slot;
        }

        internal static readonly Emission[] None = new Emission[0];
        // One fence per kind.
        internal static readonly Fence DamageFence = new Fence();
        internal static readonly Fence HealFence = new Fence();
        private static string _fmt;
    }
}
