/*
 * Runs a two-keyhole door puzzle. Whenever a key attaches to or detaches from either keyhole, it
 * checks both again. The stone doorway opens only when every assigned keyhole holds a key, and it
 * closes otherwise. The first time it opens, the secret room prefab is spawned once. Each
 * keyhole's glyph shows the lit material while it holds a key.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;

public class MineSecretTempleDoor : MonoBehaviour
{
    [SerializeField]
    private PuzzleKeyHole templeKeyHole;
    [SerializeField]
    private PuzzleKeyHole caveKeyHole;

    [SerializeField]
    private StoneDoorway stoneDoorway;

    [SerializeField]
    private AssetReference secretRoomPrefab;

    [SerializeField]
    private MeshRenderer
        glyphRenderer_Temple,
        glyphRenderer_Cave;

    [SerializeField]
    private Material
        glypthUnlitMaterial,
        glyphLitMaterial;

    bool bSpawnedPrefab = false;

    void Awake()
    {
        if (templeKeyHole)
        {
            // Attaching and detaching share one handler, because the handler reads the full state
            // again each time.
            templeKeyHole.onKeyAttached.AddListener(OnKeyChanged);
            templeKeyHole.onKeyDeattached.AddListener(OnKeyChanged);
        }

        if (caveKeyHole)
        {
            caveKeyHole.onKeyAttached.AddListener(OnKeyChanged);
            caveKeyHole.onKeyDeattached.AddListener(OnKeyChanged);

        }
    }
    void OnKeyChanged()
    {
        // bSuccess ends up true when any assigned keyhole lacks a key. For example, a temple key
        // with an empty cave hole gives true and closes the door, while both keys give false and
        // open it. A keyhole that is not assigned never blocks opening.
        bool bSuccess = false;

        bool bTempleKeyAttached = false;
        bool bCaveKeyAttached = false;

        if (templeKeyHole)
        {
            bTempleKeyAttached = templeKeyHole.IsKeyAttached();
            bSuccess |= !bTempleKeyAttached;
        }

        if (caveKeyHole)
        {
            bCaveKeyAttached = caveKeyHole.IsKeyAttached();
            bSuccess |= !bCaveKeyAttached;
        }


        if (!bSuccess)
            OnSuccess();
        else
            OnFailure();

        // The glyph swaps sharedMaterial. A keyhole that is not assigned leaves its flag false, so
        // its glyph shows unlit.
        if (glyphRenderer_Temple)
            glyphRenderer_Temple.sharedMaterial =
                 bTempleKeyAttached ? glyphLitMaterial : glypthUnlitMaterial;

        if (glyphRenderer_Cave)
            glyphRenderer_Cave.sharedMaterial =
                bCaveKeyAttached ? glyphLitMaterial : glypthUnlitMaterial;
    }
    void OnSuccess()
    {
        //open door way
        if (stoneDoorway)
        {
            stoneDoorway.SetDoorOpen(true);
        }

        //spawn prefab
        if (!bSpawnedPrefab)
        {
            // The flag is set before the reference is checked, so an invalid reference is never
            // retried. It stays set when the door closes again, so reopening spawns nothing new.
            bSpawnedPrefab = true;
            if (secretRoomPrefab != null && secretRoomPrefab.RuntimeKeyIsValid())
            {
                NetworkPrefab.SpawnNetworkPrefab(secretRoomPrefab, null, null, null, null, false, true, false, true);
            }
        }
    }
    void OnFailure()
    {
        if (stoneDoorway)
        {
            stoneDoorway.SetDoorOpen(false);
        }
    }
}
