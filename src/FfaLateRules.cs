using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CompetitiveRounds
{
    // The late-entry records of an FFA room: the epoch record (who entered which slot, and how),
    // the server's grants, and the hashes the readmit digest is written with.
    internal static class FfaLateRules
    {
        // One epoch entry, keyed by (slot, actor). A schema-2 entry also carries its kind ('s'
        // seated, 'l' late, 'r' readmitted), the game it entered and, for kind 'r', the sha256
        // verifier of the seat's token; an older entry only maps the slot to the actor.
        internal struct EpochEntry
        {
            internal readonly int Slot;
            internal readonly int Actor;
            internal readonly char Kind;
            internal readonly int Game;
            internal readonly int V;
            internal readonly string Verifier;

            internal EpochEntry(int slot, int actor) : this(slot, actor, '\0', -1, 1, null) { }

            internal EpochEntry(int slot, int actor, char kind, int game, int v, string verifier)
            {
                Slot = slot;
                Actor = actor;
                Kind = kind;
                Game = game;
                V = v;
                Verifier = verifier;
            }
        }

        // A room's epoch record: its entries in the order they were made.
        internal sealed class EpochRecord
        {
            internal readonly List<EpochEntry> Entries = new List<EpochEntry>();
        }

        // A server grant: the actor let into the slot, and as what ('s', 'l' or 'r').
        internal struct GrantEntry
        {
            internal int Slot;
            internal int Actor;
            internal char Kind;
        }

        // The slot's kind:"r" entry among the record's first `upto` entries (all of them when upto
        // is negative): the latest schema-2 one, since a later readmission supersedes an earlier.
        internal static bool KindREntry(EpochRecord record, int slot, int upto, out EpochEntry entry)
        {
            entry = default(EpochEntry);
            if (record == null) return false;
            int limit = upto < 0 ? record.Entries.Count : System.Math.Min(upto, record.Entries.Count);
            bool found = false;
            for (int i = 0; i < limit; i++)
            {
                var e = record.Entries[i];
                if (e.Slot == slot && e.Kind == 'r' && e.V == 2) { entry = e; found = true; }
            }
            return found;
        }

        // 64-bit FNV-1a over the text's UTF-8 bytes.
        internal static ulong Fnv64(string s)
        {
            ulong h = 14695981039346656037UL;
            foreach (byte b in Encoding.UTF8.GetBytes(s ?? ""))
            {
                h ^= b;
                h *= 1099511628211UL;
            }
            return h;
        }

        // Sixteen lowercase hex digits.
        internal static string Hex16(ulong v) { return v.ToString("x16", CultureInfo.InvariantCulture); }
    }
}
