/*
 * Raises onDeposited with itself and the machine, but only when Deposited receives a non-null
 * machine.
 */
using System;
using UnityEngine;

[DisallowMultipleComponent]
public class ConstructionRecycleDynamicObject : MonoBehaviour
{
    public Action<ConstructionRecycleDynamicObject, ConstructionRecycleMachine> onDeposited;

    public void Deposited(ConstructionRecycleMachine machine)
    {
        if (machine)
        {
            onDeposited?.Invoke(this, machine);
        }
    }
}
