/*
 * Plays and resets the networked roof-completion sequence of a house. The server calls
 * ServerSetRoofComplete and sends the flag to clients. Every peer runs SetRoofComplete_Internal,
 * which stops any running sequence and then either hides the roof pieces at their baked poses or
 * starts CompleteRoofAnimation. That coroutine raises scaffolding, brings in the worker NPCs,
 * drops the roof pieces in four staggered segments, removes workers and scaffolding, and reports
 * start and end through two actions.
 */
using FMODUnity;
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ConstructionRoofComplete : HawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_SET_ROOF_COMPLETE;

    [EventRef]
    [SerializeField]
    private string houseSectionLandedSound = "event:/Objects/ConstructionJob/Objects_ConstructionJob_HouseSectionLanded";
    [EventRef]
    [SerializeField]
    private string scaffoldingUpSound = "event:/Objects/ConstructionJob/Objects_ConstructionJob_ScaffoldingUp";
    [EventRef]
    [SerializeField]
    private string scaffoldingDownSound = "event:/Objects/ConstructionJob/Objects_ConstructionJob_ScaffoldingDown";

    public Action onRoofCompleteStart;
    public Action onRoofCompleteEnd;

    [SerializeField]
    private GameObject[] roofObjects;

    [SerializeField]
    private GameObject[] scaffoldingObjects;

    [SerializeField]
    private PlayerNPCController[] scaffoldingNPCs;

    [SerializeField]
    private CameraFocusTransition cameraFocus;

    /// <summary>
    /// Final world poses of the roof objects, captured once by Bake and used as landing targets and
    /// reset poses.
    /// </summary>
    private ConstructionRoofData[] roofDatas;
    private bool bComplete;
    /// <summary>
    /// True while the sequence runs, so an interruption knows to clear scaffolding and workers.
    /// </summary>
    private bool bAnimating;
    /// <summary>
    /// Holds the outer sequence and its segment coroutines so a new roof state can stop all of
    /// them.
    /// </summary>
    private List<Coroutine> completeCoroutines = new List<Coroutine>();

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_ROOF_COMPLETE = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(ClientSetRoofComplete));
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    /// <summary>
    /// Runs on the first state change, before this component moves any piece, so it records where
    /// the pieces stand then; later calls return at once.
    /// </summary>
    private void Bake()
    {
        if (roofDatas != null)
        {
            return;
        }
        roofDatas = new ConstructionRoofData[roofObjects.Length];
        for (int i = 0; i < roofObjects.Length; i++)
        {
            var data = new ConstructionRoofData()
            {
                position = roofObjects[i].transform.position,
                rotation = roofObjects[i].transform.rotation,
            };
            roofDatas[i] = data;
        }
    }

    /// <summary>
    /// Only the server may change the state; elsewhere the call does nothing.
    /// </summary>
    public void ServerSetRoofComplete(bool bComplete)
    {
        if (networkObject == null ||
            networkObject.IsServer() == false)
        {
            return;
        }

        // A repeated state does nothing, so a running sequence isn't restarted.
        if (this.bComplete == bComplete)
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_SET_ROOF_COMPLETE, true, RPCRecievers.All,
            bComplete);

        SetRoofComplete_Internal(bComplete);
    }

    private IEnumerator CompleteRoofAnimation()
    {
        // Roof pieces are split into four segments; with 10 pieces countPerSeg is 2, giving
        // segments of 2, 2, 2 and 4 starting at 0, 2, 4 and 6.
        int countPerSeg = roofDatas.Length / 4;
        bAnimating = true;
        onRoofCompleteStart?.Invoke();

        yield return ShowScaffolding();

        List<Coroutine> coroutines = new();

        // Two seconds are spread over the worker NPCs: with 4 NPCs each reappears 0.5 s after the
        // previous one, null entries are skipped without waiting, and with none the sequence just
        // waits 2 s.
        float time = 2f;
        if (scaffoldingNPCs.Length > 0)
        {
            time /= scaffoldingNPCs.Length;
            var waitSeconds = new WaitForSeconds(time);
            for (int i = 0; i < scaffoldingNPCs.Length; i++)
            {
                if (scaffoldingNPCs[i])
                {
                    VanishComponent.ReappearLocal(scaffoldingNPCs[i].gameObject);
                    yield return waitSeconds;
                }
            }
        }
        else
        {
            yield return new WaitForSeconds(time);
        }

        NPCAnimation animation = new NPCAnimation();
        animation.bWave = true;
        for (int i = 0; i < scaffoldingNPCs.Length; i++)
        {
            if (scaffoldingNPCs[i])
            {
                scaffoldingNPCs[i].SetAnimation(animation);
            }
        }

        for (int i = 0; i < 4; i++)
        {
            int segCount = i == 3 ? roofDatas.Length - (3 * countPerSeg) : countPerSeg;
            coroutines.Add(StartCoroutine(CompleteRoofAnimation_Internal(i * countPerSeg, segCount)));
        }
        // Segments run in parallel; waiting on each in turn ends once all four have finished.
        completeCoroutines.AddRange(coroutines);
        foreach (var coroutine in coroutines)
        {
            yield return coroutine;
        }

        for (int i = 0; i < scaffoldingNPCs.Length; i++)
        {
            if (scaffoldingNPCs[i])
            {
                VanishComponent.VanishLocal(scaffoldingNPCs[i].gameObject);
                yield return new WaitForSeconds (0.2f);
            }
        }

        yield return HideScaffolding();
        bAnimating = false;
        onRoofCompleteEnd?.Invoke();
    }

    /// <summary>
    /// Scaffolding grows from flat to full height over about one second; HideScaffolding reverses
    /// it and then deactivates the objects.
    /// </summary>
    private IEnumerator ShowScaffolding()
    {
        if (!string.IsNullOrEmpty(scaffoldingUpSound))
        {
            RuntimeManager.PlayOneShot(scaffoldingUpSound, this.transform.position);
        }

        float time = Time.time;
        float animationTime = 0f;
        Vector3 startScale = new Vector3(1f, 0f, 1f);
        Vector3 endScale = new Vector3(1f, 1f, 1f);

        foreach (var item in scaffoldingObjects)
        {
            item.transform.localScale = startScale;
            item.SetActive(true);
        }

        while (animationTime <= 1f)
        {
            yield return null;

            animationTime = (Time.time - time) / 1f;

            foreach (var item in scaffoldingObjects)
            {
                item.transform.localScale = Vector3.Lerp(startScale, endScale, animationTime);
            }
        }
    }

    private IEnumerator HideScaffolding()
    {
        if (!string.IsNullOrEmpty(scaffoldingDownSound))
        {
            RuntimeManager.PlayOneShot(scaffoldingDownSound, this.transform.position);
        }

        float time = Time.time;
        float animationTime = 0f;
        Vector3 startScale = new Vector3(1f, 1f, 1f);
        Vector3 endScale = new Vector3(1f, 0f, 1f);

        foreach (var item in scaffoldingObjects)
        {
            item.transform.localScale = startScale;
        }

        while (animationTime <= 1f)
        {
            yield return null;

            animationTime = (Time.time - time) / 1f;

            foreach (var item in scaffoldingObjects)
            {
                item.transform.localScale = Vector3.Lerp(startScale, endScale, animationTime);
            }
        }

        foreach (var item in scaffoldingObjects)
        {
            item.SetActive(false);
        }
    }

    private IEnumerator CompleteRoofAnimation_Internal(int start, int count)
    {
        // start / (roofDatas.Length / 4) is the integer segment index, so segments 0 to 3 start at
        // 0, 0.15, 0.3 and 0.45 s.
        var wait = new WaitForSeconds(0.3f * (start / (roofDatas.Length / 4)) * 0.5f);
        yield return wait;

        if (roofDatas.Length > start)
        {
            // Every piece in a segment falls from 20 units above the segment's first landing
            // point.
            Vector3 startPos = roofDatas[start].position + (Vector3.up * 20f);
            Quaternion startRot = UnityEngine.Random.rotation;
            int end = start + count;

            for (int i = start; i < end; i++)
            {
                var item = roofObjects[i];
                var endData = roofDatas[i];

                float time = Time.time;
                float currentTime = 0f;
                while (currentTime <= 1f)
                {
                    yield return null;

                    // Each piece takes 0.3 s; the loop ends on the first frame past that, and Lerp
                    // clamps the overshoot to the landing point.
                    currentTime = (Time.time - time) / 0.3f;
                    Vector3 pos = Vector3.Lerp(startPos, endData.position, currentTime);
                    Quaternion rot;

                    item.SetActive(true);

                    // For the first 60% the piece spins by 300 degrees per second on each axis and
                    // its rotation is remembered; the last 40% slerps from there to the final
                    // rotation, e.g. at 0.8 the factor is 0.5.
                    if (currentTime >= 0.6f)
                    {
                        float factor = (currentTime - 0.6f) / (1f - 0.6f);
                        rot = Quaternion.Slerp(startRot, endData.rotation, factor);
                    }
                    else
                    {
                        item.transform.Rotate(Vector3.one * Time.deltaTime * 300);
                        startRot = rot = item.transform.rotation;
                    }

                    item.transform.SetPositionAndRotation(pos, rot);
                }

                if (!string.IsNullOrEmpty(houseSectionLandedSound))
                {
                    RuntimeManager.PlayOneShot(houseSectionLandedSound, endData.position);
                }

                item.transform.SetPositionAndRotation(endData.position, endData.rotation);
            }
        }
    }

    /// <summary>
    /// The server already applied the state, so it ignores its own broadcast.
    /// </summary>
    private void ClientSetRoofComplete(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        var roofComplete = reader.ReadBoolean();

        SetRoofComplete_Internal(roofComplete);
    }

    /// <summary>
    /// Runs on server and clients. Bake comes first so roofDatas exists for both the reset and the
    /// animation.
    /// </summary>
    private void SetRoofComplete_Internal(bool bComplete)
    {
        this.bComplete = bComplete;

        Bake();

        // Stopping every stored coroutine lets a new state cut off a sequence midway.
        for (int i = 0; i < completeCoroutines.Count; i++)
        {
            StopCoroutine(completeCoroutines[i]);
        }
        completeCoroutines.Clear();

        // An interrupted sequence clears its scaffolding and workers; its end, which completes the
        // job, is not reported.
        if (bAnimating)
        {
            bAnimating = false;
            foreach (var item in scaffoldingObjects)
            {
                item.SetActive(false);
            }
            for (int i = 0; i < scaffoldingNPCs.Length; i++)
            {
                if (scaffoldingNPCs[i])
                {
                    VanishComponent.VanishLocal(scaffoldingNPCs[i].gameObject);
                }
            }
        }

        // Clearing the roof puts each piece back at its baked pose and hides it, ready for the
        // next drop.
        if (!bComplete)
        {
            for (int i = 0; i < roofObjects.Length; i++)
            {
                roofObjects[i].transform.SetPositionAndRotation(roofDatas[i].position, roofDatas[i].rotation);
                roofObjects[i].SetActive(false);
            }
            return;
        }

        // Coroutines can't start on an inactive object, so then the state is recorded but nothing
        // animates.
        if (gameObject.activeInHierarchy)
        {
             completeCoroutines.Add(StartCoroutine(CompleteRoofAnimation()));
        }
    }

    public CameraFocusTransition GetCameraFocus()
    {
        return cameraFocus;
    }
}
