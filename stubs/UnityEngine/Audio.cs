// Stand-in for Unity's audio, lights, file requests and the post-processing stack (v2), not
// Unity: the members the mod's music and map settings call. Nothing is heard or drawn here; a
// source keeps its clip, volume and play state, and a clip request reads the file it names.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, OGGVORBIS = 14 }

    // A clip keeps the file's bytes; nothing decodes them here.
    public class AudioClip : Object
    {
        internal byte[] data;
        public int samples => data == null ? 0 : data.Length;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public bool loop;
        public bool playOnAwake = true;
        public bool isPlaying { get; private set; }

        // A source without a clip stays silent, as Unity's does.
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
    }

    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightShadows shadows = LightShadows.Soft;
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
    }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        public bool streamAudio;
        internal string clipName;

        public static AudioClip GetContent(UnityWebRequest www)
        {
            var handler = (DownloadHandlerAudioClip)www.downloadHandler;
            return handler.data == null ? null : new AudioClip { name = handler.clipName, data = handler.data };
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest { url = uri, downloadHandler = new DownloadHandlerAudioClip { clipName = Path.GetFileNameWithoutExtension(new Uri(uri).LocalPath) } };
    }

    // Only file:// addresses are served: the request reads the file when it is sent.
    public partial class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public string url;
        public DownloadHandler downloadHandler;
        public Result result { get; private set; }
        public string error { get; private set; }

        public AsyncOperation SendWebRequest()
        {
            try
            {
                downloadHandler.data = File.ReadAllBytes(new Uri(url).LocalPath);
                result = Result.Success;
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = e.Message;
            }
            return new AsyncOperation();
        }

        public void Dispose() { }
    }
}

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone => true;
    }
}

namespace UnityEngine.Rendering.PostProcessing
{
    public class ParameterOverride<T>
    {
        public T value;
        public bool overrideState;
    }

    public sealed class FloatParameter : ParameterOverride<float> { }

    public sealed class BoolParameter : ParameterOverride<bool> { }

    public abstract class PostProcessEffectSettings : Object
    {
        public bool active = true;
        public BoolParameter enabled = new BoolParameter { value = true };
    }

    public sealed class Bloom : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter();
    }

    public sealed class ChromaticAberration : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter();
    }

    public sealed class PostProcessProfile : Object
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();

        public T AddSettings<T>() where T : PostProcessEffectSettings, new()
        {
            var s = new T();
            settings.Add(s);
            return s;
        }

        public bool TryGetSettings<T>(out T outSetting) where T : PostProcessEffectSettings
        {
            foreach (PostProcessEffectSettings s in settings)
                if (s is T t) { outSetting = t; return true; }
            outSetting = null;
            return false;
        }
    }
}
