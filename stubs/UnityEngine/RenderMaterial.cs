// Stand-in for Unity's materials and shaders: named property values over a fixed per-shader table.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color = 0, Vector = 1, Float = 2, Range = 3, Texture = 4 }
}

namespace UnityEngine
{
    public partial class Shader : Object
    {
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        private (string name, ShaderPropertyType type, object value)[] props;

        // The shaders the plug-in and the game stand-in look for; any other name gives null.
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (found.TryGetValue(name, out var s)) return s;
            var white = Color.white;
            var T = ShaderPropertyType.Texture; var C = ShaderPropertyType.Color; var R = ShaderPropertyType.Range;
            (string, ShaderPropertyType, object)[] p = name switch
            {
                "Universal Render Pipeline/Lit" => new (string, ShaderPropertyType, object)[]
                {
                    ("_BaseMap", T, null), ("_BaseColor", C, white), ("_Cutoff", R, 0.5f),
                    ("_Smoothness", R, 0.5f), ("_Metallic", R, 0f), ("_BumpMap", T, null),
                    ("_EmissionColor", C, Color.black), ("_EmissionMap", T, null),
                    ("_MainTex", T, null), ("_Color", C, white),
                },
                "Universal Render Pipeline/Unlit" => new (string, ShaderPropertyType, object)[]
                {
                    ("_BaseMap", T, null), ("_BaseColor", C, white), ("_Cutoff", R, 0.5f), ("_MainTex", T, null),
                },
                "Sprites/Default" => new (string, ShaderPropertyType, object)[]
                {
                    ("_MainTex", T, null), ("_Color", C, white),
                },
                _ => null,
            };
            if (p == null) return null;
            s = new Shader { name = name, props = p };
            found[name] = s;
            return s;
        }

        /// <summary>
        /// The count covers only this stub's fixed table, while a real Unity shader reports every
        /// property it declares, and URP Lit declares many more than these ten.
        /// </summary>
        public int GetPropertyCount() { return props.Length; }
        public string GetPropertyName(int propertyIndex) { return props[propertyIndex].name; }
        public ShaderPropertyType GetPropertyType(int propertyIndex) { return props[propertyIndex].type; }

        internal int FindPropertyIndex(string propertyName)
        {
            return Array.FindIndex(props, q => q.name == propertyName);
        }

        internal object DefaultValue(string propertyName)
        {
            int i = FindPropertyIndex(propertyName);
            return i >= 0 ? props[i].value : null;
        }
    }

    public partial class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Shader shader { get; set; }

        public Material(Shader shader)
        {
            this.shader = shader ?? throw new ArgumentNullException(nameof(shader));
            name = "";
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shader = source.shader;
            name = source.name;
            foreach (var kv in source.values) values[kv.Key] = kv.Value;
            keywords.UnionWith(source.keywords);
        }

        // The shader's main colour: _BaseColor on the URP shaders, else _Color.
        public Color color
        {
            get => GetColor(MainColor);
            set => SetColor(MainColor, value);
        }

        private string MainColor => HasProperty("_BaseColor") ? "_BaseColor" : "_Color";

        public bool HasProperty(string name) { return shader != null && shader.FindPropertyIndex(name) >= 0; }

        public void SetTexture(string name, Texture value) { values[name] = value; }
        public Texture GetTexture(string name) { return Get<Texture>(name); }
        public void SetColor(string name, Color value) { values[name] = value; }
        public Color GetColor(string name) { return Get<Color>(name); }
        public float GetFloat(string name) { return Get<float>(name); }
        public Vector4 GetVector(string name)
        {
            object v = Value(name);
            return v is Color c ? (Vector4)c : v is Vector4 x ? x : default(Vector4);
        }

        public void EnableKeyword(string keyword) { keywords.Add(keyword); }

        // A value set on the material, else the shader's default.
        private object Value(string name)
        {
            return values.TryGetValue(name, out var v) ? v : shader?.DefaultValue(name);
        }

        private T Get<T>(string name) { return Value(name) is T t ? t : default; }
    }
}
