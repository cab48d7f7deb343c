using UnityEngine;

/// <summary>
/// A large container on the science machine's belt: the container, its rigidbody, the stage it
/// was handed to (null before the first) and the index of the belt point it has reached.
/// </summary>
public class ContainerInstance
{
    public MountainBaseScienceLargeContainer instanceContainer;
    public Rigidbody rigidbody;
    public MountainBaseScienceMachineBit stage;
    public int stageIndex;
}
