/*
 * Builds a burger object from piece messages, on the server and on every client. ConstructBurger
 * sorts the pieces and tries each configured recipe, or else stacks the pieces by placement,
 * adding one mesh child for each ingredient that has a mesh. The server then sends the sorted
 * messages by RPC so that clients run the same construction. The burger also records its
 * ingredient list for order checks, plus a shifted copy of its pieces that BurgerOmatic reads when
 * the burger is fed back in. The server destroys a burger whose list is empty at Start and calls
 * Destroy(60f) when the network object starts.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// Pairs an ingredient value with the mesh used for its piece; GetCookedIngredientMesh searches
/// these entries.
/// </summary>
[Serializable]
public class ConstructedBurgerMesh
{
    public JobBurgerRecipeData.BurgerIngredient ingredient;
    public Mesh mesh;
}

[DisallowMultipleComponent]
public class ConstructedBurger : DynamicObject
{
    /// <summary>
    /// Vertical gap between stacked pieces; the first piece sits one step above the burger's
    /// origin.
    /// </summary>
    private const float ModularPieceOffsetStep = 0.12f;
    
    private byte RPC_CONSTRUCT_BURGER;
    
    [SerializeField]
    private Material modularMaterial;
    
    [SerializeField]
    private JobBurgerRecipeData[] recipes;
    
    [SerializeField]
    private ConstructedBurgerMesh[] burgerCookedMeshes;

    /// <summary>
    /// Set by the first ConstructBurger call, so any later call on the same object builds nothing.
    /// </summary>
    private bool bCreated;
    /// <summary>
    /// Filled by CreateModularPieceAtOffset with each created piece's value shifted up six places;
    /// BurgerOrder reads it through GetIngredients.
    /// </summary>
    private List<JobBurgerRecipeData.BurgerIngredient> ingredients = new List<JobBurgerRecipeData.BurgerIngredient>();
    private List<BurgerModularPieceMessage> advanceMessage = new List<BurgerModularPieceMessage>();
    
    protected override void Start()
    {
        base.Start();
        // On the server, a burger whose ingredient list is still empty when Start runs is
        // destroyed.
        if (networkObject != null && networkObject.IsServer() && ingredients.Count == 0)
        {
            networkObject.Destroy();
        }
    }
    
    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        
        if (networkObject.IsServer())
        {
            networkObject.Destroy(60f);
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CONSTRUCT_BURGER = networkObject.RegisterRPC(ClientConstructBurger);
    }
    
    public void ConstructBurger(HawkMessageList<BurgerModularPieceMessage> modularMessage)
    {
        if (modularMessage == null || bCreated)
        {
            return;
        }

        bCreated = true;
        // ConstructBurger_Internal sorts the list in place, so the RPC below sends the messages
        // already in heightWeight order.
        ConstructBurger_Internal(modularMessage);
        
        //Sends client to create the necessary Modular Pieces, let it calculate as well
        if (networkObject.IsServer())
        {
            // Only the server broadcasts; clients get here from ClientConstructBurger and don't
            // send again.
            networkObject.SendRPC(RPC_CONSTRUCT_BURGER, true, RPCRecievers.All,
                modularMessage.SerializeNonAlloc());
        }
        
        // Each piece's value is shifted up six places and kept only while it stays below the
        // number of enum members. Example: with 13 members, 2 becomes 8 and is kept, while 7 would
        // give 13 and is dropped.
        int ingredientsCount = Enum.GetValues(typeof(JobBurgerRecipeData.BurgerIngredient)).Length;
        foreach (BurgerModularPieceMessage modularPieceMessage in modularMessage)
        {
            int cookedIngredient = (sbyte)modularPieceMessage.ingredient + 6;
            if (cookedIngredient < ingredientsCount)
            {
                BurgerModularPieceMessage modularPieceAdvanced = modularPieceMessage;
                modularPieceAdvanced.ingredient = (JobBurgerRecipeData.BurgerIngredient)(sbyte)cookedIngredient;
                advanceMessage.Add(modularPieceAdvanced);
            }
        }
    }
    
    private void ConstructBurger_Internal(HawkMessageList<BurgerModularPieceMessage> modularMessage)
    {
        //Collect all the ingredients in the burger
        List<JobBurgerRecipeData.BurgerIngredient> burgerIngredients =
            new List<JobBurgerRecipeData.BurgerIngredient>(modularMessage.Count);
        
        List<JobBurgerRecipeData.BurgerIngredient> bunIngredients = 
            new List<JobBurgerRecipeData.BurgerIngredient>(modularMessage.Count);
        
        List<JobBurgerRecipeData.BurgerIngredient> middleIngredients = 
            new List<JobBurgerRecipeData.BurgerIngredient>(modularMessage.Count);
        
        List<JobBurgerRecipeData.BurgerIngredient> placementIngredients = 
            new List<JobBurgerRecipeData.BurgerIngredient>(modularMessage.Count);

        //Sort messages based on heightweight
        //This is for the visual creation of the burger
        modularMessage.Sort(delegate(BurgerModularPieceMessage lhs, BurgerModularPieceMessage rhs)
        {
            // Ascending heightWeight sets the stacking order within each placement group.
            return lhs.heightWeight.CompareTo(rhs.heightWeight);
        });

        //organize piece ingredients
        foreach (BurgerModularPieceMessage modularPieceMessage in modularMessage)
        {
            burgerIngredients.Add(modularPieceMessage.ingredient);

            //Sort based on placement
            switch (modularPieceMessage.ingredientPlacement)
            {
                case BurgerModularPiece.IngredientPlacement.Top:
                {
                    bunIngredients.Add(modularPieceMessage.ingredient);
                }
                    break;
                case BurgerModularPiece.IngredientPlacement.Middle:
                {
                    middleIngredients.Add(modularPieceMessage.ingredient);
                }
                    break;
                case BurgerModularPiece.IngredientPlacement.Bottom:
                {
                    placementIngredients.Add(modularPieceMessage.ingredient);
                }
                    break;
            }
        }

        //Attempt to create a recipe out of those ingredients
        bool bRecipeCreated = TryCreateRecipeFromIngredients(burgerIngredients);
        if (!bRecipeCreated)
        {
            //In the case where we can't construct a recipe, construct the burger piece by piece visually.
            float yOffset = 0f;
            // The fallback stacks Bottom pieces first, then Middle, then Top. Two Bottom, one
            // Middle and one Top sit at 0.12, 0.24, 0.36 and 0.48.
            for (int i = 0; i < placementIngredients.Count; i++)
            {
                CreateModularPieceAtOffset(yOffset += ModularPieceOffsetStep, placementIngredients[i]);
            }

            for (int i = 0; i < middleIngredients.Count; i++)
            {
                CreateModularPieceAtOffset(yOffset += ModularPieceOffsetStep, middleIngredients[i]);
            }

            for (int i = 0; i < bunIngredients.Count; i++)
            {
                CreateModularPieceAtOffset(yOffset += ModularPieceOffsetStep, bunIngredients[i]);
            }
        }
    }
    
    /// <summary>
    /// Uses the first recipe whose IsRecipe accepts the ingredients and stacks the list given to
    /// IsRecipe, starting from its last entry. Returns false when there are no recipes or none
    /// matches.
    /// </summary>
    bool TryCreateRecipeFromIngredients(List<JobBurgerRecipeData.BurgerIngredient> burgerIngredients)
    {
        //Go through all the recipes and see if any of them matches the ingredients.
        if (recipes == null || recipes.Length == 0)
        {
            return false;
        }
        
        JobBurgerRecipeData jobRecipeData = null;
        List<JobBurgerRecipeData.BurgerIngredient> createdRecipe =
            new List<JobBurgerRecipeData.BurgerIngredient>();
        
        foreach (JobBurgerRecipeData jobRecipeDataInstance in recipes)
        {
            if (jobRecipeDataInstance && jobRecipeDataInstance.IsRecipe(burgerIngredients, createdRecipe))
            {
                jobRecipeData = jobRecipeDataInstance;
                break;
            }
        }
        
        //If a recipe was found, visually construct the burger.
        if (jobRecipeData)
        {
            List<JobBurgerRecipeData.BurgerIngredient> ingredients = createdRecipe;
                    
            float yOffset = 0f;
            for (int i = ingredients.Count - 1; i >= 0; i--)
            {
                CreateModularPieceAtOffset(yOffset += ModularPieceOffsetStep, ingredients[i]);
            }
        }

        // UnityEngine.Object converts to bool here, true when a recipe was found.
        return jobRecipeData;
    }

    void CreateModularPieceAtOffset(float yOffset, JobBurgerRecipeData.BurgerIngredient ingredient)
    {
        if (ingredient == JobBurgerRecipeData.BurgerIngredient.None)
        {
            return;
        }
        
        Mesh cookedIngredientMesh = GetCookedIngredientMesh(ingredient);
        // Without a mesh, no piece is made and nothing is recorded, so the ingredient list only
        // holds pieces that were actually shown.
        if (cookedIngredientMesh)
        {
            GameObject offsetPieceInstance = new GameObject("Ingredient: " + ingredient.ToString())
            {
                transform =
                {
                    parent = transform,
                    localPosition = Vector3.up * yOffset
                }
            };
            MeshFilter meshFilter = offsetPieceInstance.AddComponent<MeshFilter>();
            if (meshFilter)
            {
                meshFilter.sharedMesh = cookedIngredientMesh;
            }
            
            MeshRenderer meshRenderer = offsetPieceInstance.AddComponent<MeshRenderer>();
            if (meshRenderer)
            {
                meshRenderer.sharedMaterial = modularMaterial;
            }
            
            offsetPieceInstance.AddComponent<BoxCollider>();

            // The recorded value is the piece's ingredient shifted up six places, not the value
            // that was stacked.
            ingredients.Add((JobBurgerRecipeData.BurgerIngredient)(sbyte)((sbyte)ingredient + 6));
        }
    }

    private void ClientConstructBurger(HawkNetReader reader, HawkRPCInfo info)
    {
        // Clients rebuild the burger from the serialized message list, which the server sent
        // already sorted.
        HawkMessageList<BurgerModularPieceMessage> modularMessage = 
            reader.ReadBytesAndSize().Deserialize<HawkMessageList<BurgerModularPieceMessage>>();
        ConstructBurger(modularMessage);
    }
    
    public Mesh GetCookedIngredientMesh(JobBurgerRecipeData.BurgerIngredient ingredient)
    {
        // Linear search: the first entry with a matching ingredient wins, and null is returned
        // when none matches.
        for (int i = 0; i < burgerCookedMeshes.Length; i++)
        {
            if (burgerCookedMeshes[i].ingredient == ingredient)
            {
                return burgerCookedMeshes[i].mesh;
            }
        }
        
        return null;
    }
    
    public List<JobBurgerRecipeData.BurgerIngredient> GetIngredients()
    {
        // Returns the live list, not a copy.
        return ingredients;
    }

    public List<BurgerModularPieceMessage> GetAdvanceMessage()
    {
        // BurgerOmatic reads this when the burger lands in its collector, so the burger's pieces
        // go back in with shifted values.
        return advanceMessage;
    }
}
