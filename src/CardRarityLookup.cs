namespace CompetitiveRounds
{
    internal static class CardRarityLookup
    {
        private const string CloneSuffix = "(Clone)";

        // A card's name as its prefab is named: a spawned copy's "(Clone)" suffixes and the space
        // before them dropped.
        internal static string GetCanonicalName(string name)
        {
            if (name == null) return null;
            string n = name.Trim();
            while (n.EndsWith(CloneSuffix, System.StringComparison.Ordinal)) n = n.Substring(0, n.Length - CloneSuffix.Length).TrimEnd();
            return n;
        }
    }
}
