// Stand-in for the game's Sonigon audio engine, not the engine: the built files import its
// namespace (LogBundleCore.cs) and call none of its members yet, so it holds only the engine's
// entry type, empty; members join as built files call them.
namespace Sonigon
{
    public class SoundManager
    {
    }
}
