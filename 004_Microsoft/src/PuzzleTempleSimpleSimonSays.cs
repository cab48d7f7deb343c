/*
 * Runs a Simon Says puzzle on the server as a state machine driven by Update, while clients only
 * show lights, fail effects and success effects. Each level plays the symbols of sequences[level]
 * on the lights, accepts button presses and compares them with that same sequence. A match raises
 * that level's floor bit and moves on to the next level; a wrong press or a timeout lowers the
 * raised bits and restarts at level 0. After the last level the puzzle is marked complete, a
 * success tune replays the final sequence, and all peers swap the objects shown. Lights are looked
 * up by symbol char in keyLights, which NetworkPost fills.
 */
using HawkNetworking;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using FMODUnity;

public class PuzzleTempleSimpleSimonSays : HawkNetworkBehaviour
{
    /// <summary>
    /// Server cycle: Lights starts the light coroutine and moves to Processing, where Update waits
    /// until the coroutine sets PlayerInput. PlayerInput ends in Reset or LevelUp, LevelUp goes to
    /// Lights or Complete, and Reset goes to Lights.
    /// </summary>
    private enum SimpleSequenceState
    {
        Reset,
        Lights,
        PlayerInput,
        Processing,
        LevelUp,
        Complete,
    }

    //In the editor:
    [SerializeField, FMODUnity.EventRef]
    private string failSound = "event:/Objects/Temple/Objects_SimonSays_Fail";
    [SerializeField, FMODUnity.EventRef]
    private string successSound = "event:/Objects/Temple/Objects_SimonSays_Finish";
    [SerializeField]
    private SoundRoom soundRoom = SoundRoom.Temple_SimonSays;

    [SerializeField]
    private SimonSaysSequence[] sequences = null;
    [SerializeField]
    private PuzzleTempleSymbolLight[] lights = null;
    [SerializeField]
    private PuzzleTempleSymbolButton[] buttons = null;
    [SerializeField]
    private Transform soundTransform = null;
    [SerializeField]
    private GameObject[] showOnUncomplete = null;
    [SerializeField]
    private GameObject[] showComplete = null;

    //Rpcs
    private byte RPC_CLIENT_LIT_LIGHT;
    private byte RPC_CLIENT_FAIL;
    private byte RPC_CLIENT_COMPLETE;

    //Runtime:

    private Dictionary<char, PuzzleTempleSymbolLight> keyLights = new Dictionary<char, PuzzleTempleSymbolLight>();

    /// <summary>
    /// Symbols pressed during the current PlayerInput state, cleared each time the Lights state
    /// begins.
    /// </summary>
    private List<char> playerInput = new List<char>();

    /// <summary>
    /// Index of the current sequence, which is also the number of floor bits raised.
    /// </summary>
    private int level;
    /// <summary>
    /// Time at which the light show ended or the last button was pressed; the player has
    /// ProcessPlayerInputTime seconds from then.
    /// </summary>
    private float time;
    private bool bComplete = false;

    private const float TimeBetweenLights = 1.5f;
    /// <summary>
    /// The WaitForSeconds objects are cached, so the coroutines reuse them instead of allocating a
    /// new one on each yield.
    /// </summary>
    private WaitForSeconds timeBetweenLights = new WaitForSeconds(TimeBetweenLights);
    private const float LitTime = 1.0f;

    private const float ProcessPlayerInputTime = 8.0f;
    /// <summary>
    /// Starts at Reset, the enum's first member, so the server's first Update sends the fail RPC at
    /// level 0 and then begins the lights.
    /// </summary>
    private SimpleSequenceState sequenceState;

    /// <summary>
    /// Handle of the light coroutine. It is stopped before a new one starts, so two light shows
    /// never run at once.
    /// </summary>
    private Coroutine coroutine;

