/*
 * Gives an NPC randomized clothes on the machine that owns its look, which is the server, an
 * offline game or a character that is not networked; on other clients the component removes
 * itself. A serialized override asset is used at once if set. Otherwise it waits for persistent
 * content to load, picks a random clothing asset and falls back to the NPC default. Hat, top and
 * bottom are each rolled with a random primary colour inside PerFrameManager.Run closures, and the
 * bottom closure also destroys the component.
 */
using HawkNetworking;
using UnityEngine;

[RequireComponent(typeof(CharacterCustomize))]
[DisallowMultipleComponent]
public class CharacterNPCRandomClothes : MonoBehaviour
{
    [SerializeField]
    ClothingScriptableObject overrideClothing = null;

    
    CharacterCustomize characterCustomize;

    private void Start()
    {
        characterCustomize = GetComponent<CharacterCustomize>();
        if (HawkNetworkManager.DefaultInstance.IsServer() ||
            !characterCustomize.IsNetworked() || !HawkNetworkManager.DefaultInstance.IsConnected())
        {
            if (overrideClothing)
            {
                Randomize(overrideClothing);
                return;
            }

            // The callback may run after this component has been destroyed, so `this` is
            // re-checked before any field is used.
            UnitySingleton<PersistentContentManager>.Instance.AwaitLoad(() =>
            {
                if (this)
                {
                    ClothingScriptableObject randomClothingSO = ClothingNPCRandomManager.GetRandomClothingSO();
                    if (!randomClothingSO)
                        randomClothingSO = UnitySingleton<PersistentContentManager>.Instance.GetNPCClothing(); // default if the random is empty
                    
                    if (randomClothingSO)
                    {
                        Randomize(randomClothingSO);
                    }
                }
            });
        }
        else
        {
            Destroy(this);
        }
    }

    void Randomize(ClothingScriptableObject data)
    {
        if (data)
        {
            Randomize(ClothingSelectionType.Hat, data);
            Randomize(ClothingSelectionType.Top, data);
            // Only the bottom call passes bDestroy, so the component is removed inside that
            // closure after its own roll.
            Randomize(ClothingSelectionType.Bottom, data, true);
        }
    }
    void Randomize(ClothingSelectionType selectionType, ClothingScriptableObject data, bool bDestroy = false)
    {
        // This is due to the fact that it can be instantiated with basic textures 
        // This changes the clothes randomized
        PerFrameManager.Run(() =>
        {
            // This closure re-checks that the component and its object are still alive before it
            // touches them.
            if (this && gameObject)
            {
                if (characterCustomize)
                {
                    characterCustomize.RndClothing(selectionType, data);
                    characterCustomize.GetClothingPiece(selectionType)?.RndPrimaryColor();
                }

                if (bDestroy)
                {
                    Destroy(this);
                }
            }
        });
    }

}
