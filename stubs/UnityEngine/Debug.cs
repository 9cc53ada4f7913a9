// Stand-in for UnityEngine.Debug (see UnityEngine.cs): AutoLogUpload.cs names it in a using
// alias, beside System.Diagnostics, and calls none of its members yet.
namespace UnityEngine
{
    public static class Debug
    {
    }
}
