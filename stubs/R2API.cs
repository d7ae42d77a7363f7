// Working replacement for R2API's language and skins modules (com.bepis.r2api.language and
// com.bepis.r2api.skins), written from the mod's calls, on the stand-in game.
using System;
using System.Linq;
using RoR2;
using UnityEngine;

namespace R2API
{
    public static class LanguageAPI
    {
        public static void Add(string key, string value) => Language.strings[key] = value;
    }

    public class SkinDefParamsInfo
    {
        public string Name;
        public string NameToken;
        public Sprite Icon;
        public GameObject RootObject;
        public SkinDef[] BaseSkins;
        public CharacterModel.RendererInfo[] RendererInfos;
        public SkinDefParams.MeshReplacement[] MeshReplacements;
        public SkinDefParams.ProjectileGhostReplacement[] ProjectileGhostReplacements;
        public SkinDefParams.GameObjectActivation[] GameObjectActivations;
        public SkinDefParams.MinionSkinReplacement[] MinionSkinReplacements;
    }

    public static class Skins
    {
        // Four triangles meeting at the centre: each pixel takes the colour of its nearest edge,
        // row 0 being the bottom one.
        public static Sprite CreateSkinIcon(Color32 top, Color32 right, Color32 bottom, Color32 left)
        {
            const int size = 128;
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    int toTop = size - 1 - y, toRight = size - 1 - x;
                    int nearest = Math.Min(Math.Min(toTop, toRight), Math.Min(y, x));
                    pixels[y * size + x] = nearest == toTop ? top : nearest == toRight ? right : nearest == y ? bottom : left;
                }
            }
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.SetPixels32(pixels);
            return new Sprite { texture = texture };
        }

        public static SkinDef CreateNewSkinDef(SkinDefParamsInfo info)
        {
            var skinParams = new SkinDefParams
            {
                rendererInfos = info.RendererInfos,
                meshReplacements = info.MeshReplacements,
                projectileGhostReplacements = info.ProjectileGhostReplacements,
                gameObjectActivations = info.GameObjectActivations,
                minionSkinReplacements = info.MinionSkinReplacements,
            };
            return new SkinDef { name = info.Name, nameToken = info.NameToken, icon = info.Icon, rootObject = info.RootObject, baseSkins = info.BaseSkins, skinDefParams = skinParams };
        }

        public static bool AddSkinToCharacter(GameObject body, SkinDef skin)
        {
            var locator = body ? body.GetComponent<ModelLocator>() : null;
            var model = locator ? locator.modelTransform : null;
            var controller = model ? model.GetComponent<ModelSkinController>() : null;
            if (!skin || !controller) return false;
            controller.skins = controller.skins.Append(skin).ToArray();
            return true;
        }
    }
}
