/*
 * Turns on the sandbox UI for this player when ModReady runs on the server.
 */
using ModWobblyLife;
using UnityEngine;

public class SandboxPlayerController : ModPlayerController
{
    protected override void ModReady()
    {
        base.ModReady();

        if (modNetworkObject.IsServer())
        {
            ServerSetSandboxUIEnabled(true);
        }
    }
}
