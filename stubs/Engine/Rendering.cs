// Stand-in for the engine (Unity): Mesh, BoneWeight, Renderer, SkinnedMeshRenderer, Material, Shader,
// Texture2D and Sprite. Nothing is drawn; meshes, materials and textures hold their data, and
// bounds, tangents and image decoding (through StbImageSharp) are computed for real. Written for
// this project so the plug-in's code can run outside the engine; own code written from the
// callers, not copied from anywhere.
using System;
using System.Collections.Generic;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    /// <summary>
    /// Vertex data and one index list per submesh. Array getters return copies, as the engine's do;
    /// an attribute that was never set reads as an empty array. Setting vertices (or SetVertices
    /// without DontRecalculateBounds) and SetTriangles with calculateBounds recompute the bounds.
    /// </summary>
    public sealed partial class Mesh : Object
    {
        private Vector3[] vertexData = Array.Empty<Vector3>(), normalData = Array.Empty<Vector3>();
        private Vector4[] tangentData = Array.Empty<Vector4>();
        private Vector2[] uvData = Array.Empty<Vector2>();
        private BoneWeight[] weightData = Array.Empty<BoneWeight>();
        private Matrix4x4[] bindposeData = Array.Empty<Matrix4x4>();
        private List<int[]> submeshes = new List<int[]> { Array.Empty<int>() };
        private Bounds boundsValue;
        private bool dynamic;

        public int vertexCount => vertexData.Length;
        public Bounds bounds { get => boundsValue; set => boundsValue = value; }
        public bool isDynamic => dynamic;

        public Vector3[] vertices
        {
            get => (Vector3[])vertexData.Clone();
            set => SetVertices(value, 0, value.Length);
        }

        public Vector3[] normals { get => (Vector3[])normalData.Clone(); set => normalData = PerVertex(value, 0, value.Length, "normals") ?? normalData; }
        public Vector4[] tangents { get => (Vector4[])tangentData.Clone(); set => tangentData = PerVertex(value, 0, value.Length, "tangents") ?? tangentData; }
        public Vector2[] uv { get => (Vector2[])uvData.Clone(); set => uvData = PerVertex(value, 0, value.Length, "uv") ?? uvData; }
        public BoneWeight[] boneWeights { get => (BoneWeight[])weightData.Clone(); set => weightData = PerVertex(value, 0, value.Length, "boneWeights") ?? weightData; }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])bindposeData.Clone(); set => bindposeData = (Matrix4x4[])value.Clone(); }

        /// <summary>Growing adds empty submeshes; shrinking drops the last ones.</summary>
        public int subMeshCount
        {
            get => submeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount can't be negative.");
                while (submeshes.Count < value) submeshes.Add(Array.Empty<int>());
                if (submeshes.Count > value) submeshes.RemoveRange(value, submeshes.Count - value);
            }
        }

        /// <summary>All submeshes' indices in order; setting makes a single submesh.</summary>
        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                foreach (int[] submesh in submeshes) all.AddRange(submesh);
                return all.ToArray();
            }
            set
            {
                subMeshCount = 1;
                SetTriangles(value, 0, true);
            }
        }

        public void MarkDynamic() => dynamic = true;

        /// <summary>The vertex count becomes length; other per-vertex attributes are resized to match.</summary>
        public void SetVertices(Vector3[] inVertices, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            if (start < 0 || length < 0 || start + length > inVertices.Length) throw new ArgumentOutOfRangeException(nameof(length));
            Vector3[] data = new Vector3[length];
            Array.Copy(inVertices, start, data, 0, length);
            if (length != vertexData.Length)
            {
                Resize(ref normalData, length); Resize(ref tangentData, length); Resize(ref uvData, length); Resize(ref weightData, length);
            }
            vertexData = data;
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) RecalculateBounds();
        }

        public void SetNormals(Vector3[] inNormals, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) =>
            normalData = PerVertex(inNormals, start, length, "normals") ?? normalData;

        public void SetTangents(Vector4[] inTangents, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) =>
            tangentData = PerVertex(inTangents, start, length, "tangents") ?? tangentData;

        private static void Resize<T>(ref T[] data, int length)
        {
            if (data.Length > 0) Array.Resize(ref data, length);
        }

        /// <summary>A copy of the range, or null (with the engine's error) when its length is not the vertex count.</summary>
        private T[] PerVertex<T>(T[] source, int start, int length, string what)
        {
            if (length != vertexData.Length || start < 0 || start + length > source.Length)
            {
                Debug.LogError($"Mesh.{what} is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return null;
            }
            T[] data = new T[length];
            Array.Copy(source, start, data, 0, length);
            return data;
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            if (submesh < 0 || submesh >= submeshes.Count)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            if (triangles.Length % 3 != 0)
            {
                Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                return;
            }
            foreach (int index in triangles)
            {
                if (index < 0 || index >= vertexData.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                    return;
                }
            }
            submeshes[submesh] = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetTriangles(int submesh)
        {
            if (submesh >= 0 && submesh < submeshes.Count) return (int[])submeshes[submesh].Clone();
            Debug.LogError("Failed getting triangles. Submesh index is out of bounds.");
            return Array.Empty<int>();
        }

        /// <summary>The smallest box holding every vertex; an empty box at the origin for no vertices.</summary>
        public void RecalculateBounds()
        {
            if (vertexData.Length == 0) { boundsValue = default; return; }
            Bounds result = new Bounds(vertexData[0], Vector3.zero);
            foreach (Vector3 vertex in vertexData) result.Encapsulate(vertex);
            boundsValue = result;
        }

        /// <summary>
        /// Per-vertex tangents from the triangles' UV directions: the accumulated U direction made
        /// perpendicular to the normal, with w = -1 when the V direction is opposite to
        /// Cross(normal, tangent) and +1 otherwise.
        /// </summary>
        public void RecalculateTangents()
        {
            int count = vertexData.Length;
            Vector3[] uDirections = new Vector3[count], vDirections = new Vector3[count];
            Vector2[] uvs = uvData.Length == count ? uvData : new Vector2[count];
            foreach (int[] submesh in submeshes)
            {
                for (int i = 0; i + 2 < submesh.Length; i += 3)
                {
                    int a = submesh[i], b = submesh[i + 1], c = submesh[i + 2];
                    Vector3 edge1 = vertexData[b] - vertexData[a], edge2 = vertexData[c] - vertexData[a];
                    float s1 = uvs[b].x - uvs[a].x, s2 = uvs[c].x - uvs[a].x, t1 = uvs[b].y - uvs[a].y, t2 = uvs[c].y - uvs[a].y;
                    float area = s1 * t2 - s2 * t1;
                    if (Math.Abs(area) < 1e-20f) continue;
                    Vector3 u = (edge1 * t2 - edge2 * t1) / area, v = (edge2 * s1 - edge1 * s2) / area;
                    uDirections[a] += u; uDirections[b] += u; uDirections[c] += u;
                    vDirections[a] += v; vDirections[b] += v; vDirections[c] += v;
                }
            }
            tangentData = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                Vector3 normal = normalData.Length == count ? normalData[i].normalized : Vector3.zero;
                Vector3 tangent = (uDirections[i] - normal * Vector3.Dot(normal, uDirections[i])).normalized;
                if (tangent.sqrMagnitude == 0f)
                {
                    tangent = Vector3.Cross(normal, Vector3.up).normalized;
                    if (tangent.sqrMagnitude == 0f) tangent = Vector3.right;
                }
                float handedness = Vector3.Dot(Vector3.Cross(normal, tangent), vDirections[i]) < 0f ? -1f : 1f;
                tangentData[i] = new Vector4(tangent.x, tangent.y, tangent.z, handedness);
            }
        }
    }

    /// <summary>Holds its settings; nothing is drawn.</summary>
    public partial class Renderer : Component
    {
        private Material[] materials = Array.Empty<Material>();

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }

        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set
            {
                if (materials.Length == 0) materials = new Material[1];
                materials[0] = value;
            }
        }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        private Transform[] boneList = Array.Empty<Transform>();

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public SkinQuality quality { get; set; }

        /// <summary>Read and written as copies, like the engine's.</summary>
        public Transform[] bones
        {
            get => (Transform[])boneList.Clone();
            set => boneList = value == null ? Array.Empty<Transform>() : (Transform[])value.Clone();
        }
    }

    /// <summary>Property values are kept by name; HasProperty answers from the shader's property list.</summary>
    public partial class Material : Object
    {
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>(StringComparer.Ordinal);
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>(StringComparer.Ordinal);
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>(StringComparer.Ordinal);
        private readonly HashSet<string> keywords = new HashSet<string>(StringComparer.Ordinal);

        public Material(Shader shader) => this.shader = shader ?? throw new ArgumentNullException(nameof(shader));

        public Shader shader { get; set; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string name) => !Object.IsNull(shader) && Array.IndexOf(shader.properties, name) >= 0;
        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out float value) ? value : 0f;
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out Color value) ? value : default;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out Texture value) ? value : null;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public sealed partial class Shader : Object
    {
        /// <summary>The shaders the game provides, with their properties.</summary>
        private static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["Hopoo Games/Deferred/Standard"] = new[] { "_Color", "_MainTex", "_Cull", "_NormalTex", "_NormalStrength" },
            ["Standard"] = new[] { "_Color", "_MainTex", "_Glossiness", "_BumpMap" },
            ["Unlit/Texture"] = new[] { "_MainTex" }
        };

        internal static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>(StringComparer.Ordinal);
        internal string[] properties = Array.Empty<string>();

        private Shader() { }

        /// <summary>The same shader object for the same name; null for a shader the game lacks.</summary>
        public static Shader Find(string name)
        {
            // Only the names in Known resolve here, while the engine finds any shader included in
            // the build.
            if (name == null || !Known.TryGetValue(name, out string[] properties)) return null;
            if (!Loaded.TryGetValue(name, out Shader shader) || IsNull(shader))
                Loaded[name] = shader = new Shader { name = name, properties = properties };
            return shader;
        }
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public partial class Texture : Object
    {
        internal int widthValue, heightValue;

        public int width => widthValue;
        public int height => heightValue;
        public int anisoLevel { get; set; } = 1;
    }

    /// <summary>Pixels are stored row by row from the bottom row up, as the engine addresses them.</summary>
    public partial class Texture2D : Texture
    {
        private Color[] pixels;
        private bool readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            // mipChain is ignored here and no mip levels are kept, while the engine allocates them
            // when it is true.
            widthValue = width;
            heightValue = height;
            format = textureFormat;
            this.linear = linear;
            pixels = new Color[width * height];
        }

        public TextureFormat format { get; private set; }
        public bool isReadable => readable;
        internal bool linear { get; }

        public void SetPixel(int x, int y, Color color) => pixels[Index(x, y)] = color;
        public Color GetPixel(int x, int y) => pixels[Index(x, y)];

        public void SetPixels(Color[] colors)
        {
            // A longer array is rejected here too, while the engine accepts any array of at least
            // width*height and only refuses shorter ones.
            if (colors.Length != pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            pixels = (Color[])colors.Clone();
        }

        /// <summary>
        /// Nothing is uploaded here, while the engine copies the changed pixels to the texture's
        /// GPU copy.
        /// </summary>
        public void Apply() { }

        /// <summary>Coordinates outside the texture wrap around (repeat), as with the default wrap mode.</summary>
        private int Index(int x, int y)
        {
            if (!readable) throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
            // This always repeats, while the engine follows the texture's wrap mode, which may
            // clamp instead.
            x %= widthValue; y %= heightValue;
            if (x < 0) x += widthValue;
            if (y < 0) y += heightValue;
            return y * widthValue + x;
        }

        /// <summary>
        /// Replaces the size and pixels with a decoded PNG or JPEG; false, leaving the texture as it
        /// was, for data that is neither or cannot be decoded. markNonReadable makes the pixels
        /// unreadable from scripts afterwards.
        /// </summary>
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            bool png = data != null && data.Length > 8 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47;
            bool jpeg = data != null && data.Length > 2 && data[0] == 0xFF && data[1] == 0xD8;
            if (!png && !jpeg) return false;
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (image == null || image.Width <= 0 || image.Height <= 0) return false;
            widthValue = image.Width;
            heightValue = image.Height;
            // The format is always RGBA32 here, while the engine loads JPEG data as RGB24 and PNG
            // data as ARGB32.
            format = TextureFormat.RGBA32;
            pixels = new Color[widthValue * heightValue];
            for (int y = 0; y < heightValue; y++)
            {
                int row = (heightValue - 1 - y) * widthValue * 4;
                for (int x = 0; x < widthValue; x++)
                {
                    int at = row + x * 4;
                    pixels[y * widthValue + x] = new Color(image.Data[at] / 255f, image.Data[at + 1] / 255f, image.Data[at + 2] / 255f, image.Data[at + 3] / 255f);
                }
            }
            readable = !markNonReadable;
            return true;
        }
    }

    public sealed partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>In pixels from the rect's bottom-left corner.</summary>
        public Vector2 pivot { get; private set; }

        /// <summary>pivot is given relative to the rect, (0.5, 0.5) being its centre.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height) };
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Only Default and DontRecalculateBounds exist here, while the engine's enum also has flags to
    /// skip index validation, bone bound resets and notifying the mesh's users.
    /// </summary>
    [Flags]
    public enum MeshUpdateFlags { Default = 0, DontRecalculateBounds = 8 }
}
