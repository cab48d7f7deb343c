/*
 * Grows a nose model on a character's head, holds it, shrinks it and then removes itself. Start
 * needs a CharacterCustomize on the same object and a nose prefab. It parents a copy of the prefab
 * under the "Head" bone and gives it the body's shared material. It also subscribes to tint and
 * cutoff changes so the nose keeps matching the skin. Simulate runs the timeline and ends by
 * destroying this component, and OnDestroy then unsubscribes and vanishes the nose. If no nose
 * could be made, the component destroys itself at once.
 */
using System.Collections;
using FMODUnity;
using UnityEngine;

[DisallowMultipleComponent]
public class WizardEffectCharacterBigNose : MonoBehaviour
{
	public float effectLastForSeconds = 10f;
	public GameObject nosePrefab;
	public float growSeconds;
	public float shrinkSeconds;
	[EventRef]
	public string growSoundOneshot;
	[EventRef]
	public string shrinkSoundOneshot;

	private CharacterCustomize characterCustomize;
	private GameObject noseGO;
	private Renderer noseRenderer;
	private MaterialPropertyBlock propertyBlock;

	private void Start()
	{
		propertyBlock = new MaterialPropertyBlock();
		
		characterCustomize = GetComponent<CharacterCustomize>();
		if (characterCustomize && nosePrefab)
		{
			characterCustomize.onCutOffValueUpdated += OnCutOffValueUpdated;
			characterCustomize.onTintUpdated += OnTintUpdated;
			
			Transform headBone = characterCustomize.GetBone("Head");
			if (headBone)
			{
				// Position, rotation and scale are reset right after parenting, so the nose sits
				// at the head bone and starts at zero size.
				noseGO = Instantiate(nosePrefab, headBone, true);
				
				Material bodyMaterial = characterCustomize.GetSkinnedMeshRenderer().sharedMaterial;
				noseRenderer = noseGO.GetComponentInChildren<Renderer>();
				if (noseRenderer)
				{
					noseRenderer.sharedMaterial = bodyMaterial;
				}
				noseGO.transform.localPosition = Vector3.zero;
				noseGO.transform.localRotation = Quaternion.identity;
				noseGO.transform.localScale = Vector3.zero;

				StartCoroutine(Simulate());	
			}

			// Applies the current colour now rather than waiting for the next onTintUpdated.
			OnTintUpdated(characterCustomize, characterCustomize.GetCharacterColor());
		}

		if (!noseGO)
		{
			Destroy(this);
		}
	}

	private void OnTintUpdated(CharacterCustomize characterCustomize, Color tint)
	{
		if (noseRenderer)
		{
			// Tint and cutoff share this one block, so reading it back first keeps the value the
			// other handler set.
			noseRenderer.GetPropertyBlock(propertyBlock);
			propertyBlock.SetColor(CharacterCustomize._TintID, tint);
			noseRenderer.SetPropertyBlock(propertyBlock);	
		}
	}

	private void OnCutOffValueUpdated(float cutoff)
	{
		if (noseRenderer)
		{
			noseRenderer.GetPropertyBlock(propertyBlock);
			propertyBlock.SetFloat(CharacterCustomize._CutoffID, cutoff);
			noseRenderer.SetPropertyBlock(propertyBlock);	
		}
	}

	private IEnumerator Simulate()
	{
		// With effect 10 s, grow 0.5 s and shrink 0.5 s, the nose grows over 0–0.5 s, holds until
		// 9.5 s after start, and shrinks until about 10 s. The loop ends on the first frame that
		// progress passes 1, and Lerp clamps, so the scale lands exactly on one.
		float timeSinceCreated = Time.time;
		
		float growTime = Time.time;
		float animationProgress = 0f;
		
		if (!string.IsNullOrEmpty(growSoundOneshot))
		{
			RuntimeManager.PlayOneShotAttached(growSoundOneshot, noseGO.gameObject);	
		}
		
		while (animationProgress <= 1f)
		{
			yield return null;
			animationProgress = (Time.time - growTime) / growSeconds;
			noseGO.transform.localScale = Vector3.Lerp(Vector3.zero, Vector3.one, animationProgress);
		}

		// The hold is timed from creation, not from the end of growing, so if growing runs past
		// this point the wait loop ends straight away.
		float waitTill = effectLastForSeconds - shrinkSeconds;
		while (Time.time - timeSinceCreated < waitTill)
		{
			yield return null;
		}
		
		if (!string.IsNullOrEmpty(shrinkSoundOneshot))
		{
			RuntimeManager.PlayOneShotAttached(shrinkSoundOneshot, noseGO.gameObject);	
		}
		
		float shrinkTime = Time.time;
		animationProgress = 0f;
		while (animationProgress <= 1f)
		{
			yield return null;
			animationProgress = (Time.time - shrinkTime) / shrinkSeconds;
			noseGO.transform.localScale = Vector3.Lerp(Vector3.one, Vector3.zero, animationProgress);
		}
		
		Destroy(this);
	}

	private void OnDestroy()
	{
		if (characterCustomize)
		{
			characterCustomize.onCutOffValueUpdated -= OnCutOffValueUpdated;
			characterCustomize.onTintUpdated -= OnTintUpdated;
		}
		
		if (noseGO)
		{
			VanishComponent.VanishLocal(noseGO);
			Destroy(noseGO);	
		}
	}
}
