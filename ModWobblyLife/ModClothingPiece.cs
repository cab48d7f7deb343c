/*
 * A mod clothing piece is pure inspector data read through getters: which slot it fills, the mesh
 * and icon, the material index, and colour rules.
 */
using UnityEngine;

namespace ModWobblyLife
{
    /// <summary>
    /// The three slots a piece can fill; each piece fills exactly one of them.
    /// </summary>
    public enum ModClothingSelectionType
    {
        Hat,
        Top,
        Bottom,
    }

    /// <summary>
    /// A mod clothing piece; the game turns it into one of its own when a player wears it.
    /// </summary>
    public class ModClothingPiece : MonoBehaviour
    {
        [SerializeField]
        private ModClothingSelectionType clothingSelectionType;

        [SerializeField]
        private SkinnedMeshRenderer skinnedMeshRenderer;

        [SerializeField]
        private Sprite iconSprite;

        /// <summary>
        /// Defaults to the first material slot unless set in the inspector.
        /// </summary>
        [SerializeField]
        private ClothingMaterialIndex materialPropertyIndex = ClothingMaterialIndex.Material_0;

        /// <summary>
        /// When false, defaultPrimaryColor is the colour the piece is meant to keep.
        /// </summary>
        [SerializeField]
        private bool bIsAllowedToChangePrimaryColor = true;

        [SerializeField]
        private Color defaultPrimaryColor = Color.white;

        /// <summary>
        /// Starts as an empty array rather than null, so callers can loop over it without a null
        /// check.
        /// </summary>
        [SerializeField]
        private Renderer[] externalRenderers = new Renderer[0];

        public ModClothingSelectionType GetClothingSelectionType()
        {
            return clothingSelectionType;
        }

        public SkinnedMeshRenderer GetSkinnedMeshRenderer()
        {
            return skinnedMeshRenderer;
        }

        public Sprite GetIconSprite()
        {
            return iconSprite;
        }

        public ClothingMaterialIndex GetMaterialPropertyIndex()
        {
            return materialPropertyIndex;
        }

        public bool IsAllowedToChangePrimaryColor()
        {
            return bIsAllowedToChangePrimaryColor;
        }

        public Color GetDefaultPrimaryColor()
        {
            return defaultPrimaryColor;
        }

        public Renderer[] GetExternalRenderers()
        {
            return externalRenderers;
        }
    }
}
