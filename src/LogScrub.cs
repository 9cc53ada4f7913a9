using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace CompetitiveRounds
{
    // Takes the local identity out of a log bundle before it leaves the machine: account names in
    // profile paths (any account's, in each separator spelling a log writes), the local account
    // name standing alone, and the local Steam id and session token.
    internal static class LogScrub
    {
        internal const string AccountMark = "<user>";
        internal const string SteamIdMark = "<steam-id>";
        internal const string TokenMark = "<session-token>";

        // A scrub that runs this long has failed, and the bundle is withheld.
        private static readonly TimeSpan Limit = TimeSpan.FromSeconds(5);

        // The folder that holds the accounts' profiles, after a drive or at a path's start, then
        // the account's folder. Separators: \, / or \\ (a log's escaped strings), mixed.
        private static readonly Regex ProfilePath = new Regex(
            @"(?<lead>(?:[A-Za-z]:|(?<![\w.]))(?:\\\\?|/)(?:Users|Documents and Settings|home)(?:\\\\?|/))(?<name>[^\\/\s""'*?<>|:]+)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Limit);

        internal sealed class SelfTestResult
        {
            internal readonly StringBuilder Report = new StringBuilder();
            internal int Passed;
            internal int Failed;
        }

        // The scrubbed text, with the count of strings it replaced; null when the scrub could not
        // finish, so the caller withholds the text rather than send it unscrubbed.
        internal static string Scrub(string text, IEnumerable<string> accounts, string steamId, string token, out int replacements)
        {
            int n = 0;
            try
            {
                // Accounts first: a local account's folder name may hold a space, which the path
                // rule stops at.
                foreach (string account in accounts ?? new string[0])
                {
                    if (string.IsNullOrEmpty(account)) continue;
                    text = Regex.Replace(text, @"(?<![\w])" + Regex.Escape(account) + @"(?![\w])",
                        m => { n++; return AccountMark; }, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Limit);
                }
                text = ProfilePath.Replace(text, m => { n++; return m.Groups["lead"].Value + AccountMark; });
                text = ReplaceAll(text, steamId, SteamIdMark, ref n);
                text = ReplaceAll(text, token, TokenMark, ref n);
                replacements = n;
                return text;
            }
            catch (Exception)
            {
                replacements = -1;
                return null;
            }
        }

        private static string ReplaceAll(string text, string secret, string mark, ref int n)
        {
            if (string.IsNullOrEmpty(secret)) return text;
            for (int at = text.IndexOf(secret, StringComparison.Ordinal); at >= 0; at = text.IndexOf(secret, at + 1, StringComparison.Ordinal)) n++;
            return text.Replace(secret, mark);
        }

        // Canned cases for the account "alice": her profile path in four separator spellings, a
        // second account's path, her bare name, and two inputs that must come back untouched.
        internal static SelfTestResult SelfTest()
        {
            string[][] cases =
            {
                new[] { "backslash", @"C:\Users\alice\AppData\LocalLow\x\Player.log", @"C:\Users\<user>\AppData\LocalLow\x\Player.log" },
                new[] { "slash", "C:/Users/alice/Documents/x.txt", "C:/Users/<user>/Documents/x.txt" },
                new[] { "escaped", @"""path"":""C:\\Users\\alice\\Desktop""", @"""path"":""C:\\Users\\<user>\\Desktop""" },
                new[] { "mixed", @"Z:\home/alice\.steam/x", @"Z:\home/<user>\.steam/x" },
                new[] { "second account", @"loaded C:\Users\bob\Desktop\mods", @"loaded C:\Users\<user>\Desktop\mods" },
                new[] { "bare name", "[AUTH] alice signed in", "[AUTH] <user> signed in" },
                new[] { "untouched path", @"D:\Games\Steam\steamapps\common\Game\BepInEx\LogOutput.log", @"D:\Games\Steam\steamapps\common\Game\BepInEx\LogOutput.log" },
                new[] { "untouched word", "malice and palace", "malice and palace" },
            };
            var result = new SelfTestResult();
            foreach (string[] c in cases)
            {
                string got = Scrub(c[1], new[] { "alice" }, null, null, out int n);
                bool pass = got == c[2];
                if (pass) result.Passed++;
                else result.Failed++;
                result.Report.Append(c[0]).Append(pass ? ": PASS (" + n + " replaced)" : ": FAIL, got " + (got ?? "(null)")).Append('\n');
            }
            return result;
        }
    }
}
