namespace CompetitiveRounds
{
    // The cursor cosmetic: the shape the player picked, which combines with an equipped cursor
    // colour.
    internal static class CursorColorCosmetic
    {
        internal static readonly string[] Shapes = { "default", "dot", "cross" };

        internal static string Shape => Plugin.CursorShape.Value;

        // An unknown shape is stored as the default one.
        internal static void SetShape(string shape)
        {
            Plugin.CursorShape.Value = System.Array.IndexOf(Shapes, shape) >= 0 ? shape : Shapes[0];
        }

        internal static string ShapeLabel(string shape)
        {
            switch (shape)
            {
                case "dot": return "Dot";
                case "cross": return "Cross";
                default: return "Default";
            }
        }
    }
}
