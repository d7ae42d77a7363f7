// The loader's part, then Drifter's skins as the game's skin list shows them.
using System;
using System.Linq;
using HammondDrifter;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

// Build must run first: the plugin's Awake runs inside AddComponent and reads the Drifter assets
// from the catalog that Build fills.
GameContent.Build();
new GameObject("BepInEx_Manager").AddComponent<HammondDrifterPlugin>();

var body = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC3/Drifter/DrifterBody.prefab").WaitForCompletion();
foreach (var skin in body.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>().skins)
{
    Console.WriteLine($"{skin.name}: {Language.GetString(skin.nameToken)}");
    // Only the skin the plugin added gets the mesh and material lines; the stock skin prints just
    // its name.
    if (skin != HammondDrifterPlugin.Skin) continue;
    var replacement = skin.skinDefParams.meshReplacements.First(r => r.renderer.name == "meshDrifter");
    var mesh = replacement.mesh;
    var bones = ((SkinnedMeshRenderer)replacement.renderer).bones;
    // Each vertex has four bone slots. Slots of weight 0 are dropped so that an unused index 0
    // lists no bone, and Distinct keeps the first-seen order: a vertex with (1, 1.0) and (0, 0)
    // names only bones[1].
    var weights = mesh.boneWeights.SelectMany(w => new[] { (w.boneIndex0, w.weight0), (w.boneIndex1, w.weight1), (w.boneIndex2, w.weight2), (w.boneIndex3, w.weight3) });
    var used = weights.Where(w => w.Item2 > 0).Select(w => bones[w.Item1].name).Distinct();
    Console.WriteLine($"  mesh {mesh.name}: {mesh.vertices.Length} vertices, {mesh.triangles.Length / 3} triangles, bones {string.Join(", ", used)}");
    var material = skin.skinDefParams.rendererInfos.First(i => i.renderer == replacement.renderer).defaultMaterial;
    var texture = material.GetTexture("_MainTex");
    Console.WriteLine($"  material {material.name}: {texture.name} {texture.width}x{texture.height}");
}
