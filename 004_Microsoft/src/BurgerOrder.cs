/*
 * Shows one burger order as a stack of ingredient meshes plus tick and cross markers.
 * InitializeRecipe builds one child object for each recipe ingredient that has a display mesh.
 * SetOrderState switches which of those parts are visible, and IsOrderCorrect checks a constructed
 * burger against the stored recipe. Awake starts the order hidden.
 */
using System.Collections.Generic;
using UnityEngine;

public class BurgerOrder : MonoBehaviour
{
    public enum BurgerOrderState
    {
        Hide,
        Show,
        Show_Complete,
        Show_Fail
    }

    /// <summary>
    /// Only the first six ingredients count when the starting height of the stack is chosen.
    /// </summary>
    private const int Max = 6;
    private const float Increments = 0.5f;

    private const float BottomY = -1.25f;
    private const float TopY = 1.75f;

    [Header("Instances")]
    [SerializeField]
    private Material burgerMaterial;
    [SerializeField]
    private GameObject display_TickInstance;
    [SerializeField]
    private GameObject display_CrossInstance;
    [SerializeField]
    private Transform display_IngredientsInstance;
    
    [Header("Meshes")]
    [SerializeField]
    private Mesh display_TopBunMesh;
    [SerializeField]
    private Mesh display_BottomBunMesh;
    [SerializeField]
    private Mesh display_BurgerMesh;
    [SerializeField]
    private Mesh display_LettuceMesh;
    [SerializeField]
    private Mesh display_TomatoMesh;
    [SerializeField]
    private Mesh display_CheeseMesh;

    private JobBurgerRecipeData orderRecipe;
    private BurgerOrderState currentState;

    void Awake()
    {
        SetOrderState(BurgerOrderState.Hide);
    }

    public void InitializeRecipe(JobBurgerRecipeData orderRecipe)
    {
        // The recipe is stored even when it is null; IsOrderCorrect then returns false.
        this.orderRecipe = orderRecipe;
        if (!orderRecipe)
        {
            return;
        }

        //create order ui (yes)
        List<JobBurgerRecipeData.BurgerIngredient> ingredients = orderRecipe.GetRecipeIngredients();
        int maxIngredients = ingredients.Count > Max ? Max : ingredients.Count;
        if (maxIngredients == 0)
        {
            return;
        }
        
        float yOffset = BottomY;

        // Fewer ingredients start higher up: six start at -1.25, four or five at -0.75, two or
        // three at -0.25, and one at 0.25.
        if (maxIngredients == 4 || maxIngredients == 5)
        {
            yOffset += Increments;
        }
        else if (maxIngredients == 3 || maxIngredients == 2)
        {
            yOffset += 1f;
        }
        else if (maxIngredients == 1)
        {
            yOffset += 1.5f;
        }

        // Walks the list backwards so the last ingredient sits lowest. Each placed mesh raises the
        // next one by 0.5, so three meshes sit at -0.25, 0.25 and 0.75; an ingredient without a
        // mesh takes no slot.
        for (int i = ingredients.Count - 1; i >= 0; i--)
        {
            Mesh ingredientMesh = GetMeshFronIngredient(ingredients[i]);
            if (ingredientMesh)
            {
                CreateDisplayIngredient(yOffset, ingredientMesh);
                yOffset += 0.5f;
            }
        }
    }

    /// <summary>
    /// Adds a child under display_IngredientsInstance at yOffset in local space, using the shared
    /// burger material and the given mesh; a null mesh adds nothing.
    /// </summary>
    void CreateDisplayIngredient(float yOffset, Mesh mesh)
    {
        if (!mesh)
        {
            return;
        }

        GameObject meshInstance = new GameObject("Ingredient");
        if (meshInstance)
        {
            meshInstance.transform.parent = display_IngredientsInstance;
            meshInstance.transform.localPosition = Vector3.up * yOffset;
            meshInstance.transform.localRotation = Quaternion.identity;
            meshInstance.transform.localScale = Vector3.one;

            MeshRenderer renderer = meshInstance.AddComponent<MeshRenderer>();
            MeshFilter meshFilter = meshInstance.AddComponent<MeshFilter>();
            if (renderer && meshFilter)
            {
                renderer.sharedMaterial = burgerMaterial;
                meshFilter.sharedMesh = mesh;
            }
        }
    }

    /// <summary>
    /// Stores the state and sets what is visible. Hide hides all three parts, Show shows only the
    /// ingredients, and the complete and fail states show the ingredients plus either the tick or
    /// the cross.
    /// </summary>
    public void SetOrderState(BurgerOrderState currentState)
    {
        this.currentState = currentState;

        switch (currentState)
        {
            case BurgerOrderState.Hide:
            {
                Hide();
            }
                break;
            case BurgerOrderState.Show:
            {
                Show();
            }
                break;
            case BurgerOrderState.Show_Complete:
            {
                ShowTick();
            }
                break;
            case BurgerOrderState.Show_Fail:
            {
                ShowCross();
            }
                break;
        }
    }

    void Hide()
    {
        if (display_IngredientsInstance)
        {
            display_IngredientsInstance.gameObject.SetActive(false);
        }

        if (display_TickInstance)
        {
            display_TickInstance.SetActive(false);
        }

        if (display_CrossInstance)
        {
            display_CrossInstance.SetActive(false);
        }
    }

    void Show()
    {
        if (display_IngredientsInstance)
        {
            display_IngredientsInstance.gameObject.SetActive(true);
        }

        if (display_TickInstance)
        {
            display_TickInstance.SetActive(false);
        }

        if (display_CrossInstance)
        {
            display_CrossInstance.SetActive(false);
        }
    }

    void ShowTick()
    {
        Show();
        if (display_TickInstance)
        {
            display_TickInstance.SetActive(true);
        }

        if (display_CrossInstance)
        {
            display_CrossInstance.SetActive(false);
        }
    }

    void ShowCross()
    {
        Show();
        if (display_TickInstance)
        {
            display_TickInstance.SetActive(false);
        }
        
        if (display_CrossInstance)
        {
            display_CrossInstance.SetActive(true);
        }
    }

    /// <summary>
    /// Maps the six Cooked ingredient values to their display meshes; any other value returns null
    /// and is skipped by InitializeRecipe.
    /// </summary>
    public Mesh GetMeshFronIngredient(JobBurgerRecipeData.BurgerIngredient ingredient)
    {
        switch (ingredient)
        {
            case JobBurgerRecipeData.BurgerIngredient.CookedTopBun:
                return display_TopBunMesh;
            case JobBurgerRecipeData.BurgerIngredient.CookedBottomBun:
                return display_BottomBunMesh;
            case JobBurgerRecipeData.BurgerIngredient.CookedBurger:
                return display_BurgerMesh;
            case JobBurgerRecipeData.BurgerIngredient.CookedTomato:
                return display_TomatoMesh;
            case JobBurgerRecipeData.BurgerIngredient.CookedCheese:
                return display_CheeseMesh;
            case JobBurgerRecipeData.BurgerIngredient.CookedLettuce:
                return display_LettuceMesh;
        }

        return null;
    }

    public BurgerOrderState GetBurgerOrderState()
    {
        return currentState;
    }

    public bool IsOrderCorrect(ConstructedBurger constructedBurger)
    {
        if (!constructedBurger)
        {
            return false;
        }
        
        // Checks the burger's recorded ingredient list, which holds the shifted values from
        // CreateModularPieceAtOffset, against the stored recipe.
        return orderRecipe && orderRecipe.IsRecipe(constructedBurger.GetIngredients(), null);
    }
}
