/*
 * Copies the world rotation of each upper arm onto its _Fake counterpart every frame, doing
 * nothing until all four transforms are assigned. It ignores input and custom mask updates.
 */
using UnityEngine;

public class ClothingSpider : ClothingCustom
{
    [SerializeField] private Transform leftArmUpper;
    [SerializeField] private Transform rightArmUpper;

    [SerializeField] private Transform leftArmUpper_Fake;
    [SerializeField] private Transform rightArmUpper_Fake;

    protected override void Update()
    {
        base.Update();
        if(!leftArmUpper || !rightArmUpper || !leftArmUpper_Fake || !rightArmUpper_Fake)
        {
            return;
        }
        // World rotation is copied, so the fakes match regardless of their parents.
        leftArmUpper_Fake.rotation = leftArmUpper.rotation;
        rightArmUpper_Fake.rotation = rightArmUpper.rotation;
    }

    protected override void ClothingUpdate(Rewired.Player player, bool bInputEnabled, bool bInEnteredAction)
    {
    }

    protected override void OnCustomMaskUpdated(byte customMask)
    {
    }
}
