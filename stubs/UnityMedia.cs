// Stand-in for Unity's audio, meshes, materials, particles, events and localisation: plain data that
// records what the code sets and plays.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] d, int offsetSamples) { Array.Copy(d, 0, data, offsetSamples * channels, Math.Min(d.Length, data.Length - offsetSamples * channels)); return true; }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool playOnAwake = true, loop;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
    }

    public class Mesh : Object
    {
        readonly List<int[]> subMeshes = new List<int[]>();
        public Vector3[] vertices = new Vector3[0];
        public int subMeshCount { get => subMeshes.Count; set { while (subMeshes.Count < value) subMeshes.Add(new int[0]); } }
        public void SetTriangles(int[] triangles, int subMesh) => subMeshes[subMesh] = triangles;
        public int[] GetTriangles(int subMesh) => subMeshes[subMesh];
    }

    public class MeshFilter : Component { public Mesh sharedMesh; }
    public class MeshRenderer : Component { public Material[] sharedMaterials = new Material[0]; public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On; }

    public class Shader : Object { public static Shader Find(string name) => new Shader { name = name }; }

    public class Material : Object
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader;
        public Color color = Color.white;
        public Material(Shader shader) { this.shader = shader; }
        public void SetFloat(string n, float v) => props[n] = v;
        public void SetColor(string n, Color v) => props[n] = v;
        public float GetFloat(string n) => props.TryGetValue(n, out var v) ? (float)v : 0f;
        public void EnableKeyword(string k) => keywords.Add(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
    }

    public class ParticleSystem : Component
    {
        [SerializeField] Color startColor = Color.white;
        public bool isPlaying { get; private set; }
        public void Play(bool withChildren = true) => isPlaying = true;
        public MainModule main => new MainModule(this);
        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value.color; }
        }
        public struct MinMaxGradient
        {
            public Color color;
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient { color = c };
        }
    }
}

namespace UnityEngine.Audio { public class AudioMixerGroup : Object { } }
namespace UnityEngine.Rendering { public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly } }

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public abstract class UnityEventBase { }
    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction a) => listeners.Add(a);
        public void RemoveListener(UnityAction a) => listeners.Remove(a);
        public void Invoke() { foreach (var a in listeners.ToArray()) a(); }
    }
}

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier { public string Code; public LocaleIdentifier(string code) { Code = code; } }
    public class Locale : ScriptableObject { public LocaleIdentifier Identifier; }
}

namespace UnityEngine.Localization.Settings
{
    public static class LocalizationSettings
    {
        // The game's chosen language; the host sets it.
        public static Locale SelectedLocale { get; set; }
    }
}
