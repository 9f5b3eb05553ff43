// Stand-in for the Unity engine's drawing side: renderers with their materials and property
// blocks, materials with colours by property id and keywords, lights, meshes, particles, cameras,
// the HD render pipeline's light data, TextMeshPro's text and video clips. Nothing is drawn; each
// keeps the state the project sets and reads.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        private MaterialPropertyBlock block;

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set
            {
                if (materials.Length == 0)
                {
                    materials = new Material[1];
                }
                materials[0] = value;
            }
        }

        /// <summary>A copy of the material slots: edits count only once assigned back.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = (Material[])value.Clone();
        }

        /// <summary>Overrides the materials' properties; null takes the override away.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) =>
            block = properties == null ? null : new MaterialPropertyBlock(properties);

        public bool HasPropertyBlock() => block != null;

        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.CopyFrom(block);
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new();

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out var id))
            {
                ids[name] = id = ids.Count + 1;
            }
            return id;
        }

        public static Shader Find(string name) => new() { name = name };
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<int, Color> colors = new();
        private readonly HashSet<string> keywords = new();

        public Material(Shader shader)
        {
            name = shader?.name ?? "";
        }

        public bool HasProperty(int nameID) => colors.ContainsKey(nameID);

        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out var color) ? color : default;

        public void SetColor(int nameID, Color value) => colors[nameID] = value;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);

        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, Color> colors = new();

        public MaterialPropertyBlock()
        {
        }

        internal MaterialPropertyBlock(MaterialPropertyBlock source) => CopyFrom(source);

        public void SetColor(int nameID, Color value) => colors[nameID] = value;

        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out var color) ? color : default;

        internal void CopyFrom(MaterialPropertyBlock source)
        {
            colors.Clear();
            if (source != null)
            {
                foreach (var (id, color) in source.colors)
                {
                    colors[id] = color;
                }
            }
        }
    }

    public sealed class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }

    public sealed class Mesh : Object
    {
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>Counts the particles it is asked for; none are simulated.</summary>
    public sealed class ParticleSystem : Component
    {
        public int particleCount { get; private set; }
        public bool isPlaying { get; private set; }

        public void Emit(int count) => particleCount += count;

        public void Play() => isPlaying = true;
    }

    public sealed class Camera : Behaviour
    {
    }

    public sealed class AudioListener : Behaviour
    {
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public sealed class HDAdditionalLightData : MonoBehaviour
    {
        /// <summary>Metres from the camera within which the light is still drawn.</summary>
        public float fadeDistance = 10000f;
    }
}

namespace UnityEngine.Video
{
    public sealed class VideoClip : Object
    {
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";
        public UnityEngine.Color color { get; set; } = UnityEngine.Color.white;
    }
}
