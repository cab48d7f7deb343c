/*
 * Applies the last selected player's saved clothes to this character. If persistent content has
 * not loaded yet, it waits for onLoaded. It also re-runs whenever SaveGameManager reports that new
 * player data has loaded.
 */
using DevionGames;
using UnityEngine;
using UnityEngine.SceneManagement;

[DisallowMultipleComponent]
public class CharacterSavedClothes : MonoBehaviour
{
    CharacterCustomize characterCustomize;

    private void Start()
    {
        UpdatePlayer();
    }

    /// <summary>
    /// Removing the handler first means repeated calls never leave more than one onLoaded
    /// subscription.
    /// </summary>
    void UpdatePlayer()
    {
        UnitySingleton<PersistentContentManager>.Instance.onLoaded -= OnLoaded;
        if (UnitySingleton<PersistentContentManager>.Instance.IsLoaded())
        {
            OnLoaded();
        }
        else
        {
            UnitySingleton<PersistentContentManager>.Instance.onLoaded += OnLoaded;
        }
    }

    private void OnDestroy()
    {
        // Touches the content manager only when InstanceExists reports one, so teardown does not
        // reach for a manager that is gone.
        if (UnitySingleton<PersistentContentManager>.InstanceExists)
        {
            UnitySingleton<PersistentContentManager>.Instance.onLoaded -= OnLoaded;
        }
    }

    /// <summary>
    /// Fetches CharacterCustomize here rather than in Awake, so the lookup happens whenever saved
    /// data is applied; with no saved data nothing changes.
    /// </summary>
    void OnLoaded()
    {
        characterCustomize = GetComponent<CharacterCustomize>();
        SavePlayerPersistentData savedData = SaveGameManager.Instance.GetLastSelectedPlayerPersistentData();
        if (savedData != null)
        {
            OnLastSelectedPlayerPersistentDataLoaded(savedData);
        }
    }

    private void OnEnable()
    {
        if (SaveGameManager.Instance)
        {
            SaveGameManager.Instance.onLastSelectedPlayerPersistentDataLoaded += OnLastSelectedPlayerPersistentDataLoaded_Changed;
        }
    }

    private void OnDisable()
    {
        if (SaveGameManager.InstanceExists)
        {
            SaveGameManager.Instance.onLastSelectedPlayerPersistentDataLoaded -= OnLastSelectedPlayerPersistentDataLoaded_Changed;
        }
    }

    /// <summary>
    /// Ignores the event's data and goes back through UpdatePlayer, so the content-loaded check is
    /// applied again and the data is re-read from SaveGameManager.
    /// </summary>
    void OnLastSelectedPlayerPersistentDataLoaded_Changed(SavePlayerPersistentData data)
    {
        UpdatePlayer();
    }

    void OnLastSelectedPlayerPersistentDataLoaded(SavePlayerPersistentData data)
    {
        if (data != null && characterCustomize)
            characterCustomize.SetClothesData(data.CurrentClothes);
    }

}
