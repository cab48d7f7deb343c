/*
 * Networked launcher that fires a rack of fireworks in turn. The server picks the next rocket
 * whose renderer is still on and broadcasts its index. Every peer then hides that rocket, plays
 * its particle and shows it again after five seconds. The renderer's enabled flag is the only
 * record of whether a rocket is ready to fire.
 */
using HawkNetworking;
using System.Collections;
using UnityEngine;

[System.Serializable]
public class FireWorkMachineFirework
{
    public MeshRenderer rocketRenderer;
    public BaseParticle rocketParticle;
}

public class FireWorkMachine : HawkNetworkSubBehaviour
{
    #region RPCS

    private byte RPC_CLIENT_SHOOT_FIREWORK;

    #endregion

    [SerializeField]
    private FireWorkMachineFirework[] fireworks;
    /// <summary>
    /// Next slot to fire; wraps to 0 once it passes the end of the array, so with 4 rockets the
    /// order is 0, 1, 2, 3, 0.
    /// </summary>
    private int nextIndex;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SHOOT_FIREWORK = networkObject.RegisterRPC(ClientShootFirework);
    }

    public void ServerShootNextFirework()
    {
        if (fireworks == null)
            return;

        if (fireworks.Length == 0)
            return;

        if (fireworks.Length <= nextIndex)
        {
            nextIndex = 0;
        }

        // The server's own renderer is switched off by the same All RPC, so a rocket it just fired
        // counts as unavailable for five seconds.
        if (fireworks[nextIndex].rocketRenderer.enabled)
        {
            // The index travels as a single byte.
            networkObject.SendRPC(RPC_CLIENT_SHOOT_FIREWORK, RPCRecievers.All, (byte)nextIndex);
            nextIndex++;
        }
        else
        {
            // Jumps to the first rocket that is ready and retries; if none is ready, nothing
            // fires.
            for (int i = 0; i < fireworks.Length; i++)
            {
                if (fireworks[i].rocketRenderer && fireworks[i].rocketRenderer.enabled)
                {
                    nextIndex = i;
                    ServerShootNextFirework();
                    return;
                }
            }
        }
    }

    private IEnumerator ResetFirework(int index)
    {
        // Five seconds is the reload time before the rocket shows again and can be chosen by the
        // server.
        yield return new WaitForSeconds(5.0f);

        if (fireworks == null)
            yield break;

        if (fireworks.Length == 0)
            yield break;

        if (fireworks.Length <= index)
            yield break;

        FireWorkMachineFirework firework = fireworks[index];
        if (firework.rocketRenderer)
        {
            firework.rocketRenderer.enabled = true;
        }
    }

    #region RPCS

    private void ClientShootFirework(HawkNetReader reader, HawkRPCInfo info)
    {
        int firework = reader.ReadByte();

        if (fireworks == null)
            return;

        if (fireworks.Length == 0)
            return;

        if (fireworks.Length <= firework)
            return;

        FireWorkMachineFirework fireworkMachineFirework = fireworks[firework];

        if (fireworkMachineFirework.rocketRenderer)
        {
            fireworkMachineFirework.rocketRenderer.enabled = false;
        }

        if (fireworkMachineFirework.rocketParticle)
        {
            fireworkMachineFirework.rocketParticle.Play();
        }

        StartCoroutine(ResetFirework(firework));
    }

    #endregion
}
