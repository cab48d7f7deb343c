using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using static UnityEngine.GraphicsBuffer;

/// <summary>
/// A burger recipe, stored as an ordered ingredient list from top to bottom.
/// </summary>
[CreateAssetMenu(fileName = "JobBurgerRecipeData", menuName = "ScriptableObjects/Job/JobBurgerRecipeData", order = 1)]
public class JobBurgerRecipeData : ScriptableObject
{
    /// <summary>
    /// Don't change this unless you know what you are doing.
    /// </summary>
    public enum BurgerIngredient : sbyte
    {
        /// <summary>
        /// The arithmetic in IsRecipe assumes the values come in groups of 6 (raw, cooked, burnt),
        /// in the same order in each group. Adding or reordering values breaks it.
        /// </summary>
        None = -1,
        TopBun,
        BottomBun,
        RawBurger,
        Lettuce,
        Tomato,
        Cheese,
        CookedTopBun,
        CookedBottomBun,
        CookedBurger,
        CookedLettuce,
        CookedTomato,
        CookedCheese,
        BurntTopBun,
        BurntBottomBun,
        BurntBurger,
        BurntLettuce,
        BurntTomato,
        BurntCheese,
    }

    public const int IngredientCount = 6;
    private const string BurgerModelPath = "Models/Job/Burger/";

    [Tooltip("The first element is the top of the burger and the last element is the bottom")]
    [SerializeField]
    private List<BurgerIngredient> ingredientOrder = new List<BurgerIngredient>();

    /// <summary>
    /// A shared scratch list, so this method must not run on more than one thread at once.
    /// </summary>
    private static List<BurgerIngredient> recipeCache = new List<BurgerIngredient>();

    /// <summary>
    /// Checks if the list of ingredients is a recipe
    /// </summary>
    /// <param name="ingredients">The ingredients we wanna check if they match the burger recipe, this should have no empty elements</param>
    /// <param name="ordered">If the burger is the correct recipe, the ordered ingredients will be in the correct order</param>
    public bool IsRecipe(List<BurgerIngredient> ingredients, List<BurgerIngredient> ordered = null)
    {
        if (ingredientOrder == null || ingredientOrder.Count == 0)
        {
            return false;
        }

        if (ingredients.Count != ingredientOrder.Count)
        {
            return false;
        }

        recipeCache.Clear();
        recipeCache.AddRange(ingredientOrder);

        if (ordered == null)
        {
            for (int i = 0; i < ingredients.Count; i++)
            {
                // Remove takes only one copy, so two cheeses need two cheese entries in the
                // recipe.
                if (recipeCache.Remove(ingredients[i]) == false)
                    return false;
            }
        }

        else
        {
            var maxEnv = Enum.GetValues(typeof(BurgerIngredient)).Length;

            ordered.Clear();
            ordered.Capacity = ingredients.Count;
            ordered.AddRange(ingredients);

            // Drops None from the count: 19 values less one leaves 18, which gives 3 states of 6.
            maxEnv--;
            for (int i = 0; i < ingredients.Count; i++)
            {
                var ingredient = ingredients[i];

                // Gives the state group (raw, cooked or burnt), so the loop below checks every
                // state of the same base ingredient.
                var ingredientType = (sbyte)ingredient / IngredientCount;

                var totalIngredients = (maxEnv) / 6;
                for (int j = 0; j < totalIngredients; j++)
                {
                    var variedIngredient = (BurgerIngredient)((sbyte)ingredient - (ingredientType * 6) + (j * 6));

                    var vsn = recipeCache.FindIndex(delegate (BurgerIngredient x) { return x == variedIngredient; });

                    if (vsn >= 0)
                    {
                        // The slot is marked as used so it cannot match twice. Ingredients that
                        // match nothing keep their original position in ordered.
                        recipeCache[vsn] = (BurgerIngredient)(-1);
                        ordered[vsn] = ingredient;
                        break;
                    }
                }
            }
        }

        // Only slots that were never filled are left, so an empty list means every recipe slot was
        // matched.
        recipeCache.RemoveAll(delegate(BurgerIngredient x) { return x == BurgerIngredient.None; });

        return recipeCache.Count == 0;
    }

    public List<BurgerIngredient> GetRecipeIngredients()
    {
        return ingredientOrder;
    }
}
