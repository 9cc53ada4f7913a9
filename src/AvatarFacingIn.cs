using System.Collections.Generic;

namespace CompetitiveRounds
{
    /// <summary>
    /// What AvatarRules.FacingOf reads of the room: who the local face is shown to.
    /// </summary>
    internal struct AvatarFacingIn
    {
        internal bool InRoom;
        internal bool OfflineMode;
        internal bool Unreadable;
        internal bool LocalIsSpectator;
        internal bool RoomExists;
        internal bool ModIssuedRoom;
        // The portrait's own property key, which is no sign a fighter runs the mod.
        internal string FaceKey;
        // One entry per other fighter: its property key names, null where unreadable.
        internal IList<IList<string>> OtherFighterKeys;
    }
}
