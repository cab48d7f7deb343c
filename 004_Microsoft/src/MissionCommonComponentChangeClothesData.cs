/// <summary>
/// Applies a hat, top and bottom to one character customize component, doing nothing when none is
/// assigned.
/// </summary>
[System.Serializable]
public class MissionCommonComponentChangeClothesData
{
    public CharacterCustomize characterCustomize;
    public CharacterSetClothesData clothingHat;
    public CharacterSetClothesData clothingTop;
    public CharacterSetClothesData clothingBottom;

    public void Apply()
    {
        if (characterCustomize)
        {
            clothingHat.ApplyClothing(characterCustomize);
            clothingTop.ApplyClothing(characterCustomize);
            clothingBottom.ApplyClothing(characterCustomize);
        }
    }
}
