namespace CompetitiveRounds
{
    // The character menu's portraits.
    internal static class PortraitRender
    {
        // One preset slot per face in the game's face table; none before the menu has loaded.
        internal static int PresetSlotCount()
        {
            try
            {
                PlayerFace[] faces = CharacterCreatorHandler.instance?.playerFaces;
                return faces == null ? 0 : faces.Length;
            }
            catch { return 0; }
        }
    }
}
