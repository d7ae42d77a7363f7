/*
 * Adds a new skin to the Drifter character when the plugin's Awake runs. It loads the body prefab
 * and the default skin parameters through Addressables, then reads an embedded bind-pose table,
 * skinned mesh and texture through Assets. It swaps that mesh and a new material onto the body
 * renderer and keeps every other renderer and mesh entry from the default skin. R2API then builds
 * and registers the SkinDef. Bind poses must be read before the mesh, because ReadSkinnedMesh uses
 * them and maps the mesh's bones onto the target renderer's bones by name. Any failure throws and
 * Awake logs it, so Skin stays unset if the failure comes before the SkinDef is created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using BepInEx;
using BepInEx.Logging;
using R2API;
namespace HammondDrifter
{
    /// <summary>
    /// The two dependencies make BepInEx load the R2API skins and language modules before this
    /// plugin, since Awake calls both.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency("com.bepis.r2api.skins")]
    [BepInDependency("com.bepis.r2api.language")]
    public class HammondDrifterPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.tellato.hammonddrifter";
        public const string PluginName = "HammondDrifter";
        public const string PluginVersion = "1.0.0";
        /// <summary>
        /// Key that the skin's NameToken refers to; LanguageAPI maps it to the displayed name in
        /// Awake.
        /// </summary>
        const string SkinNameToken = "TELLATO_HAMMONDDRIFTER_SKIN_NAME";

        internal static ManualLogSource Log;
        /// <summary>
        /// Holds the created SkinDef; only AddSkin assigns it.
        /// </summary>
        public static SkinDef Skin { get; private set; }

        void Awake()
        {
            Log = Logger;
            // Missing assets, unmatched bones or a rejected skin all throw, and the error is
            // logged here instead of leaving Awake.
            try
            {
                LanguageAPI.Add(SkinNameToken, "Hammond");
                AddSkin();
            }
            catch (Exception e)
            {
                Logger.LogError("Failed to add Hammond skin: " + e);
            }
        }

        void AddSkin()
        {
            var body = Load<GameObject>("RoR2/DLC3/Drifter/DrifterBody.prefab");
            // The skin is built against the model object that ModelLocator points to, not the body
            // root, and every renderer path below is resolved under this model.
            var model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
            var controller = model.GetComponent<ModelSkinController>();
            var src = Load<SkinDefParams>("RoR2/DLC3/Drifter/Drifter.Skin.Default_params.asset");

            var bodyRenderer = FindRenderer(model, "meshDrifter");
            var bindposes = Assets.ReadBindposes("bindposes.bin");
            var hammondMesh = Assets.ReadSkinnedMesh("hd_body.hkm", bodyRenderer, bindposes);

            var baseMat = Load<Material>("RoR2/DLC3/Drifter/matDrifter.mat");
            var hammondMat = Assets.MakeMaterial(baseMat, "matHammond", Assets.ReadTexture("hd_body.png"), true);

            // Each entry's renderer is looked up again by name under this model, and only the body
            // renderer's entry gets the new material, with its address cleared alongside. A name
            // that can't be found throws and stops the whole skin.
            var rendererInfos = src.rendererInfos.Select(ri =>
            {
                ri.renderer = FindRenderer(model, ri.renderer ? ri.renderer.name : "");
                if (ri.renderer == bodyRenderer)
                {
                    ri.defaultMaterial = hammondMat;
                    ri.defaultMaterialAddress = null;
                }
                return ri;
            }).ToArray();

            var meshReplacements = src.meshReplacements.Select(mr =>
            {
                mr.renderer = FindRenderer(model, mr.renderer ? mr.renderer.name : "");
                if (mr.renderer == bodyRenderer)
                {
                    mr.mesh = hammondMesh;
                    mr.meshAddress = null;
                }
                return mr;
            }).ToArray();

            // The default skin, the controller's first skin, is given as the base, and the four
            // colours make the generated icon.
            Skin = Skins.CreateNewSkinDef(new SkinDefParamsInfo
            {
                Name = "skinDrifterHammond",
                NameToken = SkinNameToken,
                Icon = Skins.CreateSkinIcon(
                    new Color32(214, 160, 88, 255),
                    new Color32(226, 230, 236, 255),
                    new Color32(72, 66, 64, 255),
                    new Color32(236, 128, 40, 255)),
                RootObject = model,
                BaseSkins = new[] { controller.skins[0] },
                RendererInfos = rendererInfos,
                MeshReplacements = meshReplacements,
                ProjectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>(),
                GameObjectActivations = Array.Empty<SkinDefParams.GameObjectActivation>(),
                MinionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>(),
            });

            // A false return becomes an exception so that Awake logs it like any other failure.
            if (!Skins.AddSkinToCharacter(body, Skin))
            {
                throw new Exception("R2API refused the skin");
            }
            Logger.LogInfo("Added Hammond skin to Drifter");
        }

        /// <summary>
        /// Blocks until the Addressables load finishes and treats a null or destroyed Unity object
        /// as missing.
        /// </summary>
        static T Load<T>(string key) where T : UnityEngine.Object
        {
            var asset = Addressables.LoadAssetAsync<T>(key).WaitForCompletion();
            if (!asset) throw new Exception("Missing addressable " + key);
            return asset;
        }

        /// <summary>
        /// Path is relative to the model's transform, and the method throws if either the child or
        /// its SkinnedMeshRenderer is absent.
        /// </summary>
        static SkinnedMeshRenderer FindRenderer(GameObject model, string path)
        {
            var t = model.transform.Find(path);
            var r = t ? t.GetComponent<SkinnedMeshRenderer>() : null;
            if (!r) throw new Exception("Renderer not found: " + path);
            return r;
        }
    }

    internal static class Assets
    {
        /// <summary>
        /// The name must match the embedded resource's manifest name exactly.
        /// </summary>
        static Stream Open(string name)
        {
            var s = typeof(Assets).Assembly.GetManifestResourceStream(name);
            if (s == null) throw new FileNotFoundException("Embedded resource missing: " + name);
            return s;
        }

        /// <summary>
        /// Layout is an Int32 count, then count entries of a length-prefixed name followed by 16
        /// floats. If a name repeats, the later entry wins.
        /// </summary>
        public static Dictionary<string, Matrix4x4> ReadBindposes(string name)
        {
            using var r = new BinaryReader(Open(name));
            var d = new Dictionary<string, Matrix4x4>();
            int count = r.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                string n = ReadString(r);
                var m = new Matrix4x4();
                // File order is row-major
                for (int k = 0; k < 16; k++) m[k / 4, k % 4] = r.ReadSingle();
                d[n] = m;
            }
            return d;
        }

        /// <summary>
        /// All fields are little-endian, read with BinaryReader. After the four-character header
        /// and the bone names come the vertex count, then separate blocks of positions, normals and
        /// UVs. Next come four bone indices per vertex, four weights per vertex, and finally the
        /// index count and the indices.
        /// </summary>
        public static Mesh ReadSkinnedMesh(string name, SkinnedMeshRenderer target, Dictionary<string, Matrix4x4> bindposes)
        {
            using var r = new BinaryReader(Open(name));
            if (new string(r.ReadChars(4)) != "HKM1") throw new InvalidDataException(name);
            int boneCount = r.ReadInt32();
            var names = new string[boneCount];
            for (int i = 0; i < boneCount; i++) names[i] = ReadString(r);

            var bones = target.bones;
            var byName = new Dictionary<string, int>();
            // Null bones are skipped, and when two bones share a name the first index is kept.
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] && !byName.ContainsKey(bones[i].name)) byName[bones[i].name] = i;
            // Maps each bone index in the file to its position in target.bones. If file bone 0
            // sits at target index 3, then remap[0] = 3.
            var remap = names.Select(n =>
            {
                if (!byName.TryGetValue(n, out int idx))
                    throw new Exception(name + ": bone " + n + " not on " + target.name);
                return idx;
            }).ToArray();

            int vc = r.ReadInt32();
            var verts = new Vector3[vc];
            var normals = new Vector3[vc];
            var uvs = new Vector2[vc];
            for (int i = 0; i < vc; i++) verts[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            for (int i = 0; i < vc; i++) normals[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            for (int i = 0; i < vc; i++) uvs[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
            var boneIndices = new int[vc * 4];
            // Vertex i owns slots 4i to 4i+3. An index past the file's bone count throws
            // IndexOutOfRangeException.
            for (int i = 0; i < boneIndices.Length; i++) boneIndices[i] = remap[r.ReadInt32()];
            var weights = new BoneWeight[vc];
            for (int i = 0; i < vc; i++)
            {
                // The object initializer reads the four weights in field order, so the weight
                // block must follow the whole bone-index block.
                weights[i] = new BoneWeight
                {
                    boneIndex0 = boneIndices[i * 4], boneIndex1 = boneIndices[i * 4 + 1], boneIndex2 = boneIndices[i * 4 + 2], boneIndex3 = boneIndices[i * 4 + 3],
                    weight0 = r.ReadSingle(), weight1 = r.ReadSingle(), weight2 = r.ReadSingle(), weight3 = r.ReadSingle(),
                };
            }
            int ic = r.ReadInt32();
            var indices = new int[ic];
            for (int i = 0; i < ic; i++) indices[i] = r.ReadInt32();

            var mesh = new Mesh { name = Path.GetFileNameWithoutExtension(name) };
            // The default 16-bit format holds at most 65535 vertices, so 70000 vertices switches
            // to UInt32 before any vertex or index data is set.
            if (vc > ushort.MaxValue) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = verts;
            mesh.normals = normals;
            mesh.uv = uvs;
            mesh.SetIndices(indices, MeshTopology.Triangles, 0);
            mesh.boneWeights = weights;
            // Bind poses follow the target.bones order so that the remapped bone weights point at
            // matching entries. Null bones, and bones absent from the table, get identity.
            mesh.bindposes = bones.Select(t => t && bindposes.TryGetValue(t.name, out var m) ? m : Matrix4x4.identity).ToArray();
            // Tangents are computed from the normals and UVs already assigned, and the bounds are
            // computed from the vertices.
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }

        public static Texture2D ReadTexture(string name)
        {
            // LoadImage needs a byte array, so the stream is copied into memory first.
            using var raw = Open(name);
            using var ms = new MemoryStream();
            raw.CopyTo(ms);
            // The 2x2 size is only a start, because LoadImage resizes the texture to the decoded
            // image and keeps the mipmap flag.
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = Path.GetFileNameWithoutExtension(name) };
            ImageConversion.LoadImage(t, ms.ToArray());
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 4;
            // Rebuilds the mipmaps and then drops the CPU-side copy, so the texture can't be read
            // or changed afterwards.
            t.Apply(true, true);
            return t;
        }

        /// <summary>
        /// Reads an Int32 byte length followed by UTF-8 bytes. This differs from
        /// BinaryReader.ReadString's 7-bit length prefix.
        /// </summary>
        static string ReadString(BinaryReader r)
        {
            int n = r.ReadInt32();
            return System.Text.Encoding.UTF8.GetString(r.ReadBytes(n));
        }

        /// <summary>
        /// Copies the template and overrides its shader properties: the given texture with a white
        /// tint, with normal map and emission cleared. Fresnel emission and limb removal are turned
        /// off through both their float and their keyword, and cutout is set the same way, so each
        /// pair stays in step.
        /// </summary>
        public static Material MakeMaterial(Material template, string name, Texture2D tex, bool cutout)
        {
            var m = new Material(template) { name = name };
            m.SetTexture("_MainTex", tex);
            m.SetColor("_Color", Color.white);
            m.SetTexture("_NormalTex", null);
            m.SetFloat("_NormalStrength", 0f);
            m.SetColor("_EmColor", Color.black);
            m.SetTexture("_EmTex", null);
            m.SetFloat("_EmPower", 0f);
            m.SetFloat("_SpecularStrength", 0.25f);
            m.SetFloat("_FEON", 0f);
            m.DisableKeyword("FRESNEL_EMISSION");
            m.SetFloat("_LimbRemovalOn", 0f);
            m.DisableKeyword("LIMBREMOVAL");
            m.SetFloat("_EnableCutout", cutout ? 1f : 0f);
            if (cutout) m.EnableKeyword("CUTOUT"); else m.DisableKeyword("CUTOUT");
            return m;
        }
    }
}
