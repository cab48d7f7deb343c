/*
 * Plays an FMOD loading-music event and claims the shared MusicManager while it runs.
 * StopLoadingMusic lets the event end through its cue and drops the handle. The FMOD callback then
 * releases the MusicManager claim once the handle is no longer valid.
 */
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

[UnitySingleton(UnitySingletonAttribute.Type.Global, false)]
public class LoadingMusicManager : UnitySingleton<LoadingMusicManager>
{
	[SerializeField, EventRef] string loadingMusic = "event:/Music/Music_Loading";

	EventInstance loadingMusicEvent = new();

	bool bHookedToMusicManager = false;

	public void PlayLoadingMusic()
	{
		// A valid handle means the music is already playing, so repeat calls do nothing.
		if (loadingMusicEvent.isValid())
			return;

		loadingMusicEvent = RuntimeManager.CreateInstance(loadingMusic);
		// STOPPED and TIMELINE_MARKER callbacks give the manager a chance to see the cleared
		// handle and release the music claim.
		loadingMusicEvent.setCallback(LoadingMusicCallback, EVENT_CALLBACK_TYPE.STOPPED | EVENT_CALLBACK_TYPE.TIMELINE_MARKER);
		loadingMusicEvent.start();

		HookToMusicManager();
	}

	public void StopLoadingMusic()
	{
		if (!loadingMusicEvent.isValid())
			return;

		// Triggering the cue lets the event play past its sustain point. release frees the
		// instance once it stops, and clearHandle makes isValid false so PlayLoadingMusic can
		// start a new instance.
		loadingMusicEvent.triggerCue();
		loadingMusicEvent.release();
		loadingMusicEvent.clearHandle();
	}

	void HookToMusicManager()
	{
		if (bHookedToMusicManager)
			return;

		// The flag stops this manager from claiming the music twice.
		bHookedToMusicManager = true;

		if (MusicManager.Instance)
		{
			MusicManager.GetRawInstance().PlayMusic(this, null);
		}
	}

	void ReleaseFromMusicManager()
	{
		if (!bHookedToMusicManager)
			return;

		bHookedToMusicManager = false;

		if (MusicManager.InstanceExists)
		{
			MusicManager.GetRawInstance().StopMusic(LoadingMusicManager.GetRawInstance());
		}
	}

    private void OnDestroy()
    {
		StopLoadingMusic();
		ReleaseFromMusicManager();
	}

	/// <summary>
	/// FMOD calls this on its own thread through a static entry point marked for AOT marshalling,
	/// so the work is queued onto the main thread before touching Unity objects.
	/// </summary>
	[AOT.MonoPInvokeCallback(typeof(EVENT_CALLBACK))]
	static FMOD.RESULT LoadingMusicCallback(EVENT_CALLBACK_TYPE type, System.IntPtr _event, System.IntPtr parameters)
	{
		HawkNetworking.MainThreadManager.Run(() =>
		{
			if (LoadingMusicManager.Instance)
			{
				// Releases the claim only after StopLoadingMusic has cleared the handle; a marker
				// during normal play leaves the claim in place.
				if (!LoadingMusicManager.GetRawInstance().loadingMusicEvent.isValid())
					LoadingMusicManager.GetRawInstance().ReleaseFromMusicManager();
			}
		});

        return FMOD.RESULT.OK;
    }
}
