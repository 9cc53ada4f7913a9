/*
 * Decides, without keeping state, how the title ladder shows and whether it can be bought.
 * HeldTier and NextTier find the owned and next tiers from the rung list. Decide uses them to pick
 * the label, the threshold and a purchasable rung, then gates the buy on account, shop listing and
 * gold balance. Progress fills the bar from the held tier's threshold to the one Decide chose.
 * StateOf classifies single rungs, and PlanSection picks which shop lines to render.
 */
using System;
using System.Collections.Generic;

namespace CompetitiveRounds
{
    /// <summary>Pure decision table for the title ladder's label, buy gate and progress.</summary>
    internal static class TitleLadderRules
    {
        internal enum Label { Buy, Upgrade, Maxed }
        internal enum Reason { None, NoRungs, NoAccount, ShopLoading, NotOnSale, NotEnoughGold, EarnedByPlay }
        internal enum TierState { Current, Owned, Next, Locked }

        /// <summary>
        /// Several rungs may share a tier, as with differently priced SKUs, which is why
        /// HeldRungIndex and Decide choose among duplicates.
        /// </summary>
        internal struct Rung
        {
            public int Tier;
            public string Sku;
            public int Price;
            public int Threshold;
            public bool Owned;
            public bool Active;
        }

        internal struct Decision
        {
            public Label Label;
            public bool Enabled;
            public Reason Reason;
            public int Held;
            public int NextTier;          // 0 = none available/earnable above held
            public string TargetSku;      // only when Enabled
            public int Price;
            public int Threshold;
            /// <summary>
            /// Games still needed to reach the next tier's threshold; never negative.
            /// </summary>
            public int SeriesToGo;
        }

        /// <summary>Highest rung the account owns; 0 when it owns none.</summary>
        internal static int HeldTier(IList<Rung> rungs)
        {
            // Example: owned rungs at tiers 1 and 3 give 3.
            int t = 0;
            if (rungs == null) return 0;
            for (int i = 0; i < rungs.Count; i++) if (rungs[i].Owned && rungs[i].Tier > t) t = rungs[i].Tier;
            return t;
        }

        /// <summary>Lowest tier strictly above <paramref name="held"/>; 0 at/above max.</summary>
        internal static int NextTier(IList<Rung> rungs, int held)
        {
            // Example: tiers 1, 2 and 3 with held 1 give 2; with held 3 they give 0.
            int t = 0;
            if (rungs == null) return 0;
            for (int i = 0; i < rungs.Count; i++)
            {
                int r = rungs[i].Tier;
                if (r > held && (t == 0 || r < t)) t = r;
            }
            return t;
        }

        /// <summary>Index of the owned rung at the held tier, preferring the active one; -1 when none.</summary>
        internal static int HeldRungIndex(IList<Rung> rungs, int held)
        {
            // A held tier of 0 means nothing is owned, so there is no index.
            if (rungs == null || held <= 0) return -1;
            int best = -1;
            for (int i = 0; i < rungs.Count; i++)
            {
                var r = rungs[i];
                if (!r.Owned || r.Tier != held) continue;
                if (r.Active) return i;
                if (best < 0) best = i;
            }
            return best;
        }

