using HammondDrifter;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

// One class, so that the tests, which share the stand-in game's static state, run one at a time.
public class HammondDrifterTests
{
    readonly SkinnedMeshRenderer body;

    public HammondDrifterTests()
    {
        GameContent.Build();
        // Build gives the stock skin a single mesh replacement, for meshDrifter, so this is the
        // renderer the plugin remaps against.
        body = (SkinnedMeshRenderer)Controller().skins[0].skinDefParams.meshReplacements[0].renderer;
    }

    static ModelSkinController Controller()
    {
        // The catalog is read directly, so a missing prefab throws here instead of giving null as
        // LoadAssetAsync would.
        var prefab = (GameObject)Addressables.catalog["RoR2/DLC3/Drifter/DrifterBody.prefab"];
        return prefab.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>();
    }

    // The loader's part: the plugin on a new GameObject, whose Awake runs at once.
    static string Load()
    {
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        new GameObject("BepInEx_Manager").AddComponent<HammondDrifterPlugin>();
        Console.SetOut(console);
        return log.ToString();
    }

    [Fact]
    public void LoadAddsHammondAfterTheDefaultSkin()
    {
        var log = Load();
        var skins = Controller().skins;
        Assert.Equal(2, skins.Length);
        Assert.Equal("skinDrifterHammond", skins[1].name);
        Assert.Equal("Hammond", Language.GetString(skins[1].nameToken));
        Assert.Same(skins[0], Assert.Single(skins[1].baseSkins));
        // Each of the icon's four triangles is one colour, so four distinct pixels mean four
        // different colours were passed.
        Assert.Equal(4, skins[1].icon.texture.GetPixels32().Distinct().Count());
        Assert.Same(skins[1], HammondDrifterPlugin.Skin);
        // Log pads the level to seven characters, so Info is followed by three spaces.
        Assert.Contains("[Info   :HammondDrifter] Added Hammond skin to Drifter", log);
    }

    [Fact]
    public void MeshIsRemappedToTheRenderersBones()
    {
        Load();
        var replacement = Assert.Single(HammondDrifterPlugin.Skin.skinDefParams.meshReplacements);
        Assert.Same(body, replacement.renderer);
        // Build gives the stock replacement an address, so null shows that the plugin cleared it.
        Assert.Null(replacement.meshAddress);
        var mesh = replacement.mesh;
        Assert.Equal("hd_body", mesh.name);
        // The file lists head, spine, pelvis; the rig is ROOT, pelvis, spine, head.
        string Bone(int index) => body.bones[index].name;
        Assert.Equal(("pelvis", "spine", "head"), (Bone(mesh.boneWeights[0].boneIndex0), Bone(mesh.boneWeights[7].boneIndex0), Bone(mesh.boneWeights[7].boneIndex1)));
        // bindposes.bin lifts spine by 1.3 and has no ROOT.
        Assert.Equal(4, mesh.bindposes.Length);
        // Row 1, column 3 is the y translation. ROOT at index 0 reads 1 at [0,0] and has no y
        // offset, and spine at index 2 holds -1.3.
        Assert.Equal((1f, 0f, -1.3f), (mesh.bindposes[0][0, 0], mesh.bindposes[0][1, 3], mesh.bindposes[2][1, 3]));
    }

    [Fact]
    public void BodyRendererGetsMatHammondAndTheOthersKeepTheirs()
    {
        Load();
        var infos = HammondDrifterPlugin.Skin.skinDefParams.rendererInfos;
        var hammond = Assert.Single(infos, i => i.renderer == body);
        var material = hammond.defaultMaterial;
        Assert.Equal("matHammond", material.name);
        Assert.Null(hammond.defaultMaterialAddress);
        var texture = material.GetTexture("_MainTex");
        Assert.Equal(("hd_body", 8, 8), (texture.name, texture.width, texture.height));
        Assert.Equal((TextureWrapMode.Clamp, FilterMode.Trilinear, 4, false), (texture.wrapMode, texture.filterMode, texture.anisoLevel, texture.isReadable));
        Assert.Null(material.GetTexture("_NormalTex") ?? material.GetTexture("_EmTex"));
        // GetFloat also gives 0 for an unset property, so these zeros pass whether the toggles
        // were set to 0 or removed.
        Assert.Equal((0f, 0f, 1f), (material.GetFloat("_FEON"), material.GetFloat("_LimbRemovalOn"), material.GetFloat("_EnableCutout")));
        Assert.Equal((false, false, true), (material.IsKeywordEnabled("FRESNEL_EMISSION"), material.IsKeywordEnabled("LIMBREMOVAL"), material.IsKeywordEnabled("CUTOUT")));
        var other = Assert.Single(infos, i => i.renderer != body);
        Assert.True(other.defaultMaterial.IsKeywordEnabled("LIMBREMOVAL"));
        Assert.NotNull(other.defaultMaterialAddress);
    }

    [Fact]
    public void AFailureIsOnlyLogged()
    {
        // This renderer belongs to the catalog's prefab, so the plugin sees the rig without spine
        // on Load.
        body.bones = body.bones.Where(b => b.name != "spine").ToArray();
        AssertFailureLogged("hd_body.hkm: bone spine not on meshDrifter");
        GameContent.Build();
        Addressables.catalog.Remove("RoR2/DLC3/Drifter/matDrifter.mat");
        AssertFailureLogged("Missing addressable RoR2/DLC3/Drifter/matDrifter.mat");
    }

    static void AssertFailureLogged(string cause)
    {
        var log = Load();
        // The text after the level matches Exception.ToString, which starts with the type name and
        // the message; Error is padded with two spaces.
        Assert.Contains("[Error  :HammondDrifter] Failed to add Hammond skin: System.Exception: " + cause, log);
        Assert.Single(Controller().skins);
    }

    [Fact]
    public void AssetsRefuseAFileThatIsNotHkm1OrMissing()
    {
        Assert.Throws<InvalidDataException>(() => Assets.ReadSkinnedMesh("hd_body.png", body, new Dictionary<string, Matrix4x4>()));
        Assert.Throws<FileNotFoundException>(() => Assets.ReadTexture("missing.png"));
    }
}
