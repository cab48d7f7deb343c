/*
 * Drives a PlayableDirector by hand on the server only. Awake disables the director so it does not
 * play by itself. A coroutine then starts it at time 0, evaluates it at every fixed step, and
 * advances its time by fixedDeltaTime after each evaluation.
 */
using HawkNetworking;
using System.Collections;
using UnityEngine;
using UnityEngine.Playables;

public class WeatherResearchStormPlaneTimeline : HawkNetworkBehaviour
{
    [SerializeField]
    private PlayableDirector director;

    protected override void Awake()
    {
        base.Awake();
        director.enabled = false;
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if(networkObject.IsServer())
        {
            StartCoroutine(ServerFixedUpdate());
        }
    }

    private IEnumerator ServerFixedUpdate()
    {
        WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();
        director.time = 0;
        director.DeferredEvaluate();

        while (true)
        {
            yield return fixedUpdate;
            director.Evaluate();
            director.time += Time.fixedDeltaTime;
        }
    }
}
