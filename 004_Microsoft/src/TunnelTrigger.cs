/*
 * A trigger volume that tells TunnelComponents when they enter or leave it, and carries the reverb
 * flag and tunnel id they adopt. It keeps the components it has reported as entered, so that when
 * physics culling disables its colliders it can send their exits itself.
 */
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class TunnelTrigger : MonoBehaviour, IPhysicsCullingCallback
{
    [SerializeField] private bool bUseReverb = true;
    
    [SerializeField] private byte tunnelid;
    
    private List<TunnelComponent> tunnelComponents;

    private void Reset()
    {
        gameObject.layer = LayerMask.NameToLayer("Tunnel");
        // Editor setup: tunnel layer, static object, and every collider turned into a trigger.
        gameObject.isStatic = true;

        var colliders = GetComponents<Collider>();
        foreach (var collider in colliders)
        {
            collider.isTrigger = true;
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        var tunnelComponent = other.GetComponent<TunnelComponent>();
        if (tunnelComponent != null)
        {
            // Lazy creation
            if (tunnelComponents == null)
            {
                tunnelComponents = new List<TunnelComponent>();
            }
            tunnelComponents.Add(tunnelComponent);
            
            tunnelComponent.OnEnteredTunnel(this);
        }
    }

    private void OnTriggerExit(Collider other)
    {
        // Nothing has entered since creation or the last culling pass, so there is nothing to
        // exit.
        if (tunnelComponents == null)
        {
            return;
        }
        
        var tunnelComponent = other.GetComponent<TunnelComponent>();
        if (tunnelComponent != null)
        {
            tunnelComponents.Remove(tunnelComponent);
            tunnelComponent.OnExitedTunnel(this);
        }
    }

    public void OnPhysicsCollidersEnabled()
    {
    }

    public void OnPhysicsCollidersDisabled()
    {
        if (tunnelComponents != null)
        {
            foreach (var tunnelComponent in tunnelComponents)
            {
                if (tunnelComponent)
                {
                    // Destroyed components are skipped; the whole list is then dropped.
                    tunnelComponent.OnExitedTunnel(this);
                }
            }
            tunnelComponents.Clear();
            tunnelComponents = null;
        }
    }

    public GameObject GetGameObject()
    {
        return this.gameObject;
    }
    
    public bool IsUseReverb()
    {
        return bUseReverb;
    }
    
    public byte GetTunnelID()
    {
        return tunnelid;
    }
}
