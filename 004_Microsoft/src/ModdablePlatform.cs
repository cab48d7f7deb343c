/*
 * Platform that forwards to a linked ModPlatform: assignment links both ways, activation toggles
 * the ModPlatform's enabled flag, velocity adds the ModPlatform's to the base value, and the props
 * speed override comes from the ModPlatform alone.
 */
using ModWobblyLife;
using UnityEngine;

public class ModdablePlatform : Platform
{
    ModPlatform modPlatform;

    internal void AssignModPlatform(ModPlatform modPlatform)
	{
		this.modPlatform = modPlatform;
        if (modPlatform)
        {
			modPlatform.AssignPlatform(this);
		}
	}

	protected override void SetActive_Internal(bool enabled)
    {
		base.SetActive_Internal(enabled);

        if (modPlatform)
        {
			modPlatform.enabled = enabled;
        }
    }

    public override Vector3 GetVelocity()
    {
        return modPlatform.GetVelocity() + base.GetVelocity();
    }

    public override bool IsPropsSpeedOverridden()
    {
        return modPlatform.IsPropsSpeedOverridden();
    }
}