    private const float Delay = 2.5f;
    private WaitForSeconds delay = new WaitForSeconds(Delay);

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_LIT_LIGHT = networkObject.RegisterRPC(ClientLitLight);
        RPC_CLIENT_FAIL = networkObject.RegisterRPC(ClientFail);
        RPC_CLIENT_COMPLETE = networkObject.RegisterRPC(ClientComplete);
    }

    protected override void NetworkPost(HawkNetworkObject networkObject)
    {
        base.NetworkPost(networkObject);
        //map char => light component
        if (lights != null)
        {
            foreach (PuzzleTempleSymbolLight light in lights)
            {
                try
                {
                    if (light)
                    {
                        // Dictionary.Add throws on a repeated symbol key. The catch logs this and
                        // keeps the first light with that key.
                        keyLights.Add(light.GetSymbolKey(), light);
                    }
                }
                catch
                {
                    Debug.LogError("Possible duplicate symbol lights in " + gameObject.name);
                }
            }
        }

        //hook button pressed events
        if (buttons != null)
        {
            foreach (PuzzleTempleSymbolButton button in buttons)
            {
                if (button)
                {
                    button.onButtonPressed += OnSymbolButtonPressed;
                    // Both the press event and the press predicate are hooked, and both accept
                    // presses only in the PlayerInput state.
                    button.isAllowedToPress.AddCallback(IsAllowedToPressButton);
                }
            }
        }

        // Starting visibility: objects for the unfinished puzzle on, objects for the finished
        // puzzle off. ClientComplete swaps them.
        if (showOnUncomplete != null)
        {
            foreach (GameObject showGameObject in showOnUncomplete)
            {
                if (showGameObject)
                {
                    showGameObject.SetActive(true);
                }
            }
        }

        if (showComplete != null)
        {
            foreach (GameObject showGameObject in showComplete)
            {
                if (showGameObject)
                {
                    showGameObject.SetActive(false);
                }
            }
        }
    }

    private void Update()
    {
        //only server handles the sequence 
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        //no sequences
        if (sequences == null || sequences.Length == 0)
        {
            return;
        }

        //quit if done
        if (bComplete)
        {
            return;
        }

        //handle states 
        switch(sequenceState)
        {
            case SimpleSequenceState.Lights:
                sequenceState = SimpleSequenceState.Processing;
                //reset player input to make sure /no progress is made during light state
                playerInput.Clear();

                //stop any coroutine (safety atm)
                if (coroutine != null)
                {
                    StopCoroutine(coroutine);
                }

                coroutine = StartCoroutine(LightsCoroutine());
                break;
            case SimpleSequenceState.PlayerInput:
                //reset player input if we took too long 
                if (Time.time - time >= ProcessPlayerInputTime)
                {
                    // Eight seconds without a press leads to a reset. CheckPlayerInput still runs
                    // afterwards in the same frame and can overwrite the state.
                    sequenceState = SimpleSequenceState.Reset;
                }

                //check the player input against the sequence 
                CheckPlayerInput();
                break;
            case SimpleSequenceState.Reset:
                //send rpc to start the fail effect
                networkObject.SendRPC(RPC_CLIENT_FAIL, RPCRecievers.All);

                //reset the floor bits
                for (int i = 0; i < level; ++i)
                {
                    // Only the floor bits of levels already passed are lowered: at level 2, bits 0
                    // and 1 go down.
                    SimonSaysSequence sequence = sequences[i];
                    if(sequence.floorBit)
                    {
                        sequence.floorBit.SetFloorRaised(false);
                    }
                }

                //reset level 
                level = 0;
                sequenceState = SimpleSequenceState.Lights;
                break;
            // level is in range here, because CheckPlayerInput only picks LevelUp when level is
            // below sequences.Length.
            case SimpleSequenceState.LevelUp:
                //progress forward 
                SimonSaysSequence levelSequence = sequences[level];

                //unlock the real path of the puzzle 
                if (levelSequence.floorBit)
                {
                    levelSequence.floorBit.SetFloorRaised(true);
                }

                //level up 
                ++level;
                // With three sequences, the third level-up makes level 3 and completes the puzzle.
                if (level >= sequences.Length)
                {
                    sequenceState = SimpleSequenceState.Complete;
                }
                else
                {
                    sequenceState = SimpleSequenceState.Lights;
                }
                break;
            // bComplete stops all later Update work, so this case runs once.
            case SimpleSequenceState.Complete:
                //complete the puzzle 
                bComplete = true;

                //start fanfare
                StartCoroutine(PlaySuccessTune());

                //enable buttons 
                foreach (PuzzleTempleSymbolButton button in buttons)
                {
                    if (button)
                    {
                        // Buttons are enabled again, but IsAllowedToPressButton still refuses
                        // presses because the state stays Complete.
                        button.ServerSetDisabled(false);
                    }
                }

                //send rpc 
                networkObject.SendRPC(RPC_CLIENT_COMPLETE, true, RPCRecievers.All);

                break;
        }
    }

    private IEnumerator PlaySuccessTune()
    {
        //wait a bit before playing the victory tune
        yield return delay;

        // The tune replays the last level's sequence, one symbol every 0.5 s after the 2.5 s
        // delay.
        SimonSaysSequence simonSequence = sequences[sequences.Length - 1];

        int sequenceIndex = 0;
        if (simonSequence.sequence != null && simonSequence.sequence.Length > 0)
        {
            while (sequenceIndex < simonSequence.sequence.Length)
            {
                char c = simonSequence.sequence[sequenceIndex];

                //tell the clients to lit the light
                if (networkObject != null && networkObject.IsServer())
                {
                    networkObject.SendRPC(RPC_CLIENT_LIT_LIGHT, RPCRecievers.All, c);
                }

                //to the next one
                yield return new WaitForSeconds(0.5f);
                ++sequenceIndex;
            }
        }
    }

    private void CheckPlayerInput()
    {
        // Nothing is checked until a press arrives.
        if (playerInput.Count == 0 || sequences == null || level >= sequences.Length)
        {
            return;
        }

        //compare each element 
        SimonSaysSequence currentSimon = sequences[level];

        // Only the common prefix is compared. With sequence ABC, input AB waits for more, AC
        // resets, and ABC levels up.
        int sequenceLength = currentSimon.sequence.Length > playerInput.Count ? playerInput.Count : currentSimon.sequence.Length;
        for (int i = 0; i < sequenceLength; ++i)
        {
            char simon = currentSimon.sequence[i];
            char player = playerInput[i];
            if (simon != player)
            {
                //sequence failed
                sequenceState = SimpleSequenceState.Reset;
                return;
            }
        }

        // Correct so far but not complete: stay in PlayerInput and wait.
        if (currentSimon.sequence.Length != playerInput.Count)
        {
            return;
        }

        //available to progress 
        sequenceState = SimpleSequenceState.LevelUp;
    }

    private IEnumerator LightsCoroutine()
    {
        // Exits with no show if level is past the end. Update never starts this with such a level,
        // because LevelUp switches to Complete first.
        if (sequences.Length <= level)
        {
            yield break;
        }

        //wait a bit
        yield return delay;

        //disabled buttons during RPC 
        foreach (PuzzleTempleSymbolButton button in buttons)
        {
            if (button)
            {
                button.ServerSetDisabled(true);
            }
        }

        SimonSaysSequence simonSequence = sequences[level];

        int sequenceIndex = 0;
        if (simonSequence.sequence != null && simonSequence.sequence.Length > 0)
        {
            while (sequenceIndex < simonSequence.sequence.Length)
            {
                char c = simonSequence.sequence[sequenceIndex];

                //tell the clients to lit the light
                if (networkObject != null && networkObject.IsServer())
                {
                    networkObject.SendRPC(RPC_CLIENT_LIT_LIGHT, RPCRecievers.All, c);
                }

                //to the next one
                yield return timeBetweenLights;
                ++sequenceIndex;
            }
        }

        // Buttons come back only after the last symbol: with three symbols, input opens 2.5 + 3 ×
        // 1.5 = 7 seconds after the show starts.
        foreach (PuzzleTempleSymbolButton button in buttons)
        {
            if (button)
            {
                button.ServerSetDisabled(false);
            }
        }

        // This coroutine, not Update, ends Processing. Starting the input timer here gives the
        // full eight seconds from the end of the show.
        sequenceState = SimpleSequenceState.PlayerInput;
        //track the time 
        time = Time.time;
    }

    #region unity events 

    private void OnSymbolButtonPressed(PuzzleTempleSymbolButton symbolButton)
    {
        // Presses outside PlayerInput are dropped. Only the server's Update and the coroutine it
        // starts change the state, so on other peers it stays Reset and presses count only on the
        // server.
        if (sequenceState == SimpleSequenceState.PlayerInput)
        {
            //track the time 
            time = Time.time;

            //add to the list 
            playerInput.Add(symbolButton.GetSymbolKey());
        }
    }

    #endregion

    #region rpcs 

    private void ClientComplete(HawkNetReader reader, HawkRPCInfo info)
    {
        //unlock any gameobject stuff
        if (showOnUncomplete != null)
        {
            foreach (GameObject showGameObject in showOnUncomplete)
            {
                if (showGameObject)
                {
                    showGameObject.SetActive(false);
                }
            }
        }

        if (showComplete != null)
        {
            foreach (GameObject showGameObject in showComplete)
            {
                if (showGameObject)
                {
                    showGameObject.SetActive(true);
                }
            }
        }

        if (soundTransform)
        {
            RuntimeManager.PlayOneShot(successSound, soundTransform.position);
        }
    }

    private void ClientLitLight(HawkNetReader reader, HawkRPCInfo info)
    {
        // The symbol char is the only payload, sent by the light coroutine or the success tune.
        char c = reader.ReadChar();

        //ignore if bad key, client may get this before the client awake runs
        PuzzleTempleSymbolLight symbolLight;
        if (keyLights.TryGetValue(c, out symbolLight))
        {
            symbolLight.SetLit(1.0f, false);
        }
    }

    private void ClientFail(HawkNetReader reader, HawkRPCInfo info)
    {
        //play fail sound effect
        if (soundTransform)
        {
            WobblySoundRoomManager.PlayOneShot(soundRoom, failSound, soundTransform.position);
        }

        //provide fail effect 
        if (lights != null)
        {
            foreach (PuzzleTempleSymbolLight symbolLight in lights)
            {
                if (symbolLight)
                {
                    // Every light is lit with the second argument true, unlike the single-symbol
                    // lighting in ClientLitLight.
                    symbolLight.SetLit(1.0f, true);
                }
            }
        }
    }

    #endregion

    #region predicates 

    public bool IsCompleted()
    {
        return bComplete;
    }

    #endregion

    #region allow to press callback 

    /// <summary>
    /// Same state gate as OnSymbolButtonPressed, given to the buttons as their press predicate.
    /// </summary>
    private bool IsAllowedToPressButton(PuzzleTempleSymbolButton symbolButton)
    {
        return sequenceState == SimpleSequenceState.PlayerInput;
    }

    #endregion
}
