/*
 * Runs a networked paint brush that the server loads with a color for a limited number of seconds.
 * ServerApplyColor decides the color and time left and broadcasts them in a buffered RPC stamped
 * with a timestep. On each receiver, ClientApplyColor drops stale stamps and calls OnApplyColor,
 * which restarts three coroutines: AnimateColor fades the brush tint, CoundownTime spends timeLeft
 * and has the server send random drip RPCs, and UpdatePaintBrush lays trails on the ground with a
 * looping sound while the brush moves. Touching a character tints it, an accepted model hit spends
 * a third of the full time, and water particles wipe the brush.
 */
using System.Collections;
using System;
using UnityEngine;

public class ArtStudioPaintBrush : HawkNetworking.HawkNetworkSubBehaviour
{
    /// <summary>
    /// Full paint time in seconds, used by the one-argument ServerApplyColor; each accepted model
    /// hit subtracts a third of it, so a fresh 20 s brush drops to about 13.3 s after one hit.
    /// </summary>
    public const float PaintLastTime = 20f;

    /// <summary>
    /// RPC ids assigned in RegisterRPCs; every SendRPC on this brush depends on them.
    /// </summary>
    private byte RPC_CLIENT_APPLY_COLOR;
    private byte RPC_CLIENT_DRIP;

    [SerializeField]
    private Renderer brushRenderer;
    [SerializeField]
    private ParticleSystem dripParticleSystem;
    [SerializeField]
    private TrailRenderer trailRendererPrefab;
    [SerializeField]
    private Transform trailDetectPoint;


    /// <summary>
    /// Shader property id looked up once and shared by all brushes.
    /// </summary>
    private static int Shader_ColorID = Shader.PropertyToID("_Color");
    /// <summary>
    /// Created lazily by AnimateColor; ClientDrip skips emitting until it exists.
    /// </summary>
    private MaterialPropertyBlock propertyBlock;
    /// <summary>
    /// Brush alpha tracked apart from the block so AnimateColor can hide the brush mesh once it
    /// reaches zero.
    /// </summary>
    private float alpha;

    /// <summary>
    /// Seconds of paint left; set by the server in ServerApplyColor and on clients from the RPC,
    /// and both CoundownTime and UpdatePaintBrush loop while it is positive.
    /// </summary>
    private float timeLeft;

    /// <summary>
    /// Coroutine handles kept so OnApplyColor can stop the running ones before starting new ones.
    /// </summary>
    private Coroutine animateColorCoroutine;

    private ColorScriptableObject currentColor;
    private Coroutine countdownTimeCoroutine;

    private Coroutine updatePaintBrushCoroutine;

    /// <summary>
    /// Trail currently being drawn; it is released by stopping emission and setting autodestruct,
    /// so the drawn line stays until the trail fades on its own.
    /// </summary>
    private TrailRenderer currentTrail;

    [SerializeField]
    [FMODUnity.EventRef]
    private string paintingLineSound = "event:/Objects/ArtJob/Objects_ArtJob_Paintbrush_PaintingLine";
    private FMOD.Studio.EventInstance paintingLineInstance;

