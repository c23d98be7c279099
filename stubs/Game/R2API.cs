// Stand-in for the skin API (R2API.Skins): creating a skin definition, drawing a skin icon and
// adding a skin to a character body. Written for this project so the plug-in can run outside the
// game; own code, shaped after the calls its callers in src/ make.
using System;
using RoR2;
using UnityEngine;

namespace R2API
{
    /// <summary>The values a new SkinDef is made from.</summary>
    public struct SkinDefParamsInfo
    {
        public string Name;
        public string NameToken;
        public Sprite Icon;
        public GameObject RootObject;
        public SkinDef[] BaseSkins;
    }

    public static class Skins
    {
        private const int IconSize = 128;

        public static SkinDef CreateNewSkinDef(SkinDefParamsInfo info)
        {
            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = info.Name;
            skin.nameToken = info.NameToken;
            skin.icon = info.Icon;
            skin.rootObject = info.RootObject;
            skin.baseSkins = info.BaseSkins ?? Array.Empty<SkinDef>();
            return skin;
        }

        /// <summary>
        /// A square icon split by its diagonals into four triangles, each filled with one colour;
        /// texture rows run bottom to top, so "top" is the high-y triangle.
        /// </summary>
        public static Sprite CreateSkinIcon(Color top, Color right, Color bottom, Color left)
        {
            var texture = new Texture2D(IconSize, IconSize);
            var pixels = new Color[IconSize * IconSize];
            var centre = (IconSize - 1) * 0.5f;
            for (var y = 0; y < IconSize; y++)
            {
                for (var x = 0; x < IconSize; x++)
                {
                    float dx = x - centre, dy = y - centre;
                    pixels[y * IconSize + x] = Math.Abs(dy) >= Math.Abs(dx)
                        ? (dy > 0f ? top : bottom)
                        : (dx > 0f ? right : left);
                }
            }
            texture.SetPixels(pixels);
            texture.Apply();
            return Sprite.Create(texture, new Rect(0f, 0f, IconSize, IconSize), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Appends the skin to the ModelSkinController on the body's model; false when the body,
        /// its ModelLocator, the model or the controller is missing, or the skin is null.
        /// </summary>
        public static bool AddSkinToCharacter(GameObject bodyPrefab, SkinDef skin)
        {
            if (!bodyPrefab || !skin) return false;
            var locator = bodyPrefab.GetComponent<ModelLocator>();
            if (!locator || !locator.modelTransform) return false;
            var controller = locator.modelTransform.GetComponent<ModelSkinController>();
            if (!controller) return false;
            var skins = controller.skins ?? Array.Empty<SkinDef>();
            Array.Resize(ref skins, skins.Length + 1);
            skins[skins.Length - 1] = skin;
            controller.skins = skins;
            return true;
        }
    }
}
