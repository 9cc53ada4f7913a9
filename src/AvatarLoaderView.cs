/*
 * Plain holder of three flag arrays with no logic of its own.
 */
namespace CompetitiveRounds
{
    internal sealed class AvatarLoaderView
    {
        internal bool[] Eyes;
        internal bool[] Mouths;
        internal bool[] Accessories;
    }
}
