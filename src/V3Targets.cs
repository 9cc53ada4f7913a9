using System;
using System.Collections.Generic;

namespace CompetitiveRounds
{
    internal static class V3Targets
    {
        // The capable members of the present set, sorted.
        internal static int[] Capable(int[] present, Func<int, bool> cap3)
        {
            // Nulls yield an empty array; duplicates in present are kept.
            List<int> o = new List<int>();
            if (present != null) foreach (int p in present) if (cap3(p)) o.Add(p);
            o.Sort();
            return o.ToArray();
        }
        // Offer or not. Needs a settled activation and EVERY fighter provably capable.
        internal static bool ShouldOffer(int[] fighters, Func<int, bool> cap3, bool settled)
        {
            // An empty fighter list never offers, even though every member of it would trivially
            // be capable.
            if (!settled || fighters == null || fighters.Length == 0) return false;
            foreach (int f in fighters) if (!cap3(f)) return false;
            return true;
        }
    }
}
