using System;

namespace CompetitiveRounds
{
    internal static class HookGuard
    {
        // Delegates and adapters may fail unexpectedly; the fault is swallowed.
        internal static void Run(Action body) { try { body(); } catch { } }

        // A native entry prefix contains its own failures. On a fault the result comes from
        // onFault (true if absent or failing); the completion action always runs.
        internal static bool Prefix(Func<bool> decide, Func<Exception, bool> onFault, Action<bool> after)
        {
            bool r;
            try { r = decide(); }
            catch (Exception ex)
            {
                // A fault inside onFault also falls back to true.
                try { r = onFault != null ? onFault(ex) : true; } catch { r = true; }
            }
            // A failure in after is swallowed and does not change the returned result.
            if (after != null) { try { after(r); } catch { } }
            return r;
        }
    }
}
