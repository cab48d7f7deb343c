/*
 * Shows two team scores on text meshes and keeps them in step across peers. Only the server
 * changes scores, through UpdateScores or ResetScores. Both end in SetScores, which stores the
 * values, refreshes the text, and on the server sends both bytes to the other peers. Clients apply
 * the RPC through the same SetScores; it sends nothing there because they are not the server.
 */
using HawkNetworking;
using TMPro;
using UnityEngine;

public class FootBallScoreBoard : HawkNetworkBehaviour
{
  private byte RPC_CLIENT_UPDATE_SCORES;

  [SerializeField]
  private TextMeshPro leftScoreText;
  [SerializeField]
  private TextMeshPro rightScoreText;

  /// <summary>
  /// Each score is a byte, so it ranges from 0 to 255.
  /// </summary>
  private byte leftScore;
  private byte rightScore;

  protected override void RegisterRPCs(HawkNetworkObject networkObject)
  {
    base.RegisterRPCs(networkObject);

    RPC_CLIENT_UPDATE_SCORES = networkObject.RegisterRPC(ClientUpdateScores);
  }

  protected override void NetworkStart(HawkNetworkObject networkObject)
  {
    base.NetworkStart(networkObject);
  }

  private void SetScores(byte lscore, byte rscore)
  {
    leftScore = lscore;

    if (leftScoreText)
    {
      leftScoreText.text = lscore.ToString();
    }

    rightScore = rscore;

    if (rightScoreText)
    {
      rightScoreText.text = rscore.ToString();
    }

    //Send to clients that resync
    if (networkObject != null && networkObject.IsServer())
    {
      // The left score is written before the right; ClientUpdateScores reads them back in that
      // order.
      networkObject.SendRPC(RPC_CLIENT_UPDATE_SCORES, true, RPCRecievers.Others, leftScore, rightScore);
    }
  }

  //Called by the server to update the scores
  public bool UpdateScores(byte leftScoreIncrement, byte rightScoreIncrement)
  {
    // On a client this returns false and leaves the scores alone; callers use the result to tell
    // whether a score was applied.
    if (networkObject == null || !networkObject.IsServer())
    {
      return false;
    }

    byte leftScoreTemp = (byte)(leftScore + leftScoreIncrement);

    //overflow check
    if (leftScoreTemp > leftScore)
    {
      leftScoreTemp = (byte)Mathf.Clamp(leftScoreTemp, byte.MinValue, byte.MaxValue);
    }
    
    byte rightScoreTemp = (byte)(rightScore + rightScoreIncrement);

    //overflow check
    if (rightScoreTemp > rightScore)
    {
      rightScoreTemp = (byte)Mathf.Clamp(rightScoreTemp, byte.MinValue, byte.MaxValue);
    }
    // For example, scores of 2:3 with increments (1, 0) become 3:3 and are sent to the other
    // peers.
    SetScores(leftScoreTemp, rightScoreTemp);
    return true;
  }

  public void ResetScores()
  {
    // Also sends 0:0 to the other peers when run on the server.
    SetScores(0, 0);
  }

  private void ClientUpdateScores(HawkNetReader reader, HawkRPCInfo info)
  {
    // C# evaluates arguments left to right, so the first byte read is the left score, matching the
    // send order.
    SetScores(reader.ReadByte(), reader.ReadByte());
  }

  public byte GetLeftScore()
  {
    return leftScore;
  }
  public byte GetRightScore()
  {
    return rightScore;
  }
}
