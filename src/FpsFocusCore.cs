/*
 * Folds frames into a sticky unfocused state, turns that state into a 1/0 bucket flag, and writes
 * flag lists as comma-separated text with Encode. EncodeRetained then picks a subset of an encoded
 * list by index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace CompetitiveRounds
{
    // Tracks whether any frame ran without window focus and encodes the per-bucket flags.
    internal static class FpsFocusCore
    {
        /// <summary>
        /// Sticky OR: once any frame arrives unfocused, the result stays true for every later frame
        /// until the caller starts from false again.
        /// </summary>
        internal static bool ObserveFrame(bool anyUnfocusedFrame, bool focused, float dt)
        {
            return anyUnfocusedFrame || !focused;
        }

        // 1 only when no frame has gone unfocused.
        internal static int BucketFlag(bool anyUnfocusedFrame)
        {
            return anyUnfocusedFrame ? 0 : 1;
        }

        /// <summary>
        /// Output follows the order of retainedIndices, so "1,0,1" with indices [2,0] gives "1,1";
        /// one out-of-range index empties the whole result.
        /// </summary>
        internal static string EncodeRetained(string flagsCsv, IList<int> retainedIndices)
        {
            if (string.IsNullOrEmpty(flagsCsv) || retainedIndices == null || retainedIndices.Count == 0)
            {
                return "";
            }
            string[] all = flagsCsv.Split(',');
            StringBuilder sb = new StringBuilder(retainedIndices.Count * 2);
            for (int k = 0; k < retainedIndices.Count; k++)
            {
                int j = retainedIndices[k];
                if (j < 0 || j >= all.Length) { return ""; }
                if (k > 0) { sb.Append(','); }
                sb.Append(all[j]);
            }
            return sb.ToString();
        }

        internal static string Encode(IList<int> flags)
        {
            if (flags == null || flags.Count == 0) { return ""; }
            StringBuilder sb = new StringBuilder(flags.Count * 2);
            for (int i = 0; i < flags.Count; i++)
            {
                if (i > 0) { sb.Append(','); }
                // Any nonzero flag is written as 1, so [3,0,-2] encodes as "1,0,1".
                sb.Append((flags[i] != 0 ? 1 : 0).ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }
    }
}
