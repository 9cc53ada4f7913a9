using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace CompetitiveRounds
{
    // How a card moves under its dance, and a dancing body with it: a bob up on every beat and a
    // sway across two beats. Dance "0" (None) keeps the card still.
    internal static class PlayerCardMotion
    {
        internal const float Beat = 0.5f;
        internal const float Bob = 0.25f;
        internal const float Sway = 0.5f;

        // Dance ids travel as decimal text; only a positive id is a dance.
        internal static bool IsDance(string id)
        {
            return int.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out int n) && n > 0;
        }

        // The offset t seconds into the dance: x the sway, y the bob.
        internal static Vector3 At(string danceId, float t)
        {
            if (!IsDance(danceId)) return new Vector3(0f, 0f, 0f);
            double phase = Math.PI * t / Beat;
            return new Vector3(Sway * (float)Math.Sin(phase / 2.0), Bob * (float)Math.Abs(Math.Sin(phase)), 0f);
        }

        // Test lever: the offsets of one sway (two beats) of the dance, a quarter beat apart.
        internal static void DevRun(string arg)
        {
            string id = (arg ?? "").Trim();
            if (!IsDance(id))
            {
                Plugin.Log.LogInfo("[PC] motion " + id + ": no dance, the card stays still");
                return;
            }
            var sb = new StringBuilder("[PC] motion dance " + id + ":");
            for (int i = 0; i <= 8; i++)
            {
                float t = i * Beat / 4f;
                Vector3 o = At(id, t);
                sb.Append(' ').Append(t.ToString("F3", CultureInfo.InvariantCulture)).Append('=')
                  .Append(o.x.ToString("F2", CultureInfo.InvariantCulture)).Append('/')
                  .Append(o.y.ToString("F2", CultureInfo.InvariantCulture));
            }
            Plugin.Log.LogInfo(sb.ToString());
        }
    }
}
