using System;
using FMODUnity;
using HawkNetworking;
using JetBrains.Annotations;
using UnityEngine;

/// <summary>
/// Server-run football match. Goal triggers count hits by the spawned ball, the scoreboard tracks
/// goals, and the first side to reach maxGoal wins.
/// </summary>
[DisallowMultipleComponent]
public class FootballMinigame : HawkNetworkBehaviour, IWobblySetBool
{
    private byte RPC_CLIENT_SET_FINISHED;
    private byte RPC_CLIENT_GOAL_SCORED;
    private byte RPC_CLIENT_RESET_SCORE;
    
    [SerializeField]
    private byte maxGoal = 5;
    [SerializeField, EventRef]
    private string scoreGoalSound = "event:/UI/UI_ScoreGoal";
    [SerializeField, EventRef]
    private string scoreResetSound = "event:/UI/UI_ScoreReset";

    [SerializeField]
    private BaseParticle leftSideWinParticle;
    [SerializeField]
    private BaseParticle rightSideWinParticle;

    [SerializeField]
    private ColliderTriggerEvent leftGoalCollider;
    [SerializeField]
    private ColliderTriggerEvent rightGoalCollider;
    [SerializeField]
    private GameObject footballPrefab;
    [SerializeField]
    private Transform footballSpawnpoint;
    [SerializeField]
    private FootBallScoreBoard scoreBoard;
    private bool bFinished = false;
    private HawkNetworkBehaviour football;

    /// <summary>
    /// Sent over the network as a byte, so these values must stay stable.
    /// </summary>
    public enum FootBallMinigameTeam : byte
    {
        Left=0,
        Right=1
    }

    public Action<FootBallMinigameTeam> onGoal = null;

    protected override void Awake()
    {
        base.Awake();

        if (leftGoalCollider)
        {
            leftGoalCollider.onTriggerEnter.AddListener(OnLeftGoalTriggerEnter);
        }
        if (rightGoalCollider)
        {
            rightGoalCollider.onTriggerEnter.AddListener(OnRightGoalTriggerEnter);
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_FINISHED = networkObject.RegisterRPC(ClientSetFinished);
        RPC_CLIENT_GOAL_SCORED = networkObject.RegisterRPC(ClientGoalScored);
        RPC_CLIENT_RESET_SCORE = networkObject.RegisterRPC(ClientResetScore);
    }

    /// <summary>
    /// Destroys the ball on any peer when disabled, so re-enabling starts without the old ball.
    /// </summary>
    private void OnDisable()
    {
        //Lazy match end if the game was restarted.
        if (football)
        {
            VanishComponent.VanishAndDestroy(football.gameObject);
            football = null;
        }
    }

    //This makes things a lot easier, and now everything wired up to this (in a prefab or template map) will instead turn off/on.
    //Just to reset the game
    public void Set(bool bValue)
    {
        // The argument is ignored; any on or off signal resets the game.
        ResetMinigame();
    }

    //This makes things a lot easier, and now everything wired up to this (in a prefab or template map) will instead turn off/on.
    //Just to reset the game
    public void Toggle()
    {
        ResetMinigame();
    }

    public void ResetMinigame()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        bFinished = false;
        if (scoreBoard)
        {
            scoreBoard.ResetScores();
        }

        // The ball is destroyed first because SpawnFootball does nothing while a ball is still
        // held.
        DestroyCurrentFootball();
        SpawnFootball();
        OnReset();

        // Clients run OnReset from this RPC. The server skips it in ClientSetFinished, since it
        // already called OnReset above.
        networkObject.SendRPC(RPC_CLIENT_SET_FINISHED, true, RPCRecievers.All, false);
        networkObject.SendRPC(RPC_CLIENT_RESET_SCORE, RPCRecievers.Server);
    }

