/*
 * Breaks the armour on knockout. On the server, Update sets custom bit 0 the first time a knockout
 * is seen, and clears it once the character is no longer knocked out and resetSeconds have passed.
 * Every instance reacts in OnCustomMaskUpdated: it hides the piece and plays break particles
 * tinted like it, or shows the piece again with the reappear effect. bBroken makes each change
 * play only once.
 */
using Rewired;
using UnityEngine;

public class ClothingPotteryArmour : ClothingCustom
{
	[SerializeField]
	private float resetSeconds = 5f;

	[SerializeField]
	private BaseParticle breakFXInstance;

	[SerializeField]
	private BaseParticle reappearFXInstance;

	private RagdollController ragdollController;

	private bool bTriggeredBreak;

	private float timeSinceBreak;

	private bool bBroken;

	protected override void Update()
	{
		base.Update();
		// Only the server decides breaking; a missing ragdoll controller disables it.
		if (!IsServer() || !ragdollController)
		{
			return;
		}
		if (ragdollController.IsKnockedout())
		{
			if (!bTriggeredBreak)
			{
				SetCustomBit(0, bOn: true);
				timeSinceBreak = Time.time;
				bTriggeredBreak = true;
			}
		}
		else if (bTriggeredBreak && Time.time - timeSinceBreak >= resetSeconds)
		{
			bTriggeredBreak = false;
			SetCustomBit(0, bOn: false);
		}
	}

	protected override void OnClothesReady(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
	{
		base.OnClothesReady(clothingPiece, characterCustomize);
		ragdollController = characterCustomize.GetComponent<RagdollController>();
		SetCustomBit(0, bOn: false);
		SetLocalClothingVisible(bClothingVisible: true);
	}

	protected override void ClothingUpdate(Rewired.Player player, bool bInputEnabled, bool bInEnteredAction)
	{
	}

	protected override void OnCustomMaskUpdated(byte customMask)
	{
		if (GetCustomBit(0))
		{
			if (!bBroken)
			{
				bBroken = true;
				SetLocalClothingVisible(bClothingVisible: false);
				// The piece stays hidden and marked broken even when no break effect or piece is
				// available.
				if (!(breakFXInstance != null) || !clothingPiece)
				{
					return;
				}
				ParticleSystem[] particleSystems = breakFXInstance.GetParticleSystems();
				MaterialPropertyBlock propertyBlock = clothingPiece.GetPropertyBlock();
				foreach (ParticleSystem particleSystem in particleSystems)
				{
					if (particleSystem)
					{
						ParticleSystemRenderer particleSystemRenderer = particleSystem.GetComponent<ParticleSystemRenderer>();
						if (particleSystemRenderer)
						{
							((Renderer)particleSystemRenderer).SetPropertyBlock(propertyBlock);
						}
						ParticleSystem.MainModule main = particleSystem.main;
						main.startColor = clothingPiece.GetPrimaryColor();
					}
				}
				breakFXInstance.Play();
			}
		}
		else if (bBroken)
		{
			bBroken = false;
			reappearFXInstance.Play();
			SetLocalClothingVisible(bClothingVisible: true);
		}
	}

	protected override bool OnServerValidateClothingCustomMask(byte currentMask, byte newMask)
	{
		// The server accepts every proposed mask change for this piece.
		return true;
	}

	private void SetLocalClothingVisible(bool bClothingVisible)
	{
		if (clothingPiece)
		{
			if (bClothingVisible)
			{
				clothingPiece.Show();
			}
			else
			{
				clothingPiece.Hide();
			}
		}
	}
}
