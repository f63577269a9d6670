// Stand-in for UnityEngine.Shader, Material, MaterialPropertyBlock and Resources: shaders are names,
// materials and property blocks keep their property values so code and tests can read them back.
// The game ships no Resources, so Resources.Load finds nothing; Shader.Find knows Unity's built-in
// shaders the game asks for by name.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        // The built-in shaders and their render queues.
        static readonly Dictionary<string, int> BuiltIn = new Dictionary<string, int>
        {
            ["Sprites/Default"] = 3000,
            ["Unlit/Texture"] = 2000,
            ["Unlit/Color"] = 2000,
            ["Legacy Shaders/Diffuse"] = 2000,
        };
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        Shader(string name, int queue) { this.name = name; renderQueue = queue; }

        /// <summary>
        /// Every shader reports itself supported here, while Unity asks whether the graphics
        /// hardware can run it.
        /// </summary>
        public bool isSupported => true;
        public int renderQueue { get; }

        public static Shader Find(string name)
        {
            lock (found)
            {
                if (name == null || !BuiltIn.TryGetValue(name, out int queue)) return null;
                if (!found.TryGetValue(name, out Shader shader)) found[name] = shader = new Shader(name, queue);
                return shader;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                // Ids count up from 1 in the order names are first asked for, so they are not the
                // numbers Unity would give.
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }
    }

    // Property values by id, as materials and property blocks hold them.
    internal sealed class PropertySheet
    {
        public readonly Dictionary<int, object> Values = new Dictionary<int, object>();

        public T Get<T>(int id, T fallback) => Values.TryGetValue(id, out object v) && v is T t ? t : fallback;
        public void CopyFrom(PropertySheet other) { Values.Clear(); foreach (var kv in other.Values) Values[kv.Key] = kv.Value; }
    }

    public class Material : Object
    {
        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        internal readonly PropertySheet properties = new PropertySheet();
        Shader shaderUsed;
        int queue = -1;

        public Material(Shader shader)
        {
            this.shader = shader ?? throw new ArgumentNullException(nameof(shader));
            name = "";
            // Only _Color gets a starting value here, while a Unity material starts with the
            // default of every property its shader declares.
            properties.Values[ColorId] = Color.white;
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shaderUsed = source.shaderUsed;
            queue = source.queue;
            name = source.name;
            properties.CopyFrom(source.properties);
        }

        public Shader shader { get => shaderUsed; set { if (value != null) shaderUsed = value; } }

        // -1 (the default) takes the shader's queue.
        public int renderQueue { get => queue >= 0 || shaderUsed == null ? queue : shaderUsed.renderQueue; set => queue = value; }

        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }
        public Texture mainTexture { get => GetTexture(MainTexId); set => SetTexture(MainTexId, value); }

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => properties.Values[id] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => properties.Get(id, default(Color));

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => properties.Values[id] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => properties.Get(id, 0f);

        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int id, int value) => SetFloat(id, value);

        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int id, Vector4 value) => properties.Values[id] = value;

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture value) => properties.Values[id] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int id) => properties.Get<Texture>(id, null);
    }

    // Per-renderer overrides of material properties. Renderers copy a block when it is set.
    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertySheet properties = new PropertySheet();

        public bool isEmpty => properties.Values.Count == 0;
        public void Clear() => properties.Values.Clear();

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => properties.Values[id] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => properties.Get(id, default(Color));

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => properties.Values[id] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => properties.Get(id, 0f);
    }

    public static class Resources
    {
        // Nothing is shipped as a resource, so nothing is found; callers fall back as in Unity.
        public static T Load<T>(string path) where T : Object => null;
        // MoonSharp looks for Lua scripts shipped as text assets here when it sees an engine assembly.
        public static Object[] LoadAll(string path, System.Type type) => new Object[0];
    }

    public class TextAsset : Object
    {
        public string text { get; } = "";
    }
}
