// Stand-in for UnityEngine.Debug (see UnityEngine.cs): AutoLogUpload.cs names it in a using
// alias, beside System.Diagnostics; the player log is the console here.
namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine(message);
    }
}
