using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

namespace CompetitiveRounds
{
    // The card bars a 2v2 or one-against-two room adds are clones of the stock pair (named
    // "<stock>_2v2_pN" / "<stock>_1v2_duoB"), so they start in their team's colours. The game
    // recolours only the bars it built; each clone follows its stock bar so a team keeps one colour.
    internal static class CardBarTeamColor
    {
        private const float CheckSeconds = 0.5f;
        private static float _nextAt;
        private static bool _logged;

        internal static void Tick()
        {
            if (Time.realtimeSinceStartup < _nextAt) return;
            _nextAt = Time.realtimeSinceStartup + CheckSeconds;
            if (!PhotonNetwork.InRoom) return;
            CardBarHandler handler = CardBarHandler.instance;
            if (handler == null || handler.cardBars == null || handler.cardBars.Length < 3) return;
            int recoloured = 0;
            foreach (CardBar clone in handler.cardBars)
            {
                if (clone == null) continue;
                string name = clone.gameObject.name;
                int cut = name.IndexOf("_2v2_");
                if (cut < 0) cut = name.IndexOf("_1v2_");
                if (cut <= 0) continue;
                string stockName = name.Substring(0, cut);
                foreach (CardBar stock in handler.cardBars)
                    if (stock != null && stock.gameObject.name == stockName) recoloured += Follow(stock, clone);
            }
            if (recoloured == 0 || _logged) return;
            _logged = true;
            Plugin.Log.LogInfo("[CARDBAR] added bars follow their team's stock colours (" + recoloured + " images)");
        }

        // The clone's images take the stock bar's colours, image by image, while both hold the
        // same images.
        private static int Follow(CardBar stock, CardBar clone)
        {
            Image[] from = stock.GetComponentsInChildren<Image>(true);
            Image[] to = clone.GetComponentsInChildren<Image>(true);
            if (from.Length != to.Length) return 0;
            int n = 0;
            for (int i = 0; i < from.Length; i++)
            {
                if (from[i] == null || to[i] == null || to[i].color.Equals(from[i].color)) continue;
                to[i].color = from[i].color;
                n++;
            }
            return n;
        }

        internal static void Reset()
        {
            _nextAt = 0f;
            _logged = false;
        }
    }
}
