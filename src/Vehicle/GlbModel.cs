/*
 * Reads the GLB embedded in the assembly and turns it into Unity meshes, URP materials and
 * textures, keyed by glTF node and material name. LoadEmbedded copies the resource into a byte
 * array and hands it to Parse. Parse splits the chunks and builds textures before materials, so
 * each material knows whether it got a texture and each primitive knows whether to read UVs. It
 * then turns every mesh node into Parts and, where a node carries both a translation and an extras
 * axis, a Hinge. Positions, normals, pivots and axes have x negated and triangle winding is
 * swapped to match. A parse error is logged and yields a null model, while a failed texture only
 * leaves its material untextured.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MelonLoader;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Yesla.Vehicle;

// yesla.glb read back as Unity meshes and materials.
//
// The loader owns what it builds: meshes, materials and textures carry
// HideFlags so the scene unloader never takes them.
internal sealed class GlbModel
{
    /// <summary>
    /// LoadEmbedded looks this manifest name up in the same assembly that defines GlbModel.
    /// </summary>
    internal const string ResourceName = "Yesla.Assets.yesla.glb";

    /// <summary>
    /// Holds one Part per primitive for each node that has a mesh. Nodes without a mesh never
    /// appear, and a later node with the same name replaces an earlier one.
    /// </summary>
    internal readonly Dictionary<string, List<Part>> Nodes = new Dictionary<string, List<Part>>();
    /// <summary>
    /// Filled only for mesh nodes with a three-element translation and a three-element extras axis.
    /// Both vectors arrive with x negated and the axis normalized.
    /// </summary>
    internal readonly Dictionary<string, Hinge> Hinges = new Dictionary<string, Hinge>();
    /// <summary>
    /// Keyed by material name, so with duplicate names the last one wins here. Parts still get
    /// their own material because Parse indexes the mats array, not this dictionary.
    /// </summary>
    internal readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();

    /// <summary>
    /// One glTF primitive. Material is null and MaterialName is "none" when the primitive names no
    /// material.
    /// </summary>
    internal sealed class Part
    {
        internal Mesh Mesh;
        internal Material Material;
        internal string MaterialName;
    }

    // A pivot is a node's translation in yesla.glb. The axis the part turns on
    // is not derivable from that pivot, so it is authored next to it as an
    // "axis" array in the node's extras.
    internal struct Hinge
    {
        internal Vector3 Pivot;
        internal Vector3 Axis;
    }

    /// <summary>
    /// True for an exact match or for the group followed by a dot. For group "glass", "glass.001"
    /// passes (index 5 is '.'), while "glassy" fails (index 5 is 'y'). A null material name gives
    /// false.
    /// </summary>
    internal static bool InGroup(string materialName, string group)
        => materialName != null
            && (materialName == group
                || (materialName.Length > group.Length
                    && materialName[group.Length] == '.'
                    && materialName.StartsWith(group, StringComparison.Ordinal)));

    /// <summary>
    /// Returns null when the resource is absent or parsing throws, so callers must handle a null
    /// model.
    /// </summary>
    internal static GlbModel LoadEmbedded()
    {
        byte[] glb;
        using (Stream s = typeof(GlbModel).Assembly.GetManifestResourceStream(ResourceName))
        {
            if (s == null) { Core.Log.Error("[Model] embedded resource '" + ResourceName + "' is missing."); return null; }
            // The whole stream is copied so Parse can read chunks by absolute byte offset.
            using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); glb = m.ToArray(); }
        }
        // Bad casts or out-of-range indices anywhere in Parse end up here as a logged error and a
        // null model.
        try { return Parse(glb); }
        catch (Exception e) { Core.Log.Error("[Model] reading yesla.glb failed: " + e); return null; }
    }

    private static GlbModel Parse(byte[] glb)
    {
        // Needs at least the 12-byte header plus one 8-byte chunk header, which is 20 bytes, and
        // the magic value in the first four bytes.
        if (glb.Length < 20 || BitConverter.ToUInt32(glb, 0) != 0x46546C67u) { Core.Log.Error("[Model] yesla.glb is not a GLB file."); return null; }
        JObject json = null; byte[] bin = null;
        int offset = 12;
        // Each chunk is a 4-byte length, a 4-byte type, then the payload. The walk stops when
        // fewer than 8 bytes remain or a payload would run past the end. A repeated chunk type
        // replaces the earlier one.
        while (offset + 8 <= glb.Length)
        {
            int len = (int)BitConverter.ToUInt32(glb, offset);
            uint type = BitConverter.ToUInt32(glb, offset + 4);
            int start = offset + 8;
            if (start + len > glb.Length) break;
            if (type == 0x4E4F534Au) json = JObject.Parse(System.Text.Encoding.UTF8.GetString(glb, start, len));
            else if (type == 0x004E4942u) { bin = new byte[len]; System.Buffer.BlockCopy(glb, start, bin, 0, len); }
            offset = start + len;
            // Chunks start on 4-byte boundaries. For example, offset 1237 has remainder 1, so 3 is
            // added to reach 1240.
            if ((offset & 3) != 0) offset += 4 - (offset & 3);
        }
        if (json == null || bin == null) { Core.Log.Error("[Model] yesla.glb has no JSON or BIN chunk."); return null; }

        GlbModel model = new GlbModel();
        JArray accessors = (JArray)json["accessors"];
        JArray views = (JArray)json["bufferViews"];
        JArray gltfMeshes = (JArray)json["meshes"];
        JArray nodes = (JArray)json["nodes"];
        JArray gltfMats = (JArray)json["materials"];

        // Textures first. A failed texture logs and leaves its material white.
        List<Texture2D> textures = ReadTextures(json, views, bin);

        // mats is indexed by glTF material index so a primitive's "material" number maps straight
        // to it. names and textured are parallel lists used for UV decisions and mesh names.
        Material[] mats = new Material[gltfMats.Count];
        List<string> names = new List<string>();
        List<bool> textured = new List<bool>();
        for (int i = 0; i < gltfMats.Count; i++)
        {
            JObject m = (JObject)gltfMats[i];
            // An unnamed material at index 3 becomes "material3".
            string name = (string)m["name"] ?? "material" + i;
            mats[i] = BuildMaterial(m, name, textures, out bool hasImage);
            names.Add(name); textured.Add(hasImage);
            model.Materials[name] = mats[i];
        }

        int triangles = 0;
        foreach (JToken nodeTok in nodes)
        {
            JObject node = (JObject)nodeTok;
            if (node["mesh"] == null) continue;
            string name = (string)node["name"] ?? "node" + nodes.IndexOf(nodeTok);
            List<Part> parts = new List<Part>();
            // Every primitive becomes its own Mesh, so a mesh shared by two nodes is read twice
            // into separate objects.
            JArray primitives = (JArray)gltfMeshes[(int)node["mesh"]]["primitives"];
            for (int p = 0; p < primitives.Count; p++)
            {
                JObject prim = (JObject)primitives[p];
                JObject attrs = (JObject)prim["attributes"];
                Vector3[] pos = ReadVec3(accessors, views, bin, (int)attrs["POSITION"]);
                Vector3[] nor = attrs["NORMAL"] != null ? ReadVec3(accessors, views, bin, (int)attrs["NORMAL"]) : null;
                int[] idx = ReadIndices(accessors, views, bin, (int)prim["indices"]);
                int matIdx = prim["material"] != null ? (int)prim["material"] : -1;
                // UVs only when the material is textured.
                bool wantsUv = matIdx >= 0 && textured[matIdx];
                // ReadVec2 returns null for an accessor that is not float VEC2. That null, like a
                // missing TEXCOORD_0, triggers the warning below.
                Vector2[] uvs = wantsUv && attrs["TEXCOORD_0"] != null ? ReadVec2(accessors, views, bin, (int)attrs["TEXCOORD_0"]) : null;
                if (wantsUv && uvs == null)
                    Core.Log.Warning("[Model] material '" + (matIdx >= 0 ? names[matIdx] : null) + "' is textured but the mesh in node '" + name + "' has no usable UVs.");
                // With x flipped the glTF winding faces inward in Unity: swap two
                // corners of every triangle.
                for (int t = 0; t + 2 < idx.Length; t += 3) { int swap = idx[t + 1]; idx[t + 1] = idx[t + 2]; idx[t + 2] = swap; }

                // Node "door" with material "paint" gives the mesh name "door_paint".
                Mesh mesh = new Mesh { name = name + "_" + (matIdx >= 0 ? names[matIdx] : "none") };
                // This must be set before the triangles are assigned. With 16-bit indices,
                // vertices past 65535 could not be addressed.
                if (pos.Length > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.SetVertices(ToList(pos));
                // Normals and UVs are applied only when their count matches the vertices. Unity
                // rejects mismatched arrays, so normals fall back to being recalculated from the
                // triangles.
                bool hasNormals = nor != null && nor.Length == pos.Length;
                if (hasNormals) mesh.SetNormals(ToList(nor));
                if (uvs != null && uvs.Length == pos.Length) mesh.SetUVs(0, ToList(uvs));
                // Triangles go in after the vertices they index. RecalculateNormals needs them, so
                // it comes after this line.
                mesh.SetTriangles(ToList(idx), 0);
                if (!hasNormals) mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                // Keeps the mesh alive when unused assets are unloaded, as the class comment
                // requires.
                mesh.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                triangles += idx.Length / 3;
                parts.Add(new Part { Mesh = mesh, Material = matIdx >= 0 ? mats[matIdx] : null,
                    MaterialName = matIdx >= 0 ? names[matIdx] : "none" });
            }
            // A duplicate node name overwrites the earlier node's parts here.
            model.Nodes[name] = parts;

            // A hinge needs both halves of the number: where, and around what.
            // A pivot with no axis (or the other way round) is logged instead of
            // guessed - the part just does not move.
            JArray pivotArr = node["translation"] as JArray;
            // The axis sits in the node's custom extras, not in a standard glTF field.
            JArray axisArr = node["extras"]?["axis"] as JArray;
            if (pivotArr != null || axisArr != null)
            {
                // Exactly three components are required for each vector. Any other count is
                // treated like a missing half.
                if (pivotArr == null || axisArr == null || pivotArr.Count != 3 || axisArr.Count != 3)
                    Core.Log.Warning("[Model] node '" + name + "' has a pivot without an axis or the other way round - it cannot move.");
                else
                {
                    model.Hinges[name] = new Hinge
                    {
                        // glTF is Y-up right-handed, Unity is left-handed: x flips.
                        Pivot = new Vector3(-(float)pivotArr[0], (float)pivotArr[1], (float)pivotArr[2]),
                        Axis = new Vector3(-(float)axisArr[0], (float)axisArr[1], (float)axisArr[2]).normalized,
                    };
                }
            }
        }
        // The triangle count sums idx.Length / 3 over every primitive.
        Core.Log.Msg("[Model] yesla.glb read: " + model.Nodes.Count + " node(s), " + model.Hinges.Count + " moving, " + mats.Length + " material(s), " + triangles + " triangles.");
        return model;
    }

    // Texture2D objects built from images embedded in the glb's own BIN
    // chunk, one per entry of the glTF "textures" array (null when an image
    // fails to resolve or decode - that material stays white).
    private static List<Texture2D> ReadTextures(JObject json, JArray views, byte[] bin)
    {
        // The list stays index-aligned with the glTF "textures" array, with null in failed slots.
        // This lets BuildMaterial use a material's texture index directly.
        List<Texture2D> list = new List<Texture2D>();
        JArray texs = json["textures"] as JArray;
        if (texs == null) return list;
        JArray images = json["images"] as JArray;
        JArray samplers = json["samplers"] as JArray;
        for (int i = 0; i < texs.Count; i++)
        {
            try
            {
                JObject tex = (JObject)texs[i];
                int imgIdx = tex["source"] != null ? (int)tex["source"] : -1;
                JObject img = images != null && imgIdx >= 0 && imgIdx < images.Count ? (JObject)images[imgIdx] : null;
                // Only images stored in a bufferView are supported. An image given another way is
                // logged here and its slot stays null.
                if (img == null || img["bufferView"] == null) { Core.Log.Error("[Model] texture " + i + " has no embedded image."); list.Add(null); continue; }

                JObject view = (JObject)views[(int)img["bufferView"]];
                int off = view["byteOffset"] != null ? (int)view["byteOffset"] : 0;
                int len = (int)view["byteLength"];
                byte[] data = new byte[len];
                // The offset is taken inside bin, which already holds only the BIN chunk, so no
                // GLB header offset is added.
                System.Buffer.BlockCopy(bin, off, data, 0, len);

                // The 2x2 size is a placeholder that LoadImage replaces with the decoded image
                // size.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true);
                if (!ImageConversion.LoadImage(texture, data, false))
                { Core.Log.Error("[Model] texture " + i + " (" + ((string)img["name"] ?? "unnamed") + ") is not a PNG Unity can decode."); list.Add(null); continue; }
                texture.name = "Yesla_" + ((string)img["name"] ?? ("texture" + i));
                texture.hideFlags |= HideFlags.DontUnloadUnusedAsset;

                // With no sampler, FilterFor and WrapFor fall back to the glTF defaults.
                JObject sampler = samplers != null && tex["sampler"] != null ? (JObject)samplers[(int)tex["sampler"]] : null;
                texture.filterMode = FilterFor(sampler);
                // Only wrapS is read, and Unity's wrapMode applies it to both directions.
                texture.wrapMode = WrapFor(sampler?["wrapS"]);
                list.Add(texture);
            }
            catch (Exception e) { Core.Log.Error("[Model] reading texture " + i + " failed: " + e); list.Add(null); }
        }
        return list;
    }

    /// <summary>
    /// Traces: no sampler gives mag 9729 and min 9987, so Trilinear. mag 9729 with min 9985 gives
    /// Bilinear. mag 9728 with min 9728 gives Point, but with min 9987 gives Bilinear.
    /// </summary>
    private static FilterMode FilterFor(JObject sampler)
    {
        // glTF defaults: LINEAR mag, LINEAR_MIPMAP_LINEAR min.
        int mag = sampler?["magFilter"] != null ? (int)sampler["magFilter"] : 9729;  // LINEAR
        int min = sampler?["minFilter"] != null ? (int)sampler["minFilter"] : 9987;  // LINEAR_MIPMAP_LINEAR
        if (mag == 9728) return (min == 9728 || min == 9984 || min == 9986) ? FilterMode.Point : FilterMode.Bilinear;
        return min == 9987 ? FilterMode.Trilinear : FilterMode.Bilinear;
    }

    /// <summary>
    /// A missing code becomes 10497, and any code not listed also maps to Repeat.
    /// </summary>
    private static TextureWrapMode WrapFor(JToken code) => (code != null ? (int)code : 10497) switch
    {
        33648 => TextureWrapMode.Mirror,
        33071 => TextureWrapMode.Clamp,
        _     => TextureWrapMode.Repeat,  // 10497
    };

    /// <summary>
    /// Accepts only float VEC2 accessors. With no byteStride on the view, elements are taken as
    /// packed 8 bytes apart.
    /// </summary>
    private static Vector2[] ReadVec2(JArray accessors, JArray views, byte[] bin, int index)
    {
        JObject acc = (JObject)accessors[index];
        if ((int)acc["componentType"] != 5126 || (string)acc["type"] != "VEC2")
        { Core.Log.Warning("[Model] a UV accessor is not float VEC2 - the mesh stays without UVs."); return null; }
        int count = (int)acc["count"];
        Resolve(acc, views, out int start, out int stride, 8);
        Vector2[] v = new Vector2[count];
        for (int i = 0; i < count; i++)
        {
            // The V flip maps 0.25 to 0.75.
            int p = start + i * stride;
            // glTF UVs run top-to-bottom from 0; Unity's run bottom-to-top - flip V.
            v[i] = new Vector2(BitConverter.ToSingle(bin, p), 1f - BitConverter.ToSingle(bin, p + 4));
        }
        return v;
    }

    /// <summary>
    /// The component type is not checked: every element is read as three floats, packed 12 bytes
    /// apart when the view has no stride.
    /// </summary>
    private static Vector3[] ReadVec3(JArray accessors, JArray views, byte[] bin, int index)
    {
        JObject acc = (JObject)accessors[index];
        int count = (int)acc["count"];
        Resolve(acc, views, out int start, out int stride, 12);
        Vector3[] v = new Vector3[count];
        for (int i = 0; i < count; i++)
        {
            int p = start + i * stride;
            // glTF is Y-up right-handed, Unity is left-handed: x flips.
            v[i] = new Vector3(-BitConverter.ToSingle(bin, p), BitConverter.ToSingle(bin, p + 4), BitConverter.ToSingle(bin, p + 8));
        }
        return v;
    }

    private static int[] ReadIndices(JArray accessors, JArray views, byte[] bin, int index)
    {
        JObject acc = (JObject)accessors[index];
        int componentType = (int)acc["componentType"];
        // 5125, 5123 and 5121 give 4-, 2- and 1-byte indices. Any other type throws, and
        // LoadEmbedded turns that into a null model.
        int size = componentType == 5125 ? 4 : componentType == 5123 ? 2 : componentType == 5121 ? 1 : 0;
        if (size == 0) throw new InvalidDataException("index component type " + componentType);
        int count = (int)acc["count"];
        Resolve(acc, views, out int start, out int stride, size);
        int[] v = new int[count];
        for (int i = 0; i < count; i++)
        {
            int p = start + i * stride;
            // 32-bit indices are cast from unsigned to int.
            v[i] = size == 4 ? (int)BitConverter.ToUInt32(bin, p) : size == 2 ? BitConverter.ToUInt16(bin, p) : bin[p];
        }
        return v;
    }

    /// <summary>
    /// Adds the view's and the accessor's byte offsets. For example, view byteOffset 1024 and
    /// accessor byteOffset 48 start at 1072. The stride is the view's byteStride, or the element
    /// size when the data is packed.
    /// </summary>
    private static void Resolve(JObject accessor, JArray views, out int start, out int stride, int elementSize)
    {
        JObject view = (JObject)views[(int)accessor["bufferView"]];
        start = (view["byteOffset"] != null ? (int)view["byteOffset"] : 0) + (accessor["byteOffset"] != null ? (int)accessor["byteOffset"] : 0);
        stride = view["byteStride"] != null ? (int)view["byteStride"] : elementSize;
    }

    // PBR from yesla.glb (base colour, metallic, roughness, base colour texture)
    // onto URP/Lit so it renders under the game's URP pipeline.
    private static Material BuildMaterial(JObject m, string name, List<Texture2D> textures, out bool textured)
    {
        // Falls back to Standard when URP/Lit is not found, so the URP property names set below
        // may not exist on the shader.
        Shader shader = Shader.Find("Universal Render Pipeline/Lit");
        if (shader == null) { Core.Log.Warning("[Model] URP/Lit shader not found, material '" + name + "' uses the default shader."); shader = Shader.Find("Standard"); }
        Material mat = new Material(shader) { name = "Yesla_" + name };
        mat.hideFlags |= HideFlags.DontUnloadUnusedAsset;

        JObject pbr = m["pbrMetallicRoughness"] as JObject;
        JArray colour = pbr?["baseColorFactor"] as JArray;
        // Missing alpha becomes 1, and a missing or short factor leaves the colour white.
        Color baseColor = colour != null && colour.Count >= 3
            ? new Color((float)colour[0], (float)colour[1], (float)colour[2], colour.Count > 3 ? (float)colour[3] : 1f)
            : Color.white;
        // glTF defaults both factors to 1, so an unset roughness gives smoothness 0. Roughness 0.3
        // gives smoothness 0.7.
        float metallic = pbr?["metallicFactor"] != null ? (float)pbr["metallicFactor"] : 1f;
        float roughness = pbr?["roughnessFactor"] != null ? (float)pbr["roughnessFactor"] : 1f;
        mat.SetColor("_BaseColor", baseColor);
        mat.SetFloat("_Metallic", metallic);
        mat.SetFloat("_Smoothness", 1f - roughness);

        // This out flag decides in Parse whether primitives using the material read UVs.
        textured = false;
        JObject tex = pbr?["baseColorTexture"] as JObject;
        if (tex != null)
        {
            int texIndex = tex["index"] != null ? (int)tex["index"] : -1;
            Texture2D t = texIndex >= 0 && texIndex < textures.Count ? textures[texIndex] : null;
            if (t == null)
                Core.Log.Error("[Model] material '" + name + "' points at texture " + texIndex + ", which did not load - it stays untextured.");
            else if (!mat.HasProperty("_BaseMap") && !mat.HasProperty("_MainTex"))
                Core.Log.Error("[Model] the shader of material '" + name + "' has no _BaseMap or _MainTex - it stays untextured.");
            else
            {
                // Both names are set so the texture lands in the main slot of either URP/Lit or
                // Standard.
                mat.SetTexture("_BaseMap", t);
                if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", t);
                textured = true;
            }
        }

        // Only BLEND becomes transparent, so MASK and OPAQUE materials stay opaque.
        if ((string)m["alphaMode"] == "BLEND") MakeTransparent(mat);

        // A _Cull of 0 turns back-face culling off, so single-layer panels show from both sides.
        if (m["doubleSided"] != null && (bool)m["doubleSided"]) mat.SetFloat("_Cull", 0f);  // Off
        return mat;
    }

    // Internal so other materials can be made transparent the same way.
    internal static void MakeTransparent(Material mat)
    {
        // All of these URP/Lit switches are needed together: surface type, blend factors, no depth
        // write, the keyword, the tag and queue 3000.
        mat.SetFloat("_Surface", 1f);      // Transparent
        mat.SetFloat("_Blend", 0f);        // alpha blend
        mat.SetFloat("_SrcBlend", 5f);     // SrcAlpha
        mat.SetFloat("_DstBlend", 10f);    // OneMinusSrcAlpha
        mat.SetFloat("_ZWrite", 0f);
        mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        mat.SetOverrideTag("RenderType", "Transparent");
        mat.renderQueue = 3000;
        // Turning the shadow pass off keeps transparent parts from casting solid shadows.
        mat.SetShaderPassEnabled("ShadowCaster", false);
    }

    // Emission on top of the node's own material: when the material has a base
    // map the emission comes out of it (_EmissionMap); without one the material
    // takes the flat glow colour.
    internal static Material Emissive(Material baseMat, Color glow, string name, bool useMap = true)
    {
        // Works on a copy, so the node's own material is untouched. The copy is its own asset and
        // gets the same unload protection.
        Material m = new Material(baseMat) { name = name };
        m.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        Texture map = useMap && baseMat.HasProperty("_BaseMap") ? baseMat.GetTexture("_BaseMap") : null;
        if (map != null) m.SetTexture("_EmissionMap", map);
        else m.SetColor("_BaseColor", glow);
        m.EnableKeyword("_EMISSION");
        // Multiplying a Color scales all four channels: glow (1, 0.5, 0, 1) becomes (4, 2, 0, 4),
        // an HDR intensity above 1.
        m.SetColor("_EmissionColor", glow * 4f);
        // Keeps the emission out of global illumination, so only the material itself appears lit.
        m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
        return m;
    }

    /// <summary>
    /// Copies managed arrays into Il2Cpp lists, which are what Parse passes to the Mesh setters.
    /// </summary>
    private static Il2CppSystem.Collections.Generic.List<Vector3> ToList(Vector3[] v)
    {
        var list = new Il2CppSystem.Collections.Generic.List<Vector3>(v.Length);
        for (int i = 0; i < v.Length; i++) list.Add(v[i]);
        return list;
    }

    private static Il2CppSystem.Collections.Generic.List<Vector2> ToList(Vector2[] v)
    {
        var list = new Il2CppSystem.Collections.Generic.List<Vector2>(v.Length);
        for (int i = 0; i < v.Length; i++) list.Add(v[i]);
        return list;
    }

    private static Il2CppSystem.Collections.Generic.List<int> ToList(int[] v)
    {
        var list = new Il2CppSystem.Collections.Generic.List<int>(v.Length);
        for (int i = 0; i < v.Length; i++) list.Add(v[i]);
        return list;
    }
}
