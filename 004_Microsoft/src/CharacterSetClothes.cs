/*
 * Sets fixed clothing on a character from inspector data, one entry for each of hat, top and
 * bottom, each with an optional primary-colour override. It only acts in play mode. With
 * bDelayClothing set, it applies only where this machine owns the look (server, offline or a
 * non-networked character), waits for persistent content to load and then runs the work through
 * PerFrameManager.Run. With bDelayClothing cleared, it applies at once in Awake with no network
 * check.
 */
using HawkNetworking;
using Rewired;
using UnityEngine;

/// <summary>
/// One clothing assignment. The slot comes from the piece's own GetClothingSelectionType, not from
/// the field it sits in.
/// </summary>
[System.Serializable]
public class CharacterSetClothesData
{
    [SerializeField]
    [ClothingPieceMenu(ClothingSelectionType.Hat,ClothingSelectionType.Top,ClothingSelectionType.Bottom)]
    private ClothingPiece clothingPiece = null;
    [SerializeField]
    private bool bUseOverrides = false;
    [SerializeField]
    private Color overridePrimaryColor = Color.white;

    /// <summary>
    /// Does nothing if the customize or the piece is missing. When overriding, it reads back
    /// whatever piece the customize now holds for that slot and colours that one, not the assigned
    /// asset.
    /// </summary>
    public void ApplyClothing(CharacterCustomize characterCustomize)
    {
        if (!characterCustomize || !clothingPiece)
            return;

        characterCustomize.SetClothingPiece(clothingPiece.GetClothingSelectionType(), clothingPiece);

        if (bUseOverrides)
        {
            ClothingPiece savedClothingPiece = characterCustomize.GetClothingPiece(clothingPiece.GetClothingSelectionType());
            if (savedClothingPiece)
            {
                savedClothingPiece.SetPrimaryColor(overridePrimaryColor);
            }
        }
    }
}

[RequireComponent(typeof(CharacterCustomize))]
[DisallowMultipleComponent]
[ExecuteInEditMode]
public class CharacterSetClothes : MonoBehaviour
{
    [SerializeField]
    private bool bDelayClothing = true;
    [SerializeField]
    CharacterSetClothesData hat = null;
    [SerializeField]
    CharacterSetClothesData top = null;
    [SerializeField]
    CharacterSetClothesData bottom = null;

    
    CharacterCustomize characterCustomize;
    private void Awake()
    {
        characterCustomize = GetComponent<CharacterCustomize>();
        if (Application.isPlaying)
        {
            if (bDelayClothing)
            {
                if (HawkNetworkManager.DefaultInstance.IsServer() ||
                    !characterCustomize.IsNetworked() || !HawkNetworkManager.DefaultInstance.IsConnected())
                {
                    if (UnitySingleton<PersistentContentManager>.Instance.IsLoaded())
                    {
                        DelayClothing();
                    }
                    else
                    {
                        UnitySingleton<PersistentContentManager>.Instance.AwaitLoad(() =>
                        {
                            DelayClothing();
                        });
                    }
                }
            }
            else
            {
                SetupClothing();
            }
        }
    }

    void OnDestroy()
    {
        
    }

    void DelayClothing()
    {
        // This is due to the fact that it can be instantiated with basic textures 
        // This changes the clothes randomized
        PerFrameManager.Run(() =>
        {
            // Re-checks that the component and its object still exist, because the queued work can
            // outlive them.
            if (this && gameObject)
            {
                SetupClothing();
            }
        });
    }

    void SetupClothing()
    {
        // A null entry is skipped, so any slot can be left unset.
        hat?.ApplyClothing(characterCustomize);
        top?.ApplyClothing(characterCustomize);
        bottom?.ApplyClothing(characterCustomize);
    }
}