    /// <summary>
    /// Holds the Time.time of the last accepted model hit, for the half-second debounce in
    /// OnTriggerEnter.
    /// </summary>
    private float timeSinceHitModel;
    public override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_APPLY_COLOR = networkObject.RegisterRPC(ClientApplyColor, HawkNetworking.RPCValidateMask.Server);
        RPC_CLIENT_DRIP = networkObject.RegisterRPC(ClientDrip, HawkNetworking.RPCValidateMask.Server);
    }

    public override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    /// <summary>
    /// Lets the current trail finish fading by itself and stops the painting sound immediately.
    /// </summary>
    private void OnDestroy()
    {
        if (currentTrail)
        {
            currentTrail.autodestruct = true;
            currentTrail.emitting = false;
        }

        if (paintingLineInstance.isValid())
        {
            paintingLineInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            paintingLineInstance.release();
        }
    }

    /// <summary>
    /// Runs on every peer, so character tinting happens locally everywhere; the brush's own
    /// ServerApplyColor returns early on clients.
    /// </summary>
    private void OnTriggerEnter(Collider other)
    {
        if (!currentColor)
            return;

        CharacterCustomize characterCustomize = other.GetComponentInParent<CharacterCustomize>();
        if(characterCustomize)
        {
            characterCustomize.SetCharacterColor(currentColor.GetColor(), false, 3f);
        }


        // The 0.5 s debounce stops one touch, which can enter several colliders, from spending
        // paint time more than once.
        if(Time.time - timeSinceHitModel >= 0.5f && currentColor)
        {
            ArtStudioModel model = other.GetComponentInParent<ArtStudioModel>();
            if (model && timeLeft > 0)
            {
                timeSinceHitModel = Time.time;
                // Time is spent only when the model reports it took paint; e.g. 15 s left becomes
                // 15 - 6.67 = 8.33 s, and a result at or below zero makes ServerApplyColor send
                // the clear message.
                if(model.ServerApplyColor(currentColor, trailDetectPoint.position))
                    ServerApplyColor(currentColor, timeLeft - PaintLastTime / 3f);
            }
        }
    }

    private void OnParticleCollision(GameObject other)
    {
        if (networkObject == null || !networkObject.IsServer())
            return;

        if (other.GetComponentElseParent<IWaterDamage>() != null)
        {
            // A null color clears the brush.
            ServerApplyColor(null);
        }
    }

    /// <summary>
    /// Restarts the fade and the countdown, and lets the previous trail go so a new color begins a
    /// new line. The trail coroutine is started only while the object is active in the hierarchy.
    /// </summary>
    private void OnApplyColor(Color color)
    {
        if(animateColorCoroutine != null)
        {
            StopCoroutine(animateColorCoroutine);
        }
        animateColorCoroutine = StartCoroutine(AnimateColor(color));

        if(countdownTimeCoroutine != null)
        {
            StopCoroutine(countdownTimeCoroutine);
        }
        countdownTimeCoroutine = StartCoroutine(CoundownTime());


        if(updatePaintBrushCoroutine != null)
        {
            if (currentTrail)
            {
                currentTrail.emitting = false;
                currentTrail.autodestruct = true;
                currentTrail = null;
            }

            StopCoroutine(updatePaintBrushCoroutine);
        }
        if (gameObject.activeInHierarchy)
        {
            updatePaintBrushCoroutine = StartCoroutine(UpdatePaintBrush(color));
        }
    }

    /// <summary>
    /// Runs on every peer, so clients count down their own copy of timeLeft; only the server sends
    /// drips, the first after 0.2–2 s and later ones every 0.7–2 s. At the end,
    /// ServerApplyColor(null, 0) clears the brush on the server and does nothing on clients.
    /// </summary>
    IEnumerator CoundownTime()
    {
        float timeSinceLastDrip = Time.time;

        float secondsTillNxtDrip = UnityEngine.Random.Range(0.2f, 2.0f);
        while (timeLeft > 0)
        {
            yield return null;
            timeLeft -= Time.deltaTime;

            if (networkObject.IsServer() && Time.time - timeSinceLastDrip >= secondsTillNxtDrip && currentColor != null)
            {
                timeSinceLastDrip = Time.time;

                secondsTillNxtDrip = UnityEngine.Random.Range(0.7f, 2.0f);

                // Sent to all receivers, so every peer emits its own drip particle.
                networkObject.SendRPC(RPC_CLIENT_DRIP, HawkNetworking.RPCRecievers.All);
            }
        }

        ServerApplyColor(null, 0);
    }

    /// <summary>
    /// Fades toward the target over lerpTime seconds; each frame blends from the current value
    /// rather than the start value, so it moves faster than linearly. On first use, the block
    /// starts as transparent white.
    /// </summary>
    IEnumerator AnimateColor(Color color)
    {
        float startTime = Time.time;

        float lerpValue = 0;

        float lerpTime = 1.0f;
        if (propertyBlock == null)
        {
            propertyBlock = new MaterialPropertyBlock();
            propertyBlock.SetColor(Shader_ColorID, new Color(1, 1, 1, 0));
        }
        if (brushRenderer)
        {
            brushRenderer.gameObject.SetActive(true);
        }

        // The loop ends on the first frame where lerpValue passes 1; Lerp clamps t to 1 there, so
        // the final color and alpha equal the target exactly. For the clear color (0,0,0,0), alpha
        // ends at 0 and the brush mesh is hidden.
        while (lerpValue <= 1.0f)
        {
            yield return null;

            lerpValue = (Time.time - startTime) / lerpTime;

            alpha = Mathf.Lerp(alpha, color.a, lerpValue);
            Color c = propertyBlock.GetColor(Shader_ColorID);
            c = Color.Lerp(c, color, lerpValue);
            c.a = alpha;
            propertyBlock.SetColor(Shader_ColorID, c);
            brushRenderer.SetPropertyBlock(propertyBlock);
        }

        if (brushRenderer)
        {
            brushRenderer.gameObject.SetActive(alpha > 0);
        }
    }

    public void ServerApplyColor(ColorScriptableObject colorSO)
    {
        ServerApplyColor(colorSO, PaintLastTime);
    }

    /// <summary>
    /// Server only. An identical color and time is not resent, so repeated clears at the end of the
    /// countdown send nothing. The buffered send lets late joiners receive the latest state, and
    /// the timestep lets receivers reject older messages.
    /// </summary>
    public void ServerApplyColor(ColorScriptableObject colorSO, float timeLeft)
    {
        if (networkObject == null || !networkObject.IsServer())
            return;

        if (currentColor == colorSO && this.timeLeft == timeLeft)
            return;

        currentColor = colorSO;
        this.timeLeft = timeLeft;
        if (colorSO && timeLeft > 0)
        {
            Color c = colorSO.GetColor();
            // Alpha is forced to 1 so the brush becomes fully visible whatever alpha the color
            // asset holds.
            c.a = 1;
            networkObject.SendRPC(RPC_CLIENT_APPLY_COLOR, true, HawkNetworking.RPCRecievers.AllBuffered, HawkNetworking.HawkNetworkManager.DefaultInstance.GetTimestep(), true, c, timeLeft);
        }
        else
        {
            networkObject.SendRPC(RPC_CLIENT_APPLY_COLOR, true, HawkNetworking.RPCRecievers.AllBuffered, HawkNetworking.HawkNetworkManager.DefaultInstance.GetTimestep(), false);
        }
    }

    /// <summary>
    /// Each pass waits for the end of a frame, then casts a ray 0.4 m down from trailDetectPoint
    /// onto the world layers. A hit while the brush is moving places the trail just above the hit
    /// point. checkColor holds the color asset this coroutine started with.
    /// </summary>
    IEnumerator UpdatePaintBrush(Color color)
    {
        int mask = LayerMask.GetMask("World", "WorldLarge", "Terrain", "Default", "Building");
        ColorScriptableObject checkColor = currentColor;
        float timeSinceEmitting = Time.time;
        float randomUpOffset = UnityEngine.Random.Range(0, 0.01f);
        Vector3 previousPosition = transform.position;
        WaitForEndOfFrame endOfFrame = new WaitForEndOfFrame();
        RaycastHit hitInfo;
        while (timeLeft > 0)
        {
            yield return endOfFrame;

            bool bEmitting = false;
            Vector3 brushPosition = transform.position;
            var deltaMovement = brushPosition - previousPosition;
            // Movement test: 0.01 m moved in a 0.016 s frame gives 0.0001 / 0.016 ≈ 0.006, which
            // passes; a still brush gives 0 and paints nothing.
            if ((deltaMovement.sqrMagnitude / Time.deltaTime) > 0.0001f && Physics.Raycast(trailDetectPoint.transform.position, Vector3.down, out hitInfo, 0.4f, mask, QueryTriggerInteraction.Ignore))
            {
                bEmitting = true;
                timeSinceEmitting = Time.time;
                // A new trail starts when there is none or when the server color asset has changed
                // since the last one began.
                if (!currentTrail ||  checkColor != currentColor)
                {
                    checkColor = currentColor;

                    // A transparent color, such as the clear message's (0,0,0,0), never starts a
                    // trail.
                    if (trailRendererPrefab && color.a > 0)
                    {
                        if (currentTrail)
                        {
                            currentTrail.autodestruct = true;
                        }
                        currentTrail = Instantiate(trailRendererPrefab);
                        // A small random lift gives overlapping strokes slightly different
                        // heights.
                        randomUpOffset = UnityEngine.Random.Range(0, 0.003f);
                    }
                }

                if (currentTrail)
                {
                    currentTrail.transform.position = hitInfo.point + Vector3.up * (0.003f + randomUpOffset);
                    currentTrail.endColor = color;
                    currentTrail.startColor = color;
                    currentTrail.emitting = true;
                }
            }

            previousPosition = brushPosition;

            // The sound update runs early in the following frame, and the loop then waits for that
            // frame's end, so each pass still covers one frame.
            yield return null;

            if (bEmitting && currentTrail)
            {
                if (!paintingLineInstance.isValid() && !string.IsNullOrEmpty(paintingLineSound))
                {
                    paintingLineInstance = FMODUnity.RuntimeManager.CreateInstance(paintingLineSound);
                    paintingLineInstance.set3DAttributes(FMODUnity.RuntimeUtils.To3DAttributes(currentTrail.transform.position));
                    paintingLineInstance.start();
                }
                else if (paintingLineInstance.isValid())
                {
                    paintingLineInstance.set3DAttributes(FMODUnity.RuntimeUtils.To3DAttributes(currentTrail.transform.position));
                }
            }
            else
            {
                // A 0.3 s grace period keeps the same line and sound through short pauses or
                // missed raycasts.
                if (Time.time - timeSinceEmitting >= 0.3f)
                {
                    if (currentTrail)
                    {
                        currentTrail.emitting = false;
                        currentTrail.autodestruct = true;
                        currentTrail = null;
                    }

                    if (paintingLineInstance.isValid())
                    {
                        // triggerCue lets the event move past its sustain point, release frees it
                        // once it finishes, and clearHandle makes isValid false so the next stroke
                        // creates a new instance.
                        paintingLineInstance.triggerCue();
                        paintingLineInstance.release();
                        paintingLineInstance.clearHandle();
                    }
                }
            }

        }

        // When paint runs out, the last trail and sound are ended the same way.
        if (currentTrail)
        {
            currentTrail.emitting = false;
            currentTrail.autodestruct = true;
            currentTrail = null;
        }

        if (paintingLineInstance.isValid())
        {
            paintingLineInstance.triggerCue();
            paintingLineInstance.release();
            paintingLineInstance.clearHandle();
        }
    }

    /// <summary>
    /// Timestep of the last applied color message; using &gt;= drops both repeats and older
    /// messages.
    /// </summary>
    private ulong applyTimestep;
    private void ClientApplyColor(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        ulong timestep = reader.ReadUInt64();
        if (applyTimestep >= timestep)
            return;

        applyTimestep = timestep;
        if(reader.ReadBoolean())
        {
            // Reads follow the send order: flag, color, then timeLeft.
            Color c = reader.ReadColor();
            timeLeft = reader.ReadSingle();
            OnApplyColor(c);
        }
        else
        {
            // The clear message becomes transparent black, which fades the brush out and stops new
            // trails from starting.
            Color c = new Color(0, 0, 0, 0);
            OnApplyColor(c);
        }
    }

    /// <summary>
    /// Tints one drip particle with the brush's current shader color at full alpha.
    /// </summary>
    private void ClientDrip(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        if (dripParticleSystem && propertyBlock != null)
        {
            ParticleSystem.MainModule main = dripParticleSystem.main;
            Color c = propertyBlock.GetColor(Shader_ColorID);
            c.a = 1;
            main.startColor = c;
            dripParticleSystem.Emit(1);
        }
    }

    public float GetSecondsLeft()
    {
        return timeLeft;
    }
}
