// Stand-in for the game: the types that the mod reads and writes, its language table, and the
// stock Drifter content that its Addressables catalog serves, built afresh by GameContent.Build.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
    }

    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public SkinDef[] baseSkins;
        public SkinDefParams skinDefParams;
    }

    public class SkinDefParams : ScriptableObject
    {
        public CharacterModel.RendererInfo[] rendererInfos;
        public MeshReplacement[] meshReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;
        public GameObjectActivation[] gameObjectActivations;
        public MinionSkinReplacement[] minionSkinReplacements;

        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
            public AssetReferenceT<Mesh> meshAddress;
        }

        public struct ProjectileGhostReplacement { }

        public struct GameObjectActivation { }

        public struct MinionSkinReplacement { }
    }

    public class CharacterModel
    {
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public AssetReferenceT<Material> defaultMaterialAddress;
        }
    }

    public static class Language
    {
        public static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public static string GetString(string token) => strings.TryGetValue(token, out var text) ? text : token;
    }

    public static class GameContent
    {
        const string Drifter = "RoR2/DLC3/Drifter/";

        public static void Build()
        {
            Language.strings.Clear();
            var body = new GameObject("DrifterBody");
            var model = new GameObject("mdlDrifter");
            body.AddComponent<ModelLocator>().modelTransform = model.transform;
            var bones = new[] { "ROOT", "pelvis", "spine", "head" }.Select(n => new GameObject(n).transform).ToArray();
            var renderers = new[] { "meshDrifter", "meshDrifterCloak" }.Select(n =>
            {
                var child = new GameObject(n);
                child.transform.SetParent(model.transform);
                var renderer = child.AddComponent<SkinnedMeshRenderer>();
                renderer.bones = bones;
                return renderer;
            }).ToArray();

            // Everything that the mod switches off is on here, so that the change shows.
            var material = new Material { name = "matDrifter" };
            var texture = new Texture2D(4, 4, TextureFormat.RGBA32, true) { name = "texDrifter" };
            foreach (var slot in new[] { "_MainTex", "_NormalTex", "_EmTex" }) material.SetTexture(slot, texture);
            foreach (var toggle in new[] { "_FEON", "_LimbRemovalOn" }) material.SetFloat(toggle, 1f);
            foreach (var keyword in new[] { "FRESNEL_EMISSION", "LIMBREMOVAL" }) material.EnableKeyword(keyword);

            var skinParams = new SkinDefParams
            {
                rendererInfos = renderers.Select(r => new CharacterModel.RendererInfo { renderer = r, defaultMaterial = material, defaultMaterialAddress = new AssetReferenceT<Material>() }).ToArray(),
                meshReplacements = new[] { new SkinDefParams.MeshReplacement { renderer = renderers[0], mesh = new Mesh { name = "meshDrifter" }, meshAddress = new AssetReferenceT<Mesh>() } },
            };
            var skin = new SkinDef { name = "skinDrifterDefault", nameToken = "DRIFTER_DEFAULT_SKIN_NAME", rootObject = model, skinDefParams = skinParams };
            model.AddComponent<ModelSkinController>().skins = new[] { skin };

            Addressables.catalog.Clear();
            Addressables.catalog[Drifter + "DrifterBody.prefab"] = body;
            Addressables.catalog[Drifter + "Drifter.Skin.Default_params.asset"] = skinParams;
            Addressables.catalog[Drifter + "matDrifter.mat"] = material;
        }
    }
}
