/*
 * Holds one code digit from 0 to 9 that only the server may change. Next and Previous wrap around
 * at the ends. SetNumber sends the value to the other peers, then applies it locally. Every peer
 * clamps and displays it in SetNumber_Internal. IsCorrect compares the current digit with
 * realCode.
 */
using HawkNetworking;
using TMPro;
using UnityEngine;

public class ObservatoryMachine : HawkNetworkBehaviour
{
    const int MIN = 0;
    const int MAX = 9;

    byte RPC_CLIENT_SET_NUMBER;

    [SerializeField]
    TextMeshPro text;
    [SerializeField]
    ObservatoryColor color;

    [SerializeField]
    sbyte realCode;

    sbyte number;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_NUMBER = networkObject.RegisterRPC(ClientSetNumber);
    }

    public void Next()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        // Wraps forward: 9 becomes 10, which exceeds MAX, so the digit becomes 0.
        sbyte nextNumber = (sbyte)(number + 1);
        if (nextNumber > MAX)
        {
            nextNumber = MIN;
        }

        SetNumber(nextNumber);
    }

    public void Previous()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        // Wraps back: 0 becomes -1, below MIN, so the digit becomes 9.
        sbyte nextNumber = (sbyte)(number - 1);
        if(nextNumber < MIN)
        {
            nextNumber = MAX;
        }
        SetNumber(nextNumber);
    }

    void ClientSetNumber(HawkNetReader reader, HawkRPCInfo info)
    {
        sbyte number = reader.ReadSByte();
        SetNumber_Internal(number);
    }

    public void SetNumber(sbyte number)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        // Sent to the other peers only, since the server applies the value itself on the next
        // line.
        networkObject.SendRPC(RPC_CLIENT_SET_NUMBER, true, RPCRecievers.Others, number);
        SetNumber_Internal(number);
    }

    void SetNumber_Internal(sbyte number)
    {
        // The stored digit is held to 0 to 9, whatever value arrived.
        this.number = (sbyte)Mathf.Clamp(number, MIN, MAX);
        if(text)
        {
            text.text = number.ToString();
        }
    }

    public sbyte GetNumber()
    {
        return number;
    }

    public bool IsCorrect()
    {
        return number == realCode;
    }
}