        /// <summary>
        /// Checks run in a fixed order and the first that fails sets Reason: no rungs, maxed,
        /// earn-only, no account, listing loading, not listed, balance loading, not enough gold.
        /// </summary>
        internal static Decision Decide(IList<Rung> rungs, int games, bool account,
            IDictionary<string, int> listing, int? balance)
        {
            var d = new Decision();
            if (rungs == null || rungs.Count == 0) { d.Label = Label.Buy; d.Reason = Reason.NoRungs; return d; }
            d.Held = HeldTier(rungs);
            d.NextTier = NextTier(rungs, d.Held);
            if (d.NextTier == 0) { d.Label = Label.Maxed; d.Reason = Reason.None; return d; }
            d.Label = d.Held == 0 ? Label.Buy : Label.Upgrade;
            bool gated = false; int pick = -1;
            for (int i = 0; i < rungs.Count; i++)
            {
                var g = rungs[i];
                if (g.Tier == d.NextTier)
                {
                    // The threshold comes from the first rung at the next tier, in list order.
                    if (!gated) { d.Threshold = g.Threshold; gated = true; }
                    // The buy target is the first unowned rung at that tier with a positive price
                    // and a SKU.
                    if (pick < 0 && !g.Owned && g.Price > 0 && !string.IsNullOrEmpty(g.Sku)) pick = i;
                }
            }
            // Example: threshold 10 with 4 games gives 6.
            d.SeriesToGo = System.Math.Max(0, d.Threshold - games);
            if (pick < 0) { d.Reason = Reason.EarnedByPlay; return d; }   // earn-only
            var r = rungs[pick]; d.Price = r.Price;
            if (!account) { d.Reason = Reason.NoAccount; return d; }
            if (listing == null) { d.Reason = Reason.ShopLoading; return d; }
            if (!listing.TryGetValue(r.Sku, out var listed)) { d.Reason = Reason.NotOnSale; return d; }
            // The shop's listed price replaces the rung's own price.
            d.Price = listed;
            if (!balance.HasValue) { d.Reason = Reason.ShopLoading; return d; }
            if (balance.Value < listed) { d.Reason = Reason.NotEnoughGold; return d; }
            d.Enabled = true; d.TargetSku = r.Sku; d.Reason = Reason.None;
            return d;
        }

        /// <summary>
        /// Owned rungs are Current at the held tier, otherwise Owned; unowned ones are Next at the
        /// next tier, otherwise Locked.
        /// </summary>
        internal static TierState StateOf(Rung r, int held, int next)
        {
            if (r.Owned) return r.Tier == held ? TierState.Current : TierState.Owned;
            return r.Tier == next ? TierState.Next : TierState.Locked;
        }

        /// <summary>0..1 fill from the held rung's threshold to the next rung's threshold.</summary>
        internal static float Progress(IList<Rung> rungs, int games, Decision d)
        {
            if (d.Held <= 0) return 0f;
            if (d.NextTier == 0) return 1f;
            // The start is the highest threshold among rungs at the held tier.
            int num = 0;
            if (rungs != null)
            {
                for (int i = 0; i < rungs.Count; i++)
                {
                    if (rungs[i].Tier == d.Held && rungs[i].Threshold > num) num = rungs[i].Threshold;
                }
            }
            // Example: held threshold 5, next 15 and 10 games give (10-5)/10 = 0.5; a span of zero
            // or less gives 0.
            int den = d.Threshold - num;
            if (den <= 0) return 0f;
            float f = (float)(games - num) / den;
            // Values below 0 clamp to 0 and values above 1 clamp to 1.
            if (!(f < 0f)) { if (!(f > 1f)) return f; return 1f; }
            return 0f;
        }

        /// <summary>Which lines to render (non-empty, unique, at most <paramref name="pool"/>) and the
        /// SKUs they carry.</summary>
        internal static SectionPlan PlanSection(IList<string> lineIds,
            IList<IList<string>> lineSkus, int pool)
        {
            // Returns indices into lineIds. Empty ids are skipped without counting, repeats go to
            // Repeats even after the pool is full, and unique ids past the pool go to Unrendered.
            // Only rendered lines add their non-empty SKUs to Folded.
            var plan = new SectionPlan();
            if (lineIds == null) return plan;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < lineIds.Count; i++)
            {
                string id = lineIds[i];
                if (string.IsNullOrEmpty(id)) continue;
                if (!seen.Add(id)) { plan.Repeats++; continue; }
                if (plan.Lines.Count >= pool) { plan.Unrendered++; continue; }
                plan.Lines.Add(i);
                var skus = lineSkus != null && i < lineSkus.Count ? lineSkus[i] : null;
                if (skus != null) for (int s = 0; s < skus.Count; s++) if (!string.IsNullOrEmpty(skus[s])) plan.Folded.Add(skus[s]);
            }
            return plan;
        }

        internal sealed class SectionPlan
        {
            internal readonly List<int> Lines = new List<int>();
            internal readonly HashSet<string> Folded = new HashSet<string>(StringComparer.Ordinal);
            internal int Unrendered;
            internal int Repeats;
        }
    }
}