    //Called on the server
    private void Finished(FootBallMinigameTeam winningTeam)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        OnFinished(winningTeam);
        // The winning team byte follows the finished flag only when the flag is true, and
        // ClientSetFinished reads it only then.
        networkObject.SendRPC(RPC_CLIENT_SET_FINISHED, true, RPCRecievers.All, true, (byte)winningTeam);
    }

    //Server only
    private void DestroyCurrentFootball()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        if (football)
        {
            VanishComponent.VanishAndDestroy(football.gameObject);
            football = null;
        }
    }

    //client/server common
    private void OnFinished(FootBallMinigameTeam winningTeam)
    {
        bFinished = true;
        if (winningTeam == FootBallMinigameTeam.Left)
        {
            if (leftSideWinParticle)
            {
                leftSideWinParticle.Play();
            }
        }
        else
        {
            if (rightSideWinParticle)
            {
                rightSideWinParticle.Play();
            }
        }
    }

    //client/server common
    private void OnReset()
    {
        if (rightSideWinParticle)
        {
            rightSideWinParticle.Stop();
        }

        if (leftSideWinParticle)
        {
            leftSideWinParticle.Stop();
        }
    }

    private void SpawnFootball()
    {
        if (footballPrefab && footballSpawnpoint && !football)
        {
            // The ball is stored only when the spawn callback delivers it. Spawning only happens
            // on server paths, so football stays null on clients.
            NetworkPrefab.SpawnNetworkPrefab(footballPrefab, (footballNetwork) =>
            {
                if (footballNetwork)
                {
                    football = footballNetwork;
                }
            }, footballSpawnpoint.position);
        }
    }

    //Server only
    private void OnScoredGoal(FootBallMinigameTeam team)
    {
        if (scoreBoard && !bFinished)
        {
            bool bIncremented = false;
            if (team == FootBallMinigameTeam.Left)
            {
                // A goal by Left adds to the scoreboard's right value, and a goal by Right adds to
                // the left value.
                bIncremented = scoreBoard.UpdateScores(0, 1);
            }
            else
            {
                bIncremented = scoreBoard.UpdateScores(1, 0);
            }

            //Game over, either team reached the score limit to declare a winning team
            bFinished |= scoreBoard.GetLeftScore() >= maxGoal;
            // The side passed to Finished is the team that scored the deciding goal.
            bFinished |= scoreBoard.GetRightScore() >= maxGoal;

            //Spawn a new football if needed
            if (!bFinished && bIncremented)
            {
                // No new ball spawns after the deciding goal, or when the scoreboard refused the
                // update.
                SpawnFootball();
            }

            //If finished, tell all clients to do the player effects for the winning team
            if (bFinished)
            {
                Finished(team);
            }

            //Tell clients a goal was scored, do current goal effects
            networkObject.SendRPC(RPC_CLIENT_GOAL_SCORED, RPCRecievers.All, (byte)team);
        }
    }

    /// <summary>
    /// football is only assigned on the server, so this check only passes there.
    /// </summary>
    private void OnRightGoalTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        DynamicObject dynamicObject = collider.GetComponentElseParent<DynamicObject>();
        //object must be the current football dynamic object
        if (dynamicObject && football && (football == dynamicObject) && !bFinished && (dynamicObject.networkObject != null))
        {
            // Destroying the ball before scoring clears football, so OnScoredGoal can spawn the
            // next ball.
            DestroyCurrentFootball();
            OnScoredGoal(FootBallMinigameTeam.Left);
        }
    }

    private void OnLeftGoalTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        DynamicObject dynamicObject = collider.GetComponentElseParent<DynamicObject>();
        //object must be the current football dynamic object
        if (dynamicObject && football && (football == dynamicObject) && !bFinished && (dynamicObject.networkObject != null))
        {
            DestroyCurrentFootball();
            OnScoredGoal(FootBallMinigameTeam.Right);
        }
    }

    /// <summary>
    /// The goal sound and onGoal run only on peers that receive this RPC, not directly from
    /// OnScoredGoal.
    /// </summary>
    private void ClientGoalScored(HawkNetReader reader, HawkRPCInfo info)
    {
        FootBallMinigameTeam footBallMinigameTeam = (FootBallMinigameTeam)reader.ReadByte();
        if (!string.IsNullOrEmpty(scoreGoalSound))
        {
            RuntimeManager.PlayOneShot(scoreGoalSound, transform.position);
        }

        onGoal?.Invoke(footBallMinigameTeam);
    }

    private void ClientResetScore(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!string.IsNullOrEmpty(scoreResetSound))
        {
            RuntimeManager.PlayOneShot(scoreResetSound, transform.position);
        }
    }

    private void ClientSetFinished(HawkNetReader reader, HawkRPCInfo info)
    {
        //we want to do it seperately as there are soft references to sfx on the server and local client
        if (networkObject.IsServer())
        {
            return;
        }
        bool bFinished = reader.ReadBoolean();
        if (bFinished)
        {
            FootBallMinigameTeam winningTeam = (FootBallMinigameTeam)reader.ReadByte();
            //Some client stuff, for now just common things
            OnFinished(winningTeam);
        }
        else //reset
        {
            OnReset();
        }
    }
}
