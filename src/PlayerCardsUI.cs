namespace CompetitiveRounds
{
    // The player cards: the labels the settings rows show for their choices.
    internal static class PlayerCardsUI
    {
        // Dance ids travel as decimal text; "0" is no dance.
        internal static string DanceOptionLabel(string id)
        {
            return id == "0" ? I18n.Tr("None") : I18n.TrF("Dance {0}", id);
        }

        // A card's preset is a portrait preset slot, labelled as the avatar rows label theirs.
        internal static string PresetLabel(int slot)
        {
            return AvatarDefaults.PresetLabel(slot);
        }
    }
}
