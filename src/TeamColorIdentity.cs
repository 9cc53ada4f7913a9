using UnityEngine;

namespace CompetitiveRounds
{
    // How a fighter's team shows on its labels.
    internal static class TeamColorIdentity
    {
        // The nearest TextMeshPro text on the transform or above it; matched by type name so the
        // mod needs no reference to the text assembly.
        internal static Component FindTmpInParents(Transform t)
        {
            for (; t != null; t = t.parent)
                foreach (Component c in t.GetComponents<Component>())
                    if (c != null && (c.GetType().Name == "TextMeshProUGUI" || c.GetType().Name == "TextMeshPro")) return c;
            return null;
        }
    }
}
