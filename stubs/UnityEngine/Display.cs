// Stand-in for Unity's display and quality settings (see UnityEngine.cs): the values are kept as
// the mod or the host sets them; nothing is rendered, so no frame waits on them.
namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }

    public struct Resolution
    {
        public int width;
        public int height;
        public RefreshRate refreshRateRatio;
    }

    public static class QualitySettings
    {
        // Nothing is presented here, so no vertical sync until it is set.
        public static int vSyncCount { get; set; }
    }

    public class RenderTexture : Texture { }
}
