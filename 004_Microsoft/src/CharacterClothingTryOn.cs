/*
 * Data for one character's clothes try-on: the render texture, the changing room, the chosen hat,
 * top, bottom and outfit indices, the camera rotation state and the UI. Each index starts at -1,
 * the value of CHARACTER_DEFAULT_CLOTHES_INDEX.
 */
using UnityEngine;

public class CharacterClothingTryOn
{
    // Fields
    public const int CHARACTER_DEFAULT_CLOTHES_INDEX = -1;
    public RenderTexture playerRenderTexture;
    public ClothesShopChangingRoom changingRoom;
    public int hatIndex = -1;
    public int topIndex = -1;
    public int bottomIndex = -1;
    public int outfitIndex = -1;
    public WobblyOnlyShowCharacterCamera camera;

    public float rotationValue;
    public float targetRotationValue;
    public Coroutine cameraRotationCoroutine;
    public UIPlayerBasedShopClothesCanvas ui;
}
