using System.Collections.Generic;

namespace CompetitiveRounds
{
    // The shared card sequence of a same-cards room: every fighter draws the same offers in turn.
    internal static class FfaCardSequence
    {
        // Whether the sequence deals this game's offers.
        internal static bool ActiveThisGame;

        private static readonly Dictionary<int, int> DrawIndex = new Dictionary<int, int>();

        // How far the player has drawn into the sequence; -1 before its first draw.
        internal static int DrawIndexOf(int playerId)
        {
            return DrawIndex.TryGetValue(playerId, out int index) ? index : -1;
        }

        internal static void SetDrawIndex(int playerId, int index)
        {
            DrawIndex[playerId] = index;
        }

        // The sequence as the offer rules rebuild it: no same-cards dealer announces sets in this
        // build, so no set is known and no no-repeat card is used yet.
        internal static FfaReadmitRules.SeqState SeqStateNow()
        {
            return new FfaReadmitRules.SeqState { SetAt = set => null, UsedNoRepeatFold = new HashSet<string>() };
        }

        // Every card the game offers, one weight each.
        internal static FfaReadmitRules.OfferPool OfferPoolNow()
        {
            var pool = new FfaReadmitRules.OfferPool();
            CardChoice cc = CardChoice.instance;
            if (cc != null && cc.cards != null)
                foreach (CardInfo card in cc.cards)
                    if (card != null) pool.Add(FactsOf(card, weight: 1));
            return pool;
        }

        // A card as the offer rules see it, under the name a deck logs it by (its source's).
        internal static FfaReadmitRules.CardFacts FactsOf(CardInfo card, int weight)
        {
            CardInfo src = card.sourceCard != null ? card.sourceCard : card;
            return new FfaReadmitRules.CardFacts
            {
                Name = src.gameObject != null ? src.gameObject.name : src.cardName,
                Weight = weight,
                Categories = System.Array.ConvertAll(src.categories ?? new CardCategory[0], c => c != null ? c.name : null),
                Blacklisted = System.Array.ConvertAll(src.blacklistedCategories ?? new CardCategory[0], c => c != null ? c.name : null),
                AllowMultiple = src.allowMultiple
            };
        }
    }
}
