using UnityEngine;

namespace CompetitiveRounds
{
    // Card art for the mod's menus. The art is not in this repository: a blank placeholder
    // sprite stands for every card.
    internal static class CardImageLoader
    {
        internal static Sprite Placeholder { get; private set; }

        internal static void Initialize()
        {
            if (Placeholder != null) return;
            Placeholder = UIFactory.BlankSprite();
            Plugin.Log.LogInfo("[CARDIMG] placeholder card image ready");
        }
    }
}
