using UnityEngine;

namespace CompetitiveRounds
{
    // The emoji sheet chat text shows. Its art is not in this repository: a blank placeholder
    // sprite stands for it. A sheet lost with a scene unload is made again.
    internal static class EmojiSprites
    {
        internal static Sprite Sheet { get; private set; }

        internal static void Initialize()
        {
            if (Sheet != null) return;
            Sheet = UIFactory.BlankSprite();
            Plugin.Log.LogInfo("[EMOJI] placeholder sheet ready");
        }

        internal static void Tick()
        {
            if (Sheet == null) Initialize();
        }
    }
}
