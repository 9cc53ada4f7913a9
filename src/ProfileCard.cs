using UnityEngine;

namespace CompetitiveRounds
{
    // A player's profile card over the menu. No part of this build opens one, so none ever takes
    // a click.
    internal static class ProfileCard
    {
        internal static bool SwallowsClickAt(Vector3 screenPoint)
        {
            return false;
        }
    }
}
