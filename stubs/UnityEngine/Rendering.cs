// Stand-in for the Unity engine's rendering types. Meshes, materials and textures hold their data
// (a texture its pixels, decoded from and encoded to PNG); a camera's Render draws nothing, so a
// rendered picture stays as it was cleared.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4 }

    public class Shader : Object
    {
        private static readonly string[] Lit = { "_BaseColor", "_Color", "_BaseMap", "_MainTex", "_Metallic", "_Smoothness",
            "_EmissionColor", "_EmissionMap", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull", "_AlphaClip",
            "_Cutoff", "_BumpMap", "_BumpScale", "_OcclusionMap", "_SpecularHighlights", "_EnvironmentReflections", "_ReceiveShadows" };

        internal string[] Properties = Lit;

        /// <summary>
        /// Only these six names resolve and any other name gives null, whereas Unity finds any
        /// shader included in the build by name.
        /// </summary>
        public static Shader Find(string name) =>
            name is "Universal Render Pipeline/Lit" or "Universal Render Pipeline/Unlit" or "Standard" or "Unlit/Color" or "Unlit/Texture" or "Sprites/Default"
                ? Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s.name == name) ?? new Shader { name = name }
                : null;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new();
        private readonly HashSet<string> _keywords = new();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader?.name ?? "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _values = new Dictionary<string, object>(source._values);
            _keywords = new HashSet<string>(source._keywords);
            renderQueue = source.renderQueue;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }

        public Color color
        {
            get => GetColor("_BaseColor");
            set => SetColor("_BaseColor", value);
        }

        public bool HasProperty(string name) => _values.ContainsKey(name) || (shader?.Properties.Contains(name) ?? false);
        public void SetColor(string name, Color value) => _values[name] = value;
        public Color GetColor(string name) => _values.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
        public void SetFloat(string name, float value) => _values[name] = value;
        public void SetTexture(string name, Texture value) => _values[name] = value;
        public Texture GetTexture(string name) => _values.TryGetValue(name, out var v) ? v as Texture : null;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void SetOverrideTag(string tag, string value) => _values["tag:" + tag] = value;
        public void SetShaderPassEnabled(string pass, bool enabled) => _values["pass:" + pass] = enabled;
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        /// <summary>Rows from the bottom, as Unity counts them.</summary>
        internal Color32[] Pixels = Array.Empty<Color32>();

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            Pixels = new Color32[w * h];
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Resize(width, height);
        }

        public TextureFormat format { get; private set; }

        public Il2CppStructArray<Color32> GetPixels32() => (Color32[])Pixels.Clone();
        public void SetPixels32(Il2CppStructArray<Color32> colors) => Array.Copy(colors, Pixels, Math.Min(colors.Length, Pixels.Length));
        /// <summary>
        /// Unity uploads the pixels to the GPU here; this stub keeps only the CPU copy in Pixels,
        /// so both overloads do nothing.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>Copies from the active render texture into this one.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            if (from == null) return;
            for (var y = 0; y < (int)source.height; y++)
            for (var x = 0; x < (int)source.width; x++)
            {
                int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                if (sx < 0 || sy < 0 || sx >= from.width || sy >= from.height || dx >= width || dy >= height) continue;
                Pixels[dy * width + dx] = from.Pixels[sy * from.width + sx];
            }
        }

        internal void Load(int w, int h, Color32[] pixels)
        {
            width = w;
            height = h;
            Pixels = pixels;
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.ARGB32)
        {
            Resize(width, height);
            this.depth = depth;
        }

        public static RenderTexture active { get; set; }
        public int depth { get; }
        public int antiAliasing { get; set; } = 1;
        public bool Create() => true;
        public void Release() { }

        /// <summary>
        /// Every call makes a new texture and ReleaseTemporary destroys it, whereas Unity hands out
        /// and takes back textures from a reused pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) =>
            new(width, height, depthBuffer, format);

        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new() { texture = texture, rect = rect, pivot = pivot, name = texture?.name ?? "" };
    }

    public static class Graphics
    {
        /// <summary>Copies the source's pixels into the target, scaled to its size.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Takes the nearest source pixel and ignores filterMode, whereas Unity draws the
            // source through a shader with the texture's filtering; a null target returns here
            // instead of drawing to the screen as Unity does.
            if (source == null || dest == null || source.width == 0 || source.height == 0) return;
            for (var y = 0; y < dest.height; y++)
            for (var x = 0; x < dest.width; x++)
                dest.Pixels[y * dest.width + x] = source.Pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            if (clearColor && RenderTexture.active != null) Array.Fill(RenderTexture.active.Pixels, (Color32)backgroundColor);
        }
    }

    public static class RenderSettings
    {
        public static Light sun { get; set; }
        public static bool fog { get; set; } = true;
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = Color.grey;
    }

    /// <summary>PNG in and out: 8-bit grey, RGB or RGBA, with or without alpha, not interlaced.</summary>
    public static class ImageConversion
    {
        /// <summary>
        /// Only PNG is read, so JPG data, which Unity also loads, returns false; markNonReadable is
        /// ignored and the pixels stay readable.
        /// </summary>
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable = false)
        {
            try
            {
                var (w, h, pixels) = Png.Decode(data);
                tex.Load(w, h, pixels);
                return true;
            }
            catch (Exception e) when (e is InvalidDataException or IndexOutOfRangeException or ArgumentException)
            {
                return false;
            }
        }

        public static Il2CppStructArray<byte> EncodeToPNG(this Texture2D tex) => Png.Encode(tex.width, tex.height, tex.Pixels);

        private static class Png
        {
            private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

            public static (int, int, Color32[]) Decode(byte[] data)
            {
                if (data == null || data.Length < 8 || !data.Take(8).SequenceEqual(Signature)) throw new InvalidDataException("not a PNG");
                int w = 0, h = 0, type = 0, at = 8;
                var idat = new MemoryStream();
                while (at + 8 <= data.Length)
                {
                    var length = BigEndian(data, at);
                    var kind = System.Text.Encoding.ASCII.GetString(data, at + 4, 4);
                    if (kind == "IHDR")
                    {
                        w = BigEndian(data, at + 8);
                        h = BigEndian(data, at + 12);
                        type = data[at + 17];
                        if (data[at + 16] != 8 || data[at + 20] != 0) throw new InvalidDataException("only 8-bit, not interlaced");
                    }
                    else if (kind == "IDAT") idat.Write(data, at + 8, length);
                    else if (kind == "IEND") break;
                    at += length + 12;
                }
                var channels = type switch { 0 => 1, 2 => 3, 4 => 2, 6 => 4, _ => throw new InvalidDataException("colour type " + type) };
                idat.Position = 0;
                var raw = new MemoryStream();
                using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
                var bytes = raw.ToArray();
                int stride = w * channels;
                var prior = new byte[stride];
                var line = new byte[stride];
                var pixels = new Color32[w * h];
                for (var y = 0; y < h; y++)
                {
                    var filter = bytes[y * (stride + 1)];
                    Array.Copy(bytes, y * (stride + 1) + 1, line, 0, stride);
                    for (var i = 0; i < stride; i++)
                    {
                        int a = i >= channels ? line[i - channels] : 0, b = prior[i], c = i >= channels ? prior[i - channels] : 0;
                        line[i] = (byte)(line[i] + filter switch
                        {
                            1 => a, 2 => b, 3 => (a + b) / 2, 4 => Paeth(a, b, c), _ => 0,
                        });
                    }
                    for (var x = 0; x < w; x++)
                    {
                        var p = x * channels;
                        pixels[(h - 1 - y) * w + x] = channels switch
                        {
                            1 => new Color32(line[p], line[p], line[p], 255),
                            2 => new Color32(line[p], line[p], line[p], line[p + 1]),
                            3 => new Color32(line[p], line[p + 1], line[p + 2], 255),
                            _ => new Color32(line[p], line[p + 1], line[p + 2], line[p + 3]),
                        };
                    }
                    (prior, line) = (line, prior);
                }
                return (w, h, pixels);
            }

            public static byte[] Encode(int w, int h, Color32[] pixels)
            {
                var raw = new MemoryStream();
                for (var y = h - 1; y >= 0; y--)
                {
                    raw.WriteByte(0);
                    for (var x = 0; x < w; x++)
                    {
                        var c = pixels[y * w + x];
                        raw.Write(new[] { c.r, c.g, c.b, c.a });
                    }
                }
                var packed = new MemoryStream();
                using (var z = new ZLibStream(packed, CompressionLevel.Fastest, true)) z.Write(raw.ToArray());
                var output = new MemoryStream();
                output.Write(Signature);
                var header = new byte[13];
                WriteBigEndian(header, 0, w);
                WriteBigEndian(header, 4, h);
                header[8] = 8;
                header[9] = 6;
                Chunk(output, "IHDR", header);
                Chunk(output, "IDAT", packed.ToArray());
                Chunk(output, "IEND", Array.Empty<byte>());
                return output.ToArray();
            }

            private static void Chunk(Stream s, string kind, byte[] body)
            {
                var head = new byte[8];
                WriteBigEndian(head, 0, body.Length);
                System.Text.Encoding.ASCII.GetBytes(kind).CopyTo(head, 4);
                s.Write(head);
                s.Write(body);
                var crc = new byte[4];
                WriteBigEndian(crc, 0, (int)Crc(head.Skip(4).Concat(body)));
                s.Write(crc);
            }

            private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
            {
                var c = (uint)n;
                for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                return c;
            }).ToArray();

            private static uint Crc(IEnumerable<byte> data)
            {
                var c = 0xFFFFFFFFu;
                foreach (var b in data) c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
                return c ^ 0xFFFFFFFFu;
            }

            private static int Paeth(int a, int b, int c)
            {
                int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
            }

            private static int BigEndian(byte[] d, int at) => d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3];

            private static void WriteBigEndian(byte[] d, int at, int v)
            {
                d[at] = (byte)(v >> 24);
                d[at + 1] = (byte)(v >> 16);
                d[at + 2] = (byte)(v >> 8);
                d[at + 3] = (byte)v;
            }
        }
    }

    public class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>();
        private Vector3[] _normals = Array.Empty<Vector3>();
        private Vector2[] _uv = Array.Empty<Vector2>();
        private List<int[]> _submeshes = new() { Array.Empty<int>() };

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Length;

        public int subMeshCount
        {
            get => _submeshes.Count;
            set
            {
                while (_submeshes.Count < value) _submeshes.Add(Array.Empty<int>());
                if (_submeshes.Count > value) _submeshes.RemoveRange(value, _submeshes.Count - value);
            }
        }

        public Il2CppStructArray<Vector3> vertices
        {
            get => (Vector3[])_vertices.Clone();
            set => _vertices = (Vector3[])((Vector3[])value).Clone();
        }

        public Il2CppStructArray<Vector3> normals
        {
            get => (Vector3[])_normals.Clone();
            set => _normals = (Vector3[])((Vector3[])value).Clone();
        }

        public Il2CppStructArray<Vector2> uv
        {
            get => (Vector2[])_uv.Clone();
            set => _uv = (Vector2[])((Vector2[])value).Clone();
        }

        public Il2CppStructArray<int> triangles
        {
            get => _submeshes.SelectMany(s => s).ToArray();
            set => _submeshes = new List<int[]> { (int[])((int[])value).Clone() };
        }

        public void SetVertices(Il2CppSystem.Collections.Generic.List<Vector3> v) => _vertices = v.ToArray();
        public void SetNormals(Il2CppSystem.Collections.Generic.List<Vector3> n) => _normals = n.ToArray();
        /// <summary>
        /// The channel argument is ignored and uv is always replaced, whereas Unity writes the UV
        /// set of that channel.
        /// </summary>
        public void SetUVs(int channel, Il2CppSystem.Collections.Generic.List<Vector2> uvs) => _uv = uvs.ToArray();

        public void SetTriangles(Il2CppSystem.Collections.Generic.List<int> triangles, int submesh)
        {
            if (triangles.Items.Any(i => i < 0 || i >= _vertices.Length)) throw new ArgumentException("a triangle index is out of the vertices");
            // Unity rejects a submesh index at or above subMeshCount; here subMeshCount grows to
            // fit instead.
            subMeshCount = Math.Max(subMeshCount, submesh + 1);
            _submeshes[submesh] = triangles.ToArray();
        }

        public void Clear()
        {
            _vertices = Array.Empty<Vector3>();
            _normals = Array.Empty<Vector3>();
            _uv = Array.Empty<Vector2>();
            _submeshes = new List<int[]> { Array.Empty<int>() };
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            var normals = new Vector3[_vertices.Length];
            foreach (var tris in _submeshes)
                for (var i = 0; i + 2 < tris.Length; i += 3)
                {
                    var n = Vector3.Cross(_vertices[tris[i + 1]] - _vertices[tris[i]], _vertices[tris[i + 2]] - _vertices[tris[i]]);
                    for (var k = 0; k < 3; k++) normals[tris[i + k]] += n;
                }
            _normals = normals.Select(n => n.normalized).ToArray();
        }

        public void CombineMeshes(Il2CppStructArray<CombineInstance> combine, bool mergeSubMeshes, bool useMatrices)
        {
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var submeshes = new List<int[]>();
            var merged = new List<int>();
            foreach (var part in (CombineInstance[])combine)
            {
                if (part.mesh == null) continue;
                var m = useMatrices ? part.transform : Matrix4x4.identity;
                var start = vertices.Count;
                vertices.AddRange(part.mesh._vertices.Select(v => m.MultiplyPoint3x4(v)));
                normals.AddRange(part.mesh._normals.Length == part.mesh._vertices.Length
                    ? part.mesh._normals.Select(n => m.MultiplyVector(n).normalized) : part.mesh._vertices.Select(_ => Vector3.up));
                uvs.AddRange(part.mesh._uv.Length == part.mesh._vertices.Length ? part.mesh._uv : part.mesh._vertices.Select(_ => Vector2.zero));
                var tris = part.mesh._submeshes[Math.Min(part.subMeshIndex, part.mesh._submeshes.Count - 1)].Select(i => i + start).ToArray();
                if (mergeSubMeshes) merged.AddRange(tris);
                else submeshes.Add(tris);
            }
            _vertices = vertices.ToArray();
            _normals = normals.ToArray();
            _uv = uvs.ToArray();
            _submeshes = mergeSubMeshes ? new List<int[]> { merged.ToArray() } : submeshes;
            if (_submeshes.Count == 0) _submeshes.Add(Array.Empty<int>());
            RecalculateBounds();
        }

        /// <summary>Unit primitives: a box for a cube, and boxes of the right size for the others.</summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            var size = type switch
            {
                PrimitiveType.Capsule => new Vector3(1f, 2f, 1f),
                PrimitiveType.Cylinder => new Vector3(1f, 2f, 1f),
                PrimitiveType.Plane => new Vector3(10f, 0f, 10f),
                PrimitiveType.Quad => new Vector3(1f, 1f, 0f),
                _ => Vector3.one,
            };
            var mesh = new Mesh { name = type.ToString() };
            var h = size * 0.5f;
            // Every type gets eight shared corners, so RecalculateNormals gives each vertex a
            // diagonal normal averaged over three faces; Unity's cube has 24 vertices with flat
            // face normals, and its other primitives have their real shapes.
            mesh._vertices = Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z)).ToArray();
            mesh._submeshes = new List<int[]> { new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 } };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }

        /// <summary>
        /// The getter returns sharedMesh itself, whereas Unity's mesh getter makes and assigns a
        /// copy on first access, so edits here reach every user of the shared mesh.
        /// </summary>
        public Mesh mesh
        {
            get => sharedMesh;
            set => sharedMesh = value;
        }
    }

    public class Renderer : Component
    {
        private Material[] _materials = Array.Empty<Material>();

        public bool enabled { get; set; } = true;
        /// <summary>
        /// Only the enabled and active states count; Unity's isVisible is true when some camera
        /// actually sees the renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => _materials.FirstOrDefault();
            set => _materials = value == null ? Array.Empty<Material>() : new[] { value }.Concat(_materials.Skip(1)).ToArray();
        }

        /// <summary>
        /// This returns the shared material itself, whereas Unity's getter clones it for this
        /// renderer on first access, so a change made through it here affects every renderer
        /// sharing that material.
        /// </summary>
        public Material material
        {
            get => sharedMaterial;
            set => sharedMaterial = value;
        }

        public Il2CppReferenceArray<Material> sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = (Material[])((Material[])value).Clone();
        }

        /// <summary>
        /// As with material, no per-renderer copies are made, unlike Unity.
        /// </summary>
        public Il2CppReferenceArray<Material> materials
        {
            get => sharedMaterials;
            set => sharedMaterials = value;
        }

        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                var local = mesh?.bounds ?? new Bounds(Vector3.zero, Vector3.zero);
                var world = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (var i = 0; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class LOD
    {
        public LOD() { }

        public LOD(float screenRelativeTransitionHeight, Il2CppReferenceArray<Renderer> renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }

        public float screenRelativeTransitionHeight;
        public Il2CppReferenceArray<Renderer> renderers = new(0);
    }

    public class LODGroup : Component
    {
        private LOD[] _lods = Array.Empty<LOD>();

        public float size { get; set; } = 1f;
        public Il2CppReferenceArray<LOD> GetLODs() => _lods.Select(l => new LOD(l.screenRelativeTransitionHeight, (Renderer[])l.renderers.Items.Clone())).ToArray();
        public void SetLODs(Il2CppReferenceArray<LOD> lods) => _lods = ((LOD[])lods).ToArray();

        public void RecalculateBounds()
        {
            var renderers = _lods.SelectMany(l => l.renderers).Where(r => r != null).ToList();
            if (renderers.Count == 0) return;
            var b = renderers[0].bounds;
            foreach (var r in renderers) b.Encapsulate(r.bounds);
            size = Mathf.Max(b.size.x, b.size.y, b.size.z);
        }
    }

    public class Camera : Behaviour
    {
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = Color.black;
        public bool allowHDR { get; set; } = true;
        public RenderTexture targetTexture { get; set; }

        /// <summary>Draws nothing: the target keeps what it was cleared to.</summary>
        public void Render() { }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
}

namespace UnityEngine.Rendering.Universal
{
    public class ScriptableRendererFeature : ScriptableObject
    {
        public bool isActive { get; private set; } = true;
        public void SetActive(bool active) => isActive = active;
    }

    public class ScriptableRendererData : ScriptableObject
    {
        public Il2CppSystem.Collections.Generic.List<ScriptableRendererFeature> rendererFeatures { get; } = new();
    }
}
