/*
 * Loads and unloads a configured set of FMOD banks for the arcade. The bLoaded flag makes repeated
 * Load or Unload calls no-ops until the opposite call is made. The component loads the banks when
 * the lobby reports any mode other than None or when the arcade lobby scene is about to load. It
 * unloads them when the mode changes to None.
 */
using UnityEngine;
using FMODUnity;

[System.Serializable]
internal class ArcadeInstanceBankLoaderData
{
	[SerializeField, BankRef]
	private string[] banks;

	/// <summary>
	/// Not serialized, so each session starts unloaded regardless of the inspector.
	/// </summary>
	private bool bLoaded;

	public void Load()
	{
		if (bLoaded)
        {
			return;
        }

        bLoaded = true;
		foreach (string bank in banks)
		{
			UnitySingleton<AudioBankLoader>.Instance.LoadBank(bank);
		}
		// Waits for the sample data of the requested banks to finish loading before returning.
		RuntimeManager.WaitForAllSampleLoading();
	}

	public void Unload()
    {
		if (!bLoaded)
        {
			return;
        }

        bLoaded = false;
		foreach (string bank in banks)
		{
            UnitySingleton<AudioBankLoader>.Instance.UnloadBank(bank);
		}
	}
}

public class ArcadeInstanceBankLoader : MonoBehaviour
{
	[SerializeField]
	private ArcadeInstanceBankLoaderData inArcadeLoader;

	private ArcadeLobbyInfoInstance lobbyInfo;
	private ArcadeMode? currentMode = null;

    void Awake()
    {
		lobbyInfo = GetComponent<ArcadeLobbyInfoInstance>();
    }

    private void OnEnable()
    {
		if (lobbyInfo)
        {
			lobbyInfo.onLobbyInfoUpdated += OnLobbyInfoUpdated;
			// Applies the lobby state right away, so a mode set before this enable is honoured.
			OnLobbyInfoUpdated(lobbyInfo.GetLobbyInfoData());
		}
		GameInstance.onPreSceneLoaded += OnPreSceneLoaded;
	}

    private void OnDisable()
    {
		if (lobbyInfo)
        {
			lobbyInfo.onLobbyInfoUpdated -= OnLobbyInfoUpdated;
        }
		GameInstance.onPreSceneLoaded -= OnPreSceneLoaded;
	}

    private void OnPreSceneLoaded(LoadScene loadScene)
    {
		if (loadScene == LoadScene.Arcade_Lobby)
        {
			inArcadeLoader.Load();
		}
	}

	private void OnLobbyInfoUpdated(ArcadeLobbyInfoData infoData)
	{
		// Acts only on a change of mode; the first update always counts because currentMode starts
		// null. Example: Game then Game again does nothing, and Game then None unloads.
		if (!currentMode.HasValue || currentMode.Value != infoData.arcadeMode)
        {
			currentMode = infoData.arcadeMode;
			if (inArcadeLoader != null)
            {
                if (currentMode.Value != ArcadeMode.None)
                {
					inArcadeLoader.Load();
				}
                else 
                {
					inArcadeLoader.Unload();
				}
            }
		}
	}
}
