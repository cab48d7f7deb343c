// Stand-in for the TextMesh Pro package (TMPro.TMP_Asset, TMP_FontAsset, TMP_SpriteAsset): asset objects held by reference; no glyph data.
using UnityEngine;

namespace TMPro
{
    public abstract partial class TMP_Asset : ScriptableObject
    {
        public int hashCode;
        public Material material;
    }

    public partial class TMP_FontAsset : TMP_Asset
    {
    }

    public partial class TMP_SpriteAsset : TMP_Asset
    {
        public Texture spriteSheet;
    }
}
