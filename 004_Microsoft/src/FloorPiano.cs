/*
 * Networked parent whose start and RPC-registration callbacks the child note components hook into.
 */
using HawkNetworking;
using FMOD.Studio;
using UnityEngine;
using FMODUnity;

[DisallowMultipleComponent]
public class FloorPiano : HawkNetworkBehaviour
{
    
}
