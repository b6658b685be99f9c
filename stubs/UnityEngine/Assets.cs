// Stand-in for the game engine: Resources read from the game's Resources folder, JSON, saved
// preferences, audio and animators.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        public string text;
        public override string ToString() => text;
    }

    public class Sprite : Object { }

    public class AudioClip : Object
    {
        public float length { get; internal set; }
    }

    public static class Resources
    {
        public static string Folder = Path.Combine(AppContext.BaseDirectory, "Resources");
        internal static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path) => Load(path, typeof(Object));

        static Object Load(string path, Type type)
        {
            if (Engine.assets.TryGetValue(path, out var asset)) return asset;
            string dir = Path.GetDirectoryName(Path.Combine(Folder, path));
            return Directory.Exists(dir)
                ? Directory.GetFiles(dir, Path.GetFileName(path) + ".*").Select(FromFile).FirstOrDefault(type.IsInstanceOfType)
                : null;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var dir = Path.Combine(Folder, path);
            if (!Directory.Exists(dir)) return new T[0];
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
                .Select(FromFile).OfType<T>().ToArray();
        }

        static Object FromFile(string file)
        {
            if (cache.TryGetValue(file, out var loaded)) return loaded;
            string name = Path.GetFileNameWithoutExtension(file);
            switch (Path.GetExtension(file))
            {
                case ".json":
                case ".txt": loaded = new TextAsset { name = name, text = File.ReadAllText(file) }; break;
                // A png gives a Sprite that carries only its name and no image, unlike the engine,
                // where a sprite holds its texture.
                case ".png": loaded = new Sprite { name = name }; break;
                case ".wav": loaded = new AudioClip { name = name, length = WavLength(File.ReadAllBytes(file)) }; break;
                default: return null;
            }
            return cache[file] = loaded;
        }

        // Seconds of sound: the data chunk's size over the format chunk's bytes per second.
        static float WavLength(byte[] wav)
        {
            int byteRate = 0;
            for (int i = 12; i + 8 <= wav.Length; i += 8 + BitConverter.ToInt32(wav, i + 4))
            {
                string id = System.Text.Encoding.ASCII.GetString(wav, i, 4);
                if (id == "fmt ") byteRate = BitConverter.ToInt32(wav, i + 16);
                if (id == "data") return byteRate == 0 ? 0 : BitConverter.ToInt32(wav, i + 4) / (float)byteRate;
            }
            return 0;
        }
    }

    public static class JsonUtility
    {
        static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);
    }

    /// <summary>Values kept in a file, so that they survive a restart.</summary>
    public static class PlayerPrefs
    {
        public static string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Game");
        static string FilePath => Path.Combine(Folder, "PlayerPrefs.json");

        static Dictionary<string, string> Read() => File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
            : new Dictionary<string, string>();

        public static int GetInt(string key, int defaultValue = 0)
            => Read().TryGetValue(key, out var v) ? int.Parse(v, CultureInfo.InvariantCulture) : defaultValue;

        public static float GetFloat(string key, float defaultValue = 0)
            => Read().TryGetValue(key, out var v) ? float.Parse(v, CultureInfo.InvariantCulture) : defaultValue;

        /// <summary>
        /// Each set is written to the file at once, where the engine writes its preferences to disk
        /// only on Save or when the application quits.
        /// </summary>
        public static void SetInt(string key, int value)
        {
            var values = Read();
            values[key] = value.ToString(CultureInfo.InvariantCulture);
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool mute { get; set; }
        public float volume { get; set; } = 1;
        float played;
        public bool isPlaying { get; private set; }

        public void Play()
        {
            if (clip == null) return;
            isPlaying = true;
            played = 0;
            Engine.StartedClips.Add(clip.name);
        }

        public void Stop() => isPlaying = false;

        internal void Advance(float dt)
        {
            if (!isPlaying || loop) return;
            played += dt;
            if (played >= clip.length) isPlaying = false;
        }
    }

    public class Animator : Behaviour
    {
        class State { public float length; public string method, argument; }
        Dictionary<string, State> states = new Dictionary<string, State>();
        string startState;
        bool started, running;
        float time;

        public string CurrentState { get; private set; }
        /// <summary>How many times a state was started.</summary>
        public int PlayCount { get; private set; }

        /// <summary>
        /// Any name is accepted and starts from the beginning, with layer and normalizedTime
        /// ignored; the engine instead starts at normalizedTime and warns on a state it does not
        /// have.
        /// </summary>
        public void Play(string stateName, int layer, float normalizedTime)
        {
            CurrentState = stateName;
            running = true;
            time = 0;
            PlayCount++;
        }

        /// <summary>Host side: a state's length and the method its end event calls.</summary>
        public void AddState(string name, float length, string method = null, string argument = null)
            => states[name] = new State { length = length, method = method, argument = argument };

        /// <summary>Host side: a state that starts on its own when the object starts.</summary>
        public void PlayOnStart(string state) => startState = state;

        internal void Advance(float dt)
        {
            if (!started)
            {
                started = true;
                if (startState != null) Play(startState, 0, 0);
            }
            if (!running || CurrentState == null || !states.TryGetValue(CurrentState, out var s)) return;
            time += dt;
            if (time < s.length) return;
            running = false;
            if (s.method != null)
                foreach (var b in GetComponents<MonoBehaviour>()) Engine.Call(b, s.method, s.argument);
        }
    }

    public class Canvas : Behaviour { }

    public class CanvasGroup : Component
    {
        public float alpha { get; set; } = 1;
    }

    public class SpriteRenderer : Component
    {
        public Sprite sprite { get; set; }
    }
}
