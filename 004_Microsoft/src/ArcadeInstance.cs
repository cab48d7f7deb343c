/*
 * Persistent singleton that moves the arcade session between the lobby and a replayed game.
 * ReturnToLobby loads the arcade lobby scene. RestartLevel and the Yes option of
 * PlayAgainOrReturnToLobby's localized prompt both run ReloadGamemode as a coroutine on the
 * singleton. ReloadGamemode holds network flushing and active scene loading open while the lobby
 * reloads, waits until every player controller reports it has loaded, then sets the lobby's arcade
 * mode to Game before releasing both holds. Awake caches the required ArcadeLobbyInfoInstance so
 * the static coroutine can reach it through Instance.
 */
using System.Collections;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

[RequireComponent(typeof(ArcadeLobbyInfoInstance))]
[RequireComponent(typeof(ArcadeInstanceBankLoader))]
[UnitySingleton(UnitySingletonAttribute.Type.DoNotDestroyOnLoad, false, "Prefabs/Manager/ArcadeInstance", false, true)]
public class ArcadeInstance : UnitySingleton<ArcadeInstance>
{
	private ArcadeLobbyInfoInstance lobbyInstance;

    protected override void Awake()
    {
		base.Awake();
		// RequireComponent ensures this component exists on the same object; ReloadGamemode reads
		// it later through Instance.
		lobbyInstance = GetComponent<ArcadeLobbyInfoInstance>();
	}

	/// <summary>
	/// Does nothing when the network manager is not connected or no GameInstance exists.
	/// </summary>
	public static void ReturnToLobby()
    {
		if (!HawkNetworkManager.DefaultInstance.IsConnected())
        {
			return;
        }

        if (GameInstance.Instance)
        {
			GameInstance.Instance.Load(LoadScene.Arcade_Lobby, null);
		}
    }

	public static void RestartLevel()
	{
		// A coroutine needs a MonoBehaviour host, so it runs on the singleton; with no instance
		// the restart is skipped.
		if (Instance)
        {
			Instance.StartCoroutine(ReloadGamemode());
		}
	}

	public static void PlayAgainOrReturnToLobby()
    {
		string title = LocalizationSettings.StringDatabase.GetLocalizedString("Arcade", "Arcade_RestartOrReturnToLobby_Prompt_Title");
		string desc = LocalizationSettings.StringDatabase.GetLocalizedString("Arcade", "Arcade_RestartOrReturnToLobby_Prompt_Description");

		string yesOption = LocalizationSettings.StringDatabase.GetLocalizedString("General", "UI_Yes");
		string noOption = LocalizationSettings.StringDatabase.GetLocalizedString("General", "UI_No");

		UnitySingleton<UIPromptsCanvas>.Instance.ShowGenericPrompt(title, desc, new PromptButtonAction[]
        {
            new PromptButtonAction(yesOption, delegate()
            {
                if (Instance)
                {
					Instance.StartCoroutine(ReloadGamemode());
				}
			}),
			new PromptButtonAction(noOption, delegate()
			{
				// The No option goes through ReturnToLobby, so it keeps that method's connection
				// check.
				ReturnToLobby();
			}),
		});
	}

	private static IEnumerator ReloadGamemode()
	{
		if (!HawkNetworkManager.DefaultInstance.IsConnected())
        {
			yield break;
        }

        // Fresh objects act as identity handles, so the matching ServerEndActiveSceneLoading and
        // RemoveDisableFlush calls release exactly these registrations.
        object loadHandle = new object();
        bool bInArcadeLobby = false;
        object flushHandle = new object();

		HawkNetworkManager.DefaultInstance.AddDisableFlush(flushHandle);
        HawkNetworkManager.DefaultInstance.ServerStartActiveSceneLoading(loadHandle);

        if (GameInstance.Instance)
        {
            // The load callback only sets the flag; the WaitUntil below resumes the coroutine once
            // the lobby scene has finished loading.
            GameInstance.Instance.Load(LoadScene.Arcade_Lobby, (LoadUnloadSceneData x) =>
            {
                bInArcadeLobby = true;
            });
        }

        yield return new WaitUntil(() => bInArcadeLobby);
        yield return new WaitForSeconds(0.1f);

        //check if everybody has loaded in and give the local player some extra time
        yield return new WaitUntil(() => Instance && Instance.IsAllPlayersLoaded());
        yield return new WaitForSeconds(1f);

        ArcadeInstance arcadeInstance = ArcadeInstance.Instance;
        if (arcadeInstance && arcadeInstance.lobbyInstance)
        {
            // Switching to Game happens only after every player has loaded, so no player is left
            // behind when the mode changes.
            arcadeInstance.lobbyInstance.ServerSetArcadeMode(ArcadeMode.Game);
        }
        
        yield return new WaitForSeconds(0.1f);

        // The holds are released in the reverse order of acquisition, after the mode change has
        // had a short delay to take effect.
        HawkNetworkManager.DefaultInstance.ServerEndActiveSceneLoading(loadHandle);
		HawkNetworkManager.DefaultInstance.RemoveDisableFlush(flushHandle);
	}

	public ArcadeLobbyInfoInstance GetLobbyInstance() { return this.lobbyInstance; }

	/// <summary>
	/// Returns false at the first controller that is null, destroyed or not yet loaded; an empty
	/// list yields true.
	/// </summary>
	private bool IsAllPlayersLoaded()
	{
		var players = UnitySingleton<GameInstance>.Instance.GetPlayerControllers();

		for (int i = 0; i < players.Count; i++)
		{
			if (!players[i] || !players[i].HasPlayerLoaded())
            {
				return false;
            }
		}

		return true;
	}
}
