/*
 * Turns particle hits from water on the server into a broadcast RPC. On each receiver, the RPC
 * applies the completion setters when all requirements are met and at least one player is inside
 * the cutscene radius. OnParticleCollision acts only on the server and filters for IWaterDamage,
 * optionally requiring actual water. It also throttles sends to one per ServerWaterColliderSend
 * seconds.
 */
using System.Collections.Generic;
using UnityEngine;
using HawkNetworking;

public class MissionCommonComponentWaterDamageCollision : HawkNetworkSubBehaviour
{
	private const float ServerWaterColliderSend = 2f;

	private byte RPC_CLIENT_WATER_COLLIDE;

	[SerializeField]
	private bool bRequiresActualWater = false;
	[SerializeField]
	private PlayerControllersRadius cutsceneRadius = null;
	[SerializeField]
	private MissionCommonComponentRequirement[] requirements = null;
	[SerializeField]
	private MissionCommonVarSetter[] completedVarSet = null;

	private float waterSendTime = 0;

	public override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);

		RPC_CLIENT_WATER_COLLIDE = networkObject.RegisterRPC(ClientWaterCollide);
	}

	protected override void OnValidate()
	{
		base.OnValidate();

		{
			// Logs an error when no HawkNetworkBehaviour is found on this object or a parent.
			HawkNetworkBehaviour hawkNetBehaviourComponent = gameObject.GetComponentElseParent<HawkNetworkBehaviour>();

			if (!hawkNetBehaviourComponent)
			{
				Debug.LogError(gameObject.name + " requires " + typeof(HawkNetworkBehaviour), gameObject);
			}
		}
	}

    void OnParticleCollision(GameObject other)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        IWaterDamage waterDamage = other.GetComponentElseParent<IWaterDamage>();

        if (waterDamage != null)
        {
            if (!bRequiresActualWater || waterDamage.IsActualWater())
            {
                // Example: with waterSendTime 10 and the 2-second limit, a hit at 11.5 is dropped
                // and the next send happens at 12 or later. Since waterSendTime starts at 0, hits
                // in the first two seconds of play are dropped.
                if (Time.time - waterSendTime >= ServerWaterColliderSend)
                {
                    waterSendTime = Time.time;
                    networkObject.SendRPC(RPC_CLIENT_WATER_COLLIDE, RPCRecievers.All);
                }
            }
        }
    }

    private void ClientWaterCollide(HawkNetReader reader, HawkRPCInfo info)
	{
		if (requirements != null)
		{
			for (int i = 0; i < requirements.Length; i++)
			{
				if (!requirements[i].IsRequirementsMet())
				{
					return;
				}
			}
		}

		// With no cutsceneRadius assigned, nothing is applied even when the requirements pass.
		if (cutsceneRadius != null)
		{
			List<PlayerController> playerContorllers = cutsceneRadius.GetPlayerControllers(true);
			if (playerContorllers.Count > 0)
			{
				for (int i = 0; i < completedVarSet.Length; i++)
				{
					completedVarSet[i].Apply();
				}
			}
		}
	}
}
