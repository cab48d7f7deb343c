/*
 * Swaps material slot 1 of a renderer between an on and an off material, skipping the write when
 * the state is unchanged; the renderer needs at least two slots.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class SewerFurnaceLight : MonoBehaviour
{
	[SerializeField] private Material onMaterial;
	[SerializeField] private Material offMaterial;
	[SerializeField] private Renderer renderer;

	[SerializeField] private bool bOn;
	
	public void SetOn(bool bOn)
	{
		if (this.bOn == bOn)
			return;
		
		this.bOn = bOn;

		var sharedMaterials = renderer.sharedMaterials;
		sharedMaterials[1] = bOn ? onMaterial : offMaterial;
		renderer.sharedMaterials = sharedMaterials;
	}
}
