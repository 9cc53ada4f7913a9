using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.Networking;

namespace CompetitiveRounds
{
    // The mod's music clips: the catalog's files (MusicLevels.TrackLevels) found in the plugin's
    // Music folder. The tracks ship beside the mod and are not part of this repository.
    internal static class MusicAssets
    {
        // Loaded clips under their catalog file names.
        internal static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();

        internal static string Folder => Path.Combine(Paths.PluginPath, "CompetitiveRounds", "Music");

        // Starts loading each catalog file present and not loaded yet; a later call picks up
        // files added since.
        internal static void Initialize()
        {
            int started = 0;
            foreach (MusicLevels.TrackLevel t in MusicLevels.TrackLevels)
            {
                string path = Path.Combine(Folder, t.Clip);
                if (Clips.ContainsKey(t.Clip) || !File.Exists(path)) continue;
                started++;
                Plugin.Instance.StartCoroutine(Load(t.Clip, path));
            }
            Plugin.Log.LogInfo("[MUSIC] assets: loading " + started + " clips from " + Folder);
        }

        // Clips stream from disk rather than decode whole into memory.
        private static IEnumerator Load(string clip, string path)
        {
            using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(new System.Uri(path).AbsoluteUri, AudioType.OGGVORBIS))
            {
                ((DownloadHandlerAudioClip)req.downloadHandler).streamAudio = true;
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Plugin.Log.LogWarning("[MUSIC] " + clip + " failed to load: " + req.error);
                    yield break;
                }
                AudioClip loaded = DownloadHandlerAudioClip.GetContent(req);
                loaded.name = clip;
                Clips[clip] = loaded;
            }
        }

        // The first full track of the catalog that is loaded; previews are left out.
        internal static string FirstTrack()
        {
            foreach (MusicLevels.TrackLevel t in MusicLevels.TrackLevels)
                if (!t.Clip.EndsWith("_preview.ogg", System.StringComparison.Ordinal) && Clips.ContainsKey(t.Clip)) return t.Clip;
            return null;
        }
    }
}
