/*
 * A gravestone ore. The rock machine plays a ghost crush for it instead of the rock crush. The
 * first grab by a player switches the mine into its spooky mode: every MineLight, including
 * inactive ones, goes spooky, the ambience goes secret, and the miner mission and the mine area
 * are notified. bSpook latches, so this happens once per gravestone.
 */
using ModWobblyLife;
using UnityEngine;

public class MineGhostGraveStone : MineOre, IGrabInteract, IModGrabbable
{
    bool bSpook;

    public override void Break(RockMachine rockMachine)
    {
        if (rockMachine)
        {
            // The base Break is not called, so only the ghost crush plays.
            rockMachine.PlayCrushed(RockMachineCrush.Ghost);
            return;
        }
    }

    public bool IsGrabbable()
    {
        return true;
    }
    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        if (bSpook)
            return;
        bSpook = true;

        //change all lights
        foreach (var item in FindObjectsOfType<MineLight>(true))
        {
            // MineLight.SetSpooky only sends its RPC on the server, so on a client these calls
            // change nothing.
            item.SetSpooky(true);
        }

        //change ambience
        var ambience = FindObjectOfType<MineAmbience>();
        if (ambience)
        {
            ambience.SetSecret(true);
        }

        //notify miner job
        var minerJobMission = FindObjectOfType<MinerJobMission>();
        if (minerJobMission)
        {
            minerJobMission.OnServerGhostRockGrabbed();
        }

        var mine = FindObjectOfType<MineArea>();
        if (mine)
        {
            mine.OnGhostRockGrabbed();
        }

    }
    /// <summary>
    /// Letting go does nothing, so spooky mode stays on.
    /// </summary>
    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {

    }
}
