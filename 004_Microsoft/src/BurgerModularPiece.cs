/*
 * Tags a burger mesh piece with its ingredient, its place in the stack and a signed height weight,
 * and copies those three values into a network message. The message is written as three single
 * bytes in the order ingredient, placement, height weight, and read back in the same order.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(MeshFilter))]
public class BurgerModularPiece : MonoBehaviour
{
    public enum IngredientPlacement : byte
    {
        Top = 0,
        Middle = 1,
        Bottom = 2,
    };

    [SerializeField] JobBurgerRecipeData.BurgerIngredient ingredient = JobBurgerRecipeData.BurgerIngredient.None;
    [SerializeField] IngredientPlacement ingredientPlacement;
    [SerializeField] sbyte heightWeight;

    public BurgerModularPieceMessage GetBurgerModularPieceMessage()
    {
        BurgerModularPieceMessage burgerModularPieceMessage = new BurgerModularPieceMessage();

        burgerModularPieceMessage.ingredient = ingredient;
        burgerModularPieceMessage.ingredientPlacement = ingredientPlacement;
        burgerModularPieceMessage.heightWeight = heightWeight;

        return burgerModularPieceMessage;
    }
}

public struct BurgerModularPieceMessage : IHawkMessage
{
    public JobBurgerRecipeData.BurgerIngredient ingredient;
    public BurgerModularPiece.IngredientPlacement ingredientPlacement;
    public sbyte heightWeight;

    public void Deserialize(HawkNetReader reader)
    {
        ingredient = (JobBurgerRecipeData.BurgerIngredient)reader.ReadSByte();
        ingredientPlacement = (BurgerModularPiece.IngredientPlacement)reader.ReadByte();
        heightWeight = reader.ReadSByte();
    }

    public void Serialize(HawkNetWriter writer)
    {
        // The ingredient is narrowed to a signed byte, so its enum values must lie in -128..127 to
        // come back unchanged from Deserialize.
        writer.Write((sbyte)ingredient);
        writer.Write((byte)ingredientPlacement);
        writer.Write(heightWeight);
    }
}
