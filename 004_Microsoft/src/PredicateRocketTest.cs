/*
 * Reports whether a MountainBaseRocketTest has run, or whether it has not run when bTrueIfTested
 * is cleared.
 */
using UnityEngine;

public class PredicateRocketTest : PredicateComponent
{
    [SerializeField]
    private MountainBaseRocketTest rocketTest;

    [SerializeField]
    private bool bTrueIfTested = true;

    public override bool IsTrue()
    {
        if (bTrueIfTested)
        {
            // With no test assigned, the answer is false in either mode.
            if (!rocketTest)
            {
                return false;
            }
            return rocketTest.HasTested();
        }

        if (!rocketTest)
        {
            return false;
        }

        return !rocketTest.HasTested();
    }
}
